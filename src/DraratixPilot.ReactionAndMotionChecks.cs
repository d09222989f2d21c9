/*
 * Declares the serializable result records nested in DraratixPilot. Top-level check objects are
 * made of boolean outcome flags, counts, measured floats, clip-name strings and error or
 * diagnostic text, and several also hold per-case row types in lists or arrays. None of these
 * types has methods, so every value is whatever other code assigns. Fields left uninitialized
 * start at false, zero or null, while fields such as actualRoR2 and the all-style summaries start
 * true and stay true until code writes false. List fields start empty and ready for Add, while
 * array fields start null, apart from MainHitCheck.cases, which starts as four null slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvsaVel.Stage3Preview;

public sealed partial class DraratixPilot : MonoBehaviour
{
    /// <summary>
    /// Summary record for one reaction run: three case counters, an error string and the per-case
    /// rows. allAccepted, allRejectedPreserved, ordinaryMissileRemainsParallel and actualRoR2 all
    /// start true. An instance whose rows list is never filled therefore still reports each of them
    /// as true, and only an explicit write of false changes them.
    /// </summary>
    [Serializable]
    public sealed class AwakeningReactionCheck
    {
        /// <summary>
        /// Starts false, unlike the summary flags below it, so it reads true only after code sets
        /// it.
        /// </summary>
        public bool cleanup;

        /// <summary>
        /// The three counters start at zero and are plain fields, not derived from rows, so
        /// acceptedCases + rejectedCases + parallelCases matches rows.Count only if the code that
        /// fills rows keeps them in step.
        /// </summary>
        public int acceptedCases;

        public int rejectedCases;

        public int parallelCases;

        /// <summary>
        /// A fresh instance carries null here, not an empty string.
        /// </summary>
        public string error;

        public bool actualRoR2 = true;

        public bool allAccepted = true;

        public bool allRejectedPreserved = true;

        public bool ordinaryMissileRemainsParallel = true;

        /// <summary>
        /// Starts as an empty list rather than null, so rows can be added without first creating
        /// the list.
        /// </summary>
        public List<AwakeningReactionRow> rows = new List<AwakeningReactionRow>();
    }

    /// <summary>
    /// Result record for the hard reaction path: behaviour and visibility flags for the roll, down
    /// and stand entries, an event count, the three clip names and a nested reference result. Every
    /// flag except actualRoR2 starts false, so each must be set explicitly to read true.
    /// </summary>
    [Serializable]
    public sealed class HardReactionCheck
    {
        public bool nativeTimelines;

        public bool groundFixture;

        public bool hardDamageEntry;

        public bool rollVisible;

        public bool downVisible;

        public bool standVisible;

        public bool naturalRecovery;

        public bool pauseFrozen;

        public bool actionCancel;

        public bool shaderRetained;

        public bool cleanup;

        /// <summary>
        /// Plain counter starting at zero; nothing in this type ties it to the flags above.
        /// </summary>
        public int events;

        public Preview.HardTimelineCheck reference;

        public string error;

        /// <summary>
        /// rollClip, downClip and standClip are independent strings, so each stays null until it is
        /// assigned on its own.
        /// </summary>
        public string rollClip;

        public string downClip;

        public string standClip;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Result record for the weak reaction path, shaped like HardReactionCheck but with a single
    /// clip name and a tick count. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public sealed class WeakReactionCheck
    {
        public bool nativeTimelines;

        public bool damageEntry;

        public bool sourceTimelineActive;

        public bool dotDoesNotRestart;

        public bool pauseFrozen;

        public bool sourceCompletion;

        public bool weaponCancel;

        public bool shaderRetained;

        public bool cleanup;

        public int events;

        /// <summary>
        /// An int tick count starting at zero; it is stored as a raw number with no threshold
        /// attached in this type.
        /// </summary>
        public int sourceTicksBeforePause;

        public Preview.WeakTimelineCheck reference;

        public string error;

        public string clip;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// One traversal case: a reaction name, an action name and a clip, six outcome flags and a
    /// gaugeCost. Every flag starts false and gaugeCost starts at 0, so a row that is only partly
    /// filled reads as false with zero cost rather than as missing.
    /// </summary>
    [Serializable]
    public sealed class ReactionTraversalRow
    {
        public string reaction;

        public string action;

        public string clip;

        public bool inputAccepted;

        public bool reactionWasActive;

        public bool reactionReleased;

        public bool originalPosePublished;

        public bool rejectedInputKeepsReaction;

        public bool repeatCooldownRetained;

        /// <summary>
        /// A float, so fractional costs are kept as measured.
        /// </summary>
        public float gaugeCost;
    }

    /// <summary>
    /// Aggregate for the traversal rows. acceptedTransitions, rejectedInputsPreserved,
    /// stepCooldownPreserved and actualRoR2 start true, so with an empty rows list all four still
    /// read true. groundFixture and cleanup start false.
    /// </summary>
    [Serializable]
    public sealed class ReactionTraversalCheck
    {
        public bool groundFixture;

        public bool cleanup;

        /// <summary>
        /// acceptedCases and rejectedCases are separate counters, not computed from rows, so their
        /// sum equals rows.Count only when the filling code keeps them in step.
        /// </summary>
        public int acceptedCases;

        public int rejectedCases;

        public string error;

        public bool actualRoR2 = true;

        public bool acceptedTransitions = true;

        public bool rejectedInputsPreserved = true;

        public bool stepCooldownPreserved = true;

        /// <summary>
        /// Starts empty, not null, so rows can be added directly.
        /// </summary>
        public List<ReactionTraversalRow> rows = new List<ReactionTraversalRow>();
    }

    /// <summary>
    /// Result record for the full reaction-bank transition path. It is not sealed, unlike the
    /// reaction records above, so it can be subclassed. All flags except actualRoR2 start false,
    /// and damageEvents starts at zero.
    /// </summary>
    [Serializable]
    public class CompleteTransitionCheck
    {
        public bool reactionBank;

        public bool actualDamageHook;

        public bool sourcePoseVisible;

        public bool sourceRecovery;

        public bool pauseFrozen;

        public bool weaponCancelsReaction;

        public bool assistMaskPublished;

        public bool originalShaderRetained;

        public bool cleanup;

        public Preview.ReactionBankCheck bank;

        /// <summary>
        /// damageEvents and damageClip are stored side by side but are independent: a nonzero count
        /// with a null clip name is a valid state for this type.
        /// </summary>
        public int damageEvents;

        public string damageClip;

        public string error;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Coverage row for one weapon transition: a name, the first and last clip strings, expected
    /// and observed counts, and three flags.
    /// </summary>
    [Serializable]
    public class WeaponTransitionCoverage
    {
        public string name;

        public string first;

        public string last;

        public int expected;

        public int observed;

        public bool entered;

        public bool completed;

        /// <summary>
        /// matched is its own field, not a comparison of expected and observed. With expected 4 and
        /// observed 4, matched still reads false until code sets it.
        /// </summary>
        public bool matched;
    }

    /// <summary>
    /// Aggregate of weapon transition coverage rows. allPassed and actualRoR2 start true, so an
    /// instance with no rows reads as all passed. cleanup starts false.
    /// </summary>
    [Serializable]
    public class FullWeaponTransitions
    {
        public bool cleanup;

        /// <summary>
        /// actions and bindings are independent counters that start at zero and are not derived
        /// from rows.Count.
        /// </summary>
        public int actions;

        public int bindings;

        public bool actualRoR2 = true;

        public bool allPassed = true;

        public List<WeaponTransitionCoverage> rows = new List<WeaponTransitionCoverage>();
    }

    /// <summary>
    /// One run-stop case: the input angle and a captured float, the start, loop and stop clip
    /// names, and six flags that all start false.
    /// </summary>
    [Serializable]
    public class RunStopCase
    {
        /// <summary>
        /// angle and captured are separate floats, so an instance can record both the requested
        /// value and the one that was captured.
        /// </summary>
        public float angle;

        public float captured;

        public string startClip;

        public string loopClip;

        public string stopClip;

        public bool selected;

        public bool noRestart;

        public bool loop;

        public bool stop;

        public bool blendPending;

        public bool blendFinished;

        public bool idle;
    }

    /// <summary>
    /// Aggregate for the run-stop cases, with two counters, an error string and the cases list. All
    /// flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class RunStopCheck
    {
        public bool originalReferences;

        public bool stableGround;

        public bool inputCapturedBeforeHostTurn;

        public bool stopPause;

        public bool emptyGaugeNoRun;

        public bool weaponStillVisible;

        public bool cleanup;

        /// <summary>
        /// originalQueryCases and originalCallbackCases start at zero and are counted separately
        /// from cases, so neither has to equal cases.Count.
        /// </summary>
        public int originalQueryCases;

        public int originalCallbackCases;

        public string error;

        public bool actualRoR2 = true;

        /// <summary>
        /// Starts empty, not null, so cases can be added directly.
        /// </summary>
        public List<RunStopCase> cases = new List<RunStopCase>();
    }

    /// <summary>
    /// Fixture-level check for run, step, jump and movement-intent behaviour. It records a
    /// diagnostics string where several other checks keep an error string. All flags except
    /// actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class CommonFixtureCheck
    {
        public bool runStart;

        public bool runLoop;

        public bool stepDirection;

        public bool stepEnd;

        public bool sourceRulesLoaded;

        public bool groundFixture;

        public bool airFixture;

        public bool jumpInputPose;

        public bool injectedMoveIntent;

        public bool adapterPresentationPreserved;

        public bool cleanup;

        /// <summary>
        /// The four clip names are independent strings and stay null until each one is assigned.
        /// </summary>
        public string runStartClip;

        public string runLoopClip;

        public string stepClip;

        public string stepEndClip;

        public string diagnostics;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Broad transition record covering run, step, the BD stages, masks and death. It holds a
    /// nested reference result, six clip names, and both a runDiagnostics and an error string. All
    /// flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class CommonTransitionCheck
    {
        public bool nativeReferences;

        public bool runStart;

        public bool runLoop;

        public bool stepDirection;

        public bool stepEnd;

        public bool bdStart;

        public bool bdLoop;

        public bool bdEnd;

        public bool pauseBothChannels;

        public bool maskIntermediate;

        public bool maskCompleted;

        public bool deathEntry;

        public bool deathLoop;

        public bool deathUsesSourceCallback;

        public bool sourceMotionUnchanged;

        public bool cleanup;

        public Preview.CommonReferenceCheck reference;

        /// <summary>
        /// Each of the six clip fields stays null until it is assigned on its own, so a partly
        /// filled record shows which clips were never set.
        /// </summary>
        public string runStartClip;

        public string runLoopClip;

        public string stepClip;

        public string stepEndClip;

        public string bdClip;

        public string deathClip;

        public string runDiagnostics;

        public string error;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Binding record for the native transition table, with per-category flags and three counts.
    /// All flags except actualRoR2 start false, and the counts start at zero.
    /// </summary>
    [Serializable]
    public sealed class NativeTransitionCheck
    {
        public bool tableAttached;

        public bool weaponBinds;

        public bool niBinds;

        public bool sideBinds;

        public bool moonBinds;

        public bool assistBinds;

        public bool frontMeleeBinds;

        public bool backMeleeBinds;

        public bool pauseFreezes;

        public bool partsPreserved;

        public bool shaderRetained;

        public bool legacyMainBlend;

        public bool cleanup;

        public Preview.NativeBindingCheck native;

        /// <summary>
        /// weaponCount, niCount and assistCount are independent ints, and none is derived from the
        /// matching flag above.
        /// </summary>
        public int weaponCount;

        public int niCount;

        public int assistCount;

        public string error;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Compatibility record for shader and model loading: fifteen outcome flags, vertex, mesh and
    /// rejection counts, and three strings. All flags except actualRoR2 start false, and the
    /// strings start null.
    /// </summary>
    [Serializable]
    public class ShaderCompatCheck
    {
        public bool standardThrowsAsReported;

        public bool optionalLookupCaught;

        public bool fixtureActiveDuringLoad;

        public bool modelLoaded;

        public bool modelVisible;

        public bool fullGeometry;

        public bool stockHidden;

        public bool displayModelLoaded;

        public bool assistLoaded;

        public bool traversalShaderReady;

        public bool effectMaterialReady;

        public bool fragmentMaterialReady;

        public bool modelUsesLoadedGameShader;

        public bool fixtureRemoved;

        public bool cleanup;

        /// <summary>
        /// vertices and meshes are separate counters, so a record can hold a nonzero vertex count
        /// with a zero mesh count if only one was written.
        /// </summary>
        public int vertices;

        public int meshes;

        public int rejections;

        public string shader;

        public string sourceError;

        /// <summary>
        /// Kept as an opaque string and only stored here, never parsed or compared within this
        /// type.
        /// </summary>
        public string payloadSHA;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Record for the self-contained install path, with geometry counts, asset and repair counts,
    /// two root paths and a reason string. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class SelfContainedCheck
    {
        public bool embeddedAssetsUsed;

        public bool dllOnlyInstallation;

        public bool allRuntimeHashesValid;

        public bool originalModelLoaded;

        public bool originalModelVisible;

        public bool fullGeometry;

        public bool stockHiddenAfterReady;

        public bool missingCacheRestored;

        public bool corruptCacheRestored;

        public bool modelErrorVisible;

        public bool cleanup;

        public int vertices;

        public int meshes;

        public int assetCount;

        /// <summary>
        /// A counter starting at zero, independent of the missingCacheRestored and
        /// corruptCacheRestored flags above it.
        /// </summary>
        public int repairedFiles;

        public string root;

        public string pluginRoot;

        public string payloadSHA;

        public string reason;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Record for portable model loading, with geometry counts and five strings for the asset root,
    /// diagnostics, working directory, payload hash and missing-resource error. All flags except
    /// actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class PortableModelCheck
    {
        public bool originalAssetLoaded;

        public bool fullGeometry;

        public bool modelVisible;

        public bool stockHiddenAfterReady;

        public bool portablePluginRoot;

        public bool blockedPreviewLogIgnored;

        public bool diagnosticPathIndependent;

        public bool missingResourceReported;

        public bool cleanup;

        public int vertices;

        public int meshes;

        public string assetRoot;

        public string diagnostics;

        public string workingDirectory;

        public string payloadSHA;

        /// <summary>
        /// Null by default and independent of missingResourceReported, so the flag can be true
        /// while this string is still null.
        /// </summary>
        public string missingResourceError;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Record for the Ctrl equipment route, with route and input flags, the action name and number,
    /// and before-and-after stock and health values. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class EquipmentCtrlCheck
    {
        public bool integerEquipmentRoute;

        public bool stringEquipmentRoute;

        public bool heldDownUp;

        public bool otherActionUnchanged;

        public bool QDoesNotUseEquipment;

        public bool QStillAwakens;

        public bool CtrlDoesNotAwaken;

        public bool nativeEquipmentUsed;

        public bool ctrlHUDPrompt;

        public bool cleanup;

        public string actionName;

        public int equipmentAction;

        /// <summary>
        /// The before and after values are stored raw. Any comparison, such as stockBefore 3 and
        /// stockAfter 2 giving a drop of 1, is left to the code that reads the record.
        /// </summary>
        public int stockBefore;

        public int stockAfter;

        public float healthBefore;

        public float healthAfter;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// One HUD resolution row, with the requested size, the actual size, five flags and four panel
    /// rects.
    /// </summary>
    [Serializable]
    public class HUDLayoutRow
    {
        /// <summary>
        /// The requested and actual sizes are kept apart, so a row can show, for example, a 1920 by
        /// 1080 request alongside a different rendered size.
        /// </summary>
        public int requestedWidth;

        public int requestedHeight;

        public int width;

        public int height;

        public bool rendered;

        public bool panelsFit;

        public bool nativeEquipmentClear;

        public bool originalArt;

        public bool restoration;

        /// <summary>
        /// Rect is a value type, so each of the four panel rects starts with x, y, width and height
        /// all 0 and is never null.
        /// </summary>
        public Rect health;

        public Rect weapons;

        public Rect boost;

        public Rect radar;
    }

    /// <summary>
    /// Aggregate of HUD layout rows. rows is an array with no initializer, so it is null until
    /// assigned, and iterating a fresh instance throws.
    /// </summary>
    [Serializable]
    public class HUDLayoutCheck
    {
        public bool allResolutionsFit;

        public bool weaponLabelsSeparateFromAmmo;

        public bool cleanup;

        /// <summary>
        /// A plain counter, not computed from rows.Length, so the two agree only if the filling
        /// code keeps them in step.
        /// </summary>
        public int resolutionsVerified;

        public string renderedSizes;

        public HUDLayoutRow[] rows;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Record for a spherical blast, with seventeen outcome flags, first and last radius, geometry,
    /// zone, pulse and frame counts, the measured size and aspect error, damage, time and a mesh
    /// key. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class SphericalBlastCheck
    {
        public bool realMissileDetonation;

        public bool nativeEnemyDamaged;

        public bool originalSphereMesh;

        public bool threeDimensionalBounds;

        public bool threeShells;

        public bool notBillboard;

        public bool noExtraCollision;

        public bool atlasSingleCell;

        public bool persistsDuringPulses;

        public bool damageTimingPreserved;

        public bool visible;

        public bool cleansUp;

        public bool cleanup;

        public bool sourceRadiusGrows;

        public bool sourceLifetime;

        public bool sourceHitBinding;

        public bool originalNativeComposition;

        /// <summary>
        /// firstRadius and lastRadius are stored raw, and sourceRadiusGrows is a separate flag
        /// rather than a comparison of the two, so it stays false until set.
        /// </summary>
        public float firstRadius;

        public float lastRadius;

        public int sphereVertices;

        public int zones;

        public int pulses;

        public int visibleFrames;

        public float diameter;

        public float aspectError;

        public float damage;

        public float seconds;

        public string meshKey;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Colour record for the main weapon path, with sixteen flags, key, round, pulse, merge and
    /// peak counts, three measured maxima and errors, and a shader name. All flags except
    /// actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class MainColorCheck
    {
        public bool immutableSourceCurves;

        public bool neutralBoundedDisplay;

        public bool actualMainBulletColors;

        public bool actualMuzzleColors;

        public bool originalTextures;

        public bool actualHitColors;

        public bool otherKind1Unchanged;

        public bool shotCountPreserved;

        public bool pulsesPreserved;

        public bool smallerBoundedMuzzle;

        public bool emitterEnergyShared;

        public bool noAttachmentStack;

        public bool noPoolOverflow;

        public bool drawn;

        public bool cleanup;

        public bool nativeColourPipeline;

        public int sourceKeys;

        public int rounds;

        public int pulses;

        public int merged;

        public int peakActive;

        /// <summary>
        /// maximumLayerMeters, maximumMuzzleAlpha and meshColourError start at 0 and carry no limit
        /// in this type; any threshold lives in the code that reads them.
        /// </summary>
        public float maximumLayerMeters;

        public float maximumMuzzleAlpha;

        public float meshColourError;

        public string shader;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Record for landing recovery under input, with two clip names, move magnitude, remaining
    /// landing value and the grounded and firing states. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class InputPoseRecoveryCheck
    {
        public bool realGroundContact;

        public bool realLandingRecovery;

        public bool emptyGroundStance;

        public bool normalRunReturns;

        public bool sameFramePose;

        public bool cleanup;

        public string emptyClip;

        public string recoveredClip;

        public float moveMagnitude;

        public float landingRemaining;

        public bool grounded;

        public bool firing;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// One named intent row holding an actual and an expected count. passed is stored rather than
    /// computed, so actual 2 with expected 2 still reads false until it is set.
    /// </summary>
    [Serializable]
    public class IntentRow
    {
        public string name;

        public bool passed;

        public int actual;

        public int expected;
    }

    /// <summary>
    /// Input and pose record with nineteen outcome flags, sequence and step counts, two frame
    /// numbers, tap and hold timing, heading error and three clip names. All flags except
    /// actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class InputPoseCheck
    {
        public bool intentSequences;

        public bool realDoubleTapImmediate;

        public bool longHoldNoStep;

        public bool chordNoStep;

        public bool cooldownRetained;

        public bool windowRequiresFreshPair;

        public bool BDCurrentDirection;

        public bool BDZeroGaugeEnds;

        public bool noGroundRunAtZero;

        public bool noAirBoostAtZero;

        public bool zeroGaugeInputBlocked;

        public bool zeroGaugeVelocityRetained;

        public bool sourceWeaponPreserved;

        public bool mainStillUsable;

        public bool mainNoRunningOverlay;

        public bool normalRunReturns;

        public bool latePoseSameFrame;

        public bool cleanup;

        public bool completeNativeInput;

        public int sequences;

        public int actualStepStarts;

        /// <summary>
        /// posePublishFrame and responseInputFrame are separate ints starting at 0; their relation
        /// is not encoded here and is judged only by the code that reads them.
        /// </summary>
        public int posePublishFrame;

        public int responseInputFrame;

        public float tapWindow;

        public float firstHoldLimit;

        public float headingError;

        public string emptyGroundClip;

        public string emptyAirClip;

        public string weaponClip;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// One step-repeat case, with mode and direction strings, eleven outcome flags, a minimum and
    /// an accepted frame, and an attempt count. All flags start false.
    /// </summary>
    [Serializable]
    public class StepRepeatCase
    {
        public string mode;

        public string direction;

        public bool ground;

        public bool entry;

        public bool transitionSucceeded;

        public bool rootReplaced;

        public bool rejectedBeforeWindow;

        public bool noRejectedCost;

        public bool noRejectedEffects;

        public bool noRestart;

        public bool noQueuedReplay;

        public bool freshPairRequired;

        public bool acceptedAfterWindow;

        public bool acceptedOnce;

        public bool staleOtherAxisCleared;

        /// <summary>
        /// minimumFrames and acceptedFrame are floats, so fractional frame values are kept rather
        /// than rounded.
        /// </summary>
        public float minimumFrames;

        public float acceptedFrame;

        public int attempts;
    }

    /// <summary>
    /// Aggregate for step-repeat checks, with flags, a case count and two minimum values that have
    /// non-zero defaults. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class StepRepeatCheck
    {
        public bool sourceIntervals;

        public bool allDirections;

        public bool actionIndependent;

        public bool pauseFrozen;

        public bool cleanup;

        public bool gravityRestored;

        public bool inputRestored;

        public bool floorRemoved;

        public bool fullNativeCancelGraph;

        public int cases;

        public bool actualRoR2 = true;

        /// <summary>
        /// Defaults to 0.5 on a fresh instance and can be overwritten like any other field.
        /// </summary>
        public float groundMinimum = 0.5f;

        /// <summary>
        /// 10f / 24f is a float division, so the default is the nearest float to 0.41666…, about
        /// 0.4166667, which is smaller than the 0.5 ground default by about 0.0833.
        /// </summary>
        public float airMinimum = 10f / 24f;
    }

    /// <summary>
    /// One hit case, with a name and key, six flags, impact and pulse counts, position and normal
    /// errors, damage, and the hit point and normal.
    /// </summary>
    [Serializable]
    public class MainHitCase
    {
        public string name;

        public string key;

        public bool actualCollision;

        public bool correctRoute;

        public bool surfacePosition;

        public bool surfaceNormal;

        public bool finished;

        public bool damagedEnemy;

        public int impacts;

        public int pulses;

        public float positionError;

        public float normalError;

        public float damage;

        /// <summary>
        /// Vector3 is a value type, so point and normal start as the zero vector rather than null;
        /// a zero normal here means unassigned, not a valid direction.
        /// </summary>
        public Vector3 point;

        public Vector3 normal;
    }

    /// <summary>
    /// Hit record for the main weapon path. It has two int fields with non-zero defaults and a
    /// fixed-size cases array. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class MainHitCheck
    {
        public bool typedSource;

        public bool existingMainKeysUnchanged;

        public bool originalMeshTextures;

        public bool zeroWidthRetained;

        public bool realCurveValues;

        public bool poolReused;

        public bool noOverflow;

        public bool rendered;

        public bool cameraVisible;

        public bool sparksOutsideSurface;

        public bool sparksRendered;

        public bool pauseFrozen;

        public bool disableCleanup;

        public bool nonMainRoutePreserved;

        public bool cleanup;

        public bool nativeEFXBEngine;

        public bool nativeEmitterMotion;

        public int createdParticles;

        public int curveSamples;

        public int sourceNodeMask;

        public bool actualRoR2 = true;

        /// <summary>
        /// A fresh instance starts with 132 here and 14 in nominalInstances; both are ordinary
        /// fields that code can overwrite.
        /// </summary>
        public int sourceKeys = 132;

        public int nominalInstances = 14;

        /// <summary>
        /// new MainHitCase[4] creates four null slots but no MainHitCase objects, so each slot must
        /// be assigned before its members are read or written.
        /// </summary>
        public MainHitCase[] cases = new MainHitCase[4];
    }

    /// <summary>
    /// One step-window case, with a direction, ground and entry flags, three outcome flags, minimum
    /// and accepted frames as floats, and a rejected count. All flags start false.
    /// </summary>
    [Serializable]
    public sealed class StepWindowCase
    {
        public string direction;

        public bool ground;

        public bool entry;

        public bool rejectedBeforeWindow;

        public bool noRejectedFuelCost;

        public bool noRestart;

        public bool acceptedAfterWindow;

        public float minimumFrames;

        public float acceptedFrame;

        public int rejected;
    }

    /// <summary>
    /// Recovery record for step and overheat behaviour. cases has no initializer, so it is null
    /// until assigned. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public sealed class StepRecoveryCheck
    {
        public bool sourceWindows;

        public bool overheatInputsBlocked;

        public bool overheatBDStepIBlocked;

        public bool overheatNoEntryFuel;

        public bool overheatVelocityNotHardCleared;

        public bool overheatFalls;

        public bool overheatMainAllowed;

        public bool restoredAfterLanding;

        public bool pauseFrozen;

        public bool cleanup;

        public bool floorRemoved;

        public bool hostGravityRestored;

        public bool hostAccelerationRestored;

        public bool fullNativeInputGraph;

        public StepWindowCase[] cases;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Source record for the main weapon path, with eleven flags, key, round, pose-family and
    /// sample counts, muzzle duration, and maximum cadence and colour errors. All flags except
    /// actualRoR2 start false.
    /// </summary>
    [Serializable]
    public sealed class MainSourceCheck
    {
        public bool sourceCurveFields;

        public bool sourceBulletColors;

        public bool actualMeshColors;

        public bool freeViewOriginalAimPose;

        public bool movingOriginalUpperPose;

        public bool originalPairCadence;

        public bool sourceCurvesRendered;

        public bool noPoolOverflow;

        public bool cleanup;

        public bool fullNativeEFXB;

        public bool fullNativeInput;

        public int sourceKeys;

        public int rounds;

        public int freePoseFamily;

        public int curveSamples;

        public float muzzleDuration;

        public float maxCadenceError;

        public float maxColorError;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// One spatial capture case: an action name, six flags, a sample count, the maximum write
    /// error, the distance, and the Y values before and after entry.
    /// </summary>
    [Serializable]
    public sealed class SpatialCaptureCase
    {
        public string action;

        public bool actualEntry;

        public bool fullXYZCaptured;

        public bool horizontalOnlyWrite;

        public bool oneCapture;

        public bool actualMovement;

        public bool mainCancelContinuous;

        public int samples;

        public float maxWriteError;

        public float distance;

        /// <summary>
        /// entryYBefore and entryYAfter are stored raw; their difference is left to the reader of
        /// the record.
        /// </summary>
        public float entryYBefore;

        public float entryYAfter;
    }

    /// <summary>
    /// Aggregate for spatial capture. cases is null until assigned. Unlike MoonVerticalCheck, whose
    /// nativeReferences and stepIntegration start true, here both start false along with every
    /// other flag except actualRoR2.
    /// </summary>
    [Serializable]
    public sealed class SpatialCaptureCheck
    {
        public bool nativeReferences;

        public bool stepIntegration;

        public bool verticalAffectsHorizontalCap;

        public bool zeroVerticalBaseline;

        public bool pauseFrozen;

        public bool cleanup;

        public bool hostGravityRestored;

        public bool hostAccelerationRestored;

        public bool numericReused;

        public int profiles;

        public int referenceSamples;

        public float maxReferenceError;

        public float maxIntegrationError;

        public SpatialCaptureCase[] cases;

        public bool fullNativeVertical;

        public bool fullOriginalCombatFramework;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// Record for gravity restoration after cancels, with three previous-gravity floats, one per
    /// cancel type, each starting at 0. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public sealed class MoonGravityCancelCheck
    {
        public bool BDCancelRestores;

        public bool stepCancelRestores;

        public bool weaponCancelRestores;

        public bool movingKUnaffected;

        public bool cleanup;

        public bool temporaryFloorRemoved;

        public bool hostGravityRestored;

        public bool hostAccelerationRestored;

        public float BDPreviousGravity;

        public float stepPreviousGravity;

        public float weaponPreviousGravity;

        public bool actualRoR2 = true;
    }

    /// <summary>
    /// One vertical case, with a direction, a lateral value, start height, rise, time, distance and
    /// write error. gravityOwned, fullVelocityComposed and sourceDropBind start true, while the
    /// remaining flags start false, so a partly filled case mixes both defaults.
    /// </summary>
    [Serializable]
    public sealed class MoonVerticalCase
    {
        public string direction;

        public float lateral;

        public float startHeight;

        public float rise;

        public float seconds;

        public float distance;

        public float maxWriteError;

        public bool drop;

        public bool started;

        public bool realMovement;

        public bool realContact;

        public bool landingPose;

        public bool gravityRestored;

        public int samples;

        public bool gravityOwned = true;

        public bool fullVelocityComposed = true;

        public bool sourceDropBind = true;
    }

    /// <summary>
    /// Aggregate for vertical movement, with seven maximum-error floats and two sample counts.
    /// nativeReferences, nativeGravityBounds, stepIntegration and actualRoR2 start true, and every
    /// other flag starts false.
    /// </summary>
    [Serializable]
    public sealed class MoonVerticalCheck
    {
        public bool parameterValues;

        public bool airIncomingCaptured;

        public bool pauseFrozen;

        public bool BDCancelRestores;

        public bool stepCancelRestores;

        public bool weaponCancelRestores;

        public bool movingKUnaffected;

        public bool cleanup;

        public bool temporaryFloorRemoved;

        public bool hostGravityRestored;

        public bool hostAccelerationRestored;

        public bool fullOriginalCollision;

        public bool fullOriginalCombatFramework;

        public int referenceSamples;

        public int boundarySamples;

        public float maxSlotError;

        public float maxDeltaError;

        public float maxGravityError;

        public float maxClockError;

        public float maxYawError;

        public float maxIntegrationError;

        public float maxBoundaryError;

        public bool actualRoR2 = true;

        public bool nativeReferences = true;

        public bool nativeGravityBounds = true;

        public bool stepIntegration = true;
    }

    /// <summary>
    /// One drift case. rootAndSlotsCompose, pauseFrozen and airHoldContinues start true, while
    /// started, startupPreserved, sourceDriftAdded, actualMovement and BDCancelClears start false.
    /// samples and driftSamples are separate counters.
    /// </summary>
    [Serializable]
    public sealed class MoonDriftCase
    {
        public string direction;

        public float lateral;

        public float distance;

        public float maxWriteError;

        public bool started;

        public bool startupPreserved;

        public bool sourceDriftAdded;

        public bool actualMovement;

        public bool BDCancelClears;

        public int samples;

        public int driftSamples;

        public bool rootAndSlotsCompose = true;

        public bool pauseFrozen = true;

        public bool airHoldContinues = true;
    }

    /// <summary>
    /// One drift contact case, shaped like MoonContactCase but with contact in place of realContact
    /// and an extra dropRate float. dropAccepted, sourceDropBind and sourceDropRate start true.
    /// </summary>
    [Serializable]
    public sealed class MoonDriftContact
    {
        public string direction;

        public bool drop;

        public bool started;

        public bool leftGround;

        public bool contact;

        public bool landingPose;

        public bool mainBlocked;

        public float rise;

        public float seconds;

        public float distance;

        public float dropRate;

        public bool dropAccepted = true;

        public bool sourceDropBind = true;

        public bool sourceDropRate = true;
    }

    /// <summary>
    /// Aggregate for drift. nativeReferences, nativeStates, startupReferencesPreserved,
    /// substepIntegration and actualRoR2 start true, and the other flags start false.
    /// </summary>
    [Serializable]
    public sealed class MoonDriftCheck
    {
        public bool cleanup;

        public bool temporaryFloorRemoved;

        public bool hostAccelerationRestored;

        public bool movingKUnaffected;

        public bool fullOriginalVerticalPhysics;

        public bool fullOriginalCombatFramework;

        public int referenceSamples;

        public int startupSamples;

        /// <summary>
        /// The five maximum-error floats start at 0 and carry no limit in this type.
        /// </summary>
        public float maxSlotError;

        public float maxKernelError;

        public float maxClockError;

        public float maxYawError;

        public float maxIntegrationError;

        public bool actualRoR2 = true;

        public bool nativeReferences = true;

        public bool nativeStates = true;

        public bool startupReferencesPreserved = true;

        public bool substepIntegration = true;
    }

    /// <summary>
    /// One startup case, with a profile name, outcome flags, sample and turn counts, start rate,
    /// final and expected yaw, distance and write error. progressiveTurn, captureOnce,
    /// rootPlusCarry and pauseFrozen start true.
    /// </summary>
    [Serializable]
    public sealed class MoonStartupCase
    {
        public string profile;

        public bool airborne;

        public bool started;

        public bool halfRateEntry;

        public bool noInstantTurn;

        public bool originalFinalHeading;

        public bool launchOverwritesHorizontal;

        public bool actualKccMovement;

        public bool BDCancelClears;

        public int samples;

        public int turnSamples;

        public float startRate;

        /// <summary>
        /// finalYaw and expectedYaw are stored side by side, and originalFinalHeading is a separate
        /// flag rather than their comparison.
        /// </summary>
        public float finalYaw;

        public float expectedYaw;

        public float distance;

        public float maxWriteError;

        public bool progressiveTurn = true;

        public bool captureOnce = true;

        public bool rootPlusCarry = true;

        public bool pauseFrozen = true;
    }

    /// <summary>
    /// One contact case with dropAccepted and dropSeekPreserved starting true and the other flags
    /// starting false.
    /// </summary>
    [Serializable]
    public sealed class MoonContactCase
    {
        public string direction;

        public bool drop;

        public bool started;

        public bool leftGround;

        public bool realContact;

        public bool landingPose;

        public bool mainBlocked;

        public float rise;

        public float seconds;

        public float distance;

        public bool dropAccepted = true;

        public bool dropSeekPreserved = true;
    }

    /// <summary>
    /// Aggregate for startup. Here nativeReferences and substepIntegration start false, while the
    /// same names in MoonDriftCheck start true; only actualRoR2 starts true.
    /// </summary>
    [Serializable]
    public sealed class MoonStartupCheck
    {
        public bool nativeReferences;

        public bool substepIntegration;

        public bool cleanup;

        public bool temporaryFloorRemoved;

        public bool hostAccelerationRestored;

        public bool movingKUnaffected;

        public bool fullOriginalVerticalPhysics;

        public bool fullOriginalCombatFramework;

        public int referenceSamples;

        public int profiles;

        public float maxSlotError;

        public float maxYawError;

        public float maxClockError;

        public float maxIntegrationError;

        public bool actualRoR2 = true;
    }

    [Serializable]
    public sealed class MovingKCase
    {
        public string action;

        public string profile;

        public bool airborne;

        public bool entryCaptured;

        public bool rootAndCarryComposed;

        public bool actualMotorMoved;

        public bool oneCaptureAcrossPoseRebinds;

        public bool legalICancel;

        public bool IReceivesCombinedMomentum;

        public bool IToJContinuous;

        public bool oldCarryStopped;

        public int samples;

        public int poseBindings;

        public float horizontalDistance;

        public float entryCarry;

        /// <summary>
        /// beforeI, insideI, beforeJ and afterJ are four independent floats starting at 0; the
        /// continuity flags above are stored separately, not derived from them.
        /// </summary>
        public float beforeI;

        public float insideI;

        public float beforeJ;

        public float afterJ;

        public float maxWriteError;

        public bool pauseFrozen = true;
    }

    /// <summary>
    /// One natural-end case. rootElapsed and rootDuration are kept apart, and
    /// rootFinishedAtAuthoredEnd is its own flag, so it reads false even when the two floats match,
    /// until it is set.
    /// </summary>
    [Serializable]
    public sealed class MovingKNatural
    {
        public string action;

        public bool sourceEnded;

        public bool rootFinishedAtAuthoredEnd;

        public bool carryReleased;

        public bool airCoastKept;

        public float rootElapsed;

        public float rootDuration;

        public float endSpeed;
    }

    /// <summary>
    /// Aggregate for moving cases. cases and natural are arrays with no initializer, so both are
    /// null until assigned. nativeReferences, substepIntegration, singleCapture and actualRoR2
    /// start true.
    /// </summary>
    [Serializable]
    public sealed class MovingKCheck
    {
        public bool stationaryStillSmooth;

        public bool cleanup;

        public bool temporaryFloorRemoved;

        public bool hostAccelerationRestored;

        public bool fullOriginalCombatFramework;

        public int newReferenceSamples;

        public int newProfiles;

        public float maxReferenceError;

        public float maxIntegrationError;

        public MovingKCase[] cases;

        public MovingKNatural[] natural;

        public bool actualRoR2 = true;

        public bool nativeReferences = true;

        public bool substepIntegration = true;

        public bool singleCapture = true;
    }

    [Serializable]
    public sealed class WeaponCarryCase
    {
        public string action;

        public bool airborne;

        public bool actualMovingEntry;

        public bool noEntrySnap;

        public bool actualPhysicsWrites;

        public bool actualKccMovement;

        public bool forbiddenDirectJRejected;

        public bool legalICancel;

        public bool IReceivesMomentum;

        public bool IToJContinuous;

        public float entrySpeed;

        public float afterEntrySpeed;

        public float distance;

        public float beforeI;

        public float insideI;

        public float beforeJ;

        public float afterJ;

        public int writes;
    }

    /// <summary>
    /// Aggregate for weapon carry. cases is null until assigned. registeredDeathCore and actualRoR2
    /// start true, and the other flags start false.
    /// </summary>
    [Serializable]
    public sealed class WeaponCarryCheck
    {
        public bool sourceReferences;

        public bool substepIntegration;

        public bool oneCapturePerEntry;

        public bool pauseFrozen;

        public bool naturalEndKeepsAirMomentum;

        public bool cleanup;

        public bool fullOriginalCombatFramework;

        public bool temporaryFloorRemoved;

        public bool hostAccelerationRestored;

        public int sourceDeathSamples;

        public int profiles;

        public int referenceSamples;

        public float maxReferenceError;

        public float maxIntegrationError;

        public float maxActualWriteError;

        /// <summary>
        /// naturalEndSpeed and afterNaturalMainSpeed are stored raw; naturalEndKeepsAirMomentum is
        /// a separate flag.
        /// </summary>
        public float naturalEndSpeed;

        public float afterNaturalMainSpeed;

        public WeaponCarryCase[] cases;

        public bool actualRoR2 = true;

        public bool registeredDeathCore = true;
    }

    [Serializable]
    public sealed class IChainCheck
    {
        public bool nativeCommonStages;

        public bool nativeCaptureLimitRetention;

        public bool allRepeatedChains;

        public bool earlySpamRejected;

        public bool oneCapturePerEntry;

        public bool mainCancelContinuous;

        public bool pauseFrozen;

        public bool naturalSourceEnd;

        public bool cleanup;

        public bool fullOriginalCombatFramework;

        public int referenceSamples;

        public int entries;

        public int rejectedSpam;

        public float maxReferenceError;

        public float maxCarryWriteError;

        public float mainBefore;

        public float mainAfter;

        public bool actualRoR2 = true;

        /// <summary>
        /// Starts empty, not null, so chain rows can be added directly.
        /// </summary>
        public List<IChainRow> observedChains = new List<IChainRow>();
    }

    /// <summary>
    /// One chain row with a direction, four flags, distance, maximum speed, and per-entry carry and
    /// end-speed lists.
    /// </summary>
    [Serializable]
    public sealed class IChainRow
    {
        public string direction;

        /// <summary>
        /// This flag is not derived from entryCarry.Count, so a row holding six entries still reads
        /// false until it is set.
        /// </summary>
        public bool sixActualEntries;

        public bool boundedCarry;

        public bool speedSettles;

        public bool actualKccMovement;

        public float distance;

        public float maxSpeed;

        /// <summary>
        /// entryCarry and endSpeed both start empty, and nothing in this type keeps their lengths
        /// equal.
        /// </summary>
        public List<float> entryCarry = new List<float>();

        public List<float> endSpeed = new List<float>();
    }

    /// <summary>
    /// One ground-fall case for a weapon, with five flags, a protected-query count, damage and
    /// time. damage starts at 0, so an unfilled case is indistinguishable from one that measured
    /// zero damage.
    /// </summary>
    [Serializable]
    public class GroundFallCase
    {
        public string weapon;

        public bool started;

        public bool highSpeedNativeFallBlocked;

        public bool actualGroundContact;

        public bool protectedPhysicalQuery;

        public bool noLandingDamage;

        public int nativeProtectedQueries;

        public float damage;

        public float seconds;
    }

    /// <summary>
    /// Aggregate for ground-fall protection and stock refill, with fourteen flags, an error string
    /// and the cases list. All flags except actualRoR2 start false.
    /// </summary>
    [Serializable]
    public class GroundStockCheck
    {
        public bool normalFallStillDamages;

        public bool cancelClearsProtection;

        public bool normalDamageStillApplies;

        public bool allGroundWeapons;

        public bool oneLandingOnly;

        public bool ammoPackWorksWithFullNativeStock;

        public bool magazineReloadCleared;

        public bool extraWeaponsRefilled;

        public bool ammoCapped;

        public bool nativeResetRefills;

        public bool boostAndAwakeningPreserved;

        public bool originalBodyFlagsUnchanged;

        public bool temporaryFloorRemoved;

        public bool stateRestored;

        public string error;

        public bool actualRoR2 = true;

        /// <summary>
        /// Starts empty, not null, so cases can be added directly.
        /// </summary>
        public List<GroundFallCase> cases = new List<GroundFallCase>();
    }

    /// <summary>
    /// Stage record for NI behaviour, with thirteen flags, sample and tick counts, near and far
    /// durations, and pose and cost error maxima. guardExcluded and actualRoR2 start true.
    /// </summary>
    [Serializable]
    public class NIStageCheck
    {
        public bool sourceCases;

        public bool sourceStageTransitions;

        public bool sourceCostCallbacks;

        public bool sourcePoseClock;

        public bool actualNearEndsEarlier;

        public bool actualRecoveryPose;

        public bool pauseFrozen;

        public bool cancelStopsMotion;

        public bool cancelStopsCosts;

        public bool mainLegalWindow;

        public bool noUpImpulse;

        public bool cleanup;

        public bool fullNativeWorld;

        public int referenceSamples;

        /// <summary>
        /// farTicks, nearTicks, nearSeconds and farSeconds are raw values. actualNearEndsEarlier is
        /// stored separately, so nearSeconds 0.4 with farSeconds 0.6 still leaves it false until it
        /// is set.
        /// </summary>
        public int farTicks;

        public int nearTicks;

        public float nearSeconds;

        public float farSeconds;

        public float maxPoseError;

        public float maxCostError;

        public bool actualRoR2 = true;

        public bool guardExcluded = true;
    }
}
