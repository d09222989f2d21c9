/*
 * Runs a chain of in-game coroutine checks on the pilot's motion, pose and shader setup. Each
 * coroutine records boolean results in a check object and writes it as JSON evidence.
 * CommonTransitionsSmoke first runs CommonFixtureSmoke as a nested coroutine and reads back the
 * JSON that coroutine wrote in its finally block. It then adds its own checks and, once its own
 * cleanup has run, continues into NativeTransitionsSmoke. The three motion coroutines snapshot
 * gravity scale, foot position and target-lock state up front and restore them in finally, so the
 * character goes back to its start whether a step passes, fails or throws.
 */
#pragma warning disable CS0618
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using RoR2;
using UnityEngine;
using KinematicCharacterController;
namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Drops the pilot onto a temporary floor, then drives run start, run loop, jump input,
        /// presentation and an air step in order, reading the native clip name after each
        /// RefreshPilotPose. The CommonFixtureCheck is serialized in finally to
        /// common_fixture_recheck_smoke.json, and CommonTransitionsSmoke reads that file back, so
        /// the write has to happen before the caller resumes.
        /// </summary>
        private IEnumerator CommonFixtureSmoke()
        {
            var check = new CommonFixtureCheck();
            var motor = Body.characterMotor;
            Vector3 foot = Body.footPosition;
            // Gravity scale and target lock are captured here so the finally block can put them
            // back exactly as found.
            float gravity = motor.gravityScale;
            bool locked = TargetLock.Enabled; CharacterBody target = TargetLock.Target;
            // The floor goes on the world layer so the motor treats it as ground. The 1-unit box
            // is centred 29.5 above the foot, so its top face sits at foot + 30.
            GameObject floor = new GameObject("Owned common recheck flat floor");
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = foot + Vector3.up * 29.5f;
            var collider = floor.AddComponent<BoxCollider>();
            collider.size = new Vector3(200f, 1f, 200f);
            // SyncTransforms pushes the new collider into the physics scene now, so the teleport
            // and grounding checks below can hit it before the next simulation step.
            Physics.SyncTransforms();
            // The move fixture is linked to this pilot but stays unarmed until the run phase.
            DraratixPoseMoveFixture move = gameObject.AddComponent<DraratixPoseMoveFixture>();
            move.pilot = this;
            try
            {
                // Clears any running action, root motion and timers so a leftover action or
                // landing lock cannot hold the pose during the landing test.
                StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f;
                qaFire = qaHoldBD = qaHeadingMoving = false; TargetLock.Enabled = false; BoostGauge = 100f;
                // Teleports to foot + 31, one unit above the floor top. ForceUnground makes the
                // motor land fresh instead of keeping a stale grounded flag.
                TeleportWeaponQAFoot(foot + Vector3.up * 31f); motor.velocity = Vector3.zero;
                motor.Motor.ForceUnground(0.05f);
                // Counts consecutive fixed steps that are grounded and not landing-locked. Any
                // failing step resets the count to zero, so groundFixture needs ten in a row
                // within five seconds.
                float deadline = Time.time + 5f; int stable = 0;
                do
                {
                    yield return new WaitForFixedUpdate();
                    stable = motor.isGrounded && !LandingLocked ? stable + 1 : 0;
                } while (stable < 10 && Time.time < deadline);
                check.groundFixture = stable >= 10;
                // Touchdown can set landing timers, so they are cleared again before the run
                // starts.
                LandingUntil = ActionUntil = 0f;
                move.direction = Vector3.forward; move.armed = true;
                // An intent value of 1 turns the injected move intent on; it is set back to -1
                // when the run phase ends and again in finally.
                Visual.CommonMoveIntentQA = 1; check.injectedMoveIntent = true;
                qaHeadingMoving = true; qaHeadingVector = Vector3.forward;
                // Waiting for end of frame lets this frame's updates apply the injected intent
                // before the pose is sampled.
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true); check.runStartClip = Visual.NativeCommonClip;
                check.runStart = check.runStartClip != null &&
                    check.runStartClip.Contains("runbgn");
                // The 0.8 second wait gives the run-begin clip time to hand over to the loop clip
                // before the second sample.
                yield return new WaitForSeconds(.8f);
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true); check.runLoopClip = Visual.NativeCommonClip;
                check.runLoop = check.runLoopClip != null && check.runLoopClip.Contains("runloop");
                // The diagnostics string gathers grounding, input, overheat, landing and visual
                // state, so a failed run check can be read from the JSON alone.
                check.diagnostics = "ground=" + motor.isGrounded + " input=" + Body.inputBank.moveVector +
                    " overheat=" + Overheated + " landing=" + LandingLocked + " state=" + Visual.NativeCommonState +
                    " qa=" + QAControlling + " fixture=" + Visual.CommonMoveIntentQA + " " +
                    Visual.NativeCommonDebug + " history=" + Visual.NativeCommonQAHistory;
                // Movement is disarmed and the move vector is zeroed before the jump step so
                // leftover motion cannot affect the jump pose.
                move.armed = false; Visual.CommonMoveIntentQA = -1; qaHeadingMoving = false;
                Body.inputBank.moveVector = Vector3.zero;
                StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f;
                lastBoostTap = -10f; BoostGauge = 100f;
                // jumpInputPose passes only if the serial rose by exactly one and the common state
                // reads 5 right after the refresh, with no frame in between.
                int jumpSerial = NativeJumpPoseSerial;
                HandleBoostKeyDown(KeyCode.L);
                Visual.RefreshPilotPose(true);
                check.jumpInputPose = NativeJumpPoseSerial == jumpSerial + 1 &&
                    Visual.NativeCommonState == 5;
                // Clears the jump request and pushes a released jump button so the jump does not
                // carry into the later air steps.
                jumpRequested = false; Body.inputBank.jump.PushState(false);
                Animate("15winbgn02_sht_gnd_fr", .2f);
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true);
                // After one frame, the published clip must still end with the clip name passed to
                // Animate, compared ordinally.
                check.adapterPresentationPreserved = Visual.PublishedPilotClip.EndsWith(
                    "15winbgn02_sht_gnd_fr", StringComparison.Ordinal);
                // With gravity off, the body is placed at foot + 60, well above the floor top at
                // foot + 30, so it stays airborne for the step test.
                motor.gravityScale = 0f;
                TeleportWeaponQAFoot(foot + Vector3.up * 60f);
                motor.Motor.ForceUnground(2f); motor.velocity = Vector3.zero;
                // One fixed step and one frame pass so the grounded flag reflects the new position
                // before airFixture reads it.
                yield return new WaitForFixedUpdate(); yield return null;
                check.airFixture = !motor.isGrounded;
                StopWeaponAction(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
                StartStep("left"); yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true); check.stepClip = Visual.NativeCommonClip;
                check.stepDirection = check.stepClip != null &&
                    check.stepClip.EndsWith("stepbgn_sht_air_lf", StringComparison.Ordinal);
                // Waits while root motion runs or the action timer is still ahead. The two-second
                // cap lets the check finish even if the step never ends.
                deadline = Time.time + 2f;
                while ((OriginalMotion.IsRootActive || Time.time < ActionUntil) && Time.time < deadline)
                    yield return null;
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true); check.stepEndClip = Visual.NativeCommonClip;
                check.stepEnd = check.stepEndClip != null &&
                    check.stepEndClip.Contains("stepend_sht_air_lf");
                // Reloads the transition rules and compares the blend frame values to 12 and 13
                // with exact float equality.
                DraratixTransitionRules.Load();
                check.sourceRulesLoaded = DraratixTransitionRules.MainBlendFrames == 12f &&
                    DraratixTransitionRules.AimBindFrames == 13f;
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(EvidencePath("common_transitions_actual.png"));
                // A realtime wait gives the screenshot time to be written and does not depend on
                // time scale.
                yield return new WaitForSecondsRealtime(.15f);
            }
            finally
            {
                // The fixture is disarmed before it is destroyed. The floor is deactivated first
                // because Destroy only takes effect later in the frame, and deactivating removes
                // the collider at once.
                Visual.CommonMoveIntentQA = -1; move.armed = false;
                UnityEngine.Object.Destroy(move);
                floor.SetActive(false); UnityEngine.Object.Destroy(floor);
                qaFire = qaHoldBD = qaHeadingMoving = false;
                StopWeaponAction(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
                motor.gravityScale = gravity; TargetLock.Enabled = locked;
                TargetLock.Target = target; Body.inputBank.moveVector = Vector3.zero;
                TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero;
                // cleanup is set only after every restore above, just before the check is
                // serialized.
                check.cleanup = true;
                File.WriteAllText(EvidencePath("common_fixture_recheck_smoke.json"), Visual.NativeTransitionJson(check));
            }
        }
        /// <summary>
        /// Runs CommonFixtureSmoke as a nested coroutine and copies its run and step results from
        /// the JSON file it writes. It then tests boost-dash begin, loop and end states, a staged
        /// mask blend and how that blend behaves at zero time scale, and death playback on a
        /// separate Preview. After writing common_transitions_smoke.json in finally, it continues
        /// into NativeTransitionsSmoke, so the native checks run only if this coroutine reaches its
        /// end without throwing.
        /// </summary>
        private IEnumerator CommonTransitionsSmoke()
        {
            var check = new CommonTransitionCheck();
            var motor = Body.characterMotor;
            float gravity = motor.gravityScale;
            Vector3 foot = Body.footPosition;
            bool locked = TargetLock.Enabled; CharacterBody target = TargetLock.Target;
            DraratixPoseMoveFixture move = gameObject.AddComponent<DraratixPoseMoveFixture>();
            move.pilot = this;
            // corpse starts as null so finally can tell whether the death fixture was created and
            // still needs destroying.
            GameObject corpse = null;
            GameObject floor = new GameObject("Owned common transitions flat floor");
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = foot + Vector3.up * 29.5f;
            var collider = floor.AddComponent<BoxCollider>();
            collider.size = new Vector3(200f, 1f, 200f);
            Physics.SyncTransforms();
            try
            {
                // The nested coroutine builds and removes its own floor while this one stays in
                // place, and it restores the character to the same foot position before returning.
                yield return CommonFixtureSmoke();
                // If the evidence file is missing, ReadAllText throws, the remaining checks are
                // skipped, and finally still runs.
                var prior = JsonUtility.FromJson<CommonFixtureCheck>(
                    File.ReadAllText(EvidencePath("common_fixture_recheck_smoke.json")));
                check.runStart = prior.runStart; check.runLoop = prior.runLoop;
                check.stepDirection = prior.stepDirection; check.stepEnd = prior.stepEnd;
                check.runStartClip = prior.runStartClip; check.runLoopClip = prior.runLoopClip;
                check.stepClip = prior.stepClip; check.stepEndClip = prior.stepEndClip;
                check.runDiagnostics = prior.diagnostics;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                Visual.RefreshPilotPose(true);
                check.reference = Visual.ExerciseCommonReferences();
                // nativeReferences requires both the passed and finite flags from the reference
                // exercise.
                check.nativeReferences = check.reference.passed && check.reference.finite;
                TargetLock.Enabled = false; qaFire = false; qaHoldBD = false;
                qaHeadingMoving = false;
                motor.gravityScale = 0f; TeleportWeaponQAFoot(foot + Vector3.up * 60f);
                motor.Motor.ForceUnground(2f); motor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                // qaHoldBD keeps the dash held through the loop sample and is released just before
                // EndBD.
                BoostGauge = 100f; qaHoldBD = true;
                StartBD(KeyCode.L, false);
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true);
                // The begin, loop and end samples compare the common state against 29, 30 and 31
                // by exact equality.
                check.bdStart = Visual.NativeCommonState == 29;
                yield return new WaitForSeconds(.8f);
                Visual.RefreshPilotPose(true); check.bdClip = Visual.NativeCommonClip;
                check.bdLoop = IsBoostDashing && Visual.NativeCommonState == 30 &&
                    check.bdClip.Contains("boostloop");
                qaHoldBD = false; EndBD();
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true);
                check.bdEnd = Visual.NativeCommonState == 31;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                // Starts a spin, then 0.08 seconds later sends a three-value stage command. After
                // another 0.06 seconds the mask factor must lie strictly between 0 and 1.
                BeginSourceAction("spin_neutral", false, false);
                yield return new WaitForSeconds(.08f);
                Visual.NativeStageCommand(new[] { 4u, 3251580306u, 12u });
                yield return new WaitForSeconds(.06f);
                Visual.RefreshPilotPose(true);
                check.maskIntermediate = Visual.NativeMaskFactorForQA > 0f && Visual.NativeMaskFactorForQA < 1f;
                // The mask factor and source pose time are captured so the pause check can compare
                // both channels against them.
                float maskFactor = Visual.NativeMaskFactorForQA; float pose = SourcePoseTime;
                // At zero time scale, scaled waits would never finish, so the pause is measured
                // with a realtime wait. Both values must stay within 0.000001 of the snapshot.
                Time.timeScale = 0f;
                yield return new WaitForSecondsRealtime(.06f);
                Visual.RefreshPilotPose(true);
                check.pauseBothChannels = Mathf.Abs(Visual.NativeMaskFactorForQA - maskFactor) < .000001f &&
                    Mathf.Abs(SourcePoseTime - pose) < .000001f;
                // Time scale is restored before the scaled wait below; otherwise that wait would
                // not elapse.
                Time.timeScale = 1f;
                yield return new WaitForSeconds(.25f);
                Visual.RefreshPilotPose(true);
                // After 0.25 seconds the mask factor must be exactly zero.
                check.maskCompleted = Visual.NativeMaskFactorForQA == 0f;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                // The death test runs on a separate GameObject whose Preview is built against the
                // live Body.
                corpse = new GameObject("Owned native death transition fixture");
                var display = corpse.AddComponent<Preview>();
                display.InitializePilot(DraratixContent.Root, Body, null);
                // Loops until the pilot is ready, fails, or eight seconds pass. Only PilotReady is
                // accepted, so both a failure and a timeout throw, and finally runs.
                float deadline = Time.time + 8f;
                while (!display.PilotReady && !display.LoadFailed && Time.time < deadline) yield return null;
                if (!display.PilotReady) throw new InvalidOperationException("Death fixture model failed");
                display.StartDeathPlayback(Body, false);
                display.IgnoreLiveMasterForDetachedDeathQA();
                yield return new WaitForSeconds(.1f);
                // Within 0.1 seconds of starting playback, at least one reaction frame must be
                // recorded.
                check.deathEntry = display.DeathRecord.reactionFrames > 0;
                deadline = Time.time + 1.5f;
                // The null test on display matters because a destroyed Unity object compares equal
                // to null.
                while (display != null && display.DeathRecord.loopFrames == 0 && Time.time < deadline)
                    yield return null;
                check.deathLoop = display != null && display.DeathRecord.loopFrames > 0;
                check.deathClip = display == null ? null : display.DeathRecord.clip;
                // deathUsesSourceCallback requires the loop, common state -3, and a finite base
                // pose.
                check.deathUsesSourceCallback = check.deathLoop &&
                    display.NativeCommonState == -3 && display.NativeBaseFiniteForQA;
                // The corpse reference is cleared after destroying it so finally does not destroy
                // it twice.
                UnityEngine.Object.Destroy(corpse); corpse = null;
                DraratixTransitionRules.Load();
                check.sourceMotionUnchanged = DraratixTransitionRules.MainBlendFrames == 12f &&
                    DraratixTransitionRules.AimBindFrames == 13f;
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(EvidencePath("common_transitions_actual.png"));
                yield return new WaitForSecondsRealtime(.15f);
            }
            finally
            {
                // Time scale is reset first so a throw during the paused window cannot leave the
                // game frozen.
                Time.timeScale = 1f; move.armed = false; UnityEngine.Object.Destroy(move);
                floor.SetActive(false);
                UnityEngine.Object.Destroy(floor);
                if (corpse != null) UnityEngine.Object.Destroy(corpse);
                qaFire = qaHoldBD = qaHeadingMoving = qaAimEnabled = false;
                StopWeaponAction(); OriginalMotion.Stop(); CancelSpecialMelee();
                ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
                motor.gravityScale = gravity; Body.inputBank.moveVector = Vector3.zero;
                TargetLock.Enabled = locked; TargetLock.Target = target;
                TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero;
                check.cleanup = true;
                File.WriteAllText(EvidencePath("common_transitions_smoke.json"), Visual.NativeTransitionJson(check));
            }
            // Runs only after this coroutine's own finally has restored the character and written
            // its JSON.
            yield return NativeTransitionsSmoke();
        }
        /// <summary>
        /// For several moves, compares the visual's NativeSourceBinds counter before and after each
        /// move. It then checks that firing during a side special melee cancels into the main
        /// weapon with the expected blend weights and unchanged horizontal speed. Results go to
        /// native_transitions_smoke.json in finally, after the native body is cleared and the
        /// snapshot state is restored.
        /// </summary>
        private IEnumerator NativeTransitionsSmoke()
        {
            var check = new NativeTransitionCheck();
            var motor = Body.characterMotor; Vector3 foot = Body.footPosition;
            float gravity = motor.gravityScale; bool locked = TargetLock.Enabled;
            CharacterBody target = TargetLock.Target;
            try
            {
                DraratixSourceWeapons.Load();
                // Counts events of kind 2 that carry a native bind across every loaded action.
                // tableAttached needs exactly 101.
                int actionBinds = 0;
                foreach (var action in DraratixSourceWeapons.Actions.Values)
                    foreach (var e in action.events)
                        if (e.kind == 2 && e.nativeBind != null) actionBinds++;
                check.tableAttached = actionBinds == 101;
                check.native = Visual.ExerciseNativeBindings();
                motor.gravityScale = 0f; TargetLock.Enabled = false; TargetLock.Target = null;
                // The aim point is fixed 100 units forward of the core so aiming does not depend
                // on a target.
                qaAimEnabled = true; qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                StopWeaponAction(); OriginalMotion.Stop(); CancelSpecialMelee();
                ActionUntil = LandingUntil = 0f; BoostGauge = 100f;
                TeleportWeaponQAFoot(foot + Vector3.up * 60f);
                motor.Motor.ForceUnground(2f); motor.velocity = Vector3.zero;
                // Each move test records the counter before the move and stores the difference
                // afterwards.
                int start = Visual.NativeSourceBinds;
                BeginSourceAction("spin_front_air", true, false);
                yield return new WaitForSeconds(.5f);
                float partialPose = SourcePoseTime;
                Time.timeScale = 0f;
                yield return new WaitForSecondsRealtime(.05f);
                // After half a second of the action, a realtime pause at zero time scale must
                // leave the source pose time within 0.000001.
                check.pauseFreezes = Mathf.Abs(SourcePoseTime - partialPose) < .000001f;
                Time.timeScale = 1f;
                check.partsPreserved = SourceParts != null;
                // Waits out the action's full table duration. The indexer throws if the action
                // name is not in the table.
                yield return new WaitForSeconds(DraratixSourceWeapons.Actions["spin_front_air"].duration);
                check.weaponCount = Visual.NativeSourceBinds - start;
                // The spin action must add exactly eight binds.
                check.weaponBinds = check.weaponCount == 8;
                StopWeaponAction(); OriginalMotion.Stop(); CancelSpecialMelee();
                ActionUntil = LandingUntil = 0f;
                start = Visual.NativeSourceBinds;
                BeginNeutralIMotion();
                yield return new WaitForSeconds(.8f);
                check.niCount = Visual.NativeSourceBinds - start;
                check.niBinds = check.niCount > 0;
                CancelNeutralIMotion(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f; BoostGauge = 100f;
                start = Visual.NativeSourceBinds;
                BeginSpecialMelee("left", 0f);
                yield return new WaitForSeconds(.12f);
                check.sideBinds = Visual.NativeSourceBinds > start;
                CancelSpecialMelee(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
                start = Visual.NativeSourceBinds; BeginSpecialMelee("front", 0f);
                yield return new WaitForSeconds(.18f);
                check.moonBinds = Visual.NativeSourceBinds > start;
                CancelSpecialMelee(); OriginalMotion.Stop();
                // Waits up to three seconds for the assist actor. If it is not ready, the assist
                // fields keep their default values.
                float deadline = Time.time + 3f;
                while ((AssistActor == null || !AssistActor.Ready) && Time.time < deadline) yield return null;
                if (AssistActor != null && AssistActor.Ready)
                {
                    var assist = AssistActor.Visual;
                    start = assist.NativeSourceBinds;
                    AssistActor.Active = true;
                    assist.BeginNativeSource("assist");
                    // The script drives the assist visual through its stage command and advance
                    // delegates. It enters 917 for four steps and then 918 for twenty, all within
                    // this one frame.
                    var script = new DraratixAssistSource(assist.AssistClipDuration);
                    script.AnimationCommand = assist.NativeStageCommand;
                    script.AnimationAdvance = assist.AdvanceNativeStage;
                    script.Enter(917, false);
                    for (int i = 0; i < 4; i++) script.Step();
                    script.Enter(918, false);
                    for (int i = 0; i < 20; i++) script.Step();
                    AssistActor.Clip = script.Clip;
                    AssistActor.PoseTime = script.TimeSeconds;
                    check.assistCount = assist.NativeSourceBinds - start;
                    // assistBinds needs more than one bind added on the assist visual.
                    check.assistBinds = check.assistCount > 1;
                    yield return null;
                    AssistActor.Active = false;
                }
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                start = Visual.NativeSourceBinds; BeginForwardMelee();
                yield return new WaitForSeconds(.08f);
                check.frontMeleeBinds = Visual.NativeSourceBinds > start;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                start = Visual.NativeSourceBinds; BeginBackMelee();
                yield return new WaitForSeconds(.34f);
                // The back melee must add at least two binds within 0.34 seconds.
                check.backMeleeBinds = Visual.NativeSourceBinds >= start + 2;
                StopWeaponAction(); OriginalMotion.Stop();
                check.shaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
                DraratixTransitionRules.Load();
                check.legacyMainBlend = DraratixTransitionRules.MainBlendFrames == 12f &&
                    DraratixTransitionRules.AimBindFrames == 13f;
                foreach (string side in new[] { "left", "right" })
                {
                    StopWeaponAction(); OriginalMotion.Stop(); CancelSpecialMelee();
                    Firing = mainBurst = qaFire = false;
                    mainWasHeld = false;
                    // Ammo, reload and gauge are refilled for each side so the main weapon can
                    // fire the moment the cancel starts.
                    ActionUntil = LandingUntil = nextBoost = 0f; mainAmmo = 150; mainReload = 0f; BoostGauge = 100f;
                    TeleportWeaponQAFoot(foot + Vector3.up * 60f); motor.Motor.ForceUnground(2f);
                    // A sideways speed of 8 gives the cancel a horizontal velocity to preserve.
                    motor.velocity = Vector3.right * 8f;
                    BeginSpecialMelee(side, 0f);
                    float until = Time.time + 2f;
                    // Waits until the motion reaches 25 frames at 60 per second, about 0.417
                    // seconds, capped at two seconds.
                    while (OriginalMotion.Elapsed * 60f < 25f &&
                        Time.time < until) yield return null;
                    Visual.RefreshPilotPose(true);
                    int beforeCancel = SideMainCancels; int shotsBefore = Rounds;
                    // Only x and z count toward speed, so vertical drift does not affect the carry
                    // comparison.
                    float velocityBefore = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
                    UpdateMainBurst(true);
                    Visual.RefreshPilotPose(true);
                    // The &= means a failure on either side, or in the rules check above, leaves
                    // legacyMainBlend false. Right after the cancel: exactly one more cancel, the
                    // blend active at weight 0, main carry on, and speed within 0.02 of before.
                    check.legacyMainBlend &= SideMainCancels == beforeCancel + 1 &&
                        Visual.MainCancelBlendActive && Visual.MainCancelBlendWeight == 0f &&
                        OriginalMotion.MainCarryActive &&
                        Mathf.Abs(new Vector2(motor.velocity.x, motor.velocity.z).magnitude - velocityBefore) < .02f;
                    qaFire = true;
                    yield return new WaitForSeconds(.24f);
                    Visual.RefreshPilotPose(true);
                    // After 0.24 seconds of held fire, the blend must be finished at weight 1 and
                    // at least one more round fired.
                    check.legacyMainBlend &= !Visual.MainCancelBlendActive && Visual.MainCancelBlendWeight == 1f &&
                        Rounds > shotsBefore;
                    qaFire = false;
                }
                BeginSourceAction("spin_neutral", false, false);
                yield return new WaitForSeconds(.2f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(EvidencePath("native_transitions_actual.png"));
                yield return new WaitForSecondsRealtime(.15f);
            }
            finally
            {
                Time.timeScale = 1f; StopWeaponAction(); OriginalMotion.Stop(); CancelNeutralIMotion(); CancelSpecialMelee();
                // The native body is cleared here so later checks start without a bound native
                // stage.
                Visual.ClearNativeBody();
                qaFire = qaAimEnabled = Firing = mainBurst = false;
                ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
                motor.gravityScale = gravity; TargetLock.Enabled = locked;
                TargetLock.Target = target; Body.inputBank.moveVector = Vector3.zero;
                TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero;
                check.cleanup = true;
                File.WriteAllText(EvidencePath("native_transitions_smoke.json"), Visual.NativeTransitionJson(check));
            }
        }
        /// <summary>
        /// Records whether the original model, the assist model and a standalone Preview load with
        /// the expected geometry and use the loaded model shader, and whether stock renderers are
        /// hidden. It also records how Shader.Find and FindOptional handle Standard, plus the
        /// payload file's SHA-256. It does not move the character. Its finally destroys what it
        /// created, disposes the compat fixture, and writes the check with JsonUtility.
        /// </summary>
        private IEnumerator ShaderCompatSmoke()
        {
            var check = new ShaderCompatCheck();
            GameObject view = null;
            Material effectMaterial = null,
                fragmentMaterial = null;
            try
            {
                // Active is read before Dispose in finally changes it, so the two fields capture
                // the before and after states.
                check.fixtureActiveDuringLoad = DraratixShaderCompatQA.Active;
                check.modelLoaded = Visual.OriginalModelLoaded;
                check.modelVisible = Visual.OriginalModelVisible;
                check.vertices = Visual.OriginalModelVertices;
                check.meshes = Visual.OriginalModelMeshes;
                // fullGeometry needs exactly 11636 vertices across exactly 4 meshes.
                check.fullGeometry = check.vertices == 11636 && check.meshes == 4;
                check.shader = DraratixShaders.ModelShader.name;
                check.modelUsesLoadedGameShader =
                    Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
                // Starts true and is ANDed over every renderer, including inactive ones. One
                // renderer still drawing fails the check; with no renderers it stays true.
                check.stockHidden = true;
                foreach (Renderer renderer in Body.modelLocator.modelTransform
                    .GetComponentsInChildren<Renderer>(true))
                    check.stockHidden &= renderer.forceRenderingOff;
                // The returned shader is discarded and only an exception is examined. If the call
                // does not throw, both fields keep their defaults.
                try { Shader.Find("Standard"); }
                catch (Exception exception)
                {
                    check.standardThrowsAsReported =
                        exception.Message.Contains("No GUID record");
                    check.sourceError = exception.Message;
                }
                int exceptionsBefore = DraratixShaders.LookupExceptions;
                // Passes only if FindOptional returns null and its exception counter rose by
                // exactly one.
                check.optionalLookupCaught = DraratixShaders.FindOptional("Standard") == null &&
                    DraratixShaders.LookupExceptions == exceptionsBefore + 1;
                // realtimeSinceStartup keeps this 15-second limit independent of time scale.
                float until = Time.realtimeSinceStartup + 15f;
                while ((AssistActor == null || !AssistActor.Ready) &&
                    Time.realtimeSinceStartup < until) yield return null;
                check.assistLoaded = AssistActor != null && AssistActor.Ready &&
                    AssistActor.Visual.AssistVertexCount == 12853 &&
                    AssistActor.Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
                view = new GameObject("Owned selector display shader test");
                view.transform.position = Body.footPosition + Vector3.right * 4f;
                var display = view.AddComponent<Preview>();
                // The Preview is built with no body, parented under its own view transform, four
                // units to the side.
                display.InitializePilot(DraratixContent.Root, null, view.transform);
                until = Time.realtimeSinceStartup + 15f;
                while (!display.PilotReady && !display.LoadFailed &&
                    Time.realtimeSinceStartup < until) yield return null;
                check.displayModelLoaded = display.PilotReady &&
                    display.OriginalModelVisible &&
                    display.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
                // The view is hidden once checked, so it does not appear in the screenshot.
                view.SetActive(false);
                var traversal = GetComponent<DraratixTraversalEffects>();
                check.traversalShaderReady = traversal != null && !string.IsNullOrEmpty(traversal.ShaderName);
                effectMaterial = DraratixEffectMaterial.Create();
                check.effectMaterialReady = effectMaterial != null &&
                    effectMaterial.shader != null && effectMaterial.shader.isSupported;
                fragmentMaterial = DraratixShaders.ModelMaterial();
                check.fragmentMaterialReady = fragmentMaterial.shader ==
                    DraratixShaders.ModelShader;
                byte[] payload = File.ReadAllBytes(Path.Combine(DraratixContent.Root,
                    "stage3_preview.bin"));
                using (var hash = SHA256.Create())
                    check.payloadSHA = BitConverter.ToString(hash.ComputeHash(payload))
                        .Replace("-", "").ToLowerInvariant();
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(EvidencePath("shader_compat_original_model_actual.png"));
                yield return new WaitForSecondsRealtime(.2f);
                // Rejections are read last, after loading and the screenshot have had their chance
                // to add any.
                check.rejections = DraratixShaderCompatQA.Rejections;
            }
            finally
            {
                if (view != null) UnityEngine.Object.Destroy(view);
                if (effectMaterial != null) UnityEngine.Object.Destroy(effectMaterial);
                if (fragmentMaterial != null) UnityEngine.Object.Destroy(fragmentMaterial);
                DraratixShaderCompatQA.Dispose();
                check.fixtureRemoved = !DraratixShaderCompatQA.Active;
                // cleanup mirrors fixtureRemoved, so it is true only when Dispose leaves the
                // fixture inactive.
                check.cleanup = check.fixtureRemoved;
                File.WriteAllText(EvidencePath("shader_compat_smoke.json"),
                    JsonUtility.ToJson(check, true));
            }
        }
    }
}
#pragma warning restore CS0618
