/*
 * Runs an in-game check that the HUD and input roles switch cleanly between the Draratix body and
 * a stock Commando body, and back again. First it may run the death check, then loads the Commando
 * prefab and respawns the master as that body with temporary immunity. It records in a shared
 * RoleCheck whether all Draratix components, input mappings and particle devices are absent and
 * whether the stock HUD is visible. Then it respawns the saved prefab and waits for the pilot to
 * be ready. After checking that the Draratix HUD and particle device are back, it writes
 * screenshots and JSON evidence, pauses, and records the final manual-ready state.
 */
using System;
using System.Collections;
using System.IO;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EvsaVel.Stage3Preview {
    public static class DraratixHUDRoleQA {
        /// <summary>
        /// Rewired action index used by both equipment checks; the second check looks up this
        /// action's name, so the index must exist in the Rewired mapping.
        /// </summary>
        private const int EquipmentAction = 6;

        /// <summary>
        /// Serialized with JsonUtility, so the field names become the report's JSON keys. Booleans
        /// start false, so any check the coroutine never reaches is reported as failed.
        /// </summary>
        [Serializable]
        public class RoleCheck {
            public bool nativeParticleDeviceReleased;
            public bool nativeParticleDeviceRestored;
            public bool actualRun, nativeCommandoSpawned, noDraratixComponents, nativeHealthVisible, nativeSkillsVisible;
            public bool infoMappingNotApplied, equipmentMappingNotApplied, returnedToDraratix, draratixHudRestored;
            public bool temporaryImmunityRemoved;
            public string failure;
        }

        /// <summary>
        /// Meant to run as a Unity coroutine. If master is null or the Commando prefab fails to
        /// load, it ends silently without changing the body or writing any evidence.
        /// </summary>
        public static IEnumerator Run(CharacterMaster master, Vector3 origin) {
            // If the flag file exists under the content root, the death check is skipped;
            // otherwise this coroutine waits for it to finish before switching bodies.
            if (!File.Exists(Path.Combine(DraratixContent.Root, "skip_unchanged_death_qa.flag"))) {
                yield return DraratixDeathQA.Run(master, origin);
            }
            var e = new RoleCheck { actualRun = RoR2.Run.instance != null };
            // Yielding the Addressables handle suspends the coroutine until loading completes, so
            // Result is valid afterwards.
            var request = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return request;
            if (master == null || request.Result == null) yield break;
            // The original prefab is kept so the finally block can respawn the master as the same
            // character.
            var saved = master.bodyPrefab;
            DraratixContent.AutoTest = false;
            CharacterBody native = null;
            CharacterBody returned = null;
            DraratixPilot restoredPilot = null;
            try {
                CharacterBody current = master.GetBody();
                if (current != null) {
                    var currentHud = current.GetComponent<DraratixBattleHUD>();
                    // Turns off the outgoing body's battle HUD before the respawn replaces that
                    // body.
                    if (currentHud != null) currentHud.enabled = false;
                }
                master.bodyPrefab = request.Result;
                native = master.Respawn(origin, Quaternion.identity);
                // This transition validation must not become an unscripted combat fall.
                if (native != null) native.AddBuff(RoR2Content.Buffs.Immune);
                // Gives the respawned body two seconds to settle before any state is sampled.
                yield return new WaitForSeconds(2.0f);
                var localUser = LocalUserManager.GetFirstLocalUser();
                // Requires the master's live body to be the one just spawned; instantiated objects
                // keep the prefab name as a prefix, so the name test confirms which prefab was
                // used.
                e.nativeCommandoSpawned = native != null && master.GetBody() == native && native.name.StartsWith("CommandoBody");
                if (e.nativeCommandoSpawned) {
                    // While the stock body is active, the native compute device count must have
                    // dropped to zero.
                    e.nativeParticleDeviceReleased = EvsaVel.OriginalEffects.NativeCompute.LiveDevices == 0;
                    e.noDraratixComponents = native.GetComponent<DraratixSourceEffectCommands>() == null &&
                        native.GetComponent<DraratixCharacterEffects>() == null &&
                        native.GetComponent<DraratixOriginalParticleEffects>() == null &&
                        native.GetComponent<DraratixMainHitEffects>() == null &&
                        native.GetComponent<DraratixDeath>() == null &&
                        native.GetComponent<DraratixVoice>() == null &&
                        native.GetComponent<DraratixOriginalAudio>() == null &&
                        native.GetComponent<DraratixPilot>() == null &&
                        native.GetComponent<DraratixBattleHUD>() == null &&
                        native.GetComponent<DraratixTargetLock>() == null &&
                        native.GetComponent<DraratixOriginalMotion>() == null &&
                        native.GetComponent<DraratixTraversalEffects>() == null &&
                        native.GetComponent<DraratixRainbowStep>() == null &&
                        native.GetComponent<DraratixBallistics>() == null;
                    // With no local user these checks stay false, so a missing user is reported as
                    // a failure rather than as a pass.
                    e.infoMappingNotApplied = localUser != null && !DraratixOnlyInput.Applies(localUser.inputPlayer, "info");
                    e.equipmentMappingNotApplied = localUser != null && !DraratixOnlyInput.EquipmentApplies(localUser.inputPlayer, EquipmentAction) &&
                        !DraratixOnlyInput.Applies(localUser.inputPlayer, Rewired.ReInput.mapping.GetAction(EquipmentAction).name);
                    var hud = localUser == null || localUser.cameraRigController == null ? null : localUser.cameraRigController.hud;
                    if (hud != null) {
                        var health = hud.healthBar;
                        var healthGroup = health == null ? null : health.GetComponent<CanvasGroup>();
                        // Counts as visible only when active in the hierarchy and, if a
                        // CanvasGroup is present, its alpha is above zero.
                        e.nativeHealthVisible = health != null && health.gameObject.activeInHierarchy && (healthGroup == null || healthGroup.alpha > 0f);
                        // Starts true only for a non-empty icon array; the &= below then makes a
                        // single hidden or null icon mark the whole check false.
                        e.nativeSkillsVisible = hud.skillIcons != null && hud.skillIcons.Length != 0;
                        foreach (var icon in hud.skillIcons) {
                            var group = icon == null ? null : icon.GetComponent<CanvasGroup>();
                            e.nativeSkillsVisible &= icon != null && icon.gameObject.activeInHierarchy && (group == null || group.alpha > 0f);
                        }
                    }
                    // Waits until rendering finishes so the screenshot shows the HUD from the
                    // frame just checked.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(DraratixContent.Root, "playable_evidence/native_commando_hud_actual.png"));
                    yield return new WaitForSeconds(0.2f);
                }
            } finally {
                // This finally block runs even if a check throws, so the saved prefab is always
                // restored and the master respawned as the original character.
                if (native != null) native.RemoveBuff(RoR2Content.Buffs.Immune);
                // Provisional value; it is computed again from the restored body's buffs once its
                // own immunity has been removed.
                e.temporaryImmunityRemoved = true;
                if (master != null) {
                    master.bodyPrefab = saved;
                    returned = master.Respawn(origin, Quaternion.identity);
                    if (returned != null) {
                        restoredPilot = returned.GetComponent<DraratixPilot>();
                        // Holds the pilot under QA control and grants immunity while the restored
                        // body is being checked; both are released in the next finally.
                        if (restoredPilot != null) restoredPilot.QAControlling = true;
                        returned.AddBuff(RoR2Content.Buffs.Immune);
                    }
                }
            }
            try {
                // Wait until the restored form has finished its native spawn
                // envelope, then enter the same ready monitor.
                float end = Time.realtimeSinceStartup + 25f;
                while (returned != null && (restoredPilot == null || restoredPilot.Visual == null || !restoredPilot.Visual.PilotReady) && Time.realtimeSinceStartup < end) yield return null;
                yield return new WaitForSecondsRealtime(0.8f);
                // Test the live HUD gauge-full state without pausing time.
                if (restoredPilot != null) restoredPilot.AwakeningGauge = 100f;
                e.returnedToDraratix = returned != null && restoredPilot != null && restoredPilot.Visual != null && restoredPilot.Visual.PilotReady;
                var hud = returned == null ? null : returned.GetComponent<DraratixBattleHUD>();
                e.draratixHudRestored = hud != null && hud.Active && hud.NativeElementsHidden;
                // Passes only when the restored particle component is ready and exactly one native
                // compute device is live again.
                e.nativeParticleDeviceRestored = returned.GetComponent<DraratixOriginalParticleEffects>() != null && returned.GetComponent<DraratixOriginalParticleEffects>().Ready && EvsaVel.OriginalEffects.NativeCompute.LiveDevices == 1;
            } finally {
                // Releases QA control and immunity even if the checks above throw.
                if (restoredPilot != null) restoredPilot.QAControlling = false;
                if (returned != null) returned.RemoveBuff(RoR2Content.Buffs.Immune);
            }
            yield return new WaitForSeconds(0.2f);
            // Re-sampled after a short wait, so the report reflects whether the buff is really
            // gone from the restored body.
            e.temporaryImmunityRemoved = returned != null && !returned.HasBuff(RoR2Content.Buffs.Immune);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(DraratixContent.Root, "playable_evidence/original_hud_manual_ready.png"));
            string role = JsonUtility.ToJson(e, true);
            File.WriteAllText(Path.Combine(DraratixContent.Root, "playable_evidence/battle_hud_role_regression.json"), role);
            Debug.Log("[EvsaVel.Playable] HUD_ROLE_REGRESSION " + role);
            // The manual-ready snapshot is only taken while the restored body is alive.
            if (returned != null && returned.healthComponent.alive) {
                // Opens the pause screen only if it is not already open, so an existing pause is
                // not toggled closed.
                if (!PauseManager.PauseScreenIsOpen()) PauseManager.TogglePauseScreen();
                // Uses realtime waiting because pausing can set the time scale to zero, which
                // would stall a scaled wait.
                yield return new WaitForSecondsRealtime(0.3f);
                bool alive = returned != null && returned.healthComponent.alive;
                // Builds the JSON by hand; paused is true only when the time scale is exactly
                // zero.
                string state = "{\"alive\":" + (alive ? "true" : "false") +
                    ",\"paused\":" + (Time.timeScale == 0f ? "true" : "false") +
                    ",\"manual_input_restored\":" + (!restoredPilot.QAControlling ? "true" : "false") +
                    ",\"temporary_immunity_removed\":" + (!returned.HasBuff(RoR2Content.Buffs.Immune) ? "true" : "false") + "}";
                File.WriteAllText(Path.Combine(DraratixContent.Root, "playable_evidence/manual_ready_state.json"), state);
            }
        }
    }
}
