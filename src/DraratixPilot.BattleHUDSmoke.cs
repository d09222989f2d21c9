/*
 * Runs in-game checks for a piloted character and replays timed weapon actions from a loaded
 * action table. The probe helpers cast rays against world geometry to pick test spots, and the
 * special-case coroutine teleports the body there and samples its motion each frame into a case
 * row. The HUD smoke coroutine builds a floor high in the air, forces ammo, boost, charge and
 * resolution values, reads what the HUD panel reports and writes JSON and screenshots through
 * EvidencePath. BeginSourceAction sets the fields that UpdateSourceWeapon then uses to fire events
 * in time order until the action's duration runs out; CancelSourceAction clears the same fields
 * early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Decides whether a special move may give way to the main weapon and, for the two
        /// cancellable cases, ends it at once by setting ActionUntil to now. Frames are Elapsed
        /// times 60, so a side move 0.4 s in is at frame 24 and is refused, while one at 0.42 s
        /// (frame 25.2) passes. It still returns true when the move is neither Side nor a grounded
        /// step; in that case no state is touched.
        /// </summary>
        private bool PrepareMainSpecialCancel()
        {
            // Moon recovery and landing are not weapon cancels.
            if (specialMove == SpecialMove.Moon || specialMove == SpecialMove.Landing) return false;
            // A side move only cancels from frame 25 on.
            if (specialMove == SpecialMove.Side && OriginalMotion.Elapsed * 60f < 25f) return false;
            // The side path keeps the motion's momentum through CancelToMainInertia, while the
            // grounded step path calls a plain Cancel and clears the step flag. Each path counts
            // its cancels separately.
            if (specialMove == SpecialMove.Side)
            {
                if (Visual != null) Visual.BeginMainCancelTransition();
                OriginalMotion.CancelToMainInertia();
                CancelSpecialMelee();
                ActionUntil = Time.time;
                SideMainCancels++;
            }
            else if (groundedStep)
            {
                if (Visual != null) Visual.BeginMainCancelTransition();
                OriginalMotion.Cancel(true);
                groundedStep = false;
                ActionUntil = Time.time;
                GroundStepMainCancels++;
            }
            return true;
        }
        /// <summary>
        /// Looks for a floor spot that the body's core can see, trying six yaws and three distances
        /// with yaws in the outer loop, and returns the first match. The side sign mirrors the
        /// yaws, so side -1 tries -35, -60 and so on; the last yaw, 0, is straight ahead. On
        /// failure position is left at origin.
        /// </summary>
        private bool TryVisibleQAEnemyPosition(Vector3 origin, Vector3 forward, float side, out Vector3 position)
        {
            position = origin;
            float[] yaws = {side * 35f, side * 60f, side * 90f, side * 135f, side * 180f, 0f};
            float[] distances = {5f, 7f, 9f};
            for (int yawIndex = 0; yawIndex < yaws.Length; yawIndex++)
                for (int distanceIndex = 0; distanceIndex < distances.Length; distanceIndex++)
                {
                    // The probe starts 4 m up and casts 10 m down, so only ground from 4 m above
                    // to 6 m below the origin height can be hit.
                    Vector3 probeOrigin = origin + Quaternion.Euler(0f, yaws[yawIndex], 0f) * forward * distances[distanceIndex] + Vector3.up * 4f;
                    RaycastHit directHit;
                    // Accepts a hit within 3 m of the origin height, with a normal whose y is
                    // above 0.7 (slopes under about 45.6 degrees), and with no world geometry
                    // between the body core and a point 1.2 m above the hit.
                    if (Physics.Raycast(probeOrigin, Vector3.down, out directHit, 10f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(directHit.point.y - origin.y) < 3f
                        && directHit.normal.y > 0.7f
                        && !Physics.Linecast(Body.corePosition, directHit.point + Vector3.up * 1.2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    { position = directHit.point; return true; }
                }
            return false;
        }
        /// <summary>
        /// Searches rings of 0, 10, 20 and 30 m around near, at 12 bearings 30 degrees apart, for
        /// flat ground. At ring 0 all 12 samples land on the same point. On failure position stays
        /// at near and forward at the current facing.
        /// </summary>
        private bool FindSpecialTestGround(Vector3 near, out Vector3 position, out Vector3 forward)
        {
            position = near;
            forward = Facing();
            float[] rings = {0f, 10f, 20f, 30f};
            for (int ring = 0; ring < rings.Length; ring++)
                for (int sample = 0; sample < 12; sample++)
                {
                    // The probe starts 25 m up and casts 65 m down, reaching 40 m below near.
                    Vector3 probe = near + Quaternion.Euler(0f, sample * 30f, 0f) * Vector3.forward * rings[ring] + Vector3.up * 25f;
                    RaycastHit hit;
                    if (!Physics.Raycast(probe, Vector3.down, out hit, 65f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    // Tries eight headings 45 degrees apart and keeps the first one whose line
                    // passes all six foot checks.
                    for (int heading = 0; heading < 8; heading++)
                    {
                        Vector3 h = Quaternion.Euler(0f, heading * 45f, 0f) * Vector3.forward;
                        bool safe = true;
                        // Both sides must be walkable floor at the same height.
                        float[] sides = {-1f, 1f};
                        float[] samples = {3f, 6f, 10f};
                        for (int sideIndex = 0; sideIndex < sides.Length; sideIndex++)
                            for (int sampleIndex = 0; sampleIndex < samples.Length; sampleIndex++)
                            {
                                // Foot points lie 3, 6 and 10 m both ways along the heading. Each
                                // is cast from 8 m up for 16 m and must land within 0.6 m of the
                                // centre height with a normal y of at least 0.9. All six rays are
                                // cast even after one fails.
                                Vector3 foot = hit.point + h * samples[sampleIndex] * sides[sideIndex] + Vector3.up * 8f;
                                RaycastHit floor;
                                if (!Physics.Raycast(foot, Vector3.down, out floor, 16f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(floor.point.y - hit.point.y) > .6f || floor.normal.y < .9f) safe = false;
                            }
                        if (safe && hit.normal.y > .9f)
                        {
                            // The 0.05 m lift keeps the spot just above the floor surface, and the
                            // hit collider's layer is stored for later use.
                            position = hit.point + Vector3.up * .05f;
                            forward = h;
                            specialQAGroundLayer = hit.collider.gameObject.layer;
                            return true;
                        }
                    }
                }
            return false;
        }
        /// <summary>
        /// Coroutine that plays one special move case from a clean state and records what happened
        /// into row. Sampling stops after 6 s or on the first change to MoonContacts, whichever
        /// comes first.
        /// </summary>
        private IEnumerator PlaySpecialCase(SpecialMoveCase row, Vector3 position, Vector3 forward, float lateral)
        {
            StopWeaponAction();
            // Clears weapon action, motion, QA fire and held main input so nothing carries over
            // into the teleported case.
            OriginalMotion.Stop(); ActionUntil = 0; qaFire = false; mainWasHeld = false;
            TeleportHelper.TeleportBody(Body, position);
            Body.characterMotor.velocity = Vector3.zero;
            // Let the teleport settle, then clear movement input.
            yield return new WaitForSeconds(0.4f);
            Body.inputBank.moveVector = Vector3.zero; Body.inputBank.aimDirection = forward;
            // The contact count is the baseline; the loop and realGroundContact both compare
            // against it.
            int contacts = MoonContacts;
            float y = transform.position.y, maxY = y, start = Time.time;
            row.started = BeginSpecialMelee(row.direction, lateral);
            float end = Time.time + 6f;
            bool attempted = false;
            while (Time.time < end && MoonContacts == contacts)
            {
                row.leftGround |= !Body.characterMotor.isGrounded;
                maxY = Mathf.Max(maxY, transform.position.y);
                float age = OriginalMotion.Elapsed * 60f;
                row.rate140 |= OriginalMotion.PlaybackRate > 1.39f;
                row.rate10 |= OriginalMotion.PlaybackRate < .11f;
                // A drop request is sent once, at the first frame the motion reaches frame 16 or
                // later, and records the frame it was asked at, whether it was accepted and the
                // motion frame read right after the request.
                if (row.drop && !attempted && age >= 16f) { attempted = true; row.dropFrame = age; row.dropAccepted = RequestMoonDrop(); row.dropSeekFrame = OriginalMotion.Elapsed * 60f; }
                // Main input is cleared and a burst update forced each frame, so mainBlockedInMoon
                // shows whether the last sampled frame fired no round and left no burst running.
                // It is overwritten every frame.
                int before = Rounds; mainWasHeld = false; UpdateMainBurst(true);
                row.mainBlockedInMoon = Rounds == before && !mainBurst;
                yield return null;
            }
            row.rise = maxY - y; row.seconds = Time.time - start;
            // Real contact needs exactly one new contact plus a grounded motor; a timeout with no
            // contact leaves it false.
            row.realGroundContact = MoonContacts == contacts + 1 && Body.characterMotor.isGrounded;
            row.landingPose = row.realGroundContact && ActionClip == "landlong_sht_gnd_fr";
        }
        /// <summary>
        /// Builds a snapshot of weapon and gauge state for the HUD. A negative chargeStart means
        /// not charging, so charge reads 0 then. awakeFraction guards against a zero duration; with
        /// a 10 s duration and 4 s left it gives 0.4. fullBurst needs a duration of at least 15 s.
        /// </summary>
        public BattleHUDState ReadBattleHUD()
        {
            return new BattleHUDState()
            {
                assist = AssistAmmo,
                assistReloading = AssistReload > 0f,
                main = mainAmmo,
                missile = missileAmmo,
                sub = subAmmo,
                spin = spinAmmo,
                boost = BoostGauge,
                awakening = AwakeningGauge,
                charging = chargeStart >= 0f,
                charge = chargeStart < 0f ? 0f : ChargeValue,
                awakened = Awakened,
                fullBurst = awakeDuration >= 15f,
                awakeningAttackAvailable = Awakened && !awakeningAttackUsed,
                awakeSeconds = Mathf.Max(0f, awakeUntil - Time.time),
                awakeFraction = awakeDuration <= 0f ? 0f : Mathf.Clamp01((awakeUntil - Time.time) / awakeDuration),
                direction = Direction(),
                awakeType = AwakeningType,
                landing = Time.time < LandingUntil,
                boostDashing = bd,
                mainReloading = mainReload > 0f,
                missileReloading = missileReload > 0f
            };
        }
        /// <summary>
        /// Coroutine that checks the battle HUD and writes the results to battle_hud_smoke.json.
        /// With no panel it writes the default result and stops. An exception, such as the failed
        /// ground check below, runs both finally blocks and ends the coroutine before the JSON is
        /// written.
        /// </summary>
        private IEnumerator BattleHUDSmoke()
        {
            BattleHUDCheck result = new BattleHUDCheck();
            DraratixBattleHUD panel = GetComponent<DraratixBattleHUD>();
            if (panel == null)
            {
                File.WriteAllText(EvidencePath("battle_hud_smoke.json"), JsonUtility.ToJson(result, true));
                yield break;
            }
            // Waits one frame before reading the panel's counters.
            yield return null;
            result.textureCount = panel.LoadedTextures;
            result.originalImagesLoaded = panel.LoadedTextures == 288;
            result.hiddenElements = panel.HiddenNativeElements;
            result.nativeHealthSkillsHidden = panel.Active && panel.NativeElementsHidden;
            // Loads the base Commando prefab to confirm the HUD component was not added to the
            // shared asset.
            var baseLoad = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return baseLoad;
            result.originalPrefabUnaffected = baseLoad.Result != null && baseLoad.Result.GetComponent<DraratixBattleHUD>() == null;
            result.equipmentRepositioned = panel.RepositionedNativeElements > 0;
            result.nativeRestorationPassed = panel.CheckNativeRestoration();
            // Check the native HUD is still hidden two frames later.
            yield return null;
            yield return null;
            result.nativeHudReacquired = panel.Active && panel.NativeElementsHidden;

            Vector3 savedFoot = Body.footPosition;
            float savedGravity = Body.characterMotor.gravityScale;
            // The temporary floor sits 120 m above the chosen foot on the world layer, so both the
            // motor and world-mask raycasts treat it as ground.
            GameObject floor = new GameObject("Draratix HUD charge QA collision floor");
            floor.layer = LayerIndex.world.intVal;
            floor.transform.position = (qaSafeFootReady ? qaSafeFoot : savedFoot) + Vector3.up * 120f;
            floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            // Pushes the new collider's transform into physics before the teleport, so the body
            // does not arrive before the floor exists in queries.
            Physics.SyncTransforms();
            try
            {
                StopWeaponAction();
                OriginalMotion.Stop();
                qaFire = false;
                qaMoveUntil = 0f;
                qaHeadingMoving = false;
                Body.inputBank.moveVector = Vector3.zero;
                Body.characterMotor.gravityScale = 1f;
                // Forces the motor off any current ground so it lands fresh on the temporary
                // floor.
                Body.characterMotor.Motor.ForceUnground(0f);
                TeleportWeaponQAFoot(floor.transform.position + Vector3.up * 1.5f);
                Body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate();
                yield return null;
                float settleDeadline = Time.time + 6f;
                float nextGroundTrace = 0f;
                // Waits up to 6 s for a grounded motor that is not landing-locked, writing a
                // ground trace every 0.5 s. Each pass waits one physics step and one frame.
                while ((!Body.characterMotor.isGrounded || LandingLocked) && Time.time < settleDeadline)
                {
                    if (Time.time >= nextGroundTrace)
                    {
                        nextGroundTrace = Time.time + .5f;
                        WriteHUDGroundTrace(floor);
                    }
                    yield return new WaitForFixedUpdate();
                    yield return null;
                }
                yield return new WaitForFixedUpdate();
                yield return null;
                result.stableGroundForCharge = Body.characterMotor.isGrounded && !LandingLocked;
                WriteHUDGroundTrace(floor);
                if (!result.stableGroundForCharge) throw new InvalidOperationException("HUD charge test requires settled real ground contact");

                // Saves every value the test overwrites; the inner finally puts them back and
                // restores the resolution, though chargeState is reset rather than restored.
                int oldMain = mainAmmo, oldMissile = missileAmmo, oldSub = subAmmo, oldSpin = spinAmmo;
                int oldW = Screen.width, oldH = Screen.height;
                bool oldFullscreen = Screen.fullScreen;
                bool oldBoostSpent = boostSpent;
                float oldBoost = BoostGauge;
                float oldCharge = chargeStart, oldGauge = AwakeningGauge, oldSubReload = subReload, oldSpinReload = spinReload;
                string oldType = AwakeningType;
                try
                {
                    mainAmmo = 37; missileAmmo = 11;
                    subAmmo = 1; spinAmmo = 2;
                    subReload = spinReload = Time.time + 100f;
                    BoostGauge = 26f; boostSpent = false;
                    // Backdates the charge start by 0.5 s with a half-filled fraction; the bound
                    // check below accepts a charge from 0.49 up to, but not including, 0.6.
                    chargeStart = Time.time - .5f; chargeState.Fraction = .5f; chargeState.Level = 0;
                    AwakeningGauge = 75f;
                    BattleHUDState rawHUD = ReadBattleHUD();
                    result.actualAmmoBoostChargeBound = rawHUD.main == 37 && rawHUD.missile == 11 && rawHUD.sub == 1
                        && rawHUD.spin == 2 && rawHUD.boost == 26f && rawHUD.charging && rawHUD.charge >= .49f && rawHUD.charge < .6f;
                    AwakeningType = "F";
                    // Waits 0.8 s of unscaled time and then the end of a frame, so the panel has
                    // drawn at the new size before its render size is read and the screenshot is
                    // taken.
                    Screen.SetResolution(1280, 800, false);
                    yield return new WaitForSecondsRealtime(.8f);
                    yield return new WaitForEndOfFrame();
                    result.firstWidth = panel.RenderWidth; result.firstHeight = panel.RenderHeight;
                    result.renderedAt1280 = panel.RenderFrames > 0 && panel.RenderWidth == 1280 && panel.RenderHeight == 800;
                    ScreenCapture.CaptureScreenshot(EvidencePath("original_hud_1280_actual.png"));
                    result.layoutFits1280 = panel.LayoutFits;
                    result.originalBurstPlate = panel.OriginalBurstPlateDrawn;
                    result.radarRendered = panel.RadarDrawn;
                    // A 60m target ahead of the body maps to the same radar spot for any heading.
                    Vector2 front = DraratixBattleHUD.RadarOffset(Vector3.forward * 60f, Vector3.forward, 80f);
                    Vector2 right = DraratixBattleHUD.RadarOffset(Vector3.right * 60f, Vector3.right, 80f);
                    // Expects a 60 m target straight ahead to map to (0, -40) with an 80 radius,
                    // whether the body faces forward or right.
                    result.radarBodyRelative = (front - new Vector2(0f, -40f)).magnitude < .001f && (front - right).magnitude < .001f;
                    // A target 1000 m away must be clamped to exactly the 80 radius.
                    result.radarEdgeClamp = Mathf.Abs(DraratixBattleHUD.RadarOffset(Vector3.right * 1000f, Vector3.forward, 80f).magnitude - 80f) < .001f;
                    // A different type and a level 1 charge at 1920x1080.
                    AwakeningType = "E";
                    // Backdates the charge start by 1 s and sets level 1 for the second capture.
                    chargeStart = Time.time - 1f; chargeState.Fraction = 0f; chargeState.Level = 1;
                    Screen.SetResolution(1920, 1080, false);
                    yield return new WaitForSecondsRealtime(.8f);
                    yield return new WaitForEndOfFrame();
                    result.secondWidth = panel.RenderWidth; result.secondHeight = panel.RenderHeight;
                    result.renderedAt1920 = panel.RenderWidth == 1920 && panel.RenderHeight == 1080;
                    result.layoutFits1920 = panel.LayoutFits;
                    result.sourceChargeGlow = panel.OriginalChargeGlowDrawn;
                    result.directionalChargeIcon = panel.DirectionArtDrawn;
                    BattleHUDState rawFull = ReadBattleHUD();
                    result.groundedAtFullDraw = Body.characterMotor.isGrounded;
                    result.chargingAtFullDraw = rawFull.charging;
                    result.chargeAtFullDraw = rawFull.charge;
                    result.landingTimeAtFullDraw = Mathf.Max(0f, LandingUntil - Time.time);
                    ScreenCapture.CaptureScreenshot(EvidencePath("original_hud_1920_actual.png"));
                    yield return new WaitForSecondsRealtime(.3f);
                    int savedMain = mainAmmo;
                    // Main ammo is zero for two end-of-frame waits so the panel can draw its empty
                    // warning before the capture; the saved value goes back afterwards.
                    mainAmmo = 0;
                    yield return new WaitForEndOfFrame();
                    yield return new WaitForEndOfFrame();
                    result.emptyWarning = panel.EmptyWarnings > 0;
                    ScreenCapture.CaptureScreenshot(EvidencePath("original_hud_empty_actual.png"));
                    mainAmmo = savedMain;
                    yield return new WaitForSecondsRealtime(.2f);
                }
                finally
                {
                    mainAmmo = oldMain; missileAmmo = oldMissile; subAmmo = oldSub; spinAmmo = oldSpin;
                    subReload = oldSubReload; spinReload = oldSpinReload; BoostGauge = oldBoost; boostSpent = oldBoostSpent;
                    chargeStart = oldCharge; chargeState.Reset(); AwakeningGauge = oldGauge; AwakeningType = oldType;
                    Screen.SetResolution(oldW, oldH, oldFullscreen);
                }
            }
            finally
            {
                // Restores gravity, removes the floor and returns the body to its saved foot
                // position even when the test threw.
                Body.characterMotor.gravityScale = savedGravity;
                UnityEngine.Object.Destroy(floor);
                TeleportWeaponQAFoot(savedFoot);
                Body.characterMotor.velocity = Vector3.zero;
            }
            yield return null;
            // Destroy takes effect later in the frame, so the removal check runs only after one
            // yield.
            result.temporaryChargeFloorRemoved = floor == null;
            yield return new WaitForSecondsRealtime(.5f);
            File.WriteAllText(EvidencePath("battle_hud_smoke.json"), JsonUtility.ToJson(result, true));
            Debug.Log("[EvsaVel.Playable] BATTLE_HUD " + JsonUtility.ToJson(result));
        }
        /// <summary>
        /// Appends one JSON line describing the motor's grounding state to the ground trace file.
        /// If the ray from 1 m above the foot misses within 20 m, rayDistance keeps the default of
        /// 0.
        /// </summary>
        private void WriteHUDGroundTrace(GameObject floor)
        {
            CharacterMotor cm = Body.characterMotor;
            HUDGroundTrace row = new HUDGroundTrace { foot = Body.footPosition, velocity = cm.velocity,
                floor = floor.transform.position, motorEnabled = cm.enabled, kccEnabled = cm.Motor.enabled,
                grounded = cm.isGrounded, localInput = LocalInput(), rootActive = OriginalMotion.IsRootActive,
                landingLocked = LandingLocked, time = Time.time, gravity = cm.gravityScale };
            RaycastHit hit;
            row.rayHits = Physics.Raycast(row.foot + Vector3.up, Vector3.down, out hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            row.rayDistance = hit.distance;
            // Reads three non-public motor fields by name through reflection. Any field that is
            // not found is skipped, so internalState lists only the fields that exist.
            foreach (string name in new[] { "_mustUnground", "_mustUngroundTimeCounter", "_solveGrounding" })
            {
                FieldInfo field = cm.Motor.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) row.internalState += name + "=" + field.GetValue(cm.Motor) + ";";
            }
            File.AppendAllText(EvidencePath("hud_charge_ground_trace.jsonl"), JsonUtility.ToJson(row) + "\n");
        }
        public string SourceActionName
        {
            get { return sourceAction == null ? null : sourceAction.name; }
        }
        public float SourcePoseTime
        {
            get { return sourcePoseTime; }
        }
        /// <summary>
        /// Starts a named action from the loaded table. The velocity is captured before carry and
        /// fall state are cleared so a carry can start from it. A missing name throws
        /// InvalidDataException after the earlier cleanup calls have already run.
        /// </summary>
        private void BeginSourceAction(string name, bool root, bool stationary)
        {
            Vector3 previousVelocity=Body.characterMotor.velocity;
            EndWeaponCarry(false); ClearGroundWeaponFall(); CancelNeutralICost(true); ClearQueuedInputs();
            if (Visual != null) Visual.InvalidatePilotPose();
            DraratixAwakeningPresentation awakeningPresentation = GetComponent<DraratixAwakeningPresentation>();
            if (awakeningPresentation != null) awakeningPresentation.StopPresentation();
            DraratixSourceWeapons.Load();
            DraratixSourceWeapons.Action action;
            if (!DraratixSourceWeapons.Actions.TryGetValue(name, out action)) throw new InvalidDataException("Missing source action " + name);
            CancelBackMelee(); CancelForwardMelee(); CancelSpecialMelee(); mainBurst = false;
            StopAllWeaponRoutines();
            ReleaseSourcePods();
            // The part channels are created once and then reused for every later action.
            if (SourceParts == null) SourceParts = new OriginalScenePartChannels(1.1920929e-07f);
            SourceMaskVisible = false;
            sourceAction = action;
            if (name.StartsWith("spin_front_") || name == "spin_back") ArmGroundWeaponFall(name);
            // Assist calls get no weapon voice here.
            if (!name.StartsWith("assist_call_", StringComparison.Ordinal)) PilotWeaponVoice(name, 25);
            // Actions whose name starts with cs_ deal Secondary damage and all others deal Special
            // damage.
            combatGroup = new DraratixDamageGroup { Source = name.StartsWith("cs_") ? DamageSource.Secondary : DamageSource.Special };
            // Attack speed is floored at 0.1 so dividing by it stays bounded; a 1.2 s action at
            // speed 1.5 ends 0.8 s later.
            sourceAttackSpeed = Mathf.Max(.1f, Body.attackSpeed);
            sourceStarted = Time.time; sourceCursor = 0; sourceRoot = root; sourceStationary = stationary;
            sourcePoseTime = 0f; sourcePoseUpdated = Time.time; sourceRate = 1f;
            Visual.BeginNativeSource("weapon"); bd = false; dashUntil = 0f;
            if (stationary)
            {
                OriginalMotion.Stop();
                BeginWeaponCarry(name, previousVelocity);
            }
            else
            {
                // Moving shots only carry when rooted and a carry profile exists.
                DraratixWeaponCarryAssets.Profile profile;
                if (root && TryWeaponCarryProfile(name, out profile))
                    BeginWeaponCarry(name, previousVelocity);
            }
            ActionUntil = Time.time + action.duration / sourceAttackSpeed;
            // Runs one update right away so events at time 0 fire in the starting frame.
            UpdateSourceWeapon();
        }
        /// <summary>
        /// Ends the current action early, clearing the same state as a normal end. Here the carry
        /// ends with false, while UpdateSourceWeapon passes true when an action runs to completion.
        /// </summary>
        private void CancelSourceAction()
        {
            if (Visual != null) Visual.ClearNativeBody();
            EndWeaponCarry(false); ClearGroundWeaponFall();
            if (Visual != null) Visual.InvalidatePilotPose();
            sourceAction=null; sourceStationary=false; sourceRoot=false; ReleaseSourcePods(); SourceMaskVisible=false;
            mainBurst=mainRecovery=false;
        }
        /// <summary>
        /// Moves the native pose to the given action time and copies back the pose time that the
        /// visual reports.
        /// </summary>
        private void AdvanceSourcePose(double actionAge)
        {
            Visual.AdvanceNativeSource(actionAge); sourcePoseTime = Visual.NativeSourcePoseTime;
            sourcePoseUpdated = Time.time;
        }
        /// <summary>
        /// Advances the current action each frame. Part channels tick in 60-per-second frame units,
        /// scaled by attack speed while an action runs. Events must be sorted by time, because the
        /// cursor stops at the first one still ahead.
        /// </summary>
        private void UpdateSourceWeapon()
        {
            UpdatePodParts();
            if (SourceParts != null) SourceParts.Advance(Time.deltaTime * 60f * (sourceAction==null?1f:sourceAttackSpeed));
            if (sourceAction == null) return;
            // Age is scaled action time: at speed 2, 0.3 s after start gives an age of 0.6, so
            // events at 0.5 and 0.6 fire but one at 0.61 waits.
            float age = (Time.time - sourceStarted) * sourceAttackSpeed;
            while (sourceCursor < sourceAction.events.Length && sourceAction.events[sourceCursor].time <= age + .0001f)
            {
                DraratixSourceWeapons.Event evt = sourceAction.events[sourceCursor++];
                // The pose is moved to each event's own time before the event is applied, so shots
                // and clip binds see the pose as it was at that moment.
                AdvanceSourcePose(evt.time);
                if (evt.kind == 1) FireSourceShot(evt.key, sourceAction.name, evt.time, age, false);
                else if (evt.kind == 2)
                {
                    if (Visual != null) Visual.InvalidatePilotPose();
                    ActionClip = evt.clip;
                    // Kind 2 binds a new clip and, on rooted actions, restarts root motion at the
                    // clip's start offset, playing at the event rate times attack speed.
                    Visual.BindNativeSource(evt.clip, evt.start, evt.rate, evt.nativeBind);
                    sourcePoseTime = Visual.NativeSourcePoseTime;
                    sourceRate = evt.rate; ActionStarted = Time.time - evt.start;
                    ActionUntil = sourceStarted + sourceAction.duration / sourceAttackSpeed;
                    if (sourceRoot) { OriginalMotion.Begin(evt.clip, Facing(), false, false); OriginalMotion.Seek(evt.start); OriginalMotion.SetRate(sourceRate * sourceAttackSpeed); }
                }
                else if (evt.kind == 3)
                {
                    Visual.NativeSourceRate(evt.rate); sourceRate = evt.rate;
                    if (sourceRoot) OriginalMotion.SetRate(evt.rate * sourceAttackSpeed);
                }
                else if (evt.kind == 4) ApplyWeaponPart(evt.args);
                else if (evt.kind == 5)
                {
                    SourceMaskVisible = evt.slot != 0;
                    if (Visual != null) Visual.InvalidatePilotPose();
                }
            }
            // After the events, the pose is moved to the current age, capped at the duration.
            AdvanceSourcePose(Math.Min(age, sourceAction.duration));
            if (sourceStationary) Body.inputBank.moveVector = Vector3.zero;
            // Once the age reaches the duration, the action clears itself and sets ActionUntil to
            // now.
            if (age >= sourceAction.duration)
            {
                Visual.ClearNativeBody(); EndWeaponCarry(true); sourceAction = null; sourceStationary = false;
                sourceRoot = false; SourceMaskVisible = false; ActionUntil = Time.time;
            }
        }
        /// <summary>
        /// True only while an action is running and was started as stationary.
        /// </summary>
        private bool IsSourceStationary { get { return sourceAction != null && sourceStationary; } }
    }
}
