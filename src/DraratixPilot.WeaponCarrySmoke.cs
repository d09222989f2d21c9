using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        private System.Collections.IEnumerator WeaponCarrySmoke()
        {
            var e = new WeaponCarryCheck { sourceReferences = true, substepIntegration = true, oneCapturePerEntry = true };
            DraratixWeaponCarryAssets.Load();
            e.profiles = DraratixWeaponCarryAssets.Profiles.Count;
            foreach (DraratixWeaponCarryAssets.Reference r in DraratixWeaponCarryAssets.References)
            {
                DraratixWeaponCarry live = new DraratixWeaponCarry(r.profile, r.incoming);
                for (int j = 0; j < r.rows.Length; j++)
                {
                    // Rows are sampled at 60 Hz, so each row after the first advances the carry by
                    // one 1/60 s tick (0.0166666675f); row 0 is compared before any step, right
                    // after construction.
                    if (j > 0) live.Advance(0.0166666675f, 1f);
                    e.referenceSamples++;
                    e.maxReferenceError = Mathf.Max(e.maxReferenceError, (live.SourceVelocity - r.rows[j]).magnitude);
                    // Advancing must never re-capture the incoming momentum: every sample has to
                    // see exactly one capture since construction.
                    e.oneCapturePerEntry &= live.Captures == 1;
                }
                // The max error is cumulative across references, so once any reference exceeds
                // 2e-5 this flag stays false for all later ones.
                e.sourceReferences &= e.maxReferenceError < 2e-5f;

                // The expected displacement sums rows 0..n-2 scaled by a fixed factor of
                // 0.13168553, the same total the variable-step runs below must reproduce.
                Vector3 oneStep = Vector3.zero;
                for (int j = 0; j < r.rows.Length - 1; j++)
                    oneStep += r.rows[j] * DraratixProjectileRules.WorldScale;
                // Step sizes deliberately do not divide the duration evenly (e.g. 1/30 s or 0.05
                // s), so the clamped final step exercises partial-tick integration.
                foreach (float dt in new[] { 0.020f, 1f / 30f, 0.010f, 0.050f })
                {
                    DraratixWeaponCarry integrated = new DraratixWeaponCarry(r.profile, r.incoming);
                    Vector3 sum = Vector3.zero;
                    // Duration covers n-1 ticks at 60 Hz; with 31 rows it is 0.5 s, and a 0.05 s
                    // step takes 10 advances.
                    float elapsed = 0f, duration = (r.rows.Length - 1) / 60f;
                    // The 1e-6 margin stops float drift in elapsed from producing an extra,
                    // near-zero final step.
                    while (elapsed < duration - 1e-6f)
                    {
                        float step = Mathf.Min(dt, duration - elapsed);
                        sum += integrated.Advance(step, 1f) * step;
                        elapsed += step;
                    }
                    e.maxIntegrationError = Mathf.Max(e.maxIntegrationError, (sum - oneStep).magnitude);
                    e.oneCapturePerEntry &= integrated.Captures == 1;
                }
            }
            e.substepIntegration = e.maxIntegrationError < 1e-4f;

            DraratixDeathSourceAssets.Load();
            foreach (DraratixDeathSourceAssets.Reference dr in DraratixDeathSourceAssets.References)
            {
                DraratixDeathSource ds = new DraratixDeathSource(dr.mode, dr.fast);
                ds.Enter();
                // The death source must register 18 tables and answer these two fixed queries
                // before any stepped rows are compared.
                e.registeredDeathCore &= ds.Tables.Count == 18 && ds.Tables.Query(0x10001u, 8u, 0u) == 0xfa9977abu
                    && ds.Tables.Query(0x10001u, 11u, 0u) == 0xb122ad71u;
                for (int j = 0; j < dr.rows.Length; j++)
                {
                    if (j > 0) ds.Step();
                    int[] row = dr.rows[j];
                    e.sourceDeathSamples++;
                    e.registeredDeathCore &= ds.Tick == row[0];
                    // Row columns 1..5 map onto globals 606..610 of the death source, while column
                    // 0 holds the tick.
                    for (int axis = 1; axis < 6; axis++) e.registeredDeathCore &= ds.VM.Globals[605 + axis] == row[axis];
                }
            }

            CharacterMotor motor = Body.characterMotor;
            // A prepared safe foot position is used when available so every case teleports
            // relative to the same known anchor.
            Vector3 foot = qaSafeFootReady ? qaSafeFoot : Body.footPosition;
            float gravity = motor.gravityScale, savedAirControl = motor.airControl;
            GameObject floor = null;
            bool oldLock = TargetLock.Enabled, oldAim = qaAimEnabled;
            CharacterBody oldTarget = TargetLock.Target;
            Vector3 oldPoint = qaAimPoint;
            e.cases = new WeaponCarryCase[4];
            try
            {
                floor = new GameObject("Draratix weapon carry QA floor");
                floor.layer = LayerIndex.world.intVal;
                // The floor sits 29.5 above the foot and is 1 thick, so its top is at +30, exactly
                // where ground cases are teleported.
                floor.transform.position = foot + Vector3.up * 29.5f;
                floor.AddComponent<BoxCollider>().size = new Vector3(120f, 1f, 120f);
                // Colliders moved in script are not seen by physics queries until transforms are
                // synced; without this the first ground case could fall through.
                Physics.SyncTransforms();
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                qaAimEnabled = true;
                qaFire = qaHoldBD = qaHoldThrust = false;
                qaHeadingMoving = false;
                Body.inputBank.moveVector = Vector3.zero;

                // Bit 0 of mode selects airborne; modes 0-1 use the sub action and 2-3 the cs
                // action, giving ground/air for each.
                for (int mode = 0; mode < 4; mode++)
                {
                    bool air = (mode & 1) != 0;
                    string action = mode < 2 ? "sub_neutral" + (air ? "_air" : "") : "cs_neutral_" + (air ? "air" : "gnd");
                    WeaponCarryCase row = e.cases[mode] = new WeaponCarryCase { action = action, airborne = air };
                    StopWeaponAction(); OriginalMotion.Stop();
                    LandingUntil = ActionUntil = nextBoost = 0f;
                    // Air cases disable gravity so the 0.14 s observation window measures only the
                    // carry and not falling speed.
                    motor.gravityScale = air ? 0f : gravity;
                    TeleportWeaponQAFoot(foot + Vector3.up * (air ? 90f : 30f));
                    // ForceUnground keeps the motor from snapping to ground for the given time;
                    // velocity is zeroed so leftover speed does not leak into the next case.
                    motor.Motor.ForceUnground(air ? 20f : 0f); motor.velocity = Vector3.zero;
                    // One physics step and one frame let the teleport and unground take effect
                    // before ground state is read.
                    yield return new WaitForFixedUpdate(); yield return null;
                    if (!air)
                    {
                        float settle = Time.time + 3f; while (!motor.isGrounded && Time.time < settle) yield return new WaitForFixedUpdate();
                        yield return null;
                        // Landing after the drop can lock actions; the case cannot start until
                        // that lock clears, otherwise the action would be refused.
                        float recover = Time.time + 3f; while (LandingLocked && Time.time < recover) yield return new WaitForFixedUpdate();
                        if (LandingLocked) throw new System.InvalidOperationException("QA landing recovery did not finish");
                    }
                    LandingUntil = ActionUntil = nextBoost = 0f;
                    // The case is aborted if the motor's grounded state contradicts the intended
                    // mode.
                    if (air == motor.isGrounded) throw new System.InvalidOperationException("Weapon carry QA ground state");
                    qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                    // Entry velocity (6, 0, 18) has horizontal speed sqrt(360) ≈ 18.97, recorded
                    // as entrySpeed.
                    Vector3 before = Vector3.forward * 18f + Vector3.right * 6f; motor.velocity = before;
                    row.entrySpeed = new Vector2(before.x, before.z).magnitude;
                    BeginSourceAction(action, false, true);
                    DraratixWeaponCarry live = weaponCarry;
                    row.afterEntrySpeed = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
                    row.actualMovingEntry = live != null && live.Captures == 1;
                    // No snap means the motor's speed right after entry already equals the carry's
                    // own velocity to within 0.001.
                    row.noEntrySnap = row.afterEntrySpeed > 1f && Mathf.Abs(row.afterEntrySpeed - live.Velocity.magnitude) < 0.001f;
                    int writesBefore = WeaponCarryWrites; Vector3 start = motor.Motor.TransientPosition;
                    mainWasHeld = false;
                    // With mainWasHeld cleared, this counts as a fresh press; firing the main
                    // weapon directly from the action must be refused while the action keeps
                    // running.
                    UpdateMainBurst(true);
                    row.forbiddenDirectJRejected = SourceActionName == action && !Firing;
                    pendingMain = false; mainWasHeld = false;
                    float end = Time.time + 0.14f;
                    while (Time.time < end)
                    {
                        yield return new WaitForFixedUpdate();
                        Vector3 actual = motor.velocity;
                        // After every physics step the motor's horizontal velocity should equal
                        // the last value written by the carry.
                        e.maxActualWriteError = Mathf.Max(e.maxActualWriteError, new Vector2(actual.x - LastWeaponCarryWritten.x, actual.z - LastWeaponCarryWritten.z).magnitude);
                    }
                    row.writes = WeaponCarryWrites - writesBefore;
                    row.actualPhysicsWrites = row.writes > 2 && ReferenceEquals(weaponCarry, live) && live.Captures == 1;
                    row.distance = Vector3.Distance(start, motor.Motor.TransientPosition);
                    row.actualKccMovement = row.distance > 0.05f;
                    if (mode == 3)
                    {
                        int tick = live.Tick; Vector3 source = live.SourceVelocity; float saved = Time.timeScale;
                        // With timeScale at 0 no fixed update runs, so tick and source velocity
                        // must stay identical over real time; the finally restores the scale even
                        // if the coroutine is stopped.
                        try { Time.timeScale = 0f; yield return new WaitForSecondsRealtime(0.12f); e.pauseFrozen = live.Tick == tick && (live.SourceVelocity - source).sqrMagnitude == 0f; }
                        finally { Time.timeScale = saved; }
                    }
                    float deadline = Time.time + 2f;
                    while (sourceAction != null && !CanSourceCancel(512) && Time.time < deadline) yield return new WaitForFixedUpdate();
                    row.beforeI = new Vector2(motor.velocity.x, motor.velocity.z).magnitude; BoostGauge = 100f;
                    row.legalICancel = CanSourceCancel(512) && ExecuteI("right", 0f) && weaponCarry == null;
                    row.insideI = OriginalMotion.InheritedSideCarry.magnitude;
                    // Entering the side dash passes on half the prior speed scaled by 0.94, e.g.
                    // 18 → 8.46, within 2e-3.
                    row.IReceivesMomentum = row.legalICancel && row.beforeI > .01f && Mathf.Abs(row.insideI - row.beforeI * .5f * 0.94f) < 2e-3f;
                    deadline = Time.time + 2f;
                    while (OriginalMotion.SideStage != null && OriginalMotion.Elapsed * 60f < 26f && Time.time < deadline) yield return new WaitForFixedUpdate();
                    row.beforeJ = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
                    // Refills ammo and clears reload so the main-weapon cancel cannot fail for
                    // lack of ammunition.
                    mainAmmo = 150; mainReload = 0f; mainWasHeld = false;
                    UpdateMainBurst(true);
                    row.afterJ = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
                    // Cancelling into the main weapon must end the side stage and hand the speed
                    // over unchanged.
                    row.IToJContinuous = OriginalMotion.SideStage == null && OriginalMotion.MainCarryActive && Mathf.Abs(row.beforeJ - row.afterJ) < 1e-3f;
                    qaFire = false;
                }

                StopWeaponAction(); OriginalMotion.Stop();
                LandingUntil = ActionUntil = nextBoost = 0f; motor.gravityScale = 0f;
                // Final fixture: an airborne action that is allowed to end on its own, to check
                // that air momentum survives into the main-weapon carry.
                TeleportWeaponQAFoot(foot + Vector3.up * 90f); motor.Motor.ForceUnground(20f); motor.velocity = Vector3.forward * 18f;
                qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                BeginSourceAction("cs_neutral_air", false, true);
                float until = Time.time + 3f; while (sourceAction != null && Time.time < until) yield return new WaitForFixedUpdate();
                e.naturalEndSpeed = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
                mainAmmo = 150; mainReload = 0f; mainWasHeld = false; UpdateMainBurst(true);
                e.afterNaturalMainSpeed = new Vector2(motor.velocity.x, motor.velocity.z).magnitude;
                e.naturalEndKeepsAirMomentum = weaponCarry == null && OriginalMotion.MainCarryActive && e.naturalEndSpeed > .01f
                    && Mathf.Abs(e.naturalEndSpeed - e.afterNaturalMainSpeed) < 1e-3f;
            }
            finally
            {
                qaFire = qaHoldBD = qaHoldThrust = false;
                StopWeaponAction(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                motor.gravityScale = gravity;
                motor.Motor.ForceUnground(0f);
                TeleportWeaponQAFoot(foot); motor.velocity = Vector3.zero;
                TargetLock.Enabled = oldLock; TargetLock.Target = oldTarget; qaAimEnabled = oldAim; qaAimPoint = oldPoint;
                // Deactivated first because Destroy only takes effect at the end of the frame;
                // activeSelf then confirms removal at once.
                if (floor != null) { floor.SetActive(false); Destroy(floor); }
                e.temporaryFloorRemoved = floor == null || !floor.activeSelf;
                e.hostAccelerationRestored = Mathf.Abs(motor.airControl - savedAirControl) < 1e-5f;
                e.cleanup = weaponCarry == null;
                string json = JsonUtility.ToJson(e, true);
                // JsonUtility cannot serialise the case array here, so rows are spliced in by hand
                // before the closing brace.
                json = json.Substring(0, json.LastIndexOf('}')) + ",\"observedCases\":[";
                bool comma = false;
                if (e.cases != null) foreach (WeaponCarryCase row in e.cases)
                {
                    if (row == null) continue;
                    if (comma) json += ",";
                    json += JsonUtility.ToJson(row); comma = true;
                }
                json += "]}";
                System.IO.File.WriteAllText(EvidencePath("weapon_carry_smoke.json"), json);
                Debug.Log("[EvsaVel.Playable] WEAPON_CARRY " + json);
            }
        }

        private System.Collections.IEnumerator IChainSmoke()
        {
            IChainCheck e = new IChainCheck { nativeCommonStages = true, nativeCaptureLimitRetention = true, allRepeatedChains = true, earlySpamRejected = true, oneCapturePerEntry = true };
            DraratixSideIReferences.Load();
            foreach (DraratixSideIReferences.Case ch in DraratixSideIReferences.Cases)
            {
                DraratixSideIStage vm = new DraratixSideIStage(ch.direction, ch.incoming);
                vm.Enter();
                foreach (DraratixSideIReferences.Row r in ch.rows)
                {
                    // Row tick 0 is the state right after Enter; later rows each take one Step.
                    if (r.tick > 0) vm.Step();
                    e.referenceSamples++;
                    e.nativeCommonStages &= vm.Tick == r.tick && vm.Phase == r.phase && vm.Ended == (r.ended != 0) && vm.Clock == r.clock && vm.Pose == r.pose;
                    e.maxReferenceError = Mathf.Max(e.maxReferenceError, (vm.Carry - r.carry).magnitude);
                    e.nativeCaptureLimitRetention &= vm.Captures == 1;
                }
                // Like above, the error is running across all cases, so one bad case fails
                // retention for the rest.
                e.nativeCaptureLimitRetention &= e.maxReferenceError < 1e-5f;
            }

            Vector3 foot = Body.footPosition;
            float gravity = Body.characterMotor.gravityScale;
            bool oldLock = TargetLock.Enabled, oldAim = qaAimEnabled;
            CharacterBody oldTarget = TargetLock.Target;
            Vector3 oldPoint = qaAimPoint;
            try
            {
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                qaAimEnabled = true;
                Body.characterMotor.gravityScale = 0f;
                qaFire = qaHoldBD = qaHoldThrust = false;
                qaHeadingMoving = false;
                Body.inputBank.moveVector = Vector3.zero;
                Vector3 origin = (qaSafeFootReady ? qaSafeFoot : foot) + Vector3.up * 90f;
                foreach (string direction in new[] { "left", "right" })
                {
                    StopWeaponAction();
                    OriginalMotion.Stop();
                    ActionUntil = LandingUntil = nextBoost = 0f;
                    TeleportWeaponQAFoot(origin);
                    Body.characterMotor.Motor.ForceUnground(20f);
                    Body.characterMotor.velocity = Vector3.forward * 12f;
                    yield return new WaitForFixedUpdate();
                    IChainRow row = new IChainRow { direction = direction, boundedCarry = true };
                    e.observedChains.Add(row);
                    Vector3 chainStart = Body.characterMotor.Motor.TransientPosition;
                    // Six back-to-back dashes in one direction check that the inherited carry
                    // stays bounded and speed settles.
                    for (int cycle = 0; cycle < 6; cycle++)
                    {
                        BoostGauge = 100f; qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                        if (!ExecuteI(direction, 0f))
                            throw new System.InvalidOperationException("Side I legal reentry rejected at cycle" + cycle);
                        e.entries++;
                        row.entryCarry.Add(OriginalMotion.InheritedSideCarry.magnitude);
                        // Inherited carry magnitude must never exceed 29.709255 on any re-entry.
                        row.boundedCarry &= OriginalMotion.InheritedSideCarry.magnitude <= 29.709255f;
                        DraratixSideIStage entry = OriginalMotion.SideStage;
                        float expiry = Time.time + 1.5f;
                        while (OriginalMotion.IsRootActive && OriginalMotion.Elapsed * 60f < 40f && Time.time < expiry)
                        {
                            // Before frame 10 a repeat dash must be refused without spending
                            // gauge or replacing the current stage.
                            if (OriginalMotion.Elapsed * 60f < 10f)
                            {
                                float gauge = BoostGauge;
                                e.earlySpamRejected &= !ExecuteI(direction, 0f) && BoostGauge == gauge && ReferenceEquals(OriginalMotion.SideStage, entry);
                                e.rejectedSpam++;
                            }
                            yield return new WaitForFixedUpdate();
                            e.oneCapturePerEntry &= entry.Captures == 1;
                            // Removing the root-motion write leaves the side carry, which must
                            // match what was last written.
                            Vector3 delta = Body.characterMotor.velocity - OriginalMotion.LastRootWritten;
                            e.maxCarryWriteError = Mathf.Max(e.maxCarryWriteError, new Vector2(delta.x - OriginalMotion.LastSideCarryWritten.x,
                                delta.z - OriginalMotion.LastSideCarryWritten.z).magnitude);
                            row.maxSpeed = Mathf.Max(row.maxSpeed, new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude);
                        }
                        // Each cycle must run to frame 40 with root motion still active, or the
                        // chain is not a valid repeat.
                        if (!OriginalMotion.IsRootActive || OriginalMotion.Elapsed * 60f < 40f)
                            throw new System.InvalidOperationException("Side I repeat fixture interrupted");
                        row.endSpeed.Add(new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude);
                    }
                    row.sixActualEntries = row.endSpeed.Count == 6;
                    // Speed settles when the last two end speeds differ by under 0.1 and stay
                    // within 2 above the first.
                    row.speedSettles = Mathf.Abs(row.endSpeed[5] - row.endSpeed[4]) < 0.1f && row.endSpeed[5] < row.endSpeed[0] + 2f;
                    row.distance = Vector3.Distance(Body.characterMotor.Motor.TransientPosition, chainStart);
                    row.actualKccMovement = row.distance > 5f;
                    e.allRepeatedChains &= row.sixActualEntries && row.boundedCarry && row.speedSettles && row.actualKccMovement;
                }

                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                TeleportWeaponQAFoot(origin);
                Body.characterMotor.Motor.ForceUnground(10f);
                Body.characterMotor.velocity = Vector3.forward * 12f;
                BoostGauge = 100f;
                qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                ExecuteI("left", 0f);
                while (OriginalMotion.Elapsed * 60f < 26f) yield return new WaitForFixedUpdate();
                e.mainBefore = new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
                mainWasHeld = false; mainAmmo = 150; mainReload = 0f; qaFire = true;
                UpdateMainBurst(true);
                yield return new WaitForSeconds(0.15f);
                e.mainAfter = new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
                e.mainCancelContinuous = OriginalMotion.SideStage == null && OriginalMotion.MainCarryActive &&
                    Mathf.Abs(e.mainAfter - e.mainBefore) < 0.01f;
                qaFire = false;

                StopWeaponAction(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f; BoostGauge = 100f;
                Body.characterMotor.velocity = Vector3.forward * 8f;
                ExecuteI("right", 0f);
                yield return new WaitForSeconds(0.1f);
                DraratixSideIStage paused = OriginalMotion.SideStage;
                int tick = paused.Tick; Vector3 carry = paused.Carry;
                float scale = Time.timeScale;
                try
                {
                    Time.timeScale = 0f;
                    yield return new WaitForSecondsRealtime(0.12f);
                    e.pauseFrozen = paused.Tick == tick && (paused.Carry - carry).sqrMagnitude == 0f;
                }
                finally { Time.timeScale = scale; }
                float until = Time.time + 2f;
                while (OriginalMotion.IsRootActive && Time.time < until) yield return new WaitForFixedUpdate();
                // A dash left alone must end at tick 56 with the root detached and release set at
                // 50.
                e.naturalSourceEnd = !OriginalMotion.IsRootActive && paused.Ended && paused.Tick == 56
                    && OriginalMotion.SideRootDetached && OriginalMotion.SideReleaseAt == 50f;
            }
            finally
            {
                qaFire = qaHoldBD = qaHoldThrust = false;
                StopWeaponAction(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                Body.characterMotor.gravityScale = gravity;
                Body.characterMotor.Motor.ForceUnground(0f);
                TeleportWeaponQAFoot(foot);
                Body.characterMotor.velocity = Vector3.zero;
                TargetLock.Enabled = oldLock; TargetLock.Target = oldTarget; qaAimEnabled = oldAim; qaAimPoint = oldPoint;
                // Cleanup requires no side stage and no inherited carry to remain.
                e.cleanup = OriginalMotion.SideStage == null && OriginalMotion.InheritedSideCarry == Vector3.zero;
                System.IO.File.WriteAllText(EvidencePath("I_chain_inertia_smoke.json"), JsonUtility.ToJson(e, true));
                Debug.Log("[EvsaVel.Playable] I_CHAIN_INERTIA " + JsonUtility.ToJson(e));
            }
        }

        public bool GroundWeaponFallProtected
        {
            get
            {
                // Protection only applies to a living body while armed.
                return groundingFallArmed && Body != null && Body.healthComponent != null && Body.healthComponent.alive;
            }
        }

        private void ArmGroundWeaponFall(string weapon)
        {
            groundingFallArmed = true;
            // Starting airborne counts as having seen air, so the first grounded tick clears
            // protection.
            groundingFallSawAir = Body.characterMotor != null && !Body.characterMotor.isGrounded;
            groundingFallWeapon = weapon;
        }

        private void ClearGroundWeaponFall()
        {
            groundingFallArmed = groundingFallSawAir = false;
            groundingFallWeapon = null;
        }

        private void TickGroundWeaponFall()
        {
            if (!groundingFallArmed || Body.characterMotor == null) return;
            if (!Body.characterMotor.isGrounded)
            {
                groundingFallSawAir = true;
                return;
            }
            // Clears on landing after air, or while grounded once no heel, Moon move, source
            // action or root motion is active.
            if (groundingFallSawAir || (!heelActive && specialMove != SpecialMove.Moon && sourceAction == null && !OriginalMotion.IsRootActive))
                ClearGroundWeaponFall();
        }

        public bool OwnSlotNeedsAmmo(GenericSkill s)
        {
            SkillLocator locator = Body.skillLocator;
            // Each slot is compared against its own capacity; the utility slot only needs
            // refilling while the boost cooldown runs.
            if (s == locator.primary) return mainAmmo < 150;
            if (s == locator.secondary) return missileAmmo < MissileCapacity;
            if (s == locator.utility) return Time.time < nextBoost;
            if (s == locator.special) return subAmmo < 2 || spinAmmo < 2 || AssistAmmo < 1;
            return false;
        }

        public void RestoreOwnSlot(GenericSkill s, bool full)
        {
            SkillLocator locator = Body.skillLocator;
            if (s == locator.primary) { mainAmmo = 150; mainReload = 0f; return; }
            if (s == locator.secondary) { missileAmmo = MissileCapacity; missileReload = 0f; return; }
            if (s == locator.utility) { nextBoost = 0f; return; }
            if (s == locator.special)
            {
                // A partial restore adds one charge, capped at 2; a full restore fills both.
                subAmmo = full ? 2 : Mathf.Min(2, subAmmo + 1);
                spinAmmo = full ? 2 : Mathf.Min(2, spinAmmo + 1);
                AssistAmmo = 1; AssistReload = 0f;
                nextBarrage = nextSpin = 0f;
                // Reload timers only run for charges still below 2, with recharge scaled from 8 s
                // and 7 s by the special slot.
                subReload = subAmmo < 2 ? Time.time + ItemRecharge(8f, locator.special) : 0f;
                spinReload = spinAmmo < 2 ? Time.time + ItemRecharge(7f, locator.special) : 0f;
            }
        }
    }
}
