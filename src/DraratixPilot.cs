/*
 * Drives a playable character that swaps the stock model for a loaded one and turns keyboard or
 * scripted test input into gun, missile, melee, dash and boost actions. Start waits for the
 * replacement visual to load, hides the native renderers and writes a readiness file. After that,
 * each frame runs through LocalInput as a gate. Update handles reloads, the awakening gauge and
 * key presses. BeforeGatherInputs and FixedUpdate rewrite the input bank and motor velocity, and
 * AfterHandleMovements ticks melee and root motion after the motor has moved. Many timers hold
 * absolute Time.time deadlines shared between these callbacks.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview
{
    [DefaultExecutionOrder(-100)]
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        public CharacterBody Body;
        public Preview Visual;
        public DraratixTargetLock TargetLock;
        public DraratixOriginalMotion OriginalMotion;
        public bool Firing; public int Rounds, MissilesFired; public float AwakeningGauge;
        public string ActionClip; public float ActionUntil, ActionStarted;
        /// <summary>
        /// mainReload and missileReload hold the Time.time when the magazine refills, with 0
        /// meaning no reload is running; subReload and spinReload hold the time of the next
        /// single-charge regain.
        /// </summary>
        float mainReload, missileReload, subReload, spinReload, nextShot, nextMissile, nextBoost, nextBarrage, nextSpin;
        /// <summary>
        /// awakeUntil is read by Awakened; dashUntil lets FixedUpdate keep forcing dashVelocity
        /// until it passes.
        /// </summary>
        float awakeUntil, awakeDuration, nextJump, dashUntil;
        Vector3 dashVelocity;
        Font font;
        /// <summary>
        /// jumpRequested is consumed once by BeforeGatherInputs, which turns it into a fresh jump
        /// press.
        /// </summary>
        bool qaFire, jumpRequested;
        /// <summary>
        /// While Time.time is below qaMoveUntil, scripted control pushes the body forward, and
        /// while below qaJumpUntil it holds jump down each physics step.
        /// </summary>
        float qaMoveUntil, qaJumpUntil;
        bool firstUpdate;
        /// <summary>
        /// Awakened holds only while the current time is before awakeUntil, so the state ends by
        /// itself with no explicit reset.
        /// </summary>
        public bool Awakened { get { return Time.time < awakeUntil; } }
        public bool QAControlling;
        Vector3 qaSafeFoot; bool qaSafeFootReady;
        bool qaAwakeningPress, qaAwakeningPresentation;
        public int AwakeningInputEvents;
        public string AwakeningInputResult;
        bool awakeningAttackUsed;
        public uint NetworkShotSequence;
        uint networkStateSequence;
        uint lastNetworkShot, lastNetworkState, lastRemotePose;
        float nextNetworkState, networkReceivedAt, networkActionAge;
        string networkAction; uint networkPoseToken; int networkCursor;
        string lastNetworkName, lastNetworkClip;
        public DraratixBDInputSelector BDInputSelector;
        public int BDInputDecisions, BDInputLastMask;
        public uint BDInputLastChoice;
        BDFlowPath captureBDFlow;
        float bdFlowAge;
        bool qaMainStartupBypass;
        Quaternion bdSteeringBasis;
        bool qaBDTurnInput;
        int qaBDTurnMask;
        Vector3 qaBDTurnCamera;
        BDTurnPath captureBDTurnPath;
        float bdTurnQAAge;
        public int NativeRunStartSerial;
        public float NativeRunStartHeading;
        bool nativeRunInput;
        public float NativeBDStartHeading;
        public int NativeBDStartSerial;
        DraratixBDReleaseSource bdRelease;
        float bdReleaseRemainder;
        public int BDReleaseBegins, BDReleaseWrites, BDReleaseCompletions, BDReleaseCancels;
        public Vector3 BDReleaseCaptured, BDReleaseLastWritten;
        bool captureReleaseQA;
        float releaseQAAge;
        Vector3 releaseQAFoot;
        public int OriginalReactionEvents;
        bool qaTraversalSample;
        /// <summary>
        /// Bitmasks over W, S, A and D at bits 0 to 3, read by ReadKey, ReadKeyDown and ReadKeyUp
        /// during a scripted traversal sample.
        /// </summary>
        int qaDirectionDown, qaDirectionUp, qaDirectionHeld;
        /// <summary>
        /// A single scripted step key that ReadKeyDown reports once and then resets to
        /// KeyCode.None.
        /// </summary>
        KeyCode qaStepKeyDown;
        int stepMinimumFrames;
        bool moonGravityOwned; float moonSavedGravity;
        DraratixMoonStartup moonStartup;
        DraratixWeaponCarry weaponCarry; bool weaponCarryFinishingRoot;
        public int WeaponCarryWrites;
        bool groundingFallArmed, groundingFallSawAir; string groundingFallWeapon;
        bool neutralIMotion; float neutralIMotionClock, niRemainder; Vector3 neutralIHeading; DraratixNIStage niStage;
        public int NeutralIMotionWrites, NeutralIRecoveryWrites;
        public Vector3 NeutralILastWritten, NeutralICapturedRecovery;
        public float NeutralILastElapsed; public int NeutralISourceSpeed;
        float qaTraceAt;
        bool chargeHeld, chargeSuspended, pendingCS; float chargeSuspendedAt, pendingCSUntil; string pendingCSDirection;
        bool qaChargeInput, qaHeldU, qaHeldI;
        public int ChargedInputReleases;
        int heelApproachBranch; bool heelApproach; public Vector3 LastHeelApproachVelocity;
        bool neutralICost; float neutralICostStart, neutralICostEnd; int neutralIPaidCallbacks;
        public int NeutralIStarts, NeutralICostCallbacks, NeutralICostUnits;
        public float LastNeutralIStarted, LastNeutralICostEnd;
        public int DirectionalICostEvents, LastDirectionalISelector, LastDirectionalICostUnits;
        public int LastLandingTier, LastLandingHundredths;
        public float LastLandingGauge, LastLandingStarted;
        bool boostLandingLatched;
        bool backActive, backCaptured, backApproach;
        float backBegin, backCaptureAt; int backCursor;
        CharacterBody backVictim; Vector3 backFacing, backPreviousCore; float backMotorGravity;
        CharacterMotor backMotor; bool backMotorEnabled, backKccEnabled;
        Rigidbody backRigid; bool backRigidKinematic, backRigidGravity; Vector3 backRigidVelocity;
        public int BackContactCandidates; public string BackContactDiagnostic; public float BackMeleeLastContactFrame;
        public int BackMeleeStarts, BackMeleeGrabs, BackMeleeShots, BackMeleeMissiles, BackMeleeReleases;
        GroundCameraCheck groundCameraCheck;
        /// <summary>
        /// In seconds, the same length as TapWindow.
        /// </summary>
        const float CancelInputBuffer = .25f;
        bool pendingMain, pendingI; float pendingMainUntil, pendingIUntil; string pendingIDirection; float pendingILateral;
        public int GuidanceEpoch, BufferedMainStarts, SourceICancels, SourceJCancels, QueuedIStarts, MissileTrailStarts, MissileTrailFrames, MissileTrailVisibleFrames;
        public DraratixDeathscytheActor AssistActor;
        public int AssistCalls, AssistSpecialCalls; public float AssistReload;
        bool assistPending, assistSpecialUsed, pendingAssistSpecial; float assistAt;
        public bool LastWarheadProbePassed;
        public int PersistentBlastStarts, PersistentBlastFrames, PersistentBlastVisibleFrames;
        static float[] bdNativeSpeed;
        public int BDSourceFrame, BDVelocityWrites, BDRunSpeedWrites, BDPaceFrame;
        public Vector3 BDLastRoot, BDLastThrust, BDLastUncapped, BDLastWritten, BDLastObserved;
        public float BDSourceSpeed, BDRunSpeedLimit, BDLastHorizontalSpeed, BDPaceTarget, BDInitialPaceSpeed;
        public DraratixBDNormalSource NormalBDSource;
        float bdNativeRemainder; bool captureNormalBDQA;
        DraratixDamageGroup combatGroup;
        int qaHeelTargetHits; HealthComponent qaHeelTarget;
        bool heelActive, heelRecovery, heelSawAir;
        public int HeelStarts, HeelHitWindows, HeelHits, HeelContacts;
        public float HeelLastHitFrame, HeelLastContactActionFrame;
        Vector3 heelLeft, heelRight; bool heelPrevious;
        float boostFrames; bool qaHoldThrust;
        public int BoostSourceTicks, BoostExhaustions; public float LastSourceBeginCost;
        public const float MainHorizontalArc = 113f;
        public const float MainTurnFrames = 10f;
        public int MainSelectionYawHundredths; public bool MainLeftArm; public int MainAimSerial, MainTurnCount; public float MainTurnRemaining;
        bool mainTurnShot; Vector3 mainHeading; public float MainVisualStarted;
        bool qaAimEnabled, qaHeadingMoving; Vector3 qaAimPoint, qaHeadingVector;
        const float TapWindow = .25f;
        bool lastBoostTapGround, lastBoostTapJump;
        bool bd, bdLoop, qaHoldBD; KeyCode bdButton;
        public int BDStarts, StepStarts, NativeJumpPoseSerial;
        bool wasGrounded; float recoveryAt; bool boostSpent;
        public bool LandingRecoveryPending; public float LandingUntil;
        SpecialMove specialMove; bool specialSawAir, moonDropped, groundedStep, specialGuidanceBroken; float specialLandingEnd; string specialDirection;
        public int MoonStarts, MoonDrops, MoonContacts, SideMainCancels, GroundStepMainCancels;
        int specialQAGroundLayer;
        public const float SourceNormalChargeSeconds = 1f;
        public OriginalScenePartChannels SourceParts; public bool SourceMaskVisible;
        DraratixSourceWeapons.Action sourceAction; float sourceStarted, sourcePoseTime, sourcePoseUpdated; int sourceCursor; bool sourceRoot, sourceStationary; int normalMissileSide;
        public int SourceShotsFired, MissingSourceMuzzles;
        bool mainWasHeld, mainBurst, mainRecovery; int mainPairs; float mainNextPair, mainBurstStarted;
        public int AwakeningBlastEvaluations, AwakeningBlastHits, AwakeningBlastZones, AwakeningBlastPulses, AwakeningWarheadHits;
        public string LastWarheadContact;
        /// <summary>
        /// Under scripted control with a traversal sample, movement keys come from qaDirectionHeld.
        /// For example, a mask of 0b1001 reports W and D as held and S and A as up. Other keys read
        /// false under scripted control, so real keyboard input never leaks into a test.
        /// </summary>
        bool ReadKey(KeyCode key) {
            if (QAControlling && qaTraversalSample) {
                int idx = System.Array.IndexOf(new[] { KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D }, key);
                if (idx >= 0) return (qaDirectionHeld & (1 << idx)) != 0;
            }
            return !QAControlling && Input.GetKey(key);
        }
        /// <summary>
        /// Like ReadKey, but a scripted step key or Q press is consumed here, so each one fires for
        /// exactly one call.
        /// </summary>
        bool ReadKeyDown(KeyCode key) {
            if (QAControlling && qaTraversalSample) {
                int idx = System.Array.IndexOf(new[] { KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D }, key);
                if (idx >= 0) return (qaDirectionDown & (1 << idx)) != 0;
            }
            if (QAControlling && key == qaStepKeyDown && qaStepKeyDown != KeyCode.None) {
                qaStepKeyDown = KeyCode.None; return true;
            }
            if (QAControlling && key == KeyCode.Q && qaAwakeningPress) { qaAwakeningPress = false; return true; }
            return !QAControlling && Input.GetKeyDown(key);
        }
        bool ReadKeyUp(KeyCode key) {
            if (QAControlling && qaTraversalSample) {
                int idx = System.Array.IndexOf(new[] { KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D }, key);
                if (idx >= 0) return (qaDirectionUp & (1 << idx)) != 0;
            }
            return !QAControlling && Input.GetKeyUp(key);
        }
        /// <summary>
        /// Gates all local control. It needs the loaded visual, authority over a player-controlled
        /// body that is alive, an unpaused timescale, and the first local user owning this body
        /// with no UI focused.
        /// </summary>
        bool LocalInput() {
            if (Visual == null || !Visual.PilotReady) return false;
            if (Body == null || !Body.hasEffectiveAuthority || !Body.isPlayerControlled) return false;
            HealthComponent health = Body.healthComponent;
            if (health == null || !health.alive || Time.timeScale <= 0f) return false;
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            return user != null && user.cachedBody == Body && !user.isUIFocused;
        }

        /// <summary>
        /// Runs as a coroutine so it can yield until the replacement model finishes loading. Bodies
        /// whose name lacks the expected prefix disable the component at once.
        /// </summary>
        IEnumerator Start() {
            Body = GetComponent<CharacterBody>();
            TargetLock = GetComponent<DraratixTargetLock>();
            OriginalMotion = GetComponent<DraratixOriginalMotion>();
            if (Body == null || !Body.name.StartsWith("EvsaVelPreviewBody")) { enabled = false; yield break; }
            Transform model = Body.modelLocator.modelTransform;
            GameObject visualObject = new GameObject("OriginalDraratixPlayableVisual");
            visualObject.transform.SetParent(transform, false);
            Visual = visualObject.AddComponent<Preview>();
            Visual.InitializePilot(DraratixContent.Root, Body, null);
            // The font is created here for on-screen text drawn with this component.
            font = Font.CreateDynamicFontFromOSFont("Microsoft YaHei", 15);
            RoR2.Skills.SkillDef sp = Body.skillLocator.special.skillDef;
            // The special skill's name suffix picks awakening variant F or E; any other suffix
            // leaves AwakeningType untouched.
            if (sp != null) {
                if (sp.skillName.EndsWith("_F")) AwakeningType = "F";
                else if (sp.skillName.EndsWith("_E")) AwakeningType = "E";
            }
            while (!Visual.PilotReady && !Visual.LoadFailed) yield return null;
            // On a load failure it stops before hiding renderers, so the stock model stays
            // visible.
            if (Visual.LoadFailed) { Debug.LogError("[EvsaVel] Original model failed; native renderer retained. " + Visual.LoadFailure); yield break; }
            // Renderers are hidden by forcing rendering off rather than being disabled, and
            // inactive children are included.
            if (model != null) foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
            PrepareAssist();
            // Only the authoritative copy writes the readiness evidence and may start the
            // automated smoke test.
            if (Body.hasEffectiveAuthority) {
                File.WriteAllText(EvidencePath("pilot_ready.json"), "{\"ready\":true,\"dedicated_body\":true,\"original_model_loaded\":true,\"local_authority\":true,\"stage3_complete\":false}");
                if (DraratixContent.AutoTest) StartCoroutine(GuardedSmoke());
            }
        }

        string EvidencePath(string name) {
            return DraratixRuntimeFiles.EvidencePath(name);
        }
        /// <summary>
        /// Real WASD keys win first, and any held forward or back key outranks sideways: with W and
        /// D held, x=1 and z=1, and z being nonzero gives "front". Otherwise the move vector is
        /// projected on the flattened facing and its right vector, and the larger axis wins. A move
        /// vector with squared length under .05 gives "neutral".
        /// </summary>
        public string Direction() {
            if (!QAControlling) {
                int x = (ReadKey(KeyCode.D)?1:0)-(ReadKey(KeyCode.A)?1:0), z = (ReadKey(KeyCode.W)?1:0)-(ReadKey(KeyCode.S)?1:0);
                if (x != 0 || z != 0) return z == 0 ? (x >= 0 ? "right" : "left") : (z >= 0 ? "front" : "back");
            }
            // A near-vertical aim leaves almost no horizontal part, so the body's forward axis
            // replaces it before normalizing.
            Vector3 move = Body.inputBank.moveVector, forward = Facing(); forward.y = 0f; if (forward.sqrMagnitude<.01f) forward=transform.forward; forward.Normalize();
            float zAxis = Vector3.Dot(move, forward), xAxis = Vector3.Dot(move, Vector3.Cross(Vector3.up, forward));
            if (move.sqrMagnitude < .05f) return "neutral";
            return Mathf.Abs(xAxis) > Mathf.Abs(zAxis) ? (xAxis < 0 ? "left" : "right") : (zAxis < 0 ? "back" : "front");
        }
        /// <summary>
        /// Fallback chain: requested movement, then the flattened aim direction, then
        /// transform.forward, so the result is always a unit vector even with no input.
        /// </summary>
        Vector3 MoveDirection() {
            Vector3 requested = ResponsiveMoveRequest();
            if (requested.sqrMagnitude < .05f) { requested = Body.inputBank.aimDirection; requested.y = 0f; }
            if (requested.sqrMagnitude < .05f) requested = transform.forward;
            return requested.normalized;
        }
        public void Animate(string suffix, float seconds) {
            ActionClip = suffix; ActionStarted = Time.time; ActionUntil = Time.time + seconds;
        }
        /// <summary>
        /// Horizontal facing from the aim ray; a straight up or down aim falls back to
        /// transform.forward.
        /// </summary>
        Vector3 Facing() { Ray ray=OwnAimRay(); Vector3 v=ray.direction; v.y=0; return v.sqrMagnitude > .01f ? v.normalized : transform.forward; }
        /// <summary>
        /// Priority order: a captured back-melee victim, then a scripted aim point, then the target
        /// lock's adjusted ray, then the raw input ray.
        /// </summary>
        Ray OwnAimRay() {
            if (backActive && backCaptured && backVictim != null)
                return new Ray(Body.corePosition, (BackTargetPoint - Body.corePosition).normalized);
            if (QAControlling && qaAimEnabled) return new Ray(Body.corePosition, (qaAimPoint-Body.corePosition).normalized);
            Ray raw = Body.inputBank.GetAimRay(); if (TargetLock != null) return TargetLock.AimRay(raw); return raw;
        }
        /// <summary>
        /// Clearing bd and dashUntil first stops the boost-dash state and FixedUpdate's dash branch
        /// from competing with the root motion about to start.
        /// </summary>
        void RootAction(string suffix, bool reverse=false) {
            bd=false; dashUntil=0f;
            OriginalMotion.Begin(suffix, Facing(), reverse, false);
            Animate(suffix, OriginalMotion.Duration);
        }
        /// <summary>
        /// Called after the motor's movement step. The melee ticks run before OriginalMotion.Tick
        /// so they can start or stop root motion in the same frame, and heading and overheat
        /// suppression are applied last over the result.
        /// </summary>
        public void AfterHandleMovements() {
            if (OriginalMotion != null && LocalInput()) {
                TickSpecialMelee(); TickForwardMelee(); TickBackMelee();
                OriginalMotion.Tick();
                TickWeaponCarry();
                ApplyBodyHeading();
                SuppressOverheatLocomotion();
                // During landing lock without root motion, horizontal velocity and move direction
                // are zeroed every call while vertical velocity is kept, so the body can still
                // fall.
                if (LandingLocked && !OriginalMotion.IsRootActive) {
                    Body.characterMotor.moveDirection = Vector3.zero;
                    Vector3 v = Body.characterMotor.velocity; v.x = v.z = 0f;
                    Body.characterMotor.velocity = v;
                }
            }
        }
        string ContextClip(string ground, string air) { return Body.characterMotor == null || Body.characterMotor.isGrounded ? ground : air; }
        void Update() {
            // The handling trace and network state run before the authority check, so
            // non-authoritative copies still consume replicated state.
            TraceHandlingQA();
            UpdateNetworkState();
            if (Body != null && !Body.hasEffectiveAuthority) return;
            if (backActive && Body != null && (Body.healthComponent == null || !Body.healthComponent.alive)) CancelBackMelee();
            // Losing local control clears firing, suspends charge input and drops queued inputs
            // and traversal intent, so nothing fires late when control returns.
            if (!LocalInput()) { Firing = false; SuspendChargeInput(); ClearQueuedInputs(); ForgetTraversalIntent(); return; }
            float dt=Time.deltaTime; bool grounded=Body.characterMotor!=null && Body.characterMotor.isGrounded;
            UpdateItemCapacity();
            UpdateNeutralICost();
            // previousHealth is seeded on the first controlled frame so the first damage
            // comparison has no false jump.
            if (!firstUpdate) { firstUpdate=true; previousHealth=Body.healthComponent.combinedHealth; }
            float hp=Body.healthComponent.combinedHealth;
            // Damage fills the gauge in proportion to max health. For example, losing 50 of 200
            // health adds 50/200*45 = 11.25, capped at 100.
            if(hp<previousHealth) AwakeningGauge=Mathf.Min(100,AwakeningGauge+(previousHealth-hp)/Mathf.Max(Body.maxHealth,1f)*45f);
            // Outside awakening the gauge also rises passively by .35 per second, about 286
            // seconds from empty to full.
            previousHealth=hp; if(!Awakened) AwakeningGauge=Mathf.Min(100,AwakeningGauge+dt*.35f);
            UpdateBoostRecovery(grounded); UpdateTraversal(); UpdateAssist(); UpdateSourceWeapon(); UpdateSourceBoost();
            if (mainReload > 0f && Time.time >= mainReload) { mainAmmo = 150; mainReload = 0f; }
            if (missileReload > 0f && Time.time >= missileReload) { missileAmmo = MissileCapacity; missileReload = 0f; }
            // Sub and spin charges regain one at a time up to 2, and each regain schedules the
            // next from the current time.
            if (subAmmo < 2 && Time.time >= subReload) { subAmmo++; subReload = Time.time + ItemRecharge(8f, Body.skillLocator.special); }
            if (spinAmmo < 2 && Time.time >= spinReload) { spinAmmo++; spinReload = Time.time + ItemRecharge(7f, Body.skillLocator.special); }
            if (ReadKeyDown(KeyCode.I)) QueueI();
            TryQueuedI();
            if (ReadKeyDown(KeyCode.Q)) HandleAwakeningKeyDown();
            // The main burst is updated even while landing-locked, with its held flag forced
            // false, so a release is still seen.
            UpdateMainBurst(!LandingLocked && (Body.inputBank.skill1.down || ReadKey(KeyCode.J) || qaFire));
            UpdateChargeInput();
            if (LandingLocked) return;
            if (ReadKeyDown(KeyCode.K)) Barrage(false);
            if (ReadKeyDown(KeyCode.O)) Spin();
        }
        /// <summary>
        /// Runs before the body reads input. Stationary source actions zero movement, and scripted
        /// control replaces movement and pushes every skill and jump button up so held real keys
        /// cannot reach the bank.
        /// </summary>
        public void BeforeGatherInputs() {
            if (!LocalInput()) return;
            if (IsSourceStationary) Body.inputBank.moveVector = Vector3.zero;
            if (QAControlling) {
                Body.inputBank.moveVector = qaHeadingMoving ? qaHeadingVector : Time.time < qaMoveUntil ? transform.forward : Vector3.zero;
                Body.inputBank.jump.PushState(false); Body.inputBank.skill1.PushState(false); Body.inputBank.skill2.PushState(false); Body.inputBank.skill3.PushState(false); Body.inputBank.skill4.PushState(false);
                    } else if (Time.time < qaMoveUntil) Body.inputBank.moveVector = transform.forward;
            // Pushing false and then true creates a fresh press edge, and clearing
            // hasPressBeenClaimed lets the jump logic treat it as unused.
            if (jumpRequested) { Body.inputBank.jump.PushState(false); Body.inputBank.jump.PushState(true); Body.inputBank.jump.hasPressBeenClaimed=false; jumpRequested=false; }
            SuppressOverheatLocomotion();
        }
        /// <summary>
        /// Physics-step overrides. Active root motion returns before the dash and boost writes, so
        /// those never fight the animation's movement.
        /// </summary>
        void FixedUpdate() {
            if (!LocalInput()) return;
            TickGroundWeaponFall();
            CharacterMotor motor=Body.characterMotor; if(motor==null)return;
            if (Time.time < qaMoveUntil) Body.inputBank.moveVector = transform.forward;
            if (Time.time < qaJumpUntil) Body.inputBank.jump.PushState(true);
            if (OriginalMotion != null && OriginalMotion.IsRootActive) return;
            // A dash rewrites velocity every step until dashUntil, and the move vector follows it
            // so facing logic agrees.
            if (Time.time < dashUntil) { motor.velocity=dashVelocity; Body.inputBank.moveVector=dashVelocity.normalized; return; }
            // Boost thrust only raises vertical speed to at least 4, so a faster upward speed is
            // kept.
            if (BoostThrusting) { Vector3 v=motor.velocity; v.y=Mathf.Max(v.y,4f); motor.velocity=v; }
        }
        void StartWeaponRoutine(IEnumerator routine) { weaponRoutines.Add(StartCoroutine(routine)); }
        void StopAllWeaponRoutines() {
            foreach (Coroutine routine in weaponRoutines) if (routine != null) StopCoroutine(routine);
            weaponRoutines.Clear();
        }
        /// <summary>
        /// Server-only. Each call fires two bullets. When consuming, it needs at least 2 rounds and
        /// no running reload, so a 150-round magazine gives 75 calls before a 6-second reload.
        /// Non-consuming calls, as from BarrageFire, skip ammo entirely.
        /// </summary>
        void FireGatling(float coefficient,bool consume)
        {
            if(!NetworkServer.active || (consume && (mainReload > 0f || mainAmmo < 2)))return;
            if(consume){ mainAmmo-=2; if(mainAmmo<=0)mainReload=Time.time+6f; }
            Ray ray=OwnAimRay();
            for(int i=0;i<2;i++)
            {
            // Awakening adds 15% damage. Crit is rolled per bullet.
            new BulletAttack{owner=gameObject,weapon=gameObject,origin=ray.origin,aimVector=ray.direction,
            damage=Body.damage*coefficient*(Awakened?1.15f:1f),force=10,bulletCount=1,minSpread=0f,maxSpread=1.5f,
            maxDistance=160f,procCoefficient=.5f,falloffModel=BulletAttack.FalloffModel.DefaultBullet,
            tracerEffectPrefab=DraratixContent.Tracer,
            isCrit=Body.RollCrit(),radius=.08f}.Fire();
            Rounds++;
            }
            // Each call adds .08 gauge outside awakening, whether or not it consumed ammo.
            if(!Awakened)AwakeningGauge=Mathf.Min(100,AwakeningGauge+.08f);
        }

        /// <summary>
        /// Chooses one action per press: charged goes to the charged shot, front and back go to
        /// melee, and left, right or neutral fire ordinary micro missiles.
        /// </summary>
        public void MicroMissiles(bool charged)
        {
            if (LandingLocked) return;
            if (charged) { FireSourceCS(null); return; }
            if (Direction() == "front") { BeginForwardMelee(); return; }
            if (Direction() == "back") { BeginBackMelee(); return; }
            FireOrdinaryMicro();
        }

        /// <summary>
        /// Fires count missiles .065 s apart, alternating right and left by index parity (i=0
        /// spawns .4 to the right, i=1 .4 to the left), with a slight upward and sideways bias.
        /// Only the server spawns projectiles, but every copy waits out the same timing.
        /// </summary>
        IEnumerator FireMissileSalvo(int count,float coefficient)
        {
            for(int i=0;i<count;i++)
            {
                // Death mid-salvo stops the loop and also skips the gauge reward at the end.
                if(Body==null||Body.healthComponent==null||!Body.healthComponent.alive)yield break;
                if(NetworkServer.active && DraratixContent.Missile != null)
                {
                    Ray ray=OwnAimRay(); Vector3 shotDirection=(ray.direction + Vector3.up * .25f + transform.right *((i%2==0?1:-1)*.16f)).normalized;
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo{projectilePrefab=DraratixContent.Missile,
                        target=TargetLock!=null?TargetLock.ProjectileTarget():null,position=Body.corePosition+transform.right*((i%2==0?1:-1)*.4f),
                        rotation=Util.QuaternionSafeLookRotation(shotDirection),owner=gameObject,
                        damage=Body.damage*coefficient*(Awakened?1.15f:1f),
                        force=30,crit=Body.RollCrit()});
                    MissilesFired++;
                }
                yield return new WaitForSeconds(.065f);
            }
            // The gauge reward is paid once after the full salvo: 12 missiles add 1.8.
            if(!Awakened)AwakeningGauge=Mathf.Min(100,AwakeningGauge+count*.15f);
        }
        public void Boost() { QueueI(); }

        bool ExecuteI(string dir, float lateral)
        {
            if (!LocalInput() || !CanStartI() || BoostGauge < 20f || Time.time < nextBoost) return false;
            bool started;
            if (dir == "left" || dir == "right" || dir=="front" || dir=="back") started=BeginSpecialMelee(dir,lateral);
            else { StopWeaponAction(); OriginalMotion.Stop(); BeginNeutralIMotion(); started=true; }
            if (started) { DeductDirectionalI(dir); nextBoost = Time.time + .55f; }
            return started;
        }
        public void Barrage(bool awakeningAttack)
        {
            // The awakening attack bypasses every other check here, including landing lock.
            if (awakeningAttack) { AwakeningAttack(); return; }
            if (!LocalInput() || LandingLocked) return;
            string direction=Direction();
            // Back calls the assist and spends no sub charge.
            if(direction=="back"){ CallAssist(); return; }
            if(subAmmo == 0)return;
            // A sub action already playing blocks a new one without spending a charge.
            if(sourceAction!=null && sourceAction.name.StartsWith("sub_")) return;
            // Using a charge from full starts the regain timer; below full, the running timer is
            // left alone.
            if(subAmmo==2)subReload=Time.time+ItemRecharge(7f, Body.skillLocator.special);
            subAmmo--; nextBarrage=Time.time+.05f;
            string prefix = direction=="front"?"sub_front":direction=="left"?"sub_left":direction=="right"?"sub_right":"sub_neutral";
            // Front and neutral choose an airborne variant in the air, for example
            // "sub_front_air"; left and right have no air variant.
            if((direction=="front"||direction=="neutral") && !Body.characterMotor.isGrounded)prefix += "_air";
            // Directional variants pass true for the second flag and neutral passes true for the
            // third.
            BeginSourceAction(prefix,direction!="neutral",direction=="neutral");
        }
        /// <summary>
        /// The missile salvo runs as its own tracked routine alongside this gatling loop: 12 pulses
        /// .08 s apart, about .96 s normally, or 20 pulses with 24 missiles when awakened. Gatling
        /// pulses here never consume magazine ammo.
        /// </summary>
        IEnumerator BarrageFire(bool awakened)
        {
            StartWeaponRoutine(FireMissileSalvo(awakened?24:12,awakened?1.8f:1.1f));
            for(int i=0;i<(awakened?20:12);i++)
            {
                if(Body==null||!Body.healthComponent.alive)yield break;
                FireGatling(awakened?.7f:.45f,false);
                yield return new WaitForSeconds(.08f);
            }
        }
        /// <summary>
        /// Mirrors Barrage's charge handling with spin charges, picking a pose by direction. Only
        /// front splits by ground, giving "spin_front_gnd" or "spin_front_air".
        /// </summary>
        public void Spin()
        {
            if (!LocalInput() || LandingLocked || spinAmmo == 0) return;
            if(spinAmmo==2)spinReload=Time.time+ItemRecharge(7f, Body.skillLocator.special);
            spinAmmo--; nextSpin=Time.time+.05f;
            string direction=Direction();
            string pose = direction=="front"?"spin_front_"+(Body.characterMotor.isGrounded?"gnd":"air"):
                direction=="back"?"spin_back":direction=="left"?"spin_left":direction=="right"?"spin_right":"spin_neutral";
            BeginSourceAction(pose,true,false);
        }
    }
}
