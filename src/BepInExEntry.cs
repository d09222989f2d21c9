/*
 * Acts as the plugin's entry point, run through BepInEx as a Unity component. Awake clamps config
 * values into static tuning fields and resolves the content root. If that fails, it stops setup
 * and OnGUI shows the error instead. Otherwise it installs the subsystems, reads marker files to
 * pick QA scopes and sets AutoTest before registering the content pack. When AutoTest is set, the
 * Start coroutine waits for the catalogs and local user, opens a private classic run, selects this
 * survivor and starts it. OnDestroy disposes what Awake installed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using KinematicCharacterController;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    [BepInPlugin("local.evsavel.playablepreview", "EvsaVel Playable Prototype", "0.13.57")]
    [BepInProcess("Risk of Rain 2.exe")] [DefaultExecutionOrder(-32000)]
    public sealed class BepInExEntry : BaseUnityPlugin
    {
        /// <summary>
        /// Stays null unless content-root resolution throws in Awake; once set, OnGUI draws the
        /// error box on every GUI pass.
        /// </summary>
        string startupFailure;
        void OnGUI()
        {
            if (startupFailure == null) return;
            // Width is the smaller of 820 and the screen width minus 30 pixels of margin, so a
            // 640-wide screen gets a 610-wide box.
            var style=new GUIStyle(GUI.skin.box){wordWrap=true,fontSize=16}; GUI.Box(new Rect(15,15,Mathf.Min(820,Screen.width-30),140),"重武装 EW 0.13.57 资源初始化失败：\n"+startupFailure,style);
        }
        void Awake()
        {
            // Each bound value is clamped before it is stored, so an out-of-range entry is pulled
            // into range silently: a window of 0.3 becomes 0.25.
            DraratixStepTapState.Window=Mathf.Clamp(Config.Bind("Controls","StepDoubleTapWindow",.18f,"Draratix-only deliberate step double-tap window in seconds; not an original source constant.").Value,.1f,.25f);
            DraratixStepTapState.MaximumFirstHold=Mathf.Clamp(Config.Bind("Controls","StepFirstTapMaxHold",.12f,"First direction press must be released quickly for step recognition; long steering holds do not arm step.").Value,.05f,.18f);
            // Clamp01 keeps both volumes within 0..1, where 0 mutes.
            DraratixVoiceAssets.Volume=Mathf.Clamp01(Config.Bind("Audio","OriginalVoiceVolume",.8f,"Draratix-only original pilot voice volume; zero mutes pilot dialogue.").Value);
            DraratixOriginalAudio.Volume=Mathf.Clamp01(Config.Bind("Audio","OriginalSfxVolume",.65f,"Draratix-only original weapon and mechanical audio volume; zero mutes these clips.").Value);
            DraratixContent.BoostDoubleTapWindow=Mathf.Clamp(Config.Bind("Controls","BoostDoubleTapWindow",.38f,"Draratix-only BD double-tap tolerance in seconds. RoR2 input adapter, not an asserted original value.").Value,.12f,.6f);
            // The plugin assembly's folder is where the one-shot marker files below are looked
            // for.
            DraratixRuntimeFiles.PluginRoot=Path.GetDirectoryName(Info.Location);
            // On failure, Awake returns here: no subsystem is installed, no marker is read and no
            // content pack provider is registered.
            try{DraratixContent.Root=DraratixEmbeddedResources.Resolve(DraratixRuntimeFiles.PluginRoot);}
            catch(Exception error){startupFailure=error.Message;Logger.LogError(error);return;}
            // Runs after Root is assigned because it and Verify both take that root.
            DraratixRuntimeFiles.Initialize(DraratixContent.Root);
            OriginalFriction.Verify(DraratixContent.Root);
            // Each Install here is paired with a Dispose call in OnDestroy.
            DraratixOnlyInput.Install();
            DraratixNetwork.Install();
            DraratixGroundWeaponSafety.Install();
            DraratixItemStock.Install();
            // Only whether the marker file exists matters, not its contents.
            bool shaderOnly=File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"shader_compat_probe_once.flag"));
            if(shaderOnly){DraratixShaderCompatQA.Install();File.WriteAllText(Path.Combine(DraratixContent.Root,"skip_unchanged_death_qa.flag"),"Shader-only QA; unchanged death suites omitted.");}
            // Any one of these plugin-root markers selects the common transition scope.
            bool commonTransitions=File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"dust_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"lighting_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"effects_final_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_material_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"original_post_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"character_routes_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"character_effects_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_flight_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_impact_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_particle_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"missile_fx_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_axis_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_start_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_flow_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_turn_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_release_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_normal_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_transition_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"reaction_traversal_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"weak_reaction_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"complete_transitions_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"run_stop_probe_once.flag"))||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"common_transitions_probe_once.flag"));
            if(commonTransitions)File.WriteAllText(Path.Combine(DraratixContent.Root,"skip_unchanged_death_qa.flag"),"Common transition scope.");
            // The skip flag is rewritten at each scope, so the last write wins: with a common
            // marker present both writes run, and the file ends as "Native weapon transition
            // scope."
            bool nativeTransitions=commonTransitions||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_transition_probe_once.flag"));
            if(nativeTransitions)File.WriteAllText(Path.Combine(DraratixContent.Root,"skip_unchanged_death_qa.flag"),"Native weapon transition scope.");
            // Shader-only and every transition scope imply the self-contained model mode, which
            // forces AutoTest on.
            bool selfModel=shaderOnly||nativeTransitions||File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"selfcontained_model_probe_once.flag"));
            // AutoTest can also come from a one-shot flag, but that flag is read from the content
            // root, not the plugin root.
            DraratixContent.AutoTest=selfModel||File.Exists(Path.Combine(DraratixContent.Root,"auto_start_playable_once.flag"));
            // A flag-only auto start renames its flag into playable_evidence with a millisecond
            // timestamp, so the next launch does not auto-start again. Marker-driven modes leave
            // their markers in place.
            if(DraratixContent.AutoTest&&!selfModel)File.Move(Path.Combine(DraratixContent.Root,"auto_start_playable_once.flag"),Path.Combine(DraratixContent.Root,"playable_evidence/auto_start.consumed_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")));
            // The delegate adds a fresh DraratixContent each time the content manager collects
            // providers.
            ContentManager.collectContentPackProviders+=delegate(ContentManager.AddContentPackProviderDelegate add){add(new DraratixContent());};
        }
        void OnApplicationQuit()
        {
            // Sets the shared quitting flag, then records whether the sound engine was still
            // initialized at that moment.
            DraratixRuntimeFiles.Quitting=true;
            File.WriteAllText(DraratixRuntimeFiles.EvidencePath("audio_quit_guard.json"),"{\"quitting\":true,\"engine_initialized_at_guard\":"+(AkSoundEngine.IsInitialized()?"true":"false")+"}");
            Debug.Log("[EvsaVel] AUDIO_QUIT_NATIVE_TEARDOWN_DEFERRED");
        }
        void OnDestroy()
        {
            DraratixNetwork.Dispose(); DraratixNativeLighting.Dispose(); DraratixEffectPostScene.Clear(); DraratixEffectCamera.DisposeAssets(); DraratixNativeMainMaterial.Dispose(); DraratixOriginalPostMaterial.Dispose(); DraratixShaderCompatQA.Dispose(); DraratixAudioAssets.Dispose(); DraratixOnlyInput.Dispose(); DraratixGroundWeaponSafety.Dispose(); DraratixItemStock.Dispose();
        }
        /// <summary>
        /// Runs as a coroutine. It does nothing unless Awake enabled AutoTest.
        /// </summary>
        IEnumerator Start()
        {
            if(!DraratixContent.AutoTest)yield break;
            // Real time is used, so a paused timescale does not stall it. The loop polls every 0.5
            // s for up to 150 s, then logs and gives up.
            float deadline=Time.realtimeSinceStartup+150f;
            while(DraratixContent.Survivor==null||(int)BodyCatalog.FindBodyIndex("EvsaVelPreviewBody")==-1||RoR2.Console.instance==null||LocalUserManager.GetFirstLocalUser()==null)
            {if(Time.realtimeSinceStartup>deadline){Logger.LogError("Playable catalog timeout");yield break;}yield return new WaitForSecondsRealtime(.5f);}
            // Waits a further 4 s before switching game mode.
            yield return new WaitForSecondsRealtime(4f);
            RoR2.Console.instance.SubmitCmd((NetworkUser)null,"transition_command \"gamemode ClassicRun; host 0;\"",false);
            // Allows a second 90 s budget for the pregame controller and the local network user to
            // appear.
            deadline=Time.realtimeSinceStartup+90f;
            while(PreGameController.instance==null||LocalUserManager.GetFirstLocalUser().currentNetworkUser==null){if(Time.realtimeSinceStartup>deadline){Logger.LogError("Private pregame timeout");yield break;}yield return new WaitForSecondsRealtime(.5f);}
            // The survivor preference is set before the 3 s pause and the run-start command.
            LocalUserManager.GetFirstLocalUser().currentNetworkUser.SetSurvivorPreferenceClient(DraratixContent.Survivor);
            yield return new WaitForSecondsRealtime(3f);
            RoR2.Console.instance.SubmitCmd((NetworkUser)null,"pregame_start_run",false);
        }
    }
}
