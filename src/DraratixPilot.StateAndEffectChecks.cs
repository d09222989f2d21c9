/*
 * Holds the per-instance state of the DraratixPilot MonoBehaviour: gauges, ammunition counts,
 * timing marks, reusable collider buffers, keyed lookups and trace lists. It also declares a
 * family of nested [Serializable] record classes that are plain data, with public booleans,
 * counts, floats, colors, vectors, strings and arrays and no methods. Some records nest others:
 * BDFlowCheck holds BDFlowPath entries, each holding BDFlowSample rows, and MissileFXCheck holds
 * three MissileFXCase slots. Most fields take the language defaults of false, zero or null, and
 * the few with explicit starting values are noted where they are declared.
 */
using System;
using System.Collections.Generic;
using AK.Wwise;
using EntityStates;
using UnityEngine;
using R2Audio = RoR2.Audio;
using UnityEngine.Networking;
using RoR2;
using RoR2.Networking;
using UI = UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// Fixed identifier tables shared by every instance. readonly fixes only the array
        /// reference, so assigning an element would still change the values every instance sees.
        /// </summary>
        static readonly uint[] leftPod = { 1845255005u, 1787928388u };
        static readonly uint[] rightPod = { 3116196994u, 3201343643u };
        /// <summary>
        /// Eight entries, four times the length of each single-side table above.
        /// </summary>
        static readonly uint[] legPods = { 3403232658u, 1406166056u, 618091710u, 3132342557u,
            513280589u, 2274450423u, 4036389729u, 1861418690u };
        /// <summary>
        /// Public fields on a MonoBehaviour are serialized by Unity, so a value saved on a scene or
        /// prefab instance overrides these initializers. Editing the 100, "S", 1 or 100 here does
        /// not change objects that were already saved.
        /// </summary>
        public float BoostGauge = 100f;
        /// <summary>
        /// A string, not an enum, so any text is accepted. The == operator on C# strings compares
        /// ordinally and is case-sensitive, so "s" does not equal "S".
        /// </summary>
        public string AwakeningType = "S";
        public int AssistAmmo = 1;
        public int BackShotRetention = 100;
        /// <summary>
        /// Four private counters declared together. missileAmmo starts at 40, the same as
        /// itemMissileCapacity below, while mainAmmo starts at 150.
        /// </summary>
        int mainAmmo = 150, missileAmmo = 40, subAmmo = 2, spinAmmo = 2;
        int itemMissileCapacity = 40;
        /// <summary>
        /// Keeps the Coroutine handles that StartCoroutine returns. In Unity such a handle can be
        /// passed to StopCoroutine on the same MonoBehaviour that started it.
        /// </summary>
        readonly List<Coroutine> weaponRoutines = new List<Coroutine>();
        float chargeStart = -1f;
        float previousHealth = -1f;
        /// <summary>
        /// Both start marks begin at -100, so a difference taken against time 0 already measures
        /// 100 seconds. networkAttackSpeed starts at 1 rather than the float default of 0.
        /// </summary>
        float networkAttackSpeed = 1f, lastNetworkSourceStart = -100f, lastNetworkActionStart = -100f;
        /// <summary>
        /// Keyed by uint, so each key maps to at most one group. Assigning through the indexer
        /// replaces an existing entry, while Add throws ArgumentException on a duplicate key.
        /// </summary>
        readonly Dictionary<uint, DraratixDamageGroup> networkGroups =
            new Dictionary<uint, DraratixDamageGroup>();
        /// <summary>
        /// Holds BDReleaseSample rows. Because the field is readonly, the list object is never
        /// replaced, but its contents can still be appended or cleared.
        /// </summary>
        readonly List<BDReleaseSample> releaseQATrace = new List<BDReleaseSample>();
        /// <summary>
        /// Unlike stepTapInput below, this field is not readonly, so the whole charge state object
        /// can be swapped for a new instance.
        /// </summary>
        DraratixChargeState chargeState = new DraratixChargeState();
        readonly DraratixStepTapState stepTapInput = new DraratixStepTapState();
        /// <summary>
        /// Both marks begin at negative infinity. Any finite time minus them is positive infinity,
        /// and a test such as now &gt;= nextStepAllowedAt holds for every finite now.
        /// </summary>
        double stepAcceptedAt = double.NegativeInfinity, nextStepAllowedAt = double.NegativeInfinity;
        string qaDiagnosticStage = "integration";
        /// <summary>
        /// The float counterpart of the step marks above: negative infinity compares below every
        /// finite Time.fixedTime value.
        /// </summary>
        float weaponCarryFixedTime = float.NegativeInfinity;
        /// <summary>
        /// A 64-slot buffer allocated once, so anything that fills it can hold at most 64
        /// colliders. Unlike heelColliders this field is not readonly, so the array itself can be
        /// replaced.
        /// </summary>
        Collider[] backOverlap = new Collider[64];
        List<Behaviour> backAI = new List<Behaviour>();
        List<bool> backAIEnabled = new List<bool>();
        /// <summary>
        /// Private record whose fields use underscore names. A serializer that writes field names,
        /// such as Unity's JsonUtility, would emit them exactly as spelled here.
        /// </summary>
        [Serializable] class SmokeEvidence
        {
            /// <summary>
            /// All twelve flags start false, and so does left_ground below.
            /// </summary>
            public bool ready, move_observed, jump_observed, bullets_fired, missiles_fired, boost_observed,
                barrage_observed, awakening_observed, dedicated_body, real_stage, no_pod, grounded_at_start;
            public string body, scene;
            /// <summary>
            /// Floats default to 0, so an unassigned distance or height reads as zero rather than
            /// as absent.
            /// </summary>
            public float distance, jump_height, max_up_velocity, boost_distance;
            public bool left_ground;
            public int rounds, missiles;
            public bool full_original_rules, stage3_complete;
        }
        /// <summary>
        /// actualRoR2 is the only member here with a non-default starting value, true. Every other
        /// flag starts false.
        /// </summary>
        [Serializable] public sealed class NetworkCheck
        {
            public bool packetRoundtrip, registeredHandlers, ownedLoopbackDelivered, serverDamage,
                duplicateRejected, wrongOwnerRejected, nonFiniteRejected, sourcePrefabIdentity,
                catalogRegistered, sourceWithoutPending, cleanup, actualRoR2 = true, twoIndependentPeersTested;
            public int missilePrefabs, accepted, rejected;
            public float damage;
            /// <summary>
            /// A string field with no initializer is null, so code reading failure must allow for
            /// null as well as for an empty message.
            /// </summary>
            public string failure;
        }
        /// <summary>
        /// As in NetworkCheck, only actualRoR2 starts true, and cases and writes start at zero.
        /// </summary>
        [Serializable] public sealed class TargetHoldCheck
        {
            public bool captured, stableContactOffset, exclusiveOwner, motorRestored,
                rigidRestored, aiRestored, cancelReleased, cleanup, actualRoR2 = true;
            public int cases, writes;
            public string failure;
        }
        [Serializable] public sealed class ControllersCheck
        {
            public bool rawBurstTable, sourceBlueRequests, allFourGraphsVisible,
                blueActualPixels, shootingAwakeningCancel, ordinaryShootingStaysOrdinary,
                neutralICancelRainbow, perTargetIntervals, compatibilityDamageCeiling,
                lateEntryHits, completeSourceAge, cleanup,
                actualRoR2 = true;
            public int bluePixels, blueCases, earlyHits, lateHits,
                evaluations;
            /// <summary>
            /// These array fields have no initializer and stay null until assigned, unlike the List
            /// fields in later records, which are created with their record.
            /// </summary>
            public int[] earlyFrames, lateFrames;
            public string[] effects;
            public string failure;
        }
        /// <summary>
        /// One row per entry in BlastCrowdCheck.victims. The frames array starts null.
        /// </summary>
        [Serializable] public sealed class BlastVictimCheck
        {
            public int id, hits;
            public int[] frames;
        }
        [Serializable] public sealed class BlastCrowdCheck
        {
            /// <summary>
            /// Every flag here starts false except actualRoR2.
            /// </summary>
            public bool sixVictims, sourceIntervals, multipleHurtboxesDeduplicated,
                exitAndReturn, strictSourceAge, cleanup, actualRoR2 = true;
            public int evaluations, duplicateHurtboxes, leftAt, returnedAt;
            /// <summary>
            /// Declared but not created, so its length is set by whichever array gets assigned.
            /// </summary>
            public BlastVictimCheck[] victims;
            public string failure;
        }
        [Serializable] public sealed class StepEffectsCheck
        {
            public bool nativeRequestParity, normalGraphBinding, rainbowGraphBinding,
                normalStripGeometry, rainbowStripGeometry, normalVisible, rainbowVisible,
                normalLifetime, rainbowLifetime, cleanup, exclusiveNormalRoute,
                actualRoR2 = true;
            public int sourceNonfiniteQuads, cases, maximumNormalStrips, maximumRainbowStrips, normalPixels,
                rainbowPixels;
            public bool actualNormalPixels, actualRainbowPixels;
            public string failure;
            public string[] observed;
            /// <summary>
            /// Null until assigned, like observed above.
            /// </summary>
            public int[] rootYaw;
        }
        [Serializable] public sealed class DepthCheck
        {
            public bool sourceDepthEnabled, nearOccludesFar, disabledControlShowsFar,
                cleanup, actualRoR2 = true;
            public int variants;
            /// <summary>
            /// Color is a struct, but Color[] is a reference type, so enabled and disabled start
            /// null rather than as empty arrays.
            /// </summary>
            public Color[] enabled, disabled;
            public string failure;
        }
        [Serializable] public sealed class DustCheck
        {
            public bool sourceCommandsHandled, groundStationary, groundMoving, airSuppressed,
                groundRequestAfterLanding, stopRequest, instantDelete, sourceGeometryVisible,
                allFiveGraphs, cleanup, actualRoR2 = true;
            /// <summary>
            /// Three integer counters that start at zero.
            /// </summary>
            public int starts, stops, sourceMask;
            public string failure, landingBeforeRequest;
        }
        [Serializable] public sealed class LightingCheck
        {
            public bool allVariantsSupported, sourceNormalsLoaded, sourceNormalRGBAExact,
                nativeFacePixels,
                normalRotationPixels,
                modelColorPixels, nativeFaceDirectionResponse, allModelFixturesVisible,
                allSourceLitRoutesVisible, sourceStreamsValid, isolatedFaceVertexIds, cleanup,
                actualRoR2 = true;
            /// <summary>
            /// Color fields are structs that start as (0,0,0,0), so an unassigned sample reads as
            /// transparent black.
            /// </summary>
            public Color faceFront, faceBack, rotationZero, rotationQuarter;
            public float faceError, rotationError, modelError;
            public int variants, litRouteFrames, litRenderers, litFaceRenderers, litModelRenderers;
            public string failure;
            public string[] shaders;
            public int[] routeLitPixels;
        }
        [Serializable] public sealed class EffectsFinalCheck
        {
            public bool sourceMaterialsCreated, softDepthPixels, postBridgeIdentityPixels,
                actualDeathPostRequests, actualCameraPostRendered, postStopped,
                depthAndScreenCaptured, rainbowOriginalGraph, cleanup,
                actualRoR2 = true;
            public int sourceMaterialCount, postFrames, depthFrames;
            public bool capturedDepthPixelsValid;
            /// <summary>
            /// Both bounds start at 0, so the minimum equals the maximum until one of them is
            /// assigned.
            /// </summary>
            public float capturedDepthMin, capturedDepthMax;
            public float softDepthError, bridgeError;
            public Color decodedCenter, nativeCenter;
            public string failure;
        }
        /// <summary>
        /// Two flags start true here, nativeScreenUvTopOrigin and actualRoR2. The rest start false.
        /// </summary>
        [Serializable] public sealed class OriginalPostRenderCheck
        {
            public bool bundleLoaded, shaderSupported, nativeNoEffectPixels, nativeAddPixels,
                nativeFilterPixels, nativeRadialPixels, cleanup, nativeScreenUvTopOrigin = true,
                actualRoR2 = true;
            public float maximumError;
            /// <summary>
            /// Three strings, each null until assigned.
            /// </summary>
            public string colorSpace, graphicsDevice, failure;
        }
        [Serializable] public sealed class MainMaterialCheck
        {
            public bool legacyMaterialSquaresVertexRGB, newMaterialUsesVertexColor,
                newMaterialUsesVertexAlpha, nativeAlphaBlendPixels,
                actualAlphaSubmeshPresent, earlyMuzzleCapture,
                nativeMuzzlePixelsVisible, sourceCameraBindingsObserved,
                actualBulletMaterialEnabled, sourceAlphaLayerSeparated,
                actualMainLaunched, sourceMuzzlesMatchedShots, gunAttachmentPreserved,
                sourceTexturesPreserved, noPoolOverflow, cleanup, itemRestored,
                actualRoR2 = true;
            public float pixelError;
            public Color oldPixel, newPixel, alphaBlendPixel;
            public int bullets, muzzles, closeupLitPixels;
            public string failure;
        }
        /// <summary>
        /// One effect row, identified by key. CharacterEffectsCheck.effects holds an array of
        /// these, and that array starts null.
        /// </summary>
        [Serializable] public sealed class CharacterEffectRow
        {
            public string key;
            public bool started, nativeGeometry, drawn, deleted, parentsReleased;
            public int maximumParticles, visibleFrames, lightFrames, postRequests;
            public float maximumDiameter;
            public string failure;
        }
        [Serializable] public sealed class CharacterEffectsCheck
        {
            public bool ready, pauseFrozen, cleanup, itemRestored, allGameplayRoutes,
                sourcePostRendering, fullOriginalRendering, allOriginalEffectsComplete,
                actualRoR2 = true;
            public CharacterEffectRow[] effects;
            public string failure;
        }
        /// <summary>
        /// Private, like SmokeEvidence, BDVisualFailure and BDVisualRow, so only code inside
        /// DraratixPilot can name it.
        /// </summary>
        [Serializable] sealed class BDSamplerPixels
        {
            public bool mirrorSampler, transparentBorder, screenBindingIndependent, sourceImageUnmodified,
                actualRoR2 = true;
            public float mirrorError, borderError, screenError;
            public Color inside, mirrored, outside;
        }
        /// <summary>
        /// Wraps a single message string in a class, so a serializer for [Serializable] classes
        /// writes it as an object with one message field.
        /// </summary>
        [Serializable] sealed class BDVisualFailure { public string message; }
        [Serializable] sealed class BDVisualRow
        {
            public string name, texture, shader;
            public int sourceFrame, vertices, pixels, transparentPixels, opaquePixels;
            public float alphaMin, alphaMax, sourceBlend, destinationBlend;
            /// <summary>
            /// Vector2 and Vector3 are structs, so uvMin, uvMax and size start as zero vectors.
            /// </summary>
            public Vector2 uvMin, uvMax;
            public Vector3 size;
        }
        [Serializable] public sealed class CharacterRouteCheck
        {
            /// <summary>
            /// actualRoR2 starts true. The final flag, actualMainNativeTemplate, starts false like
            /// the others.
            /// </summary>
            public bool bdStarted, sourceBoostRequested, sourceBoostDrew, sourceBoostStopped,
                awakeningStarted, awakeningDrew, awakeningStopped, realMissileTrail,
                trailDrew, trailFaded, cleanup, actualRoR2 = true,
                actualMainNativeTemplate;
            public int bulletNativeFrames, bulletTemplateBuilds;
            public int operationMask, unsupportedMask, boostStarts, boostStops, trailStarts, peakHandles, frames;
            public float meanFrameMilliseconds, maximumFrameMilliseconds, meanEffectMilliseconds,
                maximumEffectMilliseconds, firstStartMilliseconds, startBDMilliseconds,
                refreshPoseMilliseconds;
            /// <summary>
            /// Null until assigned.
            /// </summary>
            public string[] sourceCommands;
            public string failure;
        }
        /// <summary>
        /// Only actualRoR2 starts true among its many flags. The count and timing fields below
        /// start at zero.
        /// </summary>
        [Serializable] public sealed class OriginalFlightCheck
        {
            public bool ready, actualMissileFlight, actualCollision, sourceModelRendered,
                noLegacyDuplicate, sourceTopology, nativeMeshUV, originalBillboardGeometry,
                persistentBeyond60,
                rotationAndOffset, pauseFrozen, deleteReleasesParents, reused, twelveActualMissiles,
                twelveUniqueLeases, fallbackVisible, reEnabled,
                mainCloseLaunchImpactRetained, sourceMatrixBridge,
                noOverflow, poolStable, cleanup, mapBoundsItemRestored,
                allOriginalEffectsComplete, originalDrawShaders,
                actualRoR2 = true;
            public int flights, steps, visibleFrames, deletes, pools, burstFrames;
            public float maximumAttachmentError, burstSubmitMilliseconds,
                burstMeanFrameMilliseconds, burstMaximumFrameMilliseconds;
            public string failure;
        }
        /// <summary>
        /// Like OriginalFlightCheck, only actualRoR2 is initialized true.
        /// </summary>
        [Serializable] public sealed class OriginalImpactCheck
        {
            public bool ready, twoActualMissileCollisions, zeroHitSuppressed, sourceGraph,
                originalParentEight, nativeAtlasCells, nativeMatricesAndUV, rendered,
                naturalExpiry, parentRefsReleased, noLegacyImpactDraw, pauseFrozen, reused,
                disabledSourceDelete, reEnabled, mainPathRetained, noOverflow, poolStable,
                cleanup, mapBoundsItemRestored, sixteenImpacts, sixteenExpired,
                fullNativeEFXB, originalDrawShaders,
                actualRoR2 = true;
            public int graphLaunches, nativeSteps, visibleFrames, leafMask, pools, burstFrames;
            public float maximumImpactExtent, burstSubmitMilliseconds,
                burstMeanFrameMilliseconds, burstMaximumFrameMilliseconds;
            public string failure;
        }
        /// <summary>
        /// Follows the same shape as the two records above: flags, counts, timings and a failure
        /// string, with only actualRoR2 starting true.
        /// </summary>
        [Serializable] public sealed class OriginalParticleCheck
        {
            public bool ready, sourceShadersEmbedded, mainRoute, closeRoute, missileRoute,
                sixParticlesEach, sourceNaturalExpiry, sourceUV, finiteMatrices, rendered,
                sourceRandomSpread, pauseFrozen, poolReused, noOverflow, disableCleanup,
                liveAfterReenable, acceptedMainColorBound, unchangedHitRoute,
                originalPrefabIsolated, cleanup, mapBoundsItemRestored, sustainedMain, burstSixteen,
                burstExpired, burstPoolStable, fullNativeEFXB, originalDrawShaders,
                actualRoR2 = true;
            public int nativeSteps, meshFrames, visibleFrames, pools,
                mainLaunches, closeLaunches, missileLaunches, naturalExpiries, burstFrames;
            public float maximumStepMilliseconds, maximumMainExtent, maximumAttachmentError,
                burstSubmitMilliseconds, burstMeanFrameMilliseconds,
                burstMaximumFrameMilliseconds;
            public string failure;
        }
        /// <summary>
        /// One of the three rows held by MissileFXCheck.cases. key and visual start null.
        /// </summary>
        [Serializable] public sealed class MissileFXCase
        {
            public string key, visual;
            public bool actualMissile, launchFromSourceMuzzle, actualCollision, correctHitRoute,
                sourceTrail, flightSprites;
            public int launches, impacts;
            public float muzzleError, trailLife, trailWidth;
        }
        [Serializable] public sealed class MissileFXCheck
        {
            public bool typedSource, materials, pooledBeforeFiring, threeSourceRows,
                allSourceMuzzleRoutes, launchLayers, hitLayers,
                atlasSingleCells, rendered, flightRendered, tailRendered, pauseFrozen,
                poolReused, noOverflow, expired, disableCleanup, mainEffectsPreserved,
                cleanup, mapBoundsItemRestored, noAuxiliaryStretch, derivativeMuzzles, derivativeHits,
                originalMissilePrefabPreserved,
                actualRoR2 = true;
            public int linkedShots, launches, impacts, curveSamples, createdLayers,
                visibleFrames, flightFrames, trailFrames;
            public float maximumHitLayerDimension;
            public string error;
            /// <summary>
            /// Allocates exactly three slots, each null until a MissileFXCase is stored in it. For
            /// example, reading cases[0].key before that throws NullReferenceException.
            /// </summary>
            public MissileFXCase[] cases = new MissileFXCase[3];
        }
        /// <summary>
        /// One row of a BDFlowPath trace, with an integer tick alongside the float dt and age.
        /// </summary>
        [Serializable] public sealed class BDFlowSample
        {
            public float dt, age;
            public int tick, phase;
            public Vector3 thrust, root, written, bodyForward, thrustForward;
        }
        /// <summary>
        /// Each path owns its own trace list, created together with the path, so appending needs no
        /// null check.
        /// </summary>
        [Serializable] public sealed class BDFlowPath
        {
            public int mask;
            public bool started, nativeStartPose, loopPose, bodyFollows, actualMovement;
            public float capturedHeading, bodyYaw, distance, maxThrustError, maxMotorError,
                maxCompositionError;
            public List<BDFlowSample> trace = new List<BDFlowSample>();
        }
        /// <summary>
        /// Holds BDFlowPath entries, which hold BDFlowSample rows, so one check serializes as three
        /// levels of nesting.
        /// </summary>
        [Serializable] public sealed class BDFlowCheck
        {
            public bool earlyReleaseWaitsForGate, directionKeepsBD, boostHoldKeepsBD,
                releaseAfterGate, releasePose, reentryFresh, pauseFrozen, mainKeepsSource,
                ordinaryUParallel, stepStopsOldSource, IInherits, zeroGaugeStops, rejectedPreserves,
                shaderRetained, mapBoundsItemRestored, cleanup;
            /// <summary>
            /// These six flags start true, unlike the sixteen above that start false. They read as
            /// true until some code assigns false.
            /// </summary>
            public bool nativeStartupReferences = true, nativeInputReferences = true,
                priorLoopReferences = true, oldSpeedReferences = true,
                allPaths = true, actualRoR2 = true;
            public int startupCases, startupRows, startupValues, inputCases, inputValues,
                priorLoopRows, oldSpeedRows, mainRounds, earlyReleaseTick;
            public float maxForwardError, maxThrustVectorError, earlyReleaseSeconds;
            public List<BDFlowPath> paths = new List<BDFlowPath>();
            public string error;
        }
        /// <summary>
        /// One row in MainStartupCheck.cases. All of its flags start false and its numbers start at
        /// zero.
        /// </summary>
        [Serializable] public sealed class MainStartupCase
        {
            public float yaw, pitch, firstSeconds, firstFrame, firstTargetError, maxTargetError;
            public int rounds;
            public bool bd, startedWithoutShot, noAmmoBeforeReady, firstAtReady,
                shotsFromGuns, minimumBurst, bdContinues;
        }
        [Serializable] public sealed class MainStartupCheck
        {
            public bool nativeReadyPredicate, nativeBindingDuration, pauseFrozen, maxBurst,
                restartFresh, ordinaryUParallel, cancelStopsPending, sideCancelWithGate,
                sideCancelBlendCompleted, sideCancelInertia,
                firstShotImproved, shaderRetained, mapBoundsItemRestored, cleanup;
            /// <summary>
            /// allStartupGates, allAxes and actualRoR2 start true. The fourteen flags above start
            /// false.
            /// </summary>
            public bool allStartupGates = true, allAxes = true, actualRoR2 = true;
            public int nativeRows;
            public float maximumTargetError, pauseFrameBefore, pauseFrameAfter,
                baselineFirstTargetError, sideFirstFrame;
            public List<MainStartupCase> cases = new List<MainStartupCase>();
            public string error;
        }
        [Serializable] public sealed class MainAxisCheck
        {
            /// <summary>
            /// Only the last three flags, actualRoR2, nativePoseLoop and bothSideCancels, start
            /// true. The fifteen before them start false.
            /// </summary>
            public bool audioPlaybackRetained, invalidatedPoseWaits,
                recoveredPoseAccurate, normalRecoveryStartsAt10,
                normalRecoveryFinishes, noRecoveryShots, recoveryCanCancel,
                partitionIndependent, groundedMain, groundedMovingMain,
                loopingWhileHeld, pauseFrozen,
                materials, cleanup, mapBoundsItemRestored, actualRoR2 = true,
                nativePoseLoop = true, bothSideCancels = true;
            public int nativeRows, nativeBinds, sideShots, groundShots;
            public float maxSourceTimeError, maxGroundAxisError, maxSideAxisError;
            public List<GroundMainAxisCase> groundCases = new List<GroundMainAxisCase>();
            public string error;
        }
        [Serializable] public sealed class GroundMainAxisCase
        {
            public bool moving, grounded;
            public int shots;
            public float maxError, firstError, selectionYaw;
            public Vector3 heading, firstDirection;
            /// <summary>
            /// Uses the same SourceShotTrace element type as the public SourceShotHistory list on
            /// DraratixPilot, so rows from that history can be added here without conversion.
            /// </summary>
            public List<SourceShotTrace> trace = new List<SourceShotTrace>();
        }
        [Serializable] public sealed class BDTurnSample
        {
            public float dt, age;
            public int tick;
            public Vector3 forward, root, thrust, written;
        }
        /// <summary>
        /// Each path record creates its own trace list. finite starts true, apart from the other
        /// flags, which start false.
        /// </summary>
        [Serializable] public sealed class BDTurnPath
        {
            public int mask;
            public bool air, started, loopPose, bodyFollows, bent;
            public float yaw, distance, bodyError, maxThrustError, maxMotorError,
                maxCompositionError;
            public bool finite = true;
            public List<BDTurnSample> trace = new List<BDTurnSample>();
        }
        [Serializable] public sealed class BDTurnCheck
        {
            public bool mainKeepsSource, ordinaryUParallel, pauseFrozen, releaseStopsTurn,
                stepStopsTurn, IInherits, zeroGaugeStops, rejectedPreserves,
                shaderRetained, mapBoundsItemRestored, cleanup;
            /// <summary>
            /// Four flags start true, against eleven above that start false.
            /// </summary>
            public bool nativeReferences = true, oldSpeedReferences = true,
                allPaths = true, actualRoR2 = true;
            public int sourceCases, sourceRows, sourceValues, oldSpeedRows, mainRounds;
            public float maxForwardError, maxNativeVelocityError;
            public List<BDTurnPath> paths = new List<BDTurnPath>();
            public string error;
        }
        /// <summary>
        /// Element type of both BDReleaseCheck.trace and the releaseQATrace field on DraratixPilot.
        /// </summary>
        [Serializable] public sealed class BDReleaseSample
        {
            public float dt, age;
            public int tick;
            public bool poseComplete;
            public Vector3 velocity, motor;
        }
        /// <summary>
        /// One row per attempted action in BDReleaseCheck.cancels. Its speed fields start at zero.
        /// </summary>
        [Serializable] public sealed class BDReleaseCancelRow
        {
            public string action;
            public bool accepted, sourceCleared, noExtraWrites;
            public float beforeSpeed, afterSpeed, inheritedSpeed;
        }
        [Serializable] public sealed class BDReleaseCheck
        {
            public bool airFixture, nativeReleasePose, sourceDecay, actualSlide,
                naturalRecovery, mainAccepted, ordinaryUParallel,
                landingStops, overheatStops, pauseFrozen,
                reentryHasNoStaleCompletion, shaderRetained, mapBoundsItemRestored,
                cleanup;
            /// <summary>
            /// Six flags start true here, against fourteen above that start false.
            /// </summary>
            public bool sourceReferences = true, sourceCaptureScaleCommands = true,
                finite = true, verticalPreserved = true, allCancels = true, actualRoR2 = true;
            public int sourceCases, sourceRows, sourceStateValues, sourceVectorValues,
                samples, naturalCompleted, mainRounds;
            public float maxReferenceVelocityError, maxIntegratedVelocityError,
                maxMotorVelocityError, slide, expectedSlide;
            /// <summary>
            /// A Vector3 struct that starts at the zero vector.
            /// </summary>
            public Vector3 captured;
            public List<BDReleaseSample> trace = new List<BDReleaseSample>();
            public List<BDReleaseCancelRow> cancels = new List<BDReleaseCancelRow>();
            public string error;
        }
        /// <summary>
        /// One row in BDTransitionCheck.rows. startsDuringHold counts up from zero, and the three
        /// clip names start null.
        /// </summary>
        [Serializable] public sealed class BDTransitionRow
        {
            public bool air, started, headingCaptured, sourceDirection,
                sameFramePose, noStartRestart, loopReached, loopPose, releasePose,
                naturalRecovery;
            public float requestedHeading, capturedHeading;
            public int startsDuringHold;
            public string startClip, loopClip, endClip;
        }
        [Serializable] public sealed class BDTransitionCheck
        {
            /// <summary>
            /// actualRoR2, allDirections and allSequences start true. The other flags start false.
            /// </summary>
            public bool originalDirectionReferences, pauseFrozen,
                emptyRejectedKeepsCapture, landingRejectedKeepsCapture,
                sourceSpeedAndBindingsRetained, shaderRetained, cleanup,
                actualRoR2 = true, allDirections = true, allSequences = true;
            public int cases, pauseStateBefore, pauseStateAfter;
            public float pauseClockBefore, pauseClockAfter;
            public Preview.BDReferenceCheck reference;
            public List<BDTransitionRow> rows = new List<BDTransitionRow>();
            public string error;
        }
        /// <summary>
        /// A single reaction row. gauge starts at 0 and clip starts null.
        /// </summary>
        [Serializable] public sealed class AwakeningReactionRow
        {
            public bool hard, accepted, reactionReleased, sourcePose, preservedWhenRejected;
            public float gauge;
            public string clip;
        }
        /// <summary>
        /// Readonly list of BDNormalSample rows. It is created empty, and only its contents can
        /// change.
        /// </summary>
        readonly List<BDNormalSample> normalBDTrace = new List<BDNormalSample>();
        /// <summary>
        /// Readonly 64-slot buffer, so the array object is fixed and holds at most 64 colliders at
        /// once.
        /// </summary>
        readonly Collider[] heelColliders = new Collider[64];
        /// <summary>
        /// A HashSet stores each HealthComponent once. Adding the same component twice keeps one
        /// entry, and Add returns false on the repeat.
        /// </summary>
        readonly HashSet<HealthComponent> heelVictims = new HashSet<HealthComponent>();
        int boostMode = -1, headingFrame = -1;
        /// <summary>
        /// lastBoostTap and each of the four directionTaps start at -10, so a gap measured against
        /// time 0 already exceeds 10 seconds.
        /// </summary>
        float lastBoostTap = -10f;
        KeyCode lastBoostTapKey = KeyCode.L;
        readonly float[] directionTaps = { -10f, -10f, -10f, -10f };
        /// <summary>
        /// Both rates start at 1 rather than the float default of 0.
        /// </summary>
        float sourceAttackSpeed = 1f, sourceRate = 1f;
        /// <summary>
        /// public readonly fixes only the list reference. Outside code can still add, remove or
        /// clear its entries.
        /// </summary>
        public readonly List<SourceShotTrace> SourceShotHistory = new List<SourceShotTrace>();
        /// <summary>
        /// Readonly list of PodRelease entries, created empty.
        /// </summary>
        readonly List<PodRelease> podReleases = new List<PodRelease>();
    }
}
