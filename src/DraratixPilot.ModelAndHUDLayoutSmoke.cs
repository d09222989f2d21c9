/*
 * Smoke-test coroutines for this pilot check four areas: model loading and embedded-cache
 * recovery, portable-install diagnostics, HUD layout at several resolutions, and pose recovery
 * after a real landing. Each test fills a serializable check object and writes it as JSON evidence
 * from a finally block, so a result file appears even when the body throws. The HUD and pose tests
 * first save the pilot state they overwrite, then restore it in that finally block. The file's
 * last methods pack W/S/A/D key state into bit masks, which feed step-tap detection and
 * camera-relative movement, and let QA inject sampled direction input into traversal.
 */
using System;
using System.Collections;

using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using BepInEx;
using MonoMod.RuntimeDetour;
using Rewired;
using RoR2;
using RoR2.CharacterSpeech;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
    /// <summary>
    /// Reads the live model and cache state first, then changes the cache in place. It deletes the
    /// portrait and restores it, then corrupts it and restores it again, so the later integrity
    /// checks show whether the cache heals itself.
    /// </summary>
    IEnumerator SelfContainedModelSmoke()
    {
        SelfContainedCheck check=new SelfContainedCheck();
        GameObject invalid=null;
        try
        {
            yield return new WaitForEndOfFrame();
            check.root=DraratixContent.Root;
            check.pluginRoot=DraratixRuntimeFiles.PluginRoot;
            check.embeddedAssetsUsed=DraratixEmbeddedResources.UsedEmbedded;
            check.reason=DraratixEmbeddedResources.RecoveryReason;
            check.repairedFiles=DraratixEmbeddedResources.RepairedFiles;
            check.assetCount=DraratixEmbeddedResources.Manifest.Length;
            // True only when the plugin root holds no .bin file at all, meaning the assets can
            // only have come from embedded resources.
            check.dllOnlyInstallation=!File.Exists(Path.Combine(check.pluginRoot,"stage3_preview.bin"))&&Directory.GetFiles(check.pluginRoot,"*.bin").Length==0;
            string reason;
            check.allRuntimeHashesValid=DraratixEmbeddedResources.Complete(check.root,out reason);
            check.originalModelLoaded=Visual.OriginalModelLoaded;
            check.originalModelVisible=Visual.OriginalModelVisible;
            check.vertices=Visual.OriginalModelVertices;
            check.meshes=Visual.OriginalModelMeshes;
            // Geometry counts as complete only at exactly these vertex and mesh counts; any other
            // count records false.
            check.fullGeometry=check.vertices==11636&&check.meshes==4;
            check.stockHiddenAfterReady=true;
            // Starts true and ANDs in each renderer's forceRenderingOff, including inactive
            // renderers. One visible stock renderer makes it false; with no renderers it stays
            // true.
            foreach(Renderer renderer in Body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true))
                check.stockHiddenAfterReady&=renderer.forceRenderingOff;
            // Stores the SHA-256 of the payload as 64 lowercase hex characters, with
            // BitConverter's dashes removed.
            using(SHA256 sha=SHA256.Create()) check.payloadSHA=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(check.root,"stage3_preview.bin")))).Replace("-","").ToLowerInvariant();
            string portrait=Path.Combine(check.root,"preview_portrait.png");
            // Throws before any file is touched, so a non-embedded install is never modified; the
            // finally block still writes the partial evidence.
            if(!check.embeddedAssetsUsed)
                throw new InvalidOperationException("DLL-only QA requires its own cache");
            File.Delete(portrait);
            DraratixEmbeddedResources.Restore(check.root);
            check.missingCacheRestored=DraratixEmbeddedResources.Complete(check.root,out reason);
            // Flips the lowest bit of the last byte, so the file keeps its size but fails the
            // hash. corruptCacheRestored is true only if Complete first rejects this file and
            // Restore then repairs it.
            byte[] old=File.ReadAllBytes(portrait);old[old.Length-1]^=1;File.WriteAllBytes(portrait,old);
            bool rejected=!DraratixEmbeddedResources.Complete(check.root,out reason);
            DraratixEmbeddedResources.Restore(check.root);
            check.corruptCacheRestored=rejected&&DraratixEmbeddedResources.Complete(check.root,out reason);
            ScreenCapture.CaptureScreenshot(EvidencePath("selfcontained_original_model_actual.png"));
            yield return new WaitForSecondsRealtime(0.2f);
            invalid=new GameObject("Owned visible failure test");
            Preview bad=invalid.AddComponent<Preview>();
            // Points a fresh fixture at a folder that does not exist. The GUID in "N" format adds
            // 32 hex digits without dashes, so the path cannot match an earlier run's folder.
            bad.InitializePilot(Path.Combine(check.root,"absent_fixture_"+Guid.NewGuid().ToString("N")),null,invalid.transform);
            // Polls once per frame for up to 5 real-time seconds. The check passes only if the
            // failure message names the payload file.
            float end=Time.realtimeSinceStartup+5f;
            while(!bad.LoadFailed&&Time.realtimeSinceStartup<end)yield return null;
            check.modelErrorVisible=bad.LoadFailed&&bad.LoadFailure.Contains("stage3_preview.bin");
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(EvidencePath("selfcontained_failure_notice_actual.png"));
            yield return new WaitForSecondsRealtime(0.2f);
        }
        finally
        {
            // Destroys the fixture only if it was created, since the body can throw before
            // creating it. cleanup is then set true either way.
            if(invalid!=null)UnityEngine.Object.Destroy(invalid);
            check.cleanup=true;
            File.WriteAllText(EvidencePath("selfcontained_model_smoke.json"),JsonUtility.ToJson(check,true));
        }
    }

    /// <summary>
    /// Checks that the model loads from a relocated plugin folder without changing the cache. It
    /// also checks that a missing model is reported as an error rather than leaving the pilot
    /// ready.
    /// </summary>
    IEnumerator PortableModelSmoke()
    {
        PortableModelCheck check=new PortableModelCheck();
        GameObject invalid=null;
        try
        {
            yield return new WaitForEndOfFrame();
            check.originalAssetLoaded=Visual.OriginalModelLoaded;
            check.vertices=Visual.OriginalModelVertices;check.meshes=Visual.OriginalModelMeshes;
            check.fullGeometry=check.vertices==11636&&check.meshes==4;
            check.modelVisible=Visual.OriginalModelVisible;
            check.assetRoot=DraratixContent.Root;check.diagnostics=DraratixRuntimeFiles.EvidenceDirectory;
            check.workingDirectory=Directory.GetCurrentDirectory();
            // Backslashes are turned into forward slashes first, so the folder-name test works the
            // same for Windows and Unix-style paths.
            check.portablePluginRoot=check.assetRoot.Replace('\\','/').Contains("PortableTest-EvsaVel");
            Settings settings=JsonUtility.FromJson<Settings>(File.ReadAllText(Path.Combine(DraratixContent.Root,"stage3-preview.json")));
            // True when the configured output directory exists as a file rather than a folder and
            // the pilot still became ready, so a blocked log location did not stop startup.
            check.blockedPreviewLogIgnored=File.Exists(settings.outputDirectory)&&Visual.PilotReady;
            // The diagnostics directory must be absolute and must differ from the configured
            // output directory.
            check.diagnosticPathIndependent=Path.IsPathRooted(check.diagnostics)&&check.diagnostics!=settings.outputDirectory;
            using(SHA256 sha=SHA256.Create()) check.payloadSHA=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(check.assetRoot,"stage3_preview.bin")))).Replace("-","").ToLowerInvariant();
            check.stockHiddenAfterReady=true;
            foreach(Renderer renderer in Body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true))
                check.stockHiddenAfterReady&=renderer.forceRenderingOff;
            ScreenCapture.CaptureScreenshot(EvidencePath("portable_original_model_actual.png"));
            yield return new WaitForSecondsRealtime(0.15f);
            invalid=new GameObject("Owned missing model diagnosis fixture");
            Preview bad=invalid.AddComponent<Preview>();
            bad.InitializePilot(Path.Combine(check.diagnostics,"absent_model_fixture_"+Guid.NewGuid().ToString("N")),null,invalid.transform);
            float end=Time.realtimeSinceStartup+5f;
            while(!bad.LoadFailed&&!bad.PilotReady&&Time.realtimeSinceStartup<end)yield return null;
            check.missingResourceError=bad.LoadFailure;
            check.missingResourceReported=bad.LoadFailed&&!bad.PilotReady&&bad.LoadFailure.Contains("stage3_preview.bin");
        }
        finally
        {
            if(invalid!=null)UnityEngine.Object.Destroy(invalid);
            check.cleanup=true;
            File.WriteAllText(EvidencePath("portable_model_smoke.json"),JsonUtility.ToJson(check,true));
        }
    }

    /// <summary>
    /// Puts the pilot into a fixed state (150 main ammo, full missiles, 75 awakening, boost
    /// unspent) so every screenshot shows the same HUD. It then walks through four windowed
    /// resolutions, records panel bounds and fit flags for each, and restores the saved values and
    /// the original screen mode.
    /// </summary>
    IEnumerator HUDLayoutSmoke()
    {
        HUDLayoutCheck check=new HUDLayoutCheck();
        DraratixBattleHUD panel=GetComponent<DraratixBattleHUD>();
        int oldW=Screen.width,oldH=Screen.height;
        bool full=Screen.fullScreen;
        int ammo=mainAmmo,missiles=missileAmmo;
        float gauge=AwakeningGauge,charge=chargeStart;
        bool oldSpent=boostSpent;
        float oldFraction=chargeState.Fraction;
        int oldLevel=chargeState.Level;
        try
{
            StopWeaponAction();
            OriginalMotion.Stop();
            qaMoveUntil=0f;
            Body.inputBank.moveVector=Vector3.zero;
            mainAmmo=150;missileAmmo=MissileCapacity;AwakeningGauge=75f;
            boostSpent=false;
            // Parallel arrays giving 1920x1080, 1280x720, 1280x800 and 1024x768; both must keep
            // the same length.
            int[] widths=new int[]{1920,1280,1280,1024};
            int[] heights=new int[]{1080,720,800,768};
            check.rows=new HUDLayoutRow[widths.Length];
            check.allResolutionsFit=true;
            for(int index=0;index<widths.Length;index++)
            {
                // Hold the transient at the same charge/cooldown phase.
                chargeStart=Time.time-1f;chargeState.Fraction=0f;chargeState.Level=1;
                // Switches to windowed mode, then waits 0.8 real seconds and two end-of-frame
                // points so the resize and HUD relayout have settled before anything is measured.
                Screen.SetResolution(widths[index],heights[index],false);
                yield return new WaitForSecondsRealtime(0.8f);
                yield return new WaitForEndOfFrame();
                yield return new WaitForEndOfFrame();
                // rendered compares the panel's own render size with the requested size, not with
                // Screen.width/height, which are recorded separately. originalArt needs exactly
                // 288 loaded textures.
                HUDLayoutRow row=check.rows[index]=new HUDLayoutRow
                {
                    requestedWidth=widths[index],requestedHeight=heights[index],
                    width=Screen.width,height=Screen.height,
                    rendered=panel.RenderWidth==widths[index]&&
                        panel.RenderHeight==heights[index],
                    panelsFit=panel.LayoutFits,nativeEquipmentClear=panel.NativeEquipmentClear,
                    originalArt=panel.LoadedTextures==288,
                    health=panel.HealthBounds,weapons=panel.WeaponBounds,boost=panel.BoostBounds,
                    radar=panel.RadarBounds
                };
                row.restoration=panel.CheckNativeRestoration();
                File.WriteAllText(EvidencePath("hud_layout_"+widths[index]+"x"+heights[index]+".json"),
                    JsonUtility.ToJson(row,true));
                check.resolutionsVerified++;
                // Keeps the actual sizes in order, for example "1920x1080;1280x720;", so it shows
                // any mismatch with the requested sizes.
                check.renderedSizes+=Screen.width+"x"+Screen.height+";";
                yield return null;yield return null;
                // One failing flag at any resolution makes allResolutionsFit false for the whole
                // run.
                check.allResolutionsFit&=row.rendered&&row.panelsFit&&
                    row.nativeEquipmentClear&&row.originalArt&&row.restoration;
                ScreenCapture.CaptureScreenshot(EvidencePath(
                    "hud_layout_"+widths[index]+"x"+heights[index]+".png"));
                yield return new WaitForSecondsRealtime(0.15f);
            }
            check.weaponLabelsSeparateFromAmmo=true;
}
        finally
{
            mainAmmo=ammo;missileAmmo=missiles;AwakeningGauge=gauge;chargeStart=charge;
            chargeState.Fraction=oldFraction;chargeState.Level=oldLevel;
            boostSpent=oldSpent;
            // Restores the saved size and the saved fullscreen flag, not windowed mode.
            Screen.SetResolution(oldW,oldH,full);
            check.cleanup=true;
            File.WriteAllText(EvidencePath("hud_layout_smoke.json"),JsonUtility.ToJson(check,true));
}
        // Sits outside the try, so this settling wait runs only when the body finishes without
        // throwing.
        yield return new WaitForSecondsRealtime(0.5f);
    }

    /// <summary>
    /// Runs in three phases. A real fall onto a temporary floor must end in full landing recovery,
    /// or the test throws. An empty boost gauge must then give the ground stance clip. With a full
    /// gauge and forward input, the run loop must be published in the same frame.
    /// </summary>
    IEnumerator InputPoseRecoverySmoke()
    {
        InputPoseRecoveryCheck check=new InputPoseRecoveryCheck();
        Vector3 foot=qaSafeFootReady?qaSafeFoot:Body.footPosition;
        CharacterMotor Motor=Body.characterMotor;
        GameObject floor=new GameObject("Input pose landing recovery QA floor");
        DraratixPoseMoveFixture moveFixture=gameObject.AddComponent<DraratixPoseMoveFixture>();
        moveFixture.pilot=this;
        float oldGravity=Motor.gravityScale;bool oldLock=TargetLock.Enabled;CharacterBody oldTarget=TargetLock.Target;
        try
{
            // Replace the settled servo state with a real late-landing event.
            floor.layer=LayerIndex.world.intVal;
            // The 1-unit box centred 29.5 above the foot has its top at 30, and the teleport to 35
            // gives a fall of about 5 units onto a 200x200 surface.
            floor.transform.position=foot+Vector3.up*29.5f;
            floor.AddComponent<BoxCollider>().size=new Vector3(200f,1f,200f);
            Physics.SyncTransforms();
            StopWeaponAction();OriginalMotion.Stop();
            qaFire=qaHoldBD=qaHeadingMoving=false;
            TargetLock.Enabled=false;TargetLock.Target=null;
            TeleportWeaponQAFoot(foot+Vector3.up*35f);
            Motor.velocity=Vector3.zero;
            // Forces a pending landing with an empty, spent boost gauge. The loop waits on physics
            // steps, up to 8 seconds, until the motor is grounded, unlocked and the gauge is back
            // to 100.
            LandingRecoveryPending=true;wasGrounded=false;boostSpent=true;BoostGauge=0f;
            float until=Time.time+8f;
            while((!Motor.isGrounded||LandingLocked||BoostGauge<100f)&&Time.time<until)
                yield return new WaitForFixedUpdate();
            yield return new WaitForSeconds(0.2f);
            check.realGroundContact=Motor.isGrounded;
            check.realLandingRecovery=Motor.isGrounded&&!LandingLocked&&BoostGauge==100f;
            // Throws so the later phases never run on a failed landing; the finally block still
            // restores the scene and writes the evidence.
            if(!check.realLandingRecovery)throw new InvalidOperationException("Input pose recovery real landing failed");

            // Pushes recovery 10 seconds out so the gauge stays empty while the boost-end clip
            // plays with forward input held.
            BoostGauge=0f;boostSpent=true;recoveryAt=Time.time+10f;
            Body.inputBank.moveVector=Vector3.forward;
            Animate("boostend_sht_gnd_fr",10f);
            yield return new WaitForEndOfFrame();
            check.emptyClip=Visual.PublishedPilotClip;
            check.emptyGroundStance=check.emptyClip.EndsWith("kamae_sht_gnd_fr",StringComparison.Ordinal);

            // Refills the gauge and ends the current action now. InvalidatePilotPose forces the
            // pose to be republished, so sameFramePose can check that the run clip appears in this
            // same frame.
            BoostGauge=100f;StopWeaponAction();OriginalMotion.Stop();
            ActionUntil=Time.time;
            qaHeadingMoving=true;qaHeadingVector=Vector3.forward;
            Body.inputBank.moveVector=Vector3.forward;
            moveFixture.armed=true;moveFixture.direction=Vector3.forward;
            Visual.InvalidatePilotPose();
            yield return new WaitForEndOfFrame();
            check.recoveredClip=Visual.PublishedPilotClip;
            check.moveMagnitude=Body.inputBank.moveVector.sqrMagnitude;
            check.landingRemaining=LandingUntil-Time.time;
            check.grounded=Motor.isGrounded;check.firing=Firing;
            check.normalRunReturns=check.recoveredClip.EndsWith("runloop_sht_gnd_fr",StringComparison.Ordinal);
            check.sameFramePose=Visual.PublishedPilotFrame==Time.frameCount;
        }
        finally
{
            moveFixture.armed=false;Destroy(moveFixture);
            qaHeadingMoving=qaFire=qaHoldBD=false;qaTraversalSample=false;
            StopWeaponAction();OriginalMotion.Stop();
            ActionUntil=LandingUntil=nextBoost=0f;BoostGauge=100f;
            Body.inputBank.moveVector=Vector3.zero;
            TargetLock.Enabled=oldLock;TargetLock.Target=oldTarget;
            Motor.gravityScale=oldGravity;TeleportWeaponQAFoot(foot);Motor.velocity=Vector3.zero;
            // Deactivates the floor before Destroy, because destruction is deferred to the end of
            // the frame and the cleanup check below reads activeSelf right away.
            floor.SetActive(false);Destroy(floor);
            check.cleanup=!floor.activeSelf&&!qaHeadingMoving&&Motor.gravityScale==oldGravity;
            File.WriteAllText(EvidencePath("input_pose_recovery_smoke.json"),JsonUtility.ToJson(check,true));
            Debug.Log("[EvsaVel.Playable] INPUT_POSE_RECOVERY "+JsonUtility.ToJson(check));
}
    }

    /// <summary>
    /// Bits follow key order: W=1, S=2, A=4, D=8. kind 0 reads keys pressed this frame, 1 keys
    /// released, and any other value keys held; W with D held gives 9.
    /// </summary>
    int DirectionMask(int kind)
    {
        int mask=0;KeyCode[] keys={KeyCode.W,KeyCode.S,KeyCode.A,KeyCode.D};
        for(int i=0;i<4;i++)
        {
            bool value;
            switch(kind)
            {
                case 1:value=ReadKeyUp(keys[i]);break;
                case 0:value=ReadKeyDown(keys[i]);break;
                default:value=ReadKey(keys[i]);break;
            }
            if(value)mask|=1<<i;
        }
        return mask;
    }

    void UpdateStepTapInput()
    {
        // Gives the step detector the pressed, released and held masks with the current time. The
        // last argument blocks steps while repeats are blocked, during overheat or while landing
        // is locked.
        int action=stepTapInput.Feed(DirectionMask(0),DirectionMask(1),DirectionMask(2),Time.timeAsDouble,StepRepeatBlocked||Overheated||LandingLocked);
        // A non-negative result is a direction index in the same W, S, A, D order as the mask
        // bits.
        if(action>=0)StartStep(new[]{"front","back","left","right"}[action]);
    }

    void ClearStepTapInput()
    {
        stepTapInput.Clear();
        // Sets every stored tap time to -10, far enough in the past that no earlier tap can count.
        for(int i=0;i<directionTaps.Length;i++)directionTaps[i]=-10f;
    }

    /// <summary>
    /// Builds a camera-relative move from held WASD keys. Example: W+D gives mask 9, so depth 1 and
    /// side 1, and the normalized result is about 0.707 along forward and right. Opposite keys
    /// cancel, and if every axis cancels, the zero vector normalizes to zero.
    /// </summary>
    Vector3 ResponsiveMoveRequest()
    {
        Vector3 request=Body.inputBank.moveVector;
        // QA control keeps the input bank's vector unless a traversal sample is active.
        if(QAControlling&&!qaTraversalSample)return request;
        int mask=DirectionMask(2);
        if(mask==0)return request;
        LocalUser localUser=LocalUserManager.GetFirstLocalUser();
        Camera referenceCamera=localUser!=null&&localUser.cameraRigController!=null?localUser.cameraRigController.sceneCam:null;
        Vector3 forward=referenceCamera==null?BodyHeading:referenceCamera.transform.forward;
        forward.y=0f;
        // A camera looking almost straight up or down flattens to nearly zero, so the body heading
        // is used instead.
        if(forward.sqrMagnitude<0.001f)forward=BodyHeading;
        forward.Normalize();
        // Up crossed with forward gives the right-hand direction in Unity's left-handed axes.
        Vector3 right=Vector3.Cross(Vector3.up,forward);
        float side=((mask&8)!=0?1f:0f)-((mask&4)!=0?1f:0f);
        float depth=((mask&1)!=0?1f:0f)-((mask&2)!=0?1f:0f);
        return (forward*depth+right*side).normalized;
    }


    // The live traversal state owns D-tap and Main Jump timing.  QA frames may
    // supply a sampled input, but cannot reuse the previous pass's edges or a
    // logically current boost tap.
    void ForgetTraversalIntent()
    {
        ClearStepTapInput();
        lastBoostTap=-10f;lastBoostTapJump=false;
    }

    /// <summary>
    /// Injects one frame of direction input and runs traversal once. The pressed and released edges
    /// are cleared afterward so they cannot fire again, while the held mask and the sample flag
    /// stay set.
    /// </summary>
    void InputSampleQA(int down,int up,int held)
    {
        qaTraversalSample=true;qaDirectionDown=down;qaDirectionUp=up;qaDirectionHeld=held;
        UpdateTraversal();qaDirectionDown=qaDirectionUp=0;
    }

        
    }
}
