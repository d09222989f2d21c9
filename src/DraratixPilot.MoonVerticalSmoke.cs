/*
 * Verifies the Moon vertical move in two phases and writes a JSON evidence record. The offline
 * phase checks the loaded vertical, drift and startup tables against stored reference rows,
 * gravity boundary samples and a step-size integration test. Any failed group writes the evidence
 * and throws before the live body is touched. The live phase saves the motor, aim and target-lock
 * state and adds a temporary floor. It then drives the character through eight real Moon
 * executions and three cancel fixtures, restores everything in the finally block, and appends each
 * observed case to the check record.
 */
using System;
using System.Collections;
using System.IO;
using AK.Wwise;
using KinematicCharacterController;
using MonoMod.RuntimeDetour;
using Rewired;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using UObject = UnityEngine.Object;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace EvsaVel.Stage3Preview
{
    sealed partial class DraratixPilot
    {
        IEnumerator MoonVerticalSmoke()
        {
            // The flag is deleted before the gravity-cancel smoke runs, so it acts once and the
            // next run takes the full path.
            string gravityFlag = Path.Combine(DraratixContent.Root, "moon_vertical_cancels_only.flag");
            if (File.Exists(gravityFlag))
            {
                File.Delete(gravityFlag);
                yield return MoonGravityCancelSmoke();
                yield break;
            }
            var check = new MoonVerticalCheck();
            DraratixMoonVerticalAssets.Load();
            DraratixMoonDriftReferences.Load();
            DraratixMoonStartupAssets.Load();
            // Each parameter must match its expected constant within a millionth; Maximum alone is
            // compared exactly.
            check.parameterValues = Mathf.Abs(DraratixMoonVerticalAssets.Gravity - 1.9f) < 0.000001f
                && Mathf.Abs(DraratixMoonVerticalAssets.Minimum - 1.1f) < 0.000001f
                && DraratixMoonVerticalAssets.Maximum == 1f
                && Mathf.Abs(DraratixMoonVerticalAssets.RootScale - 0.9f) < 0.000001f;
            // Each bound seeds component 1 of Vectors[4] with its before value, advances one
            // gravity step with the sample's grounded state, and records the worst difference from
            // the stored after value.
            foreach (var bound in DraratixMoonVerticalAssets.Bounds)
            {
                var source = new OriginalSceneVelocity { Gravity = bound.gravity, Minimum = bound.minimum, Maximum = bound.maximum };
                source.Vectors[4][1] = bound.before;
                DraratixMoonVerticalAssets.AdvanceGravity(source, bound.grounded);
                check.maxBoundaryError = Mathf.Max(check.maxBoundaryError, Mathf.Abs(source.Vectors[4][1] - bound.after));
                ++check.boundarySamples;
            }
            // Passes only if exactly 24 boundary samples were read and each matched.
            check.nativeGravityBounds = check.boundarySamples == 24 && check.maxBoundaryError < 0.000001f;
            foreach (var test in DraratixMoonVerticalAssets.Cases)
            {
                // The reference case is the one with the same bits, air and drop triple, and its
                // rows supply the per-frame drop input.
                var reference = Array.Find(DraratixMoonDriftReferences.Cases, x => x.bits == test.bits && x.air == test.air && x.drop == test.drop);
                var source = new DraratixMoonDrift(test.bits, test.air, test.incoming, 1.3f, true, false, null, null);
                for (int row = 0; row < test.rows.Length; ++row)
                {
                    var first = test.rows[row];
                    // Row 0 is compared against the freshly built state without stepping, so row n
                    // reflects n calls to Step.
                    if (row > 0)
                    {
                        source.DropPending = reference.rows[row].drop;
                        source.Step();
                    }
                    ++check.referenceSamples;
                    // Slot is one-based: Slot(1) through Slot(4) are compared with slots[0]
                    // through slots[3].
                    for (int i = 0; i < 4; ++i)
                        check.maxSlotError = Mathf.Max(check.maxSlotError, (source.Slot(i + 1) - first.slots[i]).magnitude);
                    // Root motion scaled by RootScale is added to slot 1 and turned by the World
                    // matrix; MultiplyVector ignores translation. Slots 2 to 4 are then added in
                    // world space unrotated.
                    var expected = source.Slots.World.MultiplyVector(first.root * DraratixMoonVerticalAssets.RootScale + source.Slot(1)) + source.Slot(2) + source.Slot(3) + source.Slot(4);
                    check.maxDeltaError = Mathf.Max(check.maxDeltaError, (expected - first.delta).magnitude);
                    check.maxGravityError = Mathf.Max(check.maxGravityError, (new Vector3(source.Slots.Gravity, source.Slots.Minimum, source.Slots.Maximum) - first.gravity).magnitude);
                    check.maxClockError = Mathf.Max(check.maxClockError, Mathf.Abs(source.Clock - first.clock));
                    // DeltaAngle handles wraparound, so yaws of 359 and 1 count as a 2 degree
                    // error, not 358.
                    check.maxYawError = Mathf.Max(check.maxYawError, Mathf.Abs(Mathf.DeltaAngle(source.Yaw, first.yaw)));
                }
                // The integration test covers only air cases without a drop, whose profile name
                // follows from bits: 20 gives "front_left_air", and any unlisted value falls
                // through to "back_right_air".
                if (test.air && !test.drop)
                {
                    string expectedProfile = (test.bits == 4 ? "front"
                        : test.bits == 20 ? "front_left"
                        : test.bits == 36 ? "front_right"
                        : test.bits == 8 ? "back"
                        : test.bits == 24 ? "back_left" : "back_right") + "_air";
                    var profile = Array.Find(DraratixMoonStartupAssets.Profiles, x => x.name == expectedProfile);
                    Vector3 expectedDisplacement = Vector3.zero;
                    // The expected displacement sums every row's delta with x mirrored, scaled by
                    // WorldScale, each row being one 60 Hz frame.
                    foreach (var row in test.rows) expectedDisplacement += new Vector3(-row.delta.x, row.delta.y, row.delta.z) * DraratixProjectileRules.WorldScale;
                    var entry = OriginalMotion.ProfileByName("moonsault11a_sht_gnd_fr");
                    // The same displacement must be reached with four step sizes, which shows the
                    // startup integration does not depend on frame rate.
                    foreach (float integrationStep in new[] { .02f, .01f, 1f / 30f, .05f })
                    {
                        var integrate = new DraratixMoonStartup(profile, test.incoming, Vector3.forward, null, null);
                        Vector3 actual = Vector3.zero;
                        // Duration is rows / 60: 30 rows give 0.5 s, reached in 25 steps of .02 or
                        // 10 steps of .05.
                        float elapsed = 0f, duration = test.rows.Length / 60f;
                        // The tiny epsilon stops float drift in elapsed from adding one extra
                        // near-zero step.
                        while (elapsed < duration - 0.0000001f)
                        {
                            // The last step is clipped so the summed dt equals duration exactly.
                            float dt = Mathf.Min(integrationStep, duration - elapsed);
                            // Advance returns a velocity, so it is multiplied by dt to give
                            // displacement.
                            actual += integrate.Advance(dt, entry, DraratixProjectileRules.WorldScale, 1f) * dt;
                            elapsed += dt;
                        }
                        check.maxIntegrationError = Mathf.Max(check.maxIntegrationError, (actual - expectedDisplacement).magnitude);
                    }
                }
            }
            // 5760 is the total number of rows expected across every reference case, so a missing
            // or short case fails here too.
            check.nativeReferences = check.referenceSamples == 5760
                && check.maxSlotError < 0.00003f
                && check.maxDeltaError < 0.00005f
                && check.maxGravityError < 0.000001f
                && check.maxClockError < 0.001f
                && check.maxYawError < 0.00005f;
            check.stepIntegration = check.maxIntegrationError < 0.0003f;
            // Failing here leaves the body untouched, because nothing has been saved or changed
            // yet.
            if (!(check.parameterValues && check.nativeReferences && check.nativeGravityBounds && check.stepIntegration))
            {
                File.WriteAllText(EvidencePath("moon_vertical_smoke.json"), JsonUtility.ToJson(check, true));
                throw new InvalidOperationException("Moon vertical native reference " + JsonUtility.ToJson(check));
            }
            var cases = new MoonVerticalCase[8];
            var motor = Body.characterMotor;
            var foot = qaSafeFootReady ? qaSafeFoot : Body.footPosition;
            // Everything captured here is written back in the finally block, whatever way the live
            // phase ends.
            float oldGravity = motor.gravityScale, oldAirControl = motor.airControl;
            bool oldLock = TargetLock.Enabled, oldAim = qaAimEnabled;
            CharacterBody oldTarget = TargetLock.Target;
            Vector3 oldPoint = qaAimPoint;
            GameObject floor = null;
            try
            {
                floor = new GameObject("Draratix Moon vertical QA floor");
                floor.layer = LayerIndex.world.intVal;
                // The box is 1 unit thick and centred 29.5 above the foot, so its top surface is
                // at +30, where the ground cases are teleported.
                floor.transform.position = foot + Vector3.up * 29.5f;
                floor.AddComponent<BoxCollider>().size = new Vector3(320f, 1f, 320f);
                // Syncing transforms lets the new collider take part in physics before the first
                // teleport.
                Physics.SyncTransforms();
                // Target lock and inputs are cleared so each Moon aims only at the QA aim point
                // straight ahead.
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                qaAimEnabled = true;
                qaFire = qaHoldThrust = qaHoldBD = false;
                Body.inputBank.moveVector = Vector3.zero;
                qaHeadingMoving = false;
                // Frames 0 to 3 are ground cases and 4 to 7 air cases. Direction is front when
                // frame % 4 < 2, odd frames request a drop, and lateral is -1 at frame 4 and +1 at
                // frame 6. For example, frame 5 is an air, front, drop case with no lateral.
                for (int frame = 0; frame < 8; ++frame)
                {
                    bool air = frame >= 4;
                    var test = cases[frame] = new MoonVerticalCase
                    {
                        direction = frame % 4 < 2 ? "front" : "back",
                        drop = (frame & 1) != 0,
                        startHeight = air ? 10 : 0,
                        lateral = frame == 4 ? -1 : frame == 6 ? 1 : 0
                    };
                    StopWeaponAction();
                    OriginalMotion.Stop();
                    ActionUntil = LandingUntil = nextBoost = 0f;
                    // Air cases start 10 units above the floor with zero gravity, so they stay
                    // airborne while settling.
                    motor.gravityScale = air ? 0f : oldGravity;
                    TeleportWeaponQAFoot(foot + Vector3.up * (30f + test.startHeight));
                    motor.Motor.ForceUnground(air ? 0.12f : 0f);
                    motor.velocity = Vector3.zero;
                    yield return new WaitForFixedUpdate();
                    yield return null;
                    // Ground cases wait up to 3 s to land and then up to 3 s for the landing lock
                    // to clear.
                    if (!air)
                    {
                        float until = Time.time + 3f;
                        while (!motor.isGrounded && Time.time < until) yield return new WaitForFixedUpdate();
                        yield return null;
                        until = Time.time + 3f;
                        while (LandingLocked && Time.time < until) yield return new WaitForFixedUpdate();
                    }
                    if (air) { float until = Time.time + 3f; while (LandingLocked && Time.time < until) yield return new WaitForFixedUpdate(); }
                    // Air cases must start airborne and ground cases grounded, with no landing
                    // lock, or the fixture is invalid.
                    if (air == motor.isGrounded || LandingLocked)
                        throw new InvalidOperationException("Moon vertical QA entry ground/recovery ground=" + motor.isGrounded + " lock=" + LandingLocked);
                    motor.gravityScale = oldGravity;
                    ActionUntil = LandingUntil = nextBoost = 0f;
                    qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                    BoostGauge = 100f;
                    // Air cases enter with a downward and sideways velocity, so the captured
                    // incoming vector is not zero.
                    motor.velocity = air ? new Vector3(2f, -12f, 1f) : Vector3.zero;
                    var incoming = SourceMoonIncoming(motor.velocity, Facing());
                    var start = motor.Motor.TransientPosition;
                    float initialFootY = Body.footPosition.y, maxY = initialFootY, time = Time.time;
                    int contacts = MoonContacts;
                    test.started = ExecuteI(test.direction, test.lateral);
                    var live = moonStartup;
                    if (live == null) throw new InvalidOperationException("Moon vertical instance");
                    // For frame 4 the source slot's y must equal clamp(incoming.y * .94 * .5 -
                    // Gravity * 0.081748426, -6.6, 5). If incoming.y were -12 with Gravity 1.9,
                    // that is about -5.64 - 0.155 = -5.795, inside the range.
                    if (frame == 4) check.airIncomingCaptured = Mathf.Abs(live.SourceSlot.y - Mathf.Clamp(incoming.y * .94f * .5f - DraratixMoonVerticalAssets.Gravity * 0.081748426f, -6.6f, 5f)) < 0.00001f;
                    bool dropRequested = false;
                    float end = Time.time + 8f;
                    // Sampling ends when the move leaves Moon or after 8 s.
                    while (SpecialMoveName == "Moon" && Time.time < end)
                    {
                        yield return new WaitForFixedUpdate();
                        if (SpecialMoveName != "Moon") break;
                        ++test.samples;
                        // Each flag is cleared by the first failing sample and cannot be set
                        // again.
                        test.gravityOwned &= moonGravityOwned && motor.gravityScale == 0f;
                        test.maxWriteError = Mathf.Max(test.maxWriteError, (motor.velocity - LastMoonCombined).magnitude);
                        test.fullVelocityComposed &= (MoonRootWritten + MoonCarryWritten + MoonDriftWritten - LastMoonCombined).magnitude < .003f;
                        maxY = Mathf.Max(maxY, Body.footPosition.y);
                        // The drop is requested once, when the clip reaches frame 16 of 60 Hz,
                        // about 0.267 s.
                        if (test.drop && !dropRequested && OriginalMotion.Elapsed * 60f >= 16f)
                        {
                            dropRequested = true;
                            test.sourceDropBind = RequestMoonDrop();
                        }
                        // Once a bind is seen, the drop must have taken effect and bound exactly
                        // once.
                        if (dropRequested && live.Core.DropBinds > 0) test.sourceDropBind &= moonDropped && live.Core.DropBinds == 1;
                        // Runs once, at frame 4 after tick 12. With the time scale at zero for
                        // 0.12 real seconds, the tick, source slot and position must stay
                        // unchanged. The finally block puts the previous time scale back when the
                        // try block is left.
                        if (frame == 4 && live.Tick >= 12 && !check.pauseFrozen)
                        {
                            int tick = live.Tick;
                            var slot = live.SourceSlot;
                            var held = motor.Motor.TransientPosition;
                            float previous = Time.timeScale;
                            try
                            {
                                Time.timeScale = 0f;
                                yield return new WaitForSecondsRealtime(.12f);
                                check.pauseFrozen = live.Tick == tick && (live.SourceSlot - slot).sqrMagnitude == 0f && (motor.Motor.TransientPosition - held).sqrMagnitude == 0f;
                            }
                            finally { Time.timeScale = previous; }
                        }
                    }
                    // Rise is the highest foot height reached above the starting foot height.
                    test.rise = maxY - initialFootY;
                    test.seconds = Time.time - time;
                    test.distance = Vector3.Dot(motor.Motor.TransientPosition - start, Vector3.forward);
                    // Real movement needs more than 15 fixed-update samples and a rise above 1
                    // unit.
                    test.realMovement = test.samples > 15 && test.rise > 1f;
                    // Exactly one new Moon contact must be counted and the body must end grounded.
                    test.realContact = MoonContacts == contacts + 1 && motor.isGrounded;
                    test.landingPose = SpecialMoveName == "Landing" && ActionClip == "landlong_sht_gnd_fr";
                    test.gravityRestored = !moonGravityOwned && Mathf.Abs(motor.gravityScale - oldGravity) < 0.00001f;
                    if (test.drop) test.sourceDropBind &= live.Core.DropBinds == 1;
                }
                // The three cancel fixtures start 120 units above the foot with distinct gravity
                // multipliers of .6, 1.3 and .8. Each check then proves the cancel restored the
                // fixture's own gravity, not the host value.
                for (int frame = 0; frame < 3; ++frame)
                {
                    StopWeaponAction();
                    OriginalMotion.Stop();
                    ActionUntil = LandingUntil = nextBoost = 0f;
                    float gravity = oldGravity * (frame == 0 ? .6f : frame == 1 ? 1.3f : .8f);
                    motor.gravityScale = gravity;
                    TeleportWeaponQAFoot(foot + Vector3.up * 120f);
                    motor.Motor.ForceUnground(.1f);
                    motor.velocity = Vector3.zero;
                    yield return new WaitForFixedUpdate();
                    qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                    BoostGauge = 100f;
                    if (!ExecuteI("front", 0f)) throw new InvalidOperationException("Moon cancel fixture");
                    // The cancel comes .22 s into the Moon, while it still owns gravity.
                    yield return new WaitForSeconds(.22f);
                    if (frame == 0)
                    {
                        qaHoldBD = true;
                        check.BDCancelRestores = StartBD(KeyCode.L, false) && moonStartup == null && !moonGravityOwned && Mathf.Abs(motor.gravityScale - gravity) < .00001f;
                        qaHoldBD = false;
                        EndBD();
                    }
                    else if (frame == 1) check.stepCancelRestores = StartStep("right") && moonStartup == null && !moonGravityOwned && Mathf.Abs(motor.gravityScale - gravity) < .00001f;
                    else
                    {
                        BeginSourceAction("sub_right", true, false);
                        yield return new WaitForSeconds(.15f);
                        check.weaponCancelRestores = moonStartup == null && !moonGravityOwned && Mathf.Abs(motor.gravityScale - gravity) < .00001f;
                        // Only horizontal velocity is compared with the weapon carry's combined
                        // velocity; the vertical part is ignored.
                        check.movingKUnaffected = weaponCarry != null && WeaponCarryRootComposed
                            && new Vector2(motor.velocity.x - LastCombinedWeaponVelocity.x, motor.velocity.z - LastCombinedWeaponVelocity.z).magnitude < .003f;
                    }
                }
            }
            finally
            {
                // Restores the saved state even if an exception or a fixture failure ended the
                // live phase early.
                qaFire = qaHoldBD = qaHoldThrust = false;
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                motor.gravityScale = oldGravity;
                motor.Motor.ForceUnground(0f);
                TeleportWeaponQAFoot(foot);
                motor.velocity = Vector3.zero;
                TargetLock.Enabled = oldLock;
                TargetLock.Target = oldTarget;
                qaAimEnabled = oldAim;
                qaAimPoint = oldPoint;
                if (floor != null)
                {
                    // Destroy is deferred until the end of the frame, so the object is deactivated
                    // first and the removal check below can already see it.
                    floor.SetActive(false);
                    Destroy(floor);
                }
                check.cleanup = moonStartup == null && weaponCarry == null && !moonGravityOwned && SpecialMoveName == "None";
                check.temporaryFloorRemoved = floor == null || !floor.activeSelf;
                check.hostGravityRestored = motor.gravityScale == oldGravity;
                check.hostAccelerationRestored = Mathf.Abs(motor.airControl - oldAirControl) < .00001f;
                string result = JsonUtility.ToJson(check, true);
                // The closing brace of the check JSON is cut off, and an observedCases array is
                // spliced in before the object is closed again.
                result = result.Substring(0, result.LastIndexOf('}')) + ",\"observedCases\":[";
                bool wrote = false;
                foreach (var test in cases)
                {
                    // Cases left null because the run stopped early are skipped, so the array
                    // holds only cases that were started.
                    if (test == null) continue;
                    if (wrote) result += ",";
                    result += JsonUtility.ToJson(test);
                    wrote = true;
                }
                result += "]}";
                // This writes to the same evidence file as the offline failure path and overwrites
                // it.
                File.WriteAllText(EvidencePath("moon_vertical_smoke.json"), result);
                Debug.Log("[EvsaVel.Playable] MOON_VERTICAL " + result);
            }
        }
    }
}
