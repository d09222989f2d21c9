/*
 * Runs two in-game smoke checks of the boost dash and writes each result as JSON evidence.
 * BDInputSmoke sets up a temporary floor and drives boost-key taps at two gaps, recording what
 * each double tap did. It then checks that a different key or a tap after the window does not
 * start a dash. BDMainSmoke runs three dashes while firing the main weapon, sampling the arm pose,
 * gun axis, shot history and lower-body bones, and takes a screenshot of each. Both reset shared
 * weapon, gauge and QA state in finally blocks before the JSON is written.
 */
using RoR2;
using RoR2.UI;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        IEnumerator BDInputSmoke()
        {
            // window is reused after the case loop to wait just past the double-tap window.
            var result = new BDInputCheck{window=DraratixContent.BoostDoubleTapWindow};
            Vector3 qaOrigin=Body.footPosition;
            GameObject floor=GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name="Draratix BD input QA floor"; floor.layer=LayerIndex.world.intVal;
            // The floor is 30 units above the start foot and 1 unit thick, so its top is 0.5 above
            // its centre. floorPosition adds 0.55, which puts the foot just above that surface.
            floor.transform.position=(qaSafeFootReady?qaSafeFoot:qaOrigin)+Vector3.up*30f;
            // SyncTransforms lets physics queries see the new floor before the body is teleported
            // onto it.
            floor.transform.localScale=new Vector3(100f,1f,100f); Physics.SyncTransforms();
            Vector3 floorPosition=floor.transform.position+Vector3.up*0.55f;
            qaFire=qaHoldBD=qaHoldThrust=false; qaMoveUntil=0f;
            try
            {
                // Each value is a requested delay in seconds between the first and second tap.
                float[] holds={.3f,.36f};
                for(int i=0;i<holds.Length;i++)
                {
                    // Every case starts from a full gauge with no action, landing or motion in
                    // progress, so earlier cases cannot leak into it.
                    float gap=holds[i]; StopWeaponAction(); OriginalMotion.Stop(); LandingUntil=ActionUntil=0f; BoostGauge=100f; boostSpent=false;
                    TeleportWeaponQAFoot(floorPosition);
                    Body.characterMotor.Motor.ForceUnground(0f); Body.characterMotor.velocity=Vector3.zero;
                    // Waits up to 3 s to be grounded and free of the landing lock, then settles
                    // for 0.8 s.
                    float retryUntil=Time.time+3f; while((!Body.characterMotor.isGrounded || LandingLocked) && Time.time<retryUntil)
                        yield return null;
                    yield return new WaitForSeconds(.8f);
                    // stableGroundStart is overwritten by every case, so the saved value reflects
                    // the last one.
                    var c=new BDInputCase{requestedGap=gap};result.stableGroundStart=Body.characterMotor.isGrounded && !LandingLocked;
                    // Puts the previous tap 10 s in the past so this tap is not paired with an
                    // earlier one.
                    lastBoostTap=-10f;lastBoostTapJump=false;float first=Time.time;float firstStartY=Body.footPosition.y;
                    HandleBoostKeyDown(KeyCode.L);yield return new WaitForSeconds(.06f);
                    // firstTapJumped needs the body airborne and either a rise over 0.01 or an
                    // upward speed over 1 after 0.06 s.
                    c.firstRise=Body.footPosition.y-firstStartY;c.firstUp=Body.characterMotor.velocity.y;c.firstTapJumped=!Body.characterMotor.isGrounded && (c.firstRise>.01f || c.firstUp>1f);HandleBoostKeyUp(KeyCode.L);c.climbStopped=Body.characterMotor.velocity.y<=0f;
                    while(Time.time-first<gap)yield return null;
                    c.actualGap=Time.time-first;c.upBeforeSecond=Body.characterMotor.velocity.y;int before=BDStarts;HandleBoostKeyDown(KeyCode.L);
                    // Accepted only if this key-down added exactly one BD start and the bd flag is
                    // set.
                    c.accepted=BDStarts==before+1 && bd;c.upAfterSecond=Body.characterMotor.velocity.y;HandleBoostKeyUp(KeyCode.L);
                    // Horizontal distance is measured from here over the next 0.6 s. The dash must
                    // still be committed at 0.1 s and ended by 0.6 s.
                    Vector3 position=transform.position;yield return new WaitForSeconds(.1f);c.shortReleaseCommitted=bd;
                    yield return new WaitForSeconds(.5f);c.endedAfterStart=!bd;
                    c.distance=new Vector2(transform.position.x-position.x,transform.position.z-position.z).magnitude;
                    result.cases.Add(c);
                }
                StopWeaponAction();OriginalMotion.Stop();LandingUntil=ActionUntil=0f;BoostGauge=100f;lastBoostTap=-10f;lastBoostTapJump=false;
                // Both later checks compare against this one count, so any BD start during the
                // sequence fails both.
                int start=BDStarts;BoostTap(KeyCode.L);BoostTap(KeyCode.Space);
                // Clears the tap time, taps L, then waits window+0.08 s. The next L tap must
                // therefore fall outside the window.
                result.sameKeyRequired=BDStarts==start;lastBoostTap=-10f;BoostTap(KeyCode.L);yield return new WaitForSeconds(result.window+.08f);
                BoostTap(KeyCode.L);result.lateTapNotBD=BDStarts==start;
                // The AND starts true, and the loop always adds two cases.
                result.allCases=true;foreach(var c in result.cases)result.allCases&=c.firstTapJumped && c.accepted && c.shortReleaseCommitted && c.endedAfterStart && c.climbStopped && c.upAfterSecond<=.01f && c.distance>.30f;
            }
            finally
            {
                // Runs even if the coroutine is stopped early, restoring QA flags, gauge, jump
                // input and the start position.
                qaHoldBD=qaHoldThrust=false;StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0f;BoostGauge=100f;boostSpent=false;
                lastBoostTap=-10f;lastBoostTapJump=false;jumpRequested=false;Body.inputBank.jump.PushState(false);TeleportWeaponQAFoot(qaOrigin);
                Body.characterMotor.velocity=Vector3.zero;
                // Destroy is deferred until the end of the frame. SetActive(false) is what makes
                // activeSelf read false immediately.
                floor.SetActive(false);UnityEngine.Object.Destroy(floor);result.controlledFloorRemoved=!floor.activeSelf;
            }
            // Cuts the pretty JSON at its last closing brace and appends an observedCases array
            // built case by case. For example, {…} becomes {…,"observedCases":[{…},{…}]}.
            string json=UnityEngine.JsonUtility.ToJson(result,true);json=json.Substring(0,json.LastIndexOf('}'))+",\"observedCases\":[";
            for(int i=0;i<result.cases.Count;i++){if(i>0)json+=",";json+=UnityEngine.JsonUtility.ToJson(result.cases[i]);}json+="]}";
            // The log line uses plain compact serialization without the spliced array.
            File.WriteAllText(EvidencePath("bd_input_smoke.json"),json);Debug.Log("[EvsaVel.Playable] BD_INPUT "+UnityEngine.JsonUtility.ToJson(result));
        }
        IEnumerator BDMainSmoke()
        {
            var result=new BDMainCheck();
            Vector3 origin=qaSafeFootReady?qaSafeFoot:Body.footPosition;
            // The lock target, the lock state and gravity are saved here and restored in finally.
            CharacterBody previousTarget=TargetLock.Target;bool lockWasEnabled=TargetLock.Enabled;float gravity=Body.characterMotor.gravityScale;
            qaAimEnabled=qaHeadingMoving=qaHoldBD=true;qaHeadingVector=Vector3.forward;TargetLock.Target=null;
            try
            {
                // Case 0 is the startup dash, with a short wait and 0.2 s of fire. Case 1 aims 35°
                // left under target lock. Case 2 aims 35° right with the lock disabled (free aim).
                for(int i=0;i<3;i++)
                {
                    StopWeaponAction();OriginalMotion.Stop();LandingUntil=ActionUntil=0f;BoostGauge=100f;boostSpent=false;
                    mainAmmo=150;mainReload=0f;mainWasHeld=false;qaFire=false;
                    // Zero gravity keeps the ungrounded body from falling during the dash.
                    TargetLock.Enabled=i!=2;Body.characterMotor.gravityScale=0f;
                    TeleportHelper.TeleportBody(Body,BDClearQAOrigin(origin));
                    Body.characterMotor.Motor.ForceUnground(3f);Body.characterMotor.velocity=Vector3.zero;
                    Body.characterDirection.forward=Vector3.forward;Body.characterDirection.moveVector=Vector3.forward;
                    Body.inputBank.moveVector=Vector3.forward;Body.inputBank.aimDirection=Vector3.forward;
                    // The aim point is 100 units from the core, yawed ±35°. It is recomputed after
                    // the dash starts because the body has moved.
                    qaAimPoint=Body.corePosition+Quaternion.AngleAxis(i==1?-35f:35f,Vector3.up)*Vector3.forward*100f;
                    StartBD(KeyCode.L,false);
                    if(i>0)
                    {
                        // Looping cases wait up to 2 s for the dash loop before firing.
                        float until=Time.time+2f;
                        while(!bdLoop && Time.time<until)yield return null;
                    }
                    else yield return new WaitForSeconds(.03f);
                    qaAimPoint=Body.corePosition+Quaternion.AngleAxis(i==1?-35f:35f,Vector3.up)*Vector3.forward*100f;
                    // Baselines so rounds, pose frames and shots count only this case's firing
                    // window.
                    float startYaw=RelativeAimYaw;int startRounds=Rounds;int startPoseFrames=Visual.LocomotionMainPoseFrames;int startShots=SourceShotHistory.Count;
                    qaFire=true;
                    yield return new WaitForSeconds(i==0?.2f:.35f);
                    Visual.RefreshPilotPose(true);
                    var entry=new BDMainCase{freeAim=i==2,startup=i==0,shotStartRelativeYaw=startYaw,shotStartTurnFrames=MainTurnRemaining,
                        stillDashing=bd,originalAimFamily=Visual.AimFamily==(MainLeftArm?1:0),baseClip=Visual.PilotBaseClip,
                        rounds=Rounds-startRounds,poseFrames=Visual.LocomotionMainPoseFrames-startPoseFrames};
                    // The clip counts as the original BD clip only by its name suffix, for either
                    // the begin or the loop shot clip.
                    entry.originalBDClip=entry.baseClip!=null && (entry.baseClip.EndsWith("boostbgn_sht_gnd_fr") || entry.baseClip.EndsWith("boostloop_sht_gnd_fr"));
                    entry.upperPoseChanges=Visual.LocomotionMainOverlay && Visual.MainUpperLocalChange>.01f;
                    bool hasGunAxis=Visual.GunAxis(MainLeftArm?"Gatling_L/ATH_SHOT":"Gatling_R/ATH_SHOT",out Vector3 gunAxis);
                    // 180° is used when no axis is found, which always fails the 12° tracking
                    // threshold.
                    entry.gunAngle=hasGunAxis?Vector3.Angle(gunAxis,(qaAimPoint-Body.corePosition).normalized):180f;
                    entry.gunTracksAim=hasGunAxis && entry.gunAngle<12f;
                    // Needs at least 4 rounds fired in the window.
                    entry.actualShots=entry.rounds>=4;
                    entry.actualGunAxes=true;
                    // Only main shots recorded after the baseline are checked. With none,
                    // actualGunAxes stays true.
                    for(int s=startShots;s<SourceShotHistory.Count;s++)
                        if(SourceShotHistory[s].action=="main")entry.actualGunAxes&=SourceShotHistory[s].gunAxisUsed && SourceShotHistory[s].gunAxisError<.05f;
                    // Waiting for the end of the frame lets the screenshot capture the rendered
                    // pose.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(EvidencePath("bd_main_"+i.ToString()+"_actual.png"));
                    yield return new WaitForSeconds(.1f);
                    Visual.RefreshPilotPose(true);
                    // Lower-body bones are sampled while firing, then again after firing stops.
                    // Firing is expected to leave them unchanged.
                    string[] bones={"GBL_RT","CENTER_RT","BASE","KOSHI","MOMO_L","HIZA_L","ASHI_L","MOMO_R","HIZA_R","ASHI_R"};
                    var positions=new Vector3[bones.Length];var rotations=new Quaternion[bones.Length];
                    bool bonesFound=true;
                    for(int b=0;b<bones.Length;b++)bonesFound&=Visual.BoneLocalForQA(bones[b],out positions[b],out rotations[b]);
                    bool burst=mainBurst;
                    qaFire=Firing=mainBurst=false;
                    Visual.RefreshPilotPose(true);
                    for(int b=0;b<bones.Length;b++)
                    {
                        bonesFound&=Visual.BoneLocalForQA(bones[b],out Vector3 bonePosition,out Quaternion boneRotation);
                        // Takes the larger of the position shift and the angle in degrees. For
                        // example, 0.02 units and 0.1° give 0.1, which fails the 0.05 limit.
                        entry.lowerLocalError=Mathf.Max(entry.lowerLocalError,Mathf.Max((bonePosition-positions[b]).magnitude,Quaternion.Angle(boneRotation,rotations[b])));
                    }
                    entry.lowerBodyRetained=bonesFound && entry.lowerLocalError<.05f;
                    // Restores the burst flag that was cleared only for the pose comparison.
                    mainBurst=burst;
                    result.cases.Add(entry);
                }
                StopWeaponAction();OriginalMotion.Stop();qaFire=Firing=mainBurst=false;ActionUntil=0f;
                Visual.RefreshPilotPose(true);
                result.stopsOverlayOnRelease=!Visual.LocomotionMainOverlay;
                // Requires exactly three cases before ANDing each case's checks.
                result.allCases=result.cases.Count==3;
                foreach(var c in result.cases)result.allCases&=c.stillDashing && c.originalAimFamily && c.originalBDClip && c.upperPoseChanges && c.lowerBodyRetained && c.gunTracksAim && c.actualShots && c.actualGunAxes && c.poseFrames>0;
            }
            finally
            {
                qaAimEnabled=qaHeadingMoving=qaHoldBD=qaFire=false;
                StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0f;
                mainWasHeld=false;mainAmmo=150;mainReload=0f;BoostGauge=100f;boostSpent=false;
                Body.characterMotor.gravityScale=gravity;TargetLock.Enabled=lockWasEnabled;TargetLock.Target=previousTarget;
                TeleportHelper.TeleportBody(Body,origin);Body.characterMotor.velocity=Vector3.zero;
            }
            // Same splice as the input check, but the appended array is named cases.
            string json=UnityEngine.JsonUtility.ToJson(result,true);json=json.Substring(0,json.LastIndexOf('}'))+",\"cases\":[";
            for(int i=0;i<result.cases.Count;i++){if(i>0)json+=",";json+=UnityEngine.JsonUtility.ToJson(result.cases[i]);}json+="]}";
            File.WriteAllText(EvidencePath("bd_main_smoke.json"),json);Debug.Log("[EvsaVel.Playable] BD_MAIN "+json);
        }
    }
}
