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
        /// <summary>The camera presentation follows the running source action.</summary>
        public string CameraActionName => SourceActionName;
        /// <summary>Set by PresentationSmoke while it presents and samples one action frame.</summary>
        public bool ActionRetainedForQA;
        /// <summary>
        /// 60 Hz frames of the running source action with attack speed applied, the clock its
        /// events run on in UpdateSourceWeapon.
        /// </summary>
        public double ActionAccumulatedVMFrames => sourceAction == null ? 0d : (Time.time - sourceStarted) * sourceAttackSpeed * 60d;
        public int ActionVMFrame => (int)Math.Floor(ActionAccumulatedVMFrames);
        /// <summary>The frame of the pose the visual shows for the action.</summary>
        public float ActionVirtualVMFrame => sourcePoseTime * 60f;

        [Serializable] public sealed class InputAccuracyCheck
        {
            public bool stepInsideWindow, stepTooCloseRejected, stepLateRejected, stepLongHoldRejected,
                stepChordRejected, bdInsideWindow, bdLateRejected, cleanup;
            public float stepWindow, stepFirstHold, stepSeparation, bdWindow;
            public int accepted, rejected;
        }
        [Serializable] public sealed class InputVolumeCheck
        {
            public bool noRunawaySteps, noRunawayBD, gaugeBounded, inputReleased, cleanup;
            public int frames, directionTaps, boostTaps, stepStarts, bdStarts, rounds;
            public float minimumGauge = 100f, maximumGauge;
        }
        [Serializable] public sealed class EffectLifecycleCheck
        {
            public bool allPresent = true, disableClears = true, reEnabled = true, readyKept, cleanup;
            public int components;
        }
        [Serializable] public sealed class UnlookedFrameBudgetCheck
        {
            public bool sampled, withinBudget;
            public int frames, unlookedFrames, unlookedPoseEvaluations;
            public float budgetMilliseconds = 1000f / 30f, meanUnlookedMilliseconds,
                maximumUnlookedMilliseconds, meanLookedMilliseconds;
        }

        /// <summary>
        /// Clears held QA input and any running action or boost dash, stops the body and syncs
        /// physics and pose, so the next step starts from a still pilot.
        /// </summary>
        void PilotSimulationSettle()
        {
            ResetBDTransitionFixture();
            Visual.CommonMoveIntentQA = -1;
            Body.characterMotor.velocity = Vector3.zero;
            Physics.SyncTransforms();
            Visual.RefreshPilotPose(true);
        }
        /// <summary>
        /// Loads every table the pilot's own simulation reads and fills ammo and gauge, so the
        /// integration suites measure the simulation and not first-use loading.
        /// </summary>
        void InitializeFullPilotSimulationForSmoke()
        {
            DraratixSourceWeapons.Load(); DraratixCombatAssets.Load(); DraratixNIStageAssets.Load();
            DraratixTransitionRules.Load(); DraratixProjectileRules.Load(); DraratixStepWindows.Load();
            DraratixWeaponCarryAssets.Load(); DraratixSideMotionRules.Load(); DraratixMainFlightRules.Load();
            DraratixChargeRules.Load(); DraratixMainSourceCurves.Load(); DraratixMainHitAssets.Load();
            DraratixMissileEffectAssets.Load();
            mainAmmo = 150; missileAmmo = 40; mainReload = missileReload = 0f; BoostGauge = 100f;
        }
        /// <summary>
        /// Disables and re-enables each pilot effect component in place: disabling must clear its
        /// live effects, and each must come back enabled and as ready as before.
        /// </summary>
        void SmokeEffectLifecycle()
        {
            var e = new EffectLifecycleCheck();
            var main = GetComponent<DraratixMainEffects>(); var hit = GetComponent<DraratixMainHitEffects>();
            var missile = GetComponent<DraratixMissileEffects>(); var close = GetComponent<DraratixCloseMuzzleEffects>();
            Func<bool> ready = () => (main == null || main.Ready) && (hit == null || hit.Ready) && (missile == null || missile.Ready) && (close == null || close.Ready);
            bool readyBefore = ready();
            foreach (MonoBehaviour c in new MonoBehaviour[] { main, hit, missile, close, GetComponent<DraratixCombatEffects>() })
            {
                if (c == null) { e.allPresent = false; continue; }
                e.components++;
                bool was = c.enabled;
                c.enabled = false;
                e.disableClears &= (c != hit || hit.ActiveCount == 0) && (c != missile || missile.ActiveCount == 0);
                c.enabled = true;
                e.reEnabled &= c.isActiveAndEnabled;
                c.enabled = was;
            }
            e.readyKept = ready() == readyBefore;
            e.cleanup = (hit == null || hit.ActiveCount == 0) && (missile == null || missile.ActiveCount == 0);
            File.WriteAllText(EvidencePath("effect_lifecycle_smoke.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] EFFECT_LIFECYCLE " + JsonUtility.ToJson(e));
        }
        /// <summary>
        /// Runs beside the integration suites for ten real seconds. Frames in which the pilot's
        /// bounds are outside the main camera's view are unlooked; their mean frame time must stay
        /// within a 30 fps budget.
        /// </summary>
        IEnumerator SmokeUnlookedFrameBudget()
        {
            var e = new UnlookedFrameBudgetCheck();
            float looked = 0f, unlooked = 0f, end = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < end)
            {
                int poses = Visual.PoseEvaluations;
                yield return null;
                float ms = Time.unscaledDeltaTime * 1000f;
                e.frames++;
                Camera camera = Camera.main;
                Vector3 v = camera == null || !Visual.PilotReady ? new Vector3(-1f, -1f, -1f) : camera.WorldToViewportPoint(Visual.PilotWorldBounds.center);
                if (v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f) { looked += ms; continue; }
                e.unlookedFrames++;
                unlooked += ms;
                e.maximumUnlookedMilliseconds = Mathf.Max(e.maximumUnlookedMilliseconds, ms);
                e.unlookedPoseEvaluations += Visual.PoseEvaluations - poses;
            }
            e.sampled = e.frames > 0;
            e.meanUnlookedMilliseconds = unlooked / Mathf.Max(1, e.unlookedFrames);
            e.meanLookedMilliseconds = looked / Mathf.Max(1, e.frames - e.unlookedFrames);
            e.withinBudget = e.sampled && e.meanUnlookedMilliseconds <= e.budgetMilliseconds;
            File.WriteAllText(EvidencePath("unlooked_frame_budget_smoke.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] UNLOOKED_FRAME_BUDGET " + JsonUtility.ToJson(e));
        }
        /// <summary>
        /// Feeds one step axis pressed, released and pressed again at the given times and returns
        /// what the recognizer reports for the second press.
        /// </summary>
        static int StepTapPair(DraratixStepTapState tap, double release, double second)
        {
            tap.Clear();
            tap.Feed(1, 0, 1, 0d, false);
            tap.Feed(0, 1, 0, release, false);
            return tap.Feed(1, 0, 1, second, false);
        }
        /// <summary>
        /// Checks the double-tap thresholds 10 ms on each side: the step recognizer's window,
        /// minimum separation, first-hold limit and chord rejection, then the BD double tap window
        /// through BoostTap.
        /// </summary>
        IEnumerator NativeInputAccuracySmoke()
        {
            var e = new InputAccuracyCheck { stepWindow = (float)DraratixStepTapState.Window, stepFirstHold = (float)DraratixStepTapState.MaximumFirstHold,
                stepSeparation = (float)DraratixStepTapState.MinimumSeparation, bdWindow = DraratixContent.BoostDoubleTapWindow };
            double window = DraratixStepTapState.Window, hold = DraratixStepTapState.MaximumFirstHold, separation = DraratixStepTapState.MinimumSeparation;
            var tap = new DraratixStepTapState();
            e.stepInsideWindow = StepTapPair(tap, hold * .5, window - .01) == 0;
            e.stepTooCloseRejected = StepTapPair(tap, separation / 3, separation - .01) < 0;
            e.stepLateRejected = StepTapPair(tap, hold * .5, window + .01) < 0;
            e.stepLongHoldRejected = StepTapPair(tap, hold + .01, hold + .02) < 0;
            tap.Clear();
            e.stepChordRejected = tap.Feed(3, 0, 3, 0d, false) < 0;
            e.accepted = tap.Accepted; e.rejected = tap.Rejected;
            Vector3 foot = Body.footPosition;
            try
            {
                PilotSimulationSettle();
                yield return new WaitForFixedUpdate();
                int starts = BDStarts;
                lastBoostTapKey = KeyCode.L; lastBoostTapJump = false;
                lastBoostTap = Time.time - (DraratixContent.BoostDoubleTapWindow - .01f);
                qaHoldBD = true;
                BoostTap(KeyCode.L);
                e.bdInsideWindow = BDStarts == starts + 1;
                PilotSimulationSettle();
                yield return new WaitForFixedUpdate();
                starts = BDStarts;
                lastBoostTap = Time.time - (DraratixContent.BoostDoubleTapWindow + .01f);
                BoostTap(KeyCode.L);
                e.bdLateRejected = BDStarts == starts;
            }
            finally
            {
                PilotSimulationSettle();
                lastBoostTap = -10f;
                TeleportHelper.TeleportBody(Body, foot);
                Body.characterMotor.velocity = Vector3.zero;
                e.cleanup = !IsBoostDashing && !BDReleaseActive;
                File.WriteAllText(EvidencePath("native_input_accuracy_smoke.json"), JsonUtility.ToJson(e, true));
                Debug.Log("[EvsaVel.Playable] NATIVE_INPUT_ACCURACY " + JsonUtility.ToJson(e));
            }
        }
        /// <summary>
        /// For two seconds taps a step direction and the boost key every frame and toggles fire,
        /// far more input than play gives. Steps and boost dashes may start at most once per tap
        /// pair, the gauge must stay within 0..100, and after release the pilot must come to rest.
        /// </summary>
        IEnumerator InputVolumeSmoke()
        {
            var e = new InputVolumeCheck();
            Vector3 foot = Body.footPosition;
            float gravity = Body.characterMotor.gravityScale;
            int steps = StepStarts, boosts = BDStarts, rounds = Rounds;
            string[] directions = { "front", "back", "left", "right" };
            try
            {
                PilotSimulationSettle();
                float end = Time.time + 2f;
                while (Time.time < end)
                {
                    int axis = e.frames / 2 % 4;
                    DirectionTap(axis, directions[axis]); e.directionTaps++;
                    BoostTap(KeyCode.L); e.boostTaps++;
                    qaFire = e.frames % 2 == 0;
                    e.minimumGauge = Mathf.Min(e.minimumGauge, BoostGauge);
                    e.maximumGauge = Mathf.Max(e.maximumGauge, BoostGauge);
                    e.frames++;
                    yield return null;
                }
                e.stepStarts = StepStarts - steps; e.bdStarts = BDStarts - boosts; e.rounds = Rounds - rounds;
                e.noRunawaySteps = e.stepStarts <= e.directionTaps / 2;
                e.noRunawayBD = e.bdStarts <= e.boostTaps / 2;
                e.gaugeBounded = e.minimumGauge >= 0f && e.maximumGauge <= 100f;
                // Once settled, nothing queued during the burst may start by itself.
                PilotSimulationSettle();
                int settledSteps = StepStarts, settledBoosts = BDStarts;
                yield return new WaitForSeconds(.5f);
                e.inputReleased = !IsBoostDashing && !Firing && StepStarts == settledSteps && BDStarts == settledBoosts;
            }
            finally
            {
                PilotSimulationSettle();
                lastBoostTap = -10f;
                for (int i = 0; i < 4; i++) directionTaps[i] = -10f;
                Body.characterMotor.gravityScale = gravity;
                TeleportHelper.TeleportBody(Body, foot);
                Body.characterMotor.velocity = Vector3.zero;
                mainAmmo = 150; mainReload = 0f; BoostGauge = 100f;
                e.cleanup = !IsBoostDashing && !qaFire && Body.characterMotor.gravityScale == gravity;
                File.WriteAllText(EvidencePath("input_volume_smoke.json"), JsonUtility.ToJson(e, true));
                Debug.Log("[EvsaVel.Playable] INPUT_VOLUME " + JsonUtility.ToJson(e));
            }
        }
        /// <summary>
        /// Flies one boost dash per start direction (masks 4 front, 8 back, 16 left, 32 right) from
        /// the clear-air fixture and captures each as a BDFlowPath through RecordBDFlowQA. Startup
        /// thrust is compared with the recorded startup rows (NativeStartupAverage), every write
        /// with its root plus thrust, and the body heading with the thrust heading.
        /// </summary>
        IEnumerator BDFlowSmoke()
        {
            var e = new BDFlowCheck(); var motor = Body.characterMotor; var fixture = new BDFlightFixture(this); var foot = fixture.Foot;
            try
            {
                var cases = DraratixBDFlowData.Cases;
                e.nativeStartupReferences = cases != null && cases.Length > 14;
                if (cases != null) foreach (var c in cases) { e.startupCases++; e.startupRows += c.rows.Length; foreach (var row in c.rows) e.startupValues += row.state.Length; }
                var selectors = DraratixBDFlowData.Selectors;
                e.nativeInputReferences = selectors != null && selectors.Length > 0;
                if (selectors != null) foreach (var s in selectors) { e.inputCases++; e.inputValues += s.Length; }
                e.priorLoopRows = BDLoopReferenceRows(); e.priorLoopReferences = e.priorLoopRows > 0;
                LoadBDSpeed(); e.oldSpeedRows = bdNativeSpeed.Length; e.oldSpeedReferences = e.oldSpeedRows > 0;
                fixture.Hold();
                var origin = BDClearQAOrigin(foot + Vector3.up * 120f);
                foreach (int mask in new[] { 4, 8, 16, 32 })
                {
                    Vector3 heading = mask == 4 ? Vector3.forward : mask == 8 ? Vector3.back : mask == 16 ? Vector3.left : Vector3.right;
                    yield return PrepareBDTurnFlight(origin);
                    qaHeadingVector = heading; Body.inputBank.moveVector = heading; qaBDTurnMask = mask;
                    var path = new BDFlowPath { mask = mask };
                    bdFlowAge = 0f; captureBDFlow = path;
                    Vector3 start = motor.Motor.TransientPosition;
                    path.started = StartBD(KeyCode.L, false);
                    path.capturedHeading = NativeBDStartHeading;
                    Visual.RefreshPilotPose(true);
                    path.nativeStartPose = Visual.PublishedPilotClip.Contains("boostbgn");
                    float until = Time.time + .8f;
                    while (Time.time < until)
                    {
                        yield return new WaitForFixedUpdate();
                        if (IsBoostDashing && path.trace.Count > 0) path.maxMotorError = Mathf.Max(path.maxMotorError, new Vector2(BDLastWritten.x - motor.velocity.x, BDLastWritten.z - motor.velocity.z).magnitude);
                    }
                    captureBDFlow = null;
                    Visual.RefreshPilotPose(true);
                    path.loopPose = IsBoostDashing && NormalBDSource != null && NormalBDSource.Loop && Visual.PublishedPilotClip.Contains("boostloop");
                    path.bodyYaw = Vector3.SignedAngle(Vector3.forward, BodyHeading, Vector3.up);
                    Vector3 moved = motor.Motor.TransientPosition - start;
                    path.distance = new Vector2(moved.x, moved.z).magnitude;
                    path.actualMovement = path.distance > 1f;
                    double time = 0d;
                    foreach (var s in path.trace)
                    {
                        path.maxCompositionError = Mathf.Max(path.maxCompositionError, (s.written - (s.root + s.thrust)).magnitude);
                        if (s.phase == 0 && e.nativeStartupReferences) path.maxThrustError = Mathf.Max(path.maxThrustError, (s.thrust - NativeStartupAverage(mask, time, s.dt)).magnitude);
                        e.maxForwardError = Mathf.Max(e.maxForwardError, Vector3.Angle(s.bodyForward, s.thrustForward));
                        time += s.dt;
                    }
                    // The body follows when its heading ends within 5 degrees of the thrust heading.
                    path.bodyFollows = path.trace.Count > 0 && Vector3.Angle(BodyHeading, path.trace[path.trace.Count - 1].thrustForward) < 5f;
                    e.maxThrustVectorError = Mathf.Max(e.maxThrustVectorError, path.maxThrustError);
                    e.allPaths &= path.started && path.loopPose && path.actualMovement && path.bodyFollows && path.maxCompositionError < .0001f;
                    e.paths.Add(path);
                }
                yield return BDPauseProbe(origin, frozen => e.pauseFrozen = frozen);
                // A release during the startup ends the dash only once the source reaches its loop.
                yield return PrepareBDTurnFlight(origin);
                qaBDTurnMask = 4; StartBD(KeyCode.L, false); qaHoldBD = false;
                float released = Time.time, late = Time.time + 1f;
                while (IsBoostDashing && Time.time < late) { e.earlyReleaseTick = NormalBDSource.Tick; yield return null; }
                e.earlyReleaseSeconds = Time.time - released;
                e.earlyReleaseWaitsForGate = !IsBoostDashing && NormalBDSource.Loop && e.earlyReleaseTick > 0;
                var probe = new BDHeldProbe();
                yield return BDHeldProbes(origin, 4, probe);
                e.boostHoldKeepsBD = probe.holdKeeps; e.directionKeepsBD = probe.directionKeeps; e.releaseAfterGate = probe.releaseStops;
                e.releasePose = probe.releasePose; e.reentryFresh = probe.reentryFresh; e.mainKeepsSource = probe.mainKeepsSource;
                e.mainRounds = probe.mainRounds; e.ordinaryUParallel = probe.ordinaryUParallel; e.stepStopsOldSource = probe.stepStops;
                e.IInherits = probe.IInherits; e.zeroGaugeStops = probe.zeroGaugeStops; e.rejectedPreserves = probe.rejectedPreserves;
                e.shaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
            }
            finally
            {
                Time.timeScale = 1f; captureBDFlow = null;
                e.mapBoundsItemRestored = fixture.Restore();
                e.cleanup = !IsBoostDashing && !BDReleaseActive && captureBDFlow == null;
                File.WriteAllText(EvidencePath("bd_flow_smoke.json"), Visual.NativeTransitionJson(e));
                Debug.Log("[EvsaVel.Playable] BD_FLOW allPaths=" + e.allPaths + " paths=" + e.paths.Count + " maxThrustError=" + e.maxThrustVectorError);
            }
        }
        /// <summary>
        /// What a BD flight suite changes on the pilot: Hold takes it over (no target lock, immune,
        /// the map-bounds item) and Restore puts body, lock, buffs and item back, telling whether
        /// the item count is as before.
        /// </summary>
        sealed class BDFlightFixture
        {
            readonly DraratixPilot pilot; public readonly Vector3 Foot; readonly float gravity; readonly CharacterBody target; readonly bool locked;
            readonly Inventory inventory; readonly ItemDef item = DLC4Content.Items.IgnoreMapZonesUntilRemoval; readonly int originalItem, immune; bool given;
            public BDFlightFixture(DraratixPilot pilot)
            {
                this.pilot = pilot; Foot = pilot.Body.footPosition; gravity = pilot.Body.characterMotor.gravityScale;
                target = pilot.TargetLock.Target; locked = pilot.TargetLock.Enabled; inventory = pilot.Body.inventory;
                originalItem = inventory.GetItemCountPermanent(item); immune = pilot.Body.GetBuffCount(RoR2Content.Buffs.Immune);
            }
            public void Hold()
            {
                pilot.TargetLock.Enabled = false; pilot.TargetLock.Target = null;
                pilot.Body.AddBuff(RoR2Content.Buffs.Immune); inventory.GiveItemPermanent(item, 1); given = true;
            }
            public bool Restore()
            {
                var motor = pilot.Body.characterMotor;
                pilot.ResetBDTransitionFixture();
                pilot.qaBDTurnInput = false; pilot.qaBDTurnMask = 0; pilot.Visual.CommonMoveIntentQA = -1;
                motor.gravityScale = gravity; pilot.TargetLock.Enabled = locked; pilot.TargetLock.Target = target;
                TeleportHelper.TeleportBody(pilot.Body, Foot - Vector3.up * .1f); motor.velocity = Vector3.zero;
                while (pilot.Body.GetBuffCount(RoR2Content.Buffs.Immune) > immune) pilot.Body.RemoveBuff(RoR2Content.Buffs.Immune);
                if (given) inventory.RemoveItemPermanent(item, 1);
                return inventory.GetItemCountPermanent(item) == originalItem;
            }
        }
        /// <summary>
        /// Starts a straight dash at the fixture and pauses the game for 0.06 s of real time; the
        /// BD source must not tick while paused.
        /// </summary>
        IEnumerator BDPauseProbe(Vector3 origin, Action<bool> frozen)
        {
            yield return PrepareBDTurnFlight(origin);
            qaBDTurnMask = 4;
            StartBD(KeyCode.L, false);
            yield return new WaitForSeconds(.3f);
            yield return new WaitForEndOfFrame();
            int tick = NormalBDSource == null ? -1 : NormalBDSource.Tick;
            Time.timeScale = 0f;
            yield return new WaitForSecondsRealtime(.06f);
            frozen(NormalBDSource != null && NormalBDSource.Tick == tick);
            Time.timeScale = 1f;
        }
        /// <summary>Loop rows of the normal BD source reference (phase 1).</summary>
        static int BDLoopReferenceRows()
        {
            int rows = 0;
            foreach (int[] row in DraratixBDNormalData.Reference) if (row[1] == 1) rows++;
            return rows;
        }
        sealed class BDHeldProbe
        {
            public bool holdKeeps, directionKeeps, releaseStops, releasePose, reentryFresh, mainKeepsSource,
                ordinaryUParallel, stepStops, IInherits, zeroGaugeStops, rejectedPreserves;
            public int mainRounds;
        }
        /// <summary>
        /// Starts a dash at the fixture with the given loop input held and waits for its loop.
        /// </summary>
        IEnumerator HeldBDLoop(Vector3 origin, int mask)
        {
            yield return PrepareBDTurnFlight(origin);
            qaBDTurnMask = mask;
            StartBD(KeyCode.L, false);
            float deadline = Time.time + .5f;
            while (IsBoostDashing && !NativeBDLoopReady && Time.time < deadline) yield return new WaitForFixedUpdate();
        }
        /// <summary>
        /// Each probe flies a fresh held dash (loop input mask) into its loop, as BDReleaseSmoke
        /// warms its release: holding keeps the dash and another direction keeps it; a release
        /// ends it and its source stops, with the release pose, and a new start has a fresh
        /// source; main fire keeps the dash and source; an ordinary U fires beside it; I inherits
        /// the dash speed; a step stops the old source; an empty gauge ends the dash, and the
        /// refused start keeps the last capture.
        /// </summary>
        IEnumerator BDHeldProbes(Vector3 origin, int mask, BDHeldProbe p)
        {
            yield return HeldBDLoop(origin, mask);
            var source = NormalBDSource; int starts = BDStarts;
            yield return new WaitForSeconds(.3f);
            p.holdKeeps = IsBoostDashing && NormalBDSource == source && source.Loop && BDStarts == starts;
            qaBDTurnMask = mask == 16 ? 32 : 16;
            yield return new WaitForSeconds(.2f);
            p.directionKeeps = IsBoostDashing && NormalBDSource == source && BDStarts == starts;
            qaBDTurnMask = mask;
            yield return new WaitForFixedUpdate();
            qaHoldBD = false;
            yield return null;
            int tick = source.Tick, turns = source.TurnWrites;
            yield return new WaitForFixedUpdate(); yield return new WaitForFixedUpdate();
            p.releaseStops = !IsBoostDashing && source.Tick == tick && source.TurnWrites == turns;
            Visual.RefreshPilotPose(true);
            p.releasePose = Visual.NativeCommonState == 31 && Visual.PublishedPilotClip.Contains("boostend_sht_gnd_fr");
            qaHoldBD = true;
            p.reentryFresh = StartBD(KeyCode.L, false) && NormalBDSource != source && NormalBDSource.Phase == 0 && NormalBDSource.Tick == 0;
            yield return HeldBDLoop(origin, mask);
            source = NormalBDSource; starts = BDStarts; int rounds = Rounds;
            qaAimEnabled = true; qaAimPoint = Body.corePosition + BDSteeringForward * 150f;
            mainAmmo = 150; mainReload = 0f; qaFire = true;
            yield return new WaitForSeconds(.15f);
            qaFire = qaAimEnabled = false;
            p.mainRounds = Rounds - rounds;
            p.mainKeepsSource = p.mainRounds > 0 && IsBoostDashing && NormalBDSource == source && BDStarts == starts;
            yield return HeldBDLoop(origin, mask);
            source = NormalBDSource; tick = source.Tick; int missiles = MissilesFired;
            missileAmmo = 40; missileReload = nextMissile = 0f; FireOrdinaryMicro();
            yield return new WaitForSeconds(.03f);
            p.ordinaryUParallel = MissilesFired == missiles + 1 && IsBoostDashing && NormalBDSource == source && source.Tick > tick;
            yield return HeldBDLoop(origin, mask);
            float speed = new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
            p.IInherits = ExecuteI("left", -1f) && !IsBoostDashing && OriginalMotion.InheritedSideCarry.magnitude > speed * .4f;
            yield return HeldBDLoop(origin, mask);
            source = NormalBDSource;
            bool stepped = StartStep("right"); tick = source.Tick; turns = source.TurnWrites;
            yield return new WaitForFixedUpdate(); yield return new WaitForFixedUpdate();
            p.stepStops = stepped && !IsBoostDashing && source.Tick == tick && source.TurnWrites == turns;
            yield return HeldBDLoop(origin, mask);
            BoostGauge = 0f;
            yield return new WaitForFixedUpdate(); yield return null;
            p.zeroGaugeStops = !IsBoostDashing;
            int serial = NativeBDStartSerial; float heading = NativeBDStartHeading;
            p.rejectedPreserves = !StartBD(KeyCode.L, false) && NativeBDStartSerial == serial && NativeBDStartHeading == heading;
            BoostGauge = 100f;
        }
        /// <summary>
        /// Flies one forward boost dash per loop input (masks 4 straight, 16 left, 32 right, camera
        /// ahead) and captures each as a BDTurnPath through RecordBDTurnQA. Thrust is compared with
        /// the recorded turn rows (NativeTurnThrustAverage), every write with its root plus thrust,
        /// and the body heading with the steering heading.
        /// </summary>
        IEnumerator BDTurnSmoke()
        {
            var e = new BDTurnCheck(); var motor = Body.characterMotor; var fixture = new BDFlightFixture(this); var foot = fixture.Foot;
            try
            {
                var cases = DraratixBDTurnData.Cases;
                e.nativeReferences = cases != null && cases.Length > 15;
                if (cases != null) foreach (var c in cases) { e.sourceCases++; e.sourceRows += c.rows.Length; foreach (var row in c.rows) e.sourceValues += row.state.Length; }
                LoadBDSpeed(); e.oldSpeedRows = bdNativeSpeed.Length; e.oldSpeedReferences = e.oldSpeedRows > 0;
                fixture.Hold();
                var origin = BDClearQAOrigin(foot + Vector3.up * 120f);
                foreach (int mask in new[] { 4, 16, 32 })
                {
                    yield return PrepareBDTurnFlight(origin);
                    qaBDTurnMask = mask;
                    var path = new BDTurnPath { mask = mask, air = true };
                    bdTurnQAAge = 0f; captureBDTurnPath = path;
                    Vector3 start = motor.Motor.TransientPosition;
                    path.started = StartBD(KeyCode.L, false);
                    float until = Time.time + 1f;
                    while (Time.time < until)
                    {
                        yield return new WaitForFixedUpdate();
                        if (IsBoostDashing && path.trace.Count > 0) path.maxMotorError = Mathf.Max(path.maxMotorError, new Vector2(BDLastWritten.x - motor.velocity.x, BDLastWritten.z - motor.velocity.z).magnitude);
                    }
                    captureBDTurnPath = null;
                    Visual.RefreshPilotPose(true);
                    path.loopPose = IsBoostDashing && NormalBDSource != null && NormalBDSource.Loop && Visual.PublishedPilotClip.Contains("boostloop");
                    path.yaw = Vector3.SignedAngle(Vector3.forward, BDSteeringForward, Vector3.up);
                    path.bent = Mathf.Abs(path.yaw) > 5f;
                    path.bodyError = Vector3.Angle(BodyHeading, BDSteeringForward);
                    path.bodyFollows = path.bodyError < 5f;
                    Vector3 moved = motor.Motor.TransientPosition - start;
                    path.distance = new Vector2(moved.x, moved.z).magnitude;
                    double time = 0d;
                    foreach (var s in path.trace)
                    {
                        path.finite &= !float.IsNaN(s.written.sqrMagnitude) && !float.IsInfinity(s.written.sqrMagnitude);
                        path.maxCompositionError = Mathf.Max(path.maxCompositionError, (s.written - (s.root + s.thrust)).magnitude);
                        if (e.nativeReferences) path.maxThrustError = Mathf.Max(path.maxThrustError, (s.thrust - NativeTurnThrustAverage(mask, time, s.dt)).magnitude);
                        time += s.dt;
                    }
                    e.maxForwardError = Mathf.Max(e.maxForwardError, path.bodyError);
                    e.maxNativeVelocityError = Mathf.Max(e.maxNativeVelocityError, path.maxThrustError);
                    // Straight input must not bend the dash; side input must.
                    e.allPaths &= path.started && path.loopPose && path.bodyFollows && path.finite && path.bent == (mask != 4) && path.maxCompositionError < .0001f;
                    e.paths.Add(path);
                }
                yield return BDPauseProbe(origin, frozen => e.pauseFrozen = frozen);
                // The probes hold a left turn, so a release or step must also stop the turning.
                var probe = new BDHeldProbe();
                yield return BDHeldProbes(origin, 16, probe);
                e.releaseStopsTurn = probe.releaseStops; e.stepStopsTurn = probe.stepStops; e.mainKeepsSource = probe.mainKeepsSource;
                e.mainRounds = probe.mainRounds; e.ordinaryUParallel = probe.ordinaryUParallel; e.IInherits = probe.IInherits;
                e.zeroGaugeStops = probe.zeroGaugeStops; e.rejectedPreserves = probe.rejectedPreserves;
                e.shaderRetained = Visual.AllModelMaterialsUseShader(DraratixShaders.ModelShader);
            }
            finally
            {
                Time.timeScale = 1f; captureBDTurnPath = null;
                e.mapBoundsItemRestored = fixture.Restore();
                e.cleanup = !IsBoostDashing && !BDReleaseActive && captureBDTurnPath == null;
                File.WriteAllText(EvidencePath("bd_turn_smoke.json"), Visual.NativeTransitionJson(e));
                Debug.Log("[EvsaVel.Playable] BD_TURN allPaths=" + e.allPaths + " paths=" + e.paths.Count + " maxNativeVelocityError=" + e.maxNativeVelocityError);
            }
        }
    }
}
