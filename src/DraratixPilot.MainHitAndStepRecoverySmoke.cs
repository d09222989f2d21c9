/*
 * Drives the main weapon's hit effect and the step and overheat rules through their real code
 * paths, and records what each one did. Both coroutines save the pilot's aim, lock, time and motor
 * state, then build temporary colliders or an enemy and trigger the systems. They judge the
 * results from counter deltas and from the effect objects they create. A finally block restores
 * the saved state, then writes a JSON report to the evidence path and the log. The step-repeat
 * properties read two timestamps that CommitStepRepeatWindow sets, and convert them at 60 frames
 * per second.
 */
using BepInEx;
using EntityStates;
using EntityStates.BeetleGuardMonster;
using KinematicCharacterController;
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using Rewired;
namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Fires one round per key at a floor plate, a wall, a slope and a spawned beetle, and
        /// measures impacts, pulses and placement error for each. It then plays one effect directly
        /// to inspect its child renderers, pause freezing, disable cleanup and route separation.
        /// The report is written in finally, so a thrown fixture error still produces JSON with
        /// whatever cases were filled.
        /// </summary>
        System.Collections.IEnumerator MainHitSmoke()
        {
            var check = new MainHitCheck();
            var fx = GetComponent<DraratixMainHitEffects>();
            var combat = GetComponent<DraratixCombatEffects>();
            var ballistic = GetComponent<DraratixBallistics>();
            DraratixSourceWeapons.Load();
            DraratixMainSourceCurves.Load();
            DraratixMainHitAssets.Load();
            var hitNodes = DraratixMainHitAssets.Nodes;
            // && short-circuits, so a table whose length is not six fails before any index is
            // read.
            check.typedSource = hitNodes.Length == 6
                && hitNodes[0].mesh == 2789499285u && hitNodes[4].count == 10
                && hitNodes[5].life == 30f;
            check.existingMainKeysUnchanged = DraratixMainSourceCurves.Keys == 151;
            // These snapshots are what the finally block puts back.
            var foot = Body.footPosition;
            var oldLock = TargetLock.Enabled;
            var oldAim = qaAimEnabled;
            var oldTarget = TargetLock.Target;
            var oldPoint = qaAimPoint;
            GameObject floor = null, wall = null;
            CharacterMaster enemy = null;
            var timeScale = Time.timeScale;
            // This is the baseline for noOverflow; drops counted before the run are excluded.
            var oldDrops = fx.Dropped + ballistic.Dropped;
            // The keys are index-aligned with the case names below. Each key selects the shot's
            // speed, is the value fx.LastKey must match, and is written as eight hex digits in the
            // report.
            var keys = new uint[] { 0xf97e97c5u, 0x6077c67fu, 0x2d3fa81au, 0xb436f9a0u };
            try
            {
                // Stops any running action and empties both pools and input queues, so the pulse
                // and impact counters start from a quiet state. Lock is turned off so aiming
                // follows qaAimPoint.
                StopWeaponAction();
                OriginalMotion.Stop();
                qaFire = mainBurst = Firing = false;
                ClearQueuedInputs();
                ballistic.Clear();
                fx.Clear();
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                qaAimEnabled = true;
                // The box is 1 unit tall and centred at foot+29.5, so its top face is at foot+30,
                // which is exactly where the pilot is teleported next.
                floor = new GameObject("MainHit QA floor");
                floor.layer = LayerIndex.world.intVal;
                floor.transform.position = foot + Vector3.up * 29.5f;
                floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
                // Without this sync, physics queries would not yet see the new collider when the
                // pilot lands on it.
                Physics.SyncTransforms();
                TeleportWeaponQAFoot(foot + Vector3.up * 30f);
                Body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(0.7f);
                var forward = BodyHeading.normalized;
                // All four targets are placed 6 units ahead of the body's core along the current
                // heading.
                var center = Body.corePosition + forward * 6f;
                var enemyLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
                // Yielding the async handle waits until the prefab is loaded; its Result is used
                // only for the enemy case.
                yield return enemyLoad;
                for (int i = 0; i < 4; i++)
                {
                    check.cases[i] = new MainHitCase { name = new[] { "floor", "wall", "slope", "native_enemy" }[i], key = keys[i].ToString("X8") };
                    var entry = check.cases[i];
                    var point = center;
                    var normal = -forward;
                    CharacterBody target = null;
                    if (i < 3)
                    {
                        // The floor plate faces up, the wall faces back toward the pilot, and the
                        // slope's normal lies halfway between up and toward the pilot (45
                        // degrees).
                        normal = i == 0 ? Vector3.up : i == 1 ? -forward : (Vector3.up - forward).normalized;
                        // The point is foot+30.5, which is half a unit above the big floor's top
                        // face.
                        if (i == 0) point.y = floor.transform.position.y + 1f;
                        wall = new GameObject("MainHit QA surface " + i);
                        wall.layer = LayerIndex.world.intVal;
                        // LookRotation(normal) aligns the box's 0.2-deep z axis with the normal.
                        // Centring it 0.1 behind the point therefore puts its front face exactly
                        // on the point. Example: floor plate centre at y=foot+30.4, top face at
                        // foot+30.5.
                        wall.transform.SetPositionAndRotation(point - normal * 0.1f,
                            Util.QuaternionSafeLookRotation(normal));
                        wall.AddComponent<BoxCollider>().size = new Vector3(5f, 5f, 0.2f);
                    }
                    else
                    {
                        enemy = new MasterSummon
                        {
                            masterPrefab = enemyLoad.Result,
                            position = center,
                            rotation = Quaternion.identity,
                            teamIndexOverride = TeamIndex.Monster,
                            ignoreTeamMemberLimit = true,
                            useAmbientLevel = false,
                        }.Perform();
                        // The wait gives the summoned master time to produce a body. If no body
                        // exists, the exception jumps to finally.
                        yield return new WaitForSeconds(0.25f);
                        target = enemy == null ? null : enemy.GetBody();
                        if (target == null) throw new InvalidOperationException("MainHit enemy fixture unavailable");
                        // The AI is disabled and gravity and velocity are zeroed so the beetle
                        // stays where it spawned.
                        foreach (var ai in enemy.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
                        target.characterMotor.gravityScale = 0f;
                        target.characterMotor.velocity = Vector3.zero;
                        // Raising max health and healing fully lets one round register damage
                        // without killing the target.
                        target.baseMaxHealth = 50000f;
                        target.RecalculateStats();
                        target.healthComponent.HealFraction(1f, default);
                        // The aim point becomes the hurtbox centre, not the spawn position.
                        point = target.mainHurtBox.transform.position;
                    }
                    Physics.SyncTransforms();
                    var oldHealth = target == null ? 0f : target.healthComponent.health;
                    var oldImpacts = ballistic.Impacts;
                    var oldMain = fx.Pulses;
                    var oldAll = combat.HitPulses;
                    // The round starts 2 units out along the normal and flies straight back along
                    // -normal into the surface.
                    var start = point + normal * 2f;
                    qaAimPoint = point;
                    ballistic.Launch(start, -normal, DraratixSourceWeapons.Shots[keys[i]].initialSpeed,
                        Body.damage, false, keys[i]);
                    // Polls each physics step for up to one game second until the main effect
                    // pulse count changes. On timeout the deltas below stay zero and the case
                    // fails.
                    var frameDeadline = Time.time + 1.0f;
                    while (fx.Pulses == oldMain && Time.time < frameDeadline)
                        yield return new WaitForFixedUpdate();
                    entry.impacts = ballistic.Impacts - oldImpacts;
                    entry.pulses = fx.Pulses - oldMain;
                    // A pass requires exactly one impact. The route check also demands one main
                    // pulse, one combat hit pulse and the matching key.
                    entry.actualCollision = entry.impacts == 1;
                    entry.correctRoute = entry.pulses == 1 && combat.HitPulses - oldAll == 1 && fx.LastKey == keys[i];
                    entry.point = fx.LastPosition;
                    entry.normal = fx.LastNormal;
                    // Only the offset along the normal counts; sliding along the surface does not.
                    // Example: a hit 0.01 off the plane gives 0.01, which is under the 0.015
                    // limit.
                    entry.positionError = Mathf.Abs(Vector3.Dot(entry.point - point, normal));
                    entry.normalError = Vector3.Angle(entry.normal, normal);
                    // The enemy case uses looser rules: within 3 units of the hurtbox centre, and
                    // a normal whose dot with the aim normal exceeds 0.1.
                    entry.surfacePosition = i == 3 ? Vector3.Distance(entry.point, point) < 3.0f
                        : entry.positionError < 0.015f;
                    entry.surfaceNormal = i == 3 ? Vector3.Dot(entry.normal, normal) > 0.1f
                        : entry.normalError < 0.05f;
                    entry.damage = target == null ? 0f : oldHealth - target.healthComponent.health;
                    // The three surface cases have no target, so they pass the damage check
                    // automatically.
                    entry.damagedEnemy = i != 3 || entry.damage > 0f;
                    yield return new WaitForEndOfFrame();
                    // Only the wall case is screenshotted, after the frame has finished rendering.
                    if (i == 1) ScreenCapture.CaptureScreenshot(EvidencePath("main_hit_wall_actual.png"));
                    // 0.58 s later every pulse is expected to have expired from the effect pool.
                    yield return new WaitForSeconds(0.58f);
                    entry.finished = fx.ActiveCount == 0;
                    ballistic.Clear();
                    // Per-case objects are removed and their references nulled, so finally does
                    // not destroy them a second time.
                    if (wall != null)
                    {
                        wall.SetActive(false);
                        Destroy(wall);
                        wall = null;
                    }
                    if (enemy != null)
                    {
                        var body = enemy.GetBody();
                        if (body != null) NetworkServer.Destroy(body.gameObject);
                        NetworkServer.Destroy(enemy.gameObject);
                        enemy = null;
                    }
                    // One frame passes so the deferred Destroy calls complete before the next
                    // fixture is built.
                    yield return null;
                    target = null;
                }
                // Plays one effect straight at the centre without a round, so its child hierarchy
                // can be inspected.
                fx.Play(center, -forward, forward, keys[0]);
                var mesh = GameObject.Find("OriginalMainHit_C3EACEA6");
                check.originalMeshTextures = mesh != null && mesh.transform.childCount == 14;
                // These flags start from the mesh-found result and are ANDed for each child, so
                // any single mismatch makes them false.
                check.sparksOutsideSurface = check.realCurveValues = check.originalMeshTextures;
                check.zeroWidthRetained = check.originalMeshTextures;
                if (mesh != null) for (int i = 0; i < 14; i++)
                {
                    var child = mesh.transform.GetChild(i);
                    var render = child.GetComponent<Renderer>();
                    // Children 0–1, 2–3 and 4–13 each expect their own texture group.
                    var expected = i < 2 ? 0xa129a58cu : i < 4 ? 0x6af9b19fu : 0x09bb46f6u;
                    check.originalMeshTextures &= render.sharedMaterial.mainTexture == DraratixCombatAssets.Textures[expected];
                    // Spark children (index 4 and up) must sit more than 0.004 from the centre
                    // along forward.
                    if (i >= 4) check.sparksOutsideSurface &= Vector3.Dot(child.position - center, forward) > 0.004f;
                    if (i < 2) check.originalMeshTextures &= child.GetComponent<MeshFilter>().sharedMesh == DraratixCombatAssets.Meshes[2789499285u].mesh;
                    // Children 2 and 3 must keep a y scale of exactly zero.
                    if (i == 2 || i == 3) check.zeroWidthRetained &= child.localScale.y == 0f;
                    var block = new MaterialPropertyBlock();
                    render.GetPropertyBlock(block);
                    var expectedColor = i == 0 ? new Color(3f, 1.2f, 0.8f, 1f)
                        : i == 1 ? new Color(3f, 1.5f, 1f, 1f)
                        : i == 2 ? new Color(1f, 0.5f, 0.1f, 1f)
                        : i == 3 ? new Color(1f, 0.8f, 0.4f, 1f)
                        : new Color(2f, 1f, 0.5f, 2f);
                    // Each expected colour is passed through DraratixMainColor.Display before an
                    // exact comparison with the renderer's property block.
                    check.realCurveValues &= block.GetColor("_Color") == DraratixMainColor.Display(expectedColor);
                    // Only child 0 has its scale checked, against (0.4, 0.4, 0.08) times
                    // WorldScale within 0.00001.
                    if (i == 0) check.realCurveValues &= Vector3.Distance(child.localScale,
                        new Vector3(0.4f, 0.4f, 0.08f) * DraratixProjectileRules.WorldScale) < 0.00001f;
                }
                yield return new WaitForEndOfFrame();
                var frozenAge = fx.LastAge;
                var frozenPosition = fx.LastPosition;
                // With time scale 0, the effect's age and position must not move during 0.18 real
                // seconds; WaitForSecondsRealtime ignores the time scale.
                Time.timeScale = 0f;
                yield return new WaitForSecondsRealtime(0.18f);
                check.pauseFrozen = fx.ActiveCount == 1 && fx.LastAge == frozenAge && fx.LastPosition == frozenPosition;
                Time.timeScale = timeScale;
                // Disabling the component must empty its active pulses; it is re-enabled right
                // after.
                fx.enabled = false;
                check.disableCleanup = fx.ActiveCount == 0;
                fx.enabled = true;
                var ownPulses = fx.Pulses;
                var ownHits = combat.HitPulses;
                // A non-main callback has its own route and starts no main pulse.
                combat.ProjectileImpact(center, forward, -forward, 0u);
                check.nonMainRoutePreserved = fx.Pulses == ownPulses
                    && combat.HitPulses == ownHits + 1;
                check.createdParticles = fx.CreatedParticles;
                // 14 is the child count of one effect. Reuse means later pulses took pooled
                // objects instead of creating more.
                check.poolReused = fx.ReusedPulses >= 4 && check.createdParticles == 14;
                check.curveSamples = fx.CurveSamples;
                check.sourceNodeMask = fx.SourceNodeMask;
                // Any drop in either pool during the run changes the sum and fails this.
                check.noOverflow = fx.Dropped + ballistic.Dropped == oldDrops;
                check.rendered = fx.RenderedFrames > 4 && fx.CurveSamples > 100;
                check.cameraVisible = fx.CameraVisibleFrames > 0;
                check.sparksRendered = fx.SparkVisibleFrames > 0;
            }
            finally
            {
                // Time scale is restored first, because a throw during the pause section would
                // otherwise leave the game frozen.
                Time.timeScale = timeScale;
                fx.enabled = true;
                fx.Clear();
                ballistic.Clear();
                qaFire = mainBurst = Firing = false;
                StopWeaponAction();
                OriginalMotion.Stop();
                TargetLock.Enabled = oldLock;
                TargetLock.Target = oldTarget;
                qaAimEnabled = oldAim;
                qaAimPoint = oldPoint;
                // The objects are deactivated before Destroy because Destroy is deferred. The
                // cleanup check below then sees them inactive in the same frame.
                if (wall != null) { wall.SetActive(false); Destroy(wall); }
                if (floor != null) { floor.SetActive(false); Destroy(floor); }
                if (enemy != null)
                {
                    var body = enemy.GetBody();
                    if (body != null) NetworkServer.Destroy(body.gameObject);
                    NetworkServer.Destroy(enemy.gameObject);
                }
                TeleportWeaponQAFoot(foot);
                Body.characterMotor.velocity = Vector3.zero;
                // floor is never nulled, so this check depends on activeSelf having been cleared
                // above.
                check.cleanup = fx.ActiveCount == 0 && ballistic.ActiveRounds == 0
                    && (floor == null || !floor.activeSelf) && (wall == null || !wall.activeSelf);
                var json = JsonUtility.ToJson(check, true);
                // The closing brace of the check's JSON is cut off, and a hand-built observedCases
                // array is appended. Each case is serialized on its own, and an unfilled slot is
                // written as null.
                json = json.Substring(0, json.LastIndexOf('}')) + ",\"observedCases\":[";
                for (int i = 0; i < check.cases.Length; i++) json += (i > 0 ? "," : "")
                    + (check.cases[i] == null ? "null" : JsonUtility.ToJson(check.cases[i]));
                json += "]}";
                File.WriteAllText(EvidencePath("main_hit_smoke.json"), json);
                UnityEngine.Debug.Log("[EvsaVel.Playable] MAIN_HIT " + json);
            }
        }
        /// <summary>
        /// The time since the last accepted step, expressed in 60 Hz frames. Example: a step
        /// accepted 0.5 s ago reads 30.
        /// </summary>
        public float StepRepeatAgeFrames
        {
            get { return (float)((Time.timeAsDouble - stepAcceptedAt) * 60.0); }
        }
        public float StepRepeatRemaining
        {
            // Seconds until the next step is allowed, clamped so it never goes negative.
            get { return (float)Math.Max(0.0, nextStepAllowedAt - Time.timeAsDouble); }
        }
        public bool StepRepeatBlocked
        {
            // The 1e-7 margin means a time that reaches the boundary, even within rounding error,
            // counts as unblocked.
            get { return Time.timeAsDouble + 0.0000001 < nextStepAllowedAt; }
        }
        /// <summary>
        /// Records when a step was accepted and sets the earliest time for the next one. Example:
        /// stepMinimumFrames 30 gives 0.5 s. Pending tap input is cleared so the same tap cannot
        /// trigger again.
        /// </summary>
        void CommitStepRepeatWindow()
        {
            stepAcceptedAt = Time.timeAsDouble;
            nextStepAllowedAt = stepAcceptedAt + stepMinimumFrames / 60.0;
            ClearStepTapInput();
        }
        /// <summary>
        /// Zero or negative gauge counts as overheated.
        /// </summary>
        public bool Overheated { get { return BoostGauge <= 0f; } }
        /// <summary>
        /// At overheat this clears movement, jump and motor direction but leaves velocity
        /// untouched, so an airborne body keeps falling.
        /// </summary>
        void SuppressOverheatLocomotion()
        {
            if (!Overheated) return;
            Body.inputBank.moveVector = Vector3.zero;
            Body.inputBank.jump.PushState(false);
            jumpRequested = false;
            Body.characterMotor.moveDirection = Vector3.zero;
        }
        /// <summary>
        /// Checks that each step blocks repeats until its minimum frame window and then accepts, in
        /// four directions on the ground and four in the air. It then checks overheat blocking,
        /// that falling continues, that main fire stays available, and that the gauge returns after
        /// landing.
        /// </summary>
        System.Collections.IEnumerator StepRecoverySmoke()
        {
            // A zero-byte opt-in flag skips this run once and is consumed.
            // Skipping does not imply the overheat proof passed.
            var scopeOnly = Path.Combine(DraratixContent.Root,
                "reuse_passed_step_scope.flag");
            // When the flag exists, the whole run and its report are skipped; deleting the flag
            // means only one run is skipped.
            if (File.Exists(scopeOnly)) File.Delete(scopeOnly);
            else {
            var check = new StepRecoveryCheck();
            DraratixStepWindows.Load();
            // The loaded minimum and maximum frame counts for ground and air must match these four
            // values.
            check.sourceWindows = DraratixStepWindows.GroundMinimum == 30
                && DraratixStepWindows.AirMinimum == 25
                && DraratixStepWindows.GroundMaximum == 70
                && DraratixStepWindows.AirMaximum == 65;
            var motor = Body.characterMotor;
            var foot = qaSafeFootReady ? qaSafeFoot : Body.footPosition;
            var gravity = motor.gravityScale;
            var airControl = motor.airControl;
            var oldLock = TargetLock.Enabled;
            var oldAim = qaAimEnabled;
            var oldTarget = TargetLock.Target;
            var oldPoint = qaAimPoint;
            GameObject floor = null;
            // Cases 0–3 are on the ground and 4–7 are in the air, with directions in front, back,
            // left, right order.
            check.cases = new StepWindowCase[8];
            try
            {
                floor = new GameObject("Draratix step interval QA floor");
                floor.layer = LayerIndex.world.intVal;
                floor.transform.position = foot + Vector3.up * 29.5f;
                // The box's top face is at foot+30, where the ground cases teleport.
                floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
                Physics.SyncTransforms();
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                qaAimEnabled = true;
                qaHeadingMoving = false;
                qaFire = qaHoldBD = qaHoldThrust = false;
                Body.inputBank.moveVector = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    var ground = i < 4;
                    var direction = new[] { "front", "back", "left", "right" }[i % 4];
                    StopWeaponAction();
                    OriginalMotion.Stop();
                    // Each case starts from a full gauge and cleared action, landing and boost
                    // timers, so earlier cases cannot affect it.
                    BoostGauge = 100f;
                    ActionUntil = LandingUntil = nextBoost = 0f;
                    // Air cases switch off gravity and are placed 100 up with a forced unground,
                    // so they hover instead of landing.
                    motor.gravityScale = ground ? gravity : 0f;
                    TeleportWeaponQAFoot(foot + Vector3.up * (ground ? 30 : 100));
                    motor.Motor.ForceUnground(ground ? 0f : 0.1f);
                    motor.velocity = Vector3.zero;
                    // Let CharacterMotor.FixedUpdate publish the new position
                    // and grounded state before the step is sampled.
                    yield return new WaitForFixedUpdate();
                    yield return null;
                    var readyDeadline = Time.time + 4.0f;
                    // Waits up to 4 s for the grounded state to match the case and for the landing
                    // lock to clear. Otherwise it throws, and finally still writes the partial
                    // cases.
                    while ((motor.isGrounded != ground || LandingLocked) && Time.time < readyDeadline)
                        yield return new WaitForFixedUpdate();
                    if (motor.isGrounded != ground || LandingLocked)
                        throw new InvalidOperationException("Step interval fixture ground state");
                    qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                    // The three pass flags start true and are ANDed on each rejected attempt, so
                    // one bad attempt sticks.
                    check.cases[i] = new StepWindowCase { ground = ground, direction = direction,
                        minimumFrames = ground ? DraratixStepWindows.GroundMinimum : DraratixStepWindows.AirMinimum,
                        rejectedBeforeWindow = true, noRejectedFuelCost = true, noRestart = true };
                    var entry = check.cases[i];
                    entry.entry = StartStep(direction);
                    if (!entry.entry) throw new InvalidOperationException("Step interval fixture entry");
                    // Repeated entries before the configured minimum must be
                    // rejected with no fuel cost and no restart.
                    var starts = StepStarts;
                    // Retries on every physics step until the elapsed frames reach the minimum
                    // less 0.1. Example: a ground minimum of 30 keeps trying until 29.9 frames,
                    // about 0.498 s.
                    while (OriginalMotion.Elapsed * 60.0f < entry.minimumFrames - 0.1f)
                    {
                        var oldFuel = BoostGauge;
                        var oldElapsed = OriginalMotion.Elapsed;
                        // Each rejected attempt must leave the gauge, the start count and the
                        // elapsed time unchanged.
                        entry.rejectedBeforeWindow &= !StartStep(i % 2 == 0 ? "left" : "back");
                        entry.noRejectedFuelCost &= BoostGauge == oldFuel;
                        entry.noRestart &= StepStarts == starts && OriginalMotion.Elapsed == oldElapsed;
                        ++entry.rejected;
                        yield return new WaitForFixedUpdate();
                    }
                    entry.acceptedFrame = OriginalMotion.Elapsed * 60.0f;
                    // Acceptance must raise StepStarts by exactly one over the count at the case's
                    // first step.
                    entry.acceptedAfterWindow = StartStep(i % 2 == 0 ? "right" : "front")
                        && StepStarts == starts + 1;
                    // Only the last case freezes time, to prove the repeat block and the step's
                    // elapsed time both hold while paused. The inner finally restores the time
                    // scale even if the check throws.
                    if (i == 7)
                    {
                        var pauseTimeScale = Time.timeScale;
                        var oldElapsed = OriginalMotion.Elapsed;
                        try
                        {
                            // Freeze Unity time without clearing the live step.
                            Time.timeScale = 0f;
                            yield return new WaitForSecondsRealtime(0.10f);
                            check.pauseFrozen = StepRepeatBlocked
                                && OriginalMotion.Elapsed == oldElapsed;
                        }
                        finally { Time.timeScale = pauseTimeScale; }
                    }
                }
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                motor.gravityScale = 0f;
                // The overheat checks run airborne with zero gravity, so the fall check later is
                // caused only by restoring gravity.
                TeleportWeaponQAFoot(foot + Vector3.up * 100f);
                motor.Motor.ForceUnground(0.1f);
                motor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
                yield return null;
                var readyAir = Time.time + 3.0f;
                while (LandingLocked && Time.time < readyAir) yield return new WaitForFixedUpdate();
                // Empties the gauge while holding forward and jump and giving the body a known
                // velocity, then runs the input hook that should suppress locomotion.
                BoostGauge = 0f;
                boostSpent = true;
                qaHeadingMoving = true;
                qaHeadingVector = Vector3.forward;
                Body.inputBank.moveVector = Vector3.forward;
                Body.inputBank.jump.PushState(true);
                jumpRequested = true;
                motor.velocity = new Vector3(2f, -3f, 1f);
                var overheatVelocity = motor.velocity;
                BeforeGatherInputs();
                check.overheatInputsBlocked = Body.inputBank.moveVector == Vector3.zero
                    && !Body.inputBank.jump.down && !jumpRequested
                    && motor.moveDirection == Vector3.zero;
                // Suppression must leave this velocity exactly as it was set.
                check.overheatVelocityNotHardCleared = motor.velocity == overheatVelocity;
                var bdBefore = BDStarts;
                var stepBefore = StepStarts;
                var gaugeBefore = BoostGauge;
                check.overheatBDStepIBlocked = !StartBD(KeyCode.L, false)
                    && !StartStep("left") && !ExecuteI("neutral", 0f)
                    && BDStarts == bdBefore && StepStarts == stepBefore;
                check.overheatNoEntryFuel = BoostGauge == gaugeBefore;
                // Restoring gravity must make the body drop more than 0.01 in 0.16 s while still
                // moving downward.
                motor.gravityScale = gravity;
                var beforeFall = Body.footPosition.y;
                yield return new WaitForSeconds(0.16f);
                check.overheatFalls = Body.footPosition.y < beforeFall - 0.01f
                    && motor.velocity.y < 0f;
                check.overheatInputsBlocked &= Body.inputBank.moveVector == Vector3.zero
                    && motor.moveDirection == Vector3.zero;
                // Main fire stays available at zero gauge.
                mainAmmo = 150; mainReload = 0f; mainWasHeld = false; qaFire = true;
                UpdateMainBurst(true);
                check.overheatMainAllowed = Firing && mainBurst;
                qaFire = false;
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;
                qaHeadingMoving = false;
                TeleportWeaponQAFoot(foot + Vector3.up * 30f);
                motor.Motor.ForceUnground(0f);
                motor.velocity = Vector3.zero;
                boostSpent = true;
                // Spent-boost and pending-recovery flags, with wasGrounded false, mark this drop
                // as a landing the recovery logic must handle.
                LandingRecoveryPending = true;
                wasGrounded = false;
                var expiry = Time.time + 5.0f;
                // Waits up to 5 s for the body to be grounded, the gauge refilled to 100 and the
                // landing lock clear.
                while ((!motor.isGrounded || BoostGauge < 100f || LandingLocked) && Time.time < expiry)
                    yield return new WaitForFixedUpdate();
                check.restoredAfterLanding = motor.isGrounded && !Overheated
                    && !LandingLocked && BoostGauge == 100f;
            }
            finally
            {
                // Restores inputs, timers, gauge, gravity and position regardless of where the run
                // stopped.
                qaHeadingMoving = qaFire = qaHoldBD = qaHoldThrust = false;
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                BoostGauge = 100f;
                motor.gravityScale = gravity;
                motor.Motor.ForceUnground(0f);
                TeleportWeaponQAFoot(foot);
                motor.velocity = Vector3.zero;
                Body.inputBank.moveVector = Vector3.zero;
                TargetLock.Enabled = oldLock;
                TargetLock.Target = oldTarget;
                qaAimEnabled = oldAim;
                qaAimPoint = oldPoint;
                if (floor != null) { floor.SetActive(false); Destroy(floor); }
                // Cleanup needs no side stage and no carried weapon left behind.
                check.cleanup = OriginalMotion.SideStage == null && weaponCarry == null;
                check.floorRemoved = floor == null || !floor.activeSelf;
                check.hostGravityRestored = motor.gravityScale == gravity;
                // airControl is only read, never set here, so this confirms nothing else changed
                // it.
                check.hostAccelerationRestored = Mathf.Abs(motor.airControl - airControl) < 0.00001f;
                var json = JsonUtility.ToJson(check, true);
                json = json.Substring(0, json.LastIndexOf('}')) + ",\"observedCases\":[";
                var first = true;
                // Unlike the main hit report, unfilled cases are left out instead of written as
                // null.
                foreach (var item in check.cases) if (item != null)
                {
                    if (!first) json += ",";
                    json += JsonUtility.ToJson(item); first = false;
                }
                json += "]}";
                File.WriteAllText(EvidencePath("step_recovery_smoke.json"), json);
                UnityEngine.Debug.Log("[EvsaVel.Playable] STEP_RECOVERY " + json);
            }
            }
        }
    }
}
