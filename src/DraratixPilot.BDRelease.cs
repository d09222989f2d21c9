/*
 * Reads pilot input for a frame-ticked source, turns a stepped release source's per-tick
 * velocities into motor velocities for frames of any length, and runs a scripted sequence that
 * checks that release motion and writes its findings to a JSON file. A release starts in
 * BeginOriginalBDRelease, which captures the motor velocity into a new source.
 * TryBDReleaseVelocity then advances it at 60 ticks per second on each call until it ends as a
 * completion or a cancel. bdRelease and bdReleaseRemainder are the shared state, and the counters
 * BDReleaseBegins, Cancels, Completions and Writes let the coroutines confirm which path ran.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using AK.Wwise;
using Rewired;
using BepInEx;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Fills the source's input mask and camera yaw from one of three inputs. Scripted turn
        /// values win first, then the responsive move request while QA-controlled and not sampling
        /// traversal, and otherwise the live direction keys with the scene camera.
        /// </summary>
        void ReadOriginalBDLoopInput(DraratixBDNormalSource source)
        {
            Vector3 camera;
            int mask;
            if (qaBDTurnInput) { mask = qaBDTurnMask; camera = qaBDTurnCamera; }
            else if (QAControlling && !qaTraversalSample)
            {
                camera = ResponsiveMoveRequest();
                // Any meaningful move request becomes the single mask bit 4 and carries no other
                // direction bits.
                mask = camera.sqrMagnitude > 0.05f ? 4 : 0;
            }
            else
            {
                int direction = DirectionMask(2);
                // Direction bits 1, 2, 4 and 8 map to mask bits 4, 8, 16 and 32. For example,
                // direction 5 (bits 1 and 4) gives 4 | 16 = 20.
                mask = ((direction & 1) != 0 ? 4 : 0) |
                    ((direction & 2) != 0 ? 8 : 0) |
                    ((direction & 4) != 0 ? 16 : 0) |
                    ((direction & 8) != 0 ? 32 : 0);
                LocalUser user = LocalUserManager.GetFirstLocalUser();
                Camera sceneCamera = user == null || user.cameraRigController == null ? null : user.cameraRigController.sceneCam;
                // Without a local user, camera rig or scene camera, the body heading stands in for
                // the camera direction.
                camera = sceneCamera == null ? BodyHeading : sceneCamera.transform.forward;
                // With no key held but a move vector still in the input bank, that vector is used
                // as a forward press (mask 4) and as the camera direction.
                if (direction == 0 && Body.inputBank.moveVector.sqrMagnitude > 0.05f) { mask = 4; camera = Body.inputBank.moveVector; }
            }
            camera.y = 0f;
            // A vertical or zero camera vector falls back to the steering forward, so the yaw
            // below comes out as zero.
            if (camera.sqrMagnitude < .001f) camera = BDSteeringForward;
            source.InputMask = mask;
            // The yaw is minus the signed angle about up from the steering forward to the camera,
            // in hundredths of a degree. A camera turned 90 degrees to the right (SignedAngle +90)
            // gives -9000.
            source.CameraYaw = Mathf.RoundToInt(-Vector3.SignedAngle(BDSteeringForward, camera, Vector3.up) * 100f);
        }
        void RecordBDTurnQA(float dt)
        {
            // A sample is recorded only while a capture path exists. The age stored is the total
            // before this dt is added, so the first sample has the age held before it.
            if (captureBDTurnPath == null) return;
            captureBDTurnPath.trace.Add(new BDTurnSample
            {
                dt = dt, age = bdTurnQAAge, tick = NormalBDSource.Tick,
                forward = BDSteeringForward, root = BDLastRoot, thrust = BDLastThrust, written = BDLastWritten
            });
            bdTurnQAAge += dt;
        }
        Vector3 NativeTurnThrustAverage(int mask, double start, double duration)
        {
            // Mask 32 picks case 15, mask 16 picks case 14, and any other mask picks case 13.
            int index = mask == 32 ? 15 : mask == 16 ? 14 : 13;
            DraratixBDTurnData.Row[] rows = DraratixBDTurnData.Cases[index].rows;
            double end = start + duration;
            Vector3 total = Vector3.zero;
            // Averages the table velocity over [start, start + duration) in seconds, where row n
            // covers [n/60, (n+1)/60). For start .01 and duration .02, row 0 is weighted by .00667
            // and row 1 by .01333, then the sum is divided by .02.
            while (end - start > 1e-8)
            {
                // The 1e-6 nudge keeps a start that sits on a tick boundary, but lands just below
                // it in floating point, from being counted in the previous row.
                int source = (int)Math.Floor(start * 60d + 1e-6);
                double next = Math.Min(end, (source + 1d) / 60d);
                // If rounding leaves a zero-width slice, start jumps to the next boundary so the
                // loop still moves forward.
                if (next <= start + 1e-9) { start = (source + 1d) / 60d; continue; }
                // Times past the end of the table reuse the last row.
                Vector3 v = rows[Math.Min(source, rows.Length - 1)].velocity;
                // The x component is mirrored and the vertical component dropped before weighting.
                v.x = -v.x;
                v.y = 0f;
                total += v * (float)(next - start);
                start = next;
            }
            // The same factor divides the captured velocity in BeginOriginalBDRelease and
            // multiplies it back in TryBDReleaseVelocity.
            return total * (7.9011316f / (float)duration);
        }
        IEnumerator PrepareBDTurnFlight(Vector3 foot)
        {
            ResetBDTransitionFixture();
            Visual.CommonMoveIntentQA = -1;
            qaBDTurnInput = false;
            // Zero gravity keeps the body hovering at the teleport point while the frames below
            // pass.
            Body.characterMotor.gravityScale = 0f;
            TeleportHelper.TeleportBody(Body, foot - Vector3.up * .1f);
            Body.characterMotor.Motor.ForceUnground(.1f);
            Body.characterMotor.velocity = Vector3.zero;
            // Five fixed steps, each followed by an end of frame, pass before any heading or hold
            // input is set.
            for (int i = 0; i < 5; i++) { yield return new WaitForFixedUpdate(); yield return new WaitForEndOfFrame(); }
            qaHoldBD = qaHeadingMoving = true;
            qaHeadingVector = Vector3.forward;
            Body.inputBank.moveVector = Vector3.forward;
            Body.characterDirection.forward = Body.characterDirection.moveVector = Vector3.forward;
            qaBDTurnInput = true;
            qaBDTurnCamera = Vector3.forward;
            // Mask 16 with a forward camera leaves the scripted turn input straight ahead until a
            // caller changes these fields.
            qaBDTurnMask = 16;
        }
        public void CaptureNativeRunIntent()
        {
            // Without local input the intent is simply cleared, so no new start is counted.
            if (!LocalInput()) { nativeRunInput = false; return; }
            // Run intent needs the pilot to be not overheated, not landing-locked, grounded and
            // past ActionUntil, plus a horizontal move longer than 0.1.
            bool nativeReady = !Overheated && !LandingLocked && Body.characterMotor.isGrounded &&
                Time.time >= ActionUntil;
            Vector3 move = ResponsiveMoveRequest();
            move.y = 0f;
            bool require = nativeReady && move.sqrMagnitude > .01f;
            // Only the rising edge records a heading and increments the serial, so holding the
            // move does not count again.
            if (require && !nativeRunInput)
            {
                // The angle is kept in degrees rounded to hundredths. A move pointing to the
                // body's right gives -90.00.
                NativeRunStartHeading = Mathf.RoundToInt(
                    -Vector3.SignedAngle(BodyHeading, move, Vector3.up) * 100f) * .01f;
                NativeRunStartSerial++;
            }
            nativeRunInput = require;
        }
        void CaptureNativeBDStart(Vector3 direction)
        {
            direction.y = 0f;
            // A horizontal direction shorter than 0.001 records a heading of 0. The serial below
            // still increments in that case.
            NativeBDStartHeading = direction.sqrMagnitude < 1e-6f ? 0f :
                Mathf.RoundToInt(-Vector3.SignedAngle(BodyHeading, direction, Vector3.up) * 100f) * .01f;
            NativeBDStartSerial++;
        }
        public bool BDReleaseActive { get { return bdRelease != null; } }
        /// <summary>
        /// Reports -1 when no release is running.
        /// </summary>
        public int BDReleaseTick { get { return bdRelease == null ? -1 : bdRelease.Tick; } }
        void BeginOriginalBDRelease()
        {
            // Cancelling first means an overlapping begin counts one cancel and starts from a zero
            // remainder.
            CancelOriginalBDRelease();
            BDReleaseCaptured = Body.characterMotor.velocity;
            // The source is built from the captured velocity divided by the shared scale factor.
            bdRelease = new DraratixBDReleaseSource(BDReleaseCaptured / 7.9011316f);
            // Each new VM gets its own subscription, so a dropped source takes its handler with
            // it.
            bdRelease.VM.ObserveSyscall += ObserveOriginalEffect;
            bdRelease.Enter();
            bdReleaseRemainder = 0f;
            BDReleaseBegins++;
        }
        void CancelOriginalBDRelease()
        {
            // A cancel is counted only when a source existed. Calling this with nothing running
            // only zeroes the remainder.
            if (bdRelease != null) BDReleaseCancels++;
            bdRelease = null;
            bdReleaseRemainder = 0f;
        }
        public bool TryBDReleaseVelocity(float dt, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (bdRelease == null) return false;
            // Any of these conditions ends the release as a cancel: grounding, overheat, active
            // root motion, a clip other than the release clip, or firing a back-turn shot.
            if (Body.characterMotor.isGrounded || Overheated || OriginalMotion.IsRootActive ||
                ActionClip != "boostend_sht_gnd_fr" || (Firing && IsBackTurnShot))
            {
                // Whether root motion is active is read before the cancel. Air momentum is kept
                // only when root motion is not driving the body.
                bool preserveMomentum = !OriginalMotion.IsRootActive;
                CancelOriginalBDRelease();
                if (preserveMomentum) OriginalMotion.PreserveAirMomentum();
                return false;
            }
            // A source that reports Ready ends as a completion. ActionUntil is set to now, so no
            // action lock remains, and the current air momentum is kept.
            if (bdRelease.Ready)
            {
                bdRelease = null;
                BDReleaseCompletions++;
                ActionUntil = Time.time;
                OriginalMotion.PreserveAirMomentum();
                return false;
            }
            // Each write extends the action lock to at least two frames ahead, so it lapses soon
            // after writes stop.
            ActionUntil = Mathf.Max(ActionUntil, Time.time + dt * 2f);
            float remaining = dt;
            Vector3 loaded = Vector3.zero;
            // Integrates the source's per-tick velocity over dt, splitting at tick boundaries.
            // bdReleaseRemainder is the fraction of the current 1/60 s tick already used, carried
            // between calls. With a remainder of .5 and dt of 1/60, half a tick uses the old
            // velocity, one Step runs, and half uses the new one, leaving .5.
            while (remaining > 1e-6f)
            {
                float step = Mathf.Min(remaining, (1f - bdReleaseRemainder) / 60f);
                loaded += bdRelease.Velocity * step;
                bdReleaseRemainder += step * 60f;
                remaining -= step;
                // The .99999 threshold absorbs float error so that a full tick still triggers a
                // Step.
                if (bdReleaseRemainder >= .99999f)
                {
                    bdReleaseRemainder = 0f;
                    bdRelease.Step(Visual.NativeBDReleaseComplete);
                }
            }
            // Dividing the integrated displacement by dt gives the frame's average velocity,
            // rescaled by the factor divided out at begin. Max guards against a zero dt.
            velocity = loaded * (7.9011316f / Mathf.Max(dt, 1e-6f));
            BDReleaseLastWritten = velocity;
            BDReleaseWrites++;
            RecordBDReleaseQA(dt, velocity);
            return true;
        }
        void RecordBDReleaseQA(float dt, Vector3 velocity)
        {
            // Samples are only taken while the release capture flag is set. Each sample holds both
            // the written velocity and the motor's velocity for comparison.
            if (!captureReleaseQA) return;
            releaseQATrace.Add(new BDReleaseSample
            {
                dt = dt, age = releaseQAAge, tick = BDReleaseTick, poseComplete = Visual.NativeBDReleaseComplete,
                velocity = velocity, motor = Body.characterMotor.velocity
            });
            releaseQAAge += dt;
        }
        float ReferenceReleaseAverage(double begin, double duration)
        {
            double end = begin + duration;
            double total = 0d;
            // Case 9 of the release reference supplies the per-tick rows.
            Vector3[] rows = DraratixBDReleaseReference.Cases[9].velocities;
            while (end - begin > 1e-8)
            {
                int source = (int)Math.Floor(begin * 60d + 1e-6);
                double next = Math.Min(end, (source + 1d) / 60d);
                if (next <= begin + 1e-9) { begin = (source + 1d) / 60d; continue; }
                // Inside the table a tick contributes its x divided by 3. Past the end it
                // contributes .99 to the power of (tick + 1), so tick 100 gives .99^101.
                float row = source < rows.Length ? rows[source].x / 3f :
                    (float)Math.Pow(.99f, source + 1);
                total += (next - begin) * row;
                begin = next;
            }
            // The result is the time-weighted mean over the window, using the same slicing as
            // NativeTurnThrustAverage.
            return (float)(total / duration);
        }
        IEnumerator WarmBDRelease()
        {
            // Every warm-up starts from a reset, so each caller gets a fresh release entered from
            // a held BD.
            ResetBDTransitionFixture();
            Visual.CommonMoveIntentQA = -1;
            nextBoost = 0f;
            Body.characterMotor.gravityScale = 0f;
            TeleportHelper.TeleportBody(Body, releaseQAFoot - Vector3.up * .1f);
            Body.characterMotor.Motor.ForceUnground(.1f);
            Body.characterMotor.velocity = Vector3.zero;
            for (int i = 0; i < 3; i++) { yield return new WaitForFixedUpdate(); yield return new WaitForEndOfFrame(); }
            qaHeadingMoving = qaHoldBD = true;
            qaHeadingVector = Vector3.forward;
            Body.characterDirection.forward = Body.characterDirection.moveVector = Vector3.forward;
            Body.inputBank.moveVector = Vector3.forward;
            qaAimEnabled = true;
            qaAimPoint = Body.corePosition + Vector3.forward * 150f;
            // A refused start ends the warm-up by throwing, as does a release that never becomes
            // active within 0.4 s of letting go.
            if (!StartBD(KeyCode.L, false)) throw new InvalidOperationException("BD release fixture start refused");
            // The BD is held for 0.55 s before release.
            yield return new WaitForSeconds(.55f);
            qaHoldBD = false;
            float deadline = Time.time + .4f;
            while (!BDReleaseActive && Time.time < deadline) yield return null;
            if (!BDReleaseActive) throw new InvalidOperationException("Actual BD key-release route did not enter recovery");
        }
        IEnumerator BDReleaseSmoke()
        {
            // The values saved here are restored in the finally block, whichever phase fails.
            BDReleaseCheck m = new BDReleaseCheck();
            CharacterMotor motor = Body.characterMotor;
            Vector3 foot = Body.footPosition;
            float gravity = motor.gravityScale;
            bool locked = TargetLock.Enabled;
            CharacterBody target = TargetLock.Target;
            int immune = Body.GetBuffCount(RoR2.RoR2Content.Buffs.Immune);
            Inventory inv = Body.inventory;
            ItemDef item = DLC4Content.Items.IgnoreMapZonesUntilRemoval;
            int originalItem = inv.GetItemCountPermanent(item);
            bool given = false;
            GameObject floor = null;
            try
            {
                // Offline replay: each reference case builds a source from its incoming velocity
                // and compares tick, four globals and velocity row by row. Row 0 is checked before
                // any Step, and steps after doneAt are told the pose is complete.
                foreach (DraratixBDReleaseReference.Case source in DraratixBDReleaseReference.Cases)
                {
                    DraratixBDReleaseSource v = new DraratixBDReleaseSource(source.incoming);
                    v.Enter();
                    for (int i = 0; i < source.state.Length; i++)
                    {
                        if (i > 0) v.Step(i >= source.doneAt);
                        int[] expected = source.state[i];
                        int[] actual = new[] { v.Tick, v.VM.Globals[171], v.VM.Globals[154], v.VM.Globals[12],
                            v.VM.Globals[246] };
                        for (int field = 0; field < actual.Length; field++)
                        {
                            m.sourceReferences &= actual[field] == expected[field];
                            m.sourceStateValues++;
                        }
                        m.maxReferenceVelocityError = Mathf.Max(m.maxReferenceVelocityError,
                            (v.Velocity - source.velocities[i]).magnitude);
                        m.finite &= !float.IsNaN(v.Velocity.sqrMagnitude) && !float.IsInfinity(v.Velocity.sqrMagnitude);
                        m.sourceRows++; m.sourceVectorValues += 3;
                    }
                    // Each case must report exactly one capture and 48 scales.
                    m.sourceCaptureScaleCommands &= v.Captures == 1 && v.Scales == 48;
                    m.sourceCases++;
                }
                // Source references also fail if any velocity differs by 1e-5 or more.
                m.sourceReferences &= m.maxReferenceVelocityError < .00001f;
                ResetBDTransitionFixture();
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                Body.AddBuff(RoR2.RoR2Content.Buffs.Immune);
                inv.GiveItemPermanent(item, 1);
                // given makes the finally block remove exactly the one item added here.
                given = true;
                releaseQAFoot = BDClearQAOrigin(foot);
                motor.gravityScale = 0f;
                TeleportHelper.TeleportBody(Body, releaseQAFoot - Vector3.up * .1f);
                motor.Motor.ForceUnground(.1f);
                motor.velocity = Vector3.zero;
                for (int i = 0; i < 5; i++) { yield return new WaitForFixedUpdate(); yield return new WaitForEndOfFrame(); }
                Vector3 measured = motor.Motor.TransientPosition - Vector3.up * motor.capsuleHeight * .5f;
                // The air fixture needs the measured foot within 0.5 of the target, the motor
                // ungrounded, and no world geometry hit by a capsule swept 60 units forward.
                m.airFixture = Vector3.Distance(measured, releaseQAFoot) < .5f && !motor.isGrounded &&
                    !Physics.CapsuleCast(measured + Vector3.up * 10f,
                    measured - Vector3.up * 2f, Mathf.Max(1f, Body.bestFitActualRadius), Vector3.forward,
                    out RaycastHit hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                if (!m.airFixture) throw new InvalidOperationException("BD release airborne fixture invalid");
                yield return WarmBDRelease();
                Visual.RefreshPilotPose(true);
                // The release pose check needs common state 31 and the release clip name.
                m.nativeReleasePose = Visual.NativeCommonState == 31 &&
                    Visual.PublishedPilotClip.Contains("boostend_sht_gnd_fr");
                yield return new WaitForEndOfFrame();
                int tick = BDReleaseTick, writes = BDReleaseWrites;
                // With time scale 0 for 0.06 s of real time, neither the tick nor the write count
                // may change.
                Time.timeScale = 0f;
                yield return new WaitForSecondsRealtime(.06f);
                m.pauseFrozen = BDReleaseTick == tick && BDReleaseWrites == writes;
                Time.timeScale = 1f;
                ResetBDTransitionFixture();
                yield return WarmBDRelease();
                captureReleaseQA = false;
                EndBD();
                m.captured = BDReleaseCaptured;
                releaseQAAge = 0f;
                releaseQATrace.Clear();
                // The trace starts empty with age 0, after EndBD has run with capture off, and
                // BDReleaseCaptured is copied for comparison.
                captureReleaseQA = true;
                int completed = BDReleaseCompletions;
                Vector3 start = motor.Motor.TransientPosition;
                float deadline = Time.time + 2f;
                // Runs until the release ends or 2 s pass. Each fixed step compares the last
                // written horizontal velocity with the motor's.
                while (BDReleaseActive && Time.time < deadline)
                {
                    yield return new WaitForFixedUpdate();
                    if (BDReleaseActive && releaseQATrace.Count > 0)
                    {
                        Vector3 intended = BDReleaseLastWritten;
                        Vector3 applied = motor.velocity;
                        m.maxMotorVelocityError = Mathf.Max(m.maxMotorVelocityError,
                            new Vector2(intended.x - applied.x, intended.z - applied.z).magnitude);
                    }
                }
                captureReleaseQA = false;
                m.trace.AddRange(releaseQATrace);
                m.samples = m.trace.Count;
                m.naturalCompleted = BDReleaseCompletions - completed;
                double time = 0; foreach (BDReleaseSample sample in m.trace)
                {
                    // Each sample's expected velocity is the captured velocity times the reference
                    // mean over that sample's own time window. y is copied over, so only x and z
                    // are compared.
                    float reference = ReferenceReleaseAverage(time, sample.dt); time += sample.dt;
                    Vector3 integrated = m.captured * reference; integrated.y = sample.velocity.y;
                    m.maxIntegratedVelocityError = Mathf.Max(m.maxIntegratedVelocityError,
                        new Vector2(integrated.x - sample.velocity.x, integrated.z - sample.velocity.z).magnitude);
                    // Vertical speed must stay within 1e-4 of the captured y for every sample.
                    m.verticalPreserved &= Mathf.Abs(sample.velocity.y - m.captured.y) < .0001f;
                    m.expectedSlide += new Vector2(sample.velocity.x, sample.velocity.z).magnitude * sample.dt;
                }
                Vector3 traveled = motor.Motor.TransientPosition - start;
                m.slide = new Vector2(traveled.x, traveled.z).magnitude;
                // The measured horizontal slide must exceed 75% of the summed speed times dt and
                // stay under that sum plus 1.5.
                m.actualSlide = m.slide > m.expectedSlide * .75f && m.slide < m.expectedSlide + 1.5f;
                // Decay passes with at least 8 samples and both velocity errors under 3e-4.
                m.sourceDecay = m.samples >= 8 && m.maxIntegratedVelocityError < .0003f &&
                    m.maxMotorVelocityError < .0003f;
                yield return new WaitForEndOfFrame();
                Visual.RefreshPilotPose(true);
                // Natural recovery needs exactly one completion and a pose that has left state 31.
                m.naturalRecovery = !BDReleaseActive && m.naturalCompleted == 1 && Visual.NativeCommonState != 31;
                yield return WarmBDRelease();
                int begins = BDReleaseBegins, rounds = Rounds;
                writes = BDReleaseWrites;
                mainAmmo = 150; mainReload = 0f; qaFire = true;
                yield return new WaitForSeconds(.15f);
                qaFire = false;
                m.mainRounds = Rounds - rounds;
                // Main fire must give at least 4 rounds in 0.15 s without beginning a new release,
                // while writes continue.
                m.mainAccepted = m.mainRounds >= 4 && BDReleaseBegins == begins && BDReleaseWrites > writes;
                yield return WarmBDRelease();
                begins = BDReleaseBegins; tick = BDReleaseTick; int missiles = MissilesFired;
                missileAmmo = 40; missileReload = nextMissile = 0f; FireOrdinaryMicro();
                yield return new WaitForSeconds(.03f);
                // One micro missile must fire while the same release stays active and its tick
                // does not go back.
                m.ordinaryUParallel = MissilesFired == missiles + 1 && BDReleaseActive &&
                    BDReleaseBegins == begins && BDReleaseTick >= tick;
                string[] actions = { "I", "step", "BD", "hurt" };
                foreach (string action in actions)
                {
                    yield return WarmBDRelease();
                    yield return new WaitForSeconds(.03f);
                    // Each cancel route starts from a fresh release 0.03 s in and records
                    // horizontal speed before and after.
                    BDReleaseCancelRow row = new BDReleaseCancelRow { action = action,
                        beforeSpeed = new Vector2(motor.velocity.x, motor.velocity.z).magnitude };
                    if (action == "I") { row.accepted = ExecuteI("left", -1f);
                        row.inheritedSpeed = OriginalMotion.InheritedSideCarry.magnitude; }
                    else if (action == "step") row.accepted = StartStep("right");
                    else if (action == "BD") row.accepted = StartBD(KeyCode.L, false);
                    else { BeginOriginalReaction(667, 202, 0); row.accepted = Visual.OriginalReactionActive; }
                    row.afterSpeed = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
                    row.sourceCleared = !BDReleaseActive;
                    writes = BDReleaseWrites;
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForFixedUpdate();
                    // After a cancel, two fixed steps must pass with no further writes.
                    row.noExtraWrites = BDReleaseWrites == writes;
                    m.allCancels &= row.accepted && row.sourceCleared && row.noExtraWrites &&
                        (action != "I" || row.inheritedSpeed > row.beforeSpeed * .4f);
                    m.cancels.Add(row);
                }
                yield return WarmBDRelease();
                floor = new GameObject("Owned BD release contact fixture");
                floor.layer = LayerIndex.world.intVal;
                // A temporary 100 by 100 world-layer box 2.5 below the feet gives the fall
                // something to land on.
                floor.transform.position = Body.footPosition - Vector3.up * 2.5f;
                floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
                Physics.SyncTransforms();
                motor.gravityScale = 1f;
                Vector3 falling = motor.velocity;
                falling.y = -12f;
                motor.velocity = falling;
                deadline = Time.time + 2f;
                while (!motor.isGrounded && Time.time < deadline) yield return new WaitForFixedUpdate();
                // One extra step lets the grounding cancel happen before writes are snapshotted
                // for the final step.
                yield return new WaitForFixedUpdate();
                writes = BDReleaseWrites;
                yield return new WaitForFixedUpdate();
                m.landingStops = motor.isGrounded && !BDReleaseActive && BDReleaseWrites == writes;
                // Nulling the floor stops the finally block from destroying it a second time.
                floor.SetActive(false); Object.Destroy(floor); floor = null;
                yield return WarmBDRelease();
                // Emptying BoostGauge with a release running must, within two fixed steps, end it
                // and leave pose state 31.
                BoostGauge = 0f;
                yield return new WaitForFixedUpdate(); yield return new WaitForFixedUpdate();
                Visual.RefreshPilotPose(true);
                m.overheatStops = !BDReleaseActive && Visual.NativeCommonState != 31;
                // Re-entry starts and immediately ends a BD. After one step the new release must
                // be running, not Ready, and in state 31.
                BoostGauge = 100f; ResetBDTransitionFixture(); StartBD(KeyCode.L, false);
                qaHoldBD = false; EndBD(); yield return new WaitForFixedUpdate();
                Visual.RefreshPilotPose(true);
                m.reentryHasNoStaleCompletion = BDReleaseActive && bdRelease != null && !bdRelease.Ready &&
                    Visual.NativeCommonState == 31;
                m.shaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
            }
            finally
            {
                Time.timeScale = 1f;
                captureReleaseQA = false;
                qaAimEnabled = false;
                ResetBDTransitionFixture();
                Visual.CommonMoveIntentQA = -1;
                motor.gravityScale = gravity;
                TargetLock.Enabled = locked;
                TargetLock.Target = target;
                TeleportHelper.TeleportBody(Body, foot - Vector3.up * .1f);
                motor.velocity = Vector3.zero;
                if (floor != null) { floor.SetActive(false); Object.Destroy(floor); }
                // The loops below add or remove one Immune stack at a time until the count matches
                // the saved one.
                while (Body.GetBuffCount(RoR2.RoR2Content.Buffs.Immune) > immune)
                    Body.RemoveBuff(RoR2.RoR2Content.Buffs.Immune);
                while (Body.GetBuffCount(RoR2.RoR2Content.Buffs.Immune) < immune)
                    Body.AddBuff(RoR2.RoR2Content.Buffs.Immune);
                if (given) inv.RemoveItemPermanent(item, 1);
                m.mapBoundsItemRestored = inv.GetItemCountPermanent(item) == originalItem;
                m.cleanup = !BDReleaseActive;
                // The findings are written even when a phase threw, because the write sits in
                // finally.
                File.WriteAllText(EvidencePath("bd_release_smoke.json"), Visual.NativeTransitionJson(m));
            }
        }
        /// <summary>
        /// Stops weapon action, motion and reactions and clears the hold, fire and heading flags.
        /// It also zeroes the timers, refills the gauge to 100, and clears move and jump input.
        /// CommonMoveIntentQA ends at 0, which the callers above then set to -1.
        /// </summary>
        void ResetBDTransitionFixture()
        {
            StopWeaponAction(); OriginalMotion.Stop(); Visual.CancelOriginalReaction();
            qaFire = qaHoldBD = qaHeadingMoving = Firing = mainBurst = false;
            qaTraversalSample = false;
            ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
            Body.inputBank.moveVector = Vector3.zero;
            Body.inputBank.jump.PushState(false); jumpRequested = false;
            Visual.CommonMoveIntentQA = 0;
        }
    }
}
