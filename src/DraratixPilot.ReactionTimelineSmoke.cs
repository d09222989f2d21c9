/*
 * Coroutine smoke checks drive the pilot body through boost-dash (BD) start, loop and release at
 * many headings on the ground and in the air. They also cover awakening activation during a
 * reaction, and hard and weak damage reactions, recording pass flags into check objects that are
 * written as JSON evidence. Each check snapshots the foot position, gravity, target lock and
 * Immune buff count. It then builds a fixture, yields across fixed updates, frames or real time,
 * and restores everything in a finally block, so the evidence file is written even when a step
 * throws. The BD check chains into the awakening check, and the weak check chains into the hard
 * check. Those chained calls run only after the earlier check's finally completes without an
 * exception. BeginOriginalReaction counts every reaction it starts, and the damage checks compare
 * that counter before and after a hit.
 */
using System.Collections;
using System.IO;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot : MonoBehaviour {
        /// <summary>
        /// Sweeps 18 cases: ground and air, each at nine headings that sit on both sides of ±70
        /// degrees plus 0 and ±180. It then checks that a refused start leaves the captured heading
        /// untouched, and verifies the loaded speed table, rule frames and model shader.
        /// </summary>
        private System.Collections.IEnumerator BDDirectionalTransitionSmoke()
        {
            var check = new BDTransitionCheck();
            var motor = Body.characterMotor; var foot = Body.footPosition; float gravity = motor.gravityScale;
            // The Immune stack count is stored as a number so the finally block can restore the
            // exact count, not just presence.
            bool locked = TargetLock.Enabled; var target = TargetLock.Target; int immune = Body.GetBuffCount(RoR2Content.Buffs.Immune);
            GameObject floor = null;
            try
            {
                // Immune is added once for the whole sweep, and target lock is enabled with no
                // target for every case.
                ResetBDTransitionFixture(); TargetLock.Enabled = true; TargetLock.Target = null; Body.AddBuff(RoR2Content.Buffs.Immune);
                check.reference = Visual.ExerciseBDDirectionReferences(); check.originalDirectionReferences = check.reference.passed;
                // The box is centred 29.5 above the original foot and is 1 unit thick, so its top
                // is at +30. Ground cases drop from +31, 1 unit above it, and air cases hover at
                // +60, 30 units above it.
                floor = new GameObject("Owned full BD direction transition floor"); floor.layer = LayerIndex.world.intVal;
                floor.transform.position = foot + Vector3.up * 29.5f; floor.AddComponent<BoxCollider>().size = new Vector3(1000, 1, 1000);
                // Pushes the new collider's transform into physics at once, so the first grounding
                // test can already hit it.
                Physics.SyncTransforms();
                foreach (bool air in new[] { false, true })
                {
                    foreach (float heading in new[] { -180f, -90f, -70f, -69.99f, 0f, 69.99f, 70f, 90f, 180f })
                    {
                        // Each case starts from a reset fixture, so state left by the previous
                        // heading cannot leak into this one.
                        ResetBDTransitionFixture();
                        motor.gravityScale = air ? 0f : 1f; TeleportWeaponQAFoot(foot + Vector3.up * (air ? 60f : 31f));
                        // Forced ungrounding plus zero velocity makes the teleport a clean drop or
                        // hover, not a carried-over ground snap.
                        motor.Motor.ForceUnground(0.05f); motor.velocity = Vector3.zero;
                        if (!air)
                        {
                            float deadline = Time.time + 4f; int stable = 0;
                            // Grounding must hold for 6 consecutive fixed updates without a
                            // landing lock. Any miss resets the count, so 5 grounded steps
                            // followed by a landing lock start over from 0. The loop gives up
                            // after 4 seconds.
                            do { yield return new WaitForFixedUpdate(); stable = motor.isGrounded && !LandingLocked ? stable + 1 : 0; } while (stable < 6 && Time.time < deadline);
                            if (stable < 6) throw new System.InvalidOperationException("BD direction fixture not grounded");
                        }
                        else { yield return new WaitForFixedUpdate(); if (motor.isGrounded) throw new System.InvalidOperationException("BD direction fixture not airborne"); }
                        // Clearing both timers and filling the gauge removes the two refusal
                        // causes tested after the sweep.
                        ActionUntil = LandingUntil = 0f; BoostGauge = 100f;
                        Body.characterDirection.forward = Body.characterDirection.moveVector = Vector3.forward;
                        // Rotates forward by the negated heading around up. 90 gives (-1,0,0), and
                        // both -180 and 180 give (0,0,-1).
                        Vector3 h = Quaternion.AngleAxis(-heading, Vector3.up) * Vector3.forward;
                        Body.inputBank.moveVector = h; qaHeadingMoving = true; qaHeadingVector = h; qaHoldBD = true;
                        // The serial must rise by exactly one per StartBD for the capture to count
                        // as belonging to this case.
                        int serial = NativeBDStartSerial;
                        var row = new BDTransitionRow { air = air, requestedHeading = heading };
                        row.started = StartBD(KeyCode.L, false);
                        row.capturedHeading = NativeBDStartHeading;
                        // DeltaAngle wraps, so requesting -180 and capturing 180 differs by 0 and
                        // passes the 0.015-degree tolerance.
                        row.headingCaptured = NativeBDStartSerial == serial + 1 && Mathf.Abs(Mathf.DeltaAngle(heading, row.capturedHeading)) < 0.015f;
                        Visual.RefreshPilotPose(true); row.startClip = Visual.PublishedPilotClip;
                        string expected = Visual.BDOriginalStartClipForQA(air, row.capturedHeading);
                        // The published clip must end with the direction-specific start clip
                        // chosen from the captured heading, compared ordinally.
                        row.sourceDirection = row.startClip.EndsWith(expected, System.StringComparison.Ordinal);
                        // The start pose must be published in the same frame as StartBD and be in
                        // common state 29.
                        row.sameFramePose = Visual.PublishedPilotFrame == Time.frameCount && Visual.NativeCommonState == 29;
                        // Bind count snapshot; its growth over the next 0.04 s becomes
                        // startsDuringHold.
                        int binds = Visual.NativeCommonBinds;
                        // Only the ground, 0-degree case runs the pause test. With timeScale 0 for
                        // 0.06 s of real time, the reaction clock may move less than 1e-6 and
                        // state 29 must hold before and after.
                        if (!air && heading == 0f)
                        {
                            yield return new WaitForEndOfFrame(); Visual.RefreshPilotPose(true);
                            check.pauseClockBefore = Visual.ReactionClockForQA; check.pauseStateBefore = Visual.NativeCommonState;
                            Time.timeScale = 0f; yield return new WaitForSecondsRealtime(.06f); Visual.RefreshPilotPose(true);
                            check.pauseClockAfter = Visual.ReactionClockForQA; check.pauseStateAfter = Visual.NativeCommonState;
                            check.pauseFrozen = Mathf.Abs(check.pauseClockAfter - check.pauseClockBefore) < 1e-6f && check.pauseStateBefore == 29 && check.pauseStateAfter == 29;
                            Time.timeScale = 1f;
                        }
                        yield return new WaitForSeconds(.04f); Visual.RefreshPilotPose(true);
                        row.startsDuringHold = Visual.NativeCommonBinds - binds;
                        // The start is accepted as not restarted if still in state 29 with no new
                        // binds. If it has already reached state 30 with the loop flag set, up to
                        // 2 binds are allowed.
                        row.noStartRestart = NativeBDStartSerial == serial + 1 && ((Visual.NativeCommonState == 29 ? row.startsDuringHold == 0 : Visual.NativeCommonState == 30 && bdLoop && row.startsDuringHold <= 2));
                        // Polls each frame for up to 2 seconds for the loop flag.
                        float until = Time.time + 2f; while (!bdLoop && Time.time < until) yield return null; row.loopReached = bdLoop;
                        yield return new WaitForSeconds(.2f); Visual.RefreshPilotPose(true);
                        row.loopClip = Visual.PublishedPilotClip;
                        // Every row, air or ground, must show state 30 with the same boostloop
                        // clip substring.
                        row.loopPose = Visual.NativeCommonState == 30 && row.loopClip.Contains("boostloop_sht_gnd_fr");
                        // Only the ground 90-degree case saves a screenshot.
                        if (!air && heading == 90f) Visual.CaptureMuzzleView(EvidencePath("bd_direction_model_actual.png"));
                        // The hold flag is cleared before EndBD so the held input does not keep
                        // the dash going.
                        qaHoldBD = false; EndBD();
                        // The release pose is read immediately after EndBD and must be state 31
                        // with the boostend clip.
                        Visual.RefreshPilotPose(true); row.endClip = Visual.PublishedPilotClip;
                        row.releasePose = Visual.NativeCommonState == 31 && row.endClip.Contains("boostend_sht_gnd_fr");
                        // Waits for ActionUntil to pass, capped at 1 second.
                        float ended = Time.time + 1f; while (Time.time < ActionUntil && Time.time < ended) yield return null;
                        qaHeadingMoving = false; Body.inputBank.moveVector = Vector3.zero; yield return new WaitForEndOfFrame(); Visual.RefreshPilotPose(true);
                        // Recovery counts as natural once the common state has left 29, 30 and 31
                        // after input is cleared.
                        row.naturalRecovery = Visual.NativeCommonState != 29 && Visual.NativeCommonState != 30 && Visual.NativeCommonState != 31;
                        // Aggregates use &=, so one failing row keeps the flag false for the rest
                        // of the sweep.
                        check.allDirections &= row.started && row.headingCaptured && row.sourceDirection && row.sameFramePose && row.noStartRestart;
                        check.allSequences &= row.loopReached && row.loopPose && row.releasePose && row.naturalRecovery;
                        check.rows.Add(row); check.cases++;
                        yield return null;
                    }
                }
                ResetBDTransitionFixture();
                int startSerial = NativeBDStartSerial; float startHeading = NativeBDStartHeading;
                // With an empty gauge, StartBD must return false and leave both the serial and the
                // heading exactly as captured.
                BoostGauge = 0f; check.emptyRejectedKeepsCapture = !StartBD(KeyCode.L, false) && NativeBDStartSerial == startSerial && NativeBDStartHeading == startHeading;
                // The gauge is refilled so that only the 1-second landing lock can cause the
                // second refusal.
                BoostGauge = 100f; LandingUntil = Time.time + 1f;
                check.landingRejectedKeepsCapture = !StartBD(KeyCode.L, false) && NativeBDStartSerial == startSerial && NativeBDStartHeading == startHeading;
                // Rules and speed table are reloaded before comparing. Index 120 means the table
                // must hold at least 121 entries.
                DraratixTransitionRules.Load(); LoadBDSpeed();
                check.sourceSpeedAndBindingsRetained = Mathf.Abs(bdNativeSpeed[0] - 3.64f) < .00001f && Mathf.Abs(bdNativeSpeed[120] - 2.3f) < .00001f && BDUsesOriginalNormalSpeed && DraratixTransitionRules.MainBlendFrames == 12f && DraratixTransitionRules.AimBindFrames == 13f;
                check.shaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
            }
            finally
            {
                // Restores run even after a thrown fixture error, beginning with timeScale, which
                // the pause test sets to 0.
                Time.timeScale = 1f; ResetBDTransitionFixture(); Visual.CommonMoveIntentQA = -1; motor.gravityScale = gravity;
                TargetLock.Enabled = locked; TargetLock.Target = target; TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero;
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) > immune) Body.RemoveBuff(RoR2Content.Buffs.Immune);
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) < immune) Body.AddBuff(RoR2Content.Buffs.Immune);
                // Deactivating first removes the collider from play at once, because
                // Object.Destroy only takes effect at the end of the frame.
                if (floor != null) { floor.SetActive(false); Object.Destroy(floor); }
                check.cleanup = true;
                // Partial rows are still written when the sweep aborted, with cleanup set.
                File.WriteAllText(EvidencePath("bd_direction_transitions_smoke.json"), Visual.NativeTransitionJson(check));
            }
            // Runs the awakening check only after the BD sweep finishes without throwing.
            yield return AwakeningReactionHandoffSmoke();
        }

        /// <summary>
        /// Tries awakening during weak and hard reactions at gauge 50, 100 and 49. Gauges of 50 or
        /// more must be accepted, end the reaction and publish the awakening clip, and 49 must be
        /// refused with the reaction and gauge untouched. It then checks that an ordinary missile
        /// fires alongside an active reaction.
        /// </summary>
        private System.Collections.IEnumerator AwakeningReactionHandoffSmoke()
        {
            var check = new AwakeningReactionCheck();
            // Every awakening, assist and presentation field the cases touch is saved here and
            // written back in finally.
            float beforeGauge = AwakeningGauge, beforeUntil = awakeUntil, beforeDuration = awakeDuration;
            string beforeType = AwakeningType; bool beforeUsed = awakeningAttackUsed, beforeAssistUsed = assistSpecialUsed;
            int beforeAssistAmmo = AssistAmmo; float beforeAssistReload = AssistReload; var motor = Body.characterMotor;
            var foot = Body.footPosition; float gravity = motor.gravityScale; bool locked = TargetLock.Enabled; var target = TargetLock.Target;
            int immune = Body.GetBuffCount(RoR2Content.Buffs.Immune); bool beforePresentation = qaAwakeningPresentation;
            try
            {
                TargetLock.Enabled = false; qaAwakeningPresentation = false; AwakeningType = "S"; Body.AddBuff(RoR2Content.Buffs.Immune);
                // Hovers the body 60 units up with gravity 0, so the reactions run airborne.
                motor.gravityScale = 0f; TeleportWeaponQAFoot(foot + Vector3.up * 60f); motor.Motor.ForceUnground(.05f); motor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
                foreach (bool hard in new[] { false, true })
                {
                    foreach (float gauge in new[] { 50f, 100f, 49f })
                    {
                        // Each case clears the fixture and awakeUntil, then sets the gauge under
                        // test.
                        ResetBDTransitionFixture(); Visual.CommonMoveIntentQA = -1; awakeUntil = 0f; AwakeningGauge = gauge;
                        // The reaction is started first and awakening is requested in the same
                        // frame, so acceptance must interrupt the live reaction.
                        BeginOriginalReaction(hard ? 684 : 667, hard ? 306 : 202, 0); ActivateAwakening(); Visual.RefreshPilotPose(true);
                        var row = new AwakeningReactionRow { hard = hard, gauge = gauge, accepted = Awakened, reactionReleased = !Visual.OriginalReactionActive, clip = Visual.PublishedPilotClip };
                        row.sourcePose = row.clip.EndsWith("15winbgn02_sht_gnd_fr", System.StringComparison.Ordinal);
                        // Exact float equality is required: a refused activation must not spend
                        // any gauge.
                        row.preservedWhenRejected = !Awakened && Visual.OriginalReactionActive && AwakeningGauge == gauge;
                        // Rows split on 50, so 49 lands in the rejected tally and 50 and 100 in
                        // the accepted one.
                        if (gauge >= 50f) { check.allAccepted &= row.accepted && row.reactionReleased && row.sourcePose; check.acceptedCases++; }
                        else { check.allRejectedPreserved &= row.preservedWhenRejected; check.rejectedCases++; }
                        check.rows.Add(row);
                        yield return new WaitForSeconds(.03f);
                    }
                }
                // Native ordinary fire remains a parallel actor; it neither cancels nor restarts the active reaction.
                foreach (bool hard in new[] { false, true })
                {
                    ResetBDTransitionFixture(); Visual.CommonMoveIntentQA = -1; awakeUntil = 0f; BeginOriginalReaction(hard ? 684 : 667, hard ? 306 : 202, 0);
                    // Ammo 40 and zeroed reload timers ensure the shot can fire. Exactly one
                    // missile, one source shot and ammo 39 are expected, with the reaction still
                    // active.
                    missileAmmo = 40; missileReload = nextMissile = 0f; int firedBefore = MissilesFired, shotsBefore = SourceShotsFired;
                    FireOrdinaryMicro(); Visual.RefreshPilotPose(true);
                    check.ordinaryMissileRemainsParallel &= Visual.OriginalReactionActive && MissilesFired == firedBefore + 1 && SourceShotsFired == shotsBefore + 1 && missileAmmo == 39;
                    check.parallelCases++;
                    yield return new WaitForSeconds(.03f);
                }
            }
            finally
            {
                ResetBDTransitionFixture(); Visual.CommonMoveIntentQA = -1; AwakeningGauge = beforeGauge; awakeUntil = beforeUntil; awakeDuration = beforeDuration;
                AwakeningType = beforeType; awakeningAttackUsed = beforeUsed; assistSpecialUsed = beforeAssistUsed; AssistAmmo = beforeAssistAmmo; AssistReload = beforeAssistReload;
                qaAwakeningPresentation = beforePresentation; motor.gravityScale = gravity; TargetLock.Enabled = locked; TargetLock.Target = target;
                TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero;
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) > immune) Body.RemoveBuff(RoR2Content.Buffs.Immune);
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) < immune) Body.AddBuff(RoR2Content.Buffs.Immune);
                check.cleanup = true;
                File.WriteAllText(EvidencePath("awakening_reaction_handoff_smoke.json"), Visual.NativeTransitionJson(check));
            }
        }

        /// <summary>
        /// Starts a reaction on the visual, passing airborne as the negation of grounded. It
        /// returns silently, with no event counted, when the visual is not ready, the body is
        /// missing or the body is dead.
        /// </summary>
        public void BeginOriginalReaction(int function, int status, int direction)
        {
            if (Visual == null || !Visual.PilotReady || Body == null || !Body.healthComponent.alive) return;
            // Weapon action, scripted motion and the action timer are cleared first, so the
            // reaction does not start on top of them.
            StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = 0f;
            Visual.BeginOriginalReaction(function, status, !Body.characterMotor.isGrounded, direction);
            // Counted only on a real start; the damage checks rely on this to verify one reaction
            // per hit.
            OriginalReactionEvents++;
        }

        /// <summary>
        /// Grounds the body on a 200x200 floor and removes all Immune stacks and shields. It then
        /// deals 1 damage with a 1-second stun and expects exactly one reaction event in hard state
        /// 5. It watches the reaction to its end for the clips of phases 12, 17 and 18, and finally
        /// checks that a source action cancels a new hard reaction.
        /// </summary>
        private System.Collections.IEnumerator HardReactionTimelineSmoke()
        {
            var check = new HardReactionCheck();
            var motor = Body.characterMotor; var health = Body.healthComponent;
            var foot = Body.footPosition; float gravity = motor.gravityScale; float hp = health.health;
            float shield = health.shield, barrier = health.barrier;
            bool locked = TargetLock.Enabled; var target = TargetLock.Target;
            int immune = Body.GetBuffCount(RoR2Content.Buffs.Immune); GameObject floor = null;
            try
            {
                StopWeaponAction(); OriginalMotion.Stop(); qaFire = qaHeadingMoving = qaHoldBD = Firing = mainBurst = false;
                ActionUntil = LandingUntil = 0; TargetLock.Enabled = false;
                check.reference = Visual.ExerciseHardReactionTimeline(); check.nativeTimelines = check.reference.passed;
                // The reference exercise can leave a reaction running, so it is cancelled before
                // the live test.
                Visual.CancelOriginalReaction();
                floor = new GameObject("Owned injury transition flat floor"); floor.layer = LayerIndex.world.intVal;
                floor.transform.position = foot + Vector3.up * 29.5f; floor.AddComponent<BoxCollider>().size = new Vector3(200, 1, 200);
                Physics.SyncTransforms();
                motor.gravityScale = 1f; TeleportWeaponQAFoot(foot + Vector3.up * 31f); motor.Motor.ForceUnground(.05f); motor.velocity = Vector3.zero;
                float groundDeadline = Time.time + 5f; int stable = 0;
                // Requires 10 stable fixed updates within 5 seconds. Failure is recorded in
                // groundFixture rather than thrown.
                do { yield return new WaitForFixedUpdate(); stable = motor.isGrounded && !LandingLocked ? stable + 1 : 0; } while (stable < 10 && Time.time < groundDeadline);
                check.groundFixture = stable >= 10;
                ActionUntil = LandingUntil = 0f;
                while (Body.HasBuff(RoR2Content.Buffs.Immune)) Body.RemoveBuff(RoR2Content.Buffs.Immune);
                health.shield = health.barrier = 0f;
                int before = OriginalReactionEvents;
                // BypassArmor with zero shield and barrier makes the 1 damage reach health.
                // procCoefficient 0 keeps procs out of the count.
                health.TakeDamage(new DamageInfo { damage = 1f, position = Body.corePosition, damageType = DamageType.BypassArmor | DamageType.Stun1s, dotIndex = DotController.DotIndex.None, procCoefficient = 0f });
                check.events = OriginalReactionEvents - before;
                check.hardDamageEntry = check.events == 1 && Visual.HardReactionStateForQA == 5;
                // Immune is restored right after the single hit; the finally block reconciles the
                // exact count later.
                Body.AddBuff(RoR2Content.Buffs.Immune);
                float deadline = Time.time + 7f; bool capturedDown = false;
                // Polls once per rendered frame for up to 7 seconds while the reaction stays
                // active.
                while (Visual.OriginalReactionActive && Time.time < deadline)
                {
                    yield return new WaitForEndOfFrame(); Visual.RefreshPilotPose(true);
                    int phase = Visual.HardReactionStateForQA; string clip = Visual.PublishedPilotClip;
                    if (phase == 12) { check.rollClip = clip; check.rollVisible |= clip.Contains("xrolldown_faceup"); }
                    if (phase == 17)
                    {
                        check.downClip = clip; check.downVisible |= clip.Contains("down_faceup");
                        // Phase 17 spans many frames, so the flag limits the pause test and
                        // screenshot to its first frame.
                        if (!capturedDown)
                        {
                            capturedDown = true; float clock = Visual.ReactionClockForQA;
                            Time.timeScale = 0f; yield return new WaitForSecondsRealtime(.07f);
                            Visual.RefreshPilotPose(true);
                            check.pauseFrozen = Visual.HardReactionStateForQA == 17 && Mathf.Abs(Visual.ReactionClockForQA - clock) < .000001f;
                            Time.timeScale = 1f;
                            Visual.CaptureMuzzleView(EvidencePath("hard_reaction_down_actual.png"));
                        }
                    }
                    if (phase == 18) { check.standClip = clip; check.standVisible |= clip.Contains("stand_faceup"); }
                }
                check.naturalRecovery = !Visual.OriginalReactionActive;
                // A source action started right after a new reaction must cancel it and become the
                // current action.
                BeginOriginalReaction(684, 306, 2); BeginSourceAction("spin_neutral", false, false);
                check.actionCancel = !Visual.OriginalReactionActive && SourceActionName == "spin_neutral";
                yield return new WaitForSeconds(.10f);
                check.shaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
            }
            finally
            {
                Time.timeScale = 1f; StopWeaponAction(); OriginalMotion.Stop(); Visual.CancelOriginalReaction();
                qaFire = qaHeadingMoving = qaHoldBD = Firing = mainBurst = false; ActionUntil = LandingUntil = nextBoost = 0f;
                BoostGauge = 100f; if (floor != null) { floor.SetActive(false); Object.Destroy(floor); }
                motor.gravityScale = gravity; TargetLock.Enabled = locked; TargetLock.Target = target; Body.inputBank.moveVector = Vector3.zero; TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero;
                // Heals only the lost amount: with 100 saved and 99 now, it heals 1. Max(0, …)
                // stops a negative amount when health rose.
                health.Heal(Mathf.Max(0f, hp - health.health), default, true); health.shield = shield; health.barrier = barrier;
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) > immune) Body.RemoveBuff(RoR2Content.Buffs.Immune);
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) < immune) Body.AddBuff(RoR2Content.Buffs.Immune);
                check.cleanup = true;
                File.WriteAllText(EvidencePath("hard_reaction_timeline_smoke.json"), Visual.NativeTransitionJson(check));
            }
        }

        /// <summary>
        /// Hovers the body at +50 with gravity 0 and deals 1 armor-bypassing damage, expecting one
        /// event and, after 0.12 s, the weak air hit clip with ticks above 0. A following bleed DoT
        /// hit must neither add an event nor move the tick. The check then tests pausing,
        /// completion within 3 seconds and cancellation by a source action, and chains into the
        /// hard check.
        /// </summary>
        private System.Collections.IEnumerator WeakReactionTimelineSmoke()
        {
            var check = new WeakReactionCheck();
            var motor = Body.characterMotor; var health = Body.healthComponent;
            var foot = Body.footPosition; float gravity = motor.gravityScale; float hp = health.health;
            float shield = health.shield, barrier = health.barrier;
            bool locked = TargetLock.Enabled; var target = TargetLock.Target;
            int immune = Body.GetBuffCount(RoR2Content.Buffs.Immune);
            try
            {
                StopWeaponAction(); OriginalMotion.Stop(); qaFire = qaHeadingMoving = qaHoldBD = false; ActionUntil = LandingUntil = 0; TargetLock.Enabled = false;
                motor.gravityScale = 0f; TeleportWeaponQAFoot(foot + Vector3.up * 50f); motor.Motor.ForceUnground(.05f); motor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
                check.reference = Visual.ExerciseWeakReactionTimeline();
                check.nativeTimelines = check.reference.passed;
                while (Body.HasBuff(RoR2Content.Buffs.Immune)) Body.RemoveBuff(RoR2Content.Buffs.Immune);
                health.shield = health.barrier = 0f;
                int before = OriginalReactionEvents;
                health.TakeDamage(new DamageInfo { damage = 1f, position = Body.corePosition, damageType = DamageType.BypassArmor, dotIndex = DotController.DotIndex.None, procCoefficient = 0f });
                check.events = OriginalReactionEvents - before;
                check.damageEntry = check.events == 1;
                yield return new WaitForSeconds(.12f); Visual.RefreshPilotPose(true);
                check.clip = Visual.PublishedPilotClip;
                // The tick must already exceed 0 here, proving the reaction timeline advanced
                // during the 0.12 s wait.
                check.sourceTicksBeforePause = Visual.WeakReactionTickForQA;
                check.sourceTimelineActive = Visual.OriginalReactionActive && check.sourceTicksBeforePause > 0 && check.clip.Contains("middlehit_weak_air_fr");
                int tick = Visual.WeakReactionTickForQA; float clock = Visual.ReactionClockForQA;
                health.TakeDamage(new DamageInfo { damage = 1f, position = Body.corePosition, damageType = DamageType.BypassArmor | DamageType.DoT, dotIndex = DotController.DotIndex.Bleed, procCoefficient = 0f });
                // The difference still equals 1, so the DoT hit started no second reaction, and
                // the unchanged tick shows no restart.
                check.dotDoesNotRestart = OriginalReactionEvents - before == 1 && Visual.WeakReactionTickForQA == tick;
                Body.AddBuff(RoR2Content.Buffs.Immune);
                // With timeScale 0 for 0.07 s of real time, neither the weak tick nor the reaction
                // clock may move.
                Time.timeScale = 0f; yield return new WaitForSecondsRealtime(.07f);
                Visual.RefreshPilotPose(true);
                check.pauseFrozen = Visual.WeakReactionTickForQA == tick && Mathf.Abs(Visual.ReactionClockForQA - clock) < .000001f;
                Time.timeScale = 1f;
                float deadline = Time.time + 3f; while (Visual.OriginalReactionActive && Time.time < deadline) yield return null;
                check.sourceCompletion = !Visual.OriginalReactionActive;
                // Arguments 667, 201, 0 start the reaction that the source action must then
                // cancel.
                BeginOriginalReaction(667, 201, 0); BeginSourceAction("spin_neutral", false, false);
                check.weaponCancel = !Visual.OriginalReactionActive && SourceActionName == "spin_neutral";
                yield return new WaitForSeconds(.10f);
                check.shaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
            }
            finally
            {
                Time.timeScale = 1f; StopWeaponAction(); OriginalMotion.Stop(); Visual.CancelOriginalReaction();
                qaFire = qaHeadingMoving = qaHoldBD = false; ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
                motor.gravityScale = gravity; TargetLock.Enabled = locked; TargetLock.Target = target; Body.inputBank.moveVector = Vector3.zero;
                TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero;
                health.Heal(Mathf.Max(0f, hp - health.health), default, true); health.shield = shield; health.barrier = barrier;
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) > immune) Body.RemoveBuff(RoR2Content.Buffs.Immune);
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) < immune) Body.AddBuff(RoR2Content.Buffs.Immune);
                check.cleanup = true;
                File.WriteAllText(EvidencePath("weak_reaction_timeline_smoke.json"), Visual.NativeTransitionJson(check));
            }
            // The hard check runs only after the weak check finishes without throwing.
            yield return HardReactionTimelineSmoke();
        }

        /// <summary>
        /// Returns the pilot to an idle, input-free state: no weapon action, scripted motion or
        /// reaction, no QA flags or queued inputs, and jump released. It also clears the action,
        /// landing and boost timers, refills the gauge and sets lastBoostTap to -10.
        /// </summary>
        private void ResetReactionTraversalFixture()
        {
            StopWeaponAction();
            OriginalMotion.Stop();
            Visual.CancelOriginalReaction();
            qaFire = qaHoldBD = qaHeadingMoving = Firing = mainBurst = false;
            ClearQueuedInputs();
            Body.inputBank.moveVector = Vector3.zero;
            // Pushes a released jump state so a held jump from an earlier step is not read as
            // still pressed.
            Body.inputBank.jump.PushState(false);
            jumpRequested = false;
            ActionUntil = LandingUntil = nextBoost = 0f;
            BoostGauge = 100f;
            lastBoostTap = -10f;
        }
    }
}
