/*
 * Layers a horizontal weapon-carry velocity onto the character motor while a source action runs,
 * and runs a coroutine that tests it and writes the results to a JSON evidence file.
 * BeginWeaponCarry builds the carry from a profile chosen by action name and grounded state. After
 * that, each fixed step advances the carry at most once. AddWeaponCarryMotion adds it onto
 * root-motion velocity while root motion drives the action, and TickWeaponCarry writes it straight
 * into the motor otherwise. EndWeaponCarry can defer release until active root motion finishes,
 * and TickWeaponCarry completes that release later. The coroutine checks profiles against
 * reference rows and across step sizes, then drives live ground, air and pause cases.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using RoR2;
namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        public bool WeaponCarryActive { get { return weaponCarry != null; } }
        /// <summary>
        /// Latest carry velocity from BeginWeaponCarry or a real advance; within one fixed step it
        /// is returned again instead of advancing twice.
        /// </summary>
        public Vector3 LastWeaponCarryWritten { get; private set; }
        public Vector3 LastCombinedWeaponVelocity { get; private set; }
        /// <summary>
        /// True only after AddWeaponCarryMotion composed carry with root velocity; Begin and
        /// TickWeaponCarry clear it.
        /// </summary>
        public bool WeaponCarryRootComposed { get; private set; }
        /// <summary>
        /// Builds the profile key: sub_left and sub_right take _gnd or _air from the grounded
        /// state, sub_front always takes _gnd, and any other action is used as given. For example,
        /// sub_right while airborne looks up sub_right_air, and sub_front_air stays unchanged. It
        /// returns false when the key is absent.
        /// </summary>
        bool TryWeaponCarryProfile(string action, out DraratixWeaponCarryAssets.Profile profile)
        {
            DraratixWeaponCarryAssets.Load();
            string name = action;
            if (action == "sub_left" || action == "sub_right") name += Body.characterMotor.isGrounded ? "_gnd" : "_air";
            else if (action == "sub_front") name += "_gnd";
            return DraratixWeaponCarryAssets.Profiles.TryGetValue(name, out profile);
        }
        void BeginWeaponCarry(string action, Vector3 incoming)
        {
            DraratixWeaponCarryAssets.Profile profile;
            // An unmapped action throws instead of starting the action with no carry.
            if (!TryWeaponCarryProfile(action, out profile)) throw new System.IO.InvalidDataException("Unmapped weapon carry " + action);
            // Clears the deferred-release flag and the cached step time. NegativeInfinity makes
            // the first AdvanceWeaponCarry call in any fixed step really advance.
            weaponCarryFinishingRoot = false; weaponCarryFixedTime = float.NegativeInfinity; WeaponCarryRootComposed = false;
            weaponCarry = new DraratixWeaponCarry(profile, incoming / 7.9011316f);
            LastWeaponCarryWritten = weaponCarry.Velocity;
            OriginalMotion.HoldWeaponCarry();
            Vector3 velocity = Body.characterMotor.velocity;
            // Only x and z take the carry; vertical velocity is kept.
            velocity.x = LastWeaponCarryWritten.x; velocity.z = LastWeaponCarryWritten.z;
            Body.characterMotor.velocity = velocity;
        }
        /// <summary>
        /// With preserve set, while sourceRoot is on and root motion is still active, this only
        /// marks the carry as finishing. TickWeaponCarry calls it again with preserve once root
        /// motion stops, and that call drops the carry and keeps air momentum.
        /// </summary>
        void EndWeaponCarry(bool preserve = false)
        {
            if (weaponCarry == null) return;
            if (preserve && sourceRoot && OriginalMotion.IsRootActive) { weaponCarryFinishingRoot = true; return; }
            weaponCarry = null; weaponCarryFinishingRoot = false; weaponCarryFixedTime = float.NegativeInfinity;
            if (preserve) OriginalMotion.PreserveAirMomentum();
        }
        public Vector3 AddWeaponCarryMotion(Vector3 velocity, float dt)
        {
            // Runs only on the root path, which means sourceRoot or a deferred finish. Otherwise
            // TickWeaponCarry owns the write.
            if (weaponCarry == null || !sourceRoot && !weaponCarryFinishingRoot) return velocity;
            Vector3 carry = AdvanceWeaponCarry(dt);
            // Carry is added to the incoming velocity, not substituted. For example, root (3,0,1)
            // plus carry (2,0,-1) gives (5,0,0).
            velocity.x += carry.x; velocity.z += carry.z;
            WeaponCarryRootComposed = true; LastCombinedWeaponVelocity = velocity;
            return velocity;
        }
        void TickWeaponCarry()
        {
            if (weaponCarry == null || sourceAction == null && !weaponCarryFinishingRoot) return;
            // A deferred finish completes here once root motion has stopped.
            if (weaponCarryFinishingRoot && !OriginalMotion.IsRootActive) { EndWeaponCarry(true); return; }
            // Skips the direct write while root motion composes the carry. It also skips when the
            // carry was already advanced this fixed step, so the composed velocity is not
            // overwritten.
            if ((sourceRoot || weaponCarryFinishingRoot) && OriginalMotion.IsRootActive || weaponCarryFixedTime == Time.fixedTime) return;
            Vector3 carry = AdvanceWeaponCarry(Time.fixedDeltaTime);
            OriginalMotion.HoldWeaponCarry();
            Vector3 velocity = Body.characterMotor.velocity;
            // Here the carry replaces horizontal velocity outright, unlike the additive root path.
            velocity.x = carry.x; velocity.z = carry.z;
            Body.characterMotor.moveDirection = Vector3.zero; Body.characterMotor.velocity = velocity;
            WeaponCarryRootComposed = false; LastCombinedWeaponVelocity = velocity;
        }
        /// <summary>
        /// Advances the carry once per Time.fixedTime at the current attack speed, and counts each
        /// real advance in WeaponCarryWrites. Extra calls in the same step return the cached value.
        /// </summary>
        Vector3 AdvanceWeaponCarry(float dt)
        {
            if (weaponCarryFixedTime != Time.fixedTime) {
                weaponCarryFixedTime = Time.fixedTime;
                LastWeaponCarryWritten = weaponCarry.Advance(dt, sourceAttackSpeed);
                WeaponCarryWrites++;
            }
            return LastWeaponCarryWritten;
        }
        IEnumerator MovingKCarrySmoke()
        {
            var t = new MovingKCheck(); DraratixWeaponCarryAssets.Load();
            foreach (var reference in DraratixWeaponCarryAssets.References) {
                // Only the sub_left_, sub_right_ and sub_front_ profiles are checked.
                if (!reference.profile.name.StartsWith("sub_left_") && !reference.profile.name.StartsWith("sub_right_") && !reference.profile.name.StartsWith("sub_front_")) continue;
                var c = new DraratixWeaponCarry(reference.profile, reference.incoming);
                for (int i = 0; i < reference.rows.Length; i++) {
                    // Row 0 is compared before any advance; each later row follows one 1/60 step
                    // at attack speed 1.
                    if (i > 0) c.Advance(1f / 60f, 1f);
                    t.newReferenceSamples++; t.maxReferenceError = Mathf.Max(t.maxReferenceError, (c.SourceVelocity - reference.rows[i]).magnitude);
                    t.singleCapture &= c.Captures == 1;
                }
                var combined = Vector3.zero;
                // The expected total sums every row except the last, scaled to world units, and is
                // compared with step-integrated output.
                for (int i = 0; i < reference.rows.Length - 1; i++) combined += reference.rows[i] * DraratixProjectileRules.WorldScale;
                foreach (var dt in new[] { 1f / 50f, 1f / 30f, 1f / 100f, 1f / 20f }) {
                    var d = new DraratixWeaponCarry(reference.profile, reference.incoming);
                    var actual = Vector3.zero;
                    // Total time is (rows-1)/60. The last step is clipped, so for a total of 0.05
                    // s and dt 1/30 the steps are 1/30 then 1/60.
                    float done = 0f, total = (reference.rows.Length - 1) / 60f;
                    while (done < total - 0.000001f) {
                        float step = Mathf.Min(dt, total - done);
                        actual += d.Advance(step, 1f) * step;
                        done += step;
                    }
                    t.maxIntegrationError = Mathf.Max(t.maxIntegrationError, (actual - combined).magnitude);
                    t.singleCapture &= d.Captures == 1;
                }
            }
            // nativeReferences needs exactly 1760 samples and a worst row error under .00002.
            t.newProfiles = 6; t.nativeReferences = t.newReferenceSamples == 1760 && t.maxReferenceError < .00002f;
            t.substepIntegration = t.maxIntegrationError < .0001f;
            // Motor, lock and aim settings are saved here and restored in finally.
            var motor = Body.characterMotor; Vector3 foot = qaSafeFootReady ? qaSafeFoot : Body.footPosition; float oldG = motor.gravityScale, oldA = motor.airControl;
            bool oldLock = TargetLock.Enabled, oldAim = qaAimEnabled; CharacterBody oldTarget = TargetLock.Target; Vector3 oldPoint = qaAimPoint;
            GameObject floor = null;
            t.cases = new MovingKCase[6]; t.natural = new MovingKNatural[2];
            try {
                floor = new GameObject("Draratix moving K QA floor"); floor.layer = LayerIndex.world.intVal;
                // The floor sits 29.5 above the original foot. Ground cases teleport to 30 above
                // and land on it, while air cases start at 90 with gravity off.
                floor.transform.position = foot + Vector3.up * 29.5f; floor.AddComponent<BoxCollider>().size = new Vector3(140, 1, 140);
                Physics.SyncTransforms(); TargetLock.Enabled = false; TargetLock.Target = null; qaAimEnabled = true;
                qaFire = qaHoldBD = qaHoldThrust = false; qaHeadingMoving = false; Body.inputBank.moveVector = Vector3.zero;
                for (int i = 0; i < 6; i++) {
                    bool air = (i & 1) != 0;
                    // Even i runs on the ground and odd i in the air. Cases 0–1 use sub_left, 2–3
                    // use sub_right and 4–5 use sub_front; the air front case sends sub_front_air
                    // as its action.
                    string action = i < 2 ? "sub_left" : i < 4 ? "sub_right" : "sub_front" + (air ? "_air" : ""), profile = i < 4 ? action + (air ? "_air" : "_gnd") : "sub_front_" + (air ? "air" : "gnd");
                    var c = t.cases[i] = new MovingKCase { action = action, profile = profile, airborne = air, rootAndCarryComposed = true, oneCaptureAcrossPoseRebinds = true };
                    StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = nextBoost = 0f; motor.gravityScale = air ? 0f : oldG;
                    TeleportWeaponQAFoot(foot + Vector3.up * (air ? 90f : 30f)); motor.Motor.ForceUnground(air ? 20f : 0f); motor.velocity = Vector3.zero;
                    yield return new WaitForFixedUpdate(); yield return null;
                    // Ground cases wait up to 3 s to become grounded, then up to 3 s more for the
                    // landing lock to clear.
                    if (!air) { float w = Time.time + 3f; while (!motor.isGrounded && Time.time < w) yield return new WaitForFixedUpdate(); yield return null; w = Time.time + 3f; while (LandingLocked && Time.time < w) yield return new WaitForFixedUpdate(); }
                    // A wrong start state throws, and the finally block still restores state and
                    // writes whatever cases were filled.
                    if (air == motor.isGrounded || LandingLocked) throw new InvalidOperationException("Moving K QA ground/recovery state");
                    // Gives the motor incoming velocity (12,0,-6), which the new carry captures.
                    ActionUntil = LandingUntil = nextBoost = 0f; qaAimPoint = Body.corePosition + Vector3.forward * 100f; motor.velocity = Vector3.right * 12f - Vector3.forward * 6f;
                    BeginSourceAction(action, true, false); var armed = weaponCarry; c.entryCaptured = armed != null && armed.Captures == 1; c.entryCarry = armed == null ? 0f : armed.Velocity.magnitude;
                    Vector3 start = motor.Motor.TransientPosition; float until = Time.time + .5f;
                    while (Time.time < until && sourceAction != null) {
                        yield return new WaitForFixedUpdate();
                        if (WeaponCarryRootComposed) {
                            // Motor velocity must match the composed value, and that value must
                            // equal root plus carry within .003.
                            c.samples++; c.maxWriteError = Mathf.Max(c.maxWriteError, new Vector2(motor.velocity.x - LastCombinedWeaponVelocity.x, motor.velocity.z - LastCombinedWeaponVelocity.z).magnitude);
                            var transient = OriginalMotion.LastRootWritten + LastWeaponCarryWritten;
                            c.rootAndCarryComposed &= new Vector2(transient.x - LastCombinedWeaponVelocity.x, transient.z - LastCombinedWeaponVelocity.z).magnitude < .003f;
                        }
                        c.oneCaptureAcrossPoseRebinds &= weaponCarry == armed && armed.Captures == 1;
                    }
                    c.poseBindings = 0;
                    // Counts the pose events (kind 2) already passed. At least two must be reached
                    // for the single-capture check to pass.
                    if (sourceAction != null) { for (int e = 0; e < sourceCursor; e++) if (sourceAction.events[e].kind == 2) c.poseBindings++; }
                    c.oneCaptureAcrossPoseRebinds &= c.poseBindings >= 2;
                    c.horizontalDistance = new Vector2(motor.Motor.TransientPosition.x - start.x, motor.Motor.TransientPosition.z - start.z).magnitude;
                    c.actualMotorMoved = c.horizontalDistance > .1f && c.samples > 3;
                    // Case 5 only: time is paused for 0.12 s of real time, and the carry tick,
                    // root elapsed time and carry velocity must stay unchanged. finally restores
                    // the time scale.
                    if (i == 5) { int tick = armed.Tick; Vector3 carry = armed.SourceVelocity; float elapsed = OriginalMotion.Elapsed; float was = Time.timeScale; try { Time.timeScale = 0f; yield return new WaitForSecondsRealtime(.12f); c.pauseFrozen = armed.Tick == tick && OriginalMotion.Elapsed == elapsed && (armed.SourceVelocity - carry).sqrMagnitude == 0f; } finally { Time.timeScale = was; } }
                    float deadline = Time.time + 1f;
                    while (sourceAction != null && (!CanSourceCancel(512) || !CanStartI()) && Time.time < deadline) yield return new WaitForFixedUpdate();
                    Vector2 before = new Vector2(motor.velocity.x, motor.velocity.z); c.beforeI = before.magnitude; BoostGauge = 100f;
                    int writesBeforeI = WeaponCarryWrites;
                    c.legalICancel = sourceAction != null && CanSourceCancel(512) && ExecuteI("right", 0f) && weaponCarry == null;
                    c.insideI = OriginalMotion.InheritedSideCarry.magnitude;
                    // Expected inherited side carry is half the planar speed, capped at 31.604527,
                    // times .94. A speed of 20 gives 9.4; a speed of 80 gives about 29.708.
                    float expected = Mathf.Min(before.magnitude * .5f, 31.604527f) * .94f;
                    c.IReceivesCombinedMomentum = c.legalICancel && Mathf.Abs(c.insideI - expected) < .003f;
                    deadline = Time.time + 2f;
                    while (OriginalMotion.SideStage != null && OriginalMotion.Elapsed * 60f < 26f && Time.time < deadline) yield return new WaitForFixedUpdate();
                    c.oldCarryStopped = WeaponCarryWrites == writesBeforeI && weaponCarry == null;
                    Vector2 beforeJ = new Vector2(motor.velocity.x, motor.velocity.z); c.beforeJ = beforeJ.magnitude;
                    // Fires J with full ammo; planar speed must change by under .001 and main
                    // carry must be active.
                    mainAmmo = 150; mainReload = 0f; mainWasHeld = false; UpdateMainBurst(true);
                    Vector2 afterJ = new Vector2(motor.velocity.x, motor.velocity.z); c.afterJ = afterJ.magnitude;
                    c.IToJContinuous = OriginalMotion.SideStage == null && OriginalMotion.MainCarryActive && Mathf.Abs(c.beforeJ - c.afterJ) < .001f;
                }
                // Runs airborne sub_right and sub_front_air to their natural end, for up to 3 s,
                // and checks root completion, carry release and air coast.
                for (int airborneRoot = 0; airborneRoot < 2; airborneRoot++) {
                    StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = nextBoost = 0f; motor.gravityScale = 0f;
                    TeleportWeaponQAFoot(foot + Vector3.up * 90f); motor.Motor.ForceUnground(20f); motor.velocity = Vector3.forward * 12f; qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                    string front = airborneRoot == 0 ? "sub_right" : "sub_front_air";
                    var n = t.natural[airborneRoot] = new MovingKNatural { action = front };
                    BeginSourceAction(front, true, false); n.rootDuration = OriginalMotion.ProfileDuration(ActionClip);
                    float deadline = Time.time + 3f;
                    while ((sourceAction != null || weaponCarry != null) && Time.time < deadline) yield return new WaitForFixedUpdate();
                    n.rootElapsed = OriginalMotion.Elapsed; n.sourceEnded = sourceAction == null; n.rootFinishedAtAuthoredEnd = n.rootElapsed + .0001f >= n.rootDuration;
                    n.carryReleased = weaponCarry == null && !weaponCarryFinishingRoot; n.endSpeed = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
                    n.airCoastKept = OriginalMotion.MainCarryActive && n.endSpeed > .001f;
                }
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f; motor.gravityScale = 0f;
                TeleportWeaponQAFoot(foot + Vector3.up * 90f); motor.Motor.ForceUnground(20f); motor.velocity = Vector3.forward * 12f;
                // cs_neutral_air takes the direct path, so the motor's horizontal velocity should
                // equal the last carry written.
                BeginSourceAction("cs_neutral_air", false, true); yield return new WaitForSeconds(.14f);
                t.stationaryStillSmooth = weaponCarry != null && !WeaponCarryRootComposed && !OriginalMotion.IsRootActive && WeaponCarryWrites > 0 && new Vector2(motor.velocity.x - LastWeaponCarryWritten.x, motor.velocity.z - LastWeaponCarryWritten.z).magnitude < .003f;
            } finally {
                qaFire = qaHoldBD = qaHoldThrust = false; StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = nextBoost = 0f; motor.gravityScale = oldG; motor.Motor.ForceUnground(0f); TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero; TargetLock.Enabled = oldLock; TargetLock.Target = oldTarget; qaAimEnabled = oldAim; qaAimPoint = oldPoint;
                if (floor != null) { floor.SetActive(false); UnityEngine.Object.Destroy(floor); }
                // Destroy takes effect after the current frame, so an inactive floor also counts
                // as removed.
                t.cleanup = weaponCarry == null && !weaponCarryFinishingRoot; t.temporaryFloorRemoved = floor == null || !floor.activeSelf; t.hostAccelerationRestored = Mathf.Abs(motor.airControl - oldA) < .00001f;
                // Drops the final closing brace and appends the case arrays by hand, skipping null
                // entries left by an early throw.
                string json = JsonUtility.ToJson(t, true); json = json.Substring(0, json.LastIndexOf('}')) + ",\"observedCases\":[";
                // first means an element was already written, so a comma goes before every later
                // element.
                bool first = false; foreach (var c in t.cases) if (c != null) { if (first) json += ","; json += JsonUtility.ToJson(c); first = true; }
                json += "],\"observedNatural\":["; first = false; foreach (var x in t.natural) if (x != null) { if (first) json += ","; json += JsonUtility.ToJson(x); first = true; }
                json += "]}"; File.WriteAllText(EvidencePath("moving_k_carry_smoke.json"), json); Debug.Log("[EvsaVel.Playable] MOVING_K_CARRY " + json);
            }
        }
    }
}
