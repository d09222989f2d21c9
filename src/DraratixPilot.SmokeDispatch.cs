/*
 * Runs one automated in-game check per launch, chosen by marker files on disk. The Smoke coroutine
 * first waits for the body to land outside any vehicle and stores that foot position in qaSafeFoot
 * and qaSafeFootReady. It then tests flag files in a fixed order. The first match deletes its
 * one-shot flag and yields the listed smoke coroutines in sequence; some branches then start
 * DraratixCharacterFinalQA or DraratixHUDRoleQA on the BepInExEntry object with Body.master and
 * qaSafeFoot. When no flag matches, a controlled move, jump, fire, skill and awakening pass writes
 * JSON evidence, diagnostics and a screenshot.
 */
using KinematicCharacterController;
using RoR2;
using RoR2.Audio;
using RoR2.CameraModes;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.UI;
using UnityEngine.Serialization;
using MonoMod.RuntimeDetour;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Each step is yielded, so Unity runs it as a nested coroutine and the next step starts
        /// only after it finishes. Every branch ends with yield break, so at most one branch runs
        /// per call. Any other flags present stay on disk and are picked up on a later launch, in
        /// the order they are checked here.
        /// </summary>
        IEnumerator Smoke()
        {
            // The 35 second deadline bounds the settle wait. The loop ends once the body is
            // grounded with no vehicle, or when time runs out. For example, a body still in its
            // pod at 35 s does not block the tests; the fallback records that case in no_pod.
            float deadline=Time.time+35f;
            while((Body.currentVehicle!=null||!Body.characterMotor.isGrounded)&&Time.time<deadline)yield return null;
            // A further second passes before the foot position is read, so qaSafeFoot is taken at
            // least one second after landing or timeout.
            yield return new WaitForSeconds(1f);
            // The foot is captured before any probe moves the body and is later handed to the QA
            // runs. The ready flag is set in the same step, so position and flag change together.
            qaSafeFoot = Body.footPosition; qaSafeFootReady = true;
            // Deleting the one-shot flag before any probe runs keeps this branch from repeating on
            // the next launch, even if a probe stops partway. The sub-flags inside are only read,
            // never deleted, so they keep selecting the same variant each time the one-shot flag
            // is recreated.
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"dust_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"dust_probe_once.flag"));
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_visual_057.flag")))
                {
                    // bd_visual_057 takes priority over every other dust sub-flag and runs
                    // BDVisualSmoke alone.
                    yield return BDVisualSmoke(); yield break;
                }
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"step_only.flag")))
                {
                    // The source-step probe runs before the rainbow-step probe.
                    // all_graphs_after_step appends CharacterEffectsSmoke(false) after both.
                    yield return SourceStepSmoke();
                    yield return RainbowStepSmoke();
                    if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"all_graphs_after_step.flag"))) yield return CharacterEffectsSmoke(false);
                    yield break;
                }
                // These three flags are checked in this order, so if several exist only the first
                // applies. cancel_056 runs MainStartupSmoke first and weapons_056 runs
                // SourceWeaponSmoke first; all three end with CancelRepairSmoke.
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"cancel_frame_056.flag"))){yield return CancelRepairSmoke();yield break;}
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"cancel_056.flag"))){yield return MainStartupSmoke();yield return CancelRepairSmoke();yield break;}
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"weapons_056.flag"))){yield return SourceWeaponSmoke();yield return CancelRepairSmoke();yield break;}
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"complete_056.flag")))
                {
                    // complete_056 chains nine probes. It ends with the same SourceWeaponSmoke and
                    // CancelRepairSmoke pair that weapons_056 runs.
                    yield return NetworkIntegrationSmoke();
                    yield return TargetHoldSmoke();
                    yield return AssistSmoke();
                    yield return ControllersSmoke();
                    yield return BlastCrowdSmoke();
                    yield return SphericalBlastSmoke();
                    yield return MainMaterialSmoke();
                    yield return SourceWeaponSmoke();
                    yield return CancelRepairSmoke();
                    yield break;
                }
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"integration_only.flag")))
                {
                    // integration_only runs the first three probes of the complete_056 chain.
                    yield return NetworkIntegrationSmoke();yield return TargetHoldSmoke();yield return AssistSmoke();yield break;
                }
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"controllers_only.flag")))
                {
                    // controllers_only runs probes four to six of that chain. controllers_full
                    // adds CharacterEffectsSmoke(false) after them.
                    yield return ControllersSmoke();yield return BlastCrowdSmoke();yield return SphericalBlastSmoke();
                    if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"controllers_full.flag"))) yield return CharacterEffectsSmoke(false);
                    yield break;
                }
                // DepthWriteSmoke is invoked without yield, before the depth_only check, so
                // depth_only ends the branch right after it.
                DepthWriteSmoke();
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"depth_only.flag"))) yield break;
                // The default dust sequence is dust, spherical blast, then
                // CharacterEffectsSmoke(true), followed by the final QA below.
                yield return DustSmoke();
                yield return SphericalBlastSmoke();
                yield return CharacterEffectsSmoke(true);
                // If no active BepInExEntry exists, FindObjectOfType returns null and the final QA
                // is skipped without notice. Starting the QA on that object makes the object run
                // it, and yielding the returned Coroutine makes Smoke wait until it finishes.
                var root=FindObjectOfType<BepInExEntry>();
                if(root!=null)yield return root.StartCoroutine(DraratixCharacterFinalQA.Run(Body.master,qaSafeFoot));
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"lighting_probe_once.flag")))
            {
                // lighting_aggregate is only read, not deleted. When present it adds character
                // effects and the final QA after LightingSmoke.
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"lighting_probe_once.flag"));
                yield return LightingSmoke();
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"lighting_aggregate.flag")))
                {
                    yield return CharacterEffectsSmoke(false);
                    var finalRoot=FindObjectOfType<BepInExEntry>();
                    if(finalRoot!=null)yield return finalRoot.StartCoroutine(DraratixCharacterFinalQA.Run(Body.master,qaSafeFoot));
                }
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"effects_final_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"effects_final_probe_once.flag"));
                // Both mode flags are read but left on disk. visualOnly wins over bridgeOnly when
                // choosing probes: with both present, only the three visual probes run. For
                // example, bridgeOnly alone runs EffectsFinalSmoke(true) and skips the QA.
                bool bridgeOnly=File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"effects_bridge_only.flag"));
                bool visualOnly=File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"effects_visual_only.flag"));
                if(visualOnly){
                    yield return MainMaterialSmoke();
                    yield return RainbowStepSmoke();
                    yield return SphericalBlastSmoke();
                } else {
                    yield return EffectsFinalSmoke(bridgeOnly);
                }
                // The final QA runs only when neither mode flag exists.
                if(!bridgeOnly && !visualOnly)
                {
                    var root=FindObjectOfType<BepInExEntry>();
                    if(root!=null)yield return root.StartCoroutine(DraratixCharacterFinalQA.Run(Body.master,qaSafeFoot));
                }
                yield break;
            }
            // From here most branches follow one pattern: delete the one-shot flag, yield one or
            // more probes, then stop.
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_material_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_material_probe_once.flag"));
                yield return MainMaterialSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"original_post_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"original_post_probe_once.flag"));
                yield return OriginalPostRenderSmoke();
                yield break;
            }
            // This is the only branch that finishes with DraratixHUDRoleQA instead of
            // DraratixCharacterFinalQA, after CharacterEffectsSmoke(true).
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"character_routes_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"character_routes_probe_once.flag"));
                yield return CharacterEffectsSmoke(true);
                var root=FindObjectOfType<BepInExEntry>();
                if(root!=null)yield return root.StartCoroutine(DraratixHUDRoleQA.Run(Body.master,qaSafeFoot));
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"character_effects_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"character_effects_probe_once.flag"));
                // This branch uses the false argument, followed by the usual final QA.
                yield return CharacterEffectsSmoke(false);
                var root=FindObjectOfType<BepInExEntry>();
                if(root!=null)yield return root.StartCoroutine(DraratixCharacterFinalQA.Run(Body.master,qaSafeFoot));
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_flight_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_flight_probe_once.flag"));
                yield return OriginalFlightSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_impact_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_impact_probe_once.flag"));
                yield return OriginalImpactSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_particle_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_particle_probe_once.flag"));
                yield return OriginalParticleSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"missile_fx_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"missile_fx_probe_once.flag"));
                yield return MissileEffectsSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_axis_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_axis_probe_once.flag"));
                yield return MainAxisSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_start_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"main_start_probe_once.flag"));
                yield return MainStartupSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_flow_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_flow_probe_once.flag"));
                yield return BDFlowSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_turn_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_turn_probe_once.flag"));
                yield return BDTurnSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_release_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_release_probe_once.flag"));
                yield return BDReleaseSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_normal_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_normal_probe_once.flag"));
                // bd_normal runs BDSpeedSmoke first, then the same transition probe that
                // bd_transition runs alone.
                yield return BDSpeedSmoke();
                yield return BDDirectionalTransitionSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_transition_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"bd_transition_probe_once.flag"));
                yield return BDDirectionalTransitionSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"reaction_traversal_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"reaction_traversal_probe_once.flag"));
                yield return ReactionTraversalSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"weak_reaction_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"weak_reaction_probe_once.flag"));
                yield return WeakReactionTimelineSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"complete_transitions_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"complete_transitions_probe_once.flag"));
                yield return CompleteTransitionsSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"run_stop_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"run_stop_probe_once.flag"));
                yield return RunStopSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"common_transitions_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"common_transitions_probe_once.flag"));
                // The recheck flag is also one-shot and is consumed here, switching this run to
                // CommonFixtureSmoke. A recheck flag without common_transitions_probe_once is
                // never read.
                if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"common_fixture_recheck_once.flag")))
                {
                    File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"common_fixture_recheck_once.flag"));
                    yield return CommonFixtureSmoke();
                }
                else
                {
                    yield return CommonTransitionsSmoke();
                }
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_transition_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"native_transition_probe_once.flag"));
                yield return NativeTransitionsSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"shader_compat_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"shader_compat_probe_once.flag"));
                yield return ShaderCompatSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixRuntimeFiles.PluginRoot,"selfcontained_model_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixRuntimeFiles.PluginRoot,"selfcontained_model_probe_once.flag"));
                yield return SelfContainedModelSmoke();
                yield break;
            }
            // From this flag on, paths are built from DraratixContent.Root instead of
            // DraratixRuntimeFiles.PluginRoot, so these flags must sit under that root.
            if(File.Exists(Path.Combine(DraratixContent.Root,"portable_model_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"portable_model_probe_once.flag"));
                yield return PortableModelSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"equipment_ctrl_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"equipment_ctrl_probe_once.flag"));
                yield return EquipmentCtrlSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"hud_layout_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"hud_layout_probe_once.flag"));
                // hud_layout runs SphericalBlastSmoke before HUDLayoutSmoke.
                yield return SphericalBlastSmoke();
                yield return HUDLayoutSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"sphere_blast_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"sphere_blast_probe_once.flag"));
                yield return SphericalBlastSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"main_color_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"main_color_probe_once.flag"));
                yield return MainColorSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"input_pose_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"input_pose_probe_once.flag"));
                yield return InputPoseSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"step_repeat_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"step_repeat_probe_once.flag"));
                yield return StepRepeatSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"main_hit_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"main_hit_probe_once.flag"));
                yield return MainHitSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"carry_spatial_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"carry_spatial_probe_once.flag"));
                // carry_spatial chains three probes in this order.
                yield return CarrySpatialSmoke();
                yield return StepRecoverySmoke();
                yield return MainSourceSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"moon_vertical_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"moon_vertical_probe_once.flag"));
                yield return MoonVerticalSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"moon_drift_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"moon_drift_probe_once.flag"));
                yield return MoonDriftSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"moon_startup_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"moon_startup_probe_once.flag"));
                yield return MoonStartupSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"moving_k_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"moving_k_probe_once.flag"));
                yield return MovingKCarrySmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"weapon_carry_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"weapon_carry_probe_once.flag"));
                yield return WeaponCarrySmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"i_chain_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"i_chain_probe_once.flag"));
                yield return IChainSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"ground_stock_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"ground_stock_probe_once.flag"));
                yield return GroundStockSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"items_only_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"items_only_probe_once.flag"));
                yield return ItemHomingSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"ni_items_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"ni_items_probe_once.flag"));
                // ni_items runs NIStageSmoke before the same ItemHomingSmoke that items_only runs
                // alone.
                yield return NIStageSmoke();
                yield return ItemHomingSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"main_feel_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"main_feel_probe_once.flag"));
                yield return MainFeelSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"ni_motion_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"ni_motion_probe_once.flag"));
                yield return NeutralIMotionSmoke();
                yield break;
            }
            // DraratixSourceWeapons.Load runs before the first probe here and in the handling,
            // voice, hud and combat branches.
            if(File.Exists(Path.Combine(DraratixContent.Root,"charge_death_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"charge_death_probe_once.flag"));DraratixSourceWeapons.Load();yield return HandlingSmoke();yield return SourceChargeSmoke();yield break;}
            // The death flag is only consumed, so no probe runs and the controlled smoke test is
            // skipped.
            if(File.Exists(Path.Combine(DraratixContent.Root,"death_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"death_probe_once.flag"));yield break;}
            // handling repeats the charge_death pair and adds VoiceCoverageSmoke.
            if(File.Exists(Path.Combine(DraratixContent.Root,"handling_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"handling_probe_once.flag"));DraratixSourceWeapons.Load();yield return HandlingSmoke();yield return SourceChargeSmoke();yield return VoiceCoverageSmoke();yield break;}
            // voice_coverage runs VoiceSmoke first; voice_probe runs VoiceSmoke alone.
            if(File.Exists(Path.Combine(DraratixContent.Root,"voice_coverage_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"voice_coverage_probe_once.flag"));DraratixSourceWeapons.Load();yield return VoiceSmoke();yield return VoiceCoverageSmoke();yield break;}
            if(File.Exists(Path.Combine(DraratixContent.Root,"voice_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"voice_probe_once.flag"));DraratixSourceWeapons.Load();yield return VoiceSmoke();yield break;}
            if(File.Exists(Path.Combine(DraratixContent.Root,"melee_inertia_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"melee_inertia_probe_once.flag"));yield return InertiaLockSmoke();yield return BackMeleeSmoke();yield break;}
            if(File.Exists(Path.Combine(DraratixContent.Root,"camera_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"camera_probe_once.flag"));yield return PresentationSmoke();yield break;}
            // hud runs four probes in sequence after loading weapons; its audio probe takes a
            // different argument from the one in the fallback.
            if(File.Exists(Path.Combine(DraratixContent.Root,"hud_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"hud_probe_once.flag"));DraratixSourceWeapons.Load();yield return AssistSmoke();yield return OriginalAudioSmoke("");yield return PresentationSmoke();yield return BattleHUDSmoke();yield break;}
            if(File.Exists(Path.Combine(DraratixContent.Root,"weapon_probe_once.flag"))){File.Delete(Path.Combine(DraratixContent.Root,"weapon_probe_once.flag"));yield return SourceWeaponSmoke();yield break;}
            if(File.Exists(Path.Combine(DraratixContent.Root,"contact_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"contact_probe_once.flag"));
                // contact runs four probes: speed, main, contact transition, then side motion.
                yield return BDSpeedSmoke();yield return BDMainSmoke(); yield return ContactTransitionSmoke(); yield return SideMotionSmoke(); yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"repair_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"repair_probe_once.flag"));
                yield return HomingRepairSmoke();
                yield return CancelRepairSmoke();
                yield break;
            }
            if(File.Exists(Path.Combine(DraratixContent.Root,"combat_probe_once.flag")))
            {
                File.Delete(Path.Combine(DraratixContent.Root,"combat_probe_once.flag"));
                DraratixSourceWeapons.Load();
                // combat loads weapons, then runs the warhead impact, sustained blast and assist
                // probes.
                yield return WarheadImpactProbe();
                yield return SustainedBlastSmoke();
                yield return AssistSmoke();
                yield break;
            }
            // This is the fallback controlled test. start, maxY and maxUp are baselines for the
            // jump check, and initial holds the round count so only rounds fired during this test
            // are counted.
            Vector3 start=transform.position;float maxY=start.y,maxUp=0;bool leftGround=false;int initial=Rounds;
            // Movement is requested for 1.4 s together with a jump and continuous fire. Sampling
            // below runs 1.5 s, covering the movement window plus 0.1 s.
            qaMoveUntil=Time.time+1.4f;jumpRequested=true;qaFire=true;
            // Grounding is captured before any frame of sampling and becomes grounded_at_start.
            bool grounded=Body.characterMotor.isGrounded;float end=Time.time+1.5f;
            // Each frame keeps the highest y position and the highest upward velocity seen.
            // leftGround latches true after any airborne frame.
            while(Time.time<end){maxY=Mathf.Max(maxY,transform.position.y);maxUp=Mathf.Max(maxUp,Body.characterMotor.velocity.y);leftGround|=!Body.characterMotor.isGrounded;yield return null;}
            // Fire, movement and jump inputs are released so the later skill measurements start
            // from rest.
            qaFire=false;Body.inputBank.moveVector=Vector3.zero;Body.inputBank.jump.PushState(false);
            // Displacement is taken right after input release, before any skill runs, so distance
            // reflects only the walk and jump phase.
            Vector3 delta=transform.position-start;
            // Nothing is checked right after the secondary skill. The 0.7 s wait separates it from
            // the boost measurement.
            Body.skillLocator.secondary.ExecuteIfReady();
            yield return new WaitForSeconds(0.7f);
            Vector3 beforeBoost=transform.position;
            // One physics step and one frame pass before dashUntil is compared, so the utility
            // request has had a chance to set it.
            Body.skillLocator.utility.ExecuteIfReady();yield return new WaitForFixedUpdate();yield return null;
            // boost is true while the dash window opened by the utility skill is still running.
            bool boost=Time.time<dashUntil;
            yield return new WaitForSeconds(0.7f);
            // This is the straight-line distance over the 0.7 s after the utility skill, including
            // any other motion in that time.
            float boostDistance=Vector3.Distance(beforeBoost,transform.position);
            int subBefore=subAmmo;
            float barrageRequestedAt=Time.time;
            Body.skillLocator.special.ExecuteIfReady();yield return new WaitForFixedUpdate();yield return null;
            // A barrage counts only if exactly one sub round was spent, nextBarrage moved past the
            // request time, and the action name starts with "sub_". For example, 3 to 2 rounds,
            // nextBarrage 12.4 against a request at 12.0, and the name "sub_x" gives true;
            // unchanged ammo gives false.
            bool barrage=subAmmo==subBefore-1 && nextBarrage>barrageRequestedAt && SourceActionName!=null && SourceActionName.StartsWith("sub_",StringComparison.Ordinal);
            yield return new WaitForSeconds(1.5f);
            // The gauge is set to 100 right before activation, and Awakened is read immediately
            // afterward.
            AwakeningGauge=100f;ActivateAwakening();
            bool awakened=Awakened;
            // move_observed needs horizontal travel above 0.2: for example, a delta of (0.3, y,
            // 0.4) gives 0.5, which is true. jump_observed needs all three of an airborne frame,
            // peak upward velocity above 1, and a rise above 0.15; for example, a rise from 10.0
            // to 10.4 with peak 3 passes. rounds is the difference from the start count, while
            // missiles is the counter's value as read.
            var evidence=new SmokeEvidence{ready=true,move_observed=new Vector2(delta.x,delta.z).magnitude>0.2f,jump_observed=leftGround&&maxUp>1&&maxY-start.y>0.15f,left_ground=leftGround,max_up_velocity=maxUp,
                boost_distance=boostDistance,bullets_fired=Rounds>initial,missiles_fired=MissilesFired>0,boost_observed=boost,barrage_observed=barrage,awakening_observed=awakened,grounded_at_start=grounded,
                no_pod=Body.currentVehicle==null,dedicated_body=Body.name.StartsWith("EvsaVelPreviewBody"),real_stage=Run.instance!=null,body=Body.name,scene=UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,distance=new Vector2(delta.x,delta.z).magnitude,
                jump_height=maxY-start.y,rounds=Rounds-initial,missiles=MissilesFired};
            // The pretty-printed evidence and the diagnostics are written before the end-of-frame
            // wait that precedes the screenshot.
            File.WriteAllText(EvidencePath("controlled_smoke.json"),JsonUtility.ToJson(evidence,true));Visual.WritePilotDiagnostics(EvidencePath("visual_diagnostics.json"));yield return new WaitForEndOfFrame();
            // Unformatted JSON keeps the evidence on one log line behind the CONTROLLED_SMOKE
            // marker.
            ScreenCapture.CaptureScreenshot(EvidencePath("controlled_actual_screen.png"));Debug.Log("[EvsaVel.Playable] CONTROLLED_SMOKE "+JsonUtility.ToJson(evidence));
            // These two probes run after controlled_smoke.json is already written, so their
            // outcome does not change that file.
            yield return OriginalAudioSmoke("_preflight");
            yield return OriginalIntegrationSmoke();
        }
        /// <summary>
        /// When the component is disabled, four pending actions are cancelled or cleared in this
        /// order; CancelNeutralICost receives false.
        /// </summary>
        void OnDisable(){CancelOriginalBDRelease();ClearChargeInput();CancelNeutralICost(false);CancelBackMelee();}
    }
}
