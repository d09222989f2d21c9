/*
 * A nested enumerator on the pilot whose Current returns one stored value and whose Reset is not
 * supported, with a teardown that undoes a spherical-blast QA run. The teardown removes the
 * objects the run spawned, puts back the lock, gravity and foot position, stops all motion, then
 * writes the result as JSON evidence and a log line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        private sealed partial class il : IEnumerator<object>, IEnumerator, IDisposable
        {
            object IEnumerator<object>.Current { [System.Diagnostics.DebuggerHidden] get { return fab; } }
            [System.Diagnostics.DebuggerHidden] void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { [System.Diagnostics.DebuggerHidden] get { return fab; } }
            private void fav()
            {
                faa = -1;
                DraratixPilot pilot = fac;
                // Cleared first, so the cleanup test at the end checks that none of the steps in
                // between queued a new one.
                DraratixBurstMissile.Pending = null;
                if (fak != null) NetworkServer.Destroy(fak);
                if (fal != null) UnityEngine.Object.Destroy(fal.gameObject);
                // The body the object reports is destroyed before the object itself, both through
                // NetworkServer.
                if (faj != null)
                {
                    CharacterBody smokeBody = faj.GetBody();
                    if (smokeBody != null) NetworkServer.Destroy(smokeBody.gameObject);
                    NetworkServer.Destroy(faj.gameObject);
                }
                pilot.TargetLock.Enabled = fah;
                pilot.TargetLock.Target = fai;
                // Gravity goes back before the teleport, and velocity is zeroed after it, so the
                // body rests still at the saved foot position.
                faf.gravityScale = fag;
                pilot.TeleportWeaponQAFoot(fae);
                faf.velocity = Vector3.zero;
                pilot.StopWeaponAction();
                pilot.OriginalMotion.Stop();
                pilot.ActionUntil = pilot.LandingUntil = 0;
                // Cleanup holds only when gravity equals the saved value and no burst missile is
                // pending.
                fad.cleanup = faf.gravityScale == fag && DraratixBurstMissile.Pending == null;
                File.WriteAllText(pilot.EvidencePath("spherical_blast_smoke.json"), JsonUtility.ToJson(fad, true));
                Debug.Log("[EvsaVel.Playable] SPHERICAL_BLAST " + JsonUtility.ToJson(fad));
            }
        }
    }
}
