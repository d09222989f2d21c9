/*
 * Holds the pilot's charge-shot input, heel-approach velocity and death-playback hand-off, plus
 * two QA coroutines that test them in place. UpdateChargeInput turns a held U key, or the QA flag
 * qaHeldU, into a DraratixChargeState; it queues a charged shot on a Ready release and fires it
 * once landing lock clears. SuspendChargeInput marks a pause that UpdateChargeInput resolves on
 * its next call. Each smoke test saves body state, builds a temporary floor, drives simulated
 * inputs, and restores everything in its finally block before writing a JSON report.
 * RunOwnedQATree runs such coroutines with nested child enumerators and records any exception to a
 * failure file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Runs in three phases: it replays recorded reference samples through a fresh
        /// DraratixChargeState, advances two seconds of ticks at several frame rates, then drives
        /// live input on a QA floor and reads the results back from UpdateChargeInput.
        /// </summary>
        private IEnumerator SourceChargeSmoke()
        {
            // Position, gravity and target lock are captured here so the finally block can put the
            // body back as it was.
            var report = new ChargeCheck();
            Vector3 foot = Body.footPosition;
            float gravity = Body.characterMotor.gravityScale;
            bool locked = TargetLock.Enabled;
            CharacterBody target = TargetLock.Target;
            GameObject floor = null;

            try
            {
                DraratixChargeRules.Load();
                bool native = true;
                foreach (var reference in DraratixChargeRules.References)
                {
                    var state = new DraratixChargeState();
                    int frame = 0;
                    foreach (var sample in reference.samples)
                    {
                        frame++;
                        if (sample.reset) state.Reset();
                        state.Tick(sample.held, sample.enabled);
                        float error = Mathf.Abs(state.Fraction - sample.fraction);
                        report.maximumError = Mathf.Max(report.maximumError, error);
                        // A sample passes only if the fraction is within 1e-6, the level matches
                        // exactly and Ready, written as 0 or 1, equals the recorded value; one
                        // miss clears native for the whole run.
                        native &= error < 0.000001f && state.Level == sample.level && (state.Ready ? 1 : 0) == sample.ready;
                        report.samples++;
                        // Keeps the 1-based frame of the first Ready sample in the "held65"
                        // reference; the firstReady == 0 test stops later Ready frames from
                        // overwriting it.
                        if (reference.name == "held65" && state.Ready && report.firstReady == 0) report.firstReady = frame;
                    }
                    if (reference.name == "decay_empty") report.nativeReleaseDecay = state.Value == 0f;
                    if (reference.name == "disabled_freeze") report.nativeDisabledFreeze = state.Ready;
                }
                // Passes only when every sample matched and exactly 430 samples were read across
                // all references, so a reference list with more or fewer samples fails.
                report.native430States = native && report.samples == 430;
                report.nativeReady61 = report.firstReady == 61;

                report.mixedHostFrames = true;
                foreach (float fps in new[] { 30f, 50f, 60f, 144f })
                {
                    var state = new DraratixChargeState();
                    // Each rate gets about two seconds of ticks, e.g. 30 fps gives 60 ticks of
                    // 1/30 s and 144 fps gives 288 ticks of 1/144 s; Ready must hold at every
                    // rate.
                    int ticks = Mathf.RoundToInt(fps * 2f);
                    for (int i = 0; i < ticks; i++) state.Advance(1f / fps, true);
                    report.mixedHostFrames &= state.Ready;
                }

                floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
                floor.name = "Draratix charge QA floor";
                floor.layer = LayerIndex.world.intVal;
                // The floor is placed 30 units above the saved foot (or qaSafeFoot when ready),
                // and SyncTransforms makes physics see it before the teleport onto it.
                floor.transform.position = (qaSafeFootReady ? qaSafeFoot : foot) + Vector3.up * 30f;
                floor.transform.localScale = new Vector3(180f, 1f, 180f);
                Physics.SyncTransforms();
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                Body.characterMotor.gravityScale = 1f;
                StopWeaponAction();
                OriginalMotion.Stop();
                TeleportWeaponQAFoot(floor.transform.position + Vector3.up * 0.55f);
                Body.characterMotor.velocity = Vector3.zero;
                // Gives the body time to settle on the floor before input starts.
                yield return new WaitForSeconds(0.8f);
                LandingUntil = ActionUntil = 0f;
                missileAmmo = 0;
                // A fresh press calls MicroMissiles in UpdateChargeInput; ammo is zeroed and
                // reload pushed 100 s ahead for this test, and finally restores 40 and 0.
                missileReload = Time.time + 100f;
                ClearChargeInput();
                qaChargeInput = qaHeldU = true;
                int releases = ChargedInputReleases;
                yield return new WaitForSeconds(0.4f);
                // After 0.4 s of holding, the charge is sampled, then the key is released for 0.05
                // s; passing needs the value to drop but stay above zero, and no release to be
                // counted, because an unready release queues no shot.
                report.retained = ChargeValue;
                qaHeldU = false;
                yield return new WaitForSeconds(0.05f);
                report.afterGap = ChargeValue;
                report.actualShortReleaseRetains = report.afterGap > 0f && report.afterGap < report.retained;
                report.actualEarlyReleaseSilent = ChargedInputReleases == releases;

                qaHeldU = true;
                float deadline = Time.time + 2f;
                while (!SourceChargeReady && Time.time < deadline) yield return null;
                BattleHUDState hud = ReadBattleHUD();
                report.hudReadsSourceCounter = SourceChargeReady && hud.charging && hud.charge == 1f;
                qaHeldU = false;
                // Two frames let UpdateChargeInput see the release, queue pendingCS and fire it in
                // the same or the next call.
                yield return null;
                yield return null;
                report.actualChargedReleaseFires = ChargedInputReleases == releases + 1 && SourceActionName != null && SourceActionName.StartsWith("cs_");
            }
            finally
            {
                // This block also runs when RunOwnedQATree disposes the enumerator after a
                // failure, so it resets input, ammo, lock and position whether or not the checks
                // finished.
                qaChargeInput = qaHeldU = false;
                ClearChargeInput();
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;
                missileAmmo = 40;
                missileReload = 0f;
                Body.characterMotor.gravityScale = gravity;
                TargetLock.Enabled = locked;
                TargetLock.Target = target;
                TeleportWeaponQAFoot(foot);
                Body.characterMotor.velocity = Vector3.zero;
                if (floor != null)
                {
                    floor.SetActive(false);
                    UnityEngine.Object.Destroy(floor);
                }
                // Confirms the reset left no held or pending charge and a zero charge value; the
                // floor is already inactive here because Destroy is deferred.
                report.cleanup = !chargeHeld && !pendingCS && chargeState.Value == 0f && (floor == null || !floor.activeSelf);
                File.WriteAllText(EvidencePath("source_charge_smoke.json"), JsonUtility.ToJson(report, true));
                Debug.Log("[EvsaVel.Playable] SOURCE_CHARGE " + JsonUtility.ToJson(report));
            }
        }
        /// <summary>
        /// Returns null when there is no ready Visual; otherwise it reads the awakened flag before
        /// teardown, stops all weapon actions, queued inputs and melees, and starts playback.
        /// Visual is then set to null, so a second call returns null.
        /// </summary>
        public DraratixDeathRecord BeginDeathPlayback()
        {
            if (Visual == null || !Visual.PilotReady) return null;
            Preview visual = Visual;
            bool awakened = Awakened || SourceMaskVisible;
            StopWeaponAction();
            StopAllWeaponRoutines();
            ClearChargeInput();
            ClearQueuedInputs();
            CancelNeutralICost(false);
            CancelBackMelee();
            CancelForwardMelee();
            CancelSpecialMelee();
            if (OriginalMotion != null) OriginalMotion.Stop();
            Firing = qaFire = mainBurst = bd = false;
            dashUntil = ActionUntil = 0f;
            DraratixDeathRecord record = visual.StartDeathPlayback(Body, awakened);
            Visual = null;
            return record;
        }
        /// <summary>
        /// Drives a tree of coroutines with an explicit stack: a yielded IEnumerator is pushed and
        /// run in the same frame, and any other yield value goes up to Unity. The finally block
        /// disposes every enumerator still on the stack, which runs their own finally blocks.
        /// </summary>
        private IEnumerator RunOwnedQATree(IEnumerator root)
        {
            var pending = new Stack<IEnumerator>();
            pending.Push(root);
            try
            {
                while (pending.Count > 0)
                {
                    object current = null;
                    bool moved = false;
                    Exception failure = null;
                    // C# does not allow yield inside a try that has a catch, so the exception is
                    // stored and handled after the try.
                    try
                    {
                        moved = pending.Peek().MoveNext();
                        if (moved) current = pending.Peek().Current;
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                    if (failure != null)
                    {
                        File.WriteAllText(EvidencePath("qa_failure.json"), JsonUtility.ToJson(new QAError
                        {
                            error = failure.ToString(),
                            lastCheckpoint = qaDiagnosticStage
                        }, true));
                        Debug.LogException(failure);
                        // Stopping here runs the outer finally, which disposes the failed
                        // enumerator and every parent, so each smoke test's cleanup still runs.
                        yield break;
                    }
                    if (!moved)
                    {
                        // A finished child is disposed and popped; the next loop resumes its
                        // parent right after the child's yield.
                        if (pending.Pop() is IDisposable disposable) disposable.Dispose();
                        continue;
                    }
                    // CustomYieldInstruction is itself an IEnumerator, so it is excluded here to
                    // let Unity poll it rather than step it as a child.
                    if (current is IEnumerator child && !(current is CustomYieldInstruction))
                        pending.Push(child);
                    else
                        yield return current;
                }
            }
            finally
            {
                while (pending.Count > 0)
                    if (pending.Pop() is IDisposable disposable) disposable.Dispose();
            }
        }
        /// <summary>
        /// Writes a heartbeat at most once per real-time second; it uses realtimeSinceStartup so it
        /// keeps writing while timeScale is zero.
        /// </summary>
        private void TraceHandlingQA()
        {
            if (!QAControlling || Time.realtimeSinceStartup < qaTraceAt) return;
            qaTraceAt = Time.realtimeSinceStartup + 1f;
            LocalUser local = LocalUserManager.GetFirstLocalUser();
            File.WriteAllText(EvidencePath("handling_qa_heartbeat.json"), JsonUtility.ToJson(new HandlingHeartbeat
            {
                gameTime = Time.time,
                realTime = Time.realtimeSinceStartup,
                timeScale = Time.timeScale,
                uiFocused = local != null && local.isUIFocused,
                pauseScreen = PauseManager.PauseScreenIsOpen(),
                localInput = LocalInput(),
                stage = qaDiagnosticStage,
                action = SourceActionName,
                clip = ActionClip,
                landingRemaining = LandingUntil - Time.time,
                rootTime = OriginalMotion == null ? 0f : OriginalMotion.Elapsed,
                mainBurst = mainBurst,
                pendingI = pendingI
            }, true));
        }
        private void ClearChargeInput()
        {
            // A chargeStart of -1 marks "not held"; UpdateChargeInput treats any negative start as
            // a fresh press.
            chargeStart = -1f;
            chargeHeld = chargeSuspended = pendingCS = false;
            chargeState.Reset();
        }
        /// <summary>
        /// When the body is dead or is not the first local user's body, the charge is dropped
        /// outright. Otherwise only the first call records the time, so repeated calls keep the
        /// earliest suspend time.
        /// </summary>
        private void SuspendChargeInput()
        {
            LocalUser local = LocalUserManager.GetFirstLocalUser();
            if (Body == null || Body.healthComponent == null || !Body.healthComponent.alive ||
                local == null || local.cachedBody != Body)
            {
                ClearChargeInput();
                return;
            }
            if (!chargeSuspended)
            {
                chargeSuspended = true;
                chargeSuspendedAt = Time.time;
            }
        }
        private void UpdateChargeInput()
        {
            // Under QA control the method does nothing unless qaChargeInput is set, and the key
            // state comes from qaHeldU instead of the U key.
            if (QAControlling && !qaChargeInput) return;
            bool raw = QAControlling ? qaHeldU : ReadKey(KeyCode.U);
            if (chargeSuspended)
            {
                // Still held after a suspension: the start moves forward by the suspended time,
                // e.g. start 10, suspended at 11, resumed at 14 gives start 13, so paused time
                // does not count. Released during the suspension: the charge is dropped and no
                // shot fires.
                if (raw && chargeStart >= 0f) chargeStart += Time.time - chargeSuspendedAt;
                else
                {
                    chargeStart = -1f;
                    chargeHeld = false;
                    chargeState.Reset();
                }
                pendingCS = false;
                chargeSuspended = false;
            }
            if (raw)
            {
                // A negative start also counts as a fresh press, so a held key re-arms after
                // ClearChargeInput.
                if (!chargeHeld || chargeStart < 0f)
                {
                    chargeStart = Time.time;
                    chargeHeld = true;
                    if (!LandingLocked) MicroMissiles(false);
                }
            }
            else if (chargeHeld)
            {
                // Ready is read before any reset. An unready release leaves chargeState alone, so
                // the Advance call below runs with raw false, and the smoke test expects the value
                // to fall but stay above zero.
                bool charged = chargeState.Ready;
                chargeHeld = false;
                chargeStart = -1f;
                if (charged)
                {
                    pendingCS = true;
                    // The shot waits up to 0.25 s for landing lock to clear, and it uses the
                    // direction taken at release, not at firing.
                    pendingCSUntil = Time.time + 0.25f;
                    pendingCSDirection = Direction();
                    chargeState.Reset();
                }
            }
            // Runs after release handling, so a state reset by a charged release advances this
            // frame with raw false.
            chargeState.Advance(Time.deltaTime, raw);
            if (pendingCS)
            {
                if (Time.time > pendingCSUntil)
                {
                    pendingCS = false;
                    return;
                }
                // Under landing lock pendingCS stays set and is retried on later calls until the
                // 0.25 s window runs out.
                if (LandingLocked) return;
                pendingCS = false;
                // The counter goes up once per shot fired; the smoke tests check it to tell a
                // charged release from a silent one.
                ChargedInputReleases++;
                FireSourceCS(pendingCSDirection);
            }
        }
        /// <summary>
        /// Chooses branch 1 when a locked target's horizontal distance, divided by WorldScale and
        /// multiplied by 100, is at or under NearDistance; with no lock, or lock disabled, branch 0
        /// is kept.
        /// </summary>
        private void BeginHeelApproach()
        {
            DraratixHeelApproach.Load();
            heelApproach = true;
            heelApproachBranch = 0;
            LastHeelApproachVelocity = Vector3.zero;
            CharacterBody target = TargetLock != null && TargetLock.Enabled ? TargetLock.Target : null;
            if (target != null)
            {
                Vector3 dash = target.corePosition - Body.corePosition;
                dash.y = 0f;
                if (dash.magnitude / DraratixProjectileRules.WorldScale * 100f <= DraratixHeelApproach.NearDistance)
                    heelApproachBranch = 1;
            }
        }
        private void ClearHeelApproach()
        {
            heelApproach = false;
            LastHeelApproachVelocity = Vector3.zero;
        }
        /// <summary>
        /// Leaves velocity unchanged unless a heel is active, not recovering and approaching.
        /// Otherwise the distance from Integrate, times scale and divided by dt, becomes a forward
        /// speed, e.g. 0.1 × 2 / 0.02 = 10. The 0.0001 floor avoids dividing by zero, and
        /// LastHeelApproachVelocity is zeroed first so it reads zero when inactive.
        /// </summary>
        public Vector3 AddHeelApproach(Vector3 velocity, Vector3 forward, float scale, float before, float elapsed, float dt)
        {
            LastHeelApproachVelocity = Vector3.zero;
            if (!heelActive || heelRecovery || !heelApproach) return velocity;
            float distance = DraratixHeelApproach.Integrate(heelApproachBranch, before, elapsed);
            LastHeelApproachVelocity = forward * (distance * scale / Mathf.Max(0.0001f, dt));
            return velocity + LastHeelApproachVelocity;
        }
        private IEnumerator HandlingSmoke()
        {
            var report = new HandlingCheck();
            Vector3 foot = Body.footPosition;
            float gravity = Body.characterMotor.gravityScale;
            bool locked = TargetLock.Enabled;
            CharacterBody target = TargetLock.Target;
            GameObject floor = null;
            try
            {
                floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
                floor.name = "Draratix handling QA floor";
                floor.layer = LayerIndex.world.intVal;
                floor.transform.position = (qaSafeFootReady ? qaSafeFoot : foot) + Vector3.up * 30f;
                floor.transform.localScale = new Vector3(180f, 1f, 180f);
                Physics.SyncTransforms();
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                qaAimEnabled = true;
                qaAimPoint = floor.transform.position + Vector3.forward * 100f;
                qaFire = false;
                qaMoveUntil = 0f;
                Body.characterMotor.gravityScale = 1f;
                StopWeaponAction();
                OriginalMotion.Stop();
                TeleportWeaponQAFoot(floor.transform.position + Vector3.up * 0.55f);
                Body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(0.8f);
                // A 0.4 s landing lock overlaps the press; after 0.5 s chargeStart must be more
                // than 0.4 s old, so the lock neither blocked nor restarted the hold.
                LandingUntil = Time.time + 0.4f;
                qaChargeInput = qaHeldU = true;
                yield return new WaitForSeconds(0.5f);
                report.heldThroughLanding = chargeHeld && chargeStart >= 0f && Time.time - chargeStart > 0.4f;
                float saved = chargeStart;
                BoostGauge = 100f;
                StartStep("left");
                yield return new WaitForSeconds(0.12f);
                report.stepPreservesCharge = chargeStart == saved;
                StopWeaponAction();
                OriginalMotion.Stop();
                LandingUntil = ActionUntil = 0f;
                mainAmmo = 150;
                mainReload = 0f;
                mainWasHeld = false;
                qaFire = true;
                yield return new WaitForSeconds(0.15f);
                report.mainPreservesCharge = chargeStart == saved;
                qaFire = false;
                while (Time.time - chargeStart < 1.05f) yield return null;
                int releases = ChargedInputReleases;
                qaHeldU = false;
                yield return null;
                yield return null;
                report.releaseStartsCS = ChargedInputReleases == releases + 1 && SourceActionName != null && SourceActionName.StartsWith("cs_");
                // A further 0.1 s wait checks that pendingCS fired once and did not repeat.
                yield return new WaitForSeconds(0.1f);
                report.oneReleaseOnly = ChargedInputReleases == releases + 1;

                StopWeaponAction();
                OriginalMotion.Stop();
                LandingUntil = ActionUntil = 0f;
                qaHeldU = true;
                // A 0.1 s hold is well short of Ready, so releasing must not change the release
                // count.
                yield return new WaitForSeconds(0.1f);
                releases = ChargedInputReleases;
                qaHeldU = false;
                yield return null;
                yield return null;
                report.earlyReleaseSilent = ChargedInputReleases == releases;

                qaHeldU = true;
                yield return new WaitForSeconds(0.1f);
                saved = chargeStart;
                float elapsed = Time.time - chargeStart;
                // At timeScale 0, Time.time stops, so chargeStart must stay the same; after
                // resuming, the held time must match the time before the freeze within 0.08 s.
                Time.timeScale = 0f;
                yield return null;
                yield return null;
                bool frozen = chargeStart == saved;
                Time.timeScale = 1f;
                yield return null;
                report.pausePreservesAndFreezes = frozen && chargeHeld && Mathf.Abs(Time.time - chargeStart - elapsed) < 0.08f;
                // Releasing after a suspension goes through the suspension branch in
                // UpdateChargeInput, which clears the charge and fires nothing.
                SuspendChargeInput();
                qaHeldU = false;
                releases = ChargedInputReleases;
                yield return null;
                yield return null;
                report.releaseInMenuSilent = ChargedInputReleases == releases && !chargeHeld && chargeStart < 0f;
                qaChargeInput = false;
                ClearChargeInput();
                StopWeaponAction();
                OriginalMotion.Stop();
                LandingUntil = ActionUntil = nextBoost = 0f;
                BoostGauge = 100f;

                qaHeadingMoving = true;
                qaHeadingVector = Vector3.left;
                Body.inputBank.moveVector = Vector3.left;
                BeginSourceAction("spin_left", true, false);
                int count = SourceICancels;
                QueueI();
                qaHeldI = true;
                float end = Time.time + 1.2f;
                while (SourceICancels == count && Time.time < end) yield return null;
                report.heldIWaitsForSourceWindow = SourceICancels == count + 1 && specialMove == SpecialMove.Side;
                qaHeldI = false;

                StopWeaponAction();
                OriginalMotion.Stop();
                LandingUntil = ActionUntil = nextBoost = 0f;
                BoostGauge = 100f;
                // During spin_back the same input must cause no cancel in 0.65 s, and the action
                // must still be spin_back.
                BeginSourceAction("spin_back", false, false);
                QueueI();
                qaHeldI = true;
                count = SourceICancels;
                yield return new WaitForSeconds(0.65f);
                report.closedRoutePreserved = SourceICancels == count && SourceActionName == "spin_back";
                qaHeldI = false;
                qaHeadingMoving = false;
                StopWeaponAction();
                OriginalMotion.Stop();
                LandingUntil = ActionUntil = 0f;

                TeleportWeaponQAFoot(floor.transform.position + Vector3.up * 0.55f);
                Body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(0.4f);
                LandingUntil = 0f;
                qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                BeginForwardMelee();
                Vector3 origin = Body.footPosition;
                Vector3 forward = OriginalMotion.ActionForward;
                // Each fixed step, root motion written in x and z must stay near zero, so the
                // forward movement comes from the heel approach velocity and not from root motion.
                report.heelSlotSeparateFromRoot = true;
                float clock = 0f;
                end = Time.time + 0.48f;
                while (heelActive && Time.time < end)
                {
                    clock = OriginalMotion.Elapsed;
                    report.heelSlotSeparateFromRoot &= Mathf.Abs(OriginalMotion.LastRootWritten.x) < 0.001f &&
                        Mathf.Abs(OriginalMotion.LastRootWritten.z) < 0.001f;
                    yield return new WaitForFixedUpdate();
                }
                Vector3 heel = Body.footPosition - origin;
                report.heelDistance = Vector3.Dot(heel, forward);
                // The expected distance integrates branch 0 from 0 to the last root clock, scaled
                // to world units; passing needs over 5 units of travel along the action's forward
                // and under 0.1 units of error.
                report.heelExpected = DraratixHeelApproach.Integrate(0, 0f, clock) *
                    DraratixProjectileRules.WorldScale;
                report.heelError = Mathf.Abs(report.heelDistance - report.heelExpected);
                report.heelActualDisplacement = report.heelDistance > 5f && report.heelError < 0.1f;

                StopWeaponAction();
                OriginalMotion.Stop();
                LandingUntil = ActionUntil = 0f;
                BeginForwardMelee();
                yield return new WaitForSeconds(0.1f);
                // A step 0.1 s into a new forward melee must end the heel and its approach, and
                // leave the added velocity at zero within two fixed steps.
                BoostGauge = 100f;
                StartStep("left");
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
                report.heelCancelStops = !heelActive && !heelApproach &&
                    LastHeelApproachVelocity.sqrMagnitude < 0.0001f;
            }
            finally
            {
                // Time scale is restored first, so a failure during the freeze check cannot leave
                // the game paused.
                Time.timeScale = 1f;
                qaChargeInput = qaHeldU = qaHeldI = qaHeadingMoving = qaFire = qaAimEnabled = false;
                ClearChargeInput();
                StopWeaponAction();
                OriginalMotion.Stop();
                LandingUntil = ActionUntil = nextBoost = 0f;
                mainWasHeld = false;
                mainAmmo = 150;
                missileAmmo = 40;
                mainReload = missileReload = 0f;
                Body.characterMotor.gravityScale = gravity;
                TargetLock.Enabled = locked;
                TargetLock.Target = target;
                TeleportWeaponQAFoot(foot);
                Body.characterMotor.velocity = Vector3.zero;
                BoostGauge = 100f;
                boostSpent = false;
                if (floor != null)
                {
                    floor.SetActive(false);
                    UnityEngine.Object.Destroy(floor);
                }
                // Checks that the reset left no held charge, pending shot, heel approach or queued
                // I, and that the floor is inactive.
                report.cleanup = !chargeHeld && !pendingCS && !heelApproach && !pendingI &&
                    (floor == null || !floor.activeSelf);
                File.WriteAllText(EvidencePath("handling_smoke.json"), JsonUtility.ToJson(report, true));
                Debug.Log("[EvsaVel.Playable] HANDLING " + JsonUtility.ToJson(report));
            }
        }
    }
}
