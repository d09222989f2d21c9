/*
 * Two coroutine checks on the pilot, each following the same pattern: save the state it will
 * disturb, drive the body through forced inputs and timed waits, record pass flags in a check
 * object, then restore everything in a finally block and write the check as JSON through
 * EvidencePath, alongside screenshots. EquipmentCtrlSmoke checks that the equipment action and the
 * awakening input stay separate. MainColorSmoke checks that main bullets, muzzle layers and hit
 * layers show bounded grey display colours, while the loaded source curves keep their raw values.
 * Both share the weapon-action state, which they stop and reset before and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using KinematicCharacterController;
using Rewired;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview
{
	public sealed partial class DraratixPilot : MonoBehaviour
	{
		/// <summary>
		/// Passes in steps: input routing, forced button phases, the awakening press without
		/// equipment use, then the equipment press without awakening.
		/// </summary>
		private IEnumerator EquipmentCtrlSmoke()
		{
			EquipmentCtrlCheck check = new EquipmentCtrlCheck();
			Rewired.Player p = LocalUserManager.GetFirstLocalUser().inputPlayer;
			EquipmentSlot equipment = Body.GetComponent<EquipmentSlot>();
			Inventory inventory = Body.inventory;
			// These four values are put back in the finally block, so the body leaves this check
			// with its own equipment, health and gauge.
			EquipmentIndex originalEquipment = inventory.currentEquipmentIndex;
			float originalHealth = Body.healthComponent.health;
			float originalGauge = AwakeningGauge;
			DraratixBattleHUD hud = GetComponent<DraratixBattleHUD>();
			try
			{
				// Ongoing weapon actions and motion locks are cleared first, so no earlier action
				// interferes with the forced inputs.
				StopWeaponAction();
				OriginalMotion.Stop();
				LandingUntil = ActionUntil = 0f;
				// The action is looked up by id 6, and both its id and its name are tested, so the
				// integer and the string routes must agree.
				InputAction equipmentAction = ReInput.mapping.GetAction(6);
				check.actionName = equipmentAction.name;
				check.equipmentAction = equipmentAction.id;
				check.integerEquipmentRoute = DraratixOnlyInput.EquipmentApplies(p, equipmentAction.id);
				check.stringEquipmentRoute = DraratixOnlyInput.Applies(p, equipmentAction.name);
				// Action id 5 and the "Interact" name must not be claimed by the pilot-only input.
				check.otherActionUnchanged = !DraratixOnlyInput.EquipmentApplies(p, 5) && !DraratixOnlyInput.Applies(p, "Interact");
				// The test mask forces button states through DraratixOnlyInput; judging by the
				// checks that follow, 3 reads as held plus pressed this frame, 4 as just released,
				// 0 as idle.
				DraratixOnlyInput.TestEquipmentMask = 3;
				check.heldDownUp = p.GetButton(6) && p.GetButtonDown(6) && p.GetButton(equipmentAction.name) &&
					p.GetButtonDown(equipmentAction.name) && !p.GetButtonUp(6);
				DraratixOnlyInput.TestEquipmentMask = 4;
				// The result is ANDed with the first phase, so heldDownUp holds only if both the
				// press phase and the release phase read correctly.
				check.heldDownUp = check.heldDownUp && !p.GetButton(6) && !p.GetButton(equipmentAction.name) &&
					p.GetButtonUp(6) && p.GetButtonUp(equipmentAction.name);
				DraratixOnlyInput.TestEquipmentMask = 0;

				// The equipment slot is set to Fruit, and its stock is read only after a short
				// wait.
				inventory.SetEquipmentIndex(RoR2.RoR2Content.Equipment.Fruit.equipmentIndex);
				yield return new WaitForSeconds(0.3f);
				check.stockBefore = equipment.stock;
				AwakeningGauge = 100f;
				int awakeningBefore = AwakeningInputEvents;
				// With a full gauge, the awakening press is held for two frames; it passes only if
				// the pilot awakened and the input event counter moved.
				qaAwakeningPress = true;
				yield return null;
				yield return null;
				check.QStillAwakens = Awakened && AwakeningInputEvents > awakeningBefore;

				yield return new WaitForSeconds(0.25f);
				// The awakening press must leave the equipment stock untouched and must not set
				// the body's activate-equipment input.
				check.QDoesNotUseEquipment = equipment.stock == check.stockBefore && !Body.inputBank.activateEquipment.down;

				awakeUntil = 0f;
				AwakeningGauge = 0f;
				awakeningBefore = AwakeningInputEvents;
				// Health drops to 40 percent so that a heal from the equipment can be measured.
				Body.healthComponent.health = Body.healthComponent.fullHealth * 0.4f;
				check.healthBefore = Body.healthComponent.health;
				DraratixOnlyInput.TestEquipmentMask = 3;
				// The forced equipment press is held until the stock changes or two seconds pass,
				// whichever comes first.
				float until = Time.time + 2f;
				while (equipment.stock == check.stockBefore && Time.time < until)
					yield return null;
				DraratixOnlyInput.TestEquipmentMask = 0;
				yield return new WaitForSeconds(0.2f);
				check.stockAfter = equipment.stock;
				check.healthAfter = Body.healthComponent.health;
				// Example: with fullHealth 100 and healthBefore 40, the check needs healthAfter
				// above 60 as well as a lower stock.
				check.nativeEquipmentUsed = check.stockBefore > 0 && check.stockAfter < check.stockBefore &&
					check.healthAfter > check.healthBefore + Body.healthComponent.fullHealth * 0.2f;
				check.CtrlDoesNotAwaken = !Awakened && AwakeningInputEvents == awakeningBefore;
				// Waiting for the end of the frame lets the HUD draw before its prompt counter is
				// read and the screen is captured.
				yield return new WaitForEndOfFrame();
				check.ctrlHUDPrompt = hud.CtrlEquipmentPrompts > 0;
				ScreenCapture.CaptureScreenshot(EvidencePath("equipment_ctrl_actual.png"));
				yield return new WaitForSeconds(0.2f);
			}
			finally
			{
				// Mask -1 releases the forced button states; the cleanup flag below confirms it.
				DraratixOnlyInput.TestEquipmentMask = -1;
				qaAwakeningPress = false;
				awakeUntil = 0f;
				AwakeningGauge = originalGauge;
				inventory.SetEquipmentIndex(originalEquipment);
				Body.healthComponent.health = originalHealth;
				StopWeaponAction();
				OriginalMotion.Stop();
				ActionUntil = LandingUntil = 0f;
				check.cleanup = DraratixOnlyInput.TestEquipmentMask == -1 && inventory.currentEquipmentIndex == originalEquipment;
				File.WriteAllText(EvidencePath("equipment_ctrl_smoke.json"), JsonUtility.ToJson(check, true));
			}
		}

		/// <summary>
		/// Checks the static source data first, then fires a real burst while standing on a
		/// temporary floor, then checks a hit effect and one plain launch.
		/// </summary>
		private IEnumerator MainColorSmoke()
		{
			MainColorCheck check = new MainColorCheck();
			DraratixMainSourceCurves.Load();
			DraratixMainHitAssets.Load();
			DraratixSourceWeapons.Load();
			check.sourceKeys = DraratixMainSourceCurves.Keys;
			// Source data must have exactly 151 keys and keep the raw colours of two sample
			// entries. The bullet alpha is the raw value 10.
			check.immutableSourceCurves = check.sourceKeys == 151 &&
				DraratixMainSourceCurves.Muzzle[1].Color(0f) == new Color(3f, 0.5f, 0.2f, 1f) &&
				DraratixMainSourceCurves.Bullet[0].Color(0f) == new Color(1f, 0.1f, 0f, 10f);
			// Each of the first three bullet source colours must map to a grey display colour
			// below 1, with alpha at most 1; bullet 0's raw alpha of 10 has to be clamped.
			check.neutralBoundedDisplay = true;
			for (int index = 0; index < 3; index++)
			{
				Color display = DraratixMainColor.Display(DraratixMainSourceCurves.Bullet[index].Color(0f));
				check.neutralBoundedDisplay &= display.r == display.g && display.g == display.b && display.r < 1f &&
					display.a <= 1f;
			}

			DraratixMainEffects effects = GetComponent<DraratixMainEffects>();
			DraratixBallistics ballistics = GetComponent<DraratixBallistics>();
			DraratixMainHitEffects hitEffects = GetComponent<DraratixMainHitEffects>();
			Vector3 originalFoot = Body.footPosition;
			bool originalLockEnabled = TargetLock.Enabled;
			bool originalAimEnabled = qaAimEnabled;
			CharacterBody originalTarget = TargetLock.Target;
			Vector3 originalAimPoint = qaAimPoint;
			GameObject floor = null;
			// Round, pulse and drop counters are read as baselines, so the results below are
			// differences from these values.
			int roundsBefore = Rounds;
			int pulsesBefore = effects.Pulses;
			int droppedBefore = effects.Dropped + ballistics.Dropped + hitEffects.Dropped;
			// The ballistics mesh is private, so it is read through reflection to inspect the
			// vertex colours actually uploaded.
			FieldInfo meshField = typeof(DraratixBallistics).GetField("mesh", BindingFlags.NonPublic | BindingFlags.Instance);
			try
			{
				floor = new GameObject("Main colour bounded muzzle QA floor");
				floor.layer = LayerIndex.world.intVal;
				// The box is 1 unit tall and centred 29.5 above the foot, so its top lies at +30,
				// the height the body is teleported to.
				floor.transform.position = originalFoot + Vector3.up * 29.5f;
				floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
				// Syncing transforms registers the new collider with physics before the teleport
				// and grounding checks.
				Physics.SyncTransforms();
				StopWeaponAction();
				OriginalMotion.Stop();
				ActionUntil = LandingUntil = nextBoost = 0f;
				BoostGauge = 100f;
				qaFire = false;
				qaHeadingMoving = false;
				qaAimEnabled = true;
				TargetLock.Enabled = false;
				TargetLock.Target = null;
				TeleportWeaponQAFoot(originalFoot + Vector3.up * 30f);
				Body.characterMotor.Motor.ForceUnground(0f);
				Body.characterMotor.velocity = Vector3.zero;
				yield return new WaitForSeconds(0.6f);

				float groundUntil = Time.time + 4f;
				// Fixed updates are awaited until the body is grounded and out of landing lock,
				// for up to four seconds. On failure it throws, and the finally block still
				// restores state.
				while ((!Body.characterMotor.isGrounded || LandingLocked) && Time.time < groundUntil)
					yield return new WaitForFixedUpdate();
				yield return new WaitForSeconds(0.2f);
				if (!Body.characterMotor.isGrounded || LandingLocked)
					throw new InvalidOperationException("Main colour real ground preparation");

				// Target lock is off, so aim comes from a point 100 units ahead of the body's
				// heading.
				qaAimPoint = Body.corePosition + BodyHeading * 100f;
				mainAmmo = 150;
				mainReload = 0f;
				mainWasHeld = false;
				mainBurst = Firing = false;
				ClearQueuedInputs();
				ballistics.Clear();
				effects.Clear();
				hitEffects.Clear();
				qaFire = true;
				UpdateMainBurst(true);
				float fireUntil = Time.time + 1.3f;
				bool flashCaptured = false;
				// Every end of frame for 1.3 seconds, the bullet mesh, the muzzle layers and the
				// round count are sampled.
				while (Time.time < fireUntil)
				{
					yield return new WaitForEndOfFrame();
					Color[] colors = ((Mesh)meshField.GetValue(ballistics)).colors;
					DraratixCombatAssets.Geometry geometry = DraratixCombatAssets.Meshes[3807902873u];
					// The mesh must hold at least three instances of the geometry; the first
					// vertex of instance i sits at i times the vertex count.
					if (colors.Length >= geometry.positions.Length * 3)
					{
						// The flag is reset each sampled frame, so the last frame decides it,
						// while meshColourError keeps the largest error seen.
						check.actualMainBulletColors = true;
						for (int index = 0; index < 3; index++)
						{
							// The expected colour is the geometry's first vertex colour (white if
							// the geometry has none) times the display-mapped source colour. The
							// error is the summed channel difference, with a tolerance of 1e-5.
							Color expected = (geometry.colors != null ? geometry.colors[0] : Color.white) *
								DraratixMainColor.Display(DraratixMainSourceCurves.Bullet[index].Color(0f));
							Color actual = colors[index * geometry.positions.Length];
							float error = Mathf.Abs(actual.r - expected.r) + Mathf.Abs(actual.g - expected.g) +
								Mathf.Abs(actual.b - expected.b) + Mathf.Abs(actual.a - expected.a);
							check.meshColourError = Mathf.Max(check.meshColourError, error);
							check.actualMainBulletColors &= error < 1e-05f;
						}
					}

					GameObject layers = GameObject.Find("OriginalMainMuzzleLayers");
					if (layers != null)
					{
						check.actualMuzzleColors = true;
						check.originalTextures = true;
						foreach (Transform layer in layers.transform)
						{
							Renderer renderer = layer.GetComponent<Renderer>();
							MaterialPropertyBlock properties = new MaterialPropertyBlock();
							renderer.GetPropertyBlock(properties);
							Color color = properties.GetColor("_Color");
							// Muzzle layers must be grey and below 1, with alpha at most 0.6 plus
							// a small tolerance.
							check.actualMuzzleColors &= color.r == color.g && color.g == color.b && color.r < 1f &&
								color.a <= 0.60001004f;
							// Layers whose names end in "3" must use one texture and all other
							// layers another.
							bool third = layer.name.EndsWith("3", StringComparison.Ordinal);
							check.originalTextures &= renderer.sharedMaterial.mainTexture ==
								DraratixCombatAssets.Textures[third ? 2703861132u : 1794748831u];
							if (third)
								check.emitterEnergyShared |= color.a <= 0.6f / DraratixMainSourceCurves.MeshEmissions + 1e-05f;
						}
					}

					// A single screenshot is taken once at least 12 rounds have fired.
					if (!flashCaptured && Rounds - roundsBefore >= 12)
					{
						ScreenCapture.CaptureScreenshot(EvidencePath("main_colour_small_flash_actual.png"));
						flashCaptured = true;
					}
				}

				check.rounds = Rounds - roundsBefore;
				check.pulses = effects.Pulses - pulsesBefore;
				// Firing from 150 rounds must produce exactly 30 shots and leave 120 rounds, with
				// one pulse per shot.
				check.shotCountPreserved = check.rounds == 30 && mainAmmo == 120;
				check.pulsesPreserved = check.pulses == 30;
				qaFire = false;
				mainBurst = Firing = false;
				ballistics.Clear();
				effects.Clear();
				Vector3 heading = BodyHeading;
				// A hit is played six units ahead, facing back toward the body; the check fails if
				// its layer object is not found by name.
				hitEffects.Play(Body.corePosition + heading * 6f, -heading, -heading, 4185823173u);
				GameObject hit = GameObject.Find("OriginalMainHit_C3EACEA6");
				check.actualHitColors = hit != null;
				if (hit != null)
				{
					foreach (Transform layer in hit.transform)
					{
						MaterialPropertyBlock properties = new MaterialPropertyBlock();
						layer.GetComponent<Renderer>().GetPropertyBlock(properties);
						Color color = properties.GetColor("_Color");
						check.actualHitColors &= color.r == color.g && color.g == color.b && color.r < 1f &&
							color.a <= 1f;
					}
				}
				yield return new WaitForEndOfFrame();

				ScreenCapture.CaptureScreenshot(EvidencePath("main_colour_hit_actual.png"));
				hitEffects.Clear();
				// This launch uses different arguments, and its vertex colours are compared with
				// the raw source colours without display mapping, so only the main bullets are
				// remapped.
				ballistics.Launch(Body.corePosition + Vector3.up * 3f, heading, 4.2f, 0f, false, 0u, null, null);
				yield return new WaitForEndOfFrame();

				Color[] launched = ((Mesh)meshField.GetValue(ballistics)).colors;
				DraratixCombatAssets.Geometry launchedGeometry = DraratixCombatAssets.Meshes[3807902873u];
				check.otherKind1Unchanged = launched.Length >= launchedGeometry.positions.Length * 3;
				if (check.otherKind1Unchanged)
				{
					for (int index = 0; index < 3; index++)
					{
						Color expected = (launchedGeometry.colors != null ? launchedGeometry.colors[0] : Color.white) *
							DraratixMainSourceCurves.Bullet[index].Color(0f);
						check.otherKind1Unchanged &= launched[index * launchedGeometry.positions.Length] == expected;
					}
				}
				ballistics.Clear();
				check.maximumLayerMeters = effects.LargestLayerDimension;
				check.maximumMuzzleAlpha = effects.MaximumAlpha;
				check.merged = effects.Merged;
				check.peakActive = effects.PeakActive;
				// The largest muzzle layer must be larger than 0 and at most 0.5 units.
				check.smallerBoundedMuzzle = check.maximumLayerMeters > 0f && check.maximumLayerMeters <= 0.5f;
				check.noAttachmentStack = check.merged > 0 && check.peakActive <= 4;
				// A growing drop count means a pool ran out during the check.
				check.noPoolOverflow = effects.Dropped + ballistics.Dropped + hitEffects.Dropped == droppedBefore;
				check.drawn = effects.CameraVisibleFrames > 0 && ballistics.CameraVisibleFrames > 0;
				check.shader = effects.ShaderName;
			}
			finally
			{
				// Restores the same state as the setup steps, including full ammo, whether or not
				// the check threw.
				qaFire = qaHeadingMoving = mainBurst = Firing = false;
				StopWeaponAction();
				OriginalMotion.Stop();
				ActionUntil = LandingUntil = 0f;
				mainAmmo = 150;
				mainReload = 0f;
				mainWasHeld = false;
				TargetLock.Enabled = originalLockEnabled;
				TargetLock.Target = originalTarget;
				qaAimEnabled = originalAimEnabled;
				qaAimPoint = originalAimPoint;
				effects.Clear();
				hitEffects.Clear();
				ballistics.Clear();
				TeleportWeaponQAFoot(originalFoot);
				Body.characterMotor.velocity = Vector3.zero;
				if (floor != null)
				{
					// Destroy is deferred to the end of the frame, so deactivating first lets the
					// cleanup check see the floor as inactive right away.
					floor.SetActive(false);
					Destroy(floor);
				}
				check.cleanup = ballistics.ActiveRounds == 0 && hitEffects.ActiveCount == 0 &&
					(floor == null || !floor.activeSelf);
				File.WriteAllText(EvidencePath("main_color_smoke.json"), JsonUtility.ToJson(check, true));
				Debug.Log($"[EvsaVel.Playable] MAIN_COLOR {JsonUtility.ToJson(check)}");
			}
		}
	}
}
