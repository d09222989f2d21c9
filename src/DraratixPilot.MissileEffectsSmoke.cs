/*
 * Runs a coroutine smoke test of missile launch, flight and impact effects, and then writes the
 * results as JSON evidence. It saves the body's movement, aim, target-lock, time-scale and
 * inventory state. It lifts the body 100 units with gravity off and puts a wall ahead, fires three
 * source missile shots and scores each one in a row. Then it tests the derivative muzzle and hit
 * effects, then the impact atlas, pause freezing, pooling and cleanup. A finally block restores
 * everything that was saved. The file also has BD release input selection, BD flow sampling, and a
 * time-weighted average of a per-frame startup velocity table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview {
public sealed partial class DraratixPilot : MonoBehaviour {
 /// <summary>
 /// Each value read before the try block is a snapshot that the finally block restores. `given`
 /// makes sure the map-zone item is removed only if this run added it.
 /// </summary>
 IEnumerator MissileEffectsSmoke() {var e=new MissileFXCheck();var fx=GetComponent<DraratixMissileEffects>();var combat=GetComponent<DraratixCombatEffects>();var motor=Body.characterMotor;var foot=Body.footPosition;var gravity=motor.gravityScale;var scale=Time.timeScale;var locked=TargetLock.Enabled;var aim=qaAimEnabled;var target=TargetLock.Target;var point=qaAimPoint;GameObject wall=null;int originalItem=Body.inventory.GetItemCountPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval);bool given=false;int trailFrames=MissileTrailFrames;int trailVisible=MissileTrailVisibleFrames;var owned=new List<GameObject>();try{DraratixSourceWeapons.Load();DraratixMissileEffectAssets.Load();StopWeaponAction();
 // Target lock is turned off so that aim comes only from qaAimPoint. Effects and queued inputs are
 // cleared so that earlier activity does not add to the counters.
 OriginalMotion.Stop();Firing=qaFire=mainBurst=false; ClearQueuedInputs();fx.Clear();TargetLock.Enabled=false;TargetLock.Target=null;
 // The map-zone item, zero gravity and ForceUnground keep the lifted body floating in open space.
 // The single yield lets the teleport settle.
 Body.inventory.GiveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval,1);given=true;motor.gravityScale=0f;TeleportHelper.TeleportBody(Body,BDClearQAOrigin(foot+Vector3.up*100f));motor.velocity=Vector3.zero;motor.Motor.ForceUnground(5f);qaAimEnabled=true;Body.characterDirection.moveVector=Body.characterDirection.forward=Vector3.forward;yield return null;
 // Aim is set after one frame so corePosition reflects the teleport. Every missile material must
 // use a supported shader with _SrcBlend SrcAlpha; one failure clears the flag.
 qaAimPoint=Body.corePosition+Vector3.forward*100f;e.typedSource=DraratixMissileEffectAssets.Launch[1].count==5&&DraratixMissileEffectAssets.Hit[2].life==64f&&DraratixMissileEffectAssets.Hit[4].life==32f&&DraratixMissileEffectAssets.TrailA[1].life==20f;e.pooledBeforeFiring=fx.CreatedLayers==384;e.materials=true;foreach(var m in DraratixMissileEffectAssets.Materials.Values)e.materials&=m.shader!=null&&m.shader.isSupported&&m.GetFloat("_SrcBlend")==(float)UnityEngine.Rendering.BlendMode.SrcAlpha;
 // SyncTransforms makes the new 160x160 wall, placed 12 units ahead, visible to physics before the
 // first shot in the same frame.
 wall=new GameObject("Owned original missile effects collision fixture");wall.layer=LayerIndex.world.intVal;wall.transform.position=Body.corePosition+Vector3.forward*12f;wall.AddComponent<BoxCollider>().size=new Vector3(160f,160f,.2f);Physics.SyncTransforms();
 // The first key is fixed. Each of the two visuals then adds the first kind-3 shot, in dictionary
 // order, that maps to it, and `break` limits each visual to one shot.
 var keys=new List<uint>{1470642578u};foreach(var visual in new[]{2184681261u,36042710u}){foreach(var pair in DraratixSourceWeapons.Shots)if(pair.Value.kind==3&&DraratixMissileEffectAssets.Visual(pair.Key)==visual){keys.Add(pair.Key);break;}}
 // If a visual has no matching shot, there are fewer than three keys and the test stops here.
 if(keys.Count!=3)throw new InvalidOperationException("Three source missile presentation fixtures missing");int caseIndex=0;
 // The counters are captured before firing so that each row stores deltas, not running totals.
 foreach(uint key in keys){var row=new MissileFXCase{key=key.ToString("X8"),visual=DraratixMissileEffectAssets.Visual(key).ToString("X8")};e.cases[caseIndex++]=row;int q=MissilesFired;int r=fx.Launches;int hits=fx.Impacts;int contacts=combat.HitPulses;
  // The last history entry is taken as this shot's trace. A muzzle route counts only with exactly
  // one launch, a resolved muzzle and an offset under 1e-5.
  FireSourceShot(key,"missile_fx_QA",0f,0f,false);row.actualMissile=MissilesFired==q+1;row.launches=fx.Launches-r;var trace=SourceShotHistory[SourceShotHistory.Count-1];row.muzzleError=Vector3.Distance(fx.LastLaunch,trace.position);row.launchFromSourceMuzzle=row.launches==1&&trace.muzzleResolved&&row.muzzleError<1e-5f;
  // Only flights owned by this object and carrying this key are recorded and queued for
  // destruction. If several match, the last one sets the row. If none match, the trail flags stay
  // false.
  var flights=UnityEngine.Object.FindObjectsOfType<DraratixMissileFlight>();for(int i=0;i<flights.Length;i++){var flight=flights[i];if(flight.GetComponent<ProjectileController>().owner!=gameObject||flight.Source.key!=key)continue;owned.Add(flight.gameObject);var trail=flight.GetComponent<DraratixMissileTrail>();row.trailLife=trail.SourceLife;row.trailWidth=trail.SourceWidth;row.sourceTrail=trail.Ready&&Mathf.Abs(trail.SourceLife-.333333343f)<1e-5f&&Mathf.Abs(trail.SourceWidth-.197528288f)<1e-5f;var planes=flight.GetComponent<DraratixMissileFlightEffects>();row.flightSprites=planes!=null&&planes.Ready&&flight.OriginalVisualReady;}
  // caseIndex has already been incremented, so 1 means the first key. Waiting for end of frame
  // lets the screenshot capture a fully rendered frame.
  yield return new WaitForSeconds(.08f);if(caseIndex==1){yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(EvidencePath("missile_original_launch_actual.png"));}
  // The loop waits up to 4 seconds for a new hit pulse. Visual 36042710 expects no impacts from
  // the effect component, and every other visual expects one.
  float deadline=Time.time+4f;while(combat.HitPulses==contacts&&Time.time<deadline)yield return null;row.actualCollision=combat.HitPulses==contacts+1;row.impacts=fx.Impacts-hits;row.correctHitRoute=row.impacts==(DraratixMissileEffectAssets.Visual(key)==36042710u?0:1);
  // After the loop, the result is true only with three rows, exactly 95 kind-3 shots, and every
  // kind-3 key mapping to a nonzero visual.
  yield return new WaitForSeconds(.1f);if(caseIndex==1){yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(EvidencePath("missile_original_impact_actual.png"));var dump=new StringBuilder();var rendererObjects=UnityEngine.Object.FindObjectsOfType<Renderer>();for(int i=0;i<rendererObjects.Length;i++){var actual=rendererObjects[i];if(actual.gameObject.activeInHierarchy&&actual.enabled&&actual.name.StartsWith("Source"))dump.AppendLine(actual.name+" material="+(actual.sharedMaterial==null?"null":actual.sharedMaterial.name)+" center="+actual.bounds.center+" size="+actual.bounds.size+" scale="+actual.transform.lossyScale);}File.WriteAllText(EvidencePath("missile_fx_active_renderers.txt"),dump.ToString());}yield return new WaitForSeconds(1.1f);}e.threeSourceRows=caseIndex==3;e.allSourceMuzzleRoutes=true;foreach(var pair in DraratixSourceWeapons.Shots)if(pair.Value.kind==3){e.linkedShots++;e.allSourceMuzzleRoutes&=DraratixMissileEffectAssets.Visual(pair.Value.key)!=0;}e.threeSourceRows&=e.linkedShots==95;
  // The native missile prefab must keep its MissileController and must not gain any of the added
  // flight components.
  foreach(var row in e.cases)e.threeSourceRows&=row.actualMissile&&row.launchFromSourceMuzzle&&row.actualCollision&&row.correctHitRoute&&row.sourceTrail&&row.flightSprites;e.originalMissilePrefabPreserved=DraratixContent.NativeMissile.GetComponent<MissileController>()!=null&&DraratixContent.NativeMissile.GetComponent<DraratixMissileFlightEffects>()==null&&DraratixContent.NativeMissile.GetComponent<DraratixMissileFlight>()==null;
  // Both scans keep the last match in iteration order. A key stays 0 when nothing matches.
  e.derivativeHits=e.derivativeMuzzles=true;uint gatling=0,close=0;foreach(var pair in DraratixSourceWeapons.Shots){if(DraratixWeaponEffectLinks.MainMuzzle(pair.Value.key)&&!DraratixMainHitAssets.IsMain(0)&&pair.Value.key!=4185823173u&&pair.Value.key!=1618462335u&&pair.Value.key!=759146522u&&pair.Value.key!=3023501728u)gatling=pair.Value.key;if(DraratixWeaponEffectLinks.CloseMuzzle(pair.Value.key))close=pair.Value.key;}
  // Each key must raise its own muzzle component by exactly one pulse. A ballistic is then
  // launched 2 units in front of the wall, and the hit effect must fire within 1 second and report
  // the same key.
  var mainFX=GetComponent<DraratixMainEffects>();var closeFX=GetComponent<DraratixCloseMuzzleEffects>();var hitFX=GetComponent<DraratixMainHitEffects>();foreach(uint key in new[]{gatling,close}){int muzzlePulses=mainFX.Pulses;int closePulses=closeFX.Pulses;FireSourceShot(key,"original_derivative_fx_QA",0f,0f,false);e.derivativeMuzzles&=key==gatling?mainFX.Pulses==muzzlePulses+1:closeFX.Pulses==closePulses+1;int hits=hitFX.Pulses;Vector3 start=wall.transform.position-Vector3.forward*2f;GetComponent<DraratixBallistics>().Launch(start,Vector3.forward,DraratixSourceWeapons.Shots[key].initialSpeed,Body.damage,false,key,null,null);float deadline=Time.time+1f;while(hitFX.Pulses==hits&&Time.time<deadline)yield return null;e.derivativeHits&=hitFX.Pulses>=hits+1&&hitFX.LastKey==key;yield return new WaitForSeconds(.6f);GetComponent<DraratixBallistics>().Clear();}
  // The impact is triggered directly 4 units ahead. Its atlas check requires primary cell 11–15
  // and a matching secondary cell.
  int layers=fx.CreatedLayers;int dropped=fx.Dropped;Vector3 center=Body.corePosition+Vector3.forward*4f;fx.Impact(center,Vector3.back,keys[0]);yield return new WaitForSeconds(.2f);yield return new WaitForEndOfFrame();e.atlasSingleCells=fx.AtlasUVValid()&&fx.LastPrimaryCell>=11&&fx.LastPrimaryCell<=15&&fx.LastSecondaryCell==fx.LastPrimaryCell;
  // With time scale at 0, 0.16 real seconds must leave the age unchanged and one effect active.
  // Then 1.1 scaled seconds must let it expire.
  float age=fx.LastAge;Time.timeScale=0f;yield return new WaitForSecondsRealtime(.16f);e.pauseFrozen=fx.LastAge==age&&fx.ActiveCount==1;Time.timeScale=scale;yield return new WaitForSeconds(1.1f);e.expired=fx.ActiveCount==0;
  // A launch after expiry must reuse a pooled layer without creating new ones. Disabling the
  // component must empty the active set. tailRendered compares against the count saved at the
  // start.
  fx.Launch(center,Vector3.forward,keys[0]);e.poolReused=fx.CreatedLayers==layers&&fx.ReuseCount>0;fx.enabled=false;e.disableCleanup=fx.ActiveCount==0;fx.enabled=true;e.launchLayers=fx.LaunchNodeMask==5;e.hitLayers=fx.HitNodeMask==52;e.maximumHitLayerDimension=fx.MaximumHitLayerDimension;e.noAuxiliaryStretch=e.maximumHitLayerDimension>0f&&e.maximumHitLayerDimension<.6f;e.rendered=fx.CameraVisibleFrames>0;e.flightRendered=fx.FlightVisibleFrames>0;e.tailRendered=MissileTrailVisibleFrames>trailVisible;e.noOverflow=fx.Dropped==0&&fx.Dropped==dropped;e.mainEffectsPreserved=GetComponent<DraratixMainEffects>().Ready&&GetComponent<DraratixMainHitEffects>().Ready&&DraratixMainSourceCurves.Keys==151;
  // Trail frames are stored as the change since the test began. The other totals are cumulative on
  // the component.
  e.launches=fx.Launches;e.impacts=fx.Impacts;e.curveSamples=fx.CurveSamples;e.createdLayers=fx.CreatedLayers;e.visibleFrames=fx.CameraVisibleFrames;e.flightFrames=fx.FlightFrames;e.trailFrames=MissileTrailFrames-trailFrames;
 }finally{Time.timeScale=scale;fx.Clear();foreach(var owner in owned)if(owner!=null)NetworkServer.Destroy(owner);if(wall!=null){wall.SetActive(false);UnityEngine.Object.Destroy(wall);}if(given)Body.inventory.RemoveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval,1);e.mapBoundsItemRestored=Body.inventory.GetItemCountPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval)==originalItem;TargetLock.Enabled=locked;TargetLock.Target=target;qaAimEnabled=aim;qaAimPoint=point;motor.gravityScale=gravity;TeleportHelper.TeleportBody(Body,foot);motor.velocity=Vector3.zero;Visual.CommonMoveIntentQA=-1;e.cleanup=wall==null||!wall.activeSelf;
 // JsonUtility cannot include the cases array here, so the closing brace is cut off and the rows
 // are appended as "observedCases", with "null" for unfilled slots. Because this is in finally,
 // evidence is written even when a step throws.
 string payload=JsonUtility.ToJson(e,true);payload=payload.Substring(0,payload.LastIndexOf('}'))+",\"observedCases\":[";for(int i=0;i<e.cases.Length;i++){if(i>0)payload+=",";payload+=e.cases[i]==null?"null":JsonUtility.ToJson(e.cases[i]);}payload+="]}";File.WriteAllText(EvidencePath("missile_fx_smoke.json"),payload);Debug.Log("[EvsaVel.Playable] MISSILE_ORIGINAL_FX "+payload);}
}
 /// <summary>
 /// Reports a release only while the source is looping and the selector has reached its end.
 /// </summary>
 bool OriginalBDReleaseRequested() {
  // The early return skips all bookkeeping when either object is null. Otherwise every call
  // updates the last mask, the last choice and the decision count. Bit 128 is added for the BD key
  // or a QA hold, and the boost gauge is passed as a rounded percentage.
  if(NormalBDSource==null||BDInputSelector==null)return false;ReadOriginalBDLoopInput(NormalBDSource);int mask=NormalBDSource.InputMask;if(ReadKey(bdButton)||(QAControlling&&qaHoldBD))mask|=128;BDInputLastMask=mask;BDInputLastChoice=BDInputSelector.Select(NormalBDSource.Loop?29:28,NormalBDSource.Loop?NormalBDSource.VM.Globals[154]:NormalBDSource.Ready,(NormalBDSource.VM.Globals[25]&16777216)!=0,Mathf.RoundToInt(BoostGauge*100f),mask);BDInputDecisions++;return NormalBDSource.Loop&&BDInputSelector.IsEnd;
 }
 /// <summary>
 /// The sample stores the age from before this step, so the first sample has age bdFlowAge as it
 /// was at capture start.
 /// </summary>
 void RecordBDFlowQA(float dt) {if(captureBDFlow==null)return;captureBDFlow.trace.Add(new BDFlowSample{dt=dt,age=bdFlowAge,tick=NormalBDSource.Tick,phase=NormalBDSource.Phase,thrust=BDLastThrust,root=BDLastRoot,written=BDLastWritten,bodyForward=BDSteeringForward,thrustForward=BDThrustForward});bdFlowAge+=dt;}
 /// <summary>
 /// Time is cut at 1/60 s frame boundaries, and each frame's velocity, mirrored in x with y
 /// dropped, is weighted by its overlap. For example, start 0 and duration 1/30 add rows 0 and 1 at
 /// 1/60 each, and the result is their mean times 7.9011316. Frames past the table reuse its last
 /// row. The epsilons keep exact boundaries from stalling or being counted twice.
 /// </summary>
 Vector3 NativeStartupAverage(int mask,double start,double duration){int kind=mask==32?13:(mask==16?12:(mask==8?11:14));var rows=DraratixBDFlowData.Cases[kind].rows;double end=start+duration;Vector3 total=Vector3.zero;while(end-start>1e-8){int frame=(int)Math.Floor(start*60.0+1e-6);double boundary=Math.Min(end,(frame+1)/60.0);if(boundary<=start+1e-9){start=(frame+1)/60.0;continue;}Vector3 v=rows[Math.Min(frame,rows.Length-1)].velocity;v.x=-v.x;v.y=0f;total+=v*(float)(boundary-start);start=boundary;}return total*(7.9011316f/(float)duration);}
}
}
