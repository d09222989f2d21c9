/*
 * Drives a set of coroutine smoke checks on the pilot's reaction, traversal, weapon and run-stop
 * pose transitions, using the live body and motor. Each check follows the same pattern. It saves
 * the state it will disturb, builds a controlled scene by teleporting the body, changing gravity,
 * disabling target lock and sometimes adding a temporary floor collider, then drives inputs
 * directly through the pilot's own action methods. After each case it reads back the published
 * pose clips and counters. The aggregate flags are ANDed across cases, so one failing case keeps
 * them false. A finally block restores the saved state and writes the result object as JSON to an
 * evidence path. CompleteTransitionsSmoke can chain FullWeaponTransitionSmoke and
 * CommonTransitionsSmoke afterwards.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterSpeech;
using RoR2.HudOverlay;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Checks that weak and hard reactions yield to step, BD and jump on solid ground, and that
        /// rejected inputs leave the reaction and its counters untouched. The check has two passes.
        /// The first pass covers 2 weights × 3 actions, giving 6 accepted cases. The second pass
        /// covers 2 weights × 7 attempts, giving 14 rejected cases. Everything this coroutine
        /// disturbs is captured before the try block so the finally block can put it back.
        /// </summary>
        private IEnumerator ReactionTraversalSmoke()
        {
            ReactionTraversalCheck result = new ReactionTraversalCheck();
            CharacterMotor motor = Body.characterMotor;
            Vector3 foot = Body.footPosition;
            float gravity = motor.gravityScale;
            bool locked = TargetLock.Enabled;
            CharacterBody target = TargetLock.Target;
            double stepAt = stepAcceptedAt;
            double stepNext = nextStepAllowedAt;
            // The Immune buff is saved as a count, not a bool, so the finally block can restore
            // exactly that many stacks.
            int immune = Body.GetBuffCount(RoR2Content.Buffs.Immune);
            // Declared outside the try block so the finally block can destroy the floor even if
            // setup fails partway.
            GameObject floor = null;
            try
            {
                ResetReactionTraversalFixture();
                TargetLock.Enabled = false;
                // Added on top of the saved count, which is why cleanup removes stacks down to the
                // saved number instead of removing every stack.
                Body.AddBuff(RoR2Content.Buffs.Immune);
                floor = new GameObject("Owned reaction-to-traversal floor");
                floor.layer = LayerIndex.world.intVal;
                // The box is 1 unit high and centred 29.5 above the foot, so its top surface sits
                // at foot+30. Each case teleports to foot+31 and drops about 1 unit onto it.
                floor.transform.position = foot + Vector3.up * 29.5f;
                floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
                // Without this sync, the new collider's transform might not be visible to physics
                // queries before the first grounding check.
                Physics.SyncTransforms();
                motor.gravityScale = 1f;
                bool[] weights = new bool[] { false, true };
                string[] actions = new string[] { "step", "BD", "jump" };
                foreach (bool hard in weights)
                {
                    foreach (string action in actions)
                    {
                        ResetReactionTraversalFixture();
                        // Clears both step timestamps so a cooldown left by the previous case
                        // cannot make this case's step reject.
                        stepAcceptedAt = nextStepAllowedAt = double.NegativeInfinity;
                        TeleportWeaponQAFoot(foot + Vector3.up * 31f);
                        motor.Motor.ForceUnground(0.05f);
                        motor.velocity = Vector3.zero;
                        // Each case gets 4 seconds of game time to settle before it is treated as
                        // a setup failure.
                        float deadline = Time.time + 4f;
                        int stable = 0;
                        do
                        {
                            yield return new WaitForFixedUpdate();
                            // Counts consecutive fixed updates spent grounded and free of landing
                            // lock. Any frame airborne or locked resets the count to 0, so 6 means
                            // six frames in a row.
                            stable = motor.isGrounded && !LandingLocked ? stable + 1 : 0;
                        }
                        while (stable < 6 && Time.time < deadline);
                        // ORed so a single settled case records that the ground setup worked. The
                        // throw below still stops the run on any case that fails to settle.
                        result.groundFixture = result.groundFixture || stable >= 6;
                        if (stable < 6)
                        {
                            throw new InvalidOperationException("Reaction traversal ground fixture did not settle");
                        }
                        // Clears landing and action locks left by the fall, so only the reaction
                        // stands between the input and its acceptance.
                        LandingUntil = ActionUntil = 0f;
                        // Chooses the hard or weak argument pair for the reaction. The same pairs
                        // are reused in the rejected pass.
                        BeginOriginalReaction(hard ? 684 : 667, hard ? 306 : 202, 0);
                        Visual.RefreshPilotPose(true);
                        ReactionTraversalRow row = new ReactionTraversalRow();
                        row.reaction = hard ? "hard" : "weak";
                        row.action = action;
                        // Recorded before the input so a case that never entered the reaction
                        // cannot count as a transition.
                        row.reactionWasActive = Visual.OriginalReactionActive;
                        float actionGauge = BoostGauge;
                        int actionSerial = NativeJumpPoseSerial;
                        string outgoing;
                        if (action == "step")
                        {
                            row.inputAccepted = StartStep("left");
                            outgoing = "stepbgn_sht_gnd_lf";
                        }
                        else if (action == "BD")
                        {
                            qaHoldBD = true;
                            row.inputAccepted = StartBD(KeyCode.L, false);
                            outgoing = "boostbgn_sht_gnd_fr";
                        }
                        else
                        {
                            HandleBoostKeyDown(KeyCode.L);
                            // A jump counts as accepted only if the pose serial advanced by
                            // exactly one and a jump request is pending. A serial of 7 must become
                            // 8.
                            row.inputAccepted = NativeJumpPoseSerial == actionSerial + 1 && jumpRequested;
                            outgoing = "jumpbgn_sht_gnd_fr";
                        }
                        Visual.RefreshPilotPose(true);
                        row.clip = Visual.PublishedPilotClip;
                        row.reactionReleased = !Visual.OriginalReactionActive;
                        // The published clip must end with the outgoing clip expected for this
                        // action. A null clip fails instead of throwing.
                        row.originalPosePublished = row.clip != null && row.clip.EndsWith(outgoing, StringComparison.Ordinal);
                        // Records the gauge spent by the action. For example, 100 before and 85
                        // after gives a cost of 15.
                        row.gaugeCost = actionGauge - BoostGauge;
                        // One case with an inactive reaction, a rejected input, an unreleased
                        // reaction or a wrong clip clears the flag for the rest of the run.
                        result.acceptedTransitions = result.acceptedTransitions && row.reactionWasActive && row.inputAccepted && row.reactionReleased && row.originalPosePublished;
                        result.acceptedCases++;

                        if (action == "step")
                        {
                            // Snapshots the step cooldown, gauge and start count set by the
                            // accepted step. An immediate second step in the other direction must
                            // be rejected without changing any of them.
                            double retainedDeadline = nextStepAllowedAt;
                            float retainedGauge = BoostGauge;
                            int retainedStarts = StepStarts;
                            bool repeatAccepted = StartStep("right");
                            row.repeatCooldownRetained = !repeatAccepted && StepStarts == retainedStarts && BoostGauge == retainedGauge && nextStepAllowedAt == retainedDeadline;
                            result.stepCooldownPreserved = result.stepCooldownPreserved && row.repeatCooldownRetained;
                        }
                        result.rows.Add(row);
                        // A short real pause between cases lets the previous action run briefly
                        // before the next reset.
                        yield return new WaitForSeconds(0.04f);
                    }
                }

                ResetReactionTraversalFixture();
                // The rejected pass runs airborne at foot+60 with zero gravity. That height is
                // above the floor collider, so the body stays in the air for air_jump without
                // falling during the cases.
                motor.gravityScale = 0f;
                TeleportWeaponQAFoot(foot + Vector3.up * 60f);
                motor.Motor.ForceUnground(0.1f);
                motor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
                // Cleared after the fixed update so the airborne move itself leaves no landing
                // lock. Only the "landing" attempts set one deliberately.
                LandingUntil = 0f;
                bool[] rejectedWeights = new bool[] { false, true };
                string[] rejected = new string[] { "empty_step", "empty_BD", "landing_step", "landing_BD", "repeat_step", "empty_jump", "air_jump" };
                foreach (bool hard in rejectedWeights)
                {
                    foreach (string attempt in rejected)
                    {
                        ResetReactionTraversalFixture();
                        stepAcceptedAt = nextStepAllowedAt = double.NegativeInfinity;
                        BeginOriginalReaction(hard ? 684 : 667, hard ? 306 : 202, 0);
                        bool wasActive = Visual.OriginalReactionActive;
                        // The attempt name is parsed as a prefix and a suffix. The prefix "empty"
                        // zeroes the gauge, "landing" sets a landing lock 1 second ahead, and
                        // "repeat_step" sets a step cooldown 1 second ahead. The suffix chooses a
                        // step, a BD, or otherwise a jump.
                        if (attempt.StartsWith("empty"))
                        {
                            BoostGauge = 0f;
                        }
                        if (attempt.StartsWith("landing"))
                        {
                            LandingUntil = Time.time + 1f;
                        }
                        if (attempt == "repeat_step")
                        {
                            nextStepAllowedAt = Time.timeAsDouble + 1.0;
                        }
                        // The gauge and the step, BD and jump counters are snapshotted after the
                        // rejection condition is applied. This way, zeroing the gauge is not
                        // itself read as a change.
                        float gauge = BoostGauge;
                        int steps = StepStarts;
                        int boosts = BDStarts;
                        int jumps = NativeJumpPoseSerial;
                        bool accepted = false;
                        if (attempt.EndsWith("step"))
                        {
                            accepted = StartStep("left");
                        }
                        else if (attempt.EndsWith("BD"))
                        {
                            accepted = StartBD(KeyCode.L, false);
                        }
                        else
                        {
                            // Puts the previous boost tap far in the past before the key press, so
                            // the press is handled without reference to any earlier tap.
                            lastBoostTap = -10f;
                            HandleBoostKeyDown(KeyCode.L);
                            // Here any change to the jump serial counts as acceptance, which is
                            // stricter than the exactly-one rule used in the accepted pass.
                            accepted = NativeJumpPoseSerial != jumps;
                        }
                        ReactionTraversalRow row = new ReactionTraversalRow();
                        row.reaction = hard ? "hard" : "weak";
                        row.action = attempt;
                        row.reactionWasActive = wasActive;
                        row.inputAccepted = accepted;
                        // A rejection passes only if the input was refused, the reaction is still
                        // active, and the step, BD and jump counters and the gauge are all
                        // unchanged.
                        row.rejectedInputKeepsReaction = !accepted && Visual.OriginalReactionActive && steps == StepStarts && boosts == BDStarts && jumps == NativeJumpPoseSerial && gauge == BoostGauge;
                        result.rejectedInputsPreserved = result.rejectedInputsPreserved && row.rejectedInputKeepsReaction;
                        result.rejectedCases++;
                        result.rows.Add(row);
                    }
                }
                ResetReactionTraversalFixture();
            }
            finally
            {
                // Runs on success, on an exception and on the "did not settle" throw alike. The
                // restore order returns timing and cooldowns first, then lock, position and buffs.
                ResetReactionTraversalFixture();
                // Forces normal time scale whatever this coroutine or an earlier one left behind.
                Time.timeScale = 1f;
                stepAcceptedAt = stepAt;
                nextStepAllowedAt = stepNext;
                motor.gravityScale = gravity;
                TargetLock.Enabled = locked;
                TargetLock.Target = target;
                TeleportWeaponQAFoot(foot);
                motor.velocity = Vector3.zero;
                // These two loops move the Immune stack count up or down to exactly the saved
                // value, removing the stack this check added.
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) > immune)
                {
                    Body.RemoveBuff(RoR2Content.Buffs.Immune);
                }
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) < immune)
                {
                    Body.AddBuff(RoR2Content.Buffs.Immune);
                }
                if (floor != null)
                {
                    // Deactivated before Destroy so the collider stops taking part in the scene at
                    // once, since Destroy completes only later in the frame.
                    floor.SetActive(false);
                    UnityEngine.Object.Destroy(floor);
                }
                // Cleanup is marked before the write, so the JSON shows that the restore ran even
                // when a case failed.
                result.cleanup = true;
                File.WriteAllText(EvidencePath("reaction_traversal_smoke.json"), Visual.NativeTransitionJson(result));
            }
        }

        /// <summary>
        /// Checks the reaction bank, one real damage-driven reaction, freezing of the reaction
        /// clock while paused, reaction recovery, spin cancelling an airborne reaction, assist mask
        /// publication and shader retention. It also saves a screenshot. Health, shield, barrier
        /// and Immune stacks are saved because the damage step changes them.
        /// </summary>
        private IEnumerator CompleteTransitionsSmoke()
        {
            CompleteTransitionCheck result = new CompleteTransitionCheck();
            CharacterMotor motor = Body.characterMotor;
            Vector3 foot = Body.footPosition;
            float gravity = motor.gravityScale;
            HealthComponent hp = Body.healthComponent;
            float health = hp.health, shield = hp.shield, barrier = hp.barrier;
            int immune = Body.GetBuffCount(RoR2Content.Buffs.Immune);
            bool locked = TargetLock.Enabled;
            CharacterBody target = TargetLock.Target;
            GameObject attacker = null;
            try
            {
                // Exercise real spin cancellation, the real generic reaction bank, one real damage attempt,
                // the pause clock, and the current host poses before restoring the original live state.
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;
                qaFire = qaHeadingMoving = qaHoldBD = false;
                TargetLock.Enabled = false;
                motor.gravityScale = 0f;
                // Puts the body at foot+50 with zero gravity and forced ungrounding, so the checks
                // run airborne. The damage clip checked below is an air clip.
                TeleportWeaponQAFoot(foot + Vector3.up * 50f);
                motor.Motor.ForceUnground(10f);
                motor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
                result.bank = Visual.ExerciseReactionBank();
                result.reactionBank = result.bank.passed;
                // Every Immune stack is removed so the damage can land. The finally block only
                // adds stacks back up to the saved count.
                while (Body.HasBuff(RoR2Content.Buffs.Immune))
                {
                    Body.RemoveBuff(RoR2Content.Buffs.Immune);
                }
                // Zeroes barrier and shield so the single point of damage reaches health, which is
                // what the health comparison below measures.
                hp.barrier = hp.shield = 0f;
                attacker = new GameObject("Owned original reaction damage attacker");
                // An owned GameObject is placed 3 units ahead along the body heading. It is
                // destroyed in the finally block.
                attacker.transform.position = Body.corePosition + (BodyHeading * 3f);
                int reactionBefore = OriginalReactionEvents;
                float healthBefore = hp.health;
                DamageInfo damage = new DamageInfo();
                damage.attacker = null;
                damage.damage = 1f;
                damage.position = Body.corePosition;
                damage.damageType = DamageType.BypassArmor;
                // Zero proc coefficient and no damage-over-time keep the hit to this one damage
                // event.
                damage.procCoefficient = 0f;
                damage.dotIndex = DotController.DotIndex.None;
                hp.TakeDamage(damage);
                result.damageEvents = OriginalReactionEvents - reactionBefore;
                // Exactly one reaction event and a health drop are both required. A duplicate
                // event from one hit fails this check.
                result.actualDamageHook = result.damageEvents == 1 && hp.health < healthBefore;
                // Waiting to end of frame lets the hit's reaction take effect before the pose is
                // refreshed and its clip is read.
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true);
                result.damageClip = Visual.PublishedPilotClip;
                // Passes only while the reaction is still active and the published clip is the
                // weak airborne hit clip.
                result.sourcePoseVisible = Visual.OriginalReactionActive && result.damageClip.Contains("middlehit_weak_air_fr");
                float frozenClock = Visual.ReactionClockForQA;
                // With time scale at 0, the realtime wait still elapses. The reaction clock must
                // move by less than 1e-6 across 0.06 real seconds.
                Time.timeScale = 0f;
                yield return new WaitForSecondsRealtime(0.06f);
                Visual.RefreshPilotPose(true);
                result.pauseFrozen = Mathf.Abs(Visual.ReactionClockForQA - frozenClock) < 0.000001f;
                Time.timeScale = 1f;
                float reactionDeadline = Time.time + 3f;
                // Waits up to 3 seconds of game time for the reaction to end on its own. A
                // reaction still active after that fails recovery.
                while (Visual.OriginalReactionActive && Time.time < reactionDeadline)
                {
                    yield return null;
                }
                result.sourceRecovery = !Visual.OriginalReactionActive;

                // Source airborne_hit also yields to a mandatory source weapon at the edge.
                BeginOriginalReaction(667, 201, 0);
                BeginSourceAction("spin_neutral", false, false);
                // The spin must both clear the reaction and become the current source action.
                result.weaponCancelsReaction = !Visual.OriginalReactionActive && SourceActionName == "spin_neutral";
                yield return new WaitForSeconds(0.12f);
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;

                float maskDeadline = Time.time + 3f;
                // Waits up to 3 seconds for the assist actor to exist and be ready. If it never
                // does, the mask check is skipped and that field is left as constructed.
                while ((AssistActor == null || !AssistActor.Ready) && Time.time < maskDeadline)
                {
                    yield return null;
                }
                if (AssistActor != null && AssistActor.Ready)
                {
                    AssistActor.Active = true;
                    AssistActor.Visual.BeginNativeSource("assist");
                    result.assistMaskPublished = AssistActor.Visual.AssistMaskPublicationQA();
                    // The assist is deactivated and its native body cleared straight after the
                    // query, so it does not stay visible in the screenshot.
                    AssistActor.Active = false;
                    AssistActor.Visual.ClearNativeBody();
                }
                result.originalShaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(EvidencePath("complete_transition_actual.png"));
                // The realtime wait leaves frames for the requested capture to be written before
                // the finally block moves the body and resets the pose.
                yield return new WaitForSecondsRealtime(0.15f);
            }
            finally
            {
                Time.timeScale = 1f;
                if (attacker != null)
                {
                    UnityEngine.Object.Destroy(attacker);
                }
                StopWeaponAction();
                OriginalMotion.Stop();
                Visual.CancelOriginalReaction();
                qaFire = qaHeadingMoving = qaHoldBD = false;
                ActionUntil = LandingUntil = nextBoost = 0f;
                BoostGauge = 100f;
                Body.inputBank.moveVector = Vector3.zero;
                motor.gravityScale = gravity;
                TargetLock.Enabled = locked;
                TargetLock.Target = target;
                TeleportWeaponQAFoot(foot);
                motor.velocity = Vector3.zero;
                // Heals only the missing amount. For example, a saved health of 500 and a current
                // 499 heals 1, and Max keeps the heal from going negative if health is already
                // higher.
                hp.Heal(Mathf.Max(0f, health - hp.health), default(ProcChainMask), true);
                hp.shield = shield;
                hp.barrier = barrier;
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) < immune)
                {
                    Body.AddBuff(RoR2Content.Buffs.Immune);
                }
                result.cleanup = true;
                File.WriteAllText(EvidencePath("complete_transitions_smoke.json"), Visual.NativeTransitionJson(result));
            }
            // Placed after the try/finally block, so an exception above skips the chained checks.
            // If the flag file exists, it is consumed and the chained checks are skipped for this
            // run only.
            string recheckFlag = Path.Combine(DraratixRuntimeFiles.PluginRoot, "reaction_recheck_once.flag");
            if (File.Exists(recheckFlag))
            {
                File.Delete(recheckFlag);
            }
            else
            {
                // Each nested coroutine runs to completion before the next one starts, so the two
                // checks never overlap.
                yield return FullWeaponTransitionSmoke();
                yield return CommonTransitionsSmoke();
            }
        }

        /// <summary>
        /// Runs every loaded source weapon action once in the air. For each action, it compares the
        /// number of native source binds observed against the number of kind-2 events the action
        /// declares, and records the first and last published clips.
        /// </summary>
        private IEnumerator FullWeaponTransitionSmoke()
        {
            FullWeaponTransitions result = new FullWeaponTransitions();
            CharacterMotor motor = Body.characterMotor;
            Vector3 foot = Body.footPosition;
            float gravity = motor.gravityScale;
            bool locked = TargetLock.Enabled;
            CharacterBody target = TargetLock.Target;
            try
            {
                DraratixSourceWeapons.Load();
                TargetLock.Enabled = false;
                qaFire = qaHoldBD = qaHeadingMoving = false;
                motor.gravityScale = 0f;
                TeleportWeaponQAFoot(foot + Vector3.up * 80f);
                motor.Motor.ForceUnground(10f);
                motor.velocity = Vector3.zero;
                // The order of iteration follows the action dictionary. Each action starts from a
                // stopped weapon, cleared locks and a full gauge, so no case inherits state from
                // the one before.
                foreach (DraratixSourceWeapons.Action source in DraratixSourceWeapons.Actions.Values)
                {
                    StopWeaponAction();
                    OriginalMotion.Stop();
                    ActionUntil = LandingUntil = 0f;
                    BoostGauge = 100f;
                    int before = Visual.NativeSourceBinds;
                    WeaponTransitionCoverage row = new WeaponTransitionCoverage();
                    row.name = source.name;
                    // The expected bind count is the number of events with kind 2. For example, an
                    // action with events of kinds 1, 2, 2 expects 2 binds.
                    row.expected = Array.FindAll(source.events, delegate(DraratixSourceWeapons.Event e) { return e.kind == 2; }).Length;
                    result.rows.Add(row);
                    BeginSourceAction(source.name, false, false);
                    row.entered = SourceActionName == source.name;
                    Visual.RefreshPilotPose(true);
                    row.first = Visual.PublishedPilotClip;
                    // Allows the action's declared duration plus 2 seconds of slack before giving
                    // up. An action that never ends fails the completed check but does not stall
                    // the loop.
                    float deadline = Time.time + source.duration + 2f;
                    while (SourceActionName != null && Time.time < deadline)
                    {
                        yield return null;
                    }
                    Visual.RefreshPilotPose(true);
                    row.last = Visual.PublishedPilotClip;
                    row.completed = SourceActionName == null;
                    // Binds are measured as a delta from the snapshot taken before the action
                    // started, so earlier actions do not affect the count.
                    row.observed = Visual.NativeSourceBinds - before;
                    row.matched = row.entered && row.completed && row.observed == row.expected;
                    result.actions++;
                    result.bindings += row.observed;
                    result.allPassed = result.allPassed && row.matched;
                    // Written after every action so a partial record survives if the run is
                    // interrupted. The final file is written in the finally block.
                    File.WriteAllText(EvidencePath("all_weapon_transitions_progress.json"), Visual.NativeTransitionJson(result));
                }
            }
            finally
            {
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;
                BoostGauge = 100f;
                motor.gravityScale = gravity;
                TargetLock.Enabled = locked;
                TargetLock.Target = target;
                TeleportWeaponQAFoot(foot);
                motor.velocity = Vector3.zero;
                result.cleanup = true;
                File.WriteAllText(EvidencePath("all_weapon_transitions_smoke.json"), Visual.NativeTransitionJson(result));
            }
        }

        /// <summary>
        /// Checks run-start direction selection at boundary angles, the loop, stop and idle
        /// sequence, freezing of the stop blend while paused, and the refusal to run on an empty
        /// gauge. It also checks that a weapon action stays visible over the common layer.
        /// </summary>
        private IEnumerator RunStopSmoke()
        {
            RunStopCheck result = new RunStopCheck();
            CharacterMotor motor = Body.characterMotor;
            Vector3 foot = Body.footPosition;
            float gravity = motor.gravityScale;
            bool locked = TargetLock.Enabled;
            CharacterBody target = TargetLock.Target;

            // The floor and the move component are created before the try block, so the finally
            // block can always reference them. An exception during their creation skips cleanup.
            GameObject floor = new GameObject("Owned run direction QA floor");
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = foot + Vector3.up * 29.5f;
            floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            Physics.SyncTransforms();
            // The added component is driven through its pilot, direction and armed fields, and it
            // is destroyed in the finally block.
            DraratixPoseMoveFixture move = gameObject.AddComponent<DraratixPoseMoveFixture>();
            move.pilot = this;
            try
            {
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;
                qaFire = qaHoldBD = qaHeadingMoving = false;
                TargetLock.Enabled = false;
                BoostGauge = 100f;
                TeleportWeaponQAFoot(foot + Vector3.up * 31f);
                motor.Motor.ForceUnground(0.05f);
                motor.velocity = Vector3.zero;
                /* Wait for the host to finish grounding and expose its normal locomotion
                   state. */
                float deadline = Time.time + 5f;
                int stable = 0;
                do
                {
                    yield return new WaitForFixedUpdate();
                    // Requires 10 consecutive grounded fixed updates without landing lock within 5
                    // seconds. Any interruption resets the count.
                    stable = motor.isGrounded && !LandingLocked ? stable + 1 : 0;
                }
                while (stable < 10 && Time.time < deadline);
                result.stableGround = stable >= 10;
                if (!result.stableGround)
                {
                    throw new InvalidOperationException("Run direction fixture did not settle");
                }
                result.originalReferences = Visual.RunStopReferenceQA(out result.originalQueryCases, out result.originalCallbackCases);
                // Starts true and is ANDed with each case's capture check below.
                result.inputCapturedBeforeHostTurn = true;
                // The angle set brackets the 70-degree boundary on both sides: 69.99 against 70,
                // and 70 against -70.
                foreach (float angle in new float[] { 0f, 69.99f, 70f, -70f, 90f, -90f, 180f })
                {
                    /* Exercise each boundary afresh. A turn already latched into the previous
                       clip is correctly ignored by the source state machine, and carrying its
                       old input into the next case would test that ignored turn, not the angle
                       being verified. Let the captured locomotion clip retire between cases. */
                    move.armed = false;
                    qaHeadingMoving = false;
                    Visual.CommonMoveIntentQA = 0;
                    Body.inputBank.moveVector = Vector3.zero;
                    CaptureNativeRunIntent();
                    yield return new WaitForSeconds(0.25f);
                    ActionUntil = LandingUntil = 0f;
                    BoostGauge = 100f;
                    Body.characterDirection.forward = Vector3.forward;
                    // The angle is rotated by its negative about up, so that the captured heading
                    // can be compared with the angle directly below.
                    Vector3 expected = Quaternion.AngleAxis(-angle, Vector3.up) * Vector3.forward;
                    move.direction = qaHeadingVector = Body.inputBank.moveVector = expected;
                    move.armed = qaHeadingMoving = true;
                    Visual.CommonMoveIntentQA = 1;
                    int serial = NativeRunStartSerial;
                    CaptureNativeRunIntent();
                    RunStopCase row = new RunStopCase();
                    row.angle = angle;
                    row.captured = NativeRunStartHeading;
                    result.cases.Add(row);
                    // Each capture must advance the run-start serial by exactly one and record a
                    // heading within 0.02 degrees of the requested angle. DeltaAngle treats 180
                    // and -180 as equal.
                    result.inputCapturedBeforeHostTurn = result.inputCapturedBeforeHostTurn && NativeRunStartSerial == serial + 1 && Mathf.Abs(Mathf.DeltaAngle(angle, row.captured)) < 0.02f;
                    Visual.RefreshPilotPose(true);
                    row.startClip = Visual.NativeCommonClip;
                    // Headings under 70 degrees in magnitude select fr, negative ones select rt
                    // and positive ones select lf. So 69.99 gives fr, 70 gives lf, and -70 gives
                    // rt. For 180, the result depends on whether the capture is stored as +180 or
                    // -180.
                    string expectedDirection = Mathf.Abs(row.captured) < 70f ? "fr" : (row.captured < 0f ? "rt" : "lf");
                    row.selected = row.startClip.EndsWith("runbgn_sht_gnd_" + expectedDirection, StringComparison.Ordinal);
                    /* Hold input across the start clip. A player does so from intent to
                       stop, and the extension gate measures from the latest capture. */
                    int binds = Visual.NativeCommonBinds;
                    yield return new WaitForSeconds(0.08f);
                    Visual.RefreshPilotPose(true);
                    // After 0.08 seconds of held input, neither the run-start serial nor the
                    // common bind count may have moved, which confirms the start clip was not
                    // restarted.
                    row.noRestart = NativeRunStartSerial == serial + 1 && Visual.NativeCommonBinds == binds;

                    deadline = Time.time + 2f;
                    // Waits up to 2 seconds for the common state to reach 3, then requires a
                    // runloop clip.
                    while (Visual.NativeCommonState != 3 && Time.time < deadline)
                    {
                        yield return null;
                    }
                    row.loopClip = Visual.NativeCommonClip;
                    row.loop = Visual.NativeCommonState == 3 && row.loopClip.Contains("runloop");

                    move.armed = qaHeadingMoving = false;
                    Visual.CommonMoveIntentQA = 0;
                    Body.inputBank.moveVector = Vector3.zero;
                    CaptureNativeRunIntent();
                    Visual.RefreshPilotPose(true);
                    row.stopClip = Visual.NativeCommonClip;
                    // Releasing input must switch the state to 4 at once, with a clip ending in
                    // kamae_sht_gnd_fr.
                    row.stop = Visual.NativeCommonState == 4 && row.stopClip.EndsWith("kamae_sht_gnd_fr", StringComparison.Ordinal);
                    // A pending blend is identified by a stop pool count of 2 with the stop query
                    // still at 0.
                    row.blendPending = Visual.NativeStopPoolCountQA == 2 && Visual.NativeStopQueryQA == 0;
                    // The pause check runs only in the first case. The pool count and the run pose
                    // time must both stay put while the time scale is 0.
                    if (result.cases.Count == 1)
                    {
                        /* Host Time.deltaTime is 0 here. The native stop's Run overlay
                           must not fade, advance, or rebuild during ordinary host pause. */
                        int before = Visual.NativeStopPoolCountQA;
                        float pose = Visual.PilotPoseTimeForRunQA;
                        Time.timeScale = 0f;
                        yield return new WaitForSecondsRealtime(0.06f);
                        Visual.RefreshPilotPose(true);
                        result.stopPause = Visual.NativeCommonState == 4
                            && Visual.NativeStopPoolCountQA == before
                            && Mathf.Abs(Visual.PilotPoseTimeForRunQA - pose) < 0.000001f;
                        Time.timeScale = 1f;
                    }
                    deadline = Time.time + 1f;
                    while (Visual.NativeCommonState == 4 && Time.time < deadline)
                    {
                        yield return null;
                    }
                    Visual.RefreshPilotPose(true);
                    // State 1 is required once the stop state ends, or after 1 second of waiting.
                    row.idle = Visual.NativeCommonState == 1;
                    deadline = Time.time + 0.5f;
                    // Waits up to 0.5 seconds for the stop query to reach 1, which marks the blend
                    // as finished.
                    while (Visual.NativeStopQueryQA == 0 && Time.time < deadline)
                    {
                        yield return null;
                    }
                    row.blendFinished = Visual.NativeStopQueryQA == 1;
                }

                // An empty gauge, the spent flag and a recovery time 5 seconds away together make
                // up an exhausted gauge. Forward input must then leave the state at 1 with no run
                // clip.
                BoostGauge = 0f;
                boostSpent = true;
                recoveryAt = Time.time + 5f;
                Visual.CommonMoveIntentQA = -1;
                move.armed = qaHeadingMoving = true;
                move.direction = qaHeadingVector = Body.inputBank.moveVector = Vector3.forward;
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true);
                result.emptyGaugeNoRun = Visual.NativeCommonState == 1 && !Visual.NativeCommonClip.Contains("run");
                move.armed = qaHeadingMoving = false;
                Body.inputBank.moveVector = Vector3.zero;
                BoostGauge = 100f;
                // Restores the gauge and makes recovery due now, so the spin below is not blocked
                // by the empty-gauge setup.
                recoveryAt = Time.time;
                /* Common base may remain active under a weapon, per the two-layer rule. */
                BeginSourceAction("spin_neutral", false, false);
                yield return new WaitForSeconds(0.12f);
                Visual.RefreshPilotPose(true);
                // The spin must still be the current action, and its clip must be the one
                // published on top of the common layer.
                result.weaponStillVisible = SourceActionName == "spin_neutral" && Visual.PublishedPilotClip.EndsWith("20kakb11a_sht_air_fr", StringComparison.Ordinal);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(EvidencePath("run_stop_actual.png"));
                yield return new WaitForSecondsRealtime(0.15f);
            }
            finally
            {
                Time.timeScale = 1f;
                // Setting -1 here restores the same value used for the empty-gauge case, and the
                // finally block applies it on every exit path.
                Visual.CommonMoveIntentQA = -1;
                move.armed = false;
                UnityEngine.Object.Destroy(move);
                floor.SetActive(false);
                UnityEngine.Object.Destroy(floor);
                qaFire = qaHoldBD = qaHeadingMoving = false;
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                BoostGauge = 100f;
                recoveryAt = Time.time;
                Body.inputBank.moveVector = Vector3.zero;
                motor.gravityScale = gravity;
                TargetLock.Enabled = locked;
                TargetLock.Target = target;
                TeleportWeaponQAFoot(foot);
                motor.velocity = Vector3.zero;
                result.cleanup = true;
                File.WriteAllText(EvidencePath("run_stop_smoke.json"), Visual.NativeTransitionJson(result));
            }
        }
    }

}
