using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using EvsaVel;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that snapshots body, motor, lock, aim and gauge state first and restores it in
        /// the finally block; it yields physics steps so the body actually moves between checks.
        /// </summary>
        IEnumerator GroundStockSmoke()
        {
            Vector3 origin = Body.footPosition;
            CharacterMotor m = Body.characterMotor;
            float gravity = m.gravityScale;
            HealthComponent hp = Body.healthComponent;
            // Shield and barrier are captured because they are zeroed below, so that a drop in
            // health alone measures landing damage.
            float health = hp.health, shield = hp.shield, barrier = hp.barrier, boost = BoostGauge, awake = AwakeningGauge;
            CharacterBody.BodyFlags flags = Body.bodyFlags;
            bool oldLock = TargetLock.Enabled;
            bool oldAim = qaAimEnabled;
            Vector3 oldPoint = qaAimPoint;
            CharacterBody oldTarget = TargetLock.Target;
            GameObject floor = null;
            // Collects the per-weapon rows in cases plus the global flags that are serialized at
            // the end.
            GroundStockCheck e = new GroundStockCheck();
            try
            {
                // Clears running actions, firing, target lock and move input so only the forced
                // weapon action drives the body.
                StopWeaponAction();
                OriginalMotion.Stop();
                qaFire = false;
                qaAimEnabled = true;
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                Body.inputBank.moveVector = Vector3.zero;
                m.gravityScale = 1f;
                // The cube is 150 by 1 by 150 and sits 35 units above the start point on the world
                // layer, so the character motor treats it as ground.
                floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                floor.name = "Draratix grounding fall QA temporary floor";
                floor.layer = LayerIndex.world.intVal;
                floor.transform.position = origin + Vector3.up * 35f;
                floor.transform.localScale = new Vector3(150f, 1f, 150f);
                // Pushes the new collider position into physics before the first teleport; without
                // it, ground probes could still see the floor at its spawn position.
                Physics.SyncTransforms();
                // The cube is 1 unit tall, so its top face is 0.5 above its centre; 0.55 places
                // the reference foot just above that face.
                Vector3 foot = floor.transform.position + Vector3.up * 0.55f;
                hp.shield = hp.barrier = 0f;
                string[] weapons = { "front_U", "front_I", "back_I", "spin_front_air", "spin_front_gnd", "spin_back" };
                for (int i = 0; i < weapons.Length; i++)
                {
                    StopWeaponAction();
                    OriginalMotion.Stop();
                    ActionUntil = LandingUntil = 0f;
                    // Each weapon starts 3 units above the floor from rest; the short forced
                    // unground keeps the motor from snapping straight to ground.
                    TeleportWeaponQAFoot(foot + Vector3.up * 3f);
                    m.Motor.ForceUnground(.1f);
                    m.velocity = Vector3.zero;
                    yield return new WaitForFixedUpdate();
                    qaAimPoint = Body.corePosition + Vector3.forward * 80f;
                    // A full boost gauge keeps gauge cost from stopping the weapon from starting.
                    BoostGauge = 100f;
                    GroundFallCase row = new GroundFallCase { weapon = weapons[i] };
                    e.cases.Add(row);
                    if (weapons[i] == "front_U") row.started = BeginForwardMelee();
                    else if (weapons[i] == "front_I" || weapons[i] == "back_I") row.started = BeginSpecialMelee(weapons[i] == "front_I" ? "front" : "back", 0f);
                    else
                    {
                        BeginSourceAction(weapons[i], true, false);
                        row.started = SourceActionName == weapons[i];
                    }
                    // A start only counts if the weapon also raised the fall-protection flag.
                    row.started &= GroundWeaponFallProtected;
                    while (Body.HasBuff(RoR2Content.Buffs.Immune)) Body.RemoveBuff(RoR2Content.Buffs.Immune);
                    hp.health = hp.fullHealth;
                    float before = hp.health;
                    int query = DraratixGroundWeaponSafety.ProtectedContacts;
                    GlobalEventManager.instance.OnCharacterHitGround(Body, Vector3.down * 70f);
                    // Blocked means health did not change and the protected-contact counter rose
                    // by exactly one for this synthetic 70-unit downward impact.
                    row.highSpeedNativeFallBlocked = hp.health == before && DraratixGroundWeaponSafety.ProtectedContacts == query + 1;
                    // Repeats on later weapons until it succeeds once: 3 armor-bypassing damage
                    // with no attacker must still lower health while protection is on, and health
                    // is put back afterwards.
                    if (!e.normalDamageStillApplies)
                    {
                        hp.TakeDamage(new DamageInfo { attacker = null, damage = 3f, position = Body.corePosition, damageType = DamageType.BypassArmor, procCoefficient = 0f });
                        e.normalDamageStillApplies = hp.health < before;
                        hp.health = before;
                    }
                    query = DraratixGroundWeaponSafety.ProtectedContacts;
                    float started = Time.time;
                    float end = Time.time + 7f;
                    while (!m.isGrounded && Time.time < end) yield return null;
                    row.seconds = Time.time - started;
                    row.actualGroundContact = m.isGrounded;
                    // Counts protected contacts from the real landing only, since the counter was
                    // re-read after the synthetic hit.
                    row.nativeProtectedQueries = DraratixGroundWeaponSafety.ProtectedContacts - query;
                    row.protectedPhysicalQuery = row.nativeProtectedQueries > 0;
                    // Health lost since before includes the synthetic hit and the landing; under
                    // 0.01 counts as no damage.
                    row.damage = before - hp.health;
                    row.noLandingDamage = Mathf.Abs(row.damage) < .01f;
                    Body.AddBuff(RoR2Content.Buffs.Immune);
                    // Two physics steps with Immune back on let the landing settle before the next
                    // weapon.
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForFixedUpdate();
                }
                // Passes only with all six rows present and every row passing all five checks.
                e.allGroundWeapons = e.cases.Count == 6 && e.cases.TrueForAll(c => c.started && c.highSpeedNativeFallBlocked && c.actualGroundContact && c.protectedPhysicalQuery && c.noLandingDamage);
                // After the last landing, the protection flag must already be cleared.
                e.oneLandingOnly = !GroundWeaponFallProtected;
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;
                while (Body.HasBuff(RoR2Content.Buffs.Immune)) Body.RemoveBuff(RoR2Content.Buffs.Immune);
                hp.health = hp.fullHealth;
                float normal = hp.health;
                // Control case: with no weapon active, the same synthetic impact must still cause
                // damage.
                GlobalEventManager.instance.OnCharacterHitGround(Body, Vector3.down * 70f);
                e.normalFallStillDamages = hp.health < normal;
                hp.health = hp.fullHealth;
                // Starting then stopping a melee must drop the protection flag.
                BeginForwardMelee();
                StopWeaponAction();
                e.cancelClearsProtection = !GroundWeaponFallProtected;
                Body.AddBuff(RoR2Content.Buffs.Immune);

                // Resets the native slots to full stock, empties the pilot's own ammo and pushes
                // reload and boost timers 50 seconds out, so each refill shows up as a full count
                // or a zero timer.
                SkillLocator s = Body.skillLocator;
                s.primary.Reset(); s.secondary.Reset(); s.utility.Reset(); s.special.Reset();
                mainAmmo = 0; mainReload = Time.time + 50f;
                missileAmmo = 0; missileReload = Time.time + 50f;
                subAmmo = spinAmmo = 0;
                AssistAmmo = 0; AssistReload = Time.time + 50f;
                nextBoost = Time.time + 50f;
                // Distinct gauge values let the check below prove that ammo packs and skill resets
                // leave them untouched.
                BoostGauge = 37f; AwakeningGauge = 42f;
                bool full = s.secondary.stock == s.secondary.maxStock && s.special.stock == s.special.maxStock;
                // An ammo pack must still be accepted even though the native secondary and special
                // stocks are already full.
                e.ammoPackWorksWithFullNativeStock = full && s.secondary.CanApplyAmmoPack() && s.special.CanApplyAmmoPack();
                s.ApplyAmmoPack();
                // One pack gives main 150 and missiles at MissileCapacity, clears both reload
                // timers, and gives sub, spin and assist one charge each with the boost timer
                // cleared.
                e.ammoPackWorksWithFullNativeStock &= mainAmmo == 150 && missileAmmo == MissileCapacity;
                e.magazineReloadCleared = mainReload == 0f && missileReload == 0f;
                e.extraWeaponsRefilled = subAmmo == 1 && spinAmmo == 1 && AssistAmmo == 1 && AssistReload == 0f && nextBoost == 0f;
                // Two more packs must cap main and missiles, take sub and spin to 2, and keep
                // assist at 1.
                s.ApplyAmmoPack(); s.ApplyAmmoPack();
                e.ammoCapped = mainAmmo == 150 && missileAmmo == MissileCapacity && subAmmo == 2 && spinAmmo == 2 && AssistAmmo == 1;
                mainAmmo = missileAmmo = subAmmo = spinAmmo = AssistAmmo = 0;
                mainReload = missileReload = AssistReload = Time.time + 50f;
                // A native skill reset after emptying everything must give the same caps and zero
                // reload timers.
                s.ResetSkills();
                e.nativeResetRefills = mainAmmo == 150 && missileAmmo == MissileCapacity && subAmmo == 2 && spinAmmo == 2 && AssistAmmo == 1 && mainReload == 0f && missileReload == 0f && AssistReload == 0f;
                e.boostAndAwakeningPreserved = Mathf.Abs(BoostGauge - 37f) < .001f && Mathf.Abs(AwakeningGauge - 42f) < .001f;
                e.originalBodyFlagsUnchanged = Body.bodyFlags == flags;
            }
            finally
            {
                // Restores the captured values and re-adds Immune only if it is absent, so no
                // extra stack accumulates.
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = LandingUntil = 0f;
                BoostGauge = boost; AwakeningGauge = awake;
                m.gravityScale = gravity;
                TargetLock.Enabled = oldLock;
                TargetLock.Target = oldTarget;
                qaAimEnabled = oldAim;
                qaAimPoint = oldPoint;
                hp.health = health; hp.shield = shield; hp.barrier = barrier;
                if (!Body.HasBuff(RoR2Content.Buffs.Immune)) Body.AddBuff(RoR2Content.Buffs.Immune);
                // Sends the body back to its start point with zero velocity.
                TeleportWeaponQAFoot(origin);
                m.velocity = Vector3.zero;
                m.Motor.ForceUnground(0f);
                // Destroy is deferred to the end of the frame, so deactivating first lets the next
                // line see the floor as gone at once.
                if (floor != null) { floor.SetActive(false); UnityEngine.Object.Destroy(floor); }
                e.temporaryFloorRemoved = floor == null || !floor.activeSelf;
                e.stateRestored = !GroundWeaponFallProtected && Body.bodyFlags == flags;
            }
            string json = JsonUtility.ToJson(e, true);
            // Cuts e's JSON at its last closing brace and appends an observedCases array of each
            // row's JSON; for example, an object ending in "x": true and a newline before }
            // becomes ... "x": true plus ,"observedCases":[{...},{...}]}.
            json = json.Substring(0, json.LastIndexOf('}')) + ",\"observedCases\":[";
            for (int i = 0; i < e.cases.Count; i++)
            {
                if (i > 0) json += ",";
                json += JsonUtility.ToJson(e.cases[i]);
            }
            json += "]}";
            // Writes the evidence file, then logs the same text with a GROUND_STOCK tag.
            File.WriteAllText(EvidencePath("ground_stock_smoke.json"), json);
            Debug.Log("[EvsaVel.Playable] GROUND_STOCK " + json);
        }

        /// <summary>
        /// Returns seconds unchanged for a null slot; otherwise a positive override replaces the
        /// nominal time, which is scaled, reduced by a flat amount, floored at 0.5 and capped at
        /// the nominal time. The penalty is added after the cap: 8 seconds with scale 0.5 and flat
        /// 1 gives max(0.5, 3) = 3, then min(8, 3) = 3, plus the penalty.
        /// </summary>
        public static float ItemRecharge(float seconds, GenericSkill slot)
        {
            if (slot == null) return seconds;
            float nominal = slot.cooldownOverride > 0f ? slot.cooldownOverride : seconds;
            return Mathf.Min(nominal, Mathf.Max(.5f, nominal * slot.cooldownScale - slot.flatCooldownReduction)) + slot.temporaryCooldownPenalty;
        }
        /// <summary>
        /// 40 base missiles plus one per effective SecondarySkillMagazine; 40 when there is no body
        /// or inventory.
        /// </summary>
        public int MissileCapacity { get { return 40 + (Body == null || Body.inventory == null ? 0 : Body.inventory.GetItemCountEffective(RoR2Content.Items.SecondarySkillMagazine)); } }
        /// <summary>
        /// Capacity growth adds the same number of missiles, and a drop clamps ammo to the new cap.
        /// With the last seen cap at 40, a new cap of 42 and 30 ammo, ammo becomes 32; a later cap
        /// of 41 leaves 32, but 42 ammo would clamp to 41.
        /// </summary>
        void UpdateItemCapacity()
        {
            int now = MissileCapacity;
            if (now > itemMissileCapacity) missileAmmo += now - itemMissileCapacity;
            missileAmmo = Mathf.Min(missileAmmo, now);
            itemMissileCapacity = now;
        }

        IEnumerator NIStageSmoke()
        {
            NIStageCheck e = new NIStageCheck();
            // The flags start true and are ANDed with each sample, so any single mismatch keeps
            // them false.
            e.sourceCases = true;
            e.sourceStageTransitions = true;
            e.sourceCostCallbacks = true;
            e.sourcePoseClock = true;
            DraratixNIStageAssets.Load();
            foreach (DraratixNIStageAssets.Reference c in DraratixNIStageAssets.References)
            {
                // Each reference gets a fresh stage whose target and distance callbacks return
                // that reference's fixed values.
                DraratixNIStage vm = new DraratixNIStage();
                vm.HasTarget = () => c.target;
                vm.Distance = () => c.distance;
                vm.Enter();
                // Row 0 is checked right after Enter and later rows after one Step each. In each
                // row, column 1 is the phase, 2 is the ended flag, 3 the clock, 4 the pose, 5 the
                // speed and 6 the cost.
                for (int i = 0; i < c.rows.Length; i++)
                {
                    if (i > 0) vm.Step();
                    int[] expected = c.rows[i];
                    e.referenceSamples++;
                    e.sourceStageTransitions = e.sourceStageTransitions && vm.Phase == expected[1] && vm.Ended == (expected[2] != 0);
                    e.sourceCostCallbacks = e.sourceCostCallbacks && vm.Cost == expected[6];
                    e.sourcePoseClock = e.sourcePoseClock && vm.Clock == expected[3] && (int)vm.Pose == expected[4] && vm.Speed == expected[5];
                    e.maxCostError = Mathf.Max(e.maxCostError, Mathf.Abs(vm.Cost - expected[6]));
                    e.maxPoseError = Mathf.Max(e.maxPoseError, Mathf.Abs(vm.Clock - expected[3]));
                }
                // Every reference must reach the ended state by its last row.
                e.sourceCases = e.sourceCases && vm.Ended;
                // Ticks for the 10000 and 2500 distance references are kept for the
                // near-versus-far comparison below.
                if (c.distance == 10000) e.farTicks = vm.Tick;
                if (c.distance == 2500) e.nearTicks = vm.Tick;
            }

            Vector3 foot = Body.footPosition;
            float gravity = Body.characterMotor.gravityScale;
            bool locked = TargetLock.Enabled;
            CharacterBody oldTarget = TargetLock.Target;
            GameObject floor = null;
            try
            {
                floor = new GameObject("NI source stages QA floor");
                floor.layer = LayerIndex.world.intVal;
                floor.transform.position = foot + Vector3.up * 45f;
                // A bare 100 by 1 by 100 box collider 45 units above the foot serves as the floor.
                floor.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
                Physics.SyncTransforms();
                StopWeaponAction();
                OriginalMotion.Stop();
                TargetLock.Enabled = false;
                // Zero gravity plus a 3-second forced unground keep the body airborne for the
                // whole action.
                Body.characterMotor.gravityScale = 0f;
                TeleportHelper.TeleportBody(Body, floor.transform.position + Vector3.up * 5f);
                Body.characterMotor.velocity = Vector3.zero;
                Body.characterMotor.Motor.ForceUnground(3f);
                yield return null;
                ActionUntil = LandingUntil = nextBoost = 0f;
                BoostGauge = 100f;
                int costs = NeutralICostUnits;
                ExecuteI("neutral", 0f);
                float at = Time.time;
                bool sawRecovery = false, legal = false;
                e.noUpImpulse = true;
                float deadline = at + 2f;
                // Polls each physics step for up to 2 seconds. Recovery is seen if phase 3 shows
                // the air recovery clip, legal notes any moment main fire was allowed mid-motion,
                // and an upward motion write of 0.1 or more clears noUpImpulse.
                while (neutralIMotion && Time.time < deadline)
                {
                    sawRecovery = sawRecovery || (NIPhase == 3 && ActionClip == "kamae_sht_air_fr");
                    legal = legal || NIAllowsMain;
                    e.noUpImpulse = e.noUpImpulse && NeutralILastWritten.y < .1f;
                    yield return new WaitForFixedUpdate();
                }
                e.farSeconds = Time.time - at;
                e.actualRecoveryPose = sawRecovery;
                // Main fire must be refused during the motion but allowed once it has ended.
                e.mainLegalWindow = !legal && !neutralIMotion && NIAllowsMain;
                // Needs the near case to end in fewer ticks, the motion to be finished and exactly
                // 1940 cost units spent by this run.
                e.actualNearEndsEarlier = e.nearTicks < e.farTicks && !neutralIMotion && NeutralICostUnits - costs == 1940;

                ActionUntil = LandingUntil = nextBoost = 0f;
                BoostGauge = 100f;
                ExecuteI("neutral", 0f);
                yield return new WaitForSeconds(.1f);
                // Freezes time for 0.12 real seconds; neither the stage tick nor the cost may
                // advance, and the inner finally restores the time scale even if this step fails.
                float scale = Time.timeScale;
                int tick = niStage.Tick;
                int paid = NeutralICostUnits;
                try
                {
                    Time.timeScale = 0f;
                    yield return new WaitForSecondsRealtime(.12f);
                    e.pauseFrozen = niStage.Tick == tick && NeutralICostUnits == paid;
                }
                finally { Time.timeScale = scale; }
                // A side step acts as the cancel; over the next 0.15 seconds neither cost nor
                // motion writes may change.
                StartStep("left");
                int stopped = NeutralICostUnits, writes = NeutralIMotionWrites;
                yield return new WaitForSeconds(.15f);
                e.cancelStopsCosts = NeutralICostUnits == stopped;
                e.cancelStopsMotion = !neutralIMotion && NeutralIMotionWrites == writes;
            }
            finally
            {
                StopWeaponAction();
                // Stops any cost still running before the body is moved back and the floor
                // destroyed.
                CancelNeutralICost(false);
                OriginalMotion.Stop();
                TargetLock.Enabled = locked;
                TargetLock.Target = oldTarget;
                Body.characterMotor.gravityScale = gravity;
                TeleportHelper.TeleportBody(Body, foot);
                Body.characterMotor.velocity = Vector3.zero;
                ActionUntil = LandingUntil = 0f;
                BoostGauge = 100f;
                if (floor != null) UnityEngine.Object.Destroy(floor);
                // Set once the restore steps finish, just before the result is written.
                e.cleanup = true;
            }
            // Saves indented JSON as evidence and logs a compact copy with an NI_STAGES tag.
            File.WriteAllText(EvidencePath("NI_stages_smoke.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] NI_STAGES " + JsonUtility.ToJson(e));
        }
    }
}
