/*
 * Runs the pilot's boost dash, jump, step and special-melee movement, and a chain of scripted
 * checks that drive these and the aiming code and then write each result as JSON and a log line.
 * UpdateTraversal reads L and Space and the direction taps, and routes double taps through
 * BoostTap or DirectionTap into StartBD or StartStep. Both of those cancel the current weapon
 * action through StopWeaponAction and spend boost through BeginSourceBoost. UpdateBoostRecovery
 * refills BoostGauge after a landing, and TickSpecialMelee moves specialMove from Moon or Side to
 * Landing or None. The check coroutines set fields such as qaAimPoint and qaFire, wait frames or
 * seconds, and then compare counters, headings and gun axes against thresholds.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using RoR2;
using RoR2.Audio;
using RoR2.ExpansionManagement;
using RoR2.Projectile;
using RoR2.UI;
namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot:MonoBehaviour {
        /// <summary>
        /// Builds a raised floor, aims the body through 14 yaw and air cases and three follow-up
        /// probes, and records per-case results in an AimHeadingCheck before restoring the original
        /// state.
        /// </summary>
        IEnumerator AimHeadingSmoke() {
            // Yaws of ±arc and ±(arc+2) sit on both sides of this value, but each case's expected
            // turn is computed from MainHorizontalArc, not from this constant.
            const float arc=112f;
            var check=new AimHeadingCheck();
            var origin=qaSafeFootReady?qaSafeFoot:Body.footPosition;
            var savedGravity=Body.characterMotor.gravityScale;
            var oldTarget=TargetLock.Target;
            var oldEnabled=TargetLock.Enabled;
            var originalHeading=BodyHeading;
            // Keeps the position from before the floor existed, because origin is moved onto the
            // floor and the finally block must return the body to the ground below.
            var savedOrigin=origin;
            var floor=GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name="Draratix aiming QA floor";
            // On the world layer, so the character motor treats the cube as ground.
            floor.layer=LayerIndex.world.intVal;
            floor.transform.position=origin+Vector3.up*20f;
            floor.transform.localScale=new Vector3(100f,1f,100f);
            // Pushes the new collider into the physics scene now, so the first teleport and
            // grounding checks see it in this frame.
            Physics.SyncTransforms();
            // The cube is 1 unit thick and centred 20 units up, so its top is at +20.5; +0.55
            // places the foot 0.05 above that surface.
            origin=floor.transform.position+Vector3.up*.55f;
            try {
                // Marks where this run's shots begin in the history, so the bullet-axis scan below
                // reads only shots fired here.
                var traceStart=SourceShotHistory.Count;
                TargetLock.Enabled=true;
                TargetLock.Target=null;
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil=0f;
                qaFire=false;
                qaMoveUntil=0f;
                Body.inputBank.moveVector=Vector3.zero;
                qaAimEnabled=true;
                // Two passes of seven yaws give 14 cases, ground first and then air.
                foreach(bool air in new[]{false,true})
                foreach(float yaw in new[]{-arc-2f,-arc,-60f,0f,60f,arc,arc+2f}) {
                    StopWeaponAction();
                    OriginalMotion.Stop();
                    ActionUntil=0f;
                    // Resets burst and ammo for each case, so an empty magazine or reload from an
                    // earlier case cannot suppress this case's shots.
                    mainBurst=false;Firing=false;mainWasHeld=false;mainAmmo=150;mainReload=0f;
                    // Air cases switch gravity off so the body hovers 8 units above the floor for
                    // the whole case.
                    Body.characterMotor.gravityScale=air?0f:savedGravity;
                    TeleportWeaponQAFoot(origin+Vector3.up*(air?8:0));
                    Body.characterMotor.velocity=Vector3.zero;
                    if(air)Body.characterMotor.Motor.ForceUnground(.1f);
                    // Reissue native steering after teleport instead of trusting it to inherit the
                    // previous test's remaining turn-in-place budget.
                    Body.characterDirection.forward=originalHeading;
                    Body.characterDirection.moveVector=originalHeading;
                    // One frame lets the teleport and the reissued heading take effect before
                    // grounding is checked.
                    yield return null;
                    // Ground cases wait up to 3 seconds for grounding and for the landing lock to
                    // clear, then set the heading again in case landing changed it.
                    if(!air){float settle=Time.time+3f;
                        while((!Body.characterMotor.isGrounded||LandingLocked)&&Time.time<settle)yield return null;
                        Body.characterDirection.forward=originalHeading;
                        Body.characterDirection.moveVector=originalHeading;}
                    // Only the yaw-0 cases are pitched: 45 degrees up on the ground and 45 degrees
                    // down in the air.
                    float pitch=yaw==0?(air?-45:45):0f;
                    // Unity rotations about up are clockwise seen from above, so negating yaw
                    // makes positive yaw aim to the body's left; yaw 60 gives a point 60 degrees
                    // left of originalHeading.
                    var h=Quaternion.AngleAxis(-yaw,Vector3.up)*originalHeading;
                    // Blends the horizontal heading with up by the pitch angle; at pitch 45 this
                    // is about 0.707 horizontal and 0.707 vertical before normalizing.
                    h=(h*Mathf.Cos(pitch*Mathf.Deg2Rad)+Vector3.up*Mathf.Sin(pitch*Mathf.Deg2Rad)).normalized;
                    qaAimPoint=Body.corePosition+h*80f;
                    // Snapshots of the turn and round counters, so the case records only what this
                    // case's firing changed.
                    var turns=MainTurnCount;var shots=Rounds;
                    qaFire=true;
                    yield return new WaitForSeconds(.65f);
                    Visual.RefreshPilotPose(true);
                    const string gunSuffix="/ATH_SHOT";var gun=(MainLeftArm?"Gatling_L":"Gatling_R")+gunSuffix;
                    // The arm comes from MainLeftArm as selected during firing; if the axis is not
                    // found the error becomes 180, which fails the 12-degree limit below.
                    Vector3 axis;var found=Visual.GunAxis(gun,out axis);
                    var targetDirection=(qaAimPoint-Body.corePosition).normalized;
                    var error=found?Vector3.Angle(axis,targetDirection):180f;
                    check.cases.Add(new AimHeadingCase{
                        selectionYawHundredths=MainSelectionYawHundredths,yaw=yaw,pitch=pitch,air=air,leftArm=MainLeftArm,
                        expectedTurn=Mathf.Abs(yaw)>MainHorizontalArc,turnObserved=MainTurnCount>turns,
                        bodyRetained=Vector3.Angle(originalHeading,BodyHeading)<1.0f,
                        bodyYawChange=Vector3.SignedAngle(originalHeading,BodyHeading,Vector3.up),
                        rounds=Rounds-shots,
                        sideFactor=Visual.AimSideFactor,verticalFactor=Visual.AimVerticalFactor,gunError=error,
                        axis=axis,targetDirection=targetDirection,turnRemaining=MainTurnRemaining,
                        originalPoseApplied=Visual.AimFamily==(MainLeftArm?1:0)});
                    // Only the grounded 60-degree case saves a muzzle image, taken after rendering
                    // finishes for the frame.
                    if(yaw==60f&&!air){yield return new WaitForEndOfFrame();Visual.CaptureMuzzleView(EvidencePath("aim_side_60_actual.png"));}
                    check.maximumGunError=Mathf.Max(check.maximumGunError,error);
                    qaFire=false;mainBurst=false;Firing=false;yield return null;
                }
                // True only if at least one left-arm case and at least one right-arm case had the
                // expected pose family applied.
                check.bothOriginalFamilies=check.cases.Exists(r=>r.leftArm&&r.originalPoseApplied)&&
                    check.cases.Exists(r=>!r.leftArm&&r.originalPoseApplied);
                // Each flag starts true and is ANDed with every case, so one failing case clears
                // it.
                check.insideArcKeepsBody=true;check.outsideArcTurns=true;check.shotArmMatches=true;check.allGunAxesTrack=true;
                foreach(var r in check.cases) {
                    // A case beyond the arc passes only if a turn was counted, the body yaw moved
                    // more than 100 degrees and no turn remains; a case inside the arc must show
                    // no turn and a heading within 1 degree.
                    if(r.expectedTurn)check.outsideArcTurns&=r.turnObserved&&Mathf.Abs(r.bodyYawChange)>100f&&r.turnRemaining==0f;
                    else check.insideArcKeepsBody&=!r.turnObserved&&r.bodyRetained;
                    // The arm must match the sign of the selection yaw, and that yaw must be
                    // within 0.5 degrees of the commanded one; yaw -60 needs about -6000
                    // hundredths and the right arm, and yaw 0 also needs the right arm.
                    check.shotArmMatches&=r.leftArm==(r.selectionYawHundredths>0)&&
                        Mathf.Abs(r.selectionYawHundredths/100f-r.yaw)<.5f;
                    check.allGunAxesTrack&=r.gunError<12f&&r.originalPoseApplied;
                }
                Body.characterMotor.gravityScale=savedGravity;
                StopWeaponAction();OriginalMotion.Stop();ActionUntil=0f;
                TeleportWeaponQAFoot(origin);Body.characterMotor.velocity=Vector3.zero;
                // Waits up to 3 seconds to land back on the floor before the moving-target probe.
                float groundReady=Time.time+3f;
                while((!Body.characterMotor.isGrounded||LandingLocked)&&Time.time<groundReady)yield return null;
                // Restore the initial heading before the moving-target probe.
                Body.characterDirection.forward=originalHeading;
                mainWasHeld=false;mainAmmo=150;mainReload=0f;
                // Fires at a target 60 degrees to the left, then jumps it to 150 degrees to the
                // right; the probe passes only if a new turn started and finished and the left gun
                // axis is within 12 degrees.
                qaAimPoint=Body.corePosition+Quaternion.AngleAxis(-60,Vector3.up)*originalHeading*80f;
                qaFire=true;yield return new WaitForSeconds(.3f);
                var movingTurns=MainTurnCount;
                qaAimPoint=Body.corePosition+Quaternion.AngleAxis(150,Vector3.up)*originalHeading*80f;
                yield return new WaitForSeconds(.35f);
                Visual.RefreshPilotPose(true);Vector3 movingAxis;var movingFound=Visual.GunAxis("Gatling_L/ATH_SHOT",out movingAxis);
                check.movingTargetGunError=movingFound?Vector3.Angle(movingAxis,(qaAimPoint-Body.corePosition).normalized):180f;
                check.movingTargetTurn=MainTurnCount>movingTurns&&MainTurnRemaining==0f&&check.movingTargetGunError<12f;
                qaFire=false;StopWeaponAction();OriginalMotion.Stop();Firing=false;
                // Establish body heading exactly, then move around a fixed target.
                TeleportWeaponQAFoot(origin);Body.characterMotor.velocity=Vector3.zero;
                Body.characterDirection.forward=originalHeading;
                // Holds the target straight ahead while moving the body along a heading vector 90
                // degrees to the right.
                qaAimPoint=Body.corePosition+originalHeading*80f;qaHeadingMoving=true;qaHeadingVector=Quaternion.AngleAxis(90,Vector3.up)*originalHeading;
                yield return new WaitForSeconds(.4f);
                // Passes when the body heading swung more than 60 degrees away from
                // originalHeading while the aim point stayed ahead.
                check.movingBodyIndependent=Vector3.Angle(BodyHeading,originalHeading)>60f;
                qaHeadingMoving=false;
                // Free aim must still select the native weapon axes.
                TargetLock.Enabled=false;yield return new WaitForFixedUpdate();check.freeAimNative=!UsesSeparatedHeading;
                TargetLock.Enabled=true;
                // Use the established pre-test heading, then command a target behind the body.
                Body.characterDirection.forward=originalHeading;
                // Starts a burst at a target behind the body, then commands a left step;
                // LandingUntil and BoostGauge are reset so StartStep's guards pass.
                qaAimPoint=Body.corePosition-originalHeading*80f;
                mainWasHeld=false;UpdateMainBurst(true);
                LandingUntil=0f;BoostGauge=100f;StartStep("left");yield return null;
                // StartStep runs StopWeaponAction, so one frame later both the main aim and the
                // burst must be off.
                check.stepCancelsTurn=!MainAimActive&&!mainBurst;
                check.allMainShotsUseGunAxes=true;
                // Scans only this run's shots and only the "main" action, tracking the worst
                // bullet-to-gun-axis error.
                for(int i=traceStart;i<SourceShotHistory.Count;i++) {
                    var t=SourceShotHistory[i];
                    if(t.action!="main")continue;check.checkedShots++;
                    check.maximumBulletAxisError=Mathf.Max(check.maximumBulletAxisError,t.gunAxisError);
                    check.allMainShotsUseGunAxes&=t.gunAxisUsed&&t.gunAxisError<.05f;
                }
                // Fewer than 101 checked main shots fail the flag even when every checked shot
                // passed.
                check.allMainShotsUseGunAxes&=check.checkedShots>100;
                qaAimEnabled=false;qaHeadingMoving=false;qaFire=false;StopWeaponAction();OriginalMotion.Stop();ActionUntil=0f;Body.inputBank.moveVector=Vector3.zero;
                TargetLock.Enabled=oldEnabled;TargetLock.Target=oldTarget;
                TeleportWeaponQAFoot(origin);Body.characterMotor.velocity=Vector3.zero;Body.characterDirection.forward=originalHeading;
                mainAmmo=150;mainReload=0f;mainWasHeld=false;
            } finally {
                // Repeats the restore in the finally block so it also happens when a step in the
                // try throws.
                qaAimEnabled=false;qaHeadingMoving=false;qaFire=false;StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0f;
                Body.characterMotor.gravityScale=savedGravity;TargetLock.Enabled=oldEnabled;TargetLock.Target=oldTarget;
                // Returns to the pre-floor position before the floor is removed, so the body is
                // not left standing on a collider that is about to vanish.
                TeleportWeaponQAFoot(savedOrigin);Body.characterMotor.velocity=Vector3.zero;Body.characterDirection.forward=originalHeading;
                // Destroy takes effect later in the frame, so the floor is deactivated first and
                // activeSelf can be read at once.
                floor.SetActive(false);Destroy(floor);check.controlledFloorRemoved=!floor.activeSelf;
            }
            var json=JsonUtility.ToJson(check,true);
            // Cuts the pretty-printed object at its last closing brace and appends an
            // observedCases array, each entry serialized on its own.
            json=json.Substring(0,json.LastIndexOf('}'))+",\"observedCases\":[";
            for(int i=0;i<check.cases.Count;i++){if(i>0)json+=",";json+=JsonUtility.ToJson(check.cases[i]);}
            json+="]}";
            File.WriteAllText(EvidencePath("aim_heading_smoke.json"),json);
            // Also logs a compact single-line form of the same check.
            Debug.Log("[EvsaVel.Playable] AIM_HEADING "+JsonUtility.ToJson(check));
        }
        /// <summary>
        /// Settles the simulation, initializes it, settles again, runs the effect lifecycle check,
        /// then starts the frame-budget check as a separate concurrent coroutine before running the
        /// input chains one after another.
        /// </summary>
        IEnumerator OriginalIntegrationSmoke() {
            PilotSimulationSettle();
            InitializeFullPilotSimulationForSmoke();
            PilotSimulationSettle();
            SmokeEffectLifecycle();
            StartCoroutine(SmokeUnlookedFrameBudget());
            yield return NativeInputAndTraversalSmoke();
            yield return NativeInputAccuracySmoke();
            yield return InputVolumeSmoke();
        }
        /// <summary>
        /// Checks the info key mapping, then dash, step, air gauge and landing refill, and then
        /// yields into the long chain of other checks in order.
        /// </summary>
        IEnumerator NativeInputAndTraversalSmoke() {
            var check=new TraversalCheck();
            check.infoPromptTilde=TargetLock.InfoHintUpdated;
            var user=LocalUserManager.GetFirstLocalUser();
            // Each TestBackquote value is held for one frame before the info button is read: 1 for
            // pressed, 0 for released, and -1 after both probes.
            DraratixOnlyInput.TestBackquote=1;yield return null;
            check.infoHeldFromBackquote=user.inputPlayer.GetButton("info");
            check.infoOtherActionsUnaffected=!DraratixOnlyInput.Applies(user.inputPlayer,"jump");
            DraratixOnlyInput.TestBackquote=0;yield return null;
            check.infoReleased=!user.inputPlayer.GetButton("info");
            DraratixOnlyInput.TestBackquote=-1;yield return null;
            // Clears motion and timers and fills the gauge, so StartBD and StartStep are not
            // refused by their landing or gauge guards.
            OriginalMotion.Stop();ActionUntil=0f;dashUntil=0f;LandingUntil=0f;BoostGauge=100f;
            var origin=Body.footPosition;
            float traversalGravity=Body.characterMotor.gravityScale;
            // With gravity off and the body 35 units up and ungrounded, the dash and step run in
            // the air without landing.
            Body.characterMotor.gravityScale=0f;
            TeleportHelper.TeleportBody(Body,origin+Vector3.up*35f);
            Body.characterMotor.velocity=Vector3.zero;
            Body.characterMotor.Motor.ForceUnground(.1f);
            yield return new WaitForFixedUpdate();
            // Double-tap boost, hold the dash, then release it.
            lastBoostTap=-10f;
            var beforeBD=BDStarts;
            BoostTap(KeyCode.L);yield return new WaitForSeconds(.08f);
            qaHoldBD=true;
            // Passes only if the second tap falls within BoostDoubleTapWindow and starts exactly
            // one dash.
            BoostTap(KeyCode.L);check.bdDoubleTap=BDStarts==beforeBD+1;
            var bdBefore=transform.position;
            yield return new WaitForSeconds(.7f);
            check.bdDistance=Vector3.Distance(bdBefore,transform.position);
            // The dash is held for 0.7 seconds and must move the body more than 0.8 units.
            check.bdMoved=check.bdDistance>.8f;
            qaHoldBD=false;EndBD();yield return new WaitForSeconds(.5f);
            OriginalMotion.Stop();ActionUntil=0f;
            TeleportHelper.TeleportBody(Body,origin+Vector3.up*35f);
            Body.characterMotor.velocity=Vector3.zero;LandingUntil=0f;BoostGauge=100f;
            // Step uses the same double-tap entry.
            directionTaps[2]=-10f;
            var beforeStep=StepStarts;
            DirectionTap(2,"left");yield return new WaitForSeconds(.08f);
            DirectionTap(2,"left");check.stepDoubleTap=StepStarts==beforeStep+1;
            var stepBefore=transform.position;
            yield return new WaitForSeconds(.6f);
            check.stepDistance=Vector3.Distance(stepBefore,transform.position);
            check.stepMoved=check.stepDistance>.8f;
            // Natural-fall traversal has no boost recovery; ground contact then starts
            // the landing recovery and refills the gauge.
            OriginalMotion.Stop();ActionUntil=0f;
            Body.characterMotor.gravityScale=traversalGravity;
            TeleportHelper.TeleportBody(Body,origin+Vector3.up*8f);
            Body.characterMotor.Motor.ForceUnground(.1f);
            // Gauge is set to 60 and marked spent; UpdateBoostRecovery returns early while
            // airborne, so the gauge must stay unchanged over 0.2 seconds.
            Body.characterMotor.velocity=Vector3.zero;BoostGauge=60f;boostSpent=true;
            check.airBefore=BoostGauge;
            yield return new WaitForSeconds(.2f);
            check.airAfter=BoostGauge;
            check.noAirRecovery=!Body.characterMotor.isGrounded&&Mathf.Abs(check.airAfter-check.airBefore)<.001f;
            // Waits up to 6 seconds to reach the ground, then 0.8 seconds more.
            float timeout=Time.time+6f;
            while(!Body.characterMotor.isGrounded&&Time.time<timeout)yield return null;
            yield return new WaitForSeconds(.8f);
            // Refill waits for recoveryAt, which landing sets to the end of the landing lock, so
            // this passes only if the lock for a 60 gauge ends within those 0.8 seconds.
            check.landRecovery=Body.characterMotor.isGrounded&&BoostGauge==100f;
            File.WriteAllText(EvidencePath("native_input_traversal_smoke.json"),JsonUtility.ToJson(check,true));
            Debug.Log("[EvsaVel.Playable] NATIVE_INPUT_TRAVERSAL "+JsonUtility.ToJson(check));
            yield return MissilePerformanceSmoke();
            yield return BoostPresentationSmoke();
            yield return LandingPenaltySmoke();
            yield return DirectionalICostSmoke();
            yield return NeutralICostSmoke();
            yield return BDInputSmoke();
            yield return BDSpeedSmoke();
            yield return BDMainSmoke();
            yield return HomingRepairSmoke();
            yield return CancelRepairSmoke();
            yield return ContactTransitionSmoke();
            yield return SideMotionSmoke();
            yield return AimHeadingSmoke();
            yield return InertiaLockSmoke();
            yield return BackMeleeSmoke();
            yield return SourceWeaponSmoke();
            yield return RainbowStepSmoke();
            yield return MuzzleSmoke();
            yield return MissilePodSmoke();
            yield return SpecialMeleeSmoke();
            yield return AwakeningInputSmoke();
            yield return CombatEffectsSmoke();
            yield return SustainedBlastSmoke();
            yield return AssistSmoke();
            yield return OriginalAudioSmoke("");
            yield return VoiceSmoke();
            yield return VoiceCoverageSmoke();
            yield return HandlingSmoke();
            yield return SourceChargeSmoke();
            yield return PresentationSmoke();
            yield return BattleHUDSmoke();
        }
        public bool IsBoostDashing { get { return bd; } }
        /// <summary>
        /// Clamps the gauge at zero; spending 30 from 20 leaves 0. Refill is held for at least 0.3
        /// seconds from now.
        /// </summary>
        public void SpendBoost(float amount) {
            BoostGauge=Mathf.Max(0f,BoostGauge-amount);boostSpent=true;recoveryAt=Time.time+.3f;
        }
        /// <summary>
        /// Called with the grounded state; the first grounded call after any airborne call records
        /// the landing and starts the landing lock.
        /// </summary>
        void UpdateBoostRecovery(bool grounded) {
            if(!grounded) { LandingRecoveryPending=true;wasGrounded=false;return; }
            if(!wasGrounded&&LandingRecoveryPending) {
                // Records the gauge, tier, hundredths and start time of this landing from the
                // landing rules.
                var rules=DraratixLandingRules.Instance;LastLandingGauge=BoostGauge;
                LastLandingTier=rules.Tier(BoostGauge);LastLandingHundredths=rules.Hundredths(BoostGauge);
                LastLandingStarted=Time.time;
                boostLandingLatched=!SpecialGroundContact;
                // During a special ground contact no new landing lock is set, and recoveryAt takes
                // whatever LandingUntil already holds.
                if(!SpecialGroundContact)LandingUntil=Time.time+rules.Seconds(BoostGauge);
                recoveryAt=LandingUntil;
                LandingRecoveryPending=false;
            }
            wasGrounded=true;
            // Refill to 100 needs a spent gauge, no dash, and the recovery, action and dash timers
            // all passed with no root motion running.
            if(boostSpent&&!bd&&Time.time>=recoveryAt&&Time.time>=ActionUntil&&Time.time>=dashUntil&&!OriginalMotion.IsRootActive) { BoostGauge=100f;boostSpent=false;boostLandingLatched=false; }
        }
        /// <summary>
        /// A tap counts as a double tap only when it repeats the previous key within
        /// BoostDoubleTapWindow; returns true only if that double tap starts a dash.
        /// </summary>
        bool BoostTap(KeyCode key) {
            float now=Time.time;
            bool dodge=key==lastBoostTapKey&&now-lastBoostTap<=DraratixContent.BoostDoubleTapWindow;
            // Read before the fields are overwritten: true when the previous tap was on the ground
            // and started a jump, which lets the dash cut through the jump rise.
            bool cancelRise=lastBoostTapGround&&lastBoostTapJump;
            lastBoostTap=now;lastBoostTapKey=key;lastBoostTapGround=Body.characterMotor.isGrounded;lastBoostTapJump=false;
            if(!dodge)return false;
            // Clears the tap time so a third quick tap cannot pair with the second.
            lastBoostTap=-10f;
            return StartBD(key,cancelRise);
        }
        bool StartBD(KeyCode key,bool cancelTapRise=false) {
            // Refused at an empty gauge, or during the landing lock unless the dash cancels a tap
            // jump.
            if(BoostGauge<=0f||(Time.time<LandingUntil&&!cancelTapRise))return false;
            CaptureNativeBDStart(MoveDirection());
            AcceptTraversalReactionExit();
            if(cancelTapRise)LandingUntil=Time.time;
            StopWeaponAction();
            if(cancelTapRise) {
                // Removes only upward speed, so a falling body keeps its fall.
                var v=Body.characterMotor.velocity;v.y=Mathf.Min(0f,v.y);Body.characterMotor.velocity=v;
            }
            // Clears any pending jump and pushes the jump input off, so the tap that started the
            // dash does not also jump.
            jumpRequested=false;Body.inputBank.jump.PushState(false);BeginSourceBoost(4);bd=true;bdLoop=false;BeginBDPace();bdButton=key;BDStarts++;
            OriginalMotion.Begin("boostbgn_sht_gnd_fr",BDSteeringForward,false,false);
            Animate("boostbgn_sht_gnd_fr",OriginalMotion.Duration);
            return true;
        }
        bool StartStep(string direction) {
            // Refused at an empty gauge, during a landing lock other than a special ground
            // contact, or while the step repeat window blocks it.
            if(BoostGauge<=0f||(Time.time<LandingUntil&&!SpecialGroundContact)||StepRepeatBlocked)return false;
            AcceptTraversalReactionExit();
            // Read before StopWeaponAction, whose CancelSpecialMelee resets specialMove and would
            // change SpecialGroundContact.
            int kind=SourceStepKind;bool fallKeepsVerticalMomentum=SpecialGroundContact;
            bool grounded=Body.characterMotor.isGrounded;
            StopWeaponAction();
            BeginSourceBoost(grounded?2:3);
            bd=false;GuidanceEpoch++;StepStarts++;PilotVoice("step",20);
            // Maps left, right and back to their clip suffixes; any other string uses "fr".
            string suffix=direction=="left"?"lf":direction=="right"?"rt":direction=="back"?"bk":"fr";
            RootAction("stepbgn_sht_"+(grounded?"gnd":"air")+"_"+suffix,false);
            DraratixStepWindows.Load();
            stepMinimumFrames=grounded?DraratixStepWindows.GroundMinimum:DraratixStepWindows.AirMinimum;
            CommitStepRepeatWindow();
            groundedStep=fallKeepsVerticalMomentum;
            var effects=GetComponent<DraratixCombatEffects>();
            if(effects!=null)effects.Step(kind);
            // A step out of a special ground contact ends the landing lock at once.
            if(fallKeepsVerticalMomentum)LandingUntil=Time.time;
            return true;
        }
        void AcceptTraversalReactionExit() {
            // Any boost or step input ends a reaction that still owns the body.
            if(Visual!=null&&Visual.OriginalReactionActive)Visual.CancelOriginalReaction();
        }
        /// <summary>
        /// Cancels every weapon and melee action and any dash; bd is cleared here without EndBD's
        /// release animation.
        /// </summary>
        void StopWeaponAction() {
            CancelOriginalBDRelease();CancelNeutralICost(true);
            ClearQueuedInputs();
            bd=false;CancelBackMelee();CancelForwardMelee();CancelSpecialMelee();CancelSourceAction();
            StopAllWeaponRoutines();
            Firing=false;dashUntil=0f;OriginalMotion.Cancel(true);
        }
        void UpdateTraversal() {
            // Key down is checked before key up, so a key reported as both in one frame is handled
            // only as down.
            foreach(var key in new[]{KeyCode.L,KeyCode.Space}) {
                if(ReadKeyDown(key)) HandleBoostKeyDown(key);
                else if(ReadKeyUp(key)) HandleBoostKeyUp(key);
            }
            UpdateStepTapInput();
            if(!bd)return;
            // Releasing the dash or running the gauge to zero ends it through EndBD.
            if(OriginalBDReleaseRequested()||BoostGauge<=0f) { EndBD();return; }
            // Switches once from the start clip to the looping clip when NativeBDLoopReady is
            // true; after that each update only steers the heading.
            if(!bdLoop&&NativeBDLoopReady) {
                bdLoop=true;BeginBDSourceLoop();
                OriginalMotion.Begin("boostloop_sht_gnd_fr",BDSteeringForward,false,true);
                Animate("boostloop_sht_gnd_fr",float.PositiveInfinity);
            } else if(bdLoop) OriginalMotion.SetHeading(BDSteeringForward);
        }
        void HandleBoostKeyDown(KeyCode key) {
            // A moon drop is requested first; if it was accepted and the tap was not a double tap,
            // no jump follows.
            bool dropped=RequestMoonDrop();
            bool dodging=BoostTap(key);
            if(dropped&&!dodging)return;
            if(dodging) { jumpRequested=false;return; }
            // A ground jump needs the landing lock over and some gauge; lastBoostTapJump lets a
            // quick second tap start a dash that cancels the rise.
            if(Body.characterMotor.isGrounded&&Time.time>=LandingUntil&&BoostGauge>0f) {
                AcceptTraversalReactionExit();
                BeginSourceBoost(0);
                lastBoostTapJump=true;jumpRequested=true;NativeJumpPoseSerial++;
                nextJump=Time.time+.2f;
            }
        }
        void HandleBoostKeyUp(KeyCode key) {
            // Releasing a short jump tap cuts the upward speed.
            if(!bd&&key==lastBoostTapKey&&lastBoostTapJump&&Time.time-lastBoostTap<=DraratixContent.BoostDoubleTapWindow) {
                var v=Body.characterMotor.velocity;v.y=Mathf.Min(v.y,0f);Body.characterMotor.velocity=v;
            }
        }
        /// <summary>
        /// Two taps in slot i within 0.25 seconds start a step; taps at 1.00 and 1.08 are accepted.
        /// An accepted or blocked tap clears the slot, so the next step needs a fresh pair.
        /// </summary>
        bool DirectionTap(int i,string direction) {
            float now=Time.time;
            bool accepted=!StepRepeatBlocked&&now-directionTaps[i]<=.25f;
            directionTaps[i]=accepted||StepRepeatBlocked?-10f:now;
            return accepted?StartStep(direction):false;
        }
        void EndBD() {
            // Air momentum is kept when the dash ends.
            bd=false;OriginalMotion.PreserveAirMomentum();
            // When overheated, the stance pose is shown at once with no release; otherwise the
            // release plays, and the air release starts only when airborne.
            if(Overheated) {
                Animate(ContextClip("kamae_sht_gnd_fr","kamae_sht_air_fr"),0f);
            } else {
                Animate("boostend_sht_gnd_fr",OriginalMotion.ProfileDuration("boostend_sht_gnd_fr"));
                Visual.RequestNativeBDRelease();
                if(!Body.characterMotor.isGrounded)BeginOriginalBDRelease();
            }
        }
        public string SpecialMoveName{get{return specialMove.ToString();}}
        /// <summary>
        /// AND binds tighter than OR: true in the Landing move while grounded, or whenever
        /// HeelGroundContact is true.
        /// </summary>
        public bool SpecialGroundContact{get{return specialMove==SpecialMove.Landing&&Body.characterMotor.isGrounded||HeelGroundContact;}}
        /// <summary>
        /// True once the moon drop was accepted or 67 frames at 60 per second have elapsed, about
        /// 1.12 seconds.
        /// </summary>
        public bool MoonNaturalFall{get{return specialMove==SpecialMove.Moon&&(moonDropped||OriginalMotion.Elapsed*60f>=67f);}}
        public bool KeepGroundStep { get { return groundedStep&&Body.characterMotor.isGrounded; } }
        bool SpecialSuppressesThrust{get{return specialMove==SpecialMove.Moon;}}
        void CancelSpecialMelee() {
            RestoreMoonGravity();moonStartup=null;
            specialMove=SpecialMove.None;specialGuidanceBroken=false;specialSawAir=moonDropped=false;groundedStep=false;
        }
        /// <summary>
        /// Front and back start the moon, any other direction starts the side move; returns false
        /// when refused.
        /// </summary>
        bool BeginSpecialMelee(string direction,float lateral=0f) {
            bool horizontal=direction=="front"||direction=="back";
            // Refused while an action named with the "awakening_" prefix runs, while a moon is
            // active for front or back, or while a side move is under 40 frames for left or right.
            if(sourceAction!=null&&sourceAction.name.StartsWith("awakening_"))return false;
            if(horizontal?specialMove==SpecialMove.Moon:(specialMove==SpecialMove.Side&&
               OriginalMotion.Elapsed*60f<40f))return false;
            // Taken before StopWeaponAction so the moon startup receives the velocity from before
            // the cancel.
            var incoming=Body.characterMotor.velocity;
            StopWeaponAction();mainBurst=false;mainWasHeld=false;
            // StopWeaponAction has just reset the special move through CancelSpecialMelee, so the
            // new move is set after it.
            specialMove=horizontal?SpecialMove.Moon:SpecialMove.Side;specialDirection=direction;
            specialSawAir=!Body.characterMotor.isGrounded;moonDropped=false;
            if(horizontal) {
                ArmGroundWeaponFall(direction+"_I");
                var heading=Facing();
                Visual.BeginNativeSource("moonI");
                moonStartup=new DraratixMoonStartup(DraratixMoonStartupAssets.Select(
                    direction,lateral,!Body.characterMotor.isGrounded),SourceMoonIncoming(incoming,heading),heading,Visual.NativeStageCommand,Visual.AdvanceNativeStage);
                OwnMoonGravity();
                OriginalMotion.Begin("moonsault11a_sht_gnd_fr",heading,false,false);
                OriginalMotion.SetRate(moonStartup.Rate);
                Animate("moonsault11a_sht_gnd_fr",float.PositiveInfinity);
                MoonStarts++;
            } else {
                // Left maps to "lf"; every other direction, including "right", uses "rt".
                string clip="15sokutyu_sht_gnd_"+(direction=="left"?"lf":"rt");
                OriginalMotion.Begin(clip,Facing(),false,false);
                Animate(clip,OriginalMotion.Duration);
            }
            return true;
        }
        // +1 right, -1 left.
        float SpecialLateralInput() {
            // Keyboard path: D gives +1, A gives -1, and both or neither give 0.
            if(!QAControlling)return (ReadKey(KeyCode.D)?1f:0f)-(ReadKey(KeyCode.A)?1f:0f);
            // Cross(up, forward) is the body's right, so the move vector's sideways part becomes
            // ±1, with a 0.05 dead zone.
            float yaw=Vector3.Dot(Body.inputBank.moveVector,Vector3.Cross(Vector3.up,Facing()));
            return Mathf.Abs(yaw)>.05f?Mathf.Sign(yaw):0f;
        }
        bool RequestMoonDrop() {
            if(specialMove!=SpecialMove.Moon||moonDropped)return false;
            float clock=OriginalMotion.Elapsed*60f;
            // A drop is only accepted between frame 10 and frame 50 of the moon.
            if(clock<10f||clock>50f)return false;
            // Also refused when a drop is already pending or when the startup clock plus 100 times
            // its rate would pass 5000.
            if(moonStartup==null||moonStartup.Core.DropPending||
               moonStartup.Core.Clock+100f*moonStartup.Core.Rate>5000f)return false;
            moonStartup.Core.DropPending=true;
            return true;
        }
        /// <summary>
        /// Advances the special move each update: Landing ends at its end time, Moon ends on
        /// touchdown, and Side ends when root motion stops.
        /// </summary>
        void TickSpecialMelee() {
            if(specialMove==SpecialMove.Landing) { if(Time.time>=specialLandingEnd)specialMove=SpecialMove.None;return; }
            if(specialMove==SpecialMove.None) {
                // With no special move, groundedStep lasts only while root motion runs.
                if(groundedStep&&!OriginalMotion.IsRootActive)groundedStep=false;
                return;
            }
            // From the first frame of a moon or side move, guidance is broken once by advancing
            // GuidanceEpoch.
            if(!specialGuidanceBroken&&(specialMove==SpecialMove.Moon||specialMove==SpecialMove.Side)&&
               OriginalMotion.Elapsed*60f>=1f) {
                GuidanceEpoch++;specialGuidanceBroken=true;
            }
            var motor=Body.characterMotor;if(!motor.isGrounded)specialSawAir=true;
            if(specialMove==SpecialMove.Moon) {
                // Touchdown needs the moon to have been airborne at some point, the body grounded,
                // and vertical speed at most 0.1.
                if(specialSawAir&&motor.isGrounded&&motor.velocity.y<=.1f) {
                    OriginalMotion.Stop();RestoreMoonGravity();moonStartup=null;
                    specialMove=SpecialMove.Landing;MoonContacts++;
                    const string landingClip="landlong_sht_gnd_fr";
                    float duration=OriginalMotion.ProfileDuration(landingClip);
                    // The landing clip's length sets the end of the special landing, the landing
                    // lock and the refill time together.
                    specialLandingEnd=Time.time+duration;LandingUntil=specialLandingEnd;
                    recoveryAt=specialLandingEnd;
                    Animate(landingClip,duration);
                }
            } else if(!OriginalMotion.IsRootActive) {
                // A side move ends when its root motion finishes, and the action timer is released
                // at once.
                specialMove=SpecialMove.None;
                ActionUntil=Time.time;
            }
        }
    }
}
