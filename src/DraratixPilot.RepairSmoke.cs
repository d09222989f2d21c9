/*
 * Two coroutines on the pilot component run scripted checks and save the results as JSON evidence
 * plus a one-line log. CancelRepairSmoke lifts the body 80 units with gravity off. It then runs a
 * fixed series of actions and simulated inputs (the qa flags and the move vector), and after timed
 * waits reads counters such as SourceICancels, Rounds and SideMainCancels into a
 * CancelRepairCheck. HomingRepairSmoke first replays a binary reference file of missile samples
 * through a step-based legacy model and through DraratixMissileStepper under three time-step
 * schedules. It then fires real missiles at a moving target and during a step. Each coroutine
 * restores the pilot's state in its finally block, and writes its file only when it reaches the
 * end without an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using KinematicCharacterController;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        IEnumerator CancelRepairSmoke()
        {
            // Each phase overwrites qaDiagnosticStage, so its value names the last phase reached.
            qaDiagnosticStage = "cancel_begin";
            var e = new CancelRepairCheck();
            // Foot position, gravity scale and lock state are saved here and restored in the
            // finally block.
            var foot = Body.footPosition;
            var gravity = Body.characterMotor.gravityScale;
            var oldLock = TargetLock.Enabled;
            TargetLock.Enabled = false;
            qaHeadingMoving = true;
            qaHeadingVector = Vector3.left;
            qaAimEnabled = true;
            // The fake aim point sits 100 units straight ahead of the body's core.
            qaAimPoint = Body.corePosition + Vector3.forward * 100f;
            // Zero gravity, an 80 unit lift, forced unground and zero velocity keep the body
            // airborne and still for the air actions below.
            Body.characterMotor.gravityScale = 0f;
            TeleportHelper.TeleportBody(Body, foot + Vector3.up * 80f);
            Body.characterMotor.Motor.ForceUnground(8f);
            Body.characterMotor.velocity = Vector3.zero;
            try
            {
                e.tableActions = DraratixCancelWindows.Actions;
                // Passes only when the cancel table reports exactly 26 actions.
                e.sourceWindowsLoaded = e.tableActions == 26;
                // This reset line recurs before each phase so timers, gauge and motion from the
                // previous phase cannot leak into the next one.
                StopWeaponAction(); OriginalMotion.Stop(); nextBoost = LandingUntil = ActionUntil = 0f; BoostGauge = 100f; qaFire = false;
                BeginSourceAction("sub_neutral_air", false, true);
                float started = Time.time;
                yield return new WaitForSeconds(0.35f);
                Body.inputBank.moveVector = Vector3.left;
                // The counter is captured before QueueI so any cancel it triggers shows up as a
                // change.
                int count = SourceICancels; QueueI();
                qaDiagnosticStage = "cancel_queued_i";
                // Passes when queuing I 0.35 s in does not cancel at once: the action is unchanged
                // and the counter has not moved.
                e.earlyIBlocked = SourceActionName == "sub_neutral_air" && SourceICancels == count;
                float end = Time.time + 0.4f;
                while (SourceICancels == count && Time.time < end) yield return null;
                // Converts elapsed seconds to 60 Hz frames; for example, 0.5 s gives 30.
                e.openedSourceFrame = (Time.time - started) * 60f;
                e.queuedIAtSourceWindow = SourceICancels == count + 1
                    && specialMove == SpecialMove.Side
                    && e.openedSourceFrame >= 28f
                    && e.openedSourceFrame < 34f;

                StopWeaponAction(); OriginalMotion.Stop(); nextBoost = LandingUntil = ActionUntil = 0f; BoostGauge = 100f;
                BeginSourceAction("spin_back", false, false);
                count = SourceICancels;
                yield return new WaitForSeconds(0.56666666f);
                Body.inputBank.moveVector = Vector3.left; QueueI();
                yield return new WaitForSeconds(0.1f);
                qaDiagnosticStage = "cancel_closed_i";
                // Passes only if, 0.1 s after queuing, no cancel happened and spin_back is still
                // running.
                e.closedRouteNotForced = SourceICancels == count
                    && SourceActionName == "spin_back";

                // Ammo is refilled to 150 and mainWasHeld is cleared so the fire tests start from
                // an unheld, loaded weapon.
                StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f; mainWasHeld = false; mainAmmo = 150; mainReload = 0f;
                BeginSourceAction("cs_neutral_air", false, true);
                int before = Rounds;
                qaFire = true;
                yield return new WaitForSeconds(0.12f);
                // No new rounds 0.12 s into the action means held fire was held back at first.
                bool initiallyBlocked = Rounds == before;
                end = Time.time + sourceAction.duration + 0.5f;
                while (Rounds == before && Time.time < end) yield return null;
                qaDiagnosticStage = "cancel_held_j";
                // Passes when held J was first blocked and then fired once the action allowed it.
                e.heldJSurvivesAction = initiallyBlocked && Rounds > before;

                qaFire = false;
                StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f; mainWasHeld = false; mainAmmo = 150; mainReload = 0f;
                BeginSourceAction("cs_neutral_air", false, true);
                float duration = sourceAction.duration;
                qaFire = true;
                // A single 0.03 s press near the start of the action makes a tap.
                yield return new WaitForSeconds(0.03f);
                qaFire = false;
                before = Rounds;
                yield return new WaitForSeconds(duration + 0.2f);
                qaDiagnosticStage = "cancel_tap_j";
                // Passes when no rounds came in the duration plus 0.2 s after the tap and
                // pendingMain has cleared, showing that the early tap was dropped.
                e.tapJExpires = Rounds == before && !pendingMain;

                StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f; mainWasHeld = false;
                BeginSourceAction("cs_neutral_air", false, true);
                duration = sourceAction.duration;
                // Waits until 0.13 s before the action ends, clamped at zero for actions shorter
                // than that.
                yield return new WaitForSeconds(Mathf.Max(0f, duration - 0.13f));
                qaFire = true;
                yield return new WaitForSeconds(0.03f);
                qaFire = false;
                before = Rounds;
                yield return new WaitForSeconds(0.3f);
                qaDiagnosticStage = "cancel_late_j";
                // Passes when a tap that late still produces rounds within 0.3 s.
                e.lateTapJBuffered = Rounds > before;

                StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f; mainWasHeld = false; mainAmmo = 150; mainReload = 0f; qaFire = false;
                bool sideStarted = BeginSpecialMelee("left", 0f);
                count = SideMainCancels;
                // The frame is sampled right after the side melee starts, before any wait.
                float earlyFrame = OriginalMotion.Elapsed * 60f;
                qaFire = true;
                end = Time.time + 2f;
                while (SideMainCancels == count && Time.time < end) yield return null;
                // True when the melee began before frame 25 and the cancel was seen at or after
                // it. For example, a start at frame 0 and a cancel at 0.45 s (frame 27) gives
                // true.
                bool cancelWasClosed = earlyFrame < 25f && OriginalMotion.Elapsed * 60f >= 25f;
                qaDiagnosticStage = "cancel_side_j";
                // Needs exactly one side main cancel, and a side melee that actually started.
                e.sideIHeldJAt25 = sideStarted && cancelWasClosed
                    && SideMainCancels == count + 1;
                // A plain text dump of the side phase inputs, for reading when sideIHeldJAt25
                // fails.
                e.sideDebug = "began=" + sideStarted + " early=" + cancelWasClosed
                    + " frame=" + earlyFrame
                    + " after=" + (OriginalMotion.Elapsed * 60f)
                    + " delta=" + (SideMainCancels - count)
                    + " source=" + SourceActionName
                    + " special=" + specialMove + " ni=" + neutralIMotion
                    + " landing=" + LandingLocked;

                qaHeadingMoving = false;
                Body.inputBank.moveVector = Vector3.zero;
                StopWeaponAction(); OriginalMotion.Stop(); nextBoost = LandingUntil = ActionUntil = 0f; BoostGauge = 100f; mainWasHeld = false;
                qaFire = true;
                // 0.1 s of held fire should put the main weapon into its burst before the boost.
                yield return new WaitForSeconds(0.1f);
                bool mainBefore = mainBurst;
                e.niMainBefore = mainBefore;
                // Captures what Boost depends on (permission, landing lock, gauge, cooldown left,
                // direction) so a failure can be traced.
                e.niAllowedBefore = CanStartI(); e.niLandingBefore = LandingLocked;
                e.niGaugeBefore = BoostGauge; e.niCooldownBefore = nextBoost - Time.time; e.niDirection = Direction();
                Boost();
                e.niAcceptedAfter = neutralIMotion && niStage != null;
                qaDiagnosticStage = "cancel_neutral_i";
                e.neutralIFromJ = mainBefore && e.niAcceptedAfter && !mainBurst;
                qaFire = false;
                pendingI = true;
                pendingMain = true;
                // Both queued inputs get a 1 s deadline, so a clear within two frames cannot come
                // from expiry.
                pendingMainUntil = pendingIUntil = Time.time + 1f;
                qaDiagnosticStage = "cancel_pause";
                // Null yields are used while frozen because WaitForSeconds counts scaled time and
                // would never end at timeScale 0.
                float scale = Time.timeScale; Time.timeScale = 0f;
                yield return null; yield return null;
                // Passes when pausing clears both queued inputs.
                e.pauseClearsQueue = !pendingMain && !pendingI;
                Time.timeScale = scale;
            }
            finally
            {
                // Forced to 1 rather than the saved scale, so an exception thrown while frozen
                // still unpauses the game.
                Time.timeScale = 1f;
                qaAimEnabled = qaHeadingMoving = qaFire = false;
                StopWeaponAction(); OriginalMotion.Stop();
                nextBoost = LandingUntil = ActionUntil = 0f;
                mainWasHeld = false; mainAmmo = 150; mainReload = 0f;
                Body.characterMotor.gravityScale = gravity;
                TargetLock.Enabled = oldLock;
                TeleportHelper.TeleportBody(Body, foot);
                Body.characterMotor.velocity = Vector3.zero;
                BoostGauge = 100f;
                boostSpent = false;
            }
            // Runs after the finally block, so the evidence reflects the restored state and is
            // written only on normal completion.
            File.WriteAllText(EvidencePath("cancel_repair_smoke.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] CANCEL_REPAIR " + JsonUtility.ToJson(e));
        }

        IEnumerator HomingRepairSmoke()
        {
            var e = new HomingRepairCheck();
            string movingPath = Path.Combine(DraratixContent.Root, "original_missile_dynamic.bin");
            using (var reader = new BinaryReader(File.OpenRead(movingPath)))
            {
                // The file must begin with the eight-byte ASCII tag, or the check stops with an
                // exception.
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWMHOM01")
                    throw new InvalidDataException("Moving missile reference magic");
                int cases = reader.ReadInt32();
                e.nativeCases = cases; e.schedules = 3;
                // Starts true and is ANDed by every tick and schedule check, so one mismatch
                // anywhere fails it.
                e.allPhysicsSchedules = true;
                for (int index = 0; index < cases; index++)
                {
                    // Each case holds a kind, a sample count and three vectors of three floats.
                    // Each frame then holds a position, a direction and a guidance flag, 25 bytes
                    // per frame.
                    uint kind = reader.ReadUInt32();
                    int sampled = reader.ReadInt32();
                    Vector3 initialDirection = new Vector3(
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                        shotOrigin = new Vector3(
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                        aim = new Vector3(
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    var positions = new Vector3[sampled];
                    var directions = new Vector3[sampled];
                    var guidance = new bool[sampled];
                    for (int frame = 0; frame < sampled; frame++)
                    {
                        positions[frame] = new Vector3(reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle());
                        directions[frame] = new Vector3(reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle());
                        guidance[frame] = reader.ReadBoolean();
                    }

                    Vector3 legacyPosition = Vector3.zero, legacyDirection = initialDirection;
                    // carry adds about 1.2 ticks per 0.02 s step, which is 60 Hz ticks driven at
                    // 50 Hz. For example, steps 0 to 4 give carry of 1.2, 1.4, 1.6, 1.8 and 2.0,
                    // so 6 ticks in 5 steps.
                    float carry = 0f, travelled = 0f;
                    int age = 0;
                    bool steering = true;
                    var row = DraratixProjectileRules.Rows[kind];
                    // The legacy model always runs 100 steps, which is 2 s, whatever the sampled
                    // count.
                    for (int step = 0; step < 100; step++)
                    {
                        carry += 1.1999999f;
                        // aim acts as a velocity: the target is at shotOrigin plus aim times the
                        // time at the end of this step.
                        Vector3 target = shotOrigin + aim * ((step + 1) * 0.02f);
                        while (carry >= 1f)
                        {
                            carry--;
                            // Distances are divided by WorldScale so the rules receive values in
                            // their own units; steering uses a factor of 1.25 for the first 8
                            // ticks.
                            if (DraratixProjectileRules.CanSteer(row, age,
                                Vector3.Distance(legacyPosition, target) / DraratixProjectileRules.WorldScale,
                                travelled / DraratixProjectileRules.WorldScale, ref steering))
                                legacyDirection = DraratixProjectileRules.Steer(row, legacyDirection,
                                    target - legacyPosition, age < 8 ? 1.25f : 1f);
                            age++;
                        }
                        // Rule speed per tick is scaled to world units per second, then applied
                        // over the 0.02 s step.
                        float speed = DraratixProjectileRules.Speed(kind, age) * DraratixProjectileRules.WorldScale * 60f;
                        legacyPosition += legacyDirection * speed * 0.02f;
                        travelled += speed * 0.02f;
                    }
                    // Only the final legacy position is compared, against the last sample; this
                    // needs at least one sample per case.
                    e.legacyBatchPositionError = Mathf.Max(e.legacyBatchPositionError,
                        Vector3.Distance(legacyPosition, positions[sampled - 1]));

                    // Schedules: fixed 1/60 s, fixed 0.02 s, and a repeating cycle of 0.01, 0.035
                    // and 0.027 s.
                    for (int schedule = 0; schedule < 3; schedule++)
                    {
                        var stepper = new DraratixMissileStepper(kind, Vector3.zero, initialDirection);
                        int checkedCount = 0;
                        stepper.TickCompleted = (tick, position, forward, enabled) =>
                        {
                            // Ticks beyond the sampled range are ignored and not counted.
                            if (tick >= sampled) return;
                            e.samples++;
                            checkedCount++;
                            e.maximumDirectionError = Mathf.Max(e.maximumDirectionError,
                                Vector3.Distance(forward, directions[tick]));
                            e.maximumPositionError = Mathf.Max(e.maximumPositionError,
                                Vector3.Distance(position, positions[tick]));
                            e.allPhysicsSchedules &= enabled == guidance[tick];
                        };
                        float elapsed = 0f;
                        int jitter = 0;
                        // The 1e-07 margin stops float rounding from adding a tiny final step past
                        // sampled/60.
                        while (elapsed < sampled / 60f - 1e-07f)
                        {
                            float delta = schedule == 0 ? 1f / 60f
                                : schedule == 1 ? 0.02f
                                : new[] { 0.01f, 0.035f, 0.027f }[jitter++ % 3];
                            // The last step is clamped so the total time equals exactly sampled/60
                            // s.
                            delta = Mathf.Min(delta, sampled / 60f - elapsed);
                            // The target moves from its position at the start of the step to its
                            // position at the end of it.
                            stepper.Advance(delta, shotOrigin + aim * elapsed,
                                shotOrigin + aim * (elapsed + delta), true);
                            elapsed += delta;
                        }
                        // Each schedule must report exactly one callback for every sampled tick.
                        e.allPhysicsSchedules &= checkedCount == sampled;
                    }
                }
                // samples grows once per checked tick in each schedule, so it equals three times
                // the sum of sampled over all cases; the errors must also stay within the stated
                // tolerances.
                e.native3DReferences = cases == 3 && e.samples == 1080
                    && e.maximumDirectionError < 0.0002f
                    && e.maximumPositionError < 0.005f;
            }

            // The live test runs 90 units above the body, with the moving target 70 units ahead
            // and the decoy 50 units to the left.
            Vector3 start = Body.corePosition + Vector3.up * 90f;
            var moving = new GameObject("Draratix QA moving missile target");
            var decoy = new GameObject("Draratix QA missile decoy");
            DraratixMissileFlight flight = null, stepFlight = null;
            bool originalLock = TargetLock.Enabled;
            TargetLock.Enabled = false;
            try
            {
                moving.transform.position = start + Vector3.forward * 70f;
                decoy.transform.position = start + Vector3.left * 50f;
                var shot = DraratixSourceWeapons.Shots[1470642578u];
                // Pending is set only for the FireProjectile call and is cleared in finally even
                // if firing throws.
                DraratixMissileFlight.Pending = shot;
                try
                {
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                        projectilePrefab = DraratixContent.Missile,
                        position = start, rotation = Quaternion.Euler(0f, -20f, 0f),
                        owner = gameObject, target = moving, damage = 1f
                    });
                }
                finally { DraratixMissileFlight.Pending = null; }
                // The new missile is found by distance to its spawn point; if several are within 2
                // units, the last one found is kept.
                foreach (var candidate in UnityEngine.Object.FindObjectsOfType<DraratixMissileFlight>())
                    if (Vector3.Distance(candidate.transform.position, start) < 2f) flight = candidate;
                if (flight != null)
                {
                    Vector3 born = flight.transform.forward;
                    float end = Time.time + 0.6f;
                    while (flight != null && Time.time < end)
                    {
                        // Moves the target right at 10 units per second, one fixed step per
                        // iteration, for 0.6 s.
                        moving.transform.position += Vector3.right * 10f * Time.fixedDeltaTime;
                        yield return new WaitForFixedUpdate();
                    }
                    if (flight != null)
                    {
                        e.actualTurn = Vector3.Angle(born, flight.transform.forward);
                        // Passes when the missile turned more than 5 degrees toward the moving
                        // target and is still guiding.
                        e.realMovingTargetTurns = e.actualTurn > 5f && flight.Guidance;
                        // Switching the projectile target to the decoy checks that the flight
                        // keeps the target it captured.
                        flight.GetComponent<ProjectileTargetComponent>().target = decoy.transform;
                        yield return new WaitForFixedUpdate();
                        e.keepsCapturedTarget = flight.InitialTarget == moving.transform;
                        // After guidance is cut, one fixed step passes before the reference
                        // heading is taken.
                        flight.CutGuidance();
                        yield return new WaitForFixedUpdate();
                        Vector3 direction = flight.transform.forward;
                        // The target jumps 140 units sideways, so any resumed steering would show
                        // as a turn.
                        moving.transform.position = start + Vector3.left * 70f;
                        yield return new WaitForSeconds(0.2f);
                        // Passes when the missile is still alive, not guiding, and has turned less
                        // than 0.05 degrees.
                        e.cutDoesNotResume = flight != null && !flight.Guidance
                            && Vector3.Angle(direction, flight.transform.forward) < 0.05f;
                    }
                }

                DraratixMissileFlight.Pending = shot;
                try
                {
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                        projectilePrefab = DraratixContent.Missile,
                        position = start + Vector3.right * 5f,
                        rotation = Quaternion.LookRotation(Body.corePosition - start),
                        owner = gameObject,
                        target = Body.mainHurtBox.gameObject, damage = 1f
                    });
                }
                finally { DraratixMissileFlight.Pending = null; }
                // Excludes the first missile so only the new one fired 5 units to the right is
                // picked.
                foreach (var candidate in UnityEngine.Object.FindObjectsOfType<DraratixMissileFlight>())
                    if (candidate != flight && Vector3.Distance(candidate.transform.position,
                        start + Vector3.right * 5f) < 2f) stepFlight = candidate;
                if (stepFlight != null)
                {
                    yield return new WaitForFixedUpdate();

                    // Clearing the landing lock and filling the gauge let StartStep run.
                    LandingUntil = 0f; BoostGauge = 100f;
                    int epoch = GuidanceEpoch;
                    StartStep("left");
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForFixedUpdate();
                    // Passes when the step raised GuidanceEpoch by exactly one and the missile
                    // stopped guiding within two fixed steps.
                    e.realStepCutsGuidance = GuidanceEpoch == epoch + 1
                        && !stepFlight.Guidance;
                }
            }
            finally
            {
                // Missiles are destroyed through NetworkServer; the plain target objects use
                // Object.Destroy.
                if (flight != null) NetworkServer.Destroy(flight.gameObject);
                if (stepFlight != null) NetworkServer.Destroy(stepFlight.gameObject);
                UnityEngine.Object.Destroy(moving);
                UnityEngine.Object.Destroy(decoy);
                TargetLock.Enabled = originalLock;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
            }
            // As with the cancel check, the file is written only after cleanup and only on normal
            // completion.
            File.WriteAllText(EvidencePath("homing_repair_smoke.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] HOMING_REPAIR " + JsonUtility.ToJson(e));
        }
    }
}
