/*
 * Turns damage reports on the pilot's own living body into a reaction request, skipping reports
 * that arrive before the pilot is ready and rejected, zero, damage-over-time or flagged hits.
 */
using UnityEngine;
using RoR2;

namespace EvsaVel.Stage3Preview {
public sealed class DraratixReactions : MonoBehaviour, IOnTakeDamageServerReceiver {
  DraratixPilot pilot;
  void Awake() { pilot = GetComponent<DraratixPilot>(); }
  public void OnTakeDamageServer(DamageReport report) {
    if (pilot == null || pilot.Visual == null || !pilot.Visual.PilotReady || report == null ||
      report.victimBody != pilot.Body || !pilot.Body.healthComponent.alive || report.damageDealt <= 0 ||
      report.damageInfo.rejected || (int)report.damageInfo.dotIndex != -1 || ((int)report.damageInfo.damageType.damageType &
      0x4000000) != 0) return;
    var hitDirection = report.damageInfo.position - pilot.Body.corePosition;
    int hitHeight = hitDirection.y > 0.35f ? 201 : hitDirection.y < -0.35f ? 203 : 202;
    bool hasForce = ((int)report.damageInfo.damageType.damageType & 0x1000120) != 0;
    var source = report.damageInfo.attacker == null ? -report.damageInfo.force :
      report.damageInfo.attacker.transform.position - pilot.Body.corePosition;
    source.y = 0;
    float angle = source.sqrMagnitude < 0.0001f ? 0 : -Vector3.SignedAngle(pilot.BodyHeading, source, Vector3.up);
    // Negating SignedAngle gives these quadrants: |angle| ≤ 45 is 0, above 135 is 2, otherwise 1
    // if positive and 3 if negative. For example, SignedAngle 100 gives -100, so 3. An empty flat
    // source counts as 0.
    int direction = Mathf.Abs(angle) <= 45 ? 0 : Mathf.Abs(angle) > 135 ? 2 : angle > 0 ? 1 : 3;
    pilot.BeginOriginalReaction(hasForce ? 684 : 667, hasForce ? 306 : hitHeight, direction);
  }
}
}
