/*
 * Runs two in-game smoke checks for the pilot and writes their results as evidence. Each coroutine
 * saves the body's foot position, gravity, aim and target-lock state. It lifts the body 60 units
 * with gravity off, spawns Beetle masters from the addressable prefab with their AI disabled, then
 * drives the pilot's weapon, lock and movement methods and fills a check object. BackMeleeSmoke
 * covers the back melee through a miss, a timed hit, a step interrupt and the victim's death.
 * InertiaLockSmoke covers nearest and Tab target choice, then carried velocity through boost-dash
 * release, side melee, main fire and landing. A finally block restores the saved state and
 * destroys what was spawned before the JSON is written and logged.
 */
namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Each phase starts with StopWeaponAction, OriginalMotion.Stop and zeroed
        /// ActionUntil/LandingUntil, so a leftover action cannot move the counters that phase
        /// compares.
        /// </summary>
        System.Collections.IEnumerator BackMeleeSmoke()
        {
            // Results accumulate here and are written only if the try block completes; an
            // exception still runs the finally block but skips the file writes at the end.
            var e = new BackMeleeCheck();
            // The captured values are what the finally block puts back; foot is also the final
            // teleport destination.
            var foot = Body.footPosition; float gravity = Body.characterMotor.gravityScale;
            bool oldAim = qaAimEnabled, oldLock = TargetLock.Enabled; UnityEngine.Vector3 oldPoint = qaAimPoint;
            var oldTarget = TargetLock.Target; RoR2.CharacterMaster enemy = null; RoR2.CharacterBody victim = null;
            try
            {
                // Weapon data is loaded first because the shot-kind filter below indexes
                // DraratixSourceWeapons.Shots.
                DraratixSourceWeapons.Load(); StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f;
                // Zero gravity and a lift of 60 units above the safe foot, or the current foot if
                // none is ready, keep the body airborne for the whole check.
                Body.characterMotor.gravityScale = 0f; TeleportWeaponQAFoot((qaSafeFootReady ? qaSafeFoot : foot) + UnityEngine.Vector3.up * 60f);
                Body.characterMotor.Motor.ForceUnground(20f); Body.characterMotor.velocity = UnityEngine.Vector3.zero;
                // With the lock off and the aim fixed 100 units ahead, the first BeginBackMelee
                // runs without a target.
                qaAimEnabled = true; qaAimPoint = Body.corePosition + UnityEngine.Vector3.forward * 100f; TargetLock.Enabled = false; TargetLock.Target = null;
                // One physics step lets the teleport and zeroed velocity take effect before the
                // action begins.
                yield return new UnityEngine.WaitForFixedUpdate();
                int count = BackMeleeGrabs, shots = BackMeleeShots; BeginBackMelee();
                // The miss passes only if, after 1.2 s, neither grab nor shot counters moved and
                // no back action is still running.
                yield return new UnityEngine.WaitForSeconds(1.2f); e.missDoesNotShoot = BackMeleeGrabs == count && BackMeleeShots == shots && !backActive;

                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                // Yielding on the Addressables request waits until Result holds the loaded prefab.
                var req = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<UnityEngine.GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
                yield return req;
                // The Beetle spawns 30 units ahead on the monster team; ignoreTeamMemberLimit
                // keeps a full team from blocking the spawn.
                enemy = new RoR2.MasterSummon { masterPrefab = req.Result, position = Body.corePosition + UnityEngine.Vector3.forward * 30f,
                    rotation = UnityEngine.Quaternion.identity, teamIndexOverride = RoR2.TeamIndex.Monster, ignoreTeamMemberLimit = true,
                    useAmbientLevel = false }.Perform();
                victim = enemy == null ? null : enemy.GetBody();
                if (victim == null) throw new System.InvalidOperationException("Back melee native target missing");
                // Passing true also disables AI components on inactive children, so the Beetle
                // stays put.
                foreach (var ai in enemy.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true)) ai.enabled = false;
                // The raised max health is applied by RecalculateStats and filled by the heal, so
                // the volley registers as a measurable health drop.
                victim.baseMaxHealth = 50000f; victim.RecalculateStats(); victim.healthComponent.HealFraction(1f, default);
                yield return new UnityEngine.WaitForFixedUpdate(); yield return null;
                // These flags are the baseline for the release and interrupt checks, which require
                // the victim's motor to return to them.
                bool motorEnabled = victim.characterMotor.enabled, kccEnabled = victim.characterMotor.Motor.enabled;
                victim.characterMotor.gravityScale = 0f; victim.characterMotor.velocity = UnityEngine.Vector3.zero;
                // With the lock on the victim and move input pointing backward,
                // MicroMissiles(false) is expected to start exactly one back melee without
                // spending missileAmmo.
                TargetLock.Enabled = true; TargetLock.Target = victim; Body.inputBank.moveVector = -UnityEngine.Vector3.forward;
                // The history count marks where this phase's shot entries begin for the GetRange
                // calls below.
                int missileStart = BackMeleeMissiles, coverStart = missileAmmo, oldGrab = BackMeleeStarts, history = SourceShotHistory.Count, missing = MissingSourceMuzzles;
                float hp = victim.healthComponent.health; MicroMissiles(false);
                e.backURoute = BackMeleeStarts == oldGrab + 1 && backActive; e.ordinaryAmmoUnchanged = missileAmmo == coverStart;
                // Both clips must match: the first now, and the second once the victim is
                // captured, combined with &=.
                e.originalTwoClips = ActionClip == "kakub11a_sht_air_fr";
                // The four-second cap ends the loop even if the back action never finishes.
                bool placed = false; float deadline = UnityEngine.Time.time + 4f;
                while (backActive && UnityEngine.Time.time < deadline)
                {
                    // Elapsed is in seconds, so times 60 gives a 60 fps frame number; Elapsed 0.42
                    // gives frame 25.2, which is inside the 24–28 window.
                    if (!backCaptured && OriginalMotion.Elapsed * 60f >= 24f && OriginalMotion.Elapsed * 60f <= 28f)
                    {
                        // The transform moves by the gap between the target point and the hurtbox
                        // (or core) position, so the hurtbox lands 1.1 units along backFacing from
                        // the pilot's core; a hurtbox 0.5 above the transform puts the transform
                        // 0.5 below that point.
                        RoR2.TeleportHelper.TeleportBody(victim, victim.transform.position + Body.corePosition + backFacing * 1.1f - (victim.mainHurtBox == null ? victim.corePosition : victim.mainHurtBox.transform.position));
                        // SyncTransforms pushes the new pose to physics so the contact test in
                        // this step sees it.
                        victim.characterMotor.velocity = UnityEngine.Vector3.zero; UnityEngine.Physics.SyncTransforms(); placed = true;
                    }
                    // A contactFrame of 0 means not yet recorded, so only the first captured step
                    // is stored.
                    if (backCaptured && e.contactFrame == 0f) { e.contactFrame = BackMeleeLastContactFrame; e.originalTwoClips &= ActionClip == "kakub21a_sht_air_fr"; }
                    yield return new UnityEngine.WaitForFixedUpdate();
                }
                // The extra half second lets trailing shots and damage land before the counters
                // are read.
                yield return new UnityEngine.WaitForSeconds(.5f);
                e.contactDiagnostic = BackContactDiagnostic;
                // Contact counts only if the victim was actually placed and the contact frame
                // falls in the same 24–28 window.
                e.sourceContactWindow = placed && e.contactFrame >= 24f && e.contactFrame <= 28f;
                e.shots = BackMeleeShots - shots; e.missiles = BackMeleeMissiles - missileStart;
                // A full back action is expected to produce exactly 20 shots and 8 missiles.
                e.originalShotEvents = e.shots == 20 && e.missiles == 8; e.missingMuzzles = MissingSourceMuzzles - missing;
                e.allOriginalMuzzles = e.missingMuzzles == 0; e.missileCoversOpen = true;
                // missileCoversOpen starts true and is ANDed over this phase's back_melee entries
                // of kind 3, so it stays true when there are none.
                foreach (var shot in SourceShotHistory.GetRange(history, SourceShotHistory.Count - history))
                    if (shot.action == "back_melee" && DraratixSourceWeapons.Shots[shot.key].kind == 3)
                        e.missileCoversOpen &= shot.podBound && shot.podOpen;
                // The array is built by joining per-shot JsonUtility strings with commas, because
                // JsonUtility does not serialize a top-level list.
                string history2 = "";
                foreach (var shot in SourceShotHistory.GetRange(history, SourceShotHistory.Count - history))
                    if (shot.action == "back_melee")
                    {
                        if (history2.Length > 0) history2 += ",";
                        history2 += UnityEngine.JsonUtility.ToJson(shot);
                    }
                System.IO.File.WriteAllText(EvidencePath("back_melee_shots.json"), "[" + history2 + "]");
                // Damage is the victim's health drop since the snapshot taken before
                // MicroMissiles.
                e.damage = hp - victim.healthComponent.health; e.actualEnemyDamaged = e.damage > 0f;
                e.releasesTarget = backVictim == null && victim.characterMotor.enabled == motorEnabled && victim.characterMotor.Motor.enabled == kccEnabled;

                StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f;
                // This phase captures the victim directly without timed placement; the 0.1 s wait
                // lets the capture settle before the step.
                BeginBackMelee(); CaptureBackVictim(victim); yield return new UnityEngine.WaitForSeconds(.1f);
                // A full gauge and cleared LandingUntil remove those two conditions from
                // StartStep; the check then needs the step to start, end the back action and add
                // no shots.
                shots = BackMeleeShots; BoostGauge = 100f; LandingUntil = 0f; bool step = StartStep("left");
                yield return new UnityEngine.WaitForSeconds(.6f);
                e.stepInterruptStopsShots = step && !backActive && BackMeleeShots == shots;
                e.interruptRestoresTarget = victim.characterMotor.enabled == motorEnabled && victim.characterMotor.Motor.enabled == kccEnabled;

                StopWeaponAction(); OriginalMotion.Stop(); LandingUntil = ActionUntil = 0f;
                BeginBackMelee(); CaptureBackVictim(victim);
                // The kill happens mid-capture; a frame and a physics step give death handling
                // time to end the action and clear backVictim.
                victim.healthComponent.Suicide(null, null, default);
                yield return null; yield return new UnityEngine.WaitForFixedUpdate();
                e.deathStopsAction = !backActive && backVictim == null;
            }
            finally
            {
                // This runs whether the phases finish or throw, so the spawns are removed and the
                // pilot's state restored in both cases.
                CancelBackMelee(); StopWeaponAction(); OriginalMotion.Stop();
                if (victim != null) UnityEngine.Networking.NetworkServer.Destroy(victim.gameObject);
                if (enemy != null) UnityEngine.Networking.NetworkServer.Destroy(enemy.gameObject);
                qaAimEnabled = oldAim; qaAimPoint = oldPoint; TargetLock.Enabled = oldLock; TargetLock.Target = oldTarget;
                Body.characterMotor.gravityScale = gravity; Body.characterMotor.Motor.ForceUnground(0f);
                TeleportWeaponQAFoot(foot); Body.characterMotor.velocity = UnityEngine.Vector3.zero; ActionUntil = LandingUntil = 0f;
            }
            yield return null;
            // A frame after NetworkServer.Destroy, the destroyed Unity objects compare equal to
            // null, so cleanup is true only when both spawns are gone and the back state is
            // cleared.
            e.cleanup = enemy == null && victim == null && !backActive && backVictim == null;
            System.IO.File.WriteAllText(EvidencePath("back_melee_smoke.json"), UnityEngine.JsonUtility.ToJson(e, true));
            UnityEngine.Debug.Log("[EvsaVel.Playable] BACK_MELEE " + UnityEngine.JsonUtility.ToJson(e));
        }

        /// <summary>
        /// Checks target choice first, then that carried velocity survives boost-dash release, side
        /// melee and main fire but is cleared by landing on real ground.
        /// </summary>
        System.Collections.IEnumerator InertiaLockSmoke()
        {
            var e = new InertiaLockCheck();
            var foot = Body.footPosition; float gravity = Body.characterMotor.gravityScale;
            bool oldLock = TargetLock.Enabled, oldAim = qaAimEnabled; RoR2.CharacterBody oldTarget = TargetLock.Target;
            UnityEngine.Vector3 oldPoint = qaAimPoint; RoR2.CharacterMaster near = null, far = null; UnityEngine.GameObject floor = null;
            try
            {
                // Fire and heading input are turned off so no input left over from earlier checks
                // reaches the actions.
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f; qaFire = qaHeadingMoving = false; qaAimEnabled = true; Body.characterMotor.gravityScale = 0f;
                var origin = (qaSafeFootReady ? qaSafeFoot : foot) + UnityEngine.Vector3.up * 60f;
                TeleportWeaponQAFoot(origin); Body.characterMotor.Motor.ForceUnground(20f); Body.characterMotor.velocity = UnityEngine.Vector3.zero;
                // The aim point is set after the physics step so it is measured from the
                // teleported core.
                yield return new UnityEngine.WaitForFixedUpdate(); qaAimPoint = Body.corePosition + UnityEngine.Vector3.forward * 100f;
                Body.inputBank.aimDirection = UnityEngine.Vector3.forward; Body.characterDirection.forward = UnityEngine.Vector3.forward;
                var req = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<UnityEngine.GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
                yield return req;
                // The near Beetle is 6 units to the side and the far one 35 units ahead; the
                // nearest-lock check needs the side target to win.
                near = new RoR2.MasterSummon { masterPrefab = req.Result, position = Body.corePosition + UnityEngine.Vector3.right * 6f, rotation = UnityEngine.Quaternion.identity,
                    teamIndexOverride = RoR2.TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false }.Perform();
                far = new RoR2.MasterSummon { masterPrefab = req.Result, position = Body.corePosition + UnityEngine.Vector3.forward * 35f, rotation = UnityEngine.Quaternion.identity,
                    teamIndexOverride = RoR2.TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false }.Perform();
                if (near == null || far == null) throw new System.InvalidOperationException("Nearest-lock native target fixture missing");
                foreach (var master in new[] { near, far })
                {
                    foreach (var ai in master.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true)) ai.enabled = false;
                    // With their motors off the Beetles stay in place, and the Immune buff keeps
                    // them alive through the later weapon phases.
                    var body = master.GetBody(); body.characterMotor.velocity = UnityEngine.Vector3.zero; body.characterMotor.enabled = false; body.characterMotor.Motor.enabled = false;
                    body.AddBuff(RoR2.RoR2Content.Buffs.Immune);
                }
                yield return null; TargetLock.Enabled = true; TargetLock.Target = null; TargetLock.Acquire(false);
                e.nearSideBeatsFarFront = TargetLock.Target == near.GetBody();
                // The loop allows one press more than the number of bodies, so it ends even if far
                // is never chosen; each choice is logged to selectedTargets.
                for (int i = 0; i < RoR2.CharacterBody.readOnlyInstancesList.Count + 1; i++)
                {
                    TargetLock.Acquire(true); e.tabPresses++; e.selectedTargets += (TargetLock.Target == null ? "null" : TargetLock.Target.name) + ";";
                    if (TargetLock.Target == far.GetBody()) break;
                }
                e.tabSelectsFarther = TargetLock.Target == far.GetBody();
                // PreferNearby is private and reached by reflection. Right after a manual Tab it
                // should keep far; after 3.1 s it is expected to switch to near.
                var prefer = typeof(DraratixTargetLock).GetMethod("PreferNearby", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                prefer.Invoke(TargetLock, new object[] { RoR2.LocalUserManager.GetFirstLocalUser() });
                e.manualTargetGrace = TargetLock.Target == far.GetBody();
                yield return new UnityEngine.WaitForSeconds(3.1f);
                prefer.Invoke(TargetLock, new object[] { RoR2.LocalUserManager.GetFirstLocalUser() });
                e.nearbyRetargetAfterGrace = TargetLock.Target == near.GetBody();

                TargetLock.Enabled = false; TargetLock.Target = null; StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f;
                Body.characterMotor.velocity = UnityEngine.Vector3.zero; BoostGauge = 100f; Body.inputBank.moveVector = UnityEngine.Vector3.forward;
                // qaHoldBD keeps the boost dash held for 0.6 s before the speed is sampled and the
                // dash released.
                qaHoldBD = true; StartBD(UnityEngine.KeyCode.L, false); yield return new UnityEngine.WaitForSeconds(0.6f);
                e.bdSpeedBefore = new UnityEngine.Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude; qaHoldBD = false; EndBD();
                var start = Body.footPosition; yield return new UnityEngine.WaitForSeconds(0.35f);
                e.bdSpeedAfter = new UnityEngine.Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
                var slide = Body.footPosition - start; e.bdSlide = new UnityEngine.Vector2(slide.x, slide.z).magnitude;
                // The check passes if, for example, a dash speed of 16 units/s is unchanged 0.35 s
                // later and covers 5.6 units; the slide must exceed 4 units and the speed must
                // stay within 0.01.
                e.bdReleaseCarries = OriginalMotion.MainCarryActive && e.bdSpeedBefore > 15f && UnityEngine.Mathf.Abs(e.bdSpeedAfter - e.bdSpeedBefore) < .01f && e.bdSlide > 4f;

                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f; TeleportWeaponQAFoot(origin);
                // A forward velocity of 12 set before BeginSpecialMelee should be stored exactly
                // as InheritedSideCarry.
                Body.characterMotor.velocity = UnityEngine.Vector3.forward * 12f; qaAimPoint = Body.corePosition + UnityEngine.Vector3.forward * 100f;
                Body.inputBank.moveVector = UnityEngine.Vector3.zero; BeginSpecialMelee("left", 0f);
                e.sideInheritsIncoming = (OriginalMotion.InheritedSideCarry - UnityEngine.Vector3.forward * 12f).magnitude < .01f;
                float until = UnityEngine.Time.time + 1f;
                // Until frame 25 or one second, velocity minus the last root-motion write should
                // leave only the 12 forward carry, so the horizontal error subtracts 12 from z.
                while (OriginalMotion.Elapsed * 60f < 25f && UnityEngine.Time.time < until)
                {
                    yield return new UnityEngine.WaitForFixedUpdate();
                    var error = Body.characterMotor.velocity - OriginalMotion.LastRootWritten;
                    e.sideCarryError = UnityEngine.Mathf.Max(e.sideCarryError, new UnityEngine.Vector2(error.x, error.z - 12f).magnitude);
                }
                e.sideRootAddsToCarry = e.sideCarryError < .01f;

                e.mainSpeedBefore = new UnityEngine.Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
                // Full ammo, no reload and mainWasHeld false let UpdateMainBurst(true) start a
                // fresh burst.
                mainWasHeld = false; mainAmmo = 150; mainReload = 0f; qaFire = true; UpdateMainBurst(true);
                yield return new UnityEngine.WaitForSeconds(0.35f);
                e.mainSpeedAfter = new UnityEngine.Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
                e.mainCancelContinuous = OriginalMotion.MainCarryActive && UnityEngine.Mathf.Abs(e.mainSpeedAfter - e.mainSpeedBefore) < .01f;
                qaFire = false; yield return new UnityEngine.WaitForSeconds(0.65f);
                e.mainReleaseSpeed = new UnityEngine.Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
                // After release, firing must have stopped while the carry stays active at the
                // speed measured before firing.
                e.mainReleaseKeepsCarry = !Firing && OriginalMotion.MainCarryActive && UnityEngine.Mathf.Abs(e.mainReleaseSpeed - e.mainSpeedBefore) < .01f;

                // The floor is on the world layer so the motor treats it as ground; it is a
                // 120×1×120 box placed 20 units above the safe foot.
                floor = new UnityEngine.GameObject("Draratix inertia ground QA floor"); floor.layer = RoR2.LayerIndex.world.intVal;
                floor.transform.position = (qaSafeFootReady ? qaSafeFoot : foot) + UnityEngine.Vector3.up * 20f;
                floor.AddComponent<UnityEngine.BoxCollider>().size = new UnityEngine.Vector3(120f, 1f, 120f);
                UnityEngine.Physics.SyncTransforms(); Body.characterMotor.gravityScale = 1f; Body.characterMotor.Motor.ForceUnground(0f);
                TeleportWeaponQAFoot(floor.transform.position + UnityEngine.Vector3.up * .6f);
                // With gravity restored and a downward speed of 2, the body lands within the 0.8 s
                // wait, and landing must clear the carry.
                Body.characterMotor.velocity = new UnityEngine.Vector3(Body.characterMotor.velocity.x, -2f, Body.characterMotor.velocity.z);
                yield return new UnityEngine.WaitForSeconds(0.8f);
                e.realGroundClearsCarry = Body.characterMotor.isGrounded && !OriginalMotion.MainCarryActive;
            }
            finally
            {
                qaHoldBD = qaFire = false; StopWeaponAction(); OriginalMotion.Stop();
                // Each master's body and the master itself are destroyed separately on the network
                // server.
                foreach (var master in new[] { near, far })
                    if (master != null)
                    {
                        var body = master.GetBody();
                        if (body != null) UnityEngine.Networking.NetworkServer.Destroy(body.gameObject);
                        UnityEngine.Networking.NetworkServer.Destroy(master.gameObject);
                    }
                // The floor was created locally, so Object.Destroy removes it.
                if (floor != null) UnityEngine.Object.Destroy(floor);
                TargetLock.Enabled = oldLock; TargetLock.Target = oldTarget; qaAimEnabled = oldAim; qaAimPoint = oldPoint; Body.characterMotor.gravityScale = gravity;
                Body.characterMotor.Motor.ForceUnground(0f); TeleportWeaponQAFoot(foot); Body.characterMotor.velocity = UnityEngine.Vector3.zero; LandingUntil = ActionUntil = 0f;
            }
            // Here cleanup covers only the spawned masters and the floor, after one frame lets the
            // destroys take effect.
            yield return null; e.cleanup = near == null && far == null && floor == null;
            System.IO.File.WriteAllText(EvidencePath("inertia_lock_smoke.json"), UnityEngine.JsonUtility.ToJson(e, true));
            UnityEngine.Debug.Log("[EvsaVel.Playable] INERTIA_LOCK " + UnityEngine.JsonUtility.ToJson(e));
        }

    }
}
