/*
 * Runs two self-test coroutines and drives the back melee grab. VoiceSmoke and LandingPenaltySmoke
 * save the pilot's state, stage actions on a temporary floor, record pass flags, then restore
 * state in finally and write a JSON file plus a log line. The grab starts with BeginBackMelee,
 * after which TickBackMelee runs each tick. Until a grab, it sweeps for a victim during the grab
 * window, on the server only. Once CaptureBackVictim saves and freezes the victim's motor,
 * rigidbody and AI, it holds the victim in front, replays the timed event table, then lets
 * ReleaseBackVictim restore the saved fields.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Reflection;
using System.Collections;using System.Globalization;using System.Linq;
using Math=System.Math;using Action=System.Action;using Array=System.Array;using Exception=System.Exception;
using BepInEx;using RoR2;using RoR2.Networking;using RoR2.Skills;using RoR2.CharacterAI;
using UnityEngine;using UnityEngine.Networking;
using UnityEngine.AddressableAssets;using UnityEngine.SceneManagement;using UnityEngine.Rendering;
using UnityEngine.UI;using UnityEngine.Playables;
using Object=UnityEngine.Object;using Behaviour=UnityEngine.Behaviour;using Debug=UnityEngine.Debug;
using Random=UnityEngine.Random;using Mathf=UnityEngine.Mathf;using Color=UnityEngine.Color;using Vector2=UnityEngine.Vector2;using Vector3=UnityEngine.Vector3;using Quaternion=UnityEngine.Quaternion;
using Rect=UnityEngine.Rect;using BindingFlags=System.Reflection.BindingFlags;
namespace EvsaVel.Stage3Preview{
using MonoMod.RuntimeDetour;

public sealed partial class DraratixPilot:MonoBehaviour{
 /// <summary>
 /// Everything changed here is captured first so the finally block can put it back. That block also
 /// runs when the readiness check throws, so a partial evidence file is still written.
 /// </summary>
 IEnumerator VoiceSmoke(){
  var e=new VoiceCheck();
  var voice=GetComponent<DraratixVoice>();
  var origin=Body.footPosition;
  var gravity=Body.characterMotor.gravityScale;
  var awake=awakeUntil;
  var gauge=AwakeningGauge;
  var health=Body.healthComponent.health;
  var missiles=missileAmmo;
  var main=mainAmmo;
  var assists=AssistAmmo;
  var immune=Body.GetBuffCount(RoR2Content.Buffs.Immune);
  GameObject floor=null;
  var volume=DraratixVoiceAssets.Volume;
  // The previous suppression flag is kept so finally can restore it rather than force it off.
  var suppress=voice!=null&&voice.SuppressContextEvents;
  if(voice!=null)voice.SuppressContextEvents=true;
  try{
   // Polls each frame for up to three seconds for the voice to report Ready.
   float ready=Time.time+3;
   while((voice==null||!voice.Ready)&&Time.time<ready)yield return null;
   if(voice==null||!voice.Ready)throw new InvalidOperationException("Original voice not ready");
   e.clips=DraratixVoiceAssets.Count;e.groups=DraratixVoiceAssets.Groups.Count;
   // sourcePilot02 needs exactly 67 clips and, on the next line, every clip name in every group to
   // start with the given prefix.
   e.bankLoaded=DraratixVoiceAssets.Loaded;e.sourcePilot02=e.clips==67;
   foreach(var dir in DraratixVoiceAssets.Groups.Values)foreach(var c in dir)e.sourcePilot02&=c.name.StartsWith("vo_16_p02_",StringComparison.Ordinal);
   // Each category is cued on its own from silence, at priority 10 with the true flag, so one row
   // shows whether that category posts and plays.
   foreach(var category in new[]{"attack","assist","awakening","damage","step","empty","death","spawn"}){
    voice.Silence();
    var row=new VoiceCase{category=category};
    row.posted=voice.Cue(category,10,true);
    row.name=voice.LastName;row.id=voice.Playing;
    yield return new WaitForSeconds(.06f);
    // PlayPosition is sampled twice, 0.06 s apart, and the larger value kept; a row counts as
    // advanced only when it exceeds 20.
    row.position=voice.PlayPosition;
    yield return new WaitForSeconds(.06f);
    row.position=Mathf.Max(row.position,voice.PlayPosition);
    row.advanced=row.position>20;
    e.cases.Add(row);
   }
   e.allCategoryTransport=e.cases.TrueForAll(c=>c.posted&&c.advanced);
   voice.Silence();voice.Cue("attack",10,true);
   var first=voice.LastName;voice.Silence();voice.Cue("attack",10,true);
   e.variation=voice.LastName!=first;
   var playing=voice.Playing;var interrupts=voice.Interrupts;
   // With an attack cue playing at priority 10, an awakening cue at 80 without the flag must
   // succeed. It must also change Playing and raise Interrupts by exactly one.
   e.priorityInterrupts=voice.Cue("awakening",80,false)&&voice.Playing!=playing&&voice.Interrupts==interrupts+1;
   playing=voice.Playing;
   // The reverse must fail: a priority-10 attack must be refused and leave the same Playing value.
   e.lowPriorityBlocked=!voice.Cue("attack",10,false)&&voice.Playing==playing;
   voice.Silence();
   // At zero volume a forced cue must be refused and the voice stay silent; volume is restored at
   // once and again in finally.
   DraratixVoiceAssets.Volume=0;
   e.zeroVolumeBlocks=!voice.Cue("attack",10,true)&&voice.Silent;
   DraratixVoiceAssets.Volume=volume;
   // A 100×1×100 world-layer cube is placed 20 units above the safe foot point, or the start point
   // when none is ready. SyncTransforms makes physics see it before the teleport.
   floor=GameObject.CreatePrimitive(PrimitiveType.Cube);
   floor.name="Draratix pilot voice QA floor";floor.layer=LayerIndex.world.intVal;
   floor.transform.position=(qaSafeFootReady?qaSafeFoot:origin)+Vector3.up*20;
   floor.transform.localScale=new Vector3(100,1,100);
   Physics.SyncTransforms();
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
   qaFire=false;qaMoveUntil=0;Body.characterMotor.gravityScale=1;
   // The cube's top is 0.5 above its centre, so the foot lands 0.05 above the surface.
   TeleportWeaponQAFoot(floor.transform.position+Vector3.up*.55f);
   Body.characterMotor.velocity=Vector3.zero;
   yield return new WaitForSeconds(.8f);
   voice.Silence();LandingUntil=0;
   mainAmmo=150;mainReload=0;mainWasHeld=false;
   qaAimEnabled=true;qaAimPoint=Body.corePosition+BodyHeading*80;
   // Main fire is held for 1.1 s; the check expects more rounds but exactly one new voice start,
   // so per-bullet cues would fail noBulletSpam.
   int count=voice.Starts;int rounds=Rounds;qaFire=true;
   yield return new WaitForSeconds(1.1f);qaFire=false;
   e.mainActionVoice=voice.Starts==count+1&&voice.LastCategory=="attack"&&Rounds>rounds;
   e.noBulletSpam=voice.Starts==count+1;
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
   // Missile and CS fire are both expected to start one cue of the weapon_attack category.
   voice.Silence();missileAmmo=40;missileReload=0;nextMissile=0;count=voice.Starts;
   FireOrdinaryMicro();
   e.ordinaryMissileVoice=voice.Starts==count+1&&voice.LastCategory=="weapon_attack";
   voice.Silence();count=voice.Starts;FireSourceCS("neutral");
   e.csVoice=voice.Starts==count+1&&voice.LastCategory=="weapon_attack";
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
   voice.Silence();AssistAmmo=1;AssistReload=0;count=voice.Starts;
   var called=CallAssist();yield return new WaitForSeconds(.12f);
   e.assistActionVoice=called&&voice.Starts==count+1&&voice.LastCategory=="assist";
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
   // Clearing awakeUntil and filling the gauge to 100 lets HandleAwakeningKeyDown actually awaken.
   voice.Silence();awakeUntil=0;AwakeningGauge=100;count=voice.Starts;
   HandleAwakeningKeyDown();
   e.awakeningActionVoice=Awakened&&voice.Starts==count+1&&voice.LastCategory=="awakening";
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
   voice.Silence();BoostGauge=100;count=voice.Starts;
   var stepped=StartStep("left");
   e.stepActionVoice=stepped&&voice.Starts==count+1&&voice.LastCategory=="step";
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
   // Zero ammo with a reload six seconds away puts the trigger press on the empty path; the
   // release call follows.
   voice.Silence();mainWasHeld=false;mainAmmo=0;mainReload=Time.time+6;count=voice.Starts;
   UpdateMainBurst(true);
   e.emptyActionVoice=voice.Starts==count+1&&voice.LastCategory=="empty";
   UpdateMainBurst(false);
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
   voice.Silence();
   while(Body.HasBuff(RoR2Content.Buffs.Immune))Body.RemoveBuff(RoR2Content.Buffs.Immune);
   count=voice.Starts;float before=Body.healthComponent.health;
   // Damage is the smaller of 3 and 10% of health, e.g. 200 health takes 3 and 20 health takes 2.
   Body.healthComponent.TakeDamage(new DamageInfo{damage=Mathf.Min(3,before*.1f),position=Body.corePosition,attacker=null,damageType=DamageType.BypassArmor});
   yield return null;yield return null;
   e.realDamageVoice=Body.healthComponent.health<before&&voice.Starts==count+1&&voice.LastCategory=="damage";
   Body.healthComponent.health=health;
   while(Body.GetBuffCount(RoR2Content.Buffs.Immune)<immune)Body.AddBuff(RoR2Content.Buffs.Immune);
   voice.Silence();voice.Cue("attack",10,true);
   // The pause screen is toggled only if it was closed, and toggled back the same way, so an
   // already open pause is left as found.
   var paused=PauseManager.PauseScreenIsOpen();
   if(!paused)PauseManager.TogglePauseScreen();
   yield return null;yield return null;
   e.pauseStops=voice.Silent;
   if(!paused)PauseManager.TogglePauseScreen();
   yield return null;
   voice.Cue("attack",10,true);
   // Disabling the component must leave the voice silent.
   voice.enabled=false;
   e.disableStops=voice.Silent;voice.enabled=true;
   // Loads the stock Commando body prefab to check it carries no DraratixVoice component.
   var request=Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
   yield return request;
   e.nativePrefabIsolated=request.Result.GetComponent<DraratixVoice>()==null;
   e.starts=voice.Starts;e.nativeEnds=voice.Ends;
  }finally{
   // Closes a pause screen left open by an aborted run.
   if(PauseManager.PauseScreenIsOpen())PauseManager.TogglePauseScreen();
   DraratixVoiceAssets.Volume=volume;
   if(voice!=null){voice.Silence();voice.enabled=true;voice.SuppressContextEvents=suppress;voice.ResetContext();}
   qaAimEnabled=qaFire=false;StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
   awakeUntil=awake;AwakeningGauge=gauge;mainAmmo=main;missileAmmo=missiles;mainReload=missileReload=0;AssistAmmo=assists;
   Body.healthComponent.health=health;
   while(Body.GetBuffCount(RoR2Content.Buffs.Immune)<immune)Body.AddBuff(RoR2Content.Buffs.Immune);
   Body.characterMotor.gravityScale=gravity;TeleportWeaponQAFoot(origin);Body.characterMotor.velocity=Vector3.zero;
   if(floor!=null){floor.SetActive(false);Destroy(floor);}
   // Destroy is deferred to the end of the frame, so the floor reference is still live here and
   // the flag rests on SetActive(false).
   e.temporaryFloorRemoved=floor==null||!floor.activeSelf;e.cleanup=true;
   string json=JsonUtility.ToJson(e,true).TrimEnd();
   var cases="";foreach(var c in e.cases){if(cases.Length>0)cases+=",";cases+=JsonUtility.ToJson(c);}
   // After TrimEnd the last character is the closing brace. It is cut off, and an observedCases
   // array is added and closed, built by serializing each case on its own. No cases gives an empty
   // array.
   json=json.Substring(0,json.Length-1)+",\"observedCases\":["+cases+"]}";
   File.WriteAllText(EvidencePath("pilot_voice_smoke.json"),json);
   Debug.Log("[EvsaVel.Playable] PILOT_VOICE "+json);
  }
 }
 /// <summary>
 /// While a landing is latched and still locked, the tier recorded at landing is reported;
 /// otherwise the tier comes from the current gauge.
 /// </summary>
 public int BoostPenaltyTier=>boostLandingLatched&&LandingLocked?LastLandingTier:DraratixLandingRules.Instance.Tier(BoostGauge);
 IEnumerator LandingPenaltySmoke(){
  var e=new LandingCheck();
  var rules=DraratixLandingRules.Instance;var foot=Body.footPosition;
  var gravity=Body.characterMotor.gravityScale;var panel=GetComponent<DraratixBattleHUD>();
  GameObject floor=null;
  try{
   // Each value divided by 100 is a gauge level, and Hundredths must return the paired value. For
   // example, gauge 30 expects 2300 and gauge 0 expects 4000.
   var cut=new[]{10000,5000,4001,4000,3999,3000,2000,1000,40,1,0};
   var exp=new[]{2000,2000,2000,2000,2000,2300,2700,3100,3400,3500,4000};
   e.sourceBoundaryCases=true;
   for(int i=0;i<cut.Length;i++)e.sourceBoundaryCases&=rules.Hundredths(cut[i]/100f)==exp[i];
   floor=GameObject.CreatePrimitive(PrimitiveType.Cube);
   floor.name="Draratix landing penalty QA floor";floor.layer=LayerIndex.world.intVal;
   floor.transform.position=(qaSafeFootReady?qaSafeFoot:foot)+Vector3.up*20;
   floor.transform.localScale=new Vector3(60,1,60);Physics.SyncTransforms();
   var top=floor.transform.position+Vector3.up*.5f;
   // One landing per gauge level, each starting from a fully stopped pilot.
   foreach(var gauge in new[]{75f,20f,0f}){
    StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;
    qaFire=qaHeadingMoving=false;qaMoveUntil=0;Body.inputBank.moveVector=Vector3.zero;
    // Gravity is off and ForceUnground is applied so the motor does not snap back to the floor
    // three units below.
    Body.characterMotor.gravityScale=0;TeleportWeaponQAFoot(top+Vector3.up*3);
    Body.characterMotor.Motor.ForceUnground(.2f);Body.characterMotor.velocity=Vector3.zero;
    BoostGauge=gauge;boostSpent=true;wasGrounded=false;LandingRecoveryPending=true;
    yield return new WaitForSeconds(.25f);
    var row=new LandingCase{gauge=gauge,tier=rules.Tier(gauge),hundredths=rules.Hundredths(gauge),expectedSeconds=rules.Seconds(gauge)};
    // After 0.25 s airborne the gauge must be unchanged and the pilot still ungrounded.
    row.noAirRefill=BoostGauge==gauge&&!Body.characterMotor.isGrounded;
    // Gravity returns with a 6-unit downward push; the wait below gives up after three seconds,
    // then one extra frame lets landing logic run.
    Body.characterMotor.gravityScale=1;Body.characterMotor.velocity=Vector3.down*6;
    var timeout=Time.time+3;
    while(!Body.characterMotor.isGrounded&&Time.time<timeout)yield return null;
    yield return null;
    row.grounded=Body.characterMotor.isGrounded;
    // StartBD is only called when LandingLocked is true; it must be refused.
    row.blocked=LandingLocked&&!StartBD(KeyCode.L,false);
    // Waiting for the end of frame lets the HUD draw before its state is read and the screenshot
    // taken.
    yield return new WaitForEndOfFrame();
    row.latchedColor=panel.DisplayedBoostState==row.tier&&LastLandingTier==row.tier&&LastLandingHundredths==row.hundredths;
    ScreenCapture.CaptureScreenshot(EvidencePath("landing_tier_"+row.tier+"_actual.png"));
    bool early=false;timeout=Time.time+2;
    // Stops at a full gauge or after two seconds. Any gauge change before LandingUntil, with a 1
    // ms tolerance, marks an early refill.
    while(BoostGauge<100&&Time.time<timeout){if(Time.time<LandingUntil-.001f&&BoostGauge!=gauge)early=true;yield return null;}
    row.observedSeconds=Time.time-LastLandingStarted;
    // The observed delay must fall from 1 ms before to 0.12 s after the expected value, so
    // expected 2.3 s accepts about 2.299 up to 2.42.
    row.refilledAfterDelay=!early&&BoostGauge==100&&!LandingLocked&&row.observedSeconds>=row.expectedSeconds-.001f&&row.observedSeconds<row.expectedSeconds+.12f;
    e.cases.Add(row);
   }
   // allContacts also requires exactly three cases, so a loop that stopped early fails it.
   e.allContacts=e.cases.Count==3&&e.cases.TrueForAll(c=>c.grounded&&c.blocked&&c.refilledAfterDelay&&c.noAirRefill);
   e.threeColors=e.cases.TrueForAll(c=>c.latchedColor);
  }finally{
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0;BoostGauge=100;boostSpent=boostLandingLatched=qaFire=qaHeadingMoving=qaHoldBD=qaHoldThrust=false;
   Body.characterMotor.gravityScale=gravity;TeleportWeaponQAFoot(foot);Body.characterMotor.velocity=Vector3.zero;
   if(floor!=null){floor.SetActive(false);Destroy(floor);}
   e.temporaryFloorRemoved=floor==null||!floor.activeSelf;e.cleanup=true;
   var json=JsonUtility.ToJson(e,true).TrimEnd();
   var cases="";foreach(var c in e.cases){if(cases.Length>0)cases+=",";cases+=JsonUtility.ToJson(c);}
   json=json.Substring(0,json.Length-1)+",\"observedCases\":["+cases+"]}";
   File.WriteAllText(EvidencePath("landing_penalty_smoke.json"),json);Debug.Log("[EvsaVel.Playable] LANDING_PENALTY "+json);
  }
 }
 public bool BackMeleeActive=>backActive;public bool BackMeleeCaptured=>backCaptured;public CharacterBody BackMeleeVictim=>backVictim;
 /// <summary>
 /// Aims at the victim's main hurtbox when present, else its core; backVictim must be non-null.
 /// </summary>
 Vector3 BackTargetPoint=>backVictim.mainHurtBox!=null?backVictim.mainHurtBox.transform.position:backVictim.corePosition;
 /// <summary>
 /// Refused without local input, while landing locked, when already active, or while an awakening
 /// source action runs. On success it loads rules and starts the windup motion bound to Back995.
 /// </summary>
 bool BeginBackMelee(){
  if(!LocalInput()||LandingLocked||backActive||sourceAction!=null&&sourceAction.name.StartsWith("awakening_"))return false;
  DraratixBackRules.Load();StopWeaponAction();
  backActive=true;PilotWeaponVoice("back_U",25);backCaptured=false;backApproach=false;backBegin=Time.time;
  backPreviousCore=Body.corePosition;backFacing=Facing();
  ++BackMeleeStarts;
  OriginalMotion.Begin("kakub11a_sht_air_fr",backFacing,false,false);
  Visual.BindNativeMotion("backU",DraratixNativeMeleeBinds.Back995);
  Animate("kakub11a_sht_air_fr",OriginalMotion.Duration);
  return true;
 }
 void CancelBackMelee(){
  // Pods and the mask are only touched if a grab was running; the victim is released either way.
  if(backActive)ReleaseSourcePods();
  if(backActive)SourceMaskVisible=false;
  ReleaseBackVictim();
  backActive=false;backCaptured=false;backApproach=false;
 }
 /// <summary>
 /// Returns early when nothing is held, so BackMeleeReleases counts only real releases and repeated
 /// calls are harmless.
 /// </summary>
 void ReleaseBackVictim(){
  if(backVictim==null&&backMotor==null&&backRigid==null&&backAI.Count==0)return;
  if(backMotor!=null){
   if(backMotor.Motor!=null)backMotor.Motor.enabled=backKccEnabled;
   backMotor.enabled=backMotorEnabled;backMotor.gravityScale=backMotorGravity;
   backMotor.velocity=Vector3.zero;
  }
  if(backRigid!=null){
   backRigid.isKinematic=backRigidKinematic;backRigid.useGravity=backRigidGravity;
   // Saved velocity is put back only on a body that was not kinematic before the grab.
   if(!backRigidKinematic)backRigid.velocity=backRigidVelocity;
  }
  // backAI and backAIEnabled are parallel lists filled together in CaptureBackVictim; destroyed
  // AIs are skipped.
  for(int i=0;i<backAI.Count;i++)if(backAI[i]!=null)backAI[i].enabled=backAIEnabled[i];
  backAI.Clear();backAIEnabled.Clear();backMotor=null;backRigid=null;backVictim=null;++BackMeleeReleases;
 }
 /// <summary>
 /// Each original value is saved before being overwritten, so ReleaseBackVictim can restore it.
 /// </summary>
 void CaptureBackVictim(CharacterBody victim){
  // Contact frame is motion time at 60 frames per second.
  BackMeleeLastContactFrame=OriginalMotion.Elapsed*60f;
  backVictim=victim;backCaptured=true;backCursor=0;backCaptureAt=Time.time;++BackMeleeGrabs;
  backMotor=victim.characterMotor;
  if(backMotor!=null){
   backMotorEnabled=backMotor.enabled;
   backKccEnabled=backMotor.Motor!=null&&backMotor.Motor.enabled;
   backMotorGravity=backMotor.gravityScale;backMotor.gravityScale=0;backMotor.velocity=Vector3.zero;
   if(victim.inputBank!=null)victim.inputBank.moveVector=Vector3.zero;
  }
  backRigid=victim.GetComponent<Rigidbody>();
  if(backRigid!=null){
   backRigidKinematic=backRigid.isKinematic;backRigidGravity=backRigid.useGravity;
   backRigidVelocity=backRigid.velocity;backRigid.isKinematic=true;backRigid.useGravity=false;
  }
  // Every BaseAI under the victim's master, inactive ones included, is disabled and its prior
  // state stored.
  if(victim.master!=null)foreach(var ai in victim.master.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true)){
   backAI.Add(ai);backAIEnabled.Add(ai.enabled);ai.enabled=false;
  }
  // A new damage group starts for the grab's hits, then the motion switches to the hold animation
  // bound to Back997.
  combatGroup=new DraratixDamageGroup();
  OriginalMotion.Stop();
  OriginalMotion.Begin("kakub21a_sht_air_fr",backFacing,false,false);
  Visual.BindNativeMotion("backU",DraratixNativeMeleeBinds.Back997);
  Animate("kakub21a_sht_air_fr",OriginalMotion.Duration);
  // Channel state is created lazily on the first grab and kept after.
  if(SourceParts==null)SourceParts=new OriginalScenePartChannels(1.1920929e-07f);
  SourceMaskVisible=true;
  Firing=mainBurst=false;Body.characterMotor.velocity=Vector3.zero;
  PlaceBackVictim();
 }
 /// <summary>
 /// Does nothing once the victim is released or dead.
 /// </summary>
 void PlaceBackVictim(){
  if(backVictim==null||!backVictim.healthComponent.alive)return;
  // Distance is both radii plus 0.65, e.g. radii 1 and 1.5 place the target point 3.15 ahead.
  var distance=Body.bestFitActualRadius+backVictim.bestFitActualRadius+.65f;
  var desiredCore=Body.corePosition+backFacing*distance;
  // If world geometry lies in between, the point is pulled back to 0.2 before the hit.
  if(Physics.Linecast(Body.corePosition,desiredCore,out RaycastHit hit,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))desiredCore=hit.point-backFacing*.2f;
  // The transform is offset so the target point, not the pivot, ends at the desired spot.
  var desired=backVictim.transform.position+desiredCore-BackTargetPoint;
  if(backMotor!=null){
   TeleportHelper.TeleportBody(backVictim,desired);
   backMotor.velocity=Vector3.zero;if(backVictim.inputBank!=null)backVictim.inputBank.moveVector=Vector3.zero;
  }else backVictim.transform.position=desired;
  Physics.SyncTransforms();
 }
 /// <summary>
 /// Sweeps a capsule from the previous tick's core to a point ahead of the current core, covering
 /// movement between ticks.
 /// </summary>
 void TryBackContact(){
  var previousCore=backPreviousCore;
  var radius=Mathf.Max(.5f,Body.bestFitActualRadius)+.8f;
  // Hits are capped by backOverlap's length; triggers are included.
  var count=Physics.OverlapCapsuleNonAlloc(previousCore,Body.corePosition+backFacing*radius,
   Mathf.Max(.2f,Body.bestFitActualRadius*.7f),backOverlap,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
  if(QAControlling){
   BackContactCandidates=count;
   BackContactDiagnostic="frame="+(OriginalMotion.Elapsed*60)+" start="+previousCore+" end="+(Body.corePosition+backFacing*radius);
  }
  CharacterBody best=null;float bestDistance=float.PositiveInfinity;
  for(int i=0;i<count;i++){
   var hurt=backOverlap[i].GetComponent<HurtBox>();
   var health=hurt==null?null:hurt.healthComponent;var victim=health==null?null:health.body;
   if(QAControlling)BackContactDiagnostic+=";"+backOverlap[i].name+" hp="+(health==null?"null":health.name)+" body="+(victim==null?"null":victim.name);
   // Skips colliders without a body, the pilot itself, dead targets and hits the friendly-fire
   // check refuses.
   if(victim==null||victim==Body||!health.alive||!FriendlyFireManager.ShouldDirectHitProceed(health,Body.teamComponent.teamIndex))continue;
   var center=hurt.transform.position;
   var distance=Vector3.SqrMagnitude(center-previousCore);
   // Targets more than slightly behind the facing direction, or with world geometry between, are
   // ignored.
   if(Vector3.Dot(center-previousCore,backFacing)<-.1f)continue;
   if(Physics.Linecast(previousCore,center,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))continue;
   // The nearest remaining candidate by squared distance from the sweep start is grabbed.
   if(distance<bestDistance){best=victim;bestDistance=distance;}
  }
  if(best!=null)CaptureBackVictim(best);
 }
 void TickBackMelee(){
  if(!backActive)return;
  if(!Body.healthComponent.alive){CancelBackMelee();return;}
  if(!backCaptured){
   float frame=OriginalMotion.Elapsed*60;
   // At the windup end the motion jumps to the approach start. ActionStarted shifts back by the
   // same time so elapsed-time readers match the seek.
   if(!backApproach&&frame>=DraratixBackRules.WindupEnd){
    backApproach=true;OriginalMotion.Seek(DraratixBackRules.ApproachStart/60f);
    Visual.BindNativeMotion("backU",DraratixNativeMeleeBinds.Back996);
    ActionStarted=Time.time-DraratixBackRules.ApproachStart/60f;
   }
   // Contact is tried only inside the grab window and only on the server.
   if(frame>=DraratixBackRules.GrabStart&&frame<=DraratixBackRules.GrabEnd&&NetworkServer.active)TryBackContact();
   backPreviousCore=Body.corePosition;
   // If the motion ends with no grab, the move ends now.
   if(!OriginalMotion.IsRootActive){CancelBackMelee();ActionUntil=Time.time;}
   return;
  }
  // Captured-phase frames count from the capture time at 60 per second.
  float elapsed=(Time.time-backCaptureAt)*60;
  if(backVictim!=null&&!backVictim.healthComponent.alive){CancelBackMelee();OriginalMotion.Cancel(true);ActionUntil=Time.time;return;}
  PlaceBackVictim();
  // Events are consumed in table order, each once via backCursor. The table must be ascending by
  // frame, since a later smaller frame waits behind a larger one.
  while(backCursor<DraratixBackRules.Events.Length&&DraratixBackRules.Events[backCursor].frame<=elapsed+.0001f){
   var evt=DraratixBackRules.Events[backCursor++];
   // Kind 4 applies a weapon part and kind 1 fires a shot, counted as a missile when the shot's
   // kind is 3; other kinds only advance the cursor.
   if(evt.kind==4)ApplyWeaponPart(evt.args);
   else if(evt.kind==1){
    var shot=DraratixSourceWeapons.Shots[evt.args[0]];
    FireSourceShot(evt.args[0],"back_melee",evt.frame/60f,elapsed/60,false);
    ++BackMeleeShots;
    if(shot.kind==3)++BackMeleeMissiles;
   }
  }
  // Once released, backVictim is null, so later PlaceBackVictim calls return early.
  if(elapsed>=DraratixBackRules.ReleaseFrame)ReleaseBackVictim();
  // The end of the motion ends the move, releases pods, hides the mask and sets ActionUntil to
  // now.
  if(!OriginalMotion.IsRootActive){CancelBackMelee();ReleaseSourcePods();SourceMaskVisible=false;ActionUntil=Time.time;}
 }
}}
