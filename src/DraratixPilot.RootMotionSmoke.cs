/*
 * Three coroutines run in-game checks on the pilot and write their results as JSON, screenshots
 * and log lines through EvidencePath. The muzzle check poses the model, binds each of four weapon
 * muzzles and spawns a frozen native tracer per muzzle, comparing where the tracer starts with the
 * muzzle transform. The integration check replays four motion profiles from one start point and
 * measures their displacement and coast speed. It then spawns two frozen, immune beetles to
 * exercise target lock acquire, cycle and release, and chains into NativeInputAndTraversalSmoke.
 * The presentation check plays six awakening cut-in variants and an interrupted one; each check
 * saves the lock state it changes and puts it back before it ends.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        IEnumerator NormalUpRootForwardNativeMuzzleSmoke()
        {
            // Both all-pass flags start true and are only ever ANDed with later results, so a
            // single failing case clears them for good.
            MuzzleCheck muzzleCheck = new MuzzleCheck { allNativeTracersAtMuzzle = true, allGunGeometryPassed = true };
            List<MuzzleCase> muzzleCases = new List<MuzzleCase>();
            StopWeaponAction();
            OriginalMotion.Stop();
            qaFire = false;
            Firing = false;
            bool targetLockWasEnabled = TargetLock.Enabled;
            // Target lock is switched off so it cannot steer aim while muzzles are measured; the
            // earlier value is put back once all poses are done.
            TargetLock.Enabled = false;
            // Reflection reads private Tracer fields; only _startCalled is used below, to confirm
            // the tracer's own Start ran.
            FieldInfo tracerStartField = typeof(Tracer).GetField("startPos", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo tracerStartCalled = typeof(Tracer).GetField("_startCalled", BindingFlags.Instance | BindingFlags.NonPublic);
            string[] poses = { "aimingmain_sht_gnd_fr", "issei11a_sht_gnd_fr", "45sub11a_sht_air_fr" };
            foreach (string selectedPose in poses)
            {
                // The pose is held for 10 seconds, longer than the four muzzle cases take, so it
                // stays in effect while they are measured.
                Animate(selectedPose, 10f);
                // Backdating ActionStarted by 0.3 s makes any elapsed-time reading taken from it
                // see the action as 0.3 s in when the pose refreshes.
                ActionStarted = Time.time - 0.3f;
                Visual.RefreshPilotPose(true);
                ChildLocator legacyRootLocator = Body.modelLocator.modelTransform.GetComponent<ChildLocator>();
                uint[] keys = { 759146522u, 3023501728u, 4185823173u, 1618462335u };
                for (int i = 0; i < keys.Length; i++)
                {
                    uint key = keys[i];
                    DraratixSourceWeapons.Shot shot = DraratixSourceWeapons.Shots[key];
                    Vector3 muzzle;
                    Quaternion rotation;
                    // Throwing here ends the coroutine at once, so nothing after this point runs,
                    // including the JSON output.
                    if (!Visual.OriginalMuzzle(shot.bone, shot.offset, out muzzle, out rotation)) throw new InvalidDataException("QA original muzzle missing");
                    Transform bound = Visual.BindWeaponMuzzle(shot);
                    // The bound muzzle transform is moved onto the computed muzzle so the
                    // child-locator lookups below resolve to this exact point.
                    bound.SetPositionAndRotation(muzzle, rotation);
                    int childIndex = legacyRootLocator.FindChildIndex(Visual.WeaponMuzzleName(key));
                    EffectData legacyRootEffect = new EffectData
                    {
                        origin = muzzle + Facing().normalized * 10f,
                        start = Body.corePosition
                    };
                    // This effect names the weapon muzzle by child index; it is the data the real
                    // tracer is given.
                    legacyRootEffect.SetChildLocatorTransformReference(gameObject, childIndex);
                    EffectData boundEffect = new EffectData { start = muzzle, origin = legacyRootEffect.origin };
                    // With index -1 this second effect carries no child lookup; its resolved
                    // position becomes legacyRootStart.
                    boundEffect.SetChildLocatorTransformReference(gameObject, -1);
                    MuzzleCase caseResult = new MuzzleCase
                    {
                        pose = selectedPose,
                        bone = shot.bone,
                        key = key,
                        muzzle = muzzle,
                        legacyRootStart = boundEffect.ResolveChildLocatorTransformReference().position,
                        nearestGunVertex = Visual.GunMuzzleSurfaceDistance(shot, muzzle),
                        validChildIndex = childIndex >= 0 && legacyRootLocator.FindChild(childIndex) == bound
                    };
                    // A gap of more than 0.2 units between the resolved -1 reference and the
                    // muzzle marks the fallback case as reproduced.
                    caseResult.legacyRootError = Vector3.Distance(caseResult.legacyRootStart, muzzle);
                    muzzleCheck.legacyRootFallbackReproduced |= caseResult.legacyRootError > 0.2f;
                    // A surface distance passes only in the range [0, 0.18); any negative value
                    // fails.
                    caseResult.originalGunGeometry = caseResult.nearestGunVertex >= 0f && caseResult.nearestGunVertex < 0.18f;
                    muzzleCheck.maximumSurfaceDistance = Mathf.Max(muzzleCheck.maximumSurfaceDistance, caseResult.nearestGunVertex);

                    GameObject tracer = UnityEngine.Object.Instantiate(DraratixContent.Tracer);
                    tracer.GetComponent<EffectComponent>().effectData = legacyRootEffect;
                    Tracer tracerComponent = tracer.GetComponent<Tracer>();
                    // Speed 0 keeps the tracer from travelling, so its start position can be read
                    // after it activates.
                    tracerComponent.speed = 0;
                    DraratixTracerOriginProbe probe = tracer.AddComponent<DraratixTracerOriginProbe>();
                    // One frame lets the tracer and probe run Start, and the end-of-frame wait
                    // lets the probe record start and attachment before they are read.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // The case counts as a native tracer only if the probe captured data and
                    // Tracer's private _startCalled flag is set.
                    caseResult.actualNativeTracer = probe.captured && (bool)tracerStartCalled.GetValue(tracerComponent);
                    caseResult.tracerStart = probe.start;
                    caseResult.attachmentAtActivation = probe.attachment;
                    caseResult.tracerError = Vector3.Distance(caseResult.tracerStart, caseResult.attachmentAtActivation);
                    muzzleCheck.maximumTracerError = Mathf.Max(muzzleCheck.maximumTracerError, caseResult.tracerError);
                    muzzleCheck.allNativeTracersAtMuzzle = muzzleCheck.allNativeTracersAtMuzzle
                        && caseResult.actualNativeTracer && caseResult.validChildIndex && caseResult.tracerError < 0.0001f;
                    muzzleCheck.allGunGeometryPassed = muzzleCheck.allGunGeometryPassed && caseResult.originalGunGeometry;
                    muzzleCases.Add(caseResult);
                    // Each tracer is destroyed before the next key so only one is live at a time.
                    UnityEngine.Object.Destroy(tracer);
                }
                // A live firing capture runs only for the first pose, with ammo refilled to 150
                // and no reload pending.
                if (selectedPose == "aimingmain_sht_gnd_fr")
                {
                    StopWeaponAction();
                    OriginalMotion.Stop();
                    ActionUntil = 0f;
                    mainWasHeld = false;
                    mainAmmo = 150;
                    mainReload = 0f;
                    qaFire = true;
                    // MainTurnFrames is counted at 30 frames per second; for example, 15 frames
                    // gives a 0.5 s wait before the screenshot.
                    yield return new WaitForSeconds(MainTurnFrames / 30f);
                    yield return new WaitForEndOfFrame();
                    Visual.CaptureMuzzleView(EvidencePath("muzzle_alignment_actual.png"));
                    qaFire = false;
                    mainBurst = false;
                    Firing = false;
                }
            }
            StopWeaponAction();
            OriginalMotion.Stop();
            ActionUntil = 0f;
            TargetLock.Enabled = targetLockWasEnabled;
            string smokeJson = JsonUtility.ToJson(muzzleCheck, true);
            // The check object is serialized, its closing brace is cut at the last '}', and the
            // cases array is appended; for example "{\n \"x\": 1\n}" becomes "{\n \"x\":
            // 1\n,\"cases\":[" followed by the case objects and "]}".
            smokeJson = smokeJson.Substring(0, smokeJson.LastIndexOf('}')) + ",\"cases\":[";
            for (int i = 0; i < muzzleCases.Count; i++) smokeJson += (i > 0 ? "," : "") + JsonUtility.ToJson(muzzleCases[i]);
            smokeJson += "]}";
            File.WriteAllText(EvidencePath("muzzle_alignment_smoke.json"), smokeJson);
            // The log line carries only the compact summary, without the per-case list.
            Debug.Log("[EvsaVel.Playable] MUZZLE_ALIGNMENT " + JsonUtility.ToJson(muzzleCheck));
        }

        IEnumerator OriginalRootMotionIntegrationSmoke()
        {
            IntegrationCheck check = new IntegrationCheck();
            List<RootCheck> roots = new List<RootCheck>();
            qaFire = false;
            Firing = false;
            // Movement input is cleared and motion stopped, and the two-second wait lets the body
            // settle before the start point is taken.
            Body.inputBank.moveVector = Vector3.zero;
            OriginalMotion.Stop();
            dashUntil = 0;
            yield return new WaitForSeconds(2.0f);
            Vector3 rootStart = Body.footPosition;
            Vector3 facing = Facing();
            // For facing (0,0,1) this cross product is (1,0,0), so side is positive toward +x and
            // negative toward -x.
            Vector3 left = Vector3.Cross(Vector3.up, facing).normalized;
            string[] profiles = { "45sub11a_sht_air_fr", "45sub11b_sht_air_fr", "isseibs11a_sht_gnd_fr", "moonsault11a_sht_gnd_fr" };
            foreach (string profile in profiles)
            {
                OriginalMotion.Stop();
                // Each profile restarts 0.4 units above the same start point, ungrounded and at
                // rest, so all four are measured from identical conditions.
                TeleportHelper.TeleportBody(Body, rootStart + Vector3.up * 0.4f);
                Body.characterMotor.Motor.ForceUnground(0.1f);
                Body.characterMotor.velocity = Vector3.zero;
                // Waiting one physics step lets the teleport and zeroed velocity take effect
                // before the motion begins.
                yield return new WaitForFixedUpdate();
                OriginalMotion.Begin(profile, facing, false, false);
                Animate(profile, OriginalMotion.Duration);
                Vector3 entryRoot = transform.position;
                float peak = entryRoot.y;
                // Sampling lasts 0.7 s, or the profile's Duration if that is shorter; the peak
                // height is tracked at each physics step.
                float profileEnd = Time.time + Mathf.Min(0.7f, OriginalMotion.Duration);
                while (Time.time < profileEnd)
                {
                    peak = Mathf.Max(peak, transform.position.y);
                    yield return new WaitForFixedUpdate();
                }
                Vector3 delta = transform.position - entryRoot;
                // The horizontal velocity right after the cancel is the coast speed at launch,
                // compared with LastCoastSpeed 0.12 s later.
                OriginalMotion.Cancel(true);
                Vector2 launch = new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z);
                float coastInitial = launch.magnitude;
                yield return new WaitForSeconds(0.12f);
                float coastAfter = OriginalMotion.LastCoastSpeed;
                RootCheck root = new RootCheck
                {
                    profile = profile,
                    seconds = 0.7f,
                    side = Vector3.Dot(delta, left),
                    forward = Vector3.Dot(delta, facing),
                    rise = peak - entryRoot.y,
                    coastInitial = coastInitial,
                    coastAfter = coastAfter,
                    coastNonIncreasing = coastAfter <= coastInitial + 0.05f
                };
                // Each profile checks one axis: 45sub11a needs side below -0.2, 45sub11b above
                // 0.2, isseibs forward below -0.2, and any other profile a rise above 0.5.
                root.directionPassed = profile.Contains("45sub11a") ? root.side < -0.2f
                    : profile.Contains("45sub11b") ? root.side > 0.2f
                    : profile.Contains("isseibs") ? root.forward < -0.2f : root.rise > 0.5f;
                roots.Add(root);
            }
            OriginalMotion.Stop();
            ActionUntil = 0;
            // The body returns to the start point and settles for two seconds before enemies are
            // spawned.
            TeleportHelper.TeleportBody(Body, rootStart);
            Body.characterMotor.velocity = Vector3.zero;
            yield return new WaitForSeconds(2.0f);
            check.roots = roots.ToArray();

            var enemyLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
            yield return enemyLoad;
            List<CharacterMaster> spawnedMasters = new List<CharacterMaster>();
            bool lockEnabledBeforeTargetSmoke = TargetLock.Enabled;
            TargetLock.Enabled = false;
            // Spawning needs both the loaded prefab and an active server; otherwise only a status
            // string is recorded.
            if (enemyLoad.Result != null && NetworkServer.active)
            {
                check.enemyLoadStatus = "native BeetleMaster loaded";
                // sign 0 and 1 place one enemy on each side, -1 and +1; a side with no visible
                // position is skipped, which leaves fewer than two enemies.
                for (int sign = 0; sign < 2; sign++)
                {
                    Vector3 pos;
                    if (!TryVisibleQAEnemyPosition(rootStart, facing, sign == 0 ? -1f : 1f, out pos)) continue;
                    MasterSummon summon = new MasterSummon
                    {
                        masterPrefab = enemyLoad.Result,
                        position = pos + Vector3.up * 2f,
                        rotation = Quaternion.identity,
                        summonerBodyObject = null,
                        teamIndexOverride = TeamIndex.Monster,
                        ignoreTeamMemberLimit = true,
                        useAmbientLevel = false
                    };
                    CharacterMaster enemyMaster = summon.Perform();
                    if (enemyMaster != null)
                    {
                        spawnedMasters.Add(enemyMaster);
                        // AI is disabled, immunity added and motors stopped so the enemies stay
                        // put and survive while lock is tested.
                        foreach (RoR2.CharacterAI.BaseAI ai in enemyMaster.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true))
                            ai.enabled = false;
                        CharacterBody enemyBody = enemyMaster.GetBody();
                        if (enemyBody != null)
                        {
                            enemyBody.AddBuff(RoR2Content.Buffs.Immune);
                            if (enemyBody.characterMotor != null)
                            {
                                enemyBody.characterMotor.velocity = Vector3.zero;
                                enemyBody.characterMotor.enabled = false;
                                enemyBody.characterMotor.Motor.enabled = false;
                            }
                        }
                    }
                }
                // After two seconds, only bodies that still exist and are alive are kept, and the
                // freeze is applied again to each of them.
                yield return new WaitForSeconds(2.0f);
                List<CharacterBody> validMonsters = new List<CharacterBody>();
                foreach (CharacterMaster enemyMaster in spawnedMasters)
                {
                    CharacterBody enemyBody = enemyMaster.GetBody();
                    if (enemyBody == null || !enemyBody.healthComponent.alive) continue;
                    validMonsters.Add(enemyBody);
                    enemyBody.AddBuff(RoR2Content.Buffs.Immune);
                    if (enemyBody.inputBank != null) enemyBody.inputBank.moveVector = Vector3.zero;
                    if (enemyBody.characterMotor != null)
                    {
                        enemyBody.characterMotor.velocity = Vector3.zero;
                        enemyBody.characterMotor.enabled = false;
                        enemyBody.characterMotor.Motor.enabled = false;
                    }
                }
                // The lock sequence runs only with exactly two live enemies, since cycling needs a
                // second target.
                if (validMonsters.Count == 2)
                {
                    TargetLock.Enabled = true;
                    TargetLock.Target = null;
                    // Lock starts from no target; the 1.2 s wait gives it time to settle before
                    // aim and camera are measured.
                    TargetLock.Acquire(false);
                    yield return new WaitForSeconds(1.2f);
                    check.enemyDetails = "";
                    foreach (CharacterBody enemyBody in validMonsters)
                    {
                        if (enemyBody == null) continue;
                        check.enemyDetails += enemyBody.name + " team=" + enemyBody.teamComponent.teamIndex
                            + " alive=" + enemyBody.healthComponent.alive + " visible=" + TargetLock.CanTarget(enemyBody)
                            + " pos=" + enemyBody.corePosition + "; ";
                    }
                    check.lockAcquired = TargetLock.Target != null && TargetLock.CanTarget(TargetLock.Target);
                    CharacterBody firstLocked = TargetLock.Target;
                    // With no target, the per-enemy details go to a diagnostics file and the aim,
                    // camera, cycle and kill checks stay unset.
                    if (firstLocked == null) { File.WriteAllText(EvidencePath("lock_diagnostics.txt"), check.enemyDetails); yield return null; }
                    else {
                    Ray ownAimRay = OwnAimRay();
                    Vector3 oracleDirection = (firstLocked.mainHurtBox.transform.position - ownAimRay.origin).normalized;
                    // Aim must point within 0.1 degrees of the locked hurt box; the camera is
                    // allowed 6 degrees.
                    check.aimTracksEnemy = Vector3.Angle(ownAimRay.direction, oracleDirection) < 0.1f;
                    Camera sceneCamera = LocalUserManager.GetFirstLocalUser().cameraRigController.sceneCam;
                    Vector3 expectedCameraDirection = firstLocked.mainHurtBox.transform.position - sceneCamera.transform.position;
                    check.cameraAngle = Vector3.Angle(sceneCamera.transform.forward, expectedCameraDirection);
                    check.cameraTracksEnemy = check.cameraAngle < 6f;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(EvidencePath("locked_actual_screen.png"));
                    TargetLock.Acquire(true);
                    // Acquire(true) passes only if the target it leaves differs from the first
                    // lock.
                    check.cycleChanged = TargetLock.Target != null && TargetLock.Target != firstLocked;
                    CharacterBody killed = TargetLock.Target;
                    if (killed != null)
                    {
                        killed.RemoveBuff(RoR2Content.Buffs.Immune);
                        // Immunity is removed so the suicide can kill; after 0.5 s the lock must
                        // no longer hold that body.
                        killed.healthComponent.Suicide(gameObject, null);
                        yield return new WaitForSeconds(0.5f);
                        check.deadTargetReleased = !ReferenceEquals(TargetLock.Target, killed);
                    }
                    }
                }
                else check.enemyLoadStatus += "; body count " + validMonsters.Count;
            }
            else check.enemyLoadStatus = "native enemy prefab unavailable";
            // Every spawned body and master is destroyed on each path, including when the lock
            // sequence was skipped.
            foreach (CharacterMaster master in spawnedMasters)
            {
                if (master == null) continue;
                CharacterBody body = master.GetBody();
                if (body != null) NetworkServer.Destroy(body.gameObject);
                NetworkServer.Destroy(master.gameObject);
            }
            TargetLock.Target = null;
            TargetLock.Enabled = lockEnabledBeforeTargetSmoke;

            var prefabLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return prefabLoad;
            // The stock Commando prefab must carry none of the three pilot components for the
            // isolation check to pass.
            check.isolatedPrefab = prefabLoad.Result != null
                && prefabLoad.Result.GetComponent<DraratixTargetLock>() == null
                && prefabLoad.Result.GetComponent<DraratixOriginalMotion>() == null
                && prefabLoad.Result.GetComponent<DraratixPilot>() == null;
            string integrationJson = JsonUtility.ToJson(check, true);
            string rootsJson = "";
            foreach (RootCheck root in roots)
            {
                if (rootsJson.Length > 0) rootsJson += ",";
                rootsJson += JsonUtility.ToJson(root);
            }
            integrationJson = integrationJson.TrimEnd();
            // Trailing whitespace is trimmed so the last character is the closing brace, which is
            // replaced by the observedRoots array and a new brace.
            integrationJson = integrationJson.Substring(0, integrationJson.Length - 1) + ",\"observedRoots\":[" + rootsJson + "]}";
            File.WriteAllText(EvidencePath("original_integration_smoke.json"), integrationJson);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(EvidencePath("original_integration_actual_screen.png"));
            Debug.Log("[EvsaVel.Playable] ORIGINAL_INTEGRATION " + JsonUtility.ToJson(check));
            // The next check runs inside this coroutine, so it finishes only once that one does.
            yield return NativeInputAndTraversalSmoke();
        }

        IEnumerator GroundPresentationAndInterruptionSmoke()
        {
            // The ground camera check runs first; its free-case result fills four presentation
            // flags and its lock and alt results fill the rest.
            yield return GroundCameraSmoke();
            PresentationCheck presentationCheck = new PresentationCheck
            {
                noTargetReturnsToBody = groundCameraCheck.allFreeCases,
                noTargetGroundView = groundCameraCheck.allFreeCases,
                freeViewFollowsBody = groundCameraCheck.allFreeCases,
                freeViewGroundVisible = groundCameraCheck.allFreeCases,
                lockedAirGroundVisible = groundCameraCheck.allLockedCases,
                altUnlockStartsFacingBody = groundCameraCheck.altContinuousForward,
                altContinuousForward = groundCameraCheck.altContinuousForward
            };
            CameraRigController camera = LocalUserManager.GetFirstLocalUser().cameraRigController;
            FieldInfo scanAt = typeof(DraratixTargetLock).GetField("scanAt", BindingFlags.Instance | BindingFlags.NonPublic);
            bool lockEnabled = TargetLock.Enabled;
            CharacterBody oldTarget = TargetLock.Target;
            // scanAt is a private field of the lock; moving it 30 seconds ahead keeps the lock
            // from rescanning during the cut-ins, and the old value is restored afterward.
            float oldScan = (float)scanAt.GetValue(TargetLock);
            TargetLock.Enabled = false;
            TargetLock.Target = null;
            scanAt.SetValue(TargetLock, Time.time + 30f);
            DraratixAwakeningPresentation presentation = GetComponent<DraratixAwakeningPresentation>();
            int baselineStarts = presentation.Starts;
            bool allSixVariants = true;
            bool portraitVisible = true;
            bool cameraRestored = true;
            bool cameraCloseup = true;
            presentationCheck.closestCameraDistance = float.PositiveInfinity;
            // Three forms times two brightness settings make six variants, each started from an
            // idle presentation.
            string[] forms = { "S", "F", "E" };
            foreach (string form in forms)
            {
                bool[] colors = { true, false };
                foreach (bool fullbright in colors)
                {
                    TargetLock.Enabled = false;
                    bool started = presentation.Play(fullbright, form);
                    // At 0.55 s into a cut-in, the variant must be active with its source frame in
                    // [20, 70).
                    yield return new WaitForSeconds(0.55f);
                    float distance = Vector3.Distance(camera.sceneCam.transform.position, Visual.PilotWorldBounds.center);
                    presentationCheck.closestCameraDistance = Mathf.Min(presentationCheck.closestCameraDistance, distance);
                    allSixVariants = allSixVariants && started && presentation.Active && presentation.CurrentSourceFrame >= 20 && presentation.CurrentSourceFrame < 70;
                    portraitVisible = portraitVisible && presentation.PortraitVisible;
                    // Close-up means the camera is owned and nearer than twice the pilot's bound
                    // height; for a height of 2 that is under 4 units.
                    cameraCloseup = cameraCloseup && presentation.CameraOwned && distance < Visual.PilotWorldBounds.size.y * 2f;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(EvidencePath("awakening_cutin_" + form + (fullbright ? "_full" : "_half") + "_actual.png"));
                    // The wait is 95 percent of CutinFrames at 60 per second, 1.9 s for 120
                    // frames; camera and playback must both be released by then.
                    yield return new WaitForSeconds(DraratixSourceCutins.CutinFrames * 0.95f / 60f);
                    cameraRestored = cameraRestored && !presentation.CameraOwned && !presentation.Active;
                }
            }
            presentationCheck.cutinStarts = presentation.Starts - baselineStarts;
            // The variant check needs every case to pass and exactly six new starts, counted
            // against the baseline read before the loop.
            presentationCheck.cutinSixVariants = allSixVariants && presentationCheck.cutinStarts == 6;
            presentationCheck.originalPortraitVisible = portraitVisible;
            presentationCheck.cameraCloseup = cameraCloseup;
            presentationCheck.cameraRestored = cameraRestored;

            presentation.Play(true, "S");
            yield return null;
            // Disabling the component one frame after Play checks that an interrupted cut-in gives
            // the camera back and goes inactive.
            presentation.enabled = false;
            yield return null;
            presentationCheck.interruptionRestores = !presentation.CameraOwned && !presentation.Active;
            presentation.enabled = true;
            var load = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return load;
            presentationCheck.otherCharacterHasNoPresentation = load.Result.GetComponent<DraratixAwakeningPresentation>() == null;
            // The lock's scan time, target and enabled state are put back in the reverse order
            // they were changed.
            scanAt.SetValue(TargetLock, oldScan);
            TargetLock.Target = oldTarget;
            TargetLock.Enabled = lockEnabled;
            File.WriteAllText(EvidencePath("presentation_smoke.json"), JsonUtility.ToJson(presentationCheck, true));
            Debug.Log("[EvsaVel.Playable] PRESENTATION " + JsonUtility.ToJson(presentationCheck));
        }
    }
}
