/*
 * Runs in-game smoke checks as coroutines on the pilot and writes each result as JSON evidence,
 * next to the per-frame BD velocity integration those checks measure. MainFlightSmoke compares
 * loaded flight tables and mesh data with fixed expected values, then launches live rounds at a
 * placed target to measure homing turn, guidance end and cone rejection. CombatEffectsSmoke reads
 * effect counters as they stand when it runs, then lifts the body to show the awakening effect and
 * takes a screenshot. BDSpeedSmoke replays the BD source against its reference table, drives a
 * real BD start through AddBDSourceVelocity, and checks each traced frame against
 * NativeBDReferenceDisplacement before restoring the body in a finally block. BeginBDPace has to
 * run before AddBDSourceVelocity, which throws if bd is set and no source exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Text;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot {
        IEnumerator MainFlightSmoke() {
            var result = new MainFlightCheck();
            // Load runs before the native case count and error values are read; the trajectory
            // flag passes only with exactly 500 cases and both errors under their tolerances.
            DraratixMainFlightRules.Load();
            result.nativeCases = DraratixMainFlightRules.NativeCases;
            result.nativeDirectionError = DraratixMainFlightRules.DirectionError;
            result.nativePositionError = DraratixMainFlightRules.PositionError;
            result.nativeTrajectoryMatches =
                result.nativeCases == 500 && result.nativeDirectionError < 0.0001f &&
                result.nativePositionError < 0.02f;
            // All four array lengths must match, so an asset under the same key with different
            // vertex, index, UV or color counts fails the geometry check.
            var mesh = DraratixCombatAssets.Meshes[3807902873];
            result.sourceMeshVertices = mesh.positions.Length;
            result.sourceMeshIndices = mesh.indices.Length;
            result.originalGeometryLoaded =
                result.sourceMeshVertices == 161 && result.sourceMeshIndices == 396 &&
                mesh.uv.Length == 161 && mesh.colors.Length == 161;
            var source = DraratixProjectileRules.Rows[4185823173];
            // Radius and range are table values times WorldScale, and they are compared with fixed
            // world-unit expectations at very tight tolerances.
            result.radius = DraratixMainFlightRules.Radii[4185823173] * DraratixProjectileRules.WorldScale;
            result.range = source.range * DraratixProjectileRules.WorldScale;
            result.originalRadius = Mathf.Abs(result.radius - 0.26337105f) < 0.00001f;
            result.originalRange = Mathf.Abs(result.range - 263.37106f) < 0.0001f;
            var ballistic = GetComponent<DraratixBallistics>();
            var original = DraratixSourceWeapons.Shots[4185823173];
            Vector3 origin = Body.corePosition + Vector3.up * 100f;
            // Each pass overwrites origin, so if no height gives a clear path the probes below
            // fire from the 800 height and clearFlightCorridor stays false, which also fails
            // homingEnds.
            foreach (float height in new float [] { 100f, 200f, 400f, 800f }) {
                origin = Body.corePosition + Vector3.up * height;
                // The endpoint is 105 units out on a heading turned 30 degrees about the vertical,
                // the same spot the target is placed at below, so the corridor tested is the one
                // the guided round flies.
                Vector3 displaced = origin + Quaternion.Euler(0f, 30f, 0f) *
                    Vector3.forward * 105f;
                if (MainFlightPathClear(origin, displaced, original.key, result.radius)) {
                    result.clearFlightCorridor = true;
                    result.probeHeight = height;
                    break;
                }
            }
            // Impacts is sampled before launch so the difference taken after the guidance window
            // counts only this probe round's hits.
            int impactsBefore = ballistic.Impacts;
            Transform target = new GameObject(
                "DraratixQAWeakHomingTarget").transform;
            target.position = origin + Quaternion.Euler(0f, 30f, 0f) *
                Vector3.forward * 105f;
            // Weapon action, motion and live rounds are stopped first so the ballistic Last*
            // readings come from this launch alone.
            StopWeaponAction();
            OriginalMotion.Stop();
            ballistic.Clear();
            // The round leaves along world forward with the target 30 degrees off; after 0.2 s its
            // heading must have turned between 5 and 16 degrees, turned toward the target but only
            // part way.
            ballistic.Launch(origin, Vector3.forward, original.initialSpeed, 0f, false,
                original.key, null, target);
            yield return new WaitForSeconds(0.2f);
            result.actualTurn = Vector3.Angle(Vector3.forward, ballistic.LastLiveDirection);
            result.actualWeakHoming = result.actualTurn > 5f && result.actualTurn < 16f;
            result.noTargetSwitch = ballistic.LastInitialTarget == target;
            // -1 marks that guidance never ended inside the window, and it then fails the 40 to 73
            // age test.
            result.endGuidanceAge = -1;
            // Polls once per physics step for up to 1.3 s while rounds are live, recording the
            // source age at the first step where LastGuidance reads false.
            float endUntil = Time.time + 1.3f;
            while (Time.time < endUntil && ballistic.ActiveRounds > 0) {
                if (!ballistic.LastGuidance) {
                    result.endGuidanceAge = ballistic.LastSourceAge;
                    break;
                }
                yield return new WaitForFixedUpdate();
            }
            result.impactsDuringGuidanceProbe = ballistic.Impacts - impactsBefore;
            result.lastProbeAge = ballistic.LastSourceAge;
            // homingEnds needs a clear corridor, no impacts during the probe, and guidance ending
            // at a source age above 40 and at most 73.
            result.homingEnds = result.clearFlightCorridor &&
                result.impactsDuringGuidanceProbe == 0 &&
                result.endGuidanceAge > 40 && result.endGuidanceAge <= 73;
            ballistic.Clear();
            // Second probe puts the target 71 degrees off; the heading must stay within 0.001
            // degrees of forward, so a target that far off is not steered toward.
            target.position = origin + Quaternion.Euler(0f, 71f, 0f) *
                Vector3.forward * 105f;
            ballistic.Launch(origin, Vector3.forward, original.initialSpeed, 0f, false,
                original.key, null, target);
            yield return new WaitForSeconds(0.2f);
            result.coneRejectsOutside = Vector3.Angle(Vector3.forward,
                ballistic.LastLiveDirection) < 0.001f;
            ballistic.Clear();
            // Third probe has no target at all; the heading must stay forward and LastGuidance
            // must be false.
            ballistic.Launch(origin, Vector3.forward, original.initialSpeed, 0f, false,
                original.key, null, null);
            yield return new WaitForSeconds(0.2f);
            result.freeAimStraight = Vector3.Angle(Vector3.forward,
                ballistic.LastLiveDirection) < 0.001f && !ballistic.LastGuidance;
            ballistic.Clear();
            Destroy(target.gameObject);
            // The pretty-printed result goes to the evidence file and a compact copy to the log
            // under a fixed tag.
            File.WriteAllText(EvidencePath("main_original_flight_smoke.json"),
                JsonUtility.ToJson(result, true));
            Debug.Log("[EvsaVel.Playable] MAIN_ORIGINAL_FLIGHT " +
                JsonUtility.ToJson(result));
        }

        IEnumerator CombatEffectsSmoke() {
            var result = new CombatEffectsCheck();
            var effects = GetComponent<DraratixCombatEffects>();
            result.meshes = DraratixCombatAssets.Meshes.Count;
            result.textures = DraratixCombatAssets.Textures.Count;
            // Asset counts are lower bounds, so loading extra meshes or textures still passes.
            result.sourceAssetsLoaded = result.meshes >= 20 && result.textures >= 25;
            result.muzzlePulses = effects.MuzzlePulses;
            result.hitPulses = effects.HitPulses;
            result.blastPulses = effects.BlastPulses;
            result.awakeningPulses = effects.AwakeningPulses;
            result.stepPulses = effects.StepPulses;
            // The pulse counters are read as they stand, so these flags reflect only firing, hits,
            // awakening and steps that happened before this call; muzzle needs more than 10 and
            // blast at least 10.
            result.muzzleFromActualMain = result.muzzlePulses > 10;
            result.impactFromActualProjectile = result.hitPulses > 0;
            result.blastFromActualAwakening = result.blastPulses >= 10;
            result.awakeningEntryEffect = result.awakeningPulses > 0;
            result.stepEffect = result.stepPulses > 0;
            var traversal = GetComponent<DraratixTraversalEffects>();
            // A missing traversal component counts as a failed trail check rather than throwing.
            result.centerBoostTrail = traversal != null && traversal.CenterTrailFrames > 0;
            // Foot position, gravity scale and lock state are saved here and put back after the
            // screenshot.
            Vector3 originalFoot = Body.footPosition;
            float originalGravity = Body.characterMotor.gravityScale;
            bool originalLock = TargetLock.Enabled;
            TargetLock.Enabled = false;
            // Zero gravity plus ForceUnground keeps the body hanging 20 units above its start
            // while the awakening effect plays.
            Body.characterMotor.gravityScale = 0f;
            TeleportHelper.TeleportBody(Body, originalFoot + Vector3.up * 20f);
            Body.characterMotor.velocity = Vector3.zero;
            Body.characterMotor.Motor.ForceUnground(2f);
            // awakeUntil opens a 2 s awakening window; the aura is read at 0.8 s, inside it, and
            // setting it to 0 below ends the window early.
            awakeUntil = Time.time + 2f;
            yield return new WaitForSeconds(0.8f);
            // Waiting for end of frame makes the aura reading and the screenshot come from a frame
            // that has been rendered.
            yield return new WaitForEndOfFrame();
            result.awakeningAura = effects.AuraVisible;
            result.explosionAtlasSingleCell = effects.AtlasFrames > 0 &&
                effects.AtlasSingleCell;
            ScreenCapture.CaptureScreenshot(EvidencePath(
                "original_awakening_effect_actual.png"));
            // Yielding the Addressables handle waits for the Commando prefab to load; isolation
            // passes only if that prefab carries no DraratixCombatEffects.
            var commando = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Commando/CommandoBody.prefab");
            yield return commando;
            result.nonDraratixIsolated = commando.Result.GetComponent<DraratixCombatEffects>() == null;
            awakeUntil = 0f;
            TargetLock.Enabled = originalLock;
            Body.characterMotor.gravityScale = originalGravity;
            TeleportHelper.TeleportBody(Body, originalFoot);
            Body.characterMotor.velocity = Vector3.zero;
            File.WriteAllText(EvidencePath("combat_effects_smoke.json"),
                JsonUtility.ToJson(result, true));
            Debug.Log("[EvsaVel.Playable] COMBAT_EFFECTS " + JsonUtility.ToJson(result));
        }

        /// <summary>
        /// Both properties return fixed values whatever the current state.
        /// </summary>
        public bool BDUsesOriginalNormalSpeed { get { return true; } }
        public float BDNominalInitialSpeed {
            get {
                return 28.76012f;
            }
        }
        /// <summary>
        /// True only once a source exists and has reached its loop.
        /// </summary>
        bool NativeBDLoopReady {
            get { return NormalBDSource != null && NormalBDSource.Loop; }
        }

        /// <summary>
        /// Fills the static bdNativeSpeed once; later calls return at once. The file must hold an
        /// 8-byte ASCII magic, three int32 parameters with fixed values, an int32 count of exactly
        /// 121, then that many float32 values and nothing more, and any mismatch throws
        /// InvalidDataException.
        /// </summary>
        static void LoadBDSpeed() {
            if (bdNativeSpeed != null) return;
            using (var reader = new BinaryReader(File.OpenRead(
                Path.Combine(DraratixContent.Root, "original_bd_runtime.bin")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWBD0001")
                    throw new InvalidDataException("BD magic");
                // The three reads happen in order and the check stops at the first mismatch; a
                // header failure throws before bdNativeSpeed is assigned, so the next call reads
                // the file again.
                if (reader.ReadInt32() != 364 ||
                    reader.ReadInt32() != -5 ||
                    reader.ReadInt32() != 230)
                    throw new InvalidDataException("BD parameters");
                int count = reader.ReadInt32();
                if (count != 121)
                    throw new InvalidDataException("BD reference count");
                bdNativeSpeed = new float[count];
                for (int i = 0; i < count; i++) bdNativeSpeed[i] = reader.ReadSingle();
                // The stream has to end exactly after the last float, so a longer file is rejected
                // even if its start is valid.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("BD trailing data");
            }
        }

        void BeginBDSourceLoop() {
            // Without a source the frame falls back to 0.
            BDSourceFrame = NormalBDSource != null ? NormalBDSource.LoopTick : 0;
        }

        /// <summary>
        /// Order matters: the table is loaded, the source is built (true when airborne), the
        /// observer is attached and steering begun before Enter, so anything Enter raises is
        /// already observed.
        /// </summary>
        void BeginBDPace() {
            LoadBDSpeed();
            NormalBDSource = new DraratixBDNormalSource(!Body.characterMotor.isGrounded);
            NormalBDSource.VM.ObserveSyscall += ObserveOriginalEffect;
            BeginBDSteering();
            NormalBDSource.Enter();
            // StartHeading is stored in hundredths and scaled down here.
            NativeBDStartHeading = NormalBDSource.StartHeading * 0.01f;
            // Zeroing the remainder starts the tick clock fresh, and zeroing BDInitialPaceSpeed
            // lets the first AddBDSourceVelocity call record the opening speed.
            bdNativeRemainder = 0f;
            BDSourceFrame = BDPaceFrame = 0;
            BDInitialPaceSpeed = 0f;
        }

        /// <summary>
        /// Returns root unchanged when bd is off. Otherwise it walks dt in slices that end on 60 Hz
        /// source-tick boundaries, weighting rotated root and thrust by each slice and calling Step
        /// whenever a tick completes, then averages over dt. The source keeps time at 60 ticks per
        /// second whatever the frame rate.
        /// </summary>
        public Vector3 AddBDSourceVelocity(Vector3 root, Vector3 forward,
                float worldScale, float dt) {
            if (!bd) return root;
            if (NormalBDSource == null) throw new InvalidOperationException(
                "BD source missing");
            float remaining = dt;
            float sourceDistance = 0f;
            Vector3 integratedRoot = Vector3.zero;
            Vector3 integratedThrust = Vector3.zero;
            while (remaining > 0.000001f) {
                // bdNativeRemainder is the part of the current tick already used, from 0 to 1.
                // Example: dt 1/30 with remainder 0.5 gives slices 0.5/60 (Step), 1/60 (Step) and
                // 0.5/60, leaving remainder 0.5.
                float slice = Mathf.Min(remaining, (1f - bdNativeRemainder) / 60f);
                Vector3 forwardStart = NormalBDSource.SteeringActive ?
                    BDSteeringForward : forward;
                Vector3 thrustStart = NormalBDSource.SteeringActive ?
                    BDThrustForward : forward;
                // While steering is active, root is turned by the rotation from forward to the
                // steering forward; otherwise that rotation is the identity.
                integratedRoot += Quaternion.FromToRotation(forward, forwardStart) *
                    root * slice;
                // SpeedUnits is read before any Step in this slice, so each slice uses the speed
                // of the tick it falls in.
                float speed = NormalBDSource.SpeedUnits * 0.01f;
                integratedThrust += thrustStart * (speed * slice);
                sourceDistance += speed * slice;
                bdNativeRemainder += slice * 60f;
                remaining -= slice;
                // The small tolerance stops rounding in slice * 60 from leaving a tick stuck just
                // short of complete.
                if (bdNativeRemainder >= 1f - 0.00001f) {
                    bdNativeRemainder = 0f;
                    NormalBDSource.Step();
                }
            }
            // With dt 0 the loop is skipped and root, source speed and thrust all come out zero;
            // the Max only prevents dividing by zero.
            root = integratedRoot / Mathf.Max(dt, 0.000001f);
            BDSourceSpeed = sourceDistance / Mathf.Max(dt, 0.000001f);
            // BDSourceFrame follows LoopTick once the source loops and Tick before that, while
            // BDPaceFrame always follows Tick.
            BDSourceFrame = NormalBDSource.Loop ? NormalBDSource.LoopTick :
                NormalBDSource.Tick;
            BDPaceFrame = NormalBDSource.Tick;
            BDLastRoot = root;
            // The thrust is the averaged per-tick source speed turned into world units per second;
            // a steady SpeedUnits of 100 gives 1 per tick and a thrust magnitude of worldScale ×
            // 60.
            BDLastThrust = integratedThrust * (worldScale * 60f /
                Mathf.Max(dt, 0.000001f));
            // The written velocity is simply root plus thrust, with no cap; the smoke test checks
            // this sum and that thrust adds nothing vertical.
            BDLastUncapped = root + BDLastThrust;
            BDLastWritten = BDLastUncapped;
            BDLastHorizontalSpeed = new Vector2(BDLastWritten.x, BDLastWritten.z).magnitude;
            BDRunSpeedLimit = 0f;
            BDPaceTarget = BDLastThrust.magnitude;
            // Only the first call after BeginBDPace sets this, unless the speed stayed exactly
            // zero.
            if (BDInitialPaceSpeed == 0f) BDInitialPaceSpeed = BDLastHorizontalSpeed;
            // These counters rise once per call while bd is on; the smoke test compares them
            // across pauses, release and steps to see whether writes stopped.
            BDVelocityWrites++;
            BDRunSpeedWrites++;
            RecordNormalBDQA(dt);
            RecordBDTurnQA(dt);
            RecordBDFlowQA(dt);
            return BDLastWritten;
        }

        void RecordNormalBDQA(float dt) {
            // Samples are taken only while capture is on; root speed is horizontal, while thrust
            // speed is the full magnitude.
            if (!captureNormalBDQA) return;
            normalBDTrace.Add(new BDNormalSample {
                dt = dt, sourceSpeed = BDSourceSpeed, root = BDLastRoot,
                thrust = BDLastThrust, written = BDLastWritten,
                rootSpeed = new Vector2(BDLastRoot.x, BDLastRoot.z).magnitude,
                thrustSpeed = BDLastThrust.magnitude,
                writtenSpeed = BDLastHorizontalSpeed,
                tick = NormalBDSource.Tick, phase = NormalBDSource.Phase
            });
        }

        /// <summary>
        /// Searches 6 heights × 5 sideways × 5 depth offsets, 150 candidates, lowest height first.
        /// A candidate is accepted when a capsule from 2 below to 10 above, radius at least 1,
        /// overlaps no world geometry and a 60-unit forward capsule cast hits nothing; if none
        /// passes it throws.
        /// </summary>
        Vector3 BDClearQAOrigin(Vector3 origin) {
            foreach (float height in new float[] { 20f, 30f, 40f, 60f, 120f, 240f }) {
                foreach (float sideways in new float[] { 0f, 30f, -30f, 60f, -60f }) {
                    foreach (float depth in new float[] { 0f, 30f, -30f, 60f, -60f }) {
                        Vector3 candidate = origin + new Vector3(sideways, height, depth);
                        Vector3 top = candidate + Vector3.up * 10f;
                        Vector3 bottom = candidate - Vector3.up * 2f;
                        float radius = Mathf.Max(1f, Body.bestFitActualRadius);
                        if (!Physics.CheckCapsule(top, bottom, radius, LayerIndex.world.mask,
                                QueryTriggerInteraction.Ignore)) {
                            Vector3 probeTop = candidate + Vector3.up * 10f;
                            Vector3 probeBottom = candidate - Vector3.up * 2f;
                            float probeRadius = Mathf.Max(1f, Body.bestFitActualRadius);
                            RaycastHit hit;
                            if (!Physics.CapsuleCast(probeTop, probeBottom, probeRadius,
                                    Vector3.forward, out hit, 60f, LayerIndex.world.mask,
                                    QueryTriggerInteraction.Ignore)) {
                                return candidate;
                            }
                        }
                    }
                }
            }
            throw new InvalidOperationException("No clear BD flight corridor");
        }

        /// <summary>
        /// Integrates the reference speed table (column 5, the one the replay compares with
        /// SpeedUnits) from begin to end seconds at 60 ticks per second, clamping to the last row
        /// past the table end. Example: 0.01 to 0.03 s takes 0.00667 s at tick 0's speed plus
        /// 0.01333 s at tick 1's, each times 0.01.
        /// </summary>
        float NativeBDReferenceDisplacement(double begin, double end) {
            double totalDistance = 0.0;
            while (end - begin > 0.00000001) {
                // The tiny offset keeps a begin that sits on a tick boundary, but lands just below
                // it after rounding, from being counted in the previous tick.
                int tick = (int)Math.Floor(begin * 60.0 + 0.000001);
                double segmentEnd = Math.Min(end, (tick + 1) / 60.0);
                // If rounding leaves no width in this tick, begin jumps to the next boundary so
                // the loop keeps moving forward.
                if (segmentEnd <= begin + 0.000000001) {
                    begin = (tick + 1) / 60.0;
                    continue;
                }
                int speed = DraratixBDNormalData.Reference[Math.Min(tick,
                    DraratixBDNormalData.Reference.Length - 1)][5];
                totalDistance += (segmentEnd - begin) * speed * 0.01;
                begin = segmentEnd;
            }
            return (float)totalDistance;
        }

        IEnumerator ObserveNormalBDMotor(BDNormalCheck check) {
            // Samples once per rendered frame and checks the flag again after the yield, so no
            // sample is added after capture stops.
            while (captureNormalBDQA) {
                yield return new WaitForEndOfFrame();
                if (!captureNormalBDQA) break;
                var motor = Body.characterMotor;
                check.motorTrace.Add(new BDMotorSample {
                    time = Time.time, fixedTime = Time.fixedTime,
                    tick = NormalBDSource.Tick, writes = BDVelocityWrites,
                    foot = Body.footPosition,
                    position = Body.transform.position,
                    transient = motor.Motor.TransientPosition,
                    velocity = motor.velocity, written = BDLastWritten
                });
            }
        }

        IEnumerator BDSpeedSmoke() {
            // The pass flags start true and are ANDed down or replaced as checks run.
            var check = new BDNormalCheck {
                worldScale = DraratixProjectileRules.WorldScale,
                sourceReferences = true, finite = true,
                sourceVelocityIntegrated = true, rootPlusSlot2 = true,
                verticalPreserved = true
            };
            var motor = Body.characterMotor;
            Vector3 origin = Body.footPosition;
            float gravity = motor.gravityScale;
            bool originalLock = TargetLock.Enabled;
            var originalTarget = TargetLock.Target;
            // Lock, target, immunity count, gravity and map-zone item count are captured here so
            // the finally block can put each one back.
            int originalImmune = Body.GetBuffCount(RoR2Content.Buffs.Immune);
            var inventory = Body.inventory;
            var ignoreMapZones = RoR2.DLC4Content.Items.IgnoreMapZonesUntilRemoval;
            // The original item count counts as 0 when the inventory or the item definition is
            // absent.
            int originalIgnoreMapZones = inventory == null ||
                ignoreMapZones == null ? 0 :
                inventory.GetItemCountPermanent(ignoreMapZones);
            bool addedIgnoreMapZones = false;
            try {
                // Replays two sources, mode 1 passing true as BeginBDPace does when airborne,
                // against every reference row: Step is skipped only for rows whose first column is
                // 0, then six source values are compared column by column.
                for (int mode = 0; mode < 2; mode++) {
                    var source = new DraratixBDNormalSource(mode == 1);
                    source.Enter();
                    foreach (int[] row in DraratixBDNormalData.Reference) {
                        if (row[0] > 0) source.Step();
                        int[] values = { source.Tick, source.Phase, source.Remaining,
                            source.Ready, source.VM.Globals[518], source.SpeedUnits };
                        for (int i = 0; i < values.Length; i++) {
                            check.sourceReferences &= values[i] == row[i];
                            check.sourceValues++;
                        }
                        check.sourceRows++;
                    }
                    check.sourceCases++;
                }
                ResetBDTransitionFixture();
                Visual.CommonMoveIntentQA = -1;
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                // The body gets immunity and the map-zone item before flying; if the item cannot
                // be given this throws, and the finally block still removes the added buff.
                Body.AddBuff(RoR2Content.Buffs.Immune);
                if (inventory == null || ignoreMapZones == null)
                    throw new InvalidOperationException("QA map-zone suppression item absent");
                inventory.GiveItemPermanent(ignoreMapZones, 1);
                addedIgnoreMapZones = true;
                motor.gravityScale = 0f;
                Vector3 clear = BDClearQAOrigin(origin);
                // Up to three teleports: after five fixed-plus-render waits the foot is taken from
                // TransientPosition minus half the capsule height, and the spot is accepted only
                // within 1 unit of plan, ungrounded and with a clear forward cast; otherwise a new
                // spot is searched from the current foot.
                for (int attempt = 0; attempt < 3; attempt++) {
                    TeleportHelper.TeleportBody(Body, clear - Vector3.up * 0.1f);
                    motor.Motor.ForceUnground(0.1f);
                    motor.velocity = Vector3.zero;
                    check.planned = clear;
                    for (int settle = 0; settle < 5; settle++) {
                        yield return new WaitForFixedUpdate();
                        yield return new WaitForEndOfFrame();
                    }
                    Vector3 planFoot = motor.Motor.TransientPosition -
                        Vector3.up * motor.capsuleHeight * 0.5f;
                    RaycastHit hit;
                    bool blocked = Physics.CapsuleCast(planFoot +
                        Vector3.up * 10f,
                        planFoot - Vector3.up * 2f,
                        Mathf.Max(1f, Body.bestFitActualRadius), Vector3.forward,
                        out hit, 60f, LayerIndex.world.mask,
                        QueryTriggerInteraction.Ignore);
                    check.attempts.Add(new BDOriginAttempt {
                        planned = clear, foot = Body.footPosition,
                        transient = planFoot, grounded = motor.isGrounded,
                        blocked = blocked,
                        collider = blocked && hit.collider != null ?
                            hit.collider.name : null,
                        distance = Vector3.Distance(clear, planFoot)
                    });
                    check.airFixture = Vector3.Distance(clear, planFoot) < 1f &&
                        !motor.isGrounded && !blocked;
                    if (check.airFixture) break;
                    clear = BDClearQAOrigin(Body.footPosition);
                }
                if (!check.airFixture)
                    throw new InvalidOperationException("BD post-teleport clear flight fixture invalid");
                motor.velocity = Vector3.zero;
                check.initialFoot = Body.footPosition;
                check.initialPosition = Body.transform.position;
                check.initialTransient = motor.Motor.TransientPosition;
                clear = Body.footPosition;
                // Capture starts before StartBD so the first velocity write of the dash is traced.
                qaHeadingMoving = qaHoldBD = true;
                qaHeadingVector = Vector3.forward;
                Body.characterDirection.moveVector = Body.characterDirection.forward = Vector3.forward;
                Body.inputBank.moveVector = Vector3.forward;
                normalBDTrace.Clear();
                captureNormalBDQA = true;
                if (!StartBD(KeyCode.L, false)) throw new InvalidOperationException(
                    "BD start rejected");
                StartCoroutine(ObserveNormalBDMotor(check));
                // Waits up to 2 s for the loop; the gate passes only if looping began between
                // 0.035 and 0.18 s after start, about 2 to 11 source ticks.
                float begun = Time.time, deadline = begun + 2f;
                while (!bdLoop && Time.time < deadline) yield return null;
                check.loopAt = Time.time - begun;
                check.loopBySourceGate = bdLoop && NormalBDSource.Loop &&
                    check.loopAt > 0.035f && check.loopAt < 0.18f;
                yield return new WaitForSeconds(0.35f);
                yield return new WaitForEndOfFrame();
                int pauseTick = NormalBDSource.Tick;
                int pauseWrites = BDVelocityWrites;
                // With timeScale 0 for 0.06 real seconds, neither the source tick nor the write
                // count may change.
                Time.timeScale = 0f;
                yield return new WaitForSecondsRealtime(0.06f);
                check.pauseFrozen = NormalBDSource.Tick == pauseTick &&
                    BDVelocityWrites == pauseWrites;
                Time.timeScale = 1f;
                int rounds = Rounds;
                int preMainTick = NormalBDSource.Tick;
                // Firing with full ammo for 0.15 s must produce at least four rounds while BD
                // stays on and the source tick keeps advancing.
                mainAmmo = 150;
                mainReload = 0f;
                qaFire = true;
                yield return new WaitForSeconds(0.15f);
                qaFire = false;
                check.rounds = Rounds - rounds;
                check.mainDoesNotRestartSource = check.rounds >= 4 && bd &&
                    NormalBDSource.Tick > preMainTick;
                float settleUntil = Time.time + 0.5f;
                while (Time.time < settleUntil) yield return null;
                captureNormalBDQA = false;
                check.trace.AddRange(normalBDTrace);
                check.samples = check.trace.Count;
                // nativeBegin adds up sample dt values, so each sample is compared with the
                // reference over the same stretch of source time counted from the first traced
                // call.
                double nativeBegin = 0;
                foreach (BDNormalSample sample in check.trace) {
                    float nativeSpeed =
                        NativeBDReferenceDisplacement(nativeBegin,
                            nativeBegin + sample.dt) / sample.dt;
                    nativeBegin += sample.dt;
                    check.maxSpeedError = Mathf.Max(check.maxSpeedError,
                        Mathf.Abs(nativeSpeed - sample.sourceSpeed));
                    // Since the written velocity is root plus thrust, this error and the vertical
                    // check below both stay near zero only while thrust has no y part.
                    check.maxCompositionError = Mathf.Max(check.maxCompositionError,
                        (sample.written - sample.root - sample.thrust).magnitude);
                    check.finite &= !float.IsNaN(sample.writtenSpeed) &&
                        !float.IsInfinity(sample.writtenSpeed);
                    check.verticalPreserved &= Mathf.Abs(sample.written.y - sample.root.y) < 0.0001f;
                    // Expected distance sums horizontal written speed times dt over all samples.
                    check.motorExpectedDistance += sample.writtenSpeed * sample.dt;
                }
                check.sourceVelocityIntegrated = check.samples > 35 &&
                    check.maxSpeedError < 0.0002f;
                check.rootPlusSlot2 = check.maxCompositionError < 0.0001f;
                check.firstThrust = check.trace[0].thrustSpeed;
                // The first thrust must exceed 3.55 per tick and the last must sit within 0.002 of
                // 2.3 per tick, both in world units per second.
                check.initialThrustPresent = check.firstThrust >
                    3.55f * check.worldScale * 60f;
                check.floorThrust = check.trace[check.trace.Count - 1].thrustSpeed;
                check.sourceFloor = Mathf.Abs(check.floorThrust -
                    2.3f * check.worldScale * 60f) < 0.002f;
                check.finalPosition = Body.transform.position;
                check.finalTransient = motor.Motor.TransientPosition;
                // Distance is horizontal, measured from the settled foot position recorded before
                // StartBD.
                check.motorDistance = new Vector2(Body.footPosition.x - clear.x,
                    Body.footPosition.z - clear.z).magnitude;
                check.motorTraceContinuous = check.motorTrace.Count > 5;
                // Between consecutive frames the body may move at most the faster speed times the
                // fixed time passed plus 1 unit, which rules out teleport-like jumps.
                for (int i = 1; i < check.motorTrace.Count; i++) {
                    var before = check.motorTrace[i - 1];
                    var after = check.motorTrace[i];
                    float maxContinuous = Mathf.Max(before.velocity.magnitude,
                        after.velocity.magnitude) * Mathf.Max(0f,
                        after.fixedTime - before.fixedTime) + 1f;
                    check.motorTraceContinuous &= Vector3.Distance(before.transient,
                        after.transient) <= maxContinuous;
                }
                // Real movement must reach at least 80 percent of the expected distance and not go
                // past it by more than 0.6.
                check.actualMotorMoves = check.airFixture &&
                    check.motorTraceContinuous &&
                    check.motorDistance > check.motorExpectedDistance * 0.8f &&
                    check.motorDistance < check.motorExpectedDistance + 0.6f;
                Vector3 beforeRelease = motor.velocity;
                qaHoldBD = false;
                EndBD();
                // EndBD must leave velocity as it was, and two physics steps later bd must be off
                // with no new writes.
                check.releasePreservesMomentum = (motor.velocity - beforeRelease).magnitude < 0.0001f;
                int writesAfterRelease = BDVelocityWrites;
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
                check.releaseStopsThrust = !bd && writesAfterRelease == BDVelocityWrites;
                ResetBDTransitionFixture();
                Visual.CommonMoveIntentQA = -1;
                // With an empty gauge StartBD must be refused, leaving the same source object at
                // the same tick.
                BoostGauge = 0f;
                var rejectedSource = NormalBDSource;
                int rejectedTick = rejectedSource.Tick;
                check.rejectedKeepsSource = !StartBD(KeyCode.L, false) &&
                    (object)rejectedSource == NormalBDSource && rejectedTick == rejectedSource.Tick;
                BoostGauge = 100f;
                qaHoldBD = qaHeadingMoving = true;
                qaHeadingVector = Vector3.forward;
                StartBD(KeyCode.L, false);
                yield return new WaitForSeconds(0.12f);
                LandingUntil = 0f;
                // After refilling and restarting BD, a step to the right must end BD and stop
                // velocity writes.
                bool step = StartStep("right");
                int writesAtStep = BDVelocityWrites;
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
                check.stepStopsThrust = step && !bd && writesAtStep == BDVelocityWrites;
                check.shaderRetained = Visual.AllModelMaterialsUseShader(
                    DraratixShaders.ModelShader);
            } finally {
                // Every restore here runs even if a check above throws, so time scale, capture,
                // lock, gravity, position, immunity count and item count return to their saved
                // state and the evidence file is still written.
                Time.timeScale = 1f;
                captureNormalBDQA = false;
                ResetBDTransitionFixture();
                Visual.CommonMoveIntentQA = -1;
                motor.gravityScale = gravity;
                TargetLock.Enabled = originalLock;
                TargetLock.Target = originalTarget;
                TeleportWeaponQAFoot(origin);
                motor.velocity = Vector3.zero;
                // Buffs are removed or added one at a time until the count equals the saved value.
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) > originalImmune)
                    Body.RemoveBuff(RoR2Content.Buffs.Immune);
                while (Body.GetBuffCount(RoR2Content.Buffs.Immune) < originalImmune)
                    Body.AddBuff(RoR2Content.Buffs.Immune);
                // The item is taken back only if this run added it.
                if (addedIgnoreMapZones)
                    inventory.RemoveItemPermanent(ignoreMapZones, 1);
                check.mapBoundsItemRestored = inventory != null &&
                    ignoreMapZones != null &&
                    inventory.GetItemCountPermanent(ignoreMapZones) == originalIgnoreMapZones;
                check.cleanup = true;
                File.WriteAllText(EvidencePath("bd_normal_speed_smoke.json"),
                    Visual.NativeTransitionJson(check));
            }
        }

        /// <summary>
        /// Simulates the missile for 110 frames at 1/60 s, about 1.83 s, homing on a fixed point
        /// 100 units ahead, and returns false if the start sphere overlaps world geometry or any
        /// frame's radius-1 sweep hits it.
        /// </summary>
        bool OriginalMissileQAPathClear(uint key, Vector3 start, Vector3 forward) {
            Vector3 aim = start + forward * 100f;
            var stepper = new DraratixMissileStepper(key, start, forward);
            if (Physics.CheckSphere(start, 1f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                return false;
            for (int frame = 0; frame < 110; frame++) {
                Vector3 previous = stepper.Position;
                stepper.Advance(1f / 60f, aim, aim, true);
                Vector3 delta = stepper.Position - previous;
                // Frames in which the stepper does not move are skipped, since a zero-length sweep
                // has no direction.
                if (delta.sqrMagnitude > 0f) {
                    RaycastHit hit;
                    if (Physics.SphereCast(previous, 1f, delta.normalized, out hit,
                            delta.magnitude, LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore))
                        return false;
                }
            }
            return true;
        }
    }
}
