/*
 * Runs two in-game check coroutines on the pilot and writes their results as JSON evidence files.
 * GroundCameraSmoke places a temporary floor, spawns an immune, frozen monster from an
 * Addressables prefab, and drives the target lock through free-view yaws, a toggle back to
 * forward, locked target heights, framing-profile checks and a wall obstruction, sampling each
 * case through ReadGroundCameraCase and capturing screenshots. SideMotionSmoke finds a
 * collision-free corridor for each side-motion reference, starts the special melee, and compares
 * the written root velocity frame by frame against the reference samples. Both restore lock,
 * gravity and position in finally blocks, then splice the per-case list into the summary JSON by
 * hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using EntityStates;
using HG;
using MonoMod.RuntimeDetour;
using Rewired;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that must be started with StartCoroutine. It reaches the lock's private scanAt
        /// field and Update method by reflection, so it can hold off scanning and tick the lock
        /// itself each frame.
        /// </summary>
        private IEnumerator GroundCameraSmoke()
        {
            // The check object is published on groundCameraCheck at once, so that field shows it
            // while the coroutine is still filling it.
            GroundCameraCheck check = new GroundCameraCheck(); groundCameraCheck = check;
            Camera camera = LocalUserManager.GetFirstLocalUser().cameraRigController.sceneCam;
            // Both lookups depend on the private member names; if either is not found, the
            // unboxing cast on the next line throws.
            FieldInfo scanField = typeof(DraratixTargetLock).GetField("scanAt", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo tickLock = typeof(DraratixTargetLock).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
            // These lock, heading, gravity and foot values are put back in the finally block.
            bool savedLock = TargetLock.Enabled; CharacterBody savedTarget = TargetLock.Target; float savedScan = (float)scanField.GetValue(TargetLock);
            Vector3 foot = Body.footPosition; Vector3 heading = Body.characterDirection.forward; float gravity = Body.characterMotor.gravityScale;
            CameraTargetParams rigParams = Body.GetComponent<CameraTargetParams>();
            // Read the Player's own camera params with the lock disabled,
            // since the lock's disable path restores them.
            TargetLock.enabled = false;
            CharacterCameraParams originalCameraParams = rigParams.cameraParams;
            CharacterCameraParamsData originalProfileData = originalCameraParams.data;
            TargetLock.enabled = true;
            // The unit cube is scaled to 120 by 1 by 120 and centered 20 above the start, so its
            // top face sits 20.5 above it; the later teleport to center plus 1.5 leaves the feet 1
            // unit above that face.
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Draratix ground camera QA floor";
            // World layer, so the ground raycast in ReadGroundCameraCase can hit this floor.
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = (qaSafeFootReady ? qaSafeFoot : foot) + Vector3.up * 20f;
            floor.transform.localScale = new Vector3(120f, 1f, 120f);
            GameObject wall = null; CharacterMaster enemyMaster = null; CharacterBody enemy = null;
            try
            {
                // Clears any running weapon action, root motion and scripted movement so only the
                // camera logic acts during the cases.
                StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f; qaFire = false; qaHeadingMoving = false; qaMoveUntil = 0f;
                Body.inputBank.moveVector = Vector3.zero; Body.characterMotor.gravityScale = 1f;
                // Ungrounding before the teleport and syncing transforms lets physics see the new
                // position at once.
                Body.characterMotor.Motor.ForceUnground(0f); Physics.SyncTransforms(); TeleportWeaponQAFoot(floor.transform.position + Vector3.up * 1.5f); Body.characterMotor.velocity = Vector3.zero;
                // Pushing scanAt two minutes ahead keeps any scan gated on that time idle for the
                // whole test.
                TargetLock.Enabled = false; TargetLock.Target = null; scanField.SetValue(TargetLock, Time.time + 120f);
                yield return new WaitForSeconds(1f);
                AsyncOperationHandle<GameObject> request = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Beetle/BeetleMaster.prefab");
                // Yielding the handle waits for the Addressables load to finish before Result is
                // read.
                yield return request;
                // Spawns the prefab 15 ahead and 15 above the player core on the monster team,
                // ignoring the team member limit.
                enemyMaster = new MasterSummon { masterPrefab = request.Result, position = Body.corePosition + Vector3.forward * 15f + Vector3.up * 15f, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true, useAmbientLevel = false }.Perform();
                // Throwing here still runs the finally cleanup.
                if (enemyMaster == null || enemyMaster.GetBody() == null) throw new InvalidOperationException("Ground camera requires a real native target");
                // Immunity, disabled AI and a disabled motor keep the target alive and exactly
                // where its transform is later placed.
                enemy = enemyMaster.GetBody(); enemy.AddBuff(RoR2Content.Buffs.Immune);
                foreach (var ai in enemyMaster.GetComponentsInChildren<RoR2.CharacterAI.BaseAI>(true)) ai.enabled = false;
                if (enemy.characterMotor != null) { enemy.characterMotor.enabled = false; enemy.characterMotor.Motor.enabled = false; }
                yield return null;
                // Four free-view yaws. Each forces the facing for 0.8 s while ticking the disabled
                // lock by hand, then waits for end of frame so the read and screenshot see the
                // rendered camera.
                foreach (float yaw in new float[]{0f,90f,180f,270f})
                {
                    TargetLock.Enabled = false; float until = Time.time + .8f;
                    while (Time.time < until) { Body.characterDirection.forward = Quaternion.Euler(0f,yaw,0f) * Vector3.forward; tickLock.Invoke(TargetLock,null); yield return null; }
                    yield return new WaitForEndOfFrame(); check.cases.Add(ReadGroundCameraCase(false,0f,yaw,enemy,camera));
                    ScreenCapture.CaptureScreenshot(EvidencePath("camera_free_" + yaw + "_actual.png"));
                }
                // Enables the lock with no target and toggles it. The check expects the lock to
                // end disabled, with exactly one extra front reset.
                TargetLock.Enabled = true; TargetLock.Target = null; int resets = TargetLock.FreeViewFrontResets; TargetLock.ToggleLock(); yield return null; yield return null;
                float finish = Time.time + .65f;
                while (Time.time < finish) { Body.characterDirection.forward = Vector3.forward; tickLock.Invoke(TargetLock,null); yield return null; }
                yield return new WaitForEndOfFrame();
                // The camera yaw must end within 1 degree of zero; for example, yaw 359.5 gives
                // DeltaAngle 0.5 and passes.
                check.altContinuousForward = !TargetLock.Enabled && TargetLock.FreeViewFrontResets == resets+1 && Mathf.Abs(Mathf.DeltaAngle(camera.transform.eulerAngles.y,0f)) < 1f;
                // The target is placed 15 ahead of the player core at heights 0, 15 and 60. Its
                // transform is shifted by the gap between that point and its hurtbox, so the
                // hurtbox itself lands there.
                foreach (float height in new float[]{0f,15f,60f})
                {
                    Vector3 offset = Body.corePosition + Vector3.forward * 15f + Vector3.up * height;
                    enemy.transform.position += offset - (enemy.mainHurtBox!=null ? enemy.mainHurtBox.transform.position : enemy.corePosition);
                    // The 1.4 s wait lets the locked camera settle before sampling.
                    Physics.SyncTransforms(); TargetLock.Enabled = true; TargetLock.Target = enemy; yield return new WaitForSeconds(1.4f); yield return new WaitForEndOfFrame();
                    check.cases.Add(ReadGroundCameraCase(true,height,0f,enemy,camera));
                    ScreenCapture.CaptureScreenshot(EvidencePath("camera_locked_height_"+height+"_actual.png"));
                }
                // While locked, the rig must use the lock's own framing
                // profile and leave the Player's params unchanged.
                check.profileIsPrivate = TargetLock.HasFramingProfile && rigParams.cameraParams!=originalCameraParams;
                // Compares four values of the saved params' data with the snapshot, proving the
                // lock did not write into the player's shared profile.
                check.sharedProfileUnchanged = originalCameraParams.data.idealLocalCameraPos.value==originalProfileData.idealLocalCameraPos.value && originalCameraParams.data.pivotVerticalOffset.value==originalProfileData.pivotVerticalOffset.value && originalCameraParams.data.minPitch.value==originalProfileData.minPitch.value && originalCameraParams.data.maxPitch.value==originalProfileData.maxPitch.value;
                // The wall case must start from a genuinely unobstructed
                // orbit.
                TargetLock.Enabled = false; TargetLock.Target = null; Body.characterDirection.forward=Vector3.forward; yield return new WaitForSeconds(1.5f);
                // Measured after 1.5 s of unlocked, forward-facing settling, as the baseline for
                // the wall case.
                check.unobstructedDistance=Vector3.Distance(camera.transform.position,Body.corePosition);
                Vector3 orbitCenter=rigParams.cameraPivotTransform!=null ? rigParams.cameraPivotTransform.position : Body.corePosition;
                wall=GameObject.CreatePrimitive(PrimitiveType.Cube); wall.name="Draratix camera wall collision QA"; wall.layer=LayerIndex.world.intVal;
                // The wall sits 55% of the way from the orbit center to the camera and is rotated
                // to face it, so the 20 by 20 slab cuts the camera's line.
                wall.transform.position=Vector3.Lerp(orbitCenter,camera.transform.position,.55f); wall.transform.rotation=camera.transform.rotation; wall.transform.localScale=new Vector3(20f,20f,.5f);
                Physics.SyncTransforms(); yield return new WaitForSeconds(.5f); yield return new WaitForEndOfFrame();
                // The camera must pull in by more than 1 unit yet stay over 0.1 away; for example,
                // a baseline of 10 needs a distance between 0.1 and 9.
                check.obstructedDistance=Vector3.Distance(camera.transform.position,Body.corePosition); check.wallCollision=check.obstructedDistance<check.unobstructedDistance-1f && check.obstructedDistance>.1f;
                // Disabling the component runs the lock's restore path; the rig must then hold the
                // original params object again.
                UnityEngine.Object.Destroy(wall); wall=null; TargetLock.enabled = false; check.profileRestoredOnDisable =
                    rigParams.cameraParams==originalCameraParams; TargetLock.enabled = true;
                check.allFreeCases=true; check.allLockedCases=true;
                foreach (GroundCameraCase item in check.cases)
                {
                    // Locked cases allow a pitch as low as -8.1 and need every target, aim, view
                    // and edge flag. Free cases need a pitch of 18 within 0.2 and a yaw error
                    // under 1 degree.
                    if (item.locked) check.allLockedCases &= item.targetRetained && item.aimStillTargetsEnemy && item.pitch >= -8.1f && item.footInView && item.groundInLowerView && item.edgeWhenOffscreen && item.edgeHintRendered;
                    else check.allFreeCases &= Mathf.Abs(item.pitch - 18f)<.2f && item.yawError<1f && item.footInView && item.groundInLowerView;
                }
            }
            finally
            {
                // Runs whether the body finishes or throws, removing spawned objects and restoring
                // saved state.
                if (wall!=null) UnityEngine.Object.Destroy(wall);
                UnityEngine.Object.Destroy(floor);
                // NetworkServer.Destroy removes the networked body and master on all clients.
                if (enemy!=null) NetworkServer.Destroy(enemy.gameObject);
                if (enemyMaster!=null) NetworkServer.Destroy(enemyMaster.gameObject);
                TargetLock.Enabled=savedLock; TargetLock.Target=savedTarget; scanField.SetValue(TargetLock,savedScan);
                Body.characterDirection.forward=heading; Body.characterMotor.gravityScale=gravity; TeleportWeaponQAFoot(foot); Body.characterMotor.velocity=Vector3.zero;
            }
            // The extra frame lets Unity finish the deferred Destroy calls, after which Unity's ==
            // null reports the objects as gone.
            yield return null; check.temporaryFloorRemoved=floor==null; check.temporaryWallRemoved=wall==null; check.targetRemoved=enemy==null&&enemyMaster==null;
            check.cleanup=check.temporaryFloorRemoved&&check.temporaryWallRemoved&&check.targetRemoved;
            // TrimEnd makes the closing brace the last character, so the Substring below drops it
            // and appends observedCases before a new brace.
            string json = JsonUtility.ToJson(check, true).TrimEnd(); string cases = "";
            foreach (GroundCameraCase item in check.cases)
            {
                if (cases.Length>0) cases += ","; cases += JsonUtility.ToJson(item);
            }
            json = json.Substring(0,json.Length-1) + ",\"observedCases\":[" + cases + "]}";
            File.WriteAllText(EvidencePath("ground_camera_smoke.json"), json); Debug.Log("[EvsaVel.Playable] GROUND_CAMERA " + JsonUtility.ToJson(check));
        }
        /// <summary>
        /// Samples one camera case from the live camera, lock and target state, without changing
        /// any of them.
        /// </summary>
        private GroundCameraCase ReadGroundCameraCase(bool locked,float height,float yaw,CharacterBody enemy,Camera camera)
        {
            Vector3 targetPoint=enemy.mainHurtBox!=null ? enemy.mainHurtBox.transform.position : enemy.corePosition;
            // DeltaAngle maps euler angles into -180..180; for example, an x euler of 350 gives a
            // pitch of -10, while positive pitch tilts the view down.
            GroundCameraCase item = new GroundCameraCase{locked=locked,height=height,yaw=yaw,pitch=Mathf.DeltaAngle(0f,camera.transform.eulerAngles.x),yawError=Mathf.Abs(Mathf.DeltaAngle(camera.transform.eulerAngles.y,yaw)),extraDistance=TargetLock.ExtraCameraDistance,distance=Vector3.Distance(camera.transform.position,Body.corePosition),footViewport=camera.WorldToViewportPoint(Body.footPosition),targetViewport=camera.WorldToViewportPoint(targetPoint)};
            // A z above zero means the foot is in front of the camera; x and y must lie strictly
            // inside the viewport.
            item.footInView = item.footViewport.z>0f && item.footViewport.x>0 && item.footViewport.x<1 && item.footViewport.y>0 && item.footViewport.y<1;
            // Test the lower-center camera-to-ground ray so it proves the
            // camera sees ground.
            Ray lowerView=camera.ViewportPointToRay(new Vector3(.5f,.18f,0f)); float lowerViewDistance=160f;
            // The ray starts at 18% up the screen's center line and is cast up to 160 units
            // against world geometry only, ignoring triggers.
            item.groundInLowerView=Physics.Raycast(lowerView,out RaycastHit ground,lowerViewDistance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
            item.groundCollider=item.groundInLowerView ? ground.collider.name : "";
            item.targetRetained = TargetLock.Enabled && TargetLock.Target==enemy;
            // Feeds a plain forward ray from the core through the lock, so the result shows
            // whether the lock redirects aim onto the target.
            Ray playerAim=TargetLock.AimRay(new Ray(Body.corePosition,Vector3.forward));
            item.targetAlive=enemy.healthComponent!=null && enemy.healthComponent.alive;
            item.playerCore=Body.corePosition; item.targetWorld=targetPoint; item.targetDistance=Vector3.Distance(targetPoint,Body.corePosition);
            // blockingCollider is set only when world geometry lies between the core and the
            // target.
            if (Physics.Linecast(Body.corePosition,targetPoint,out RaycastHit block,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) item.blockingCollider=block.collider.name;
            item.targetVisible=TargetLock.CanTarget(enemy);
            // A direct angle threshold is misleading near the muzzle, so the
            // aim is judged by the difference of the direction vectors.
            item.legacyAimAngle=Vector3.Angle(playerAim.direction,targetPoint-playerAim.origin); item.aimVectorError=(playerAim.direction-(targetPoint-playerAim.origin).normalized).magnitude; item.aimStillTargetsEnemy=item.targetVisible && item.aimVectorError<.00001f;
            // A target counts as hidden when it is behind the camera or outside 0.06 to 0.94
            // across and 0.1 to 0.9 up; legacyAimAngle is only recorded.
            bool offscreen=DraratixTargetLock.EdgeIndicator(camera,targetPoint,out Vector2 edge,out _); bool hidden=item.targetViewport.z<=0 || item.targetViewport.x<.06f || item.targetViewport.x>.94f || item.targetViewport.y<.1f || item.targetViewport.y>.9f;
            // A visible target passes on its own; a hidden one needs the HUD on this object to
            // report its edge marker shown.
            item.edgeHintRendered=!hidden || GetComponent<DraratixBattleHUD>().TargetEdgeVisible;
            // A hidden target needs an off-screen edge point within 0.059 to 0.941 across and
            // 0.119 to 0.881 up. A visible one must not be reported off screen.
            item.edgeWhenOffscreen=hidden ? offscreen && edge.x>=.059f && edge.x<=.941f && edge.y>=.119f && edge.y<=.881f : !offscreen;
            return item;
        }
        /// <summary>
        /// Coroutine that checks each side-motion reference in turn and writes the
        /// side_motion_smoke.json evidence.
        /// </summary>
        private IEnumerator SideMotionSmoke()
        {
            SideMotionCheck result = new SideMotionCheck(); List<SideMotionCase> cases=new List<SideMotionCase>();
            Vector3 origin = qaSafeFootReady ? qaSafeFoot : Body.footPosition; float gravity=Body.characterMotor.gravityScale; bool locked=TargetLock.Enabled; CharacterBody target=TargetLock.Target;
            try
            {
                // The references must be loaded before the loop; allCases later requires exactly
                // four of them.
                DraratixSideMotionRules.Load();
                qaAimEnabled = true; qaHeadingMoving = false; qaFire=false;
                TargetLock.Enabled = false; TargetLock.Target=null; Body.characterMotor.gravityScale=0f;
                foreach (DraratixSideMotionRules.Reference reference in DraratixSideMotionRules.References)
                {
                    SideMotionCase one = new SideMotionCase{clip=reference.name,yaw=reference.yaw,constantSlot2=true}; cases.Add(one);
                    // Resets weapon state and ammo before each reference, so one case cannot carry
                    // into the next.
                    StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=0f; mainWasHeld=false; mainAmmo=150; mainReload=0f;
                    Quaternion basis=Quaternion.Euler(0f,reference.yaw,0f); Vector3 heading=basis*Vector3.forward;
                    Vector3 start=origin; bool clear=false;
                    // Tries heights 20, 30, 40 and 60, each at the center and 30 units to either
                    // side or ahead or behind. The first candidate that is clear along the whole
                    // path wins, out of at most twenty.
                    foreach (float height in new[]{20f,30f,40f,60f})
                    {
                        foreach (Vector3 offset in new[]{Vector3.zero,Vector3.right*30f,Vector3.left*30f,Vector3.forward*30f,Vector3.back*30f})
                        {
                            Vector3 candidateStart=origin+Vector3.up*height+offset; bool all=true;
                            // Test every one of the 56 body-center positions
                            // and cast the capsule between adjacent body
                            // states.
                            for (int step=0; step<56; step++)
                            {
                                // Body positions follow the reference displacement from sample 0.
                                // The 0.7-radius capsule's lower sphere center sits 0.7 up, so it
                                // reaches the foot, and its top sphere center sits 1.2 higher.
                                Vector3 body=candidateStart+reference.Sample(step)-reference.Sample(0f); Vector3 bottom=body+Vector3.up*.7f,top=bottom+Vector3.up*1.2f; Vector3 next=candidateStart+reference.Sample(step+1)-reference.Sample(0f); Vector3 motion=next-body;
                                // Any overlap at the sampled pose rejects the candidate.
                                if(Physics.CheckCapsule(bottom,top,.7f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                                {
                                    all=false;
                                    break;
                                }
                                // Sweeps from this pose to the next one; near-zero moves are
                                // skipped because a sweep needs a direction.
                                if(motion.sqrMagnitude>0.000001f && Physics.CapsuleCast(bottom,top,.7f,motion.normalized,motion.magnitude,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                                {
                                    all=false;
                                    break;
                                }
                            }
                            if(all) { start=candidateStart;clear=true; break; }
                        }
                        if(clear) break;
                    }
                    // Aborting here still restores state in the finally block.
                    if(!clear) throw new InvalidOperationException("No clear side-I test corridor");
                    TeleportHelper.TeleportBody(Body,start); Body.characterMotor.Motor.ForceUnground(2f);
                    // Zeroing velocity on both sides of a physics step clears any momentum left
                    // from the teleport.
                    Body.characterMotor.velocity=Vector3.zero; yield return new WaitForFixedUpdate(); yield return null; Body.characterMotor.velocity=Vector3.zero;
                    Body.characterDirection.forward=heading; Body.inputBank.moveVector=Vector3.zero; Body.inputBank.aimDirection=heading; qaAimPoint=Body.corePosition+heading*1000f;
                    Vector3 foot=Body.footPosition; one.clearSampledPath=clear; one.actualOriginError=Vector3.Distance(foot,start);
                    // The case is aborted if the body landed more than 0.2 from the checked start,
                    // since the swept corridor would no longer apply.
                    if(one.actualOriginError>.2f) throw new InvalidOperationException("Side-I actual origin differs from checked route " + one.actualOriginError);
                    // A reference name ending in "lf" starts the left melee; any other starts the
                    // right.
                    one.started=BeginSpecialMelee(reference.name.EndsWith("lf")?"left":"right",0f);
                    // Watch only the side root segment.
                    float oldFrame=0f;
                    // Watching stops when root motion ends, the elapsed frame count at 60 per
                    // second reaches 55, or two seconds pass.
                    float watchUntil=Time.time+2f;
                    while (OriginalMotion.IsRootActive && OriginalMotion.Elapsed*60f<55f && Time.time<watchUntil)
                    {
                        // Steps where the frame did not advance are skipped, so dt stays positive.
                        yield return new WaitForFixedUpdate(); float frame=OriginalMotion.Elapsed*60f; if (frame<=oldFrame) continue;
                        // The reference velocity is a finite difference; for example, frames 10 to
                        // 12 give a dt of 2/60 s. It is compared with the last written root
                        // velocity on the horizontal plane only.
                        float dt=(frame-oldFrame)/60f; Vector3 local=(reference.Sample(frame)-reference.Sample(oldFrame))/dt; Vector3 world=OriginalMotion.LastRootWritten;
                        one.maxVelocityError=Mathf.Max(one.maxVelocityError,new Vector2(world.x-local.x,world.z-local.z).magnitude); one.samples++;
                        // From frame 50 on, the root velocity must hold the
                        // release velocity.
                        if(oldFrame>=50f) { one.coastSamples++; one.constantSlot2&=new Vector2(world.x-reference.release.x,world.z-reference.release.z).magnitude<.003f; }
                        oldFrame=frame;
                    }
                    // A passing case needs detachment at exactly frame 50 and a release velocity
                    // within 0.003 of the reference.
                    one.detached=OriginalMotion.SideRootDetached; one.releaseFrame=OriginalMotion.SideReleaseAt; one.releaseVelocityError=(OriginalMotion.SideReleaseVelocity-reference.release).magnitude;
                    // previous lies one fixed step back in frames; for example, a 0.02 s step is
                    // 1.2 frames.
                    Vector3 moved=Body.footPosition-foot; Vector3 now=reference.Sample(oldFrame); Vector3 previous=reference.Sample(oldFrame-Time.fixedDeltaTime*60f);
                    one.motorDistance=new Vector2(moved.x,moved.z).magnitude;
                    // Apply a frame of asynchronous CharacterMotor lag.
                    one.motorPositionError=Mathf.Min(new Vector2(moved.x-now.x,moved.z-now.z).magnitude,new Vector2(moved.x-previous.x,moved.z-previous.z).magnitude);
                    // The motor must carry the body more than 8 units and land within 0.45 of the
                    // reference.
                    one.actualMotorMoved=one.motorDistance>8f && one.motorPositionError<0.45f;
                    // Passes only if one held main-fire update adds exactly one cancel and leaves
                    // root motion stopped.
                    int oldCancels=SideMainCancels; UpdateMainBurst(true); one.lateMainCancel=SideMainCancels==oldCancels+1 && !OriginalMotion.IsRootActive;
                }
                // Every listed flag must hold for every case.
                result.allCases = cases.Count==4; foreach (SideMotionCase one in cases) result.allCases &= one.clearSampledPath && one.actualOriginError<=.2f && one.started && one.detached && one.releaseFrame==50f && one.samples>30 && one.coastSamples>=2 && one.maxVelocityError<.003f && one.releaseVelocityError<.003f && one.constantSlot2 && one.actualMotorMoved && one.lateMainCancel;
                result.bdCap=BDNominalInitialSpeed;
            }
            finally
            {
                // Restores firing, aim, gravity, lock and position even after an abort;
                // manualStateRestored is set here unconditionally.
                qaFire=qaAimEnabled=false; StopWeaponAction(); OriginalMotion.Stop(); ActionUntil=LandingUntil=0f; Body.characterMotor.gravityScale=gravity; TargetLock.Enabled=locked; TargetLock.Target=target; TeleportHelper.TeleportBody(Body,origin); Body.characterMotor.velocity=Vector3.zero;
                mainAmmo=150; mainReload=0f; BoostGauge=100f; boostSpent=false; result.manualStateRestored=true;
            }
            // Cuts at the last closing brace, so trailing whitespace does not matter, then appends
            // the cases array and closes it on the next lines.
            string serialized = JsonUtility.ToJson(result, true); serialized = serialized.Substring(0,serialized.LastIndexOf('}')) + ",\"cases\":[";
            for (int i=0;i<cases.Count;i++) { if (i>0) serialized += ","; serialized += JsonUtility.ToJson(cases[i]); }
            serialized += "]}"; File.WriteAllText(EvidencePath("side_motion_smoke.json"),serialized); Debug.Log("[EvsaVel.Playable] SIDE_MOTION " + serialized);
        }
    }
}
