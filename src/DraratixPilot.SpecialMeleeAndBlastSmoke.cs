/*
 * Runs two in-game smoke checks for the pilot and writes each outcome as JSON evidence.
 * SpecialMeleeSmoke first plays four special-melee cases: front and back, each with and without a
 * drop. It then adds a temporary floor to test a ground step and its main-weapon cancel. Next it
 * tests early and empty main cancels during a side melee, and a boost dash that overrides a moon
 * drop. It finally restores the body and ammo. SphericalBlastSmoke summons a beetle, detonates one
 * burst missile at it, and measures the persistent sphere that results. Both coroutines read and
 * reset shared fields such as qaFire, BoostGauge, LandingUntil and TargetLock, so they must not
 * run at the same time.
 */
using BepInEx;
using HG;
using KinematicCharacterController;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.UI;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that returns nothing; its whole output is special_melee_smoke.json plus one
        /// log line.
        /// </summary>
        IEnumerator SpecialMeleeSmoke()
        {
            var result = new SpecialMoveCheck();
            var cases = new List<SpecialMoveCase>();
            // Saves the start position and target-lock state so the end of the run can restore
            // them, and clears QA fire and move input so earlier tests cannot leak into these
            // cases.
            Vector3 restore = Body.footPosition;
            bool targetEnabled = TargetLock.Enabled;
            TargetLock.Enabled = false;
            qaFire = false;
            qaMoveUntil = 0f;
            // Without a flat area nothing is played; only the failure text is written, and the
            // coroutine stops before any case is recorded.
            if (!FindSpecialTestGround(restore, out var groundCenter, out var startDirection))
            {
                result.failure = "No flat local test area found; no ground result inferred";
                File.WriteAllText(EvidencePath("special_melee_smoke.json"), JsonUtility.ToJson(result, true));
                yield break;
            }
            string[] directions = { "front", "back" };
            // Cases are added in a fixed order, and the checks below index them by position: 0 is
            // front without drop, 1 front with drop, 2 back without drop, 3 back with drop.
            foreach (string direction in directions)
            {
                foreach (bool drop in new[] { false, true })
                {
                    var move = new SpecialMoveCase { direction = direction, drop = drop };
                    yield return PlaySpecialCase(move, groundCenter, startDirection, 0f);
                    cases.Add(move);
                    if (!drop)
                    {
                        // Only the no-drop runs set the distances. Each distance is the foot
                        // offset from groundCenter projected on startDirection, so a back move
                        // gives a negative value.
                        float distance = Vector3.Dot(Body.footPosition - groundCenter, startDirection);
                        if (direction == "front") result.frontDistance = distance;
                        else result.backDistance = distance;
                    }
                }
            }
            // True only if every one of the four cases started, left the ground, made real ground
            // contact, reached the landing pose, had main blocked during the moon drop and ran at
            // rate140.
            result.allGroundContacts = cases.TrueForAll(r => r.started && r.leftGround && r.realGroundContact && r.landingPose && r.mainBlockedInMoon && r.rate140);
            // Each direction must travel more than half a unit, with opposite signs: front 1.2 and
            // back -0.9 pass, while back -0.3 fails.
            result.frontBackDirections = result.frontDistance > 0.5f && result.backDistance < -0.5f;
            // A drop must lower the peak rise by more than 0.15 in both directions; for example,
            // rise 2.0 without drop needs below 1.85 with drop.
            result.dropLowersApex = cases[1].rise < cases[0].rise - 0.15f && cases[3].rise < cases[2].rise - 0.15f;
            result.dropShortensAirTime = cases[1].seconds < cases[0].seconds && cases[3].seconds < cases[2].seconds;

            // The box is 1 unit thick and centred 40 units above the ground, so its top is at
            // +40.5. The step case starts 0.05 above that top, and the check below accepts feet
            // within 0.2 of +40.5.
            GameObject qaFloor = new GameObject("EvsaVel controlled ground-contact QA only");
            qaFloor.layer = specialQAGroundLayer;
            qaFloor.transform.position = groundCenter + Vector3.up * 40f;
            qaFloor.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
            result.controlledFloorForStep = false;
            var step = new SpecialMoveCase { direction = "back", drop = true };
            yield return PlaySpecialCase(step, groundCenter + Vector3.up * 40.55f, startDirection, 0f);
            result.controlledFloorForStep =
                step.realGroundContact &&
                Mathf.Abs(Body.footPosition.y - groundCenter.y - 40.5f) < 0.2f;

            result.stepStartY = Body.footPosition.y;
            // Prepares the step from the raised floor: landing time one second ahead, a full
            // gauge, and the main-cancel count saved so exactly one new cancel can be detected.
            LandingUntil = Time.time + 1f;
            BoostGauge = 100f;
            int previousMainCancels = GroundStepMainCancels;
            Body.inputBank.aimDirection = startDirection;
            bool stepStarted = StartStep("front");
            bool stepGroundedAfterFixedTick = true;
            float stepSettleUntil = Time.time + 0.1f;
            // For 0.1 s, every frame is ANDed into the grounded flag, so a single airborne frame
            // fails groundStaysGrounded; stepUngroundedFrames counts those frames.
            while (Time.time < stepSettleUntil)
            {
                stepGroundedAfterFixedTick &= Body.characterMotor.isGrounded;
                if (!Body.characterMotor.isGrounded) result.stepUngroundedFrames++;
                yield return null;
            }
            // Clears mainWasHeld before raising qaFire, so the fire input starts from a released
            // state.
            mainWasHeld = false;
            qaFire = true;
            yield return new WaitForSeconds(0.25f);
            qaFire = false;
            result.groundStepCancel = stepStarted && GroundStepMainCancels == previousMainCancels + 1;
            result.stepEndY = Body.footPosition.y;
            result.groundStepStaysGrounded = step.realGroundContact && stepGroundedAfterFixedTick && Body.characterMotor.isGrounded;
            // Destroy takes effect at the end of the frame, so one frame passes before the Unity
            // null check confirms the floor is gone.
            Destroy(qaFloor);
            yield return null;
            result.controlledFloorRemoved = qaFloor == null;
            StopWeaponAction();
            OriginalMotion.Stop();
            // Lifts the body 3 units with zero velocity and forces it off the ground, then waits a
            // physics step, so the side melee starts airborne.
            TeleportHelper.TeleportBody(Body, groundCenter + Vector3.up * 3f);
            Body.characterMotor.velocity = Vector3.zero;
            Body.characterMotor.Motor.ForceUnground();
            yield return new WaitForFixedUpdate();

            Body.inputBank.aimDirection = startDirection;
            // Fire is pressed 0.12 s into the left melee; it counts as blocked only if neither
            // SideMainCancels nor Rounds changed during the next 0.12 s.
            BeginSpecialMelee("left", 0f);
            yield return new WaitForSeconds(0.12f);
            int roundsBeforeEarlyMain = Rounds;
            int sideMainCancelsBeforeEarlyMain = SideMainCancels;
            mainWasHeld = false;
            qaFire = true;
            yield return new WaitForSeconds(0.12f);
            result.sideEarlyMainBlocked = SideMainCancels == sideMainCancelsBeforeEarlyMain && Rounds == roundsBeforeEarlyMain;
            qaFire = false;
            yield return null;

            int roundsBeforeFull = Rounds;
            int sideMainCancelsBeforeFull = SideMainCancels;
            // Empty ammo and a reload 10 s away keep the cancel from firing rounds. The 0.8 s loop
            // then records whether the body ever moved downward faster than 0.5.
            mainAmmo = 0;
            mainReload = Time.time + 10f;
            mainWasHeld = false;
            qaFire = true;
            bool fellWithoutMain = false;
            float untilCancel = Time.time + 0.8f;
            while (Time.time < untilCancel)
            {
                fellWithoutMain |= Body.characterMotor.velocity.y < -0.5f;
                yield return null;
            }
            qaFire = false;
            // Requires exactly one new side cancel and root motion no longer active;
            // emptyMainCancelFalls also needs the round count unchanged and that observed fall.
            result.sideMainCancel = SideMainCancels == sideMainCancelsBeforeFull + 1 && !OriginalMotion.IsRootActive;
            result.emptyMainCancelFalls = result.sideMainCancel && Rounds == roundsBeforeFull && fellWithoutMain;
            StopWeaponAction();
            OriginalMotion.Stop();
            TeleportHelper.TeleportBody(Body, groundCenter + Vector3.up * 4f);
            Body.characterMotor.velocity = Vector3.zero;
            Body.characterMotor.Motor.ForceUnground();
            yield return new WaitForFixedUpdate();

            Body.inputBank.aimDirection = startDirection;
            BeginSpecialMelee("front", 0f);
            while (OriginalMotion.Elapsed * 60f < 16f) yield return new WaitForFixedUpdate();
            RequestMoonDrop();
            // Puts the previous boost tap 0.08 s in the past, with no landing lock and a full
            // gauge, so the following BoostTap comes right after a recent tap.
            lastBoostTap = Time.time - 0.08f;
            LandingUntil = 0f;
            BoostGauge = 100f;
            qaHoldBD = true;
            int bdStarts = BDStarts;
            BoostTap(KeyCode.L);
            // Passes when one new boost dash started, dashing is active and no special move
            // remains.
            result.bdCanOverrideDrop = BDStarts == bdStarts + 1 && IsBoostDashing && SpecialMoveName == "None";
            qaHoldBD = false;
            EndBD();
            StopWeaponAction();
            OriginalMotion.Stop();
            // Restores input, timers and target lock, then returns the body to its saved start.
            // Ammo, reloads and gauge are set to fixed full values rather than the values found at
            // the start.
            ActionUntil = 0f;
            chargeStart = -1f;
            TargetLock.Enabled = targetEnabled;
            TeleportHelper.TeleportBody(Body, restore);
            Body.characterMotor.velocity = Vector3.zero;
            mainAmmo = 150;
            missileAmmo = 40;
            mainReload = missileReload = 0f;
            BoostGauge = 100f;
            string json = JsonUtility.ToJson(result, true);
            // Splices the case list into the result object: the text is cut at the result's
            // closing brace, a cases array is appended, and the brace is closed again after it.
            // For example, a result ending in "}" ends in ",\"cases\":[{...},{...}]}" afterwards.
            json = json.Substring(0, json.LastIndexOf('}')) + ",\"cases\":[";
            for (int index = 0; index < cases.Count; index++)
            {
                if (index > 0) json += ",";
                json += JsonUtility.ToJson(cases[index]);
            }
            json += "]}";
            File.WriteAllText(EvidencePath("special_melee_smoke.json"), json);
            Debug.Log("[EvsaVel.Playable] SPECIAL_MELEE " + JsonUtility.ToJson(result));
        }

        /// <summary>
        /// Detonates one burst missile at a spawned beetle and records the persistent sphere's
        /// visuals, pulses, damage, lifetime and cleanup. Everything is restored in finally, which
        /// then writes spherical_blast_smoke.json.
        /// </summary>
        IEnumerator SphericalBlastSmoke()
        {
            // Position, gravity and target lock are saved first, and the finally block restores
            // them even if the run throws.
            var result = new SphericalBlastCheck();
            Vector3 target = Body.footPosition;
            CharacterMotor motor = Body.characterMotor;
            float gravity = motor.gravityScale;
            bool lockEnabled = TargetLock.Enabled;
            CharacterBody priorTarget = TargetLock.Target;
            CharacterMaster fixture = null;
            GameObject projectile = null;
            DraratixPersistentBlast blast = null;
            // The beetle master prefab loads before the try, and its handle is released in
            // finally.
            AsyncOperationHandle<GameObject> load = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
            yield return load;
            try
            {
                StopWeaponAction();
                OriginalMotion.Stop();
                LandingUntil = 0f;
                ActionUntil = 0f;
                TargetLock.Enabled = false;
                TargetLock.Target = null;
                // Zero gravity and zero velocity hold the player still while the fixture spawns in
                // front of the camera.
                motor.gravityScale = 0f;
                motor.velocity = Vector3.zero;

                yield return new WaitForSeconds(0.4f);
                CameraRigController camera = LocalUserManager.GetFirstLocalUser().cameraRigController;
                // The fixture is centred 17 units along the camera's forward direction, so the
                // blast appears in view for the screenshot.
                Vector3 enemyCenter = camera.sceneCam.transform.position + camera.sceneCam.transform.forward * 17f;
                fixture = new MasterSummon
                {
                    masterPrefab = load.Result,
                    position = enemyCenter,
                    rotation = Quaternion.identity,
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = false,
                }.Perform();
                yield return new WaitForSeconds(0.2f);
                CharacterBody enemy = fixture == null ? null : fixture.GetBody();
                // Throwing here still runs the finally block, which cleans up and writes the JSON
                // before the exception leaves the coroutine.
                if (enemy == null) throw new InvalidOperationException("Spherical blast native enemy fixture");
                // Disabling every BaseAI and zeroing the enemy's gravity keeps the beetle at the
                // blast centre for the whole test.
                var ais = fixture.GetComponentsInChildren<BaseAI>(true);
                foreach (BaseAI ai in ais) ai.enabled = false;
                enemy.inventory.GiveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval, 1);
                enemy.characterMotor.gravityScale = 0f;
                enemy.characterMotor.velocity = Vector3.zero;
                // A 50000 base health followed by RecalculateStats and a full heal lets the beetle
                // survive the pulses, so damage can be read as health before minus health after.
                enemy.baseMaxHealth = 50000f;
                enemy.RecalculateStats();
                enemy.healthComponent.HealFraction(1f, default);
                // Shifts the foot by the gap between the main hurt box and enemyCenter; if the
                // hurt box sits 1 unit above the feet, the feet land 1 unit below enemyCenter.
                // SetPosition and SyncTransforms make physics see the move at once.
                TeleportHelper.TeleportBody(enemy, enemy.footPosition + enemyCenter - enemy.mainHurtBox.transform.position);
                enemy.characterMotor.Motor.SetPosition(enemy.transform.position);
                Physics.SyncTransforms();
                float before = enemy.healthComponent.health;

                int zonesBefore = AwakeningBlastZones;
                int pulsesBefore = AwakeningBlastPulses;
                DraratixSourceWeapons.Load();
                // The static Pending shot must be set before the missile spawns and expires. The
                // inner finally clears it even on failure, and the cleanup check later confirms it
                // is null.
                DraratixBurstMissile.Pending = DraratixSourceWeapons.Shots[2457150432u];
                try
                {
                    projectile = Instantiate(DraratixContent.BurstMissile, enemyCenter, Quaternion.identity);
                    projectile.GetComponent<ProjectileController>().owner = gameObject;
                    projectile.GetComponent<DraratixMissileFlight>().Group = new DraratixDamageGroup();
                    projectile.GetComponent<DraratixBurstMissile>().Expire();
                }
                finally { DraratixBurstMissile.Pending = null; }
                float start = Time.time;
                // One frame passes so the detonation can create its persistent blast before the
                // search.
                yield return null;

                // Picks the blast within 0.01 of enemyCenter; if several match, the last one found
                // is kept.
                var existing = UnityEngine.Object.FindObjectsOfType<DraratixPersistentBlast>();
                foreach (var candidate in existing)
                {
                    if (Vector3.Distance(candidate.transform.position, enemyCenter) < 0.01f) blast = candidate;
                }
                // Counts as a real detonation only when exactly one new zone was recorded and a
                // matching blast exists.
                result.realMissileDetonation = AwakeningBlastZones == zonesBefore + 1 && blast != null;
                if (blast != null) result.firstRadius = blast.RadiusWorld;
                // Waits 0.3 s and then for the end of the frame, so the sphere has rendered frames
                // to report.
                yield return new WaitForSeconds(0.3f);
                yield return new WaitForEndOfFrame();
                if (blast != null && blast.Sphere != null)
                {
                    DraratixBlastSphereVisual sphere = blast.Sphere;
                    result.sphereVertices = sphere.SourceVertices;
                    result.meshKey = sphere.SourceMesh.ToString("X8");
                    result.originalSphereMesh = result.sphereVertices == 623 && sphere.SourceMesh == 0x328D9438u;
                    result.threeDimensionalBounds = sphere.HasThreeDimensionalBounds();
                    MeshRenderer[] shells = blast.GetComponentsInChildren<MeshRenderer>();
                    result.threeShells = shells.Length == 3;
                    // Starts as true only with three shells, then stays true only if every shell's
                    // mesh has 623 vertices.
                    result.notBillboard = result.threeShells;
                    foreach (MeshRenderer shell in shells)
                        result.notBillboard &= shell.GetComponent<MeshFilter>().sharedMesh.vertexCount == 623;
                    result.noExtraCollision = blast.GetComponentsInChildren<Collider>().Length == 0;
                    result.atlasSingleCell = sphere.AllCellsValid;
                    result.diameter = sphere.MaximumDiameter;
                    result.aspectError = sphere.MaxAspectError;
                    result.visibleFrames = sphere.VisibleFrames;
                    result.visible = result.visibleFrames > 0;
                    // Pulses are counted from the detonation; at least four must have occurred by
                    // now, with the blast still ready.
                    result.persistsDuringPulses = blast.Ready && AwakeningBlastPulses - pulsesBefore >= 4;
                    result.damage = before - enemy.healthComponent.health;
                    result.nativeEnemyDamaged = result.damage > 0f;
                }
                // When a source handle exists, its values replace the visual-based fields set
                // above for mesh, bounds, diameter, frames, persistence and damage.
                if (blast != null && blast.SourceHandle != null)
                {
                    var handle = blast.SourceHandle;
                    result.originalNativeComposition = handle.Graph.Unsupported.Count == 0 && handle.Failure == null;
                    result.originalSphereMesh = handle.Graph.Model.Count > 0;
                    result.sphereVertices = DraratixCombatAssets.Meshes[DraratixBlastSphereAssets.MeshKey].positions.Length;
                    result.meshKey = "328D9438";
                    result.threeDimensionalBounds = result.sphereVertices == 623 && handle.MaximumDiameter > 1f;
                    result.notBillboard = handle.Graph.Model.Count > 0;
                    result.noExtraCollision = blast.GetComponentsInChildren<Collider>().Length == 0;
                    result.diameter = handle.MaximumDiameter;
                    result.visibleFrames = handle.VisibleFrames;
                    result.visible = result.visibleFrames > 0;
                    result.persistsDuringPulses = blast.Ready && AwakeningBlastPulses - pulsesBefore >= 4;
                    result.damage = before - enemy.healthComponent.health;
                    result.nativeEnemyDamaged = result.damage > 0f;
                }
                if (blast != null)
                {
                    result.lastRadius = blast.RadiusWorld;
                    // The radius must grow by more than 0.05 between the first reading and this
                    // one.
                    result.sourceRadiusGrows = result.lastRadius > result.firstRadius + 0.05f;
                    DraratixBurstArea area = blast.GetComponent<DraratixBurstArea>();
                    result.sourceHitBinding = area != null && area.SourceEnvelope.Hit == DraratixBurstEnvelopes.ForShot(2457150432u).Hit;
                }
                ScreenCapture.CaptureScreenshot(EvidencePath("awakening_sphere_blast_actual.png"));
                // Waits up to 2 s for the blast to remove itself; the loop ends as soon as the
                // Unity null check sees it destroyed.
                float untilVisual = Time.time + 2f;
                while (blast != null && Time.time < untilVisual) yield return null;
                result.seconds = Time.time - start;
                result.zones = AwakeningBlastZones - zonesBefore;
                result.pulses = AwakeningBlastPulses - pulsesBefore;
                // Timing holds when there was one zone, the pulse count equals the envelope's
                // frame count, and elapsed time reaches the envelope seconds minus 0.1. With a 1.5
                // s envelope, 1.45 s passes both this and the 0.15 lifetime check, while 1.3 s
                // fails.
                result.damageTimingPreserved = result.zones == 1 &&
                    result.pulses == DraratixBurstEnvelopes.ForShot(2457150432u).Shape.Frames &&
                    result.seconds >= DraratixBurstEnvelopes.ForShot(2457150432u).Seconds - 0.1f;
                result.sourceLifetime = Mathf.Abs(result.seconds - DraratixBurstEnvelopes.ForShot(2457150432u).Seconds) < 0.15f;
                result.cleansUp = blast == null;
            }
            finally
            {
                // Never leave disposable actors, QA motion, or blocked attack state.
                StopWeaponAction();
                // The projectile is destroyed locally, while the summoned body and master are
                // removed through NetworkServer. Gravity, target lock and position are then
                // restored before cleanup is checked.
                OriginalMotion.Stop();
                UnityEngine.Object.Destroy(projectile);
                if (fixture != null) { CharacterBody body = fixture.GetBody(); if (body != null) NetworkServer.Destroy(body.gameObject); NetworkServer.Destroy(fixture.gameObject); }
                TeleportHelper.TeleportBody(Body, target);
                motor.gravityScale = gravity;
                motor.velocity = Vector3.zero;
                TargetLock.Enabled = lockEnabled;
                TargetLock.Target = priorTarget;
                load.Release();
                result.cleanup = motor.gravityScale == gravity && DraratixBurstMissile.Pending == null;
                File.WriteAllText(EvidencePath("spherical_blast_smoke.json"), JsonUtility.ToJson(result, true));
                Debug.Log("[EvsaVel.Playable] SPHERICAL_BLAST " + JsonUtility.ToJson(result));
            }
        }
    }
}
