/*
 * Drives the pilot's boost gauge, landing lock and main-weapon heading, and runs three coroutine
 * checks that exercise them and write JSON evidence. UpdateSourceBoost picks one boost mode per
 * call. On a mode change it charges a begin cost through BeginSourceBoost, and it charges
 * per-frame costs through DeductSourceBoost, which keeps the gauge as a percentage rounded to
 * whole resource units. BeginMainHeading, CheckMainArc and UpdateMainHeading share mainHeading,
 * mainTurnShot and MainTurnRemaining: a shot aimed beyond the horizontal arc starts a turn that
 * later calls spread over several frames. ApplyBodyHeading decides which of these paths writes the
 * body direction. The smoke coroutines stop actions, teleport the body and reset timers between
 * stages so each measurement starts from a known state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Fires the forward melee from a forward move input, moves the target onto the kicking
        /// foot once the motion passes frame 27, and records hit frame, hit count and damage. Later
        /// stages check that a left step cancels the move without new hits and that a front source
        /// action can follow it. A null target skips placement and yields zero damage.
        /// </summary>
        private IEnumerator ForwardMeleeSmoke(CharacterBody target)
        {
            var check = new ForwardMeleeCheck();
            var origin = Body.footPosition;
            var forward = Facing();
            // Clears any running action and both timers so the heel start measured below comes
            // only from this call.
            StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = 0f; ActionUntil = 0f;
            // Starting a main burst first lets the check confirm that the forward input then turns
            // it into the heel move: the burst must be gone and the heel active afterwards.
            mainWasHeld = false; UpdateMainBurst(true);
            check.mainToFrontU = mainBurst;
            // Ammo and the heel start count are sampled so the checks can require exactly one new
            // heel start and no missile ammo spent.
            var startAmmo = missileAmmo; var starts = HeelStarts;
            Body.inputBank.moveVector = forward;
            MicroMissiles(false);
            check.frontUStartsHeel = heelActive && HeelStarts == starts + 1;
            check.mainToFrontU &= !mainBurst && heelActive;
            check.ordinaryAmmoUnaffected = missileAmmo == startAmmo;
            check.originalAirPose = ActionClip == "heelkick11a_sht_air_fr";
            // The forward input is cleared right away, so it only affects the single MicroMissiles
            // call.
            Body.inputBank.moveVector = Vector3.zero;

            var windows = HeelHitWindows; var hits = HeelHits;
            var before = target == null ? 0f : target.healthComponent.health;
            check.targetAliveBefore = target != null && target.healthComponent.alive;
            qaHeelTarget = target == null ? null : target.healthComponent; qaHeelTargetHits = 0;
            // Waits at most one second, one physics step per pass, and leaves early once the heel
            // ends.
            var end = Time.time + 1f;
            var positioned = false;
            while (heelActive && Time.time < end)
            {
                // Motion time is converted to 60 Hz frames, so frame 27 is 0.45 s. Placement
                // happens once, and only if the foot muzzle resolves.
                if (!positioned && OriginalMotion.Elapsed * 60f >= 27f)
                {
                    Visual.RefreshPilotPose(true);
                    if (target != null && Visual.OriginalMuzzle("ASHI_R", Vector3.zero, out var furthestFoot, out _))
                    {
                        var hurtbox = target.mainHurtBox;
                        // Shifts the whole target by the offset from its main hurtbox to the foot,
                        // so the hurtbox ends up exactly at the foot position.
                        target.transform.position += furthestFoot - hurtbox.transform.position;
                        // Without syncing, physics queries before the next simulation step would
                        // still see the target at its old position.
                        Physics.SyncTransforms();
                        check.targetPlacementFrame = OriginalMotion.Elapsed * 60f;
                        check.physicsTargetSynchronized = true;
                        positioned = true;
                    }
                }
                // Only the first hit frame is kept; 0 means none has been recorded yet.
                if (HeelHitWindows > windows && check.firstHitFrame == 0f)
                {
                    check.firstHitFrame = HeelLastHitFrame;
                }
                yield return new WaitForFixedUpdate();
            }
            // A first hit counts as on time when it falls between frame 27 and frame 31, with 31
            // excluded.
            check.frame27HitWindow = check.firstHitFrame >= 27f && check.firstHitFrame < 31f;
            check.hits = HeelHits - hits;
            check.damage = target == null ? 0f : before - target.healthComponent.health;
            check.damagesNativeEnemy = check.hits > 0 && check.damage > 0f;
            check.targetHits = qaHeelTargetHits;
            // The hit count on qaHeelTarget must be exactly one for noRepeatedHit to pass.
            check.noRepeatedHit = check.targetHits == 1;
            qaHeelTarget = null;
            // Lifts the body 4 units above the start and forces it off the ground for 0.1 s before
            // the following melee and step stages.
            StopWeaponAction(); OriginalMotion.Stop(); TeleportHelper.TeleportBody(Body, origin + Vector3.up * 4f);
            Body.characterMotor.velocity = Vector3.zero;
            Body.characterMotor.Motor.ForceUnground(0.1f);
            yield return new WaitForFixedUpdate(); LandingUntil = 0f;

            BeginForwardMelee(); yield return new WaitForSeconds(0.1f);
            // Refills the gauge and clears the landing timer before the step, so the step result
            // reflects only the running melee.
            BoostGauge = 100f; LandingUntil = 0f;
            var stepped = StartStep("left");
            hits = HeelHits;
            yield return new WaitForSeconds(0.5f);
            // The step must start, end the heel and add no heel hits within the next half second.
            check.stepCancels = stepped && !heelActive && HeelHits == hits;

            StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = 0f; BeginForwardMelee();
            FireSourceCS("front");
            // A source action whose name starts with cs_front_ must have replaced the heel.
            check.csCanFollow = !heelActive && SourceActionName != null && SourceActionName.StartsWith("cs_front_");
            StopWeaponAction(); OriginalMotion.Stop(); TeleportHelper.TeleportBody(Body, origin);
            Body.characterMotor.velocity = Vector3.zero; ActionUntil = 0f;
            // Evidence is written both as an indented JSON file and as a single-line log entry.
            File.WriteAllText(EvidencePath("forward_melee_smoke.json"), JsonUtility.ToJson(check, true));
            UnityEngine.Debug.Log("[EvsaVel.Playable] FORWARD_MELEE " + JsonUtility.ToJson(check));
        }

        /// <summary>
        /// Compares twelve launches with pose caching and fast skinning off against twelve with
        /// both on. Before that, it checks that fast skinning matches the reference mesh within
        /// 0.0001 on every channel. The original settings are restored at the end.
        /// </summary>
        private IEnumerator MissilePerformanceSmoke()
        {
            var check = new MissilePerformanceCheck();
            StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = 0f;
            var foot = Body.footPosition;
            var oldCache = Visual.CachePilotPose; var oldFast = Visual.FastPilotSkinning;
            // parity holds the maximum vertex, normal, tangent and extra-direction errors, in that
            // order.
            var parity = Visual.CheckFastSkinning();
            check.maxVertexError = parity[0]; check.maxNormalError = parity[1];
            check.maxTangentError = parity[2]; check.maxExtraDirectionError = parity[3];
            check.meshEquivalent = parity[0] < 0.0001f && parity[1] < 0.0001f &&
                parity[2] < 0.0001f && parity[3] < 0.0001f;
            // One warm-up shot outside the timed loops keeps first-use costs out of both
            // measurements.
            FireSourceShot(unchecked((uint)1470642578), "performance_warm", 0f, 0f, false);
            yield return null;

            // Pass 0 is the baseline with both features off; pass 1 enables both.
            for (var mode = 0; mode < 2; ++mode)
            {
                Visual.CachePilotPose = mode != 0; Visual.FastPilotSkinning = mode != 0;
                // Invalidation makes each pass start with no cached pose, so the first shot of
                // pass 1 must evaluate one.
                Visual.InvalidatePilotPose();
                // Counters are snapshotted so each pass reports only its own deltas.
                int pose0 = Visual.PoseEvaluations, hit0 = Visual.PoseCacheHits;
                int shots0 = SourceShotsFired, missing0 = MissingSourceMuzzles;
                double pose0Ms = Visual.PoseMilliseconds;
                var started = Stopwatch.GetTimestamp();
                // Alternates two shot identifiers across the twelve shots.
                for (int shot = 0; shot < 12; ++shot)
                    FireSourceShot(unchecked((uint)(shot % 2 == 0 ? 1470642578 : -2081880499)),
                        "performance_salvo", 0f, 0f, false);
                // Stopwatch ticks become milliseconds by scaling with 1000 / Frequency.
                double elapsedMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                if (mode == 0)
                {
                    check.baselinePoses = Visual.PoseEvaluations - pose0;
                    check.baselineShots = SourceShotsFired - shots0;
                    check.baselinePoseMs = Visual.PoseMilliseconds - pose0Ms;
                    check.baselineLaunchMs = elapsedMs;
                }
                else
                {
                    check.optimizedPoses = Visual.PoseEvaluations - pose0;
                    check.optimizedShots = SourceShotsFired - shots0;
                    check.optimizedPoseMs = Visual.PoseMilliseconds - pose0Ms;
                    check.optimizedLaunchMs = elapsedMs;
                    check.cacheHits = Visual.PoseCacheHits - hit0;
                }
                // Muzzle preservation must hold in both passes; the second pass can only clear the
                // flag, never set it.
                if (mode == 0) check.preservesMuzzles = MissingSourceMuzzles == missing0;
                else check.preservesMuzzles = check.preservesMuzzles && MissingSourceMuzzles == missing0;
                yield return null;
            }
            check.preservesShotCounts = check.baselineShots == 12 && check.optimizedShots == 12;
            // With caching, one evaluation plus eleven cache hits must cover all twelve shots.
            // Without caching, each shot evaluates its own pose.
            check.cacheReducesPoseWork = check.baselinePoses == 12 && check.optimizedPoses == 1 && check.cacheHits == 11;
            Visual.CachePilotPose = oldCache; Visual.FastPilotSkinning = oldFast;
            TeleportHelper.TeleportBody(Body, foot);
            File.WriteAllText(EvidencePath("missile_performance_smoke.json"), JsonUtility.ToJson(check, true));
            UnityEngine.Debug.Log("[EvsaVel.Playable] MISSILE_PERFORMANCE " + JsonUtility.ToJson(check));
        }

        /// <summary>
        /// True only while airborne and holding L or the QA thrust flag, with gauge left and no
        /// root-motion action running, while `bd` is clear and thrust is not suppressed.
        /// </summary>
        public bool BoostThrusting => !bd && !SpecialSuppressesThrust && Body != null && Body.characterMotor != null && !Body.characterMotor.isGrounded &&
            (ReadKey(KeyCode.L) || (QAControlling && qaHoldThrust)) && BoostGauge > 0f &&
            (OriginalMotion == null || !OriginalMotion.IsRootActive);
        /// <summary>
        /// The landing lock lasts until LandingUntil, but lifts early whenever SpecialGroundContact
        /// is set.
        /// </summary>
        public bool LandingLocked => Time.time < LandingUntil && !SpecialGroundContact;
        /// <summary>
        /// Active only while a root-motion profile whose name starts with stepbgn_ is playing.
        /// </summary>
        public bool StepEffectActive => OriginalMotion != null && OriginalMotion.IsRootActive &&
            OriginalMotion.CurrentProfile != null && OriginalMotion.CurrentProfile.StartsWith("stepbgn_");
        /// <summary>
        /// Charges the begin cost for a mode and resets its frame accumulator. LastSourceBeginCost
        /// stores that cost as a gauge percentage; for example, 500 units of a 10000 capacity is 5.
        /// </summary>
        public void BeginSourceBoost(int mode)
        {
            boostMode = mode; boostFrames = 0f;
            var resources = DraratixBoostResources.Get();
            LastSourceBeginCost = resources.BeginCost[mode] * 100f / resources.Capacity;
            DeductSourceBoost(resources.BeginCost[mode]);
        }
        /// <summary>
        /// Works in whole resource units: the percentage gauge is rounded to units, reduced,
        /// clamped to 0..Capacity and converted back. With Capacity 10000 and a gauge of 50,
        /// charging 120 units leaves 4880 units, a gauge of 48.8. Each call also marks the boost as
        /// spent and pushes recovery 0.3 s out.
        /// </summary>
        private void DeductSourceBoost(int units)
        {
            var resources = DraratixBoostResources.Get();
            var previous = BoostGauge;
            var integer = Mathf.RoundToInt(BoostGauge * resources.Capacity / 100f);
            BoostGauge = Mathf.Clamp(integer - units, 0, resources.Capacity) * 100f / resources.Capacity;
            // Counts an exhaustion only on the transition from positive to empty, not on repeated
            // charges while already empty.
            if (previous > 0f && BoostGauge <= 0f) BoostExhaustions++;
            boostSpent = true;
            recoveryAt = Time.time + 0.3f;
        }
        private void UpdateSourceBoost()
        {
            if (!LocalInput()) return;
            var resources = DraratixBoostResources.Get();
            // Priority order: `bd` gives mode 4, then a step profile gives 2 when its name
            // contains _gnd_ and 3 otherwise, then thrusting gives 0. Anything else stops
            // charging.
            var mode = bd ? 4 :
                StepEffectActive ? (OriginalMotion.CurrentProfile.Contains("_gnd_") ? 2 : 3) :
                BoostThrusting ? 0 : -1;
            if (mode < 0) { boostMode = -1; boostFrames = 0f; return; }
            // A mode change pays the begin cost once; staying in the same mode does not repeat it.
            if (boostMode != mode) BeginSourceBoost(mode);
            // Time is counted in 60 Hz frames and only whole frames are charged, with the fraction
            // carried over. A 0.025 s frame adds 1.5, charges one tick and keeps 0.5.
            boostFrames += Time.deltaTime * 60f;
            int ticks = (int)boostFrames; boostFrames -= ticks;
            for (int i = 0; i < ticks; ++i)
            {
                DeductSourceBoost(resources.FrameCost[mode]);
                BoostSourceTicks++;
            }
            // Running out of gauge ends `bd` here, after the charges are applied.
            if (BoostGauge <= 0f && bd) EndBD();
        }

        /// <summary>
        /// Walks through dash, step and thrust costs and effects, air refill, exhaustion, the
        /// landing lock, HUD boost states, lock toggling and back-turn shots on the ground and in
        /// the air. Expected values, such as 93.2 after the dash start, 11 for a ground step and
        /// 4.5 for an air step, are compared within small tolerances.
        /// </summary>
        private IEnumerator BoostPresentationSmoke()
        {
            var check = new BoostPresentationCheck();
            var resources = DraratixBoostResources.Get();
            var fx = GetComponent<DraratixTraversalEffects>();
            var panel = GetComponent<DraratixBattleHUD>();
            var foot = Body.footPosition; var heading = BodyHeading;
            var oldLock = TargetLock.Enabled; var oldTarget = TargetLock.Target;
            try
            {
                qaFire = false; qaMoveUntil = 0f; qaHeadingMoving = false; qaHoldBD = false; qaHoldThrust = false;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                TeleportHelper.TeleportBody(Body, foot); Body.characterMotor.velocity = Vector3.zero;
                // A 0.6 s wait lets the body settle before the landing timer and gauge are reset.
                yield return new WaitForSeconds(0.6f);
                LandingUntil = 0f; BoostGauge = 100f; boostSpent = false;
                // Records whether the loaded resources have a 10000 capacity, full ground recovery
                // and no air recovery.
                check.localCapacity = resources.Capacity == 10000 &&
                    resources.GroundRecovery == 10000 && resources.AirRecovery == 0;

                qaHoldBD = true; StartBD(KeyCode.L, false); check.bdBegin = BoostGauge;
                // bdBegin is the gauge right after StartBD, so it includes only the begin cost.
                check.bdStartCost = Mathf.Abs(check.bdBegin - 93.2f) < 0.001f;
                int firstTicks = BoostSourceTicks; yield return new WaitForSeconds(0.22f);
                check.bdTicks = BoostSourceTicks - firstTicks; check.bdAfter = BoostGauge;
                // The expected value subtracts each counted tick's mode-4 frame cost, converted to
                // percent, so the check holds whatever frame rate produced the ticks.
                check.expectedBdAfter = check.bdBegin -
                    check.bdTicks * resources.FrameCost[4] * 100f / resources.Capacity;
                check.bdFrameCost = Mathf.Abs(check.bdAfter - check.expectedBdAfter) < 0.002f;
                yield return new WaitForEndOfFrame();
                // Effects are read after the end of the frame, so the camera-visibility count and
                // the screenshot see the same emitters.
                check.dashEffects = fx != null && fx.Mode == "BD" && fx.VisibleEmitters == 4 && fx.CameraVisibleEmitters == 4;
                check.emitters = fx == null ? 0 : fx.VisibleEmitters;
                ScreenCapture.CaptureScreenshot(EvidencePath("boost_dash_effect_actual.png"));
                qaHoldBD = false; EndBD(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                TeleportHelper.TeleportBody(Body, foot); Body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(0.4f); LandingUntil = 0f; BoostGauge = 100f;

                // With the gauge at 100, the drop equals the step's total cost so far.
                StartStep("left"); check.groundStep = 100f - BoostGauge;
                check.stepGroundCost = Mathf.Abs(check.groundStep - 11f) < 0.001f;
                yield return new WaitForSeconds(0.06f);
                yield return new WaitForEndOfFrame();
                check.stepEffects = fx != null && fx.Mode == "STEP" && fx.VisibleEmitters == 4 && fx.CameraVisibleEmitters == 4;
                ScreenCapture.CaptureScreenshot(EvidencePath("boost_step_effect_actual.png"));
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                TeleportHelper.TeleportBody(Body, foot + Vector3.up * 7f);
                // The body is placed 7 units up and forced off the ground so the right step is
                // charged as an air step.
                Body.characterMotor.Motor.ForceUnground(0.15f); Body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
                BoostGauge = 100f; StartStep("right"); check.airStep = 100f - BoostGauge;
                check.stepAirCost = Mathf.Abs(check.airStep - 4.5f) < 0.001f;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                // Setting the gauge to 60 with boostSpent true tests that 0.15 s in the air adds
                // nothing back.
                BoostGauge = 60f; boostSpent = true;
                yield return new WaitForSeconds(0.15f);
                check.airDoesNotRefill = !Body.characterMotor.isGrounded && Mathf.Abs(BoostGauge - 60f) < 0.001f;
                qaHoldThrust = true; yield return new WaitForSeconds(0.08f);
                yield return new WaitForEndOfFrame();
                check.thrustEffects = fx != null && fx.Mode == "THRUST" && fx.VisibleEmitters == 4 && fx.CameraVisibleEmitters == 4;
                ScreenCapture.CaptureScreenshot(EvidencePath("boost_thrust_effect_actual.png"));
                qaHoldThrust = false;

                // 0.25 percent is 25 units at capacity 10000; two frames of dash charging must
                // bring it to exactly 0 and leave `bd` cleared.
                BoostGauge = 0.25f; LandingUntil = 0f; qaHoldBD = true;
                StartBD(KeyCode.L, false); yield return null; yield return null;
                check.exhaustionEndsBD = !bd && BoostGauge == 0f; qaHoldBD = false;
                OriginalMotion.Stop(); ActionUntil = 0f; qaHoldThrust = true;
                yield return new WaitForFixedUpdate();
                // With the gauge empty, holding thrust must not count as thrusting.
                check.exhaustionStopsThrust = !BoostThrusting; qaHoldThrust = false;

                // Drops the body from 1 unit up at 4 units per second with LandingRecoveryPending
                // set. It then waits up to 3 s for ground contact plus one more frame; the next
                // checks expect LandingLocked to be true.
                TeleportHelper.TeleportBody(Body, foot + Vector3.up);
                Body.characterMotor.velocity = Vector3.down * 4f;
                Body.characterMotor.Motor.ForceUnground(0.1f); wasGrounded = false;
                LandingRecoveryPending = true;
                var end = Time.time + 3f;
                while (!Body.characterMotor.isGrounded && Time.time < end) yield return null;
                yield return null;
                check.landingBlocksBD = LandingLocked && !StartBD(KeyCode.L, false);
                var boostBefore = BoostGauge; BoostGauge = 100f;
                var missiles = MissilesFired; var subA = subAmmo; var spinA = spinAmmo;
                // Cooldown timers are zeroed and the gauge refilled so that only the landing lock
                // can stop these skills.
                nextBoost = nextMissile = 0f;
                MicroMissiles(false); Barrage(false); Spin(); Boost();
                check.landingBlocksPublicSkills = MissilesFired == missiles && subA == subAmmo &&
                    spinA == spinAmmo && Time.time >= dashUntil && specialMove == SpecialMove.None;
                // The gauge is put back to its pre-check value so the recovery check below
                // measures the landing refill.
                BoostGauge = boostBefore; qaHeadingMoving = true; qaHeadingVector = heading;
                yield return new WaitForFixedUpdate();
                // Movement counts as blocked when the move direction is near zero and horizontal
                // speed stays below 0.01.
                check.landingBlocksMovement = Body.characterMotor.moveDirection.sqrMagnitude < 0.001f &&
                    new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude < 0.01f;
                qaHeadingMoving = false;
                // Waits for the long landing profile plus 0.4 s; the gauge is then expected back
                // at exactly 100.
                yield return new WaitForSeconds(OriginalMotion.ProfileDuration("landlong_sht_gnd_fr") + 0.4f);
                check.landingRecovers = BoostGauge == 100f;

                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                TeleportHelper.TeleportBody(Body, foot); Body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(0.3f);
                for (int i = 0; i < 4; ++i)
                {
                    // Gauge values 100, 20, 0 and 100 must map to HUD states 0, 1, 2 and 0, with
                    // boostSpent cleared each time.
                    BoostGauge = i == 0 || i == 3 ? 100 : i == 1 ? 20 : 0;
                    boostSpent = false;
                    yield return null; yield return new WaitForEndOfFrame();
                    var state = panel.DisplayedBoostState;
                    if (i == 0) check.normalColor = state == 0;
                    if (i == 1) check.lowColor = state == 1;
                    if (i == 2) check.emptyColor = state == 2;
                    if (i == 3) check.recoveredColor = state == 0;
                    ScreenCapture.CaptureScreenshot(EvidencePath("boost_color_" + i + "_actual.png"));
                    yield return new WaitForSeconds(0.1f);
                }
                check.whiteAlphaMask = panel.BoostMaskReady;

                // Only the Alt keys may count as unlock keys; F9 and Tab must not.
                check.altBinding = DraratixTargetLock.IsUnlockKey(KeyCode.LeftAlt) &&
                    DraratixTargetLock.IsUnlockKey(KeyCode.RightAlt) &&
                    !DraratixTargetLock.IsUnlockKey(KeyCode.F9) && !DraratixTargetLock.IsUnlockKey(KeyCode.Tab);
                TargetLock.Enabled = true;
                // Two toggles from an enabled lock must first clear the target, keep it clear for
                // 0.2 s, and then re-enable the lock.
                TargetLock.ToggleLock();
                check.altClearsTarget = !TargetLock.Enabled && TargetLock.Target == null;
                yield return new WaitForSeconds(0.2f);
                check.altStaysUnlocked = !TargetLock.Enabled && TargetLock.Target == null;
                TargetLock.ToggleLock();
                check.altRestoresLock = TargetLock.Enabled;

                // Runs the back-turn shot once on the ground and once 7 units up.
                foreach (var air in new[] { false, true })
                {
                    StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                    TeleportHelper.TeleportBody(Body, foot + Vector3.up * (air ? 7 : 0));
                    if (air) Body.characterMotor.Motor.ForceUnground(0.1f);
                    Body.characterMotor.velocity = Vector3.zero;
                    yield return new WaitForFixedUpdate(); LandingUntil = 0f;
                    Body.characterDirection.forward = heading;
                    // The aim point is 80 units straight behind the heading while the body moves
                    // forward at 12, which is the case the checks expect to become a back-turn
                    // shot.
                    qaAimEnabled = true; qaAimPoint = Body.corePosition - heading * 80f;
                    TargetLock.Enabled = true;
                    Body.characterMotor.velocity = heading * 12f;
                    mainAmmo = 150; mainReload = 0f;
                    mainWasHeld = false; UpdateMainBurst(true);
                    // Speed is read when the burst starts and again two physics steps later; the
                    // shot only counts if IsBackTurnShot holds and the speed dropped.
                    check.backShotInitialSpeed = OriginalMotion.LastStartedSpeed;
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForFixedUpdate();
                    check.backShotAfterSpeed = new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
                    var applied = IsBackTurnShot && check.backShotAfterSpeed < check.backShotInitialSpeed && check.backShotAfterSpeed >= 0f;
                    if (air)
                    {
                        check.airRetention = BackShotRetention;
                        // Expected retention values are 90 in the air and 92 on the ground.
                        check.backShotAir = applied && BackShotRetention == 90;
                    }
                    else
                    {
                        check.groundRetention = BackShotRetention;
                        check.backShotGround = applied && BackShotRetention == 92;
                    }
                    qaFire = false; StopWeaponAction(); Firing = false;
                }
                OriginalMotion.Stop(); yield return null; yield return null;
                // After the motion stops and two frames pass, no emitters may remain visible. The
                // shader name and attachment error are also recorded, with 999 used when no
                // effects component exists.
                check.effectsStop = fx != null && fx.VisibleEmitters == 0;
                check.shader = fx == null ? null : fx.ShaderName;
                check.attachmentError = fx == null ? 999f : fx.MaximumAttachmentError;
            }
            finally
            {
                // Lock state, target and heading return to the values sampled before the try,
                // whereas gauge and main ammo go to fixed full values.
                qaAimEnabled = false; qaHoldThrust = false; qaHoldBD = false;
                qaHeadingMoving = false; qaFire = false; StopWeaponAction(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;
                BoostGauge = 100f; boostSpent = false;
                TargetLock.Enabled = oldLock; TargetLock.Target = oldTarget;
                TeleportHelper.TeleportBody(Body, foot); Body.characterMotor.velocity = Vector3.zero;
                Body.characterDirection.forward = heading;
                mainAmmo = 150; mainReload = 0f; mainWasHeld = false;
            }
            File.WriteAllText(EvidencePath("boost_presentation_smoke.json"), JsonUtility.ToJson(check, true));
            UnityEngine.Debug.Log("[EvsaVel.Playable] BOOST_PRESENTATION " + JsonUtility.ToJson(check));
        }

        /// <summary>
        /// A back-turn shot exists only while the main aim is active and CheckMainArc has flagged a
        /// turn.
        /// </summary>
        public bool IsBackTurnShot => MainAimActive && mainTurnShot;
        /// <summary>
        /// Gives the flattened body forward: it uses characterDirection when present, drops the
        /// vertical part, and falls back to world forward when the result is almost zero.
        /// </summary>
        public Vector3 BodyHeading {
            get {
                var forward = Body.characterDirection != null ? Body.characterDirection.forward : Body.transform.forward;
                forward.y = 0f;
                return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            }
        }
        /// <summary>
        /// Signed horizontal angle from BodyHeading to the aim ray, negated so that aim to the left
        /// is positive and aim to the right negative; 0 when the aim is nearly vertical.
        /// </summary>
        public float RelativeAimYaw {
            get {
                var aim = OwnAimRay().direction;
                aim.y = 0f;
                return aim.sqrMagnitude > 0.001f ? -Vector3.SignedAngle(BodyHeading, aim, Vector3.up) : 0f;
            }
        }
        /// <summary>
        /// Heading and aim separate only while target lock is enabled. Main aim also needs firing
        /// and no source action, and the pose flag drops the lock requirement.
        /// </summary>
        public bool UsesSeparatedHeading => TargetLock != null && TargetLock.Enabled;
        public bool MainAimActive => Firing && sourceAction == null && UsesSeparatedHeading;
        public bool MainPoseActive => Firing && sourceAction == null;
        private void BeginMainHeading()
        {
            // A cached pose from the previous direction must not mask the new selection.
            if (Visual != null) { Visual.CancelOriginalReaction(); Visual.InvalidatePilotPose(); }
            // Yaw is stored in hundredths of a degree, truncated toward zero, so 12.345 becomes
            // 1234. A positive value, meaning aim to the left, selects the left arm.
            MainSelectionYawHundredths = (int)(RelativeAimYaw * 100f);
            MainLeftArm = MainSelectionYawHundredths > 0;
            MainAimSerial++;
            // The turn state is reset before CheckMainArc, so each new selection can start its own
            // turn.
            mainHeading = BodyHeading; mainTurnShot = false; MainTurnRemaining = 0f;
            CheckMainArc();
        }
        private void CheckMainArc()
        {
            // Starts at most one turn per selection, and only when heading is separated, no turn
            // is in progress, and the aim is beyond MainHorizontalArc on either side.
            if (!UsesSeparatedHeading || mainTurnShot || Mathf.Abs(RelativeAimYaw) <= MainHorizontalArc) return;
            mainTurnShot = true;
            MainTurnRemaining = MainTurnFrames;
            MainTurnCount++;
            MainAimSerial++;
            // Retention depends on the yaw and on whether the body is grounded, and it is handed
            // to the motion's back-shot inertia.
            BackShotRetention = DraratixBoostResources.Get().TurnRetention(RelativeAimYaw, Body.characterMotor.isGrounded);
            OriginalMotion.BeginBackShotInertia(BackShotRetention);
        }
        private void UpdateMainHeading()
        {
            if (!MainAimActive) return;
            CheckMainArc();
            // The arc check runs on every call, but the turn advances and the body direction is
            // written at most once per rendered frame, even if this method is called several times
            // in one frame.
            if (headingFrame == Time.frameCount) return;
            headingFrame = Time.frameCount;
            if (MainTurnRemaining > 0f)
            {
                float power = Mathf.Min(MainTurnRemaining, Time.deltaTime * 60f);
                var aim = OwnAimRay().direction; aim.y = 0f;
                if (aim.sqrMagnitude > 0.001f)
                {
                    float delta = Vector3.SignedAngle(mainHeading, aim, Vector3.up);
                    // Each frame rotates by power / MainTurnRemaining of the remaining angle, so
                    // the heading reaches the aim as the count runs out. With 6 frames left at 60
                    // fps, it turns a sixth, then a fifth of what remains, and so on.
                    mainHeading = Quaternion.AngleAxis(delta * power / MainTurnRemaining, Vector3.up) * mainHeading;
                }
                MainTurnRemaining = Mathf.Max(0f, MainTurnRemaining - power);
            }
            if (Body.characterDirection != null)
            {
                // While the main aim is active, both facing and move direction follow mainHeading.
                Body.characterDirection.forward = mainHeading;
                Body.characterDirection.moveVector = mainHeading;
            }
        }
        private void ApplyBodyHeading()
        {
            if (Body.characterDirection == null) return;
            // Under `bd` without a back-turn shot, steering forward overrides everything else, and
            // an active main aim is snapped to it before its own update.
            if (bd && !IsBackTurnShot)
            {
                var BD_direction = BDSteeringForward;
                Body.characterDirection.forward = Body.characterDirection.moveVector = BD_direction;
                if (MainAimActive) { mainHeading = BD_direction; UpdateMainHeading(); }
                return;
            }
            if (!UsesSeparatedHeading) return;
            // During a back-turn shot the motor's move direction is zeroed, so input does not
            // drive the body while it turns.
            if (MainAimActive) { UpdateMainHeading(); if (mainTurnShot) Body.characterMotor.moveDirection = Vector3.zero; return; }
            var direction = Vector3.zero;
            // Move direction comes from the root-motion action, otherwise from the pilot's facing
            // during a source action, otherwise from the input. A flat, near-zero result falls
            // back to BodyHeading.
            if (OriginalMotion != null && OriginalMotion.IsRootActive) direction = OriginalMotion.ActionForward;
            else if (sourceAction != null) direction = Facing();
            else direction = Body.inputBank.moveVector;
            direction.y = 0f;
            Body.characterDirection.moveVector = direction.sqrMagnitude > 0.001f ? direction.normalized : BodyHeading;
        }
        public Vector3 OwnVisualAimPoint()
        {
            // Priority: the QA aim point, then the locked target's main hurtbox or core, then a
            // point 160 units along the aim ray.
            if (QAControlling && qaAimEnabled) return qaAimPoint;
            if (TargetLock != null && TargetLock.Enabled && TargetLock.Target != null)
            {
                var target = TargetLock.Target;
                return target.mainHurtBox != null ? target.mainHurtBox.transform.position : target.corePosition;
            }
            var aim = OwnAimRay(); return aim.origin + aim.direction * 160f;
        }
    }
}
