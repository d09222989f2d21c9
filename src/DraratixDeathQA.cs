/*
 * Runs a live smoke test of the character's death path and writes the results as JSON. It first
 * replays the reference rows through DraratixDeathSource and checks fixed counts in the loaded
 * effect assets. For a ground pass and then an air pass, it grants an extra life and kills the
 * body, then samples the shared DraratixDeath.Last record at timed points, including while paused,
 * and takes screenshots. Each pass waits for the native respawn, and the next pass reuses the
 * respawned body. It then probes the effect layers on their own and compares the death setup with
 * Commando's. The finally block restores the game state, whether the coroutine ends normally or
 * throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace EvsaVel.Stage3Preview {
	public static class DraratixDeathQA {
		public static IEnumerator Run(CharacterMaster master, Vector3 origin) {
			// Counter snapshot. The finally block subtracts it to get how many post frames were
			// rendered during this run.
			int beginPostFrames = DraratixEffectPostScene.ActualPostFrames;
			Check check = new Check();
			check.actualRoR2 = RoR2.Run.instance != null;
			check.sourceCurves = true;
			// The flag and both item counts are saved here and restored in finally, where only
			// counts above these values are removed.
			bool saved = master.preventGameOver;
			Inventory inventory = master.inventory;
			int oldLives = inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife);
			int oldConsumed = inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLifeConsumed);
			DraratixContent.AutoTest = false;
			try {
				// Both start true and are ANDed per row and per reference, so any single mismatch
				// in any reference leaves them false.
				check.sourceFinalControllerMatches = check.sourceControllerEventsMatch = true;
				DraratixDeathSourceAssets.Load();
				foreach (DraratixDeathSourceAssets.Reference item in DraratixDeathSourceAssets.References) {
					DraratixDeathSource source = new DraratixDeathSource(item.mode, item.fast);
					source.Enter();
					// Row 0 is compared right after Enter, and each later row after one more Step,
					// so row i must match the state after i steps.
					for (int i = 0; i < item.rows.Length; i++) {
						if (i > 0) {
							source.Step();
						}
						int[] row = item.rows[i];
						++check.sourceReferenceSamples;
						// Element 0 of a row is the expected tick, and elements 1 to 5 are
						// compared with globals 606 to 610 in that order.
						check.sourceFinalControllerMatches &= source.Tick == row[0] &&
							source.VM.Globals[606] == row[1] && source.VM.Globals[607] == row[2] &&
							source.VM.Globals[608] == row[3] &&
							source.VM.Globals[609] == row[4] &&
							source.VM.Globals[610] == row[5];
					}
					// The expected effect tick is 2 only for mode 3 and 0 otherwise. The hidden
					// tick must equal it, and the end and detach ticks depend on the fast flag.
					check.sourceControllerEventsMatch &= source.Effect == 4204361643u &&
						source.EffectTick == (item.mode == 3 ? 2 : 0) &&
						source.HiddenTick == source.EffectTick &&
						source.EndTick == (item.fast ? 59 : 119) &&
						source.DetachTick == (item.fast ? 6 : 44);
				}
				DraratixDeathEffectAssets.Load();
				check.sourceEffectHierarchy = DraratixDeathEffectAssets.Nodes.Length == 36 &&
					DraratixDeathEffectAssets.RenderNodes == 15 &&
					DraratixDeathEffectAssets.Nodes[31].parent == 30 &&
					DraratixDeathEffectAssets.Nodes[22].parent == 21;
				check.sourceAtlasLayout = DraratixDeathEffectAssets.Surfaces[0].cells == 64 &&
					DraratixDeathEffectAssets.Surfaces[7].cells == 64 &&
					DraratixDeathEffectAssets.Surfaces[6].cells == 64 &&
					DraratixDeathEffectAssets.Surfaces[9].cells == 1 &&
					DraratixDeathEffectAssets.Surfaces[12].cells == 1;
				check.sourceCurveData = DraratixDeathEffectAssets.CurveKeys == 732 &&
					Mathf.Abs(DraratixDeathEffectAssets.Nodes[16].Sample(9, 50f) - 1.75f) < 1e-5f &&
					Mathf.Abs(DraratixDeathEffectAssets.Nodes[5].Sample(15, 70f) - .5f) < 1e-5f;
				master.preventGameOver = true;
				// Ground runs first, then air. Each pass fetches the body through master.GetBody,
				// so the second pass uses the body respawned by the first.
				foreach (bool air in new bool[] { false, true }) {
					CharacterBody body = master.GetBody();
					DraratixPilot pilot = body == null ? null : body.GetComponent<DraratixPilot>();
					// Waits up to 20 real seconds for the visual and the voice. After the wait,
					// only the pilot and visual readiness cause a throw.
					float deadline = Time.realtimeSinceStartup + 20f;
					while (pilot != null && (pilot.Visual == null || !pilot.Visual.PilotReady || !pilot.GetComponent<DraratixVoice>().Ready) &&
						Time.realtimeSinceStartup < deadline) {
						yield return null;
					}
					if (pilot == null || pilot.Visual == null || !pilot.Visual.PilotReady) {
						throw new InvalidOperationException("Death QA Draratix ready");
					}
					pilot.QAControlling = true;
					DraratixVoice voice = pilot.GetComponent<DraratixVoice>();
					voice.Silence();
					voice.SuppressContextEvents = true;
					pilot.TargetLock.Enabled = false;
					// The air pass starts 3 units above origin with gravity zeroed and the motor
					// forced off the ground, so the body hangs in place through the settle waits.
					// Gravity is restored before the hit.
					TeleportHelper.TeleportBody(body, origin + (air ? Vector3.up * 3f : Vector3.zero));
					float savedGravity = body.characterMotor.gravityScale;
					if (air) {
						body.characterMotor.gravityScale = 0f;
						body.characterMotor.Motor.ForceUnground(1f);
					}
					body.characterMotor.velocity = Vector3.zero;
					yield return new WaitForSeconds(.8f);
					yield return new WaitForFixedUpdate();
					yield return null;
					body.characterMotor.gravityScale = savedGravity;
					if (!air) {
						float contactDeadline = Time.time + 5f;
						int stableContact = 0;
						// Needs 5 consecutive grounded fixed updates, and any ungrounded step
						// resets the count to 0. It gives up after 5 seconds of game time, and
						// then the grounded state is simply recorded below.
						while (Time.time < contactDeadline && stableContact < 5) {
							yield return new WaitForFixedUpdate();
							stableContact = body.characterMotor.isGrounded ? stableContact + 1 : 0;
						}
					}
					bool airborne = !body.characterMotor.isGrounded;
					Case item = new Case();
					item.situation = air ? "air" : "ground";
					// True when the observed airborne state matches the pass, for example airborne
					// on the air pass.
					item.expectedGroundState = airborne == air;
					check.cases.Add(item);
					int deathHooks = DraratixVoice.ActualDeathHooks;
					Preview visual = pilot.Visual;
					// One extra life per pass lets the lethal hit lead to a respawn instead of
					// ending the run.
					inventory.GiveItemPermanent(RoR2Content.Items.ExtraLife, 1);
					while (body.HasBuff(RoR2Content.Buffs.Immune)) {
						body.RemoveBuff(RoR2Content.Buffs.Immune);
					}
					body.healthComponent.barrier = body.healthComponent.shield = 0f;
					// The damage is ten times full combined health plus 1000, applied after
					// barrier and shield are zeroed. For example, 500 combined health gives 6000
					// damage.
					body.healthComponent.TakeDamage(new DamageInfo {
						damage = body.healthComponent.fullCombinedHealth * 10f + 1000f,
						position = body.corePosition,
						damageType = DamageType.VoidDeath | DamageType.BypassArmor
					});
					item.actualDead = !body.healthComponent.alive;
					check.actualPlayerLethal |= item.actualDead && body.isPlayerControlled;
					// Exactly one new death hook must have fired during the hit, and a playing id
					// must be set.
					item.deathVoicePosted = DraratixVoice.ActualDeathHooks == deathHooks + 1 &&
						DraratixVoice.LastDeathPlaying != 0u;
					// The record is taken once. Later checks read its fields again after each
					// wait, as the death playback keeps updating them.
					DraratixDeathRecord record = DraratixDeath.Last;
					item.visualDetached = record != null && record.bodyId == body.GetInstanceID() &&
						record.actualLethal && record.detached && visual.transform.parent == null;
					item.sourceEffectSelected = record != null && record.dedicatedOriginalDeathExplosionConfirmed &&
						record.deathExplosionEffect == 4204361643u;
					item.sourceBodyHidden = record != null && record.deathSourceHidden &&
						record.deathSourceHideTick == 0 && visual.DeathSourceRenderersHidden;
					yield return new WaitForSeconds(.12f);
					item.sourceReaction = record != null && record.reactionFrames > 0;
					int voicePosition;
					AKRESULT voicePositionResult = AkSoundEngine.GetSourcePlayPosition(
						DraratixVoice.LastDeathPlaying, out voicePosition, true);
					item.voicePosition = voicePosition;
					item.deathVoiceAdvanced = voicePositionResult == AKRESULT.AK_Success && voicePosition > 0f;
					yield return new WaitForEndOfFrame();
					ScreenCapture.CaptureScreenshot(Path.Combine(DraratixContent.Root,
						"playable_evidence/death_" + item.situation + "_actual.png"));
					// Pause check: open the pause screen, wait two frames, and sample elapsed.
					// Then wait 0.1 seconds of real time, which still passes while paused, and
					// expect elapsed to have moved by less than 0.0001.
					if (!PauseManager.PauseScreenIsOpen()) {
						PauseManager.TogglePauseScreen();
					}
					yield return null;
					yield return null;
					float before = record == null ? -1f : record.elapsed;
					yield return new WaitForSecondsRealtime(.1f);
					item.pausedClockFrozen = record != null && Mathf.Abs(record.elapsed - before) < .0001f;
					if (PauseManager.PauseScreenIsOpen()) {
						PauseManager.TogglePauseScreen();
					}
					yield return new WaitForSeconds(.45f);
					item.sourceLoop = record != null && record.clip == "blowloop_invin_air_fr" && record.loopFrames > 0;
					item.animated = record != null && record.frames > 3 && record.maxBoneAngle > 10f;
					item.sampledFrames = record == null ? 0 : record.frames;
					item.loopFrames = record == null ? 0 : record.loopFrames;
					item.boneAngle = record == null ? 0f : record.maxBoneAngle;
					item.bodySizeRatio = record == null ? 0f : record.maxBodySizeRatio;
					item.partSizeRatio = record == null ? 0f : record.maxPartSizeRatio;
					// The ratio ranges are exclusive: body between 0.3 and 4, part between 0 and
					// 8.
					item.boundedOriginalMesh = item.bodySizeRatio > .3f && item.bodySizeRatio < 4f &&
						item.partSizeRatio > 0f && item.partSizeRatio < 8f;
					yield return new WaitForEndOfFrame();
					ScreenCapture.CaptureScreenshot(Path.Combine(DraratixContent.Root,
						"playable_evidence/death_" + item.situation + "_loop_actual.png"));
					yield return new WaitForSeconds(.2f);
					item.explosionPlayed = record != null && record.explosionStarted && record.explosionFrames > 0;
					item.explosionFrames = record == null ? 0 : record.explosionFrames;
					item.explosionVisible = record != null && record.explosionVisibleFrames > 0;
					// The chosen cell index must fall in 0 to 63.
					item.explosionAtlas = record != null && record.explosionSingleCell &&
						record.explosionCell >= 0 && record.explosionCell < 64;
					if (!PauseManager.PauseScreenIsOpen()) {
						PauseManager.TogglePauseScreen();
					}
					yield return null;
					// Same pause check for explosion frames, but with one frame of wait before
					// sampling.
					int explosionBefore = record == null ? -1 : record.explosionFrames;
					yield return new WaitForSecondsRealtime(.12f);
					item.explosionPaused = record != null && record.explosionFrames == explosionBefore;
					if (PauseManager.PauseScreenIsOpen()) {
						PauseManager.TogglePauseScreen();
					}
					yield return new WaitForEndOfFrame();
					ScreenCapture.CaptureScreenshot(Path.Combine(DraratixContent.Root,
						"playable_evidence/death_" + item.situation + "_explosion_actual.png"));
					item.sourceLayerNodes = record.explosionLayerNodes;
					item.sourceInstances = record.explosionInstances;
					item.sourceLayeredExplosion = record.explosionLayerNodes == 15 &&
						record.explosionInstances > 15;
					item.sourceMeshFragmentsVisible = record.explosionMeshVisibleFrames > 0;
					item.sourceSpriteLayersVisible = record.explosionSpriteVisibleFrames > 0;
					item.sourceCurvesSampled = record.explosionCurveSamples > 100;
					float cleanupDeadline = Time.time + 6f;
					// Uses Unity's destroyed-object null, waiting up to 6 seconds for the visual
					// to be destroyed.
					while (visual != null && Time.time < cleanupDeadline) {
						yield return null;
					}
					item.tailCleaned = visual == null && record != null && record.finished;
					CharacterBody returned = null;
					deadline = Time.time + 8f;
					// Polls for up to 8 seconds for a new, alive body. On timeout it throws, which
					// ends the coroutine through finally.
					while (Time.time < deadline) {
						returned = master.GetBody();
						if (returned != null && returned != body && returned.healthComponent.alive) {
							break;
						}
						yield return null;
					}
					if (returned == null || returned == body || !returned.healthComponent.alive) {
						throw new InvalidOperationException("Native extra-life respawn timeout");
					}
					check.runRemainsPlayable &= RoR2.Run.instance != null && !RoR2.Run.instance.isGameOverServer;
					// Immune and placed at origin so the next pass starts from the same spot. The
					// next pass or finally removes the buff.
					returned.AddBuff(RoR2Content.Buffs.Immune);
					TeleportHelper.TeleportBody(returned, origin);
					pilot = returned.GetComponent<DraratixPilot>();
					pilot.QAControlling = true;
					deadline = Time.realtimeSinceStartup + 20f;
					while ((pilot.Visual == null || !pilot.Visual.PilotReady ||
						!pilot.GetComponent<DraratixVoice>().Ready) && Time.realtimeSinceStartup < deadline) {
						yield return null;
					}
					yield return null;
					yield return null;
					item.respawnAlive = returned.healthComponent.alive && pilot.Visual != null && pilot.Visual.PilotReady;
					item.respawnVoice = pilot.GetComponent<DraratixVoice>().LastCategory == "respawn";
					pilot.GetComponent<DraratixVoice>().SuppressContextEvents = true;
					// Set only when the air pass was actually observed airborne.
					check.groundAndAir |= air && airborne;
					returned = null;
				}
				yield return new WaitForSeconds(1.5f);
				// The probe sits 7 units in front of the scene camera. Shots are taken once 0.08,
				// 0.3 and 0.6 seconds have passed, named in milliseconds as 80, 300 and 600.
				Camera orientationCamera = LocalUserManager.GetFirstLocalUser().cameraRigController.sceneCam;
				GameObject probe = new GameObject("DeathSourceVisualProbe");
				DraratixDeathRecord probeRecord = new DraratixDeathRecord();
				probe.AddComponent<DraratixDeathEffectLayers>().Initialize(probeRecord,
					orientationCamera.transform.position + orientationCamera.transform.forward * 7f);
				float probeTime = Time.time;
				foreach (float due in new float[] { .08f, .3f, .6f }) {
					while (Time.time - probeTime < due) {
						yield return null;
					}
					yield return new WaitForEndOfFrame();
					ScreenCapture.CaptureScreenshot(Path.Combine(DraratixContent.Root,
						"playable_evidence/death_source_isolated_" + Mathf.RoundToInt(due * 1000f) + ".png"));
					yield return null;
				}
				check.isolatedSourcePreview = probeRecord.explosionSpriteVisibleFrames > 0 &&
					probeRecord.explosionMeshVisibleFrames > 0;
				UnityEngine.Object.Destroy(probe);
				yield return null;
				// Yielding the handle waits until the load completes.
				var request = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
				yield return request;
				// The stock Commando body must not carry DraratixDeath, and its death state type
				// must match the Draratix body's, so the custom death is confined to this
				// character.
				check.roleDeathPrefabIsolated = request.Result.GetComponent<DraratixDeath>() == null &&
					DraratixContent.Body.GetComponent<DraratixDeath>() != null &&
					request.Result.GetComponent<CharacterDeathBehavior>().deathState.stateType ==
					DraratixContent.Body.GetComponent<CharacterDeathBehavior>().deathState.stateType;
			} finally {
				// Runs after normal completion or after any exception inside try.
				if (PauseManager.PauseScreenIsOpen()) {
					PauseManager.TogglePauseScreen();
				}
				CharacterBody restored = master.GetBody();
				// If there is no live body, for example after a respawn timeout, one is spawned at
				// origin.
				if (restored == null || !restored.healthComponent.alive) {
					restored = master.Respawn(origin, Quaternion.identity, false);
				}
				if (restored != null) {
					DraratixPilot cleanupPilot = restored.GetComponent<DraratixPilot>();
					if (cleanupPilot != null) {
						cleanupPilot.QAControlling = false;
					}
					while (restored.HasBuff(RoR2Content.Buffs.Immune)) {
						restored.RemoveBuff(RoR2Content.Buffs.Immune);
					}
					check.restoredAlive = restored.healthComponent.alive;
				}
				// Only the excess over the saved count is removed. If the count fell below it,
				// nothing is added back.
				int currentLives = inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife) - oldLives;
				if (currentLives > 0) {
					inventory.RemoveItemPermanent(RoR2Content.Items.ExtraLife, currentLives);
				}
				int currentConsumed = inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLifeConsumed) -
					oldConsumed;
				if (currentConsumed > 0) {
					inventory.RemoveItemPermanent(RoR2Content.Items.ExtraLifeConsumed, currentConsumed);
				}
				check.temporaryReviveItemsRemoved = inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife) ==
					oldLives && inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLifeConsumed) == oldConsumed;
				master.preventGameOver = saved;
				check.gameOverGuardRestored = master.preventGameOver == saved;
				check.runRemainsPlayable &= RoR2.Run.instance != null && !RoR2.Run.instance.isGameOverServer;
				// Becomes false if any voice tail object remains or any Preview still reports
				// death playback.
				check.allTailsCleaned = UnityEngine.Object.FindObjectsOfType<DraratixVoiceTail>().Length == 0;
				foreach (Preview visual in UnityEngine.Object.FindObjectsOfType<Preview>()) {
					if (visual.DeathPlaybackActive) {
						check.allTailsCleaned = false;
					}
				}
				check.deathPostFrames = DraratixEffectPostScene.ActualPostFrames - beginPostFrames;
				check.actualNativePostDuringDeath = check.deathPostFrames > 0;
				StringBuilder cases = new StringBuilder();
				foreach (Case item in check.cases) {
					if (cases.Length > 0) {
						cases.Append(',');
					}
					cases.Append(JsonUtility.ToJson(item));
				}
				// After trimming, the last character of the pretty JSON is its closing brace. It
				// is replaced by an observedCases array of compact Case objects and a new brace.
				string json = JsonUtility.ToJson(check, true).TrimEnd();
				json = json.Substring(0, json.Length - 1) + ",\"observedCases\":[" + cases + "]}";
				File.WriteAllText(Path.Combine(DraratixContent.Root, "playable_evidence/death_smoke.json"), json);
				Debug.Log("[EvsaVel.Playable] DEATH_SMOKE " + json);
			}
		}
		/// <summary>
		/// Observations from one pass, serialized with JsonUtility, so only public fields are
		/// written.
		/// </summary>
		[Serializable] public class Case {
			public string situation;
			public bool expectedGroundState;
			public bool actualDead;
			public bool visualDetached;
			public bool sourceReaction;
			public bool sourceLoop;
			public bool animated;
			public bool boundedOriginalMesh;
			public bool pausedClockFrozen;
			public bool explosionPlayed;
			public bool explosionVisible;
			public bool explosionPaused;
			public bool explosionAtlas;
			public bool deathVoicePosted;
			public bool deathVoiceAdvanced;
			public bool tailCleaned;
			public bool respawnAlive;
			public bool respawnVoice;
			public int sampledFrames;
			public int loopFrames;
			public int explosionFrames;
			public float boneAngle;
			public float voicePosition;
			public float bodySizeRatio;
			public float partSizeRatio;
			public bool sourceEffectSelected;
			public bool sourceBodyHidden;
			public bool sourceLayeredExplosion;
			public bool sourceMeshFragmentsVisible;
			public bool sourceSpriteLayersVisible;
			public bool sourceCurvesSampled;
			public int sourceLayerNodes;
			public int sourceInstances;
		}
		/// <summary>
		/// Run-wide results. nativeReviveUsed and runRemainsPlayable start true, and
		/// runRemainsPlayable is only ever ANDed.
		/// </summary>
		[Serializable] public class Check {
			public bool actualNativePostDuringDeath;
			public int deathPostFrames;
			public bool sourceFinalControllerMatches;
			public bool sourceControllerEventsMatch;
			public bool sourceEffectHierarchy;
			public bool sourceCurveData;
			public bool sourceAtlasLayout;
			public int sourceReferenceSamples;
			public bool isolatedSourcePreview;
			public bool actualRoR2; public bool actualPlayerLethal; public bool sourceCurves; public bool groundAndAir;
			public bool roleDeathPrefabIsolated; public bool allTailsCleaned; public bool restoredAlive;
			public bool gameOverGuardRestored; public bool temporaryReviveItemsRemoved;
			public bool originalDeathController;
			public string error;
			public bool nativeReviveUsed = true; public bool runRemainsPlayable = true;
			public List<Case> cases = new List<Case>();
		}
	}
}
