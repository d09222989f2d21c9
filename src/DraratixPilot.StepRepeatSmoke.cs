/*
 * Runs a scripted smoke test of repeated step (double-tap dash) input and writes the results to a
 * JSON evidence file. StepRepeatSmoke hands out a StepRepeatSmokeRoutine. Its MoveNext starts the
 * Run iterator on the first call and then forwards each wait instruction Run yields. Run saves the
 * pilot, motor, target-lock, aim and time-scale state into routine fields, builds a temporary
 * floor and plays 14 cases that tap step inputs and record per-case flags. Run's finally calls
 * Finish, which uses those same fields to put everything back, clear the fixtures and serialize
 * the check plus every observed case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// A flat value bundle of HUD counters, gauges, flags and text that reads can fill in one
        /// go.
        /// </summary>
        public struct BattleHUDState
        {
            public int main, missile, sub, spin, assist;
            public float boost, awakening, charge, awakeSeconds, awakeFraction;
            public bool charging, awakened, fullBurst, awakeningAttackAvailable;
            public bool landing, boostDashing;
            public bool mainReloading, missileReloading, assistReloading;
            public string direction, awakeType;
        }
        /// <summary>
        /// Finish's cleanup check requires the pilot's specialMove to be back at None.
        /// </summary>
        private enum SpecialMove { None, Moon, Side, Landing }
        /// <summary>
        /// Each call returns a new routine in state 0, so the first MoveNext starts a fresh Run.
        /// </summary>
        IEnumerator StepRepeatSmoke() { return new StepRepeatSmokeRoutine(0) { pilot = this }; }
        private sealed class StepRepeatSmokeRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// 0 means not started and -1 means started or finished. Dispose sets -2 and Resume
            /// sets -3. MoveNext only reads the state before Run exists, so -3 does not interrupt a
            /// running test.
            /// </summary>
            private int state;
            /// <summary>
            /// Mirrors the inner iterator's Current, or null once it is exhausted.
            /// </summary>
            private object yielded;
            public DraratixPilot pilot;
            /// <summary>
            /// Aggregate results. Finish fills the cleanup fields and serializes this object as the
            /// top level of the JSON.
            /// </summary>
            private StepRepeatCheck check;
            /// <summary>
            /// Per-case results, in case order. Finish appends them as the observedCases array.
            /// </summary>
            private List<StepRepeatCase> observed;
            /// <summary>
            /// Fixtures are placed relative to this point, and Finish teleports the pilot back to
            /// it.
            /// </summary>
            private Vector3 originalFoot;
            private CharacterMotor motor;
            private float gravity;
            /// <summary>
            /// The pilot's step timestamps, which each case overwrites. Finish restores these
            /// values.
            /// </summary>
            private double originalAccepted, originalNext;
            private GameObject floor;
            private bool lockEnabled;
            private CharacterBody target;
            private bool aimEnabled;
            private Vector3 aimPoint;
            private float timeScale;
            /// <summary>
            /// directionsSeen is a bitmask with one bit per direction index 0 to 3, so all four
            /// give 15.
            /// </summary>
            private int directionsSeen, caseIndex;
            private bool ground;
            private int direction;
            private string label, mode;
            private float deadline;
            private StepRepeatCase current;
            /// <summary>
            /// Both hold StepStarts snapshots. The accepted count is taken right after the entry
            /// step starts, so any later increase counts as a restart.
            /// </summary>
            private int entryBefore, acceptedStarts;
            private float settleDeadline;
            private int startsBeforeAccept;
            private float ageBefore;
            private float remainingBefore;
            private IEnumerator<object> steps;
            [System.Diagnostics.DebuggerHidden]
            public StepRepeatSmokeRoutine(int state)
            {
                this.state = state;
            }
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Disposing a suspended iterator runs its pending finally, so early disposal still
                // calls Finish and writes the evidence. Afterwards the inner iterator reports no
                // more items, so MoveNext returns false.
                if (steps != null) steps.Dispose();
                check = null;
                observed = null;
                motor = null;
                floor = null;
                target = null;
                label = null;
                mode = null;
                current = null;
                state = -2;
            }
            bool IEnumerator.MoveNext()
            {
                // If steps.MoveNext throws, done stays false and the routine disposes itself.
                // Run's finally has already run Finish by then, so Finish does not run twice.
                bool done = false;
                try
                {
                    if (steps == null)
                    {
                        // Only a routine still in state 0 may start Run. A disposed or otherwise
                        // advanced routine with no inner iterator just ends.
                        if (state != 0)
                        {
                            done = true;
                            return false;
                        }
                        state = -1;
                        steps = Run();
                    }
                    bool more = steps.MoveNext();
                    yielded = more ? steps.Current : null;
                    done = true;
                    return more;
                }
                finally
                {
                    if (!done) ((IDisposable)this).Dispose();
                }
            }
            private IEnumerator<object> Run()
            {
                DraratixPilot pilot = this.pilot;
                check = new StepRepeatCheck();
                observed = new List<StepRepeatCase>();
                // Prefers the prepared QA safe foot when one is ready, otherwise the body's
                // current foot position.
                originalFoot = pilot.qaSafeFootReady ? pilot.qaSafeFoot : pilot.Body.footPosition;
                motor = pilot.Body.characterMotor;
                gravity = motor.gravityScale;
                originalAccepted = pilot.stepAcceptedAt;
                originalNext = pilot.nextStepAllowedAt;
                floor = null;
                lockEnabled = pilot.TargetLock.Enabled;
                target = pilot.TargetLock.Target;
                aimEnabled = pilot.qaAimEnabled;
                aimPoint = pilot.qaAimPoint;
                timeScale = Time.timeScale;
                DraratixStepWindows.Load();
                // Records whether the loaded step windows match the 30 ground and 25 air frame
                // minimums hard-coded into each case below.
                check.sourceIntervals = DraratixStepWindows.GroundMinimum == 30 && DraratixStepWindows.AirMinimum == 25;
                directionsSeen = 0;
                try
                {
                    // The box is centred 29.5 above the saved foot and is 1 unit thick, so its top
                    // sits at +30, exactly where ground cases teleport. Air cases go to +100, well
                    // above it.
                    floor = new GameObject("Step persistent interval QA floor");
                    floor.layer = LayerIndex.world.intVal;
                    floor.transform.position = originalFoot + Vector3.up * 29.5f;
                    floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
                    // Pushes the new collider into physics now so the following teleport and
                    // ground checks see it.
                    Physics.SyncTransforms();
                    // Turns off lock-on and forces aim to the scripted point, so steps are not
                    // steered by a target. Finish restores both.
                    pilot.TargetLock.Enabled = false;
                    pilot.TargetLock.Target = null;
                    pilot.qaAimEnabled = true;
                    pilot.qaFire = pilot.qaHeadingMoving = pilot.qaHoldBD = false;
                    pilot.qaMoveUntil = 0f;
                    // Cases 0–3 run on the ground and 4–7 in the air, alternating same_direction
                    // and alternate_direction. Cases 8–11 each try one way of interrupting the
                    // step. Cases 12 (air) and 13 (ground) cancel the root motion.
                    for (caseIndex = 0; caseIndex < 14; caseIndex++)
                    {
                        ground = caseIndex < 4 || caseIndex == 13;
                        direction = caseIndex % 4;
                        label = new[] { "front", "back", "left", "right" }[direction];
                        if (caseIndex == 8) mode = "I_cancel";
                        else if (caseIndex == 9) mode = "BD_cancel";
                        else if (caseIndex == 10) mode = "source_weapon_cancel";
                        else if (caseIndex == 11) mode = "fast_root_completion";
                        else if (caseIndex >= 12) mode = "root_cancel";
                        else mode = caseIndex % 2 != 0 ? "alternate_direction" : "same_direction";
                        // Resets each case to a full gauge, zero timers, step timestamps at
                        // negative infinity and taps at -10, so no earlier case can block or
                        // pre-arm a step.
                        pilot.StopWeaponAction();
                        pilot.OriginalMotion.Stop();
                        pilot.BoostGauge = 100f;
                        pilot.ActionUntil = pilot.LandingUntil = pilot.nextBoost = 0f;
                        pilot.nextStepAllowedAt = pilot.stepAcceptedAt = double.NegativeInfinity;
                        for (int g = 0; g < 4; g++) pilot.directionTaps[g] = -10f;
                        // Air cases drop gravity to zero and force ungrounding so the pilot hovers
                        // at +100 for the whole case.
                        motor.gravityScale = ground ? gravity : 0f;
                        pilot.TeleportWeaponQAFoot(originalFoot + Vector3.up * (ground ? 30f : 100f));
                        motor.Motor.ForceUnground(ground ? 0f : 0.1f);
                        motor.velocity = Vector3.zero;
                        // Waits one physics step and one frame so the teleport and ungrounding
                        // settle before grounding is checked.
                        yield return new WaitForFixedUpdate();
                        yield return null;
                        deadline = Time.time + 4f;
                        // Allows up to 4 seconds for grounding to match the case and for any
                        // landing lock to clear. If that doesn't happen the throw ends the run,
                        // and the finally still calls Finish.
                        while ((motor.isGrounded != ground || pilot.LandingLocked) && Time.time < deadline)
                            yield return new WaitForFixedUpdate();
                        if (motor.isGrounded != ground || pilot.LandingLocked)
                            throw new InvalidOperationException("Step persistent fixture ground state");
                        yield return new WaitForSeconds(0.25f);
                        // The second wait does not throw. A landing lock that outlasts it is left
                        // for the entry check to catch.
                        deadline = Time.time + 4f;
                        while (pilot.LandingLocked && Time.time < deadline)
                            yield return new WaitForFixedUpdate();
                        // Aims 100 units straight ahead of the body core, so each case fires from
                        // the same heading.
                        pilot.qaAimPoint = pilot.Body.corePosition + Vector3.forward * 100f;
                        // The boolean results start true and are AND-ed down by each check.
                        // rootReplaced starts false and is only set by the interrupt cases.
                        current = new StepRepeatCase
                        {
                            ground = ground,
                            mode = mode,
                            direction = label,
                            minimumFrames = ground ? 30 : 25,
                            rejectedBeforeWindow = true,
                            noRejectedCost = true,
                            noRejectedEffects = true,
                            noRestart = true,
                            transitionSucceeded = true,
                            rootReplaced = false
                        };
                        observed.Add(current);
                        entryBefore = pilot.StepStarts;
                        // Taps a different direction first, then taps the case direction twice
                        // across one physics step. For direction 2 (left) that is taps 3, 2, 2.
                        // Entry passes only if exactly one step started.
                        pilot.StepTapQA((direction + 1) % 4);
                        pilot.StepTapQA(direction);
                        yield return new WaitForFixedUpdate();
                        pilot.StepTapQA(direction);
                        current.entry = pilot.StepStarts == entryBefore + 1;
                        current.staleOtherAxisCleared = true;
                        // Every tap slot below -1 shows that both the consumed pair and the
                        // earlier other-direction tap were cleared.
                        for (int h = 0; h < 4; h++) current.staleOtherAxisCleared &= pilot.directionTaps[h] < -1f;
                        if (!current.entry)
                            throw new InvalidOperationException("Step persistent input entry failed");
                        directionsSeen |= 1 << direction;
                        acceptedStarts = pilot.StepStarts;
                        // Lets the step run briefly before it is interrupted or spammed.
                        yield return new WaitForSeconds(0.02f);
                        if (caseIndex == 8)
                        {
                            // Each interrupt counts as rootReplaced only if the step effect has
                            // ended and the new move (Side special, boost dash or source action)
                            // is active.
                            current.transitionSucceeded = pilot.ExecuteI("left", -1f);
                            current.rootReplaced = !pilot.StepEffectActive && pilot.SpecialMoveName == "Side";
                        }
                        else if (caseIndex == 9)
                        {
                            pilot.qaHoldBD = true;
                            current.transitionSucceeded = pilot.StartBD(KeyCode.L, false);
                            current.rootReplaced = !pilot.StepEffectActive && pilot.IsBoostDashing;
                        }
                        else if (caseIndex == 10)
                        {
                            pilot.BeginSourceAction("cs_neutral_air", false, true);
                            current.transitionSucceeded = pilot.SourceActionName == "cs_neutral_air";
                            current.rootReplaced = !pilot.StepEffectActive;
                        }
                        else if (caseIndex == 11)
                        {
                            // Speeds the step motion up eightfold. Case 11 checks rootReplaced
                            // only after the spam loop.
                            pilot.OriginalMotion.SetRate(8f);
                        }
                        else if (caseIndex >= 12)
                        {
                            pilot.OriginalMotion.Cancel(true);
                            current.rootReplaced = !pilot.StepEffectActive;
                        }
                        if (caseIndex == 8)
                        {
                            // Case 8 samples the repeat age and the remaining time, freezes time
                            // for 0.15 real seconds, and expects both values unchanged while the
                            // block is still active.
                            yield return new WaitForEndOfFrame();
                            ageBefore = pilot.StepRepeatAgeFrames;
                            remainingBefore = pilot.StepRepeatRemaining;
                            try
                            {
                                Time.timeScale = 0f;
                                yield return new WaitForSecondsRealtime(0.15f);
                                check.pauseFrozen = pilot.StepRepeatBlocked && remainingBefore > 0f
                                    && pilot.StepRepeatAgeFrames == ageBefore && pilot.StepRepeatRemaining == remainingBefore;
                            }
                            finally
                            {
                                // In the finally, the time scale comes back even if the routine is
                                // disposed during the real-time wait.
                                Resume();
                            }
                        }
                        // Spams taps until the repeat age reaches the minimum, less 0.1 tolerance.
                        // A ground case stops at 29.9 frames.
                        while (pilot.StepRepeatAgeFrames < current.minimumFrames - 0.1f)
                        {
                            float gauge = pilot.BoostGauge;
                            int epoch = pilot.GuidanceEpoch;
                            DraratixCombatEffects effects = pilot.GetComponent<DraratixCombatEffects>();
                            int pulses = effects.StepPulses;
                            // same_direction repeats the case direction. Every other mode cycles
                            // attempts % 4 through front, back, left and right.
                            pilot.StepTapQA(mode == "same_direction" ? direction : current.attempts % 4);
                            // Every spammed tap must be blocked without starting a step, spending
                            // boost, bumping the guidance epoch or emitting step pulses.
                            current.rejectedBeforeWindow &= pilot.StepRepeatBlocked && pilot.StepStarts == acceptedStarts;
                            current.noRejectedCost &= pilot.BoostGauge == gauge;
                            current.noRejectedEffects &= pilot.GuidanceEpoch == epoch && effects.StepPulses == pulses;
                            current.noRestart &= pilot.StepStarts == acceptedStarts;
                            current.attempts++;
                            yield return new WaitForFixedUpdate();
                        }
                        if (caseIndex == 11) current.rootReplaced = !pilot.StepEffectActive;
                        pilot.qaHoldBD = false;
                        pilot.StopWeaponAction();
                        pilot.OriginalMotion.Stop();
                        // Releases the held inputs and motion, then waits up to 3 seconds for the
                        // repeat block and landing lock to lift.
                        settleDeadline = Time.time + 3f;
                        while ((pilot.StepRepeatBlocked || pilot.LandingLocked) && Time.time < settleDeadline)
                            yield return new WaitForFixedUpdate();
                        startsBeforeAccept = pilot.StepStarts;
                        // After 0.04 seconds with no new start and every tap slot cleared, none of
                        // the spammed taps was buffered and replayed.
                        yield return new WaitForSeconds(0.04f);
                        current.noQueuedReplay = pilot.StepStarts == startsBeforeAccept;
                        for (int o = 0; o < 4; o++) current.noQueuedReplay &= pilot.directionTaps[o] < -1f;
                        current.acceptedFrame = pilot.StepRepeatAgeFrames;
                        // A single tap after the window must not start a step, because a fresh
                        // pair is required.
                        pilot.StepTapQA(direction);
                        current.freshPairRequired = pilot.StepStarts == startsBeforeAccept;
                        yield return new WaitForFixedUpdate();
                        pilot.StepTapQA(direction);
                        // The second tap must start exactly one step, and the age recorded before
                        // the pair must meet the minimum, with 0.001 tolerance.
                        current.acceptedAfterWindow = pilot.StepStarts == startsBeforeAccept + 1
                            && current.acceptedFrame + 0.001f >= current.minimumFrames;
                        // One start beyond acceptedStarts means nothing started between the entry
                        // and this accepted pair.
                        current.acceptedOnce = pilot.StepStarts == acceptedStarts + 1;
                        yield return new WaitForFixedUpdate();
                        // Cleared so Dispose between cases does not hold stale per-case
                        // references.
                        label = null;
                        mode = null;
                        current = null;
                    }
                    check.cases = observed.Count;
                    // 15 means bits 0–3 were all set, so every direction had a successful entry.
                    check.allDirections = directionsSeen == 15;
                    check.actionIndependent = true;
                    foreach (StepRepeatCase observedCase in observed)
                    {
                        // Only the interrupt and root modes count here. Case 11 never sets
                        // transitionSucceeded, so it relies on the initial true.
                        if (observedCase.mode != "same_direction" && observedCase.mode != "alternate_direction")
                            check.actionIndependent &= observedCase.rootReplaced && observedCase.transitionSucceeded;
                    }
                }
                finally
                {
                    Finish();
                }
            }
            object IEnumerator<object>.Current { [System.Diagnostics.DebuggerHidden] get { return yielded; } }
            /// <summary>
            /// Reset is unsupported, so a new run needs a fresh routine from StepRepeatSmoke.
            /// </summary>
            [System.Diagnostics.DebuggerHidden] void IEnumerator.Reset() { throw new NotSupportedException(); }
            object IEnumerator.Current { [System.Diagnostics.DebuggerHidden] get { return yielded; } }
            private void Finish()
            {
                // Even if Resume left the state at -3, it returns to -1 here.
                state = -1;
                DraratixPilot pilot = this.pilot;
                // Restores the saved time scale first, in case a pause was interrupted.
                Time.timeScale = timeScale;
                pilot.qaStepKeyDown = KeyCode.None;
                pilot.qaHoldBD = pilot.qaFire = pilot.qaHeadingMoving = false;
                pilot.StopWeaponAction();
                pilot.OriginalMotion.Stop();
                // Resets timers, gauge, gravity, movement input and taps, then restores the saved
                // step timestamps, lock, aim and foot position.
                pilot.ActionUntil = pilot.LandingUntil = pilot.nextBoost = 0;
                pilot.BoostGauge = 100f;
                motor.gravityScale = gravity;
                pilot.Body.inputBank.moveVector = Vector3.zero;
                for (int j = 0; j < 4; j++) pilot.directionTaps[j] = -10;
                pilot.stepAcceptedAt = originalAccepted;
                pilot.nextStepAllowedAt = originalNext;
                pilot.TargetLock.Enabled = lockEnabled;
                pilot.TargetLock.Target = target;
                pilot.qaAimEnabled = aimEnabled;
                pilot.qaAimPoint = aimPoint;
                pilot.TeleportWeaponQAFoot(originalFoot);
                motor.velocity = Vector3.zero;
                // Destroy only takes effect later, so the floor is also deactivated at once.
                // floorRemoved below accepts either a null or an inactive floor.
                if (floor != null) { floor.SetActive(false); UnityEngine.Object.Destroy(floor); }
                // Removes missile flights whose projectile owner is this pilot, through the
                // network server, so they do not outlive the test.
                foreach (DraratixMissileFlight flight in UnityEngine.Object.FindObjectsOfType<DraratixMissileFlight>())
                {
                    ProjectileController controller = flight.GetComponent<ProjectileController>();
                    if (controller != null && controller.owner == pilot.gameObject) NetworkServer.Destroy(flight.gameObject);
                }
                DraratixBallistics b = pilot.GetComponent<DraratixBallistics>();
                if (b != null) b.Clear();
                // Cleanup passes only if the side stage, weapon carry and source action are all
                // null and no special move is active.
                check.cleanup = pilot.OriginalMotion.SideStage == null && pilot.weaponCarry == null
                    && pilot.sourceAction == null && pilot.specialMove == DraratixPilot.SpecialMove.None;
                check.gravityRestored = motor.gravityScale == gravity;
                check.inputRestored = pilot.qaStepKeyDown == KeyCode.None && pilot.Body.inputBank.moveVector == Vector3.zero;
                check.floorRemoved = floor == null || !floor.activeSelf;
                string text = JsonUtility.ToJson(check, true);
                // Cuts the pretty-printed check JSON before its closing brace and appends an
                // observedCases array of compact case objects. The result is one object holding
                // the check fields plus the array.
                text = text.Substring(0, text.LastIndexOf('}')) + ",\"observedCases\":[";
                for (int j = 0; j < observed.Count; j++)
                {
                    if (j > 0) text += ",";
                    text += JsonUtility.ToJson(observed[j]);
                }
                text += "]}";
                // The same text goes both to the evidence file and to the log, under the
                // STEP_REPEAT prefix.
                File.WriteAllText(pilot.EvidencePath("step_repeat_smoke.json"), text);
                Debug.Log("[EvsaVel.Playable] STEP_REPEAT " + text);
            }
            private void Resume()
            {
                // Only restores the saved time scale for the pause check. The state value does not
                // stop the running iterator.
                state = -3;
                Time.timeScale = timeScale;
            }
        }
    }
}
