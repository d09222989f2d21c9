/*
 * Runs in-game smoke checks as coroutines and drives the pilot's forward heel-kick melee. Each
 * smoke routine puts the pilot into a known state, triggers actions through QA flags or direct
 * calls, and waits on fixed-update, frame or timed yields. It then fills an evidence object,
 * writes it as indented JSON through EvidencePath, and logs a one-line JSON copy. The routines
 * change shared pilot fields such as gauges, LandingUntil, ActionUntil and the qa flags, so one
 * run's settings stay visible to later code until they are reset. For the heel kick,
 * BeginForwardMelee starts it, TickForwardMelee advances it through an airborne hit window and a
 * ground-contact recovery, and StrikeHeel deals capsule-sweep damage at most once per victim per
 * kick.
 */
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Networking;
namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot : MonoBehaviour {
        /// <summary>
        /// Checks the projectile rule tables and the dedicated missile prefab, then fires one
        /// missile from a clear elevated point. It compares the missile's measured speed with speed
        /// integrated from the rules and confirms homing stops within a source-age window. It also
        /// checks that the missile picks up no new target once its own target is destroyed. When an
        /// enemy is given, it finally checks the six-hit damage correction.
        /// </summary>
        IEnumerator OriginalProjectileSmoke(CharacterBody enemy) {
            ProjectileCheck evidence=new ProjectileCheck();
            DraratixProjectileRules.Load();
            evidence.speedCases=DraratixProjectileRules.NativeSpeedCases;
            evidence.steeringCases=DraratixProjectileRules.NativeSteerCases;
            evidence.speedError=DraratixProjectileRules.SpeedError;
            evidence.steerError=DraratixProjectileRules.SteerError;
            // Passing needs exactly 1251 speed cases and 36 steering cases, with both errors under
            // 1e-5; any other count fails.
            evidence.nativeArithmeticPassed=evidence.speedCases==1251
                && evidence.steeringCases==36 && evidence.speedError<0.00001f
                && evidence.steerError<0.00001f;
            evidence.originalMissileTrail=MissileTrailStarts>0 && MissileTrailFrames>0;
            // This is a reference comparison: the dedicated missile must be a different object
            // from the native prefab.
            evidence.dedicatedPrefab=DraratixContent.Missile
                !=DraratixContent.NativeMissile;
            evidence.nativeMissileUnchanged=DraratixContent.NativeMissile
                .GetComponent<MissileController>()!=null
                && DraratixContent.NativeMissile
                .GetComponent<ProjectileSingleTargetImpact>()!=null;
            // The dedicated missile must carry no MissileController, so the native controller
            // cannot steer it.
            evidence.noNativeAutoHoming=DraratixContent.Missile
                .GetComponent<MissileController>()==null;
            MissileController native=DraratixContent.NativeMissile
                .GetComponent<MissileController>();
            // These two values are only recorded in the evidence; no check below uses them.
            evidence.oldRoR2Speed=native.maxVelocity;
            evidence.oldRoR2Acceleration=native.acceleration;
            DraratixSourceWeapons.Shot source=DraratixSourceWeapons.Shots[1470642578u];
            DraratixProjectileRules.Row sourceRow=DraratixProjectileRules.Rows[source.key];
            Vector3 origin=Body.corePosition;
            float probeHeight=0f;
            // Heights double from 60 to 960 above the core. The first one whose path check passes
            // becomes the launch point. If none passes, the routine throws before firing and
            // writes no evidence file.
            foreach(float height in new []{60f,120f,240f,480f,960f}) {
                Vector3 candidate=Body.corePosition+Vector3.up*height;
                if(OriginalMissileQAPathClear(source.key,candidate,BodyHeading)) {
                    origin=candidate;
                    probeHeight=height;
                    evidence.clearFlightCorridor=true;
                    break;
                }
            }
            if(!evidence.clearFlightCorridor) throw new InvalidOperationException(
                "No clear original missile QA trajectory");
            evidence.probeHeight=probeHeight;
            GameObject target=new GameObject("DraratixQAOriginalFlightTarget");
            target.transform.position=origin+BodyHeading*100f;
            // These static slots are set only for the duration of the FireProjectile call. The
            // finally block clears them even if the call throws.
            DraratixMissileFlight.Pending=source;
            DraratixMissileFlight.PendingGroup=new DraratixDamageGroup();
            try {
                // The damage scales the body's damage by the shot's damage over 12; for example, a
                // shot damage of 24 gives twice Body.damage.
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo{
                    projectilePrefab=DraratixContent.Missile,position=origin,
                    rotation=Util.QuaternionSafeLookRotation(BodyHeading),
                    owner=gameObject,target=target,
                    damage=Body.damage*(source.damage/12f),
                    force=0f,crit=false});
            } finally {
                DraratixMissileFlight.Pending=null;
                DraratixMissileFlight.PendingGroup=null;
            }
            DraratixMissileFlight flight=null;
            // The spawned missile is found by owner and by being within 2 units of the launch
            // point. If none matches, flight stays null, every speed and homing check is skipped,
            // and those fields keep their defaults.
            foreach(DraratixMissileFlight seen in UnityEngine.Object
                .FindObjectsOfType<DraratixMissileFlight>()) {
                ProjectileController controller=seen.GetComponent<ProjectileController>();
                if(controller.owner==gameObject && Vector3.Distance(seen.transform.position,origin)<2f) {
                    flight=seen;
                    break;
                }
            }
            // Two fixed steps let physics run before velocity and timing are read.
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            if(flight!=null) {
                evidence.originalMissileMesh=flight.OriginalVisualReady
                    && flight.SourceVisualVertices==202;
                evidence.observedSpeed=flight.GetComponent<Rigidbody>().velocity.magnitude;
                float remaining=flight.LastPhysicsSeconds;
                float nativeDistance=0f;
                float phase=flight.LastPhysicsStartPhase;
                int age=flight.LastPhysicsStartAge;
                // Integrates the rule speed piecewise over 1/60 s frames, starting mid-frame at
                // the recorded phase. Example: seconds 0.02, phase 0.5, age 3. The first span is
                // min(0.02, 0.5/60≈0.00833) at Speed(age 3); the phase reaches 1, so age becomes
                // 4. The second span is the remaining 0.01167 at Speed(age 4).
                while(remaining>0.0000001f) {
                    float span=Mathf.Min(remaining,(1f-phase)/60f);
                    nativeDistance+=DraratixProjectileRules
                        .Speed(source.key,age)*span;
                    remaining-=span;
                    phase+=span*60f;
                    // The 0.999999 threshold absorbs float rounding so a full frame still advances
                    // the age.
                    if(phase>=0.999999f) {
                        phase=0f;
                        age++;
                    }
                }
                // Takes the time-weighted average rule speed and converts it with WorldScale and
                // the same ×60 frame rate into world units per second. Max keeps a zero duration
                // from dividing by zero.
                evidence.expectedSpeed=nativeDistance
                    /Mathf.Max(0.000001f,flight.LastPhysicsSeconds)
                    *DraratixProjectileRules.WorldScale*60f;
                // The cap uses the same conversion, so it compares directly with Rigidbody speed.
                evidence.sourceSpeedCap=sourceRow.maxSpeed*DraratixProjectileRules.WorldScale*60f;
                evidence.actualSpeedMatches=Mathf.Abs(evidence.observedSpeed
                    -evidence.expectedSpeed)<0.01f;
                evidence.keepsInitialTarget=flight.InitialTarget==target.transform;
                evidence.neverExceedsSourceCap=true;
                // Samples every fixed step for 1.7 s. homingEndAge keeps the first SourceAge at
                // which Guidance is off, and 0 is treated as "not yet recorded".
                float end=Time.time+1.7f;
                while(flight!=null && Time.time<end) {
                    evidence.lastObservedSourceAge=flight.SourceAge;
                    evidence.neverExceedsSourceCap &= flight.GetComponent<Rigidbody>()
                        .velocity.magnitude<=evidence.sourceSpeedCap+0.01f;
                    if(!flight.Guidance && evidence.homingEndAge==0)
                        evidence.homingEndAge=flight.SourceAge;
                    yield return new WaitForFixedUpdate();
                }
                // Passing needs guidance off at the end and an end age from 90 to 93 inclusive.
                evidence.stopsHomingAtSourceAge=flight!=null && !flight.Guidance
                    && evidence.homingEndAge>=90 && evidence.homingEndAge<=93;
            }
            // After the target is destroyed, Unity's overloaded null check makes InitialTarget
            // compare equal to null. The two fixed steps give the missile time to show whether its
            // target component acquired something else.
            UnityEngine.Object.Destroy(target);
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            evidence.noReacquisition=flight!=null && flight.InitialTarget==null
                && flight.GetComponent<ProjectileTargetComponent>().target==null;
            if(flight!=null) NetworkServer.Destroy(flight.gameObject);
            // Six hits with one id go through one damage group, so each later hit sees the group's
            // growing correction.
            if(enemy!=null) {
                var group=new DraratixDamageGroup();
                float before=enemy.healthComponent.health;
                const uint id=98688356u;
                var hit=DraratixProjectileRules.Hits[id];
                for(int i=0;i<6;i++)
                    group.Damage(Body,enemy.healthComponent,id,Body.damage*(hit.damage
                        /12f),false,
                        enemy.corePosition,0f,null,default(ProcChainMask));
                evidence.rawSixHitDamage=group.RawSourceDamage;
                evidence.correctedSixHitDamage=group.CorrectedSourceDamage;
                evidence.healthLoss=before-enemy.healthComponent.health;
                float expectedCorrected=0f;
                // Hit i uses the Corrections entry at i×correction, clamped to 0..100, and rounds
                // hit.damage×factor up. With correction 30, the indices are 0, 30, 60, 90, 100 and
                // 100.
                for(int i=0;i<6;i++)
                    expectedCorrected+=Mathf.CeilToInt(hit.damage
                        *DraratixProjectileRules.Corrections[
                        Mathf.Clamp(i*(int)hit.correction,0,100)]);
                // The corrected total must be below the raw total. Health loss must equal the
                // corrected source damage scaled by Body.damage/12, within 0.05.
                evidence.originalCorrectionApplied=group.Hits==6
                    && Mathf.Abs(group.CorrectedSourceDamage-expectedCorrected)<0.01f
                    && group.CorrectedSourceDamage<group.RawSourceDamage
                    && Mathf.Abs(evidence.healthLoss-expectedCorrected*Body.damage/12f)<0.05f;
            }
            // The file is written even when no enemy was passed, with the damage fields left at
            // their defaults.
            File.WriteAllText(EvidencePath("original_projectile_smoke.json"),JsonUtility.ToJson(evidence,true));
            Debug.Log("[EvsaVel.Playable] ORIGINAL_PROJECTILE "+JsonUtility.ToJson(evidence));
        }
        /// <summary>
        /// Runs Q presses through four stages and records results after each. An empty gauge must
        /// report need_gauge, and a full gauge under a landing lock must activate. A second press
        /// must start an awakening attack that ends the cut-in. A third press must report spent and
        /// fire nothing.
        /// </summary>
        IEnumerator AwakeningInputSmoke() {
            AwakeningInputCheck evidence=new AwakeningInputCheck();
            // The stored safe foot position is used once it is ready; otherwise the current foot
            // position is used.
            Vector3 origin=qaSafeFootReady?qaSafeFoot:Body.footPosition;
            StopWeaponAction();
            OriginalMotion.Stop();
            qaFire=false;mainBurst=false;
            TeleportHelper.TeleportBody(Body,origin);
            Body.characterMotor.velocity=Vector3.zero;
            float placementTimeout=Time.time+3f;
            // Waits up to 3 s to land; on timeout the routine continues airborne.
            while(!Body.characterMotor.isGrounded && Time.time<placementTimeout)
                yield return null;
            awakeUntil=0f;AwakeningGauge=0f;
            // Each press sets a QA request, and the two null yields give the update loop frames to
            // handle it before the result is read.
            int events=AwakeningInputEvents;qaAwakeningPress=true;
            yield return null;yield return null;
            evidence.lowGaugeBlocked = !Awakened && AwakeningInputResult=="need_gauge";
            // LandingUntil set 5 s ahead puts the pilot under the landing gate. The check then
            // expects Awakened true and LandingLocked false after activation.
            LandingUntil=Time.time+5f;AwakeningGauge=100f;
            qaAwakeningPresentation=true;qaAwakeningPress=true;
            yield return null;yield return null;
            evidence.activationThroughLandingGate=Awakened && !LandingLocked
                && AwakeningInputResult=="activate";
            DraratixAwakeningPresentation awakeningPresentation=
                GetComponent<DraratixAwakeningPresentation>();
            evidence.cutinFromInput=awakeningPresentation.Active;
            yield return new WaitForSeconds(0.2f);
            // These counters are snapshots; the evidence stores differences from them.
            int shots=MissilesFired,zones=AwakeningBlastZones,pulses=AwakeningBlastPulses;
            int trace=SourceShotHistory.Count;
            float y=transform.position.y,peakY=y;
            qaAwakeningPress=true;
            yield return null;yield return null;
            evidence.secondQStartsAttack=SourceActionName!=null
                && SourceActionName.StartsWith("awakening_")
                && AwakeningInputResult=="attack";
            evidence.attackInterruptsCutin=!awakeningPresentation.Active;
            float end=Time.time+4f;
            bool captured=false;
            // Runs while the awakening action lasts, up to 4 s, tracking the peak height. The
            // first new missile starts a single frame capture.
            while(SourceActionName!=null && Time.time<end) {
                peakY=Mathf.Max(peakY,transform.position.y);
                if(!captured && MissilesFired>shots) {
                    captured=true;
                    StartCoroutine(CaptureSourceAttackFrame("awakening_from_Q",0.1f));
                }
                yield return null;
            }
            evidence.rise=peakY-y;
            evidence.actualRise=evidence.rise>0.2f;
            evidence.missiles=MissilesFired-shots;
            evidence.tenMissiles=evidence.missiles==10;
            evidence.maxShotY=-1f;
            // maxShotY starts at -1, the lowest y a unit direction can have. allDownward therefore
            // needs every new shot's y below -0.1. With no shots, it stays -1 and tenMissiles
            // fails instead.
            for(int i=trace;i<SourceShotHistory.Count;i++)
                evidence.maxShotY=Mathf.Max(evidence.maxShotY,SourceShotHistory[i].direction.y);
            evidence.allDownward=evidence.maxShotY<-0.1f;
            // Blast zones and pulses are counted after a further 4 s, so delayed blasts from the
            // attack are included.
            yield return new WaitForSeconds(4f);
            evidence.zones=AwakeningBlastZones-zones;
            evidence.pulses=AwakeningBlastPulses-pulses;
            evidence.blastFromAttack=evidence.zones>0 && evidence.pulses>0;
            int shotsBeforeInput=MissilesFired;
            qaAwakeningPress=true;
            yield return null;yield return null;
            evidence.oneAttackPerAwakening=AwakeningInputResult=="spent"
                && MissilesFired==shotsBeforeInput;
            evidence.inputEvents=AwakeningInputEvents-events;
            // Resets the QA flags, gauge, motion, position and locks so later routines start from
            // a neutral state.
            qaAwakeningPresentation=false;qaAwakeningPress=false;
            awakeUntil=0f;AwakeningGauge=0f;
            StopWeaponAction();OriginalMotion.Stop();
            TeleportHelper.TeleportBody(Body,origin);
            Body.characterMotor.velocity=Vector3.zero;
            ActionUntil=0f;LandingUntil=0f;
            File.WriteAllText(EvidencePath("awakening_input_smoke.json"),JsonUtility.ToJson(evidence,true));
            Debug.Log("[EvsaVel.Playable] AWAKENING_INPUT "+JsonUtility.ToJson(evidence));
        }
        /// <summary>
        /// First fires the main burst with full ammo at an aim point 80 units ahead and expects
        /// exactly 2 rounds. Those rounds must start at the recorded muzzle trace. Then it launches
        /// one round directly at a target moved 8 units ahead and checks its speed, delayed damage,
        /// rendering, impact and pool drops.
        /// </summary>
        IEnumerator BallisticsSmoke(CharacterBody target) {
            BallisticsCheck evidence=new BallisticsCheck();
            var ballistics=GetComponent<DraratixBallistics>(); StopWeaponAction();
            OriginalMotion.Stop();LandingUntil=0f;ActionUntil=0f;
            ballistics.Clear();int before=ballistics.Launched;
            mainWasHeld=false;mainAmmo=150;
            mainReload=0f;bool oldAim=qaAimEnabled;Vector3 oldPoint=qaAimPoint;
            qaAimEnabled=true;qaAimPoint=Body.corePosition+BodyHeading*80f;
            UpdateMainBurst(true);
            evidence.mainUsesFlight=ballistics.Launched-before==2;
            // Reads the newest shot trace, which the burst just recorded; the history must be
            // non-empty here.
            var muzzleTrace=SourceShotHistory[SourceShotHistory.Count-1];
            evidence.actualMuzzleOrigin=Vector3.Distance(muzzleTrace.position,
                ballistics.LastOrigin)<0.0001f;
            evidence.actualGunAxis=Vector3.Angle(muzzleTrace.direction,
                ballistics.LastDirection)<0.05f;
            evidence.visualRendererReady=ballistics.Ready;
            mainBurst=false;Firing=false;ballistics.Clear();
            var shot=DraratixSourceWeapons.Shots[4185823173u];
            Vector3 heading=BodyHeading;
            Vector3 origin=Body.corePosition+Vector3.up*2f;
            // Shifts the whole target body by the offset of its hurtbox, so the hurtbox itself
            // lands 8 units ahead of the origin.
            if(target!=null) target.transform.position+=origin+heading*8f-
                target.mainHurtBox.transform.position;
            // With no target, health is 0 and every check that needs the target reads false.
            float health=target==null?0f:target.healthComponent.health;
            int impacts=ballistics.Impacts;
            ballistics.Launch(origin,heading,shot.initialSpeed,
                Body.damage*(shot.damage/12f),
                false,shot.key,null,null);
            evidence.actualSpeed=ballistics.LastSpeed;
            // Example: an initial speed of 1 gives 1×2.2/16.706469×60 ≈ 7.901 units per second.
            evidence.expectedSpeed=shot.initialSpeed*2.2f
                /16.706469f*60f;
            evidence.sourceInitialSpeed=Mathf.Abs(evidence.actualSpeed
                -evidence.expectedSpeed)<0.0001f;
            evidence.noInstantDamage=target!=null && Mathf.Abs(health
                -target.healthComponent.health)<0.001f;
            yield return new WaitForFixedUpdate();
            evidence.travelsBeforeImpact=ballistics.ActiveRounds>0 && target!=null
                && Mathf.Abs(health-target.healthComponent.health)<0.001f;
            yield return new WaitForSeconds(0.08f);
            // Waiting for the end of the frame lets the capture include the rendered round.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(EvidencePath("main_ballistics_actual.png"));
            evidence.flightRendered=ballistics.RenderedFrames>0
                && ballistics.CameraVisibleFrames>0;
            float deadline=Time.time+1f;
            // Waits up to 1 s for all rounds to land or expire before reading damage.
            while(ballistics.ActiveRounds>0 && Time.time<deadline)
                yield return null;
            evidence.damage=target==null?0f:health-target.healthComponent.health;
            evidence.flightSeconds=ballistics.LastFlightTime;
            evidence.damagesNativeEnemy=evidence.damage>0f
                && ballistics.Impacts>impacts;
            evidence.poolNoOverflow=ballistics.Dropped==0;
            evidence.launched=ballistics.Launched-before;
            // Restores the aim override that was saved before the burst.
            qaAimEnabled=oldAim;qaAimPoint=oldPoint;ballistics.Clear();
            File.WriteAllText(EvidencePath("ballistics_smoke.json"),JsonUtility.ToJson(evidence,true));
            Debug.Log("[EvsaVel.Playable] BALLISTICS "+JsonUtility.ToJson(evidence));
        }
        /// <summary>
        /// Finds the heading of the current motion profile's first horizontal move. It checks
        /// samples 1 to 39 against the sample at time 0 and returns atan2(x,z) in hundredths of a
        /// degree. An offset of (1,0,1) gives 4500. It returns 0 when there is no profile or no
        /// move above a squared distance of 1e-5.
        /// </summary>
        public int SourceStepEffectYaw { get {
            if(OriginalMotion==null || OriginalMotion.CurrentProfile==null) return 0;
            var profile=OriginalMotion.ProfileByName(OriginalMotion.CurrentProfile);
            Vector3 first=profile.Sample(0f);
            for(int i=1;i<Mathf.Min(profile.times.Length,40);i++) {
                Vector3 delta=profile.Sample(profile.times[i])-first;
                if(delta.x*delta.x+delta.z*delta.z>1e-5f)
                    return Mathf.RoundToInt(Mathf.Atan2(delta.x,delta.z)*Mathf.Rad2Deg*100f);
            }
            return 0;
        } }
        /// <summary>
        /// Rainbow eligibility takes priority as kind 1. Kind 2 needs awakening with a
        /// shooting-step type, plus either firing or a running action whose name does not start
        /// with awakening_. Everything else is 0.
        /// </summary>
        int SourceStepKind { get {
            if(RainbowCancelEligible) return 1;
            if(Awakened && DraratixBurstParameters.ShootingStep(AwakeningType)
                && (Firing || (sourceAction!=null
                && !sourceAction.name.StartsWith("awakening_",StringComparison.Ordinal))))
                return 2;
            return 0;
        } }
        bool RainbowCancelEligible { get {
            return neutralIMotion || backActive || heelActive || specialMove!=SpecialMove.None
                || (sourceAction!=null && sourceAction.name.StartsWith("spin_",StringComparison.Ordinal)); } }
        /// <summary>
        /// An idle step must add no rainbow pulse. A step during the heel kick must add one visible
        /// pulse that is gone 1.1 s later. A step during spin_neutral must add a second pulse.
        /// </summary>
        IEnumerator RainbowStepSmoke() {
            RainbowCheck evidence=new RainbowCheck();
            var rainbow=GetComponent<DraratixRainbowStep>();
            Vector3 origin=Body.footPosition;
            StopWeaponAction();OriginalMotion.Stop();LandingUntil=0f;
            // A refilled boost gauge and a wait past StepRepeatRemaining make each step free of
            // the repeat cooldown.
            BoostGauge=100f;yield return new WaitForSeconds(StepRepeatRemaining+0.04f);
            int before=rainbow.Pulses;StartStep("left");
            yield return null;
            evidence.idleStepNoRainbow=rainbow.Pulses==before;
            StopWeaponAction();OriginalMotion.Stop();LandingUntil=0f;
            BoostGauge=100f;yield return new WaitForSeconds(StepRepeatRemaining+0.04f);
            // The return value is ignored; if the kick is refused, the heel cancel check simply
            // reads false.
            BeginForwardMelee();yield return new WaitForSeconds(0.1f);
            LandingUntil=0f;StartStep("right");
            yield return new WaitForSeconds(0.08f);
            yield return new WaitForEndOfFrame();
            evidence.heelCancelRainbow=rainbow.Pulses==before+1 && rainbow.Visible;
            evidence.fullNativeEffect=rainbow.UsesOriginalGraph;
            // The effect id is stored as eight hex digits for the evidence file.
            evidence.sourceEffect=rainbow.SourceEffect.ToString("X8");
            evidence.originalRequestBinding =
                rainbow.SourceEffect==1108078217u;
            evidence.originalTextureLoaded =
                DraratixCombatAssets.Textures.ContainsKey(3588169288u) &&
                DraratixCombatAssets.Textures.ContainsKey(954131961u);
            ScreenCapture.CaptureScreenshot(EvidencePath("rainbow_step_actual.png"));
            yield return new WaitForSeconds(1.1f);
            evidence.effectExpires=!rainbow.Visible;
            StopWeaponAction();OriginalMotion.Stop();LandingUntil=0f;
            BoostGauge=100f;yield return new WaitForSeconds(StepRepeatRemaining+0.04f);
            BeginSourceAction("spin_neutral",true,false);
            yield return new WaitForSeconds(0.1f);
            LandingUntil=0f;StartStep("left");
            yield return new WaitForSeconds(0.08f);
            yield return new WaitForEndOfFrame();
            evidence.spinCancelRainbow=rainbow.Pulses==before+2 && rainbow.Visible;
            evidence.cameraVisible=rainbow.CameraVisibleFrames>0;
            evidence.renderedFrames=rainbow.VisibleFrames;
            evidence.pulses=rainbow.Pulses-before;
            yield return new WaitForSeconds(1.1f);
            StopWeaponAction();OriginalMotion.Stop();
            TeleportHelper.TeleportBody(Body,origin);
            Body.characterMotor.velocity=Vector3.zero;ActionUntil=0f;
            File.WriteAllText(EvidencePath("rainbow_step_smoke.json"),JsonUtility.ToJson(evidence,true));
            Debug.Log("[EvsaVel.Playable] RAINBOW_STEP "+JsonUtility.ToJson(evidence));
        }
        /// <summary>
        /// Recovery grounding counts only after the ground-contact clip has begun.
        /// </summary>
        public bool HeelGroundContact => heelActive && heelRecovery && Body.characterMotor.isGrounded;
        /// <summary>
        /// The natural fall begins 25 frames at 60 per second into the motion.
        /// </summary>
        public bool HeelNaturalFall => heelActive && !heelRecovery
            && OriginalMotion.Elapsed*60f >= 25f;
        public bool ForwardNativePoseActive => heelActive;
        public bool HeelSourceVertical => heelActive && !heelRecovery;
        /// <summary>
        /// Refuses to start without local input, under a landing lock, or while a kick is running.
        /// Clearing the victims lets each enemy be hit once per kick. heelSawAir starts true only
        /// if the pilot is already airborne.
        /// </summary>
        bool BeginForwardMelee() {
            if(!LocalInput() || LandingLocked || heelActive) return false;
            StopWeaponAction();
            heelActive=true;ArmGroundWeaponFall("front_U");
            heelRecovery=false;heelSawAir=!Body.characterMotor.isGrounded;
            heelPrevious=false; heelVictims.Clear(); BeginHeelApproach();
            HeelStarts++;PilotWeaponVoice("forward_U",25);
            OriginalMotion.Begin("heelkick11a_sht_air_fr",Facing(),false,false);
            Visual.BindNativeMotion("frontU",DraratixNativeMeleeBinds.HeelEnter);
            Animate("heelkick11a_sht_air_fr",OriginalMotion.Duration);
            return true;
        }
        /// <summary>
        /// Resets every heel flag and the victim set, so the next kick starts clean.
        /// </summary>
        void CancelForwardMelee() {
            heelActive=false;ClearHeelApproach();
            heelRecovery=false;heelSawAir=false;heelPrevious=false;heelVictims.Clear();
        }
        /// <summary>
        /// Advances the kick each tick. In recovery, it waits for the ground clip's root motion to
        /// finish. Otherwise, between frames 27 and 50 on the server it sweeps both feet. Landing
        /// after the natural fall switches to the ground clip, and an ended root motion without
        /// landing cancels the kick.
        /// </summary>
        void TickForwardMelee() {
            if(!heelActive) return;
            float elapsed=OriginalMotion.Elapsed*60f;
            if(heelRecovery) {
                if(!OriginalMotion.IsRootActive) {
                    CancelForwardMelee();
                    ActionUntil=Time.time;
                }
                return;
            }
            // The landing branch needs the pilot to have left the ground at some point, so a kick
            // started grounded must first go airborne.
            if(!Body.characterMotor.isGrounded) heelSawAir=true;
            // Frames are OriginalMotion.Elapsed×60, so the window is roughly 0.45 s to 0.83 s;
            // hits are applied only on the server.
            if(elapsed>=27f
                && elapsed<=50f
                && NetworkServer.active) {
                if(Visual!=null) Visual.RefreshPilotPose(false);
                Vector3 left=Body.footPosition,right=Body.footPosition;
                Quaternion ignored;
                if(!(Visual!=null && Visual.OriginalMuzzle(
                    "ASHI_L",Vector3.zero,out left,out ignored)))
                    left=Body.footPosition;
                if(!(Visual!=null && Visual.OriginalMuzzle(
                    "ASHI_R",Vector3.zero,out right,out ignored)))
                    right=Body.footPosition;
                // On the window's first frame the previous positions are set to the current ones,
                // so the first sweep is a capsule of zero length at each foot.
                if(!heelPrevious) {HeelHitWindows++;heelLeft=left;heelRight=right;heelPrevious=true;}
                HeelLastHitFrame=elapsed;
                StrikeHeel(heelLeft,left);StrikeHeel(heelRight,right);
                heelLeft=left;heelRight=right;
            }
            // Requires the fall phase, prior airtime, grounding and a vertical velocity of 0.1 or
            // less, so a rising or hovering pilot does not count as landed.
            if(HeelNaturalFall && heelSawAir && Body.characterMotor.isGrounded
                && Body.characterMotor.velocity.y<=0.1f) {
                HeelLastContactActionFrame=elapsed;heelRecovery=true;HeelContacts++;
                DraratixTransitionRules.Load();
                // Example: a contact frame of 30 gives 0.5 s. The ground clip is seeked there, and
                // ActionStarted is moved back by the same amount so elapsed time agrees. The
                // landing lock lasts for the clip's remaining length, floored at 0.
                float age=DraratixTransitionRules.HeelContactFrame/60f;
                OriginalMotion.Begin("heelkick11a_sht_gnd_fr",Facing(),false,false);
                OriginalMotion.Seek(age);
                Visual.BindNativeMotion("frontU",DraratixNativeMeleeBinds.HeelGroundContact);
                float duration=Mathf.Max(0f,
                    OriginalMotion.Duration-age);
                Animate("heelkick11a_sht_gnd_fr",duration);ActionStarted=Time.time-age;
                LandingUntil=recoveryAt=Time.time+duration;LandingRecoveryPending=false;
                wasGrounded=true;
                if(Visual!=null) Visual.InvalidatePilotPose();
            } else if(!OriginalMotion.IsRootActive) {
                CancelForwardMelee();
                ActionUntil=Time.time;
            }
        }
        /// <summary>
        /// Sweeps a capsule from the previous to the current foot point, using the body's radius
        /// with a floor of 0.01, over entityPrecise colliders including triggers. Results are
        /// limited to the heelColliders buffer length. Missing hurtboxes, self, dead victims,
        /// blocked friendly fire and victims already hit this kick are all skipped.
        /// </summary>
        void StrikeHeel(Vector3 from,Vector3 to) { Vector3 a=from,b=to;
            float radius=Mathf.Max(0.01f,Body.bestFitActualRadius);
            int n=Physics.OverlapCapsuleNonAlloc(a,b,radius,heelColliders,
                LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
            for(int i=0;i<n;i++) {
                HurtBox hurt=heelColliders[i].GetComponent<HurtBox>();
                HealthComponent victim=hurt==null?null:hurt.healthComponent;
                if(victim==null || victim==Body.healthComponent || !victim.alive
                    || !FriendlyFireManager.ShouldDirectHitProceed(victim,Body.teamComponent.teamIndex)
                    || !heelVictims.Add(victim)) continue;
                // Each hit deals 6.6666665 times the body's damage with a proc coefficient of 1,
                // positioned at the current foot point.
                DamageInfo damage=new DamageInfo{attacker=gameObject,
                    damage=Body.damage*6.6666665f,
                    crit=Body.RollCrit(),position=to,procCoefficient=1f,
                    damageType=DamageType.Generic};
                // Counts hits on the designated QA target while QA is in control.
                if(QAControlling && victim==qaHeelTarget) qaHeelTargetHits++;
                victim.TakeDamage(damage);
                // The global hit events are raised after TakeDamage with the same DamageInfo.
                GlobalEventManager.instance.OnHitEnemy(damage,victim.gameObject);
                GlobalEventManager.instance.OnHitAll(damage,victim.gameObject);
                HeelHits++;
            }
        }
    }
}
