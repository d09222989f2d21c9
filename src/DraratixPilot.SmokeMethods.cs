/*
 * Runs in-game smoke tests for the mech's assist summon, warhead missile impact, sustained blast
 * and audio. Each test is a coroutine that sets up a scene, drives the pilot's own call and fire
 * methods, takes counter snapshots before and after, and fills a serializable check object. That
 * object is written as JSON to an EvidencePath file and echoed in a tagged Debug.Log line. The
 * assist, warhead and blast tests save the pilot state they change and restore it at the end; the
 * first two also destroy the enemy they spawned through NetworkServer. MainFlightPathClear is a
 * separate query that simulates a projectile path tick by tick with sphere casts.
 */
using System;
using System.Collections;
using System.IO;
using HG;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot
    {
        /// <summary>
        /// Checks the assist in three rounds against a spawned, frozen enemy: a normal call, an
        /// empty-ammo call, and an awakened special call followed by one more call. Each round is
        /// measured by counter deltas, and then the actor's visual and trail state is recorded.
        /// </summary>
        private IEnumerator AssistSmoke()
        {
            yield return AssistSourceProof();
            AssistCheck e = new AssistCheck(); if (AssistActor != null) AssistActor.RecordDiagnostics = true;
            // Waits at most five seconds for the actor to report Ready; the loop also ends at once
            // if there is no actor.
            float ready = Time.time + 5f;
            while (AssistActor != null && !AssistActor.Ready && Time.time < ready) yield return null;
            // Readiness also requires the actor's vertex count to equal one fixed value. If it
            // fails, the report is written with an error and the coroutine stops before it spawns
            // anything or changes any state.
            e.originalModelReady = AssistActor != null && AssistActor.Ready && AssistActor.Visual.AssistVertexCount == 12853;
            e.vertices = AssistActor == null ? 0 : AssistActor.Visual.AssistVertexCount;
            if (!e.originalModelReady)
            {
                e.error = "Original assist not ready";
                File.WriteAllText(EvidencePath("deathscythe_assist_smoke.json"), JsonUtility.ToJson(e, true)); yield break;
            }
            AsyncOperationHandle<GameObject> request = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
            yield return request;
            Vector3 origin = Body.footPosition; float oldGravity = Body.characterMotor.gravityScale;
            // Gravity is zeroed and the body is lifted 30 units, with ForceUnground so the motor
            // does not hold it to the ground. origin and oldGravity are put back near the end.
            Body.characterMotor.gravityScale = 0f; TeleportHelper.TeleportBody(Body, origin + Vector3.up * 30f);
            Body.characterMotor.velocity = Vector3.zero; Body.characterMotor.Motor.ForceUnground(15f);
            // The enemy is placed 6 units along the heading from the lifted position, so both hang
            // in the air close together.
            Vector3 heading = BodyHeading, targetPosition = Body.footPosition + heading * 6f;
            MasterSummon summon = new MasterSummon { masterPrefab = request.Result, position = targetPosition, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false };
            // The 0.4 second wait gives the master time to spawn its body. If the summon fails,
            // target stays null and the test falls to the error branch.
            CharacterMaster master = summon.Perform(); yield return new WaitForSeconds(0.4f);
            CharacterBody target = master == null ? null : master.GetBody();
            // The lock component is switched off while its Enabled flag and Target are forced onto
            // the spawned enemy. Component state, flag, target and awakeUntil are all saved and
            // restored after the test.
            bool oldComponent = TargetLock.enabled; TargetLock.enabled = false; bool oldEnabled = TargetLock.Enabled;
            CharacterBody oldTarget = TargetLock.Target; float oldAwake = awakeUntil; TargetLock.Enabled = true; TargetLock.Target = target;
            if (target != null)
            {
                // With its AI off the enemy stays still. Raising base health to 50000 and healing
                // to full lets it take every swing, so damage can be read as a plain health
                // difference.
                foreach (global::RoR2.CharacterAI.BaseAI ai in master.GetComponentsInChildren<global::RoR2.CharacterAI.BaseAI>(true)) ai.enabled = false;
                target.baseMaxHealth = 50000f; target.RecalculateStats(); target.healthComponent.HealFraction(1f, default(ProcChainMask));
                target.inventory.GiveItemPermanent(DLC4Content.Items.IgnoreMapZonesUntilRemoval, 1);
                target.characterMotor.gravityScale = 0f; target.characterMotor.Motor.ForceUnground(15f);
                target.inputBank.moveVector = Vector3.zero; target.characterMotor.moveDirection = Vector3.zero;
                // Clears any running action and sets assist ammo to 1 with no reload pending, so
                // the first call starts from a known state.
                target.characterMotor.velocity = Vector3.zero; StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = 0f; LandingUntil = 0f;
                awakeUntil = 0f; AssistAmmo = 1; AssistReload = 0f; assistPending = false;
                // Snapshots of sub ammo, call count, hits and swings; every later result is a
                // delta from these.
                int oldSub = subAmmo, calls = AssistCalls, hits = AssistActor.Hits, swings = AssistActor.Swings;
                float health = target.healthComponent.health;
                // A backward move vector with Barrage(false) is the input that should route to the
                // assist call; backKRoute checks that the action name has the assist_call_ prefix.
                Body.inputBank.moveVector = -Facing(); Barrage(false);
                e.backKRoute = SourceActionName != null && SourceActionName.StartsWith("assist_call_");
                // This passes only if the count has not risen on the calling frame and has risen
                // by exactly one after 0.12 s. For example, calls 5, then 5 at once, then 6 later
                // gives true.
                e.summonAtSourceFrame3 = AssistCalls == calls; yield return new WaitForSeconds(0.12f);
                e.summonAtSourceFrame3 &= AssistCalls == calls + 1;
                // The assist must spend its own ammo (1 to 0) without touching subAmmo.
                e.independentAmmo = AssistAmmo == 0 && subAmmo == oldSub;
                // With assist ammo now 0, a second identical input must not add a call.
                calls = AssistCalls; Body.inputBank.moveVector = -Facing(); Barrage(false); yield return new WaitForSeconds(0.1f);
                e.emptyBlocked = AssistCalls == calls;
                yield return new WaitForSeconds(0.3f);
                e.normalChases = AssistActor.ChargeDistance > 0.1f;
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(EvidencePath("deathscythe_assist_actual.png"));
                // Waits up to five seconds for the actor to finish; the results below are read
                // after it stops or the time runs out.
                float until = Time.time + 5f; while (AssistActor.Active && Time.time < until) yield return null;
                e.chargeDistance = AssistActor.ChargeDistance; e.normalBlock = AssistActor.LastBlock;
                e.normalHitDiagnostics = AssistActor.HitDiagnostics;
                e.normalHits = AssistActor.Hits - hits; e.normalSwings = AssistActor.Swings - swings;
                // Passes with exactly four swings and at least four hits.
                e.normalFourHits = e.normalSwings == 4 && e.normalHits >= 4;
                e.normalDamage = health - target.healthComponent.health; e.normalDamagesEnemy = e.normalDamage > 0f;
                e.normalSourceDamage = AssistActor.SourceDamage;
                // Source damage has to be within 0.01 of 135.
                e.normalOriginalCorrected135 = Mathf.Abs(e.normalSourceDamage - 135f) < 0.01f;
                while (Time.time < AssistReload + 0.05f) yield return null;
                e.sixSecondReload = AssistAmmo == 1 && AssistReload == 0f;
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = 0f; LandingUntil = 0f;
                // Awakening is set to last 20 s and assistSpecialUsed is cleared, so the next call
                // can take the special path once.
                AssistAmmo = 1; awakeUntil = Time.time + 20f; assistSpecialUsed = false;
                health = target.healthComponent.health; swings = AssistActor.Swings;
                Body.inputBank.moveVector = -Facing(); Barrage(false); yield return new WaitForSeconds(0.2f);
                // Within 0.2 s the actor must be active in special mode, and the pilot must have
                // marked the special as used.
                e.firstAwakenedVariant = AssistActor.Active && AssistActor.Special && assistSpecialUsed;
                e.originalCommandSelection = AssistActor.SelectedCommand == 3282006540u;
                // The special gets a longer 12 second window to finish.
                until = Time.time + 12f;
                while (AssistActor.Active && Time.time < until) yield return null;
                e.specialSwings = AssistActor.Swings - swings;
                e.specialDamage = health - target.healthComponent.health; e.specialSourceDamage = AssistActor.SourceDamage;
                e.sourceCallbacks = AssistActor.SourceCallbacks; e.error = AssistActor.SourceError;
                e.sourceGrabHits = AssistActor.SourceGrabHits; e.sourceRepeatHits = AssistActor.SourceRepeatHits;
                e.sourcePauseTicks = AssistActor.SourcePauseTicks;
                // The callback log must match this exact string, including the trailing comma.
                e.sourceSpecialRoute = e.sourceCallbacks == "936,941,942,943,";
                e.nineSourceGrabRequests = e.sourceRepeatHits == 9;
                // Pause ticks must equal the number of source samples whose rate is exactly 0.
                e.sourcePauseObserved = e.sourcePauseTicks == Array.FindAll(DraratixAssistSourceAssets.Samples, s => s.rate == 0f).Length;
                // True only when the special route matched and the repeat hit count is anything
                // other than 18.
                e.wrongEighteenLoopRemoved = e.sourceRepeatHits != 18 && e.sourceSpecialRoute;
                // A third call while still awakened, with assistSpecialUsed still set, should
                // produce a normal, non-special assist.
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = 0f; LandingUntil = 0f; AssistAmmo = 1; AssistReload = 0f;
                Body.inputBank.moveVector = -Facing(); Barrage(false); yield return new WaitForSeconds(0.2f);
                e.variantOnlyOnce = AssistActor.Active && !AssistActor.Special;
                // Cancel is followed by one frame before Active is read, so the check sees the
                // state after the cancel has taken effect.
                AssistActor.Cancel(); yield return null; e.actorCleansUp = !AssistActor.Active;
                e.poseFrames = AssistActor.Visual.AssistPoseFrames;
                // Animation counts as visible with more than 20 pose frames and at least one
                // visible frame.
                e.visibleFrames = AssistActor.Visual.AssistVisibleFrames; e.visibleAnimated = e.poseFrames > 20 && e.visibleFrames > 0;
                // If the trail component is missing, every trail check below reads false or 0.
                DraratixAssistTrail trail = AssistActor.GetComponent<DraratixAssistTrail>();
                e.originalScytheTrail = trail != null && trail.OriginalTexture && trail.Frames > 0;
                e.actualScytheAttachment = trail != null && trail.OriginalAttachment;
                e.scytheAttachmentDistance = trail == null ? 0f : trail.MaxAttachmentDistance;
                e.attachedRootNormalized = AssistActor.Visual.AssistAttachmentParentsMatch();
                e.scytheTrailCameraVisible = trail != null && trail.VisibleFrames > 0;
            }
            else e.error = "Native enemy missing";
            // A plain body prefab from the base game must not carry the Draratix actor or pilot,
            // which shows the components are added only to the mech.
            AsyncOperationHandle<GameObject> original = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return original;
            // This runs whether or not an enemy spawned: the base game body prefab must carry
            // neither the actor nor the pilot component.
            e.nonDraratixIsolated = original.Result.GetComponent<DraratixDeathscytheActor>() == null && original.Result.GetComponent<DraratixPilot>() == null;
            // Restores everything the test changed, and also clears assistPending and
            // assistSpecialUsed.
            AssistActor.Cancel(); AssistActor.RecordDiagnostics = false;
            assistPending = false; assistSpecialUsed = false; AssistAmmo = 1; AssistReload = 0f; awakeUntil = oldAwake;
            StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = 0f;
            TargetLock.enabled = oldComponent; TargetLock.Enabled = oldEnabled; TargetLock.Target = oldTarget;
            Body.inputBank.moveVector = Vector3.zero; Body.characterMotor.gravityScale = oldGravity;
            TeleportHelper.TeleportBody(Body, origin); Body.characterMotor.velocity = Vector3.zero;
            // The body is destroyed before its master; both go through NetworkServer, so this
            // needs server authority.
            if (master != null) { CharacterBody cb = master.GetBody(); if (cb != null) NetworkServer.Destroy(cb.gameObject); NetworkServer.Destroy(master.gameObject); }
            File.WriteAllText(EvidencePath("deathscythe_assist_smoke.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] ASSIST " + JsonUtility.ToJson(e));
        }
        /// <summary>
        /// Fires one burst missile straight down onto a frozen enemy 45 units above the body. It
        /// tracks the missile's closest approach for 1.2 s and passes only if the hit counter rose
        /// and the enemy lost health.
        /// </summary>
        private IEnumerator WarheadImpactProbe()
        {
            // Cleared first, so the flag reads false while the probe runs and stays false if it
            // ends early.
            LastWarheadProbePassed = false;
            WarheadProbe e = new WarheadProbe();
            AsyncOperationHandle<GameObject> request = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
            yield return request;
            // Target lock is switched off for the probe and put back afterwards.
            bool locked = TargetLock.Enabled; TargetLock.Enabled = false;
            Vector3 high = Body.corePosition + Vector3.up * 45f;
            {
            MasterSummon summon = new MasterSummon { masterPrefab = request.Result, position = high, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false };
            CharacterMaster master = summon.Perform(); yield return new WaitForSeconds(0.3f);
            CharacterBody target = master == null ? null : master.GetBody();
            if (target != null)
            {
                foreach (global::RoR2.CharacterAI.BaseAI ai in master.GetComponentsInChildren<global::RoR2.CharacterAI.BaseAI>(true)) ai.enabled = false;
                target.baseMaxHealth = 50000f; target.RecalculateStats(); target.healthComponent.HealFraction(1f, default(ProcChainMask));
                e.enemyReady = target.healthComponent.alive;
                // SyncTransforms moves the colliders to their current transforms before the sphere
                // cast below reads them.
                target.characterMotor.gravityScale = 0f; target.characterMotor.velocity = Vector3.zero; Physics.SyncTransforms();
                HurtBox hb = target.mainHurtBox; e.target = hb.transform.position; e.start = e.target + Vector3.up * 2f;
                // A thin sweep of radius 0.08 runs 4 units down from the start point. It counts
                // hurt boxes on that line, which shows whether a straight drop can touch the enemy
                // at all.
                foreach (RaycastHit hit in Physics.SphereCastAll(e.start, 0.08f, Vector3.down, 4f,
                    LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                    if (hit.collider.GetComponent<HurtBox>() != null) e.sweepHurtBoxes++;
                float health = target.healthComponent.health; int before = AwakeningWarheadHits, zones = AwakeningBlastZones;
                // The static Pending slots are filled just before firing and cleared in finally,
                // even if FireProjectile throws, so they apply only around this one call.
                DraratixBurstMissile.Pending = DraratixSourceWeapons.Shots[0x927523E0]; DraratixMissileFlight.Pending = DraratixBurstMissile.Pending; DraratixMissileFlight.PendingGroup = new DraratixDamageGroup();
                try
                {
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = DraratixContent.BurstMissile, position = e.start,
                        rotation = Util.QuaternionSafeLookRotation(Vector3.down), owner = gameObject, damage = Body.damage * 1.75f, force = 0f, crit = false });
                }
                finally { DraratixBurstMissile.Pending = null; DraratixMissileFlight.Pending = null; DraratixMissileFlight.PendingGroup = null; }
                // minDistance starts at 1000 and keeps that value if no missile comes within 10
                // units of the target.
                float end = Time.time + 1.2f; e.minDistance = 1000f;
                while (Time.time < end)
                {
                    foreach (DraratixBurstMissile shot in FindObjectsOfType<DraratixBurstMissile>())
                    {
                        // Only missiles within 10 units of the target are tracked, which leaves
                        // out unrelated missiles elsewhere in the scene.
                        if ((shot.transform.position - e.target).magnitude < 10f)
                        { e.lastPosition = shot.transform.position; e.minDistance = Mathf.Min(e.minDistance, (e.lastPosition - hb.transform.position).magnitude); }
                    }
                    yield return null;
                }
                e.hits = AwakeningWarheadHits - before; e.zones = AwakeningBlastZones - zones;
                e.realProjectileHit = e.hits > 0; e.healthLoss = health - target.healthComponent.health;
                e.damagedEnemy = e.healthLoss > 0f; e.contact = LastWarheadContact;
            }
            else e.error = "Enemy body unavailable";
            if (master != null) { CharacterBody cb = master.GetBody(); if (cb != null) NetworkServer.Destroy(cb.gameObject); NetworkServer.Destroy(master.gameObject); }
            }
            TargetLock.Enabled = locked;
            // Passes only when the warhead hit counter rose and the enemy's health fell.
            LastWarheadProbePassed = e.realProjectileHit && e.damagedEnemy;
            File.WriteAllText(EvidencePath("awakening_warhead_probe.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] WARHEAD_PROBE " + JsonUtility.ToJson(e));
        }
        /// <summary>
        /// Detonates a burst missile directly in front of the camera and checks that the persistent
        /// blast it leaves starts, keeps pulsing, renders, and is gone when its envelope time has
        /// passed.
        /// </summary>
        private IEnumerator SustainedBlastSmoke()
        {
            SustainedBlastCheck e = new SustainedBlastCheck();
            StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = 0f; LandingUntil = 0f;
            bool oldLock = TargetLock.enabled; TargetLock.enabled = false; float gravity = Body.characterMotor.gravityScale;
            Body.characterMotor.gravityScale = 0f; Body.characterMotor.velocity = Vector3.zero;
            // The blast position is 12 units ahead of the first local user's scene camera, so it
            // lands in view for the screenshot.
            Camera camera = LocalUserManager.GetFirstLocalUser().cameraRigController.sceneCam;
            yield return new WaitForSeconds(0.3f);
            Vector3 pos = camera.transform.position + camera.transform.forward * 12f;
            int starts = PersistentBlastStarts, frames = PersistentBlastFrames, visible = PersistentBlastVisibleFrames, pulses = AwakeningBlastPulses;
            DraratixBurstMissile.Pending = DraratixSourceWeapons.Shots[0x927523E0];
            try
            {
                // The missile is instantiated directly and not through ProjectileManager. Owner
                // and damage group are set by hand, then Expire triggers the detonation right at
                // pos.
                GameObject clone = UnityEngine.Object.Instantiate(DraratixContent.BurstMissile, pos, Quaternion.identity);
                clone.GetComponent<ProjectileController>().owner = gameObject;
                clone.GetComponent<DraratixMissileFlight>().Group = new DraratixDamageGroup();
                clone.GetComponent<DraratixBurstMissile>().Expire();
            }
            finally { DraratixBurstMissile.Pending = null; }
            // After one frame the blast is found by position, within 0.01 of pos.
            float began = Time.time; yield return null; DraratixPersistentBlast blast = null;
            foreach (DraratixPersistentBlast found in FindObjectsOfType<DraratixPersistentBlast>())
                if ((found.transform.position - pos).magnitude < .01f) blast = found;
            e.fromActualMissileDetonation = PersistentBlastStarts > starts && blast != null;
            DraratixCombatEffects effects = GetComponent<DraratixCombatEffects>();
            // Eighty muzzle effects are spawned; the blast must still be Ready afterwards to count
            // as independent of that effect pool.
            for (int i = 0; i < 80; ++i) effects.Muzzle(Body.corePosition + Vector3.up * 10f, Vector3.forward);
            e.independentOfTransientPool = blast != null && blast.Ready;
            yield return new WaitForSeconds(.55f); yield return new WaitForEndOfFrame();
            // At least 7 damage pulses are required over roughly 0.55 s, with the blast still
            // Ready.
            e.persistsThroughDamagePulses = blast != null && blast.Ready && AwakeningBlastPulses - pulses >= 7;
            e.atlasSingleCell = blast != null && blast.AllCellsValid;
            e.frames = PersistentBlastFrames - frames; e.visibleFrames = PersistentBlastVisibleFrames - visible;
            e.cameraVisible = e.visibleFrames > 0; ScreenCapture.CaptureScreenshot(EvidencePath("awakening_sustained_blast_actual.png"));
            // Waits out the rest of the envelope plus 0.1 s, counted from detonation. For example,
            // 2 s of envelope with 0.6 s already gone waits 1.5 s; Max keeps the wait from going
            // negative.
            yield return new WaitForSeconds(Mathf.Max(0f, DraratixBurstEnvelopes.ForShot(0x927523E0).Seconds + .1f - (Time.time - began)));
            // cleansUp depends on Unity's rule that a destroyed object compares equal to null.
            e.observedSeconds = Time.time - began; e.cleansUp = blast == null;
            e.starts = PersistentBlastStarts - starts; e.pulses = AwakeningBlastPulses - pulses;
            TargetLock.enabled = oldLock; Body.characterMotor.gravityScale = gravity;
            File.WriteAllText(EvidencePath("awakening_sustained_blast_smoke.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] SUSTAINED_BLAST " + JsonUtility.ToJson(e));
        }
        /// <summary>
        /// suffix keeps the file names of repeated runs apart.
        /// </summary>
        private IEnumerator OriginalAudioSmoke(string suffix = "")
        {
            yield return new WaitForEndOfFrame();
            AudioCheck e = new AudioCheck();
            DraratixOriginalAudio sound = GetComponent<DraratixOriginalAudio>();
            e.clips = DraratixAudioAssets.Clips.Count;
            // The audio counts as loaded only when it reports Ready and exactly 13 clips are
            // registered.
            e.sourceClipsLoaded = sound.Ready && e.clips == 13;
            e.sourceLoopSamples = sound.SourceLoopLengths;
            // The emitter must have updated more than 10 times and be within 0.1 units of the
            // body.
            e.emitterFollowsBody = sound.PositionUpdates > 10 && (sound.LastEmitterPosition - transform.position).magnitude < .1f;
            e.wwiseBankLoaded = DraratixAudioAssets.BankLoaded; e.sourcePCMNonzero = DraratixAudioAssets.PCMNonzero;
            e.mainStarts = sound.MainStarts; e.chestStarts = sound.ChestStarts;
            e.moonStarts = sound.MoonStarts; e.hatchStarts = sound.HatchStarts;
            // These start counts are read before this test fires anything, so they reflect earlier
            // activity.
            e.mainFromActualFire = e.mainStarts > 0; e.chestFromActualFire = e.chestStarts > 0;
            e.moonFromActualAction = e.moonStarts > 0; e.hatchFromActualAnimation = e.hatchStarts > 0;
            StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = 0f;
            // Full main ammo, no reload, and landing ended now, so the firing loop below is not
            // blocked.
            mainAmmo = 150; mainReload = 0f; LandingUntil = Time.time;
            CancelSpecialMelee();
            mainWasHeld = false; mainBurst = false;
            // InputSamples is a long read with Interlocked.Read, so its 64-bit value is read
            // whole; the delta is taken after the loop.
            float end = Time.time + 1.6f, next = Time.time; long inputBefore = System.Threading.Interlocked.Read(ref sound.InputSamples);
            int changes = 0, last = -1; uint control = 0;
            // Output capture records the mixed audio to a WAV file for the whole firing loop.
            e.outputCaptureStarted = AkSoundEngine.StartOutputCapture(EvidencePath("original_audio" + suffix + "_actual.wav")) == AKRESULT.AK_Success;
            try
            {
                while (Time.time < end)
                {
                    if (Time.time >= next)
                    {
                        // Fires a main shot every 0.06 s for 1.6 s, which comes to about 27 shots.
                        FireSourceShot(759146522u, "main", 0f, 0f, true);
                        next = Time.time + .06f;
                    }
                    int position = sound.MainPosition;
                    if (position >= 0)
                    {
                        // A negative position is ignored. changes counts only forward steps
                        // between valid readings.
                        if (last >= 0 && position > last) ++changes;
                        last = position; e.maxNativePosition = Mathf.Max(e.maxNativePosition, position);
                    }
                    yield return null;
                }
            }
            finally
            {
                if (control != 0) AkSoundEngine.StopPlayingID(control);
                // Capture is stopped only if it started; being in finally, this also runs if the
                // iterator is disposed early.
                if (e.outputCaptureStarted) AkSoundEngine.StopOutputCapture();
            }
            e.nativeEnds = sound.NativeEnds; e.nativeDuration = sound.NativeDuration;
            e.lastQueryResult = sound.LastQueryResult;
            e.nativeInputSamples = System.Threading.Interlocked.Read(ref sound.InputSamples) - inputBefore;
            e.nativeInputNonzero = System.Threading.Interlocked.Read(ref sound.InputNonzero);
            e.nativeInputFormatCalls = sound.InputFormatCalls;
            // The decoder counts as advancing after at least three forward steps and a peak
            // position above 100.
            e.nativeDecoderAdvances = changes >= 3 && e.maxNativePosition > 100;
            // Firing stops, and 0.4 s later the main loop must no longer be active.
            qaFire = false; StopWeaponAction();
            yield return new WaitForSeconds(.4f);
            e.cancelStopsLoop = !sound.MainActive;
            // Disabling the component must leave it silent; it is then re-enabled at once.
            sound.enabled = false; e.disableStopsAll = sound.Silent; sound.enabled = true;
            AsyncOperationHandle<GameObject> native = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return native;
            e.nonDraratixIsolated = native.Result.GetComponent<DraratixOriginalAudio>() == null;
            File.WriteAllText(EvidencePath("original_audio" + suffix + "_smoke.json"), JsonUtility.ToJson(e, true));
            Debug.Log("[EvsaVel.Playable] ORIGINAL_AUDIO " + JsonUtility.ToJson(e));
        }
        /// <summary>
        /// Simulates up to 74 ticks of a projectile's flight from position toward target, starting
        /// along world forward. Each tick may steer, then sphere-casts that tick's travel against
        /// world and entity layers; any hit returns false. Rule distances are divided by
        /// WorldScale, and speeds are multiplied by it.
        /// </summary>
        private bool MainFlightPathClear(Vector3 position, Vector3 target, uint key, float radius)
        {
            DraratixProjectileRules.Row rule = DraratixProjectileRules.Rows[key]; Vector3 heading = Vector3.forward; float travelled = 0f;
            bool extended = true;
            for (int tick = 0; tick < 74; ++tick)
            {
                // extended is passed by ref, so CanSteer can carry state from one tick to the
                // next. Steering uses a gain of 1.25 for the first 8 ticks and 1 after that.
                if (DraratixProjectileRules.CanSteer(rule, tick, Vector3.Distance(position, target) / DraratixProjectileRules.WorldScale, travelled / DraratixProjectileRules.WorldScale, ref extended))
                    heading = DraratixProjectileRules.Steer(rule, heading, target - position, tick < 8 ? 1.25f : 1f);
                float distance = DraratixProjectileRules.Speed(key, tick) * DraratixProjectileRules.WorldScale;
                if (Physics.SphereCast(position, radius, heading, out _, distance, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) return false;
                position += heading * distance;
                travelled += distance;
            }
            return true;
        }
    }
}
