/*
 * Two coroutines on the pilot run scripted checks of the particle effects component and record the
 * results in a check object. Each one first saves the body's motion, aim, target lock, time scale
 * and item count. It then lifts the body into open air with gravity off and drives effects through
 * real shots or direct Play calls, comparing the component's counters before and after each step.
 * Each finally block restores the saved state, destroys owned missile objects, and writes the
 * check object as JSON to an evidence file and the log, so results are still written when a step
 * throws. Both must run as Unity coroutines because they yield across frames and wait on both
 * scaled and real time.
 */
namespace EvsaVel.Stage3Preview;

public sealed partial class DraratixPilot : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Runs in stages: two real missile hits on a temporary wall, an impact call that must be
    /// suppressed, a paused Play, a disable and re-enable cycle, a main-path Play and a
    /// sixteen-impact burst. Each flag on e comes from comparing counters on fx and old around one
    /// of these steps.
    /// </summary>
    private System.Collections.IEnumerator OriginalImpactSmoke()
    {
        var e = new OriginalImpactCheck();
        var fx = GetComponent<DraratixOriginalParticleEffects>();
        var old = GetComponent<DraratixMissileEffects>();
        var motor = Body.characterMotor;
        var foot = Body.footPosition;
        var gravity = motor.gravityScale;
        // Captured because the time scale is set to zero mid-routine and must go back to this
        // value even if an exception skips the in-line restore.
        var scale = UnityEngine.Time.timeScale;
        var locked = TargetLock.Enabled;
        var aim = qaAimEnabled;
        var target = TargetLock.Target;
        var point = qaAimPoint;
        UnityEngine.GameObject wall = null;
        var item = RoR2.DLC4Content.Items.IgnoreMapZonesUntilRemoval;
        // Read before the grant so the finally block can confirm the permanent count returns to
        // exactly this value.
        var originalItem = Body.inventory.GetItemCountPermanent(item);
        // Guards removal so only an item this routine granted is taken away; if anything throws
        // before GiveItemPermanent, the inventory is left as found.
        var given = false;
        var owned = new System.Collections.Generic.List<UnityEngine.GameObject>();
        try
        {
            // Real time keeps advancing whatever the time scale is. The loop ends on readiness, on
            // a reported failure, or after 20 seconds.
            var timeout = UnityEngine.Time.realtimeSinceStartup + 20f;
            while (!fx.Ready && fx.Failure == null && UnityEngine.Time.realtimeSinceStartup < timeout)
                yield return null;
            e.ready = fx.Ready;
            if (!e.ready)
                throw new System.InvalidOperationException(fx.Failure ?? "Source impact backend timeout");
            DraratixSourceWeapons.Load();
            // Stopping weapon action, motion and queued input and clearing both effect systems
            // makes later counter deltas reflect only this routine's shots.
            StopWeaponAction();
            OriginalMotion.Stop();
            qaFire = mainBurst = Firing = false;
            ClearQueuedInputs();
            fx.Clear();
            old.Clear();
            TargetLock.Enabled = false;
            TargetLock.Target = null;
            Body.inventory.GiveItemPermanent(item);
            given = true;
            motor.gravityScale = 0f;
            // Body goes 100 units above its saved foot position. Zero gravity, zeroed velocity and
            // ForceUnground together keep it hovering there instead of falling or snapping to
            // ground.
            RoR2.TeleportHelper.TeleportBody(Body, BDClearQAOrigin(foot + UnityEngine.Vector3.up * 100f));
            motor.velocity = UnityEngine.Vector3.zero;
            motor.Motor.ForceUnground(5f);
            qaAimEnabled = true;
            Body.characterDirection.forward = Body.characterDirection.moveVector = UnityEngine.Vector3.forward;
            // One frame passes so the teleport and facing take effect before corePosition is read
            // for the aim point.
            yield return null;
            qaAimPoint = Body.corePosition + UnityEngine.Vector3.forward * 100f;
            // Enabled before the missile shots so parent scale and release can be inspected
            // afterwards; it is switched off again before the burst and in finally.
            fx.CaptureImpactParents = true;
            wall = new UnityEngine.GameObject("Owned original impact GPU collision wall");
            wall.layer = RoR2.LayerIndex.world.intVal;
            // Wall centre is 12 units ahead and 0.2 thick, so its near face lies at z minus 0.1,
            // the depth the hit check below compares against.
            wall.transform.position = Body.corePosition + UnityEngine.Vector3.forward * 12f;
            wall.AddComponent<UnityEngine.BoxCollider>().size = new UnityEngine.Vector3(160f, 160f, 0.2f);
            // Pushes the new collider's transform into the physics scene now, so missiles fired in
            // this frame can already collide with it.
            UnityEngine.Physics.SyncTransforms();
            uint direct = 0, splash = 0;
            // Scans kind-3 shots for the first key whose Visual value matches each constant; the
            // zero guards keep the first match of each.
            foreach (var shot in DraratixSourceWeapons.Shots.Values)
                if (shot.kind == 3)
                {
                    var variant = DraratixMissileEffectAssets.Visual(shot.key);
                    if (variant == 2184681261U && direct == 0U)
                        direct = shot.key;
                    if (variant == 36042710U && splash == 0U)
                        splash = shot.key;
                }
            // Both keys are required; the splash key is used later for the suppressed impact call.
            if (direct == 0 || splash == 0)
                throw new System.InvalidOperationException("Source missile hit variants absent");
            e.twoActualMissileCollisions = true;
            // Fires the fixed key first, then the direct key; each pass expects exactly one launch
            // and one impact.
            foreach (var key in new[] { 1470642578U, direct })
            {
                var before = fx.ImpactLaunches;
                var beforeMissiles = old.Impacts;
                FireSourceShot(key, "native_impact_QA", 0f, 0f, false);
                // Every flight owned by this object is collected for destruction in finally,
                // including flights still alive from the earlier pass.
                foreach (var flight in UnityEngine.Object.FindObjectsOfType<DraratixMissileFlight>())
                    if (flight.GetComponent<RoR2.Projectile.ProjectileController>().owner == gameObject)
                        owned.Add(flight.gameObject);
                // Deadline is in scaled time: 4 seconds for the launch counter to move.
                var deadline = UnityEngine.Time.time + 4f;
                while (fx.ImpactLaunches == before && UnityEngine.Time.time < deadline)
                    yield return null;
                // With &=, a single failing shot clears the flag. Hit depth must be within 0.2 of
                // the wall face: wall z 52.0 gives face 51.9, so a hit at 51.85 passes and one at
                // 51.6 fails.
                e.twoActualMissileCollisions &= fx.ImpactLaunches == before + 1 && old.Impacts == beforeMissiles + 1 && UnityEngine.Mathf.Abs(old.LastHit.z - (wall.transform.position.z - 0.1f)) < 0.2f;
                // With |=, one shot measuring a parent scale of 8 is enough.
                e.originalParentEight |= UnityEngine.Mathf.Abs(fx.ImpactParentScaleQA() - 8f) < 0.00001f;
                yield return new UnityEngine.WaitForSeconds(0.18f);
                e.nativeAtlasCells |= fx.ImpactAtlasCellsQA();
                // Waiting for end of frame makes the screenshot include this frame's rendering;
                // the file name follows the key fired.
                yield return new UnityEngine.WaitForEndOfFrame();
                UnityEngine.ScreenCapture.CaptureScreenshot(EvidencePath(key == 1470642578U ? "native_impact_original_fire_actual.png" : "native_impact_original_smoke_actual.png"));
                // The 2.1 second pause lets each impact expire before the next shot and before the
                // natural-expiry check below.
                yield return new UnityEngine.WaitForSeconds(2.1f);
            }
            e.sourceGraph = fx.ImpactGraphSourceQA();
            e.nativeMatricesAndUV = fx.ImpactUVAndMatricesQA();
            e.rendered = fx.VisibleFrames > 0 && fx.ImpactLeafMask == 52;
            e.naturalExpiry = fx.ActiveCount == 0;
            e.parentRefsReleased = fx.ImpactParentReleasedQA();
            e.noLegacyImpactDraw = old.ActiveCount == 0;
            var zeroBefore = fx.ImpactLaunches;
            var zeroOldBefore = old.Impacts;
            // A direct impact call with the splash key 4 units ahead; passing means neither fx nor
            // old counted a launch or impact.
            GetComponent<DraratixCombatEffects>().MissileImpact(Body.corePosition + UnityEngine.Vector3.forward * 4f, splash, UnityEngine.Vector3.back);
            e.zeroHitSuppressed = fx.ImpactLaunches == zeroBefore && old.Impacts == zeroOldBefore;

            var center = Body.corePosition + UnityEngine.Vector3.forward * 6f;
            fx.Play(3, center, UnityEngine.Vector3.back);
            yield return new UnityEngine.WaitForSeconds(0.1f);
            // At time scale zero, WaitForSeconds would never finish, so the freeze is timed in
            // real seconds.
            UnityEngine.Time.timeScale = 0f;
            var frozenSteps = fx.NativeSteps;
            yield return new UnityEngine.WaitForSecondsRealtime(0.18f);
            // Steps must not advance while frozen, and the single Play started above must still be
            // alive.
            e.pauseFrozen = fx.NativeSteps == frozenSteps && fx.ActiveCount == 1;
            UnityEngine.Time.timeScale = scale;

            // Disabled owner releases the parent/pool references before reuse.
            fx.enabled = false;
            // Checked in the same frame as the disable, without yielding.
            e.disabledSourceDelete = fx.ActiveCount == 0 && fx.ImpactParentReleasedQA();
            fx.enabled = true;
            // Play's return value is its acceptance. The flag also requires that the effect has
            // expired and fx is ready 2.1 seconds later.
            e.reEnabled = fx.Play(3, center, UnityEngine.Vector3.back);
            yield return new UnityEngine.WaitForSeconds(2.1f);
            e.reEnabled &= fx.Ready && fx.ActiveCount == 0;

            var mainBefore = fx.MainLaunches;
            // Kind 0 must raise MainLaunches by exactly one.
            fx.Play(0, center, UnityEngine.Vector3.forward);
            e.mainPathRetained = fx.MainLaunches == mainBefore + 1;
            yield return new UnityEngine.WaitForSeconds(0.2f);
            fx.Clear();
            fx.CaptureImpactParents = false;
            var pools = fx.ResourcePulseCount;
            var launches = fx.ImpactLaunches;
            // The stopwatch times only submission of the sixteen Play calls, not their rendering.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var accepted = true;
            // Offsets (i - 7.5) * 0.35 spread hits evenly around center: i = 0 gives -2.625, i =
            // 15 gives +2.625.
            for (var i = 0; i < 16; i++)
                accepted &= fx.Play(3, center + UnityEngine.Vector3.right * (i - 7.5f) * 0.35f, UnityEngine.Vector3.back);
            watch.Stop();
            e.burstSubmitMilliseconds = (float)watch.Elapsed.TotalMilliseconds;
            // All sixteen must be accepted and launched, and ImpactLiveLeavesQA must report 48.
            e.sixteenImpacts = accepted && fx.ImpactLaunches == launches + 16 && fx.ImpactLiveLeavesQA() == 48;
            var frameSum = 0f;
            // Counts frames until the burst drains, using unscaled frame time; after 300 frames it
            // throws as a timeout.
            while (fx.ActiveCount > 0)
            {
                yield return null;
                var milliseconds = UnityEngine.Time.unscaledDeltaTime * 1000f;
                frameSum += milliseconds;
                ++e.burstFrames;
                e.burstMaximumFrameMilliseconds = UnityEngine.Mathf.Max(e.burstMaximumFrameMilliseconds, milliseconds);
                if (e.burstFrames > 300)
                    throw new System.InvalidOperationException("Source impact burst timeout");
            }
            // Max(1, ...) keeps the mean finite if the burst had already drained before the first
            // frame.
            e.burstMeanFrameMilliseconds = frameSum / UnityEngine.Mathf.Max(1, e.burstFrames);
            e.sixteenExpired = fx.ActiveCount == 0;
            // Requires ResourcePulseCount to equal the value read before the burst.
            e.poolStable = fx.ResourcePulseCount == pools;

            // ReuseCount is cumulative over every Play in this routine, so 20 is measured across
            // all stages.
            e.reused = fx.ReuseCount >= 20;
            e.noOverflow = fx.Dropped == 0;
            e.graphLaunches = fx.ImpactLaunches;
            e.nativeSteps = fx.NativeSteps;
            e.visibleFrames = fx.VisibleFrames;
            e.leafMask = fx.ImpactLeafMask;
            e.pools = fx.ResourcePulseCount;
            e.maximumImpactExtent = fx.MaximumImpactExtent;
        }
        finally
        {
            // Restored first so waits in later routines do not stay frozen if the pause stage
            // threw.
            UnityEngine.Time.timeScale = scale;
            // Read before Clear so a failure recorded by fx is kept in the evidence.
            e.failure = fx.Failure;
            fx.Clear();
            fx.CaptureImpactParents = false;
            old.Clear();
            // Null checks skip missiles already destroyed by their own hits.
            foreach (var go in owned)
                if (go != null)
                    UnityEngine.Networking.NetworkServer.Destroy(go);
            GetComponent<DraratixBallistics>().Clear();
            if (wall != null)
            {
                // Destroy is deferred to the end of the frame, so deactivating first lets the
                // cleanup check below see the wall as inactive in this same frame.
                wall.SetActive(false);
                UnityEngine.Object.Destroy(wall);
            }
            if (given)
                Body.inventory.RemoveItemPermanent(item);
            e.mapBoundsItemRestored = Body.inventory.GetItemCountPermanent(item) == originalItem;
            TargetLock.Enabled = locked;
            TargetLock.Target = target;
            qaAimEnabled = aim;
            qaAimPoint = point;
            motor.gravityScale = gravity;
            // Returns to the foot position saved at the start, after gravity is restored.
            RoR2.TeleportHelper.TeleportBody(Body, foot);
            motor.velocity = UnityEngine.Vector3.zero;
            Visual.CommonMoveIntentQA = -1;
            e.cleanup = fx.ActiveCount == 0 && (wall == null || !wall.activeSelf);
            // Overwrites the evidence file from any earlier run.
            System.IO.File.WriteAllText(EvidencePath("native_impact_smoke.json"), UnityEngine.JsonUtility.ToJson(e, true));
            UnityEngine.Debug.Log("[EvsaVel.Playable] ORIGINAL_IMPACT_GPU " + UnityEngine.JsonUtility.ToJson(e));
        }
    }

    /// <summary>
    /// Checks the main, close and missile routes, each expected to emit 6 particles. It then covers
    /// pause, pool reuse, disable cleanup, a sustained main burst of 30 launches, a sixteen-missile
    /// burst, the unchanged hit route and prefab isolation.
    /// </summary>
    private System.Collections.IEnumerator OriginalParticleSmoke()
    {
        var e = new OriginalParticleCheck();
        var fx = GetComponent<DraratixOriginalParticleEffects>();
        var motor = Body.characterMotor;
        var foot = Body.footPosition;
        var gravity = motor.gravityScale;
        var scale = UnityEngine.Time.timeScale;
        var locked = TargetLock.Enabled;
        var aim = qaAimEnabled;
        var target = TargetLock.Target;
        var point = qaAimPoint;

        var item = RoR2.DLC4Content.Items.IgnoreMapZonesUntilRemoval;
        var originalItem = Body.inventory.GetItemCountPermanent(item);
        var given = false;
        var owned = new System.Collections.Generic.List<UnityEngine.GameObject>();
        try
        {
            // Same readiness wait as the impact routine, with a 15 second real-time limit.
            var timeout = UnityEngine.Time.realtimeSinceStartup + 15f;
            while (!fx.Ready && fx.Failure == null && UnityEngine.Time.realtimeSinceStartup < timeout)
                yield return null;
            e.ready = fx.Ready;
            // Recorded before the readiness throw so the embedded resource check appears in the
            // evidence even when startup fails.
            e.sourceShadersEmbedded = typeof(DraratixOriginalParticleEffects).Assembly.GetManifestResourceInfo("EvsaVel.original_effect_shaders.gz") != null;
            if (!e.ready)
                throw new System.InvalidOperationException(fx.Failure ?? "Native particle start timeout");
            DraratixSourceWeapons.Load();

            StopWeaponAction();
            OriginalMotion.Stop();
            qaFire = mainBurst = Firing = false;
            ClearQueuedInputs();
            fx.Clear();
            TargetLock.Enabled = false;
            TargetLock.Target = null;
            Body.inventory.GiveItemPermanent(item);
            given = true;
            motor.gravityScale = 0f;
            RoR2.TeleportHelper.TeleportBody(Body, BDClearQAOrigin(foot + UnityEngine.Vector3.up * 100f));
            motor.velocity = UnityEngine.Vector3.zero;
            motor.Motor.ForceUnground(5f);
            qaAimEnabled = true;
            Body.characterDirection.forward = Body.characterDirection.moveVector = UnityEngine.Vector3.forward;
            yield return null;
            qaAimPoint = Body.corePosition + UnityEngine.Vector3.forward * 100f;

            uint close = 0;
            // Takes the first shot key that DraratixWeaponEffectLinks marks as a close muzzle.
            foreach (var shot in DraratixSourceWeapons.Shots.Values)
                if (DraratixWeaponEffectLinks.CloseMuzzle(shot.key))
                {
                    close = shot.key;
                    break;
                }
            if (close == 0)
                throw new System.InvalidOperationException("Source close muzzle row absent");

            var mainBefore = fx.MainLaunches;
            // Ammo, reload and held state are reset so UpdateMainBurst starts a fresh burst rather
            // than continuing or reloading.
            mainAmmo = 150;
            mainReload = 0f;
            mainWasHeld = false;
            mainBurst = Firing = false;
            ClearQueuedInputs();
            qaFire = true;
            UpdateMainBurst(true);
            var fireDeadline = UnityEngine.Time.time + 3f;
            // Waits until at least two main launches occur, for up to 3 seconds of scaled time.
            while (fx.MainLaunches < mainBefore + 2 && UnityEngine.Time.time < fireDeadline)
                yield return null;
            e.mainRoute = fx.MainLaunches >= mainBefore + 2;
            // Starts from the main count; the close and missile steps fold in with &=, so all
            // three must be 6.
            e.sixParticlesEach = fx.LastMainParticles == 6;
            yield return new UnityEngine.WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(EvidencePath("native_particle_main_actual.png"));

            qaFire = false;
            StopWeaponAction();
            yield return new UnityEngine.WaitForSeconds(0.2f);
            var closeBefore = fx.CloseLaunches;
            // The counter is read without yielding, so the close launch must be registered during
            // the FireSourceShot call itself.
            FireSourceShot(close, "native_particle_QA", 0f, 0f, false);
            e.closeRoute = fx.CloseLaunches == closeBefore + 1;
            e.sixParticlesEach &= fx.LastCloseParticles == 6;
            yield return new UnityEngine.WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(EvidencePath("native_particle_close_actual.png"));
            yield return new UnityEngine.WaitForSeconds(0.2f);
            var missileBefore = fx.MissileLaunches;
            FireSourceShot(1470642578U, "native_particle_QA", 0f, 0f, false);
            e.missileRoute = fx.MissileLaunches == missileBefore + 1;
            e.sixParticlesEach &= fx.LastMissileParticles == 6;
            foreach (var flight in UnityEngine.Object.FindObjectsOfType<DraratixMissileFlight>())
                if (flight.GetComponent<RoR2.Projectile.ProjectileController>().owner == gameObject)
                    owned.Add(flight.gameObject);
            yield return new UnityEngine.WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(EvidencePath("native_particle_missile_actual.png"));
            yield return new UnityEngine.WaitForSeconds(0.4f);
            // After 0.4 seconds, every effect must be gone and at least 3 natural expiries
            // counted.
            e.sourceNaturalExpiry = fx.ActiveCount == 0 && fx.NativeExpired >= 3;
            e.sourceUV = fx.NativeUVValidQA();
            e.finiteMatrices = fx.NativeFiniteQA();
            e.sourceRandomSpread = fx.NativeSpreadQA();
            e.rendered = fx.VisibleFrames > 0 && fx.MeshFrames > 0;
            // Largest main extent must lie above 0 and at most 0.5.
            e.acceptedMainColorBound = fx.MaximumMainExtent > 0f && fx.MaximumMainExtent <= 0.5f;

            var pools = fx.ResourcePulseCount;
            var center = Body.corePosition + UnityEngine.Vector3.forward * 4f;

            // Pause freezes the already-live source graph rather than queuing work.
            fx.Play(2, center, UnityEngine.Vector3.forward);
            // A short 0.04 second run lets the effect start stepping before the freeze.
            yield return new UnityEngine.WaitForSeconds(0.04f);
            UnityEngine.Time.timeScale = 0f;
            var steps = fx.NativeSteps;
            var age = fx.LastSourceAge;
            yield return new UnityEngine.WaitForSecondsRealtime(0.18f);
            // Step count and source age must both be unchanged after 0.18 real seconds, with the
            // effect still active.
            e.pauseFrozen = fx.NativeSteps == steps && fx.LastSourceAge == age && fx.ActiveCount > 0;
            UnityEngine.Time.timeScale = scale;
            yield return new UnityEngine.WaitForSeconds(0.4f);
            fx.Play(2, center, UnityEngine.Vector3.forward);
            // Compares against the pool count read before the pause, and needs more than 3 reuses
            // so far.
            e.poolReused = fx.ResourcePulseCount == pools && fx.ReuseCount > 3;
            fx.enabled = false;
            // Checked immediately after disabling, without yielding.
            e.disableCleanup = fx.ActiveCount == 0;
            fx.enabled = true;
            e.liveAfterReenable = fx.Play(1, center, UnityEngine.Vector3.forward);
            yield return new UnityEngine.WaitForSeconds(0.25f);
            e.liveAfterReenable &= fx.Ready && fx.ActiveCount == 0;

            var sustainedBefore = fx.MainLaunches;
            mainAmmo = 150;
            mainReload = 0f;
            mainWasHeld = false;
            mainBurst = Firing = false;
            ClearQueuedInputs();
            qaFire = true;
            UpdateMainBurst(true);
            var sustainedDeadline = UnityEngine.Time.time + 3f;
            // Stops at 30 launches or 3 seconds. The flag needs exactly 30, so overshooting within
            // a frame also fails.
            while (fx.MainLaunches < sustainedBefore + 30 && UnityEngine.Time.time < sustainedDeadline)
                yield return null;
            e.sustainedMain = fx.MainLaunches == sustainedBefore + 30;
            qaFire = false;
            StopWeaponAction();
            yield return new UnityEngine.WaitForSeconds(0.3f);
            fx.Clear();

            var burstBefore = fx.MissileLaunches;
            var burstPools = fx.ResourcePulseCount;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var burstAccepted = true;
            for (var i = 0; i < 16; i++)
                burstAccepted &= fx.Play(2, center + UnityEngine.Vector3.right * (i - 7.5f) * 0.12f,
                    UnityEngine.Vector3.forward);
            watch.Stop();
            e.burstSubmitMilliseconds = (float)watch.Elapsed.TotalMilliseconds;
            // ActiveCount must be exactly 16 right after submission, since the earlier Clear
            // emptied fx.
            e.burstSixteen = burstAccepted && fx.MissileLaunches == burstBefore + 16 && fx.ActiveCount == 16;
            var burstFrameSum = 0f;
            while (fx.ActiveCount > 0)
            {
                yield return null;
                var milliseconds = UnityEngine.Time.unscaledDeltaTime * 1000f;
                burstFrameSum += milliseconds;
                ++e.burstFrames;
                e.burstMaximumFrameMilliseconds = UnityEngine.Mathf.Max(e.burstMaximumFrameMilliseconds, milliseconds);
                // Frame cap here is 120, tighter than the impact routine's 300.
                if (e.burstFrames > 120)
                    throw new System.InvalidOperationException("Finite source burst failed to finish");
            }
            e.burstMeanFrameMilliseconds = burstFrameSum / UnityEngine.Mathf.Max(1, e.burstFrames);
            e.burstExpired = fx.ActiveCount == 0;
            e.burstPoolStable = fx.ResourcePulseCount == burstPools;

            var impactBefore = GetComponent<DraratixMissileEffects>().Impacts;
            // Here the impact call must add exactly one impact to DraratixMissileEffects, unlike
            // the splash-key call in the impact routine, which must add none.
            GetComponent<DraratixCombatEffects>().MissileImpact(center, 1470642578U, UnityEngine.Vector3.up);
            e.unchangedHitRoute = GetComponent<DraratixMissileEffects>().Impacts == impactBefore + 1;

            // Requires the missile prefab to lack the component while the body prefab has it.
            e.originalPrefabIsolated =
                DraratixContent.NativeMissile.GetComponent<DraratixOriginalParticleEffects>() == null &&
                DraratixContent.Body.GetComponent<DraratixOriginalParticleEffects>() != null;
            e.noOverflow = fx.Dropped == 0;
            e.nativeSteps = fx.NativeSteps;
            e.meshFrames = fx.MeshFrames;
            e.visibleFrames = fx.VisibleFrames;
            e.pools = fx.ResourcePulseCount;
            e.mainLaunches = fx.MainLaunches;
            e.closeLaunches = fx.CloseLaunches;
            e.missileLaunches = fx.MissileLaunches;
            e.naturalExpiries = fx.NativeExpired;
            e.maximumStepMilliseconds = fx.MaximumStepMilliseconds;
            e.maximumMainExtent = fx.MaximumMainExtent;
            e.maximumAttachmentError = fx.MaximumAttachmentError;
        }
        finally
        {
            UnityEngine.Time.timeScale = scale;
            e.failure = fx.Failure;
            fx.Clear();
            foreach (var go in owned)
                if (go != null)
                    UnityEngine.Networking.NetworkServer.Destroy(go);
            GetComponent<DraratixBallistics>().Clear();
            // Missile effects are cleared here directly because this routine holds no reference to
            // them.
            GetComponent<DraratixMissileEffects>().Clear();
            if (given)
                Body.inventory.RemoveItemPermanent(item);
            e.mapBoundsItemRestored = Body.inventory.GetItemCountPermanent(item) == originalItem;
            TargetLock.Enabled = locked;
            TargetLock.Target = target;
            // Firing state and ammo are reset to fixed values rather than restored to those held
            // before the routine.
            qaFire = mainBurst = Firing = false;
            mainWasHeld = pendingMain = false;
            StopWeaponAction();
            mainAmmo = 150;
            mainReload = 0f;
            qaAimEnabled = aim;
            qaAimPoint = point;
            motor.gravityScale = gravity;
            RoR2.TeleportHelper.TeleportBody(Body, foot);
            motor.velocity = UnityEngine.Vector3.zero;
            Visual.CommonMoveIntentQA = -1;
            // Cleanup here checks only that no effects remain active.
            e.cleanup = fx.ActiveCount == 0;
            System.IO.File.WriteAllText(EvidencePath("native_particle_smoke.json"), UnityEngine.JsonUtility.ToJson(e, true));
            UnityEngine.Debug.Log("[EvsaVel.Playable] ORIGINAL_PARTICLE_GPU " + UnityEngine.JsonUtility.ToJson(e));
        }
    }
}
