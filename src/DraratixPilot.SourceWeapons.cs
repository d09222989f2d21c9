/*
 * Turns table-driven weapon rows into fired shots for the pilot, and runs in-game smoke checks
 * that record what those shots and the missile pod covers did. FireSourceShot looks up a row by
 * key and resolves the muzzle pose from the visual rig, or falls back to the body core and aim
 * ray. It then hands the shot to the network layer and to ExecuteResolvedSourceShot, which
 * branches on the row's kind into missiles, ballistic rounds or hitscan bullets. The main gun is a
 * burst state machine that UpdateMainBurst advances each update, while ordinary micro-missiles
 * alternate sides and open pod covers through SourceParts syscalls scheduled in podReleases. The
 * smoke coroutines drive these paths, read back SourceShotHistory and pod mesh displacement, and
 * write JSON and screenshots to evidence paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvsaVel;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot : MonoBehaviour {
        /// <summary>
        /// Resolves where and in which direction a table row fires, then executes it locally and
        /// over the network. requested and actual are only written into the QA trace; the key must
        /// exist in DraratixSourceWeapons.Shots.
        /// </summary>
        void FireSourceShot(uint key, string action, float requested, float actual, bool aimFromMuzzle = false) {
            DraratixSourceWeapons.Load();
            DraratixSourceWeapons.Shot shot;
            // The lookup runs before the alive check, so an unknown key throws even while the body
            // is dead, instead of returning quietly as ExecuteResolvedSourceShot does.
            if (!DraratixSourceWeapons.Shots.TryGetValue(key, out shot)) { throw new InvalidDataException("Missing source projectile row"); }
            if (Body == null || !Body.healthComponent.alive) {
                return;
            }

            // The pose is refreshed before OriginalMuzzle samples the row's bone below, so the
            // muzzle is read after this refresh.
            if (Visual != null) {
                Visual.RefreshPilotPose(false);
            }

            var position = Body.corePosition;
            var rotation = Quaternion.identity;
            // With no Visual the call is short-circuited and the defaults above stand; if
            // OriginalMuzzle returns false, both outputs are overwritten by the fallback below
            // whatever it wrote.
            var evaluated = Visual != null && Visual.OriginalMuzzle(shot.bone, shot.offset, out position, out rotation);
            if (!evaluated) {
                // Counts shots that fell back to the body core and aim ray instead of a rig
                // muzzle.
                MissingSourceMuzzles++;
                position = Body.corePosition;
                rotation = Util.QuaternionSafeLookRotation(OwnAimRay().direction);
            }
            Transform muzzle = null;
            // A weapon muzzle transform is bound only for a resolved non-missile shot, so muzzle
            // stays null for missiles and fallbacks, and the hitscan path then leaves muzzleName
            // empty.
            if (evaluated && shot.kind != 3) {
                muzzle = Visual.BindWeaponMuzzle(shot);
                muzzle.SetPositionAndRotation(position, rotation);
            }
            // The row's pitch and negated yaw are applied in the muzzle's own frame. With pitch 0
            // and yaw 10, Euler(0,-10,0) turns forward 10 degrees toward local -x; with both 0 the
            // shot leaves along the muzzle's forward axis.
            var direction = rotation * Quaternion.Euler(shot.pitch, -shot.yaw, 0f) * Vector3.forward;
            var scannedAimPoint = Vector3.zero;
            // Missile rows ignore the muzzle rotation and start from the camera aim ray instead,
            // then apply the same row offsets.
            if (shot.kind == 3) {
                var cameraDirection = OwnAimRay().direction;
                // Awakening actions flatten the aim to the horizontal plane; if the flattened
                // vector's squared length is under .001 (looking nearly straight up or down,
                // horizontal part under about .032), the body's Facing direction is used instead.
                if (action.StartsWith("awakening_")) {
                    cameraDirection.y = 0f;
                    if (cameraDirection.sqrMagnitude < .001f) { cameraDirection = Facing(); }
                }
                // Despite its name this holds a direction, not a point; it is stored as aimFrame
                // in the trace.
                scannedAimPoint = cameraDirection;
                direction = Util.QuaternionSafeLookRotation(cameraDirection) * Quaternion.Euler(shot.pitch, -shot.yaw, 0f) * Vector3.forward;
            }
            // A back melee with a victim aims from the muzzle position toward BackTargetPoint, and
            // the inline assignment also records that direction for the trace.
            if (action == "back_melee" && backVictim != null) {
                direction = Util.QuaternionSafeLookRotation(scannedAimPoint = (BackTargetPoint - position).normalized) * Quaternion.Euler(shot.pitch, -shot.yaw, 0f) * Vector3.forward;
            }
            var usedGunAxis = false;
            var gunAxis = Vector3.zero;
            // Muzzle aiming replaces every direction chosen above: the bone's gun axis when the
            // rig provides one, otherwise the line from the muzzle position to the visual aim
            // point. The main burst calls with this set.
            if (aimFromMuzzle) {
                usedGunAxis = Visual != null && Visual.GunAxis(shot.bone, out gunAxis);
                direction = usedGunAxis ? gunAxis : (OwnVisualAimPoint() - position).normalized;
            }
            // A back melee locks onto the victim's main hurtbox object, or the victim object when
            // it has none; every other shot takes TargetLock's projectile target, or null without
            // a lock.
            GameObject locked = action == "back_melee" && backVictim != null ? (backVictim.mainHurtBox != null ? backVictim.mainHurtBox.gameObject : backVictim.gameObject) : (TargetLock == null ? null : TargetLock.ProjectileTarget());
            // Ordinary micro-missiles always get a fresh group tagged Secondary, so they never
            // share a group with a main burst; other shots join combatGroup, which UpdateMainBurst
            // renews per burst.
            var shotGroup = action == "ordinary_U" || combatGroup == null
                ? new DraratixDamageGroup { Source = DamageSource.Secondary }
                : combatGroup;
            // The server fires for real and publishes the shot. A client must send it first, and
            // only then plays a visual-only copy; a failed send returns before the counter and
            // trace are updated.
            bool authoritative = UnityEngine.Networking.NetworkServer.active;
            if (authoritative) {
                ExecuteResolvedSourceShot(key, action, position, direction, muzzle, locked, shotGroup);
                DraratixNetwork.PublishShot(this, key, action, position, direction, locked);
            } else {
                if (!DraratixNetwork.SendShot(this, key, action, position, direction, locked, shotGroup)) { return; }
                ExecuteResolvedSourceShot(key, action, position, direction, muzzle, locked, shotGroup, true);
            }
            SourceShotsFired++;
            // The trace is recorded only under QA control; when the history reaches 2048 entries
            // the oldest 1024 are dropped, so after the first trim it holds between 1025 and 2048.
            if (QAControlling) {
                float coverAngle = 0f;
                bool bound = shot.kind == 3 && Visual != null && Visual.MissileCoverAngle(shot.bone, out coverAngle);
                if (SourceShotHistory.Count >= 2048) { SourceShotHistory.RemoveRange(0, 1024); }
                SourceShotHistory.Add(new SourceShotTrace {
                    mainPoseFrame = Visual == null ? 0f : Visual.MainNativePoseFrame,
                    aimSide = Visual == null ? 0f : Visual.AimSideFactor,
                    aimVertical = Visual == null ? 0f : Visual.AimVerticalFactor,
                    aimStopped = Visual != null && Visual.MainAimStopped,
                    mainSerial = MainAimSerial, bodyHeading = BodyHeading,
                    action = action, bone = shot.bone, key = key, requestedTime = requested, actualTime = actual,
                    yaw = shot.yaw, pitch = shot.pitch, position = position, direction = direction, aimFrame = scannedAimPoint, muzzleResolved = evaluated, podBound = bound,
                    podMinAngle = coverAngle,
                    podSlideDistance = shot.kind == 3 && Visual != null ? Visual.MissileCoverSlide(shot.bone) : 0f,
                    podOpen = bound && (coverAngle > 20f || (Visual != null && Visual.MissileCoverSlide(shot.bone) > .01f)),
                    gunAxisUsed = usedGunAxis, gunAxisError = usedGunAxis ? Vector3.Angle(direction, gunAxis) : -1f
                });
            }
        }

        /// <summary>
        /// Performs a shot whose origin and direction are already resolved; servers call it for
        /// real and clients with visualOnly set. A missing row or dead body returns silently.
        /// Damage scales the body's damage by row damage over 12: a row value of 6 gives half the
        /// body damage, and zero or negative gives the full body damage. Crit is never rolled for
        /// visual-only calls.
        /// </summary>
        internal void ExecuteResolvedSourceShot(uint key, string action, Vector3 origin, Vector3 direction, Transform muzzle, GameObject locked, DraratixDamageGroup shotGroup, bool visualOnly = false) {
            DraratixSourceWeapons.Load();
            DraratixSourceWeapons.Shot shot;
            if (!DraratixSourceWeapons.Shots.TryGetValue(key, out shot) || Body == null || !Body.healthComponent.alive) { return; }
            var damage = Body.damage * (shot.damage > 0f ? shot.damage / 12f : 1f);
            var crit = !visualOnly && Body.RollCrit();
            // Missile rows spawn a projectile only on the server and only for a non-visual call;
            // the launch effect and counter below still run on clients.
            if (shot.kind == 3) {
                if (!visualOnly && UnityEngine.Networking.NetworkServer.active) {
                    var burst = DraratixBurstEnvelopes.ContainsShot(key);
                    var prefab = DraratixNetworkProjectiles.For(key, burst);
                    // The static Pending fields carry the row and damage group to whatever reads
                    // them during the fire call; the finally clears them even if firing throws, so
                    // a later spawn cannot pick up stale values.
                    DraratixBurstMissile.Pending = burst ? shot : null;
                    DraratixMissileFlight.Pending = shot;
                    DraratixMissileFlight.PendingGroup = shotGroup;
                    try {
                        // With the MoreMissile item held, firing goes through RoR2's
                        // MissileUtils.FireMissile helper, which adds the item's extra missiles,
                        // instead of a single FireProjectile call.
                        if (Body.inventory != null && Body.inventory.GetItemCountEffective(DLC1Content.Items.MoreMissile) > 0) {
                            MissileUtils.FireMissile(origin, Body, new ProcChainMask(), locked, damage, crit, prefab,
                                DamageColorIndex.Default, direction, 0f, false);
                        } else {
                            // The speed override is the row's initialSpeed times WorldScale times
                            // 60, floored at 1; for example, initialSpeed .5 with WorldScale .1
                            // gives 3.
                            ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                                projectilePrefab = prefab, target = locked, position = origin,
                                rotation = Util.QuaternionSafeLookRotation(direction), owner = gameObject,
                                damage = damage, force = 0f, crit = crit,
                                speedOverride = Mathf.Max(1f, shot.initialSpeed * DraratixProjectileRules.WorldScale * 60f)
                            });
                        }
                    } finally { DraratixBurstMissile.Pending = null; DraratixMissileFlight.Pending = null; DraratixMissileFlight.PendingGroup = null; }
                }
                // The launch effect plays for every caller, including visual-only clients, and
                // MissilesFired counts on both sides.
                var effects = GetComponent<DraratixMissileEffects>();
                if (effects != null) {
                    effects.Launch(origin, direction, key);
                }
                MissilesFired++;
                return;
            }
            if (shot.kind == 1) {
                // Ballistic rounds launch on clients too, since this branch is not gated by
                // visualOnly. GetComponent must find DraratixBallistics or this throws.
                GetComponent<DraratixBallistics>().Launch(origin, direction, shot.initialSpeed, damage, crit, key, shotGroup,
                    locked == null ? null : locked.transform);
                // The muzzle effect and audio are optional components; Rounds counts ballistic
                // launches on clients as well as the server.
                var combat = GetComponent<DraratixCombatEffects>();
                if (combat != null) {
                    combat.SourceMuzzle(origin, direction, muzzle, key);
                }
                if (GetComponent<DraratixOriginalAudio>() is var originalAudio && originalAudio != null) {
                    originalAudio.Shot(action, shot.bone, origin);
                }
                Rounds++;
                return;
            }
            // Any other row kind is a hitscan bullet, fired only on the server for a non-visual
            // call; clients get no local effect from this path.
            if (visualOnly) { return; }
            if (!UnityEngine.Networking.NetworkServer.active) { return; }
            // A single bullet with no spread, 160 units of range, proc coefficient .5 and a .08
            // radius. The muzzle name is looked up only when a muzzle transform was bound.
            var attack = new BulletAttack {
                owner = gameObject, weapon = gameObject, muzzleName = muzzle != null && Visual != null ? Visual.WeaponMuzzleName(key) : "",
                origin = origin, aimVector = direction, damage = damage,
                force = 10f, bulletCount = 1, minSpread = 0f, maxSpread = 0f,
                maxDistance = 160f, procCoefficient = .5f,
                falloffModel = BulletAttack.FalloffModel.None, tracerEffectPrefab = DraratixContent.Tracer,
                isCrit = crit, radius = .08f
            };
            attack.Fire();
            Rounds++;
        }

        /// <summary>
        /// Fires one ordinary micro-missile per call. The .1 s cadence gate is advanced before the
        /// ammo check, so pressing on empty also plays the empty voice at most once per .1 s.
        /// </summary>
        void FireOrdinaryMicro() {
            if (!LocalInput() || Time.time < nextMissile) { return; }
            nextMissile = Time.time + .1f;
            if (missileAmmo <= 0 || missileReload > 0f) { PilotVoice("empty", 20); return; }
            PilotWeaponVoice("ordinary_U", 25);
            missileAmmo -= 1;
            // missileReload is a timestamp; any positive value blocks firing above until other
            // code clears it.
            if (missileAmmo == 0) { missileReload = Time.time + ItemRecharge(5f, Body.skillLocator.secondary); }
            // The side counter alternates keys: 0 fires the first key with the left pod, 1 the
            // second key with the right pod, and the counter then increments for the next call.
            var key = normalMissileSide++ % 2 == 0 ? 1470642578u : 2213086797u;
            PlayOrdinaryPod(key == 1470642578u);
            FireSourceShot(key, "ordinary_U", 0f, 0f);
        }

        /// <summary>
        /// Builds the action name from direction and ground state, such as cs_neutral_gnd or
        /// cs_air_air when airborne.
        /// </summary>
        void FireSourceCS(string requestedDirection = null) {
            if (!LocalInput()) { return; }
            BeginSourceAction("cs_" + (requestedDirection ?? Direction()) + (Body.characterMotor.isGrounded ? "_gnd" : "_air"), false, true);
        }

        /// <summary>
        /// Advances the main gun burst once per update. A press edge buffers a start for .25 s, and
        /// the buffer lapses only once the button is released after that window.
        /// </summary>
        void UpdateMainBurst(bool held) {
            bool fall = held && !mainWasHeld;
            mainWasHeld = held;
            if (fall) { pendingMain = true; pendingMainUntil = Time.time + .25f; }
            if (pendingMain && !held && Time.time > pendingMainUntil) {
                pendingMain = false;
            }
            // While any blocking state holds, holding the button keeps re-arming the buffer. The
            // side special blocks during its first 25 frames at 60 per second, about .42 s.
            if (!NIAllowsMain || LandingLocked || backActive || heelActive || sourceAction != null || Time.time < dashUntil
                || specialMove == SpecialMove.Moon || specialMove == SpecialMove.Landing || (specialMove == SpecialMove.Side && OriginalMotion.Elapsed * 60f < 25f)) {
                if (held) { pendingMain = true; pendingMainUntil = Time.time + .25f; }
                // If a buffered start exists and the current source action allows cancel level 1,
                // the action and motion are cancelled and the burst proceeds; otherwise all burst
                // state is cleared.
                if (!LandingLocked && !heelActive && Time.time >= dashUntil && NIAllowsMain && pendingMain && CanSourceCancel(1)) {
                    CancelSourceAction();
                    OriginalMotion.Cancel(true);
                    ActionUntil = Time.time;
                    SourceJCancels++;
                } else {
                    mainBurst = mainRecovery = false;
                    Firing = false;
                    return;
                }
            }
            // Starting a burst needs PrepareMainSpecialCancel to succeed. The new combatGroup is
            // what every shot of this burst shares through FireSourceShot.
            if (pendingMain) {
                if (!PrepareMainSpecialCancel()) {
                    mainBurst = false; Firing = false; return;
                }
                ClearGroundWeaponFall(); CancelNeutralICost(true);
                mainRecovery = false; mainBurst = true; combatGroup = new DraratixDamageGroup();
                mainPairs = 0; mainNextPair = Time.time; mainBurstStarted = Time.time; MainVisualStarted = Time.time; BeginMainHeading(); pendingMain = false; ++BufferedMainStarts;
            }
            // Recovery keeps Firing true until the visual reports the release pose complete.
            Firing = mainBurst || mainRecovery;
            if (!mainBurst) {
                if (mainRecovery && Visual != null) {
                    Visual.RefreshPilotPose(true);
                    if (Visual.MainRecoveryComplete) { mainRecovery = Firing = false; }
                }
                return;
            }
            UpdateMainHeading();
            // While the body is still turning, the next pair is pinned to now so no backlog of due
            // pairs builds up during the turn.
            if (MainTurnRemaining > 0f) { mainNextPair = Time.time; return; }
            // Unless the QA bypass is on, pairs wait for the rig's aim startup, again pinning the
            // schedule; before the first pair it is pinned to now so the first pair fires at once.
            if (!QAControlling || !qaMainStartupBypass) {
                if (Visual == null) { return; }
                Visual.RefreshPilotPose(false);
                if (!Visual.MainAimStartupReady(MainAimSerial)) { mainNextPair = Time.time; return; }
                if (mainPairs == 0) { mainNextPair = Time.time; }
            }
            // A held trigger fires up to 15 pairs; a tap still runs to 5 pairs before recovery
            // begins.
            if (mainPairs >= 15 || (!held && mainPairs >= 5)) {
                BeginMainRecovery();
                return;
            }
            DrainMainPairs(Time.time, held);
        }

        /// <summary>
        /// Recovery exists only with a visual; without one, Firing drops at once.
        /// </summary>
        void BeginMainRecovery() {
            mainBurst = false; mainRecovery = Visual != null; Firing = mainRecovery;
            if (Visual != null) {
                Visual.RefreshPilotPose(true);
                Visual.MainReleasePose();
            }
        }

        /// <summary>
        /// Catches up every pair that has come due by now, so a long frame fires several pairs. The
        /// interval is 6/90 s divided by attack speed clamped to at least .1: about .067 s at speed
        /// 1, .033 s at speed 2, and .667 s for any speed at or below .1.
        /// </summary>
        void DrainMainPairs(float now, bool held) {
            while (mainBurst) {
                if (mainPairs >= 15 || (!held && mainPairs >= 5)) { BeginMainRecovery(); return; }
                // The 1e-4 tolerance keeps float drift from delaying a pair that is due on this
                // exact frame.
                if (now + 1e-4f < mainNextPair) { break; }
                // The scheduled offset becomes the trace's requested time and the real elapsed
                // time its actual time, so the trace shows schedule drift.
                float local = mainNextPair - mainBurstStarted;
                mainNextPair += (6f / 90f) / Mathf.Max(.1f, Body.attackSpeed);
                ++mainPairs;
                if (Visual != null) { Visual.MainFirstPair(); }
                // Empty or reloading pairs still count toward the cap and advance the schedule, so
                // a dry gun runs out its burst; the empty voice plays only on the first pair.
                if (mainReload > 0f || mainAmmo <= 0) { if (mainPairs == 1) { PilotVoice("empty", 20); } continue; }
                if (mainPairs == 1) { PilotVoice("attack", 10); }
                bool left = MainLeftArm;
                // Each pair fires two keys from the current arm; ammo can run out between them,
                // and reaching exactly zero schedules the reload.
                foreach (var key in left ? new uint[]{ 759146522u, 3023501728u } : new uint[]{ 4185823173u, 1618462335u }) {
                    if (mainAmmo <= 0) { break; }
                    mainAmmo -= 1; FireSourceShot(key, "main", local, Time.time - mainBurstStarted, true);
                }
                if (mainAmmo == 0) { mainReload = Time.time + ItemRecharge(6f, Body.skillLocator.primary); }
            }
        }

        /// <summary>
        /// Waits the delay and then the end of the frame, so the screenshot is taken after that
        /// frame renders.
        /// </summary>
        IEnumerator CaptureSourceAttackFrame(string label, float delay) {
            yield return new WaitForSeconds(delay);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(EvidencePath(label + "_actual.png"));
        }

        /// <summary>
        /// Moves the body by the offset that puts its foot position .05 units above the given
        /// point.
        /// </summary>
        void TeleportWeaponQAFoot(Vector3 foot) {
            TeleportHelper.TeleportBody(Body, Body.transform.position + (foot + Vector3.up * .05f - Body.footPosition));
        }

        /// <summary>
        /// QA check of the source weapons: fires two ordinary micro-missiles and then the four CS
        /// directions with target lock off, classifies the recorded traces by row kind, and writes
        /// whether the expected counts were met.
        /// </summary>
        IEnumerator SourceWeaponSmoke() {
            bool oldLock = TargetLock.Enabled;
            TargetLock.Enabled = false;
            StopWeaponAction();
            OriginalMotion.Stop();
            qaFire = false; qaMoveUntil = 0f; ActionUntil = 0f;
            yield return new WaitForSeconds(.65f);
            SourceShotHistory.Clear();
            int ordinaryShots = 0, ballisticShots = 0, bursts = 0;
            // A shot is counted here whenever ammo remains before the call; the side counter and
            // cadence are reset so each call fires its own side.
            normalMissileSide = 0; nextMissile = 0f; ordinaryShots += missileAmmo > 0 ? 1 : 0; FireOrdinaryMicro();
            yield return new WaitForSeconds(.12f);
            normalMissileSide = 1; nextMissile = 0f; ordinaryShots += missileAmmo > 0 ? 1 : 0; FireOrdinaryMicro();
            yield return new WaitForSeconds(.20f);

            foreach (var dir in new[] { "neutral", "air", "reverse", "crossover" }) {
                var start = SourceShotsFired;
                BeginSourceAction("cs_" + dir + "_" + (dir == "air" ? "air" : "gnd"), false, true);
                // Yields each frame until the source action ends.
                while (SourceActionName != null) { yield return null; }
                yield return new WaitForSeconds(.10f);
                bursts += SourceShotHistory.Count(t => t.key == 1597222672u);
                // A direction that added no shot logs an error and ends the check without writing
                // JSON.
                if (SourceShotsFired <= start) { Debug.LogError("[EvsaVel.Playable] CS direction not fired: " + dir); yield break; }
                yield return new WaitForSeconds(.14f);
            }
            TargetLock.Enabled = oldLock;
            ActionUntil = 0f; OriginalMotion.Stop();
            for (var i = 0; i < SourceShotHistory.Count; ++i) {
                var shot = SourceShotHistory[i];
                // Keys without a row get -1, which matches neither counted kind.
                int item = DraratixSourceWeapons.Shots.TryGetValue(shot.key, out var row) ? row.kind : -1;
                if (item == 0) { ++ordinaryShots; } else if (item == 1) { ++ballisticShots; }
            }
            // exact needs exactly two ordinary shots, at least one ballistic round and at least
            // one trace with the counted key.
            var exact = ordinaryShots == 2 && ballisticShots > 0 && bursts > 0;
            File.WriteAllText(EvidencePath("source_weapons_smoke.json"), "{\"exact\":" + (exact ? "true" : "false") + ",\"ordinary_shots\":" + ordinaryShots + ",\"ballistic_shots\":" + ballisticShots + ",\"cs_neutral_missiles\":" + bursts + ",\"all_shots\":" + SourceShotsFired + "}");
            Debug.Log("[EvsaVel.Playable] SOURCE_WEAPONS exact=" + exact + " ordinary=" + ordinaryShots + " ballistic=" + ballisticShots + " csMissiles=" + bursts);
        }

        /// <summary>
        /// QA check that places indicators on missile muzzles and captures a screenshot with CS
        /// neutral running. Rig transforms on the positive world-x side of the core that MissileVM
        /// maps to an index get an indicator first.
        /// </summary>
        IEnumerator MuzzleSmoke() {
            yield return new WaitForSeconds(.35f);
            BeginSourceAction("cs_neutral_gnd", false, true);
            yield return new WaitForSeconds(.24f);
            foreach (Transform t in Visual.GetComponentsInChildren<Transform>()) {
                var p = t.transform.position - Body.corePosition;
                if (p.x > 0f) { int i = DraratixSourceWeapons.MissileVM(t.name); if (i >= 0) { AddIndicator(t.transform, i); } }
            }
            var parent = transform; var worldScale = Vector3.one;
            // Walks up from the pilot transform to find the node whose local position, rotation
            // and mesh-filter count match fixed values; without a match the indicators attach to
            // this object.
            for (var node = Visual.pilotTransform; node != null; node = node.parent)
                if ((node.localPosition - Vector3.up * 9.950862f).sqrMagnitude < .001f && (node.localRotation.eulerAngles - new Vector3(-90, 0, 0)).sqrMagnitude < .5f &&
                    node.GetComponentsInChildren<MeshFilter>().Length == 282) {
                    parent = node; worldScale = node.lossyScale; break;
                }
            for (int i = 0; i < DraratixSourceWeapons.VMMissileMuzzles.Count; ++i) {
                var attach = new GameObject("source_indicator").transform;
                attach.SetParent(parent, false);
                attach.localRotation = Quaternion.identity;
                var c = Vector3.one; float local = DraratixSourceWeapons.VMMissileMuzzles[i].X < 0f ? .025f : .04f;
                // Local scale divides the wanted size by the parent's lossy scale so the world
                // size stays fixed: .04 under a lossy scale of .01 gives a local scale of 4. The
                // divisor is clamped at 1e-5 to avoid dividing by zero.
                c.x = local / Mathf.Max(worldScale.x, 1e-5f); c.y = local / Mathf.Max(worldScale.y, 1e-5f); c.z = local / Mathf.Max(worldScale.z, 1e-5f); attach.localScale = c;
                AddIndicator(attach, i);
            }
            // Waits a frame, then end of frame, then .2 s and end of frame again, so the
            // indicators have rendered before the capture.
            yield return null; yield return new WaitForEndOfFrame();
            yield return new WaitForSeconds(.2f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(EvidencePath("muzzle_indicators_on_actual.png"));
            // Skips items that already carry an indicator, so a transform tagged in the first pass
            // keeps its index.
            void AddIndicator(Transform item, int i) {
                if (item == null || item.GetComponent<DraratixMuzzleIndicator>() != null) return; item.gameObject.AddComponent<DraratixMuzzleIndicator>().SourceIndex = i;
            }
        }

        /// <summary>
        /// QA check of weapon presentation: starts CS neutral, compares the anchor sampled at frame
        /// 18 with the rendered anchor after presenting the accumulated frame, and writes the x
        /// offset.
        /// </summary>
        IEnumerator PresentationSmoke() {
            StopWeaponAction();
            OriginalMotion.Stop();
            yield return new WaitForSeconds(.25f);
            BeginSourceAction("cs_neutral_gnd", false, true);
            yield return new WaitForSeconds(.35f);
            if (CameraActionName != "cs_neutral_gnd" || SourceActionName != "cs_neutral_gnd") { Debug.LogError("[EvsaVel.Playable] CS smoke not started"); yield break; }
            var anchor = Visual.WeaponAnchorSample("cs_neutral_gnd", 18);
            // ActionRetainedForQA is set only around the present-and-sample calls, and the motion
            // is stopped right after.
            ActionRetainedForQA = true; Visual.PresentOriginalWeaponFrame(sourceAction.name, (float)ActionAccumulatedVMFrames); var sourceArc = Visual.RenderedWeaponAnchorSample(); ActionRetainedForQA = false; OriginalMotion.Stop();
            string read = "smoke arc_x=" + (sourceArc.x - anchor.x).ToString("0.###") + " xml30=" + Visual.XmlModel;
            File.WriteAllText(EvidencePath("present_weapons.json"), "{\"read\":\"" + read + "\"}");
            Debug.Log("[EvsaVel.Playable] WEAPON_PRESENTATION frame=" + ActionVMFrame + " accrue=" + ActionAccumulatedVMFrames.ToString("0.####") + " virtual_frame=" + ActionVirtualVMFrame.ToString("0") + " " + read);
        }

        /// <summary>
        /// Parts are equal when their first three values match; later values are ignored and arrays
        /// must hold at least three.
        /// </summary>
        static bool SamePart(uint[] a, uint[] b) {
            return a[0] == b[0] && a[1] == b[1] && a[2] == b[2];
        }

        /// <summary>
        /// Applies a cover part at once. Any scheduled release for the same part is dropped first,
        /// so a pending close cannot undo this apply; SourceParts is created on first use.
        /// </summary>
        void ApplyWeaponPart(uint[] args) {
            if (Visual != null) {
                Visual.InvalidatePilotPose();
            }
            podReleases.RemoveAll(p => SamePart(p.args, args));
            if (SourceParts == null) {
                SourceParts = new OriginalScenePartChannels(1.1920929e-07f);
            }
            SourceParts.Syscall(args);
        }

        /// <summary>
        /// Runs every release that has come due. Iterating backward keeps RemoveAt from skipping
        /// entries; a due release is dropped unapplied when SourceParts does not exist yet.
        /// </summary>
        void UpdatePodParts() {
            for (int i = podReleases.Count - 1; i >= 0; --i) {
                if (Time.time < podReleases[i].at) { continue; }
                var args = podReleases[i].args;
                podReleases.RemoveAt(i);
                if (SourceParts != null) {
                    SourceParts.Syscall(args);
                }
            }
        }

        /// <summary>
        /// Plays the pod action for one side: time-zero events apply now and later events are
        /// scheduled as releases, replacing any pending one for the same part. The action must
        /// exist and have at least one event.
        /// </summary>
        void PlayOrdinaryPod(bool left) {
            DraratixSourceWeapons.Load();
            var action = DraratixSourceWeapons.Actions["pod_ordinary_" + (left ? "left" : "right")];
            // When a scheduled release still matches the first event's part, the open step is
            // skipped and only the releases are pushed later, which keeps an open cover open under
            // repeated fire.
            bool refreshing = podReleases.Exists(p => SamePart(p.args, action.events[0].args));
            foreach (var ev in action.events) {
                if (ev.time == 0f) {
                    if (!refreshing) { ApplyWeaponPart(ev.args); }
                } else {
                    podReleases.RemoveAll(p => SamePart(p.args, ev.args));
                    podReleases.Add(new PodRelease { at = Time.time + ev.time, args = ev.args });
                }
            }
        }

        /// <summary>
        /// Schedules a close one 30 Hz frame from now for each pod_release part whose slot target
        /// differs from neutral by more than 1e-5 on any of its first three axes; matching uses
        /// model key, opcode and alias from args 1, 0 and 2. Parts already at neutral are left
        /// alone.
        /// </summary>
        void ReleaseSourcePods() {
            if (SourceParts == null || !DraratixSourceWeapons.Actions.ContainsKey("pod_release")) { return; }
            foreach (var ev in DraratixSourceWeapons.Actions["pod_release"].events) {
                bool displaced = false;
                foreach (var model in SourceParts.Models) {
                    if (model.Key != ev.args[1]) { continue; }
                    foreach (var pool in model.Pools) {
                        if (pool.Opcode != ev.args[0]) { continue; }
                        foreach (var slot in pool.Slots) {
                            if (slot.Alias != ev.args[2]) { continue; }
                            for (int i = 0; i < 3; ++i) {
                                displaced |= Mathf.Abs(slot.Target[i] - slot.Neutral[i]) > 1e-5f;
                            }
                        }
                    }
                }
                if (displaced) {
                    podReleases.RemoveAll(p => SamePart(p.args, ev.args));
                    podReleases.Add(new PodRelease { at = Time.time + 1f / 30f, args = ev.args });
                }
            }
        }

        /// <summary>
        /// QA check of missile pod covers. It runs each case from the two ordinary sides plus every
        /// action with a missile shot, measuring open and closed mesh displacement, then checks
        /// cancel and repeat behaviour and writes a JSON report with one entry per case.
        /// </summary>
        IEnumerator MissilePodSmoke() {
            var check = new PodCheck();
            var rows = new List<PodCase>();
            var podOrigin = Body.footPosition;
            bool oldLock = TargetLock.Enabled;
            TargetLock.Enabled = false;
            StopWeaponAction();
            OriginalMotion.Stop();
            qaFire = false; qaMoveUntil = 0f; ActionUntil = 0f;
            yield return new WaitForSeconds(.5f);
            SourceShotHistory.Clear();
            var names = new List<string> { "ordinary_left", "ordinary_right" };
            foreach (var pair in DraratixSourceWeapons.Actions) {
                bool firesMissile = false;
                foreach (var ev in pair.Value.events) {
                    // The indexer throws if an event's key has no shot row.
                    if (ev.kind == 1 && DraratixSourceWeapons.Shots[ev.key].kind == 3) { firesMissile = true; }
                }
                if (firesMissile) { names.Add(pair.Key); }
            }
            foreach (var name in names) {
                StopWeaponAction();
                OriginalMotion.Stop();
                ActionUntil = 0f;
                // Air, spin and awakening cases start 6 units above the origin.
                bool lifted = name.EndsWith("_air") || name.StartsWith("spin_") || name.StartsWith("awakening_");
                TeleportHelper.TeleportBody(Body, podOrigin + Vector3.up * (lifted ? 6f : 0f));
                Body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(.4f);
                bool ordinary = name.StartsWith("ordinary");
                var aliases = new List<uint>();
                if (ordinary) {
                    aliases.AddRange(name.EndsWith("left") ? leftPod : rightPod);
                } else {
                    foreach (var ev in DraratixSourceWeapons.Actions[name].events) {
                        if (ev.kind != 1 || DraratixSourceWeapons.Shots[ev.key].kind != 3) { continue; }
                        foreach (var alias in Preview.MissileCoverAliases(DraratixSourceWeapons.Shots[ev.key].bone)) {
                            if (!aliases.Contains(alias)) { aliases.Add(alias); }
                        }
                    }
                }
                int first = SourceShotHistory.Count;
                if (ordinary) {
                    normalMissileSide = name.EndsWith("left") ? 0 : 1;
                    nextMissile = 0f; missileAmmo = 40; missileReload = 0f;
                    FireOrdinaryMicro();
                    yield return new WaitForSeconds(.17f);
                } else {
                    bool special = name.StartsWith("spin_") || name.StartsWith("awakening_");
                    bool directedSub = name.StartsWith("sub_") && !name.StartsWith("sub_neutral");
                    // Spin, awakening and directed sub actions start with the first flag set;
                    // every other action starts with the second.
                    BeginSourceAction(name, special || directedSub, !special && !directedSub);
                    float deadline = Time.time + 4f;
                    // Waits for the first new trace, up to 4 s.
                    while (SourceShotHistory.Count == first && Time.time < deadline) { yield return null; }
                }
                float angle; int moved;
                float delta = Visual.PodMeshDisplacement(aliases.ToArray(), out angle, out moved);
                // A case opens only if the whole cover set exceeds 20 degrees, .01 displacement
                // and 10 moved vertices, and each leaf exceeds 20 degrees, .01 and 5 vertices; a
                // leaf with 6 moved passes its own test, but the set still needs more than 10.
                var row = new PodCase {
                    action = name, angle = angle, meshDelta = delta, movedVertices = moved,
                    opened = angle > 20f && delta > .01f && moved > 10, minShotAngle = 360f, allMissilesOpen = true
                };
                row.minLeafMeshDelta = float.PositiveInfinity;
                foreach (var alias in aliases) {
                    float leafAngle; int leafMoved;
                    float leafDelta = Visual.PodMeshDisplacement(new[] { alias }, out leafAngle, out leafMoved);
                    row.minLeafMeshDelta = Mathf.Min(row.minLeafMeshDelta, leafDelta);
                    row.checkedLeaves++;
                    row.opened &= leafAngle > 20f && leafDelta > .01f && leafMoved > 5;
                }
                if (ordinary || name.StartsWith("cs_") || name.StartsWith("spin_") || name == "sub_neutral" || name == "awakening_gnd") {
                    Visual.CaptureMuzzleView(EvidencePath("pod_" + name + "_open.png"));
                }
                float end = Time.time + 4f;
                while (SourceActionName != null && Time.time < end) { yield return null; }
                for (int i = first; i < SourceShotHistory.Count; ++i) {
                    var trace = SourceShotHistory[i];
                    if (DraratixSourceWeapons.Shots[trace.key].kind != 3) { continue; }
                    row.missiles++;
                    row.minShotAngle = Mathf.Min(row.minShotAngle, trace.podMinAngle);
                    // Ordinary shots need only a bound cover; other missiles also need the cover
                    // above 20 degrees at the moment of firing.
                    row.allMissilesOpen &= trace.podBound && (ordinary || trace.podMinAngle > 20f);
                }
                yield return new WaitForSeconds(.5f);
                row.closedMeshDelta = Visual.PodMeshDisplacement(aliases.ToArray(), out angle, out moved);
                // After .5 s the cover set must be back below .001 displacement to count as
                // closed.
                row.closed = row.closedMeshDelta < .001f;
                if (ordinary || name == "cs_neutral_gnd" || name == "sub_neutral" || name == "spin_front_gnd" || name == "awakening_gnd") {
                    Visual.CaptureMuzzleView(EvidencePath("pod_" + name + "_closed.png"));
                }
                rows.Add(row);
            }
            // rows[0] and rows[1] are the ordinary left and right cases because names starts with
            // them.
            check.ordinaryLeft = rows[0].opened && rows[0].closed;
            check.ordinaryRight = rows[1].opened && rows[1].closed;
            check.csLegs = true;
            check.subAllCovers = true;
            // Full coverage expects exactly 26 cases, each opened, closed and with at least one
            // missile.
            check.allMissileWeaponsCovered = names.Count == 26;
            check.allMissileShotsOpen = true;
            foreach (var pod in rows) {
                check.allMissileWeaponsCovered &= pod.opened && pod.closed && pod.missiles > 0;
                check.allMissileShotsOpen &= pod.allMissilesOpen;
                check.totalMissiles += pod.missiles;
                if (pod.action.StartsWith("cs_")) { check.csLegs &= pod.opened && pod.closed; }
                if (pod.action.StartsWith("sub_")) { check.subAllCovers &= pod.opened && pod.closed; }
            }
            check.missileWeaponCases = rows.Count;

            // Cancel check: displacement must not jump at the moment the action stops (within
            // .001), yet fall below .001 .3 s later, so the cover closes over time.
            BeginSourceAction("cs_neutral_gnd", false, true);
            yield return new WaitForSeconds(.24f);
            float coverAngle; int coverMoved;
            float before = Visual.PodMeshDisplacement(legPods, out coverAngle, out coverMoved);
            StopWeaponAction();
            float immediately = Visual.PodMeshDisplacement(legPods, out coverAngle, out coverMoved);
            yield return new WaitForSeconds(.3f);
            float after = Visual.PodMeshDisplacement(legPods, out coverAngle, out coverMoved);
            check.cancelClosesSmoothly = before > .01f && Mathf.Abs(immediately - before) < .001f && after < .001f;

            // Both calls fire the left side .12 s apart; the left cover still being open .14 s
            // after the second shows the repeat refreshed it.
            nextMissile = 0f; normalMissileSide = 0; missileAmmo = 40; missileReload = 0f;
            FireOrdinaryMicro();
            yield return new WaitForSeconds(.12f);
            normalMissileSide = 0; nextMissile = 0f;
            FireOrdinaryMicro();
            yield return new WaitForSeconds(.14f);
            check.repeatRefreshes = Visual.PodMeshDisplacement(leftPod, out coverAngle, out coverMoved) > .01f;
            before = Visual.PodMeshDisplacement(leftPod, out coverAngle, out coverMoved);
            // Starting CS neutral right after must move the left cover by less than .01.
            BeginSourceAction("cs_neutral_gnd", false, true);
            immediately = Visual.PodMeshDisplacement(leftPod, out coverAngle, out coverMoved);
            check.transitionPreservesCoverPose = before > .01f && Mathf.Abs(immediately - before) < .01f;
            StopWeaponAction();
            yield return new WaitForSeconds(.5f);

            TargetLock.Enabled = oldLock;
            ActionUntil = 0f;
            OriginalMotion.Stop();
            TeleportHelper.TeleportBody(Body, podOrigin);
            Body.characterMotor.velocity = Vector3.zero;
            // Ammo and reload timers are reset to full after the check.
            mainAmmo = 150; missileAmmo = 40;
            mainReload = missileReload = 0f;
            var json = JsonUtility.ToJson(check, true);
            // Cuts the check object before its last brace and appends a cases array, so the file
            // is one object holding the check fields plus cases.
            json = json.Substring(0, json.LastIndexOf('}')) + ",\"cases\":[";
            for (int i = 0; i < rows.Count; ++i) {
                if (i > 0) { json += ","; }
                json += JsonUtility.ToJson(rows[i]);
            }
            json += "]}";
            File.WriteAllText(EvidencePath("missile_pods_smoke.json"), json);
            Debug.Log("[EvsaVel.Playable] MISSILE_PODS " + JsonUtility.ToJson(check));
        }
    }
}
