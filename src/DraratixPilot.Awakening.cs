/*
 * Handles the awakening key: below awakening it spends a gauge of at least 50 to enter a timed
 * awakened state, and while awakened it fires one awakening attack. Entering the state clears the
 * current action and landing lock, then refills ammo, reloads, boost and assist charge. The QA
 * coroutine runs a smoke test under temporary immunity and, in its finally block, returns the body
 * to a saved spot and restores input before starting a HUD check.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;

namespace EvsaVel.Stage3Preview {
public sealed partial class DraratixPilot:MonoBehaviour {
 void HandleAwakeningKeyDown(){
  AwakeningInputEvents++;
  // While awakened, each press goes to the attack; the result reads "spent" once that single
  // attack has fired.
  if(Awakened){AwakeningInputResult=awakeningAttackUsed?"spent":"attack";AwakeningAttack();return;}
  AwakeningInputResult=AwakeningGauge<50?"need_gauge":"activate";
  // Only the voice line plays here; ActivateAwakening repeats the gauge check and returns early.
  if(AwakeningGauge<50)PilotVoice("awakening_lack",35);
  ActivateAwakening();
 }
 public void ActivateAwakening(){
  if(!LocalInput()||Awakened||AwakeningGauge<50)return;
  if(Visual)Visual.CancelOriginalReaction();
  StopWeaponAction();
  OriginalMotion.Stop();
  LandingUntil=Time.time;
  LandingRecoveryPending=false;
  // The gauge is saved before zeroing so the duration and overlay can still use it.
  float committed=AwakeningGauge;
  AwakeningGauge=0;
  awakeningAttackUsed=false;
  assistSpecialUsed=false;
  AssistAmmo=1;
  AssistReload=0;
  // A full gauge of 100 gives 15 seconds; anything from 50 to 99 gives 9.
  awakeDuration=committed>=100?15:9;
  awakeUntil=Time.time+awakeDuration;
  PilotVoice("awakening",80);
  mainAmmo=150;missileAmmo=MissileCapacity;subAmmo=spinAmmo=2;
  mainReload=missileReload=0;BoostGauge=100;
  // The barrier is a quarter of max health, so 400 max health gives 100; only the server adds it.
  if(AwakeningType=="E"&&NetworkServer.active)Body.healthComponent.AddBarrier(Body.maxHealth*.25f);
  Animate("15winbgn02_sht_gnd_fr",.6f);
  if(!QAControlling||qaAwakeningPresentation){var overlay=GetComponent<DraratixAwakeningPresentation>();if(overlay)overlay.Play(committed>=100,AwakeningType);}
 }
 void AwakeningAttack(){
  // awakeningAttackUsed allows one attack per awakening and is cleared by ActivateAwakening.
  if(!LocalInput()||!Awakened||awakeningAttackUsed)return;
  awakeningAttackUsed=true;
  BeginSourceAction("awakening_"+(Body.characterMotor.isGrounded?"gnd":"air"),true,false);
 }
 IEnumerator GuardedSmoke(){QAControlling=true;Body.AddBuff(RoR2Content.Buffs.Immune);
  try{yield return RunOwnedQATree(Smoke());}finally{
   // The return to the saved spot needs a recorded position and a living body.
   if(qaSafeFootReady&&Body&&Body.healthComponent.alive){OriginalMotion.Stop();TeleportHelper.TeleportBody(Body,qaSafeFoot);Body.characterMotor.velocity=Vector3.zero;}
   DraratixAudioAssets.RestoreMonitor();
   QAControlling=false;if(Body)Body.RemoveBuff(RoR2Content.Buffs.Immune);
   DraratixOnlyInput.TestBackquote=-1;qaHoldBD=false;
   File.WriteAllText(EvidencePath("qa_cleanup.json"),"{\"manual_input_restored\":true,\"temporary_immunity_removed\":true}");}
  // This runs after cleanup, and only if the body and its master exist.
  var bep=FindObjectOfType<BepInExEntry>();if(bep&&Body&&Body.master)bep.StartCoroutine(DraratixHUDRoleQA.Run(Body.master,Body.footPosition));
 }
}
}
