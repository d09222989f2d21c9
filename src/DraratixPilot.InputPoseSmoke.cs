/*
 * Runs an in-game input and pose smoke test as a coroutine and logs the results. It first drives
 * fresh DraratixStepTapState instances through scripted timing cases, then uses the live pilot on
 * a temporary floor to check step starts, repeat blocking, boost-dash heading, zero-gauge
 * behaviour, the published clips and main fire. Every result lands in one InputPoseCheck, which is
 * written as JSON together with the scripted cases. StepTapQA separately pushes one step key
 * through UpdateTraversal and appends a before/after trace line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot:MonoBehaviour {
        IEnumerator InputPoseSmoke(){
            var path=Path.Combine(DraratixContent.Root,"input_pose_normal_only.flag");
            // A leftover flag file switches the run to the recovery smoke once; deleting it first
            // means the next run takes the normal path again.
            if(File.Exists(path)){File.Delete(path);yield return InputPoseRecoverySmoke();yield break;}
            var q=new InputPoseCheck{tapWindow=(float)DraratixStepTapState.Window,firstHoldLimit=(float)DraratixStepTapState.MaximumFirstHold};
            var rows=new List<IntentRow>();
            // Each bit 1<<i (1, 2, 4, 8) gets press, release at 0.04 and press again at 0.1, and
            // must return axis index i; for example, bit 4 must return 2.
            for(int i=0;i<4;i++){var intent=new DraratixStepTapState();var bit=1<<i;intent.Feed(bit,0,bit,0,false);intent.Feed(0,bit,0,.04,false);int actual=intent.Feed(bit,0,bit,.1,false);rows.Add(new IntentRow{name="short_release_double_"+i,actual=actual,expected=i,passed=actual==i});}
            // The first hold lasts 0.2 before release, and the re-press at 0.22 must give -1, not
            // a step.
            var longHold=new DraratixStepTapState();longHold.Feed(1,0,1,0,false);longHold.Feed(0,1,0,.2,false);int longResult=longHold.Feed(1,0,1,.22,false);rows.Add(new IntentRow{name="long_steering_repress",actual=longResult,expected=-1,passed=longResult==-1});
            // A full tap on bit 4 between the two taps on bit 1 must stop the second tap on bit 1
            // from counting as a pair.
            var cross=new DraratixStepTapState();cross.Feed(1,0,1,0,false);cross.Feed(0,1,0,.03,false);cross.Feed(4,0,4,.06,false);cross.Feed(0,4,0,.08,false);int crossResult=cross.Feed(1,0,1,.1,false);rows.Add(new IntentRow{name="cross_axis_walk",actual=crossResult,expected=-1,passed=crossResult==-1});
            // Bit 4 is pressed while bit 1 is held (held mask 5), so the later re-press of bit 1
            // must not count as a double tap.
            var chord=new DraratixStepTapState();chord.Feed(1,0,1,0,false);chord.Feed(4,0,5,.03,false);chord.Feed(0,5,0,.05,false);int chordResult=chord.Feed(1,0,1,.08,false);rows.Add(new IntentRow{name="diagonal_chord",actual=chordResult,expected=-1,passed=chordResult==-1});
            var bounce=new DraratixStepTapState();bounce.Feed(1,0,1,0,false);bounce.Feed(0,1,0,.01,false);int bounceResult=bounce.Feed(1,0,1,.02,false);rows.Add(new IntentRow{name="key_bounce",actual=bounceResult,expected=-1,passed=bounceResult==-1});
            var wait=new DraratixStepTapState();wait.Feed(1,0,1,0,false);wait.Feed(0,1,0,.03,false);int waitResult=wait.Feed(1,0,1,.24,false);rows.Add(new IntentRow{name="slow_repress",actual=waitResult,expected=-1,passed=waitResult==-1});
            var blocked=new DraratixStepTapState();blocked.Feed(1,0,1,0,false);blocked.Feed(0,1,0,.03,true);int blockedResult=blocked.Feed(1,0,1,.06,false);rows.Add(new IntentRow{name="blocked_clears_half_tap",actual=blockedResult,expected=-1,passed=blockedResult==-1});
            var focus=new DraratixStepTapState();focus.Feed(1,0,1,0,false);focus.Feed(0,1,0,.03,false);focus.Clear();int focusResult=focus.Feed(1,0,1,.06,false);rows.Add(new IntentRow{name="focus_loss_clears_half_tap",actual=focusResult,expected=-1,passed=focusResult==-1});
            // intentSequences starts true and is ANDed with each row, so one failing row fails it;
            // the rows list always holds 11 cases.
            q.intentSequences=true;foreach(var row in rows)q.intentSequences&=row.passed;q.sequences=rows.Count;
            // Pose, gravity, lock, aim and step timestamps are captured before the fixture so the
            // finally block can put them back.
            var foot=qaSafeFootReady?qaSafeFoot:Body.footPosition;var motor=Body.characterMotor;float gravity=motor.gravityScale;
            var locked=TargetLock.Enabled;var aim=qaAimEnabled;var oldTarget=TargetLock.Target;var oldPoint=qaAimPoint;
            GameObject floor=null;double accepted=stepAcceptedAt,allowed=nextStepAllowedAt;
            try{
                // The 200 by 1 box is centred 29.5 above the foot, so its top face sits 30 up,
                // where the pilot is teleported.
                floor=new GameObject("Input pose QA floor");floor.layer=LayerIndex.world.intVal;floor.transform.position=foot+Vector3.up*29.5f;
                // SyncTransforms makes the new collider visible to physics queries before the next
                // step.
                floor.AddComponent<BoxCollider>().size=new Vector3(200,1,200);Physics.SyncTransforms();
                StopWeaponAction();OriginalMotion.Stop();TargetLock.Enabled=false;TargetLock.Target=null;qaAimEnabled=true;
                qaFire=qaHoldBD=qaHeadingMoving=false;BoostGauge=100f;ActionUntil=LandingUntil=nextBoost=0f;qaMoveUntil=0f;
                TeleportWeaponQAFoot(foot+Vector3.up*30f);motor.velocity=Vector3.zero;yield return new WaitForSeconds(.8f);
                // The wait is capped at 4 seconds; if the pilot is still airborne or
                // landing-locked, the next line throws, and the finally block still restores
                // state.
                var ready=Time.time+4f;while((LandingLocked||!motor.isGrounded)&&Time.time<ready)yield return new WaitForFixedUpdate();
                if(LandingLocked||!motor.isGrounded)throw new InvalidOperationException("Input pose ground fixture");
                ClearStepTapInput();qaAimPoint=Body.corePosition+BodyHeading*100f;
                var starts=StepStarts;
                // A 0.22 s first hold followed by a quick re-press must not change StepStarts.
                InputSampleQA(1,0,1);yield return new WaitForSeconds(.22f);
                InputSampleQA(0,1,0);yield return new WaitForSeconds(.02f);InputSampleQA(1,0,1);
                q.longHoldNoStep=StepStarts==starts;InputSampleQA(0,1,0);
                // The tap state is cleared between cases so a half tap left by one case cannot
                // pair with the next.
                ClearStepTapInput();InputSampleQA(1,0,1);InputSampleQA(4,0,5);InputSampleQA(0,5,0);InputSampleQA(1,0,1);
                q.chordNoStep=StepStarts==starts;InputSampleQA(0,1,0);
                ClearStepTapInput();
                InputSampleQA(4,0,4);yield return new WaitForSeconds(.025f);
                InputSampleQA(0,4,0);yield return new WaitForSeconds(.025f);
                // The frame of the completing press is recorded so it can be compared with the
                // frame in which the pose is published.
                q.responseInputFrame=Time.frameCount;InputSampleQA(4,0,4);
                // Checked straight after the second press with no yield, so the step must start on
                // that very sample and set the repeat block.
                q.realDoubleTapImmediate=StepStarts==starts+1&&StepRepeatBlocked;q.actualStepStarts=StepStarts-starts;
                yield return new WaitForEndOfFrame();q.posePublishFrame=Visual.PublishedPilotFrame;
                // WaitForEndOfFrame resumes in the same frame, so equal frame numbers mean the
                // pose came out in the input frame, with the clip named after the current profile.
                q.latePoseSameFrame=Visual.PublishedPilotFrame==Time.frameCount&&Visual.PublishedPilotClip.EndsWith(OriginalMotion.CurrentProfile,StringComparison.Ordinal);
                InputSampleQA(0,4,0);OriginalMotion.Cancel(true);
                var before=StepStarts;var gauge=BoostGauge;
                // A full double tap on bit 8 while the block is active must neither start a step
                // nor spend gauge.
                InputSampleQA(8,0,8);InputSampleQA(0,8,0);InputSampleQA(8,0,8);
                q.cooldownRetained=StepStarts==before&&BoostGauge==gauge&&StepRepeatBlocked;
                InputSampleQA(0,8,0);
                // The wait for the block to lapse is capped at 2 seconds and does not fail on
                // timeout.
                var expiry=Time.time+2f;while(StepRepeatBlocked&&Time.time<expiry)yield return null;
                // A single press after the block lapses must not pair with the taps made during
                // the block.
                InputSampleQA(8,0,8);q.windowRequiresFreshPair=StepStarts==before;
                InputSampleQA(0,8,0);ClearStepTapInput();StopWeaponAction();OriginalMotion.Stop();yield return new WaitForSeconds(.25f);
                qaTraversalSample=true;qaDirectionHeld=8;qaHoldBD=true;
                Body.inputBank.moveVector=-ResponsiveMoveRequest();var request=ResponsiveMoveRequest();
                // The bank's move vector is set opposite to the request, so this passes only when
                // the dash forward is within 0.01 degrees of the request.
                bool started=StartBD(KeyCode.L,false);q.headingError=Vector3.Angle(OriginalMotion.ActionForward,request);
                q.BDCurrentDirection=started&&q.headingError<.01f;
                yield return null;
                // The recovery time is pushed 10 seconds out so the gauge stays empty for the rest
                // of the checks.
                BoostGauge=0f;boostSpent=true;recoveryAt=Time.time+10f;
                Body.inputBank.moveVector=Vector3.forward;
                var reference=motor.velocity;
                // A single traversal update at zero gauge must end the dash, and suppression must
                // zero the move input without touching velocity, which is compared exactly.
                UpdateTraversal();
                q.BDZeroGaugeEnds=!IsBoostDashing;SuppressOverheatLocomotion();
                q.zeroGaugeInputBlocked=Body.inputBank.moveVector==Vector3.zero&&motor.moveDirection==Vector3.zero;
                q.zeroGaugeVelocityRetained=motor.velocity==reference;
                qaHoldBD=false;InputSampleQA(0,8,0);Animate("boostend_sht_gnd_fr",10f);
                Body.inputBank.moveVector=Vector3.forward;
                yield return new WaitForEndOfFrame();q.emptyGroundClip=Visual.PublishedPilotClip;
                q.noGroundRunAtZero=!q.emptyGroundClip.Contains("run")&&!q.emptyGroundClip.Contains("boost")&&q.emptyGroundClip.Contains("kamae");
                StopWeaponAction();OriginalMotion.Stop();
                // Zero gravity plus a forced unground keeps the pilot airborne 100 up for the air
                // clip check.
                motor.gravityScale=0f;TeleportWeaponQAFoot(foot+Vector3.up*100f);motor.Motor.ForceUnground(.1f);
                motor.velocity=new Vector3(2,-1,0);BoostGauge=0f;recoveryAt=Time.time+10f;
                yield return new WaitForFixedUpdate();yield return null;
                Animate("boostloop_sht_gnd_fr",10f);Body.inputBank.moveVector=Vector3.forward;
                yield return new WaitForEndOfFrame();q.emptyAirClip=Visual.PublishedPilotClip;
                q.noAirBoostAtZero=q.emptyAirClip.EndsWith("kamae_sht_air_fr",StringComparison.Ordinal);
                // Ammo is full, reload is zero and the trigger starts released, so the burst gets
                // a fresh press even at zero gauge.
                mainAmmo=150;mainReload=0;mainWasHeld=false;qaFire=true;UpdateMainBurst(true);
                yield return new WaitForEndOfFrame();
                q.mainStillUsable=Firing&&Visual.AimFamily>=0;q.mainNoRunningOverlay=!Visual.LocomotionMainOverlay;
                qaFire=false;StopWeaponAction();OriginalMotion.Stop();
                BeginSourceAction("cs_neutral_air",false,true);
                yield return new WaitForEndOfFrame();q.weaponClip=Visual.PublishedPilotClip;
                q.sourceWeaponPreserved=SourceActionName=="cs_neutral_air"&&!q.weaponClip.Contains("run")&&!q.weaponClip.Contains("boost");
                StopWeaponAction();OriginalMotion.Stop();
                TeleportWeaponQAFoot(foot+Vector3.up*30f);motor.gravityScale=gravity;motor.velocity=Vector3.zero;
                // Unlike the first landing, this landing wait does not throw on timeout.
                yield return new WaitForSeconds(.25f);ready=Time.time+4f;
                while((!motor.isGrounded||LandingLocked)&&Time.time<ready)yield return new WaitForFixedUpdate();
                BoostGauge=100f;qaHeadingMoving=true;qaHeadingVector=Vector3.forward;Body.inputBank.moveVector=Vector3.forward;
                // ActionUntil is zeroed so no action lock hides the run clip at full gauge.
                ActionUntil=0f;yield return new WaitForEndOfFrame();
                q.normalRunReturns=Visual.PublishedPilotClip.EndsWith("runloop_sht_gnd_fr",StringComparison.Ordinal);
            }finally{
                // This finally block runs on success and on the fixture exception, restoring QA
                // flags, timestamps, gravity, target lock, aim and position before the output is
                // written.
                qaTraversalSample=false;qaDirectionDown=qaDirectionUp=qaDirectionHeld=0;qaFire=qaHoldBD=qaHeadingMoving=false;
                StopWeaponAction();OriginalMotion.Stop();ClearStepTapInput();stepAcceptedAt=accepted;nextStepAllowedAt=allowed;
                BoostGauge=100f;ActionUntil=LandingUntil=nextBoost=0f;Body.inputBank.moveVector=Vector3.zero;motor.gravityScale=gravity;
                TargetLock.Enabled=locked;TargetLock.Target=oldTarget;qaAimEnabled=aim;qaAimPoint=oldPoint;TeleportWeaponQAFoot(foot);
                motor.velocity=Vector3.zero;
                // Destroy only takes effect later, so deactivating first removes the collider at
                // once and lets the cleanup check see the floor as inactive.
                if(floor!=null){floor.SetActive(false);UnityEngine.Object.Destroy(floor);}
                GetComponent<DraratixBallistics>().Clear();
                // Evaluated after restoration, so this records whether the restore actually took.
                q.cleanup=!qaTraversalSample&&sourceAction==null&&!IsBoostDashing&&motor.gravityScale==gravity&&(floor==null||!floor.activeSelf);
                // keep JsonUtility compatible and add the compact cases after the scalar output.
                var json=JsonUtility.ToJson(q,true);json=json.Substring(0,json.LastIndexOf('}'))+",\"intentCases\":[";
                // Rows are serialised compactly and joined by commas, and the array and object are
                // closed afterwards.
                for(int i=0;i<rows.Count;i++){if(i>0)json+=",";json+=JsonUtility.ToJson(rows[i]);}json+="]}";
                File.WriteAllText(EvidencePath("input_pose_smoke.json"),json);Debug.Log("[EvsaVel.Playable] INPUT_POSE "+json);
            }
        }
        void StepTapQA(int axis){
            // The invariant culture and "R" format keep the numbers round-trippable with a dot
            // decimal whatever the locale; the record is left open so the after count can be
            // appended.
            var record="{\"axis\":"+axis+",\"time\":"+Time.timeAsDouble.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+",\"previousTap\":"+directionTaps[axis].ToString("R",System.Globalization.CultureInfo.InvariantCulture)+",\"blocked\":"+(StepRepeatBlocked?"true":"false")+",\"landing\":"+(LandingLocked?"true":"false")+",\"gauge\":"+BoostGauge.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+",\"before\":"+StepStarts;
            // Axis 0 to 3 maps to W, S, A, D; any other value throws on directionTaps or on this
            // array.
            qaStepKeyDown=new[]{KeyCode.W,KeyCode.S,KeyCode.A,KeyCode.D}[axis];
            // UpdateTraversal must consume the injected key by resetting it to None; a key still
            // pending means the step input was never read.
            UpdateTraversal();if(qaStepKeyDown!=KeyCode.None)throw new InvalidOperationException("Traversal did not consume QA key");
            File.AppendAllText(EvidencePath("step_repeat_input_trace.jsonl"),record+",\"after\":"+StepStarts+"}\n");
        }
}
}
