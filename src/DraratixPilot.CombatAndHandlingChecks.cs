/*
 * Declares the result records that the pilot's runtime checks fill in, all nested in DraratixPilot
 * and marked [Serializable], so Unity's serializer and JsonUtility include their public fields.
 * Most follow one shape: a block of bool outcome flags, numeric measurements, string fields for
 * error or diagnostic text, and for several a List of per-case or per-sample rows declared
 * alongside them. Lists are created at declaration, so rows can be added to a new record without a
 * null check, and most records set actualRoR2 to true by default. The types hold only fields and
 * initializers, with no methods or constructors, so they enforce no relation between their values.
 * QAError and HandlingHeartbeat are private, so only code inside DraratixPilot can name them.
 */
using AK.Wwise;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.CharacterAI;
using RoR2.Projectile;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot : MonoBehaviour {
        /// <summary>
        /// Combines outcome flags with measured numbers. Every bool except actualRoR2 starts false,
        /// so a flag that is never assigned appears as false in serialized output.
        /// </summary>
        [Serializable]
        public class ItemHomingCheck {
            /// <summary>
            /// Seventeen flags in one declaration. Adding or removing a name here changes the
            /// serialized field set for every stored ItemHomingCheck.
            /// </summary>
            public bool movingTargetsHit, cutGuidancePreserved, noTargetStraight, sourceSpeedUnchanged,
                actualMissileDamage, damageItemScales, attackSpeedScales, cooldownItems, backupMagazine,
                CSAttackSpeedScales, actualReloadScales, ICBMThreeMissiles, procMaskPreserved,
                skillSourceTagged, nativeItemProc, inventoryRestored, cleanup;
            /// <summary>
            /// closestMissile starts at 10000 rather than 0, so an instance that is never assigned
            /// a distance serializes as 10000. The other four floats start at 0.
            /// </summary>
            public float baseDamage, boostedDamage, attackSpeed, mainInterval, closestMissile = 10000f;
            public int simulatedCases, simulatedHits, actualHits, extraMissiles, procEvents;
            /// <summary>
            /// Both strings start null, unlike the error fields in several later records, which are
            /// initialized to an empty string.
            /// </summary>
            public string error, lastFlight;
            public int trackedFrames;
            /// <summary>
            /// The only field in this record initialized to true.
            /// </summary>
            public bool actualRoR2 = true;
        }
        /// <summary>
        /// One row of MainFeelCheck.cases. It stores counts, timing floats and flags side by side
        /// but computes nothing, so values such as deadlineError keep whatever was written to them.
        /// </summary>
        [Serializable]
        public class MainCadenceCase {
            public int fps, rounds, ammo, events;
            public float duration, deadlineError, maxDispatchDelay;
            public bool paired, sourceCadence, completed, releaseRequired;
        }
        /// <summary>
        /// Holds summary flags plus per-case rows. The shader name and attachmentError are stored
        /// as plain values beside the counters.
        /// </summary>
        [Serializable]
        public class MainFeelCheck {
            public bool hitchCatchesElapsedPairs, tapMinimumPreserved, pausedNoFire, sourceRenderLayers,
                additiveMaterial, actualMuzzleFollow, visibleMuzzle, visibleProjectiles, noPoolOverflow,
                cleanup, fullNativeEFXB;
            public string shader;
            public int muzzlePulses, muzzleFrames, bulletFrames;
            public float attachmentError;
            public bool actualRoR2 = true;
            /// <summary>
            /// Created empty at construction, so cases can be appended straight away. An instance
            /// nobody fills still serializes as an empty list, not null.
            /// </summary>
            public List<MainCadenceCase> cases = new List<MainCadenceCase>();
        }
        [Serializable]
        public class ChargeCheck {
            public bool native430States, nativeReady61, nativeReleaseDecay, nativeDisabledFreeze,
                mixedHostFrames, actualShortReleaseRetains, actualEarlyReleaseSilent, actualChargedReleaseFires,
                hudReadsSourceCounter, cleanup, fullOriginalAvailability, awakeningModifiersRecovered;
            public int samples, firstReady;
            public float maximumError, retained, afterGap;
            public bool actualRoR2 = true;
        }
        /// <summary>
        /// Private record with two strings that both start null. Being private, it can only be
        /// created inside DraratixPilot.
        /// </summary>
        [Serializable]
        private class QAError {
            public string error, lastCheckpoint;
        }
        /// <summary>
        /// Private snapshot of five floats, five bools and three strings. Unity serializes it like
        /// the public records, but no other type here holds a field of this type.
        /// </summary>
        [Serializable]
        private class HandlingHeartbeat {
            public float gameTime, realTime, timeScale, landingRemaining, rootTime;
            public bool uiFocused, pauseScreen, localInput, mainBurst, pendingI;
            public string stage, action, clip;
        }
        [Serializable]
        public class HandlingCheck {
            /// <summary>
            /// Fourteen flags in this declaration, with two more (completeOriginalCharge,
            /// completeOriginalMelee) declared separately below. All sixteen start false.
            /// </summary>
            public bool heldThroughLanding, stepPreservesCharge, mainPreservesCharge, releaseStartsCS,
                oneReleaseOnly, earlyReleaseSilent, pausePreservesAndFreezes, releaseInMenuSilent,
                heldIWaitsForSourceWindow, closedRoutePreserved, heelActualDisplacement,
                heelSlotSeparateFromRoot, heelCancelStops, cleanup;
            /// <summary>
            /// heelError is a stored field, not derived from heelDistance and heelExpected, so the
            /// three can disagree if written inconsistently.
            /// </summary>
            public float heelDistance, heelExpected, heelError;
            public bool completeOriginalCharge, completeOriginalMelee;
            public bool actualRoR2 = true;
        }
        /// <summary>
        /// Uses the same VoiceCase row type as VoiceCheck.cases, so a change to VoiceCase changes
        /// the serialized rows of both records.
        /// </summary>
        [Serializable]
        public class VoiceCoverageCheck {
            public bool source67, source17groups, extraCategoriesNative, weaponReplacesMain, chainReplacesWeapon,
                burstReplacesAwakening, ordinaryCannotInterruptBurst, lowGaugeVoice, fullGaugeVoice, endVoice,
                actualLockVoice, actualKillVoice, lowHealthVoice, failedActionSilent, cleanup,
                originalPerWeaponDialogue, originalDialogueController, actualPlayerDeathHook;
            public bool actualRoR2 = true;
            /// <summary>
            /// Starts as an empty string, so concatenating onto it or reading Length works on a
            /// fresh instance without a null check.
            /// </summary>
            public string error = "";
            public List<VoiceCase> cases = new List<VoiceCase>();
        }
        /// <summary>
        /// One row of NICostCheck.cases: a mode string, nine flags, three ints and five floats.
        /// </summary>
        [Serializable]
        public class NICostCase {
            public string mode;
            public bool accepted, entry532, sourceTicks, unitsExact, gaugeExact, stopped, noLaterCosts,
                pauseFrozen, zeroClamp;
            /// <summary>
            /// expectedCallbacks is stored next to callbacks so both numbers appear in a report.
            /// The record does not compare them itself.
            /// </summary>
            public int callbacks, units, expectedCallbacks;
            public float start, end, at, entryGauge, finalGauge;
        }
        /// <summary>
        /// Ten summary flags plus an error string and a case list, both initialized, so a new
        /// instance never holds null in either.
        /// </summary>
        [Serializable]
        public class NICostCheck {
            public bool sourceSelectors, sourceTickArithmetic, allCases, legacyEntryGate, failedNoCost,
                temporaryFloorRemoved, cleanup, nativePhaseDurationRecovered, nativeGuardRecovered,
                nativeEligibilityRecovered;
            public bool actualRoR2 = true;
            public string error = "";
            public List<NICostCase> cases = new List<NICostCase>();
        }
        /// <summary>
        /// One row of ICostCheck.cases. selector and units are ints, while before, after and
        /// afterTicks are floats starting at 0.
        /// </summary>
        [Serializable]
        public class ICostCase {
            public string direction;
            /// <summary>
            /// Seven per-direction flags, all false until assigned.
            /// </summary>
            public bool air, inputGroundState, accepted, originalSelector, exactUnits, onlyOnce, interruptStopsCost;
            public int selector, units;
            public float before, after, afterTicks;
        }
        [Serializable]
        public class ICostCheck {
            /// <summary>
            /// Thirteen summary flags. cleanup and temporaryFloorRemoved also appear in several
            /// other records, each as an independent field.
            /// </summary>
            public bool sourceTableLoaded, allDirections, groundAndAir, noRepeatCharge, failedInputNoCost,
                neutralUnchanged, neutralSourceEntry, legacyEligibilityPreserved, temporaryFloorRemoved,
                cleanup, fullOriginalEligibility, neutralOriginalCost, awakeningMultiplierRecovered;
            public bool actualRoR2 = true;
            public string error = "";
            public List<ICostCase> cases = new List<ICostCase>();
        }
        /// <summary>
        /// Row type shared by VoiceCheck and VoiceCoverageCheck. id is unsigned, so it can never
        /// hold a negative value, while position is a signed int.
        /// </summary>
        [Serializable]
        public class VoiceCase {
            public string category, name;
            public uint id;
            public int position;
            public bool posted, advanced;
        }
        [Serializable]
        public class VoiceCheck {
            /// <summary>
            /// Twenty-three flags in one declaration, all starting false.
            /// </summary>
            public bool sourcePilot02, bankLoaded, allCategoryTransport, mainActionVoice, noBulletSpam,
                ordinaryMissileVoice, csVoice, assistActionVoice, awakeningActionVoice, stepActionVoice,
                realDamageVoice, emptyActionVoice, priorityInterrupts, lowPriorityBlocked, variation,
                pauseStops, disableStops, zeroVolumeBlocks, nativePrefabIsolated, temporaryFloorRemoved,
                cleanup, fullNativeDialogueController, actualDeathHookVerified;
            /// <summary>
            /// Four counters starting at 0. Nothing in the record ties starts to nativeEnds.
            /// </summary>
            public int clips, groups, starts, nativeEnds;
            public bool actualRoR2 = true;
            /// <summary>
            /// The text field here is named failure, not error, and it also starts as an empty
            /// string rather than null.
            /// </summary>
            public string failure = "";
            public List<VoiceCase> cases = new List<VoiceCase>();
        }
        /// <summary>
        /// One row of LandingCheck.cases. expectedSeconds and observedSeconds are stored
        /// separately, and any tolerance between them is not part of the record.
        /// </summary>
        [Serializable]
        public class LandingCase {
            public float gauge, expectedSeconds, observedSeconds;
            public int tier, hundredths;
            public bool grounded, latchedColor, blocked, refilledAfterDelay, noAirRefill;
        }
        /// <summary>
        /// Five summary flags, an initialized error string and a list of LandingCase rows.
        /// </summary>
        [Serializable]
        public class LandingCheck {
            public bool sourceBoundaryCases, allContacts, threeColors, temporaryFloorRemoved, cleanup;
            public bool actualRoR2 = true;
            public string error = "";
            public List<LandingCase> cases = new List<LandingCase>();
        }
        [Serializable]
        public class BackMeleeCheck {
            /// <summary>
            /// Sixteen flags followed by counters, the contactFrame and damage floats, and
            /// contactDiagnostic, which unlike error starts null.
            /// </summary>
            public bool backURoute, originalTwoClips, missDoesNotShoot, ordinaryAmmoUnchanged,
                sourceContactWindow, originalShotEvents, actualEnemyDamaged, allOriginalMuzzles,
                missileCoversOpen, releasesTarget, stepInterruptStopsShots, interruptRestoresTarget,
                deathStopsAction, cleanup, fullNativeContact, fullNativeEnemyAttachment;
            public int shots, missiles, missingMuzzles;
            public float contactFrame, damage;
            public string contactDiagnostic;
            public bool actualRoR2 = true;
            public string error = "";
        }
        [Serializable]
        public class InertiaLockCheck {
            /// <summary>
            /// Twelve flags. The seven speed floats are stored as separate before/after values
            /// rather than as differences.
            /// </summary>
            public bool nearSideBeatsFarFront, tabSelectsFarther, manualTargetGrace, nearbyRetargetAfterGrace,
                bdReleaseCarries, sideInheritsIncoming, sideRootAddsToCarry, mainCancelContinuous,
                mainReleaseKeepsCarry, realGroundClearsCarry, cleanup, fullOriginalMovement;
            public float bdSpeedBefore, bdSpeedAfter, bdSlide, sideCarryError, mainSpeedBefore,
                mainSpeedAfter, mainReleaseSpeed;
            /// <summary>
            /// tabPresses counts key presses and selectedTargets is free text. Both start empty (0
            /// and null).
            /// </summary>
            public int tabPresses;
            public string selectedTargets;
            public bool actualRoR2 = true;
            public string error = "";
        }
        /// <summary>
        /// One row of GroundCameraCheck.cases. The Vector3 fields serialize as x, y and z
        /// components, and the two collider fields are plain strings that stay null when nothing is
        /// recorded.
        /// </summary>
        [Serializable]
        public class GroundCameraCase {
            public bool targetAlive, targetVisible, locked, targetRetained, aimStillTargetsEnemy, footInView,
                groundInLowerView, edgeWhenOffscreen, edgeHintRendered;
            /// <summary>
            /// Eight floats starting at 0, including yawError, which is stored rather than derived
            /// from yaw.
            /// </summary>
            public float aimVectorError, legacyAimAngle, height, yaw, pitch, yawError, extraDistance, distance;
            public Vector3 footViewport, targetViewport;
            public string groundCollider, blockingCollider;
            public float targetDistance;
            public Vector3 playerCore, targetWorld;
        }
        [Serializable]
        public class GroundCameraCheck {
            /// <summary>
            /// Eleven summary flags, all starting false.
            /// </summary>
            public bool allFreeCases, allLockedCases, altContinuousForward, profileIsPrivate,
                profileRestoredOnDisable, sharedProfileUnchanged, wallCollision, temporaryFloorRemoved,
                temporaryWallRemoved, targetRemoved, cleanup;
            public float unobstructedDistance, obstructedDistance;
            /// <summary>
            /// Fixed at 2 on construction, so every serialized GroundCameraCheck carries that
            /// number unless it is overwritten.
            /// </summary>
            public int schemaVersion = 2;
            public bool actualRoR2 = true;
            /// <summary>
            /// Non-zero defaults, 18 and -8, that appear in the output of any instance that does
            /// not assign them.
            /// </summary>
            public float freePitch = 18f, maximumUpPitch = -8f;
            public string error = "";
            public List<GroundCameraCase> cases = new List<GroundCameraCase>();
        }
        /// <summary>
        /// Rows of this shape are not held by any list field in this file. It stores seven floats,
        /// two ints and six flags.
        /// </summary>
        [Serializable]
        public class SideMotionCase {
            public string clip;
            public float yaw, maxVelocityError, releaseVelocityError, motorDistance, motorPositionError,
                releaseFrame, actualOriginError;
            public int samples, coastSamples;
            public bool clearSampledPath, started, detached, constantSlot2, actualMotorMoved, lateMainCancel;
        }
        [Serializable]
        public class SideMotionCheck {
            /// <summary>
            /// Four flags. error starts null, and bdCap starts at 0.
            /// </summary>
            public bool allCases, manualStateRestored, nativeFullSixSlots, nativeVerticalPhysics;
            public string error;
            public float bdCap;
            public bool actualRoR2 = true;
        }
        [Serializable]
        public class CancelRepairCheck {
            /// <summary>
            /// Fifteen flags. The four ni-prefixed flags sit beside the niGaugeBefore and
            /// niCooldownBefore floats and the niDirection string.
            /// </summary>
            public bool sourceWindowsLoaded, earlyIBlocked, queuedIAtSourceWindow, closedRouteNotForced,
                heldJSurvivesAction, tapJExpires, lateTapJBuffered, sideIHeldJAt25, neutralIFromJ,
                pauseClearsQueue, fullOriginalCancelTree, niMainBefore, niAllowedBefore, niLandingBefore,
                niAcceptedAfter;
            public float niGaugeBefore, niCooldownBefore;
            public string niDirection, sideDebug;
            /// <summary>
            /// A float, so fractional frame values can be stored. tableActions is an int counter.
            /// </summary>
            public float openedSourceFrame;
            public int tableActions;
            public string error;
            public bool actualRoR2 = true;
        }
        [Serializable]
        public class HomingRepairCheck {
            /// <summary>
            /// Seven flags, with three int counters and four error or turn floats below.
            /// </summary>
            public bool native3DReferences, allPhysicsSchedules, realMovingTargetTurns, keepsCapturedTarget,
                cutDoesNotResume, realStepCutsGuidance, fullOriginalProjectile;
            public int nativeCases, schedules, samples;
            public float maximumDirectionError, maximumPositionError, actualTurn, legacyBatchPositionError;
            public string error;
            public bool actualRoR2 = true;
        }
        /// <summary>
        /// Holds per-side transition measurements. speedBeforeCancel and speedAfterCancel are
        /// stored separately, as are slideDistance and slideExpected.
        /// </summary>
        [Serializable]
        public class MainTransitionCase {
            public bool inertiaCaptured, inertiaContinues, actualSlide;
            public float speedBeforeCancel, speedAfterCancel, maximumCarrySpeedError, slideDistance, slideExpected;
            public string side;
            public bool freeAim, canceledAtWindow, snapshotContinuous, intermediateWeights, blendCompleted,
                actualShots, outgoingClockAdvances, sourceDurations;
            public float outgoingFrames, outgoingAngle, startJumpDegrees, maximumWeightStep;
            public int samples;
        }
        /// <summary>
        /// Holds height, slope and timing floats plus ten flags. contactSourceFrame and
        /// contactActionFrame are separate floats.
        /// </summary>
        [Serializable]
        public class HeelContactCase {
            public float minimumAuthoredDownSpeed, minimumActualDownSpeed, rise, sourceVerticalScale;
            public bool originalVerticalCurve, rootHorizontalSuppressed;
            public float startHeight, slope, seconds, contactSourceFrame, contactActionFrame;
            public bool started, leftGround, realContact, groundPose, stepAccepted, stepStaysGrounded,
                stepToMain, boostRecovers;
        }
        [Serializable]
        public class ContactTransitionCheck {
            /// <summary>
            /// Six flags, bdHorizontalCap, a null-initialized error string and actualRoR2, which
            /// starts true.
            /// </summary>
            public bool allTransitions, allContacts, temporaryFloorRemoved, manualStateRestored,
                fullNativeGraph, fullNativeVerticalSlots;
            public float bdHorizontalCap;
            public string error;
            public bool actualRoR2 = true;
        }
        /// <summary>
        /// One row of BDMainCheck.cases. rounds and poseFrames are ints, and the four floats
        /// include angle and yaw measurements.
        /// </summary>
        [Serializable]
        public class BDMainCase {
            public bool freeAim, startup, stillDashing, originalAimFamily, originalBDClip, upperPoseChanges,
                lowerBodyRetained, gunTracksAim, actualShots, actualGunAxes;
            public int rounds, poseFrames;
            public float gunAngle, lowerLocalError, shotStartRelativeYaw, shotStartTurnFrames;
            public string baseClip;
        }
        [Serializable]
        public class BDMainCheck {
            /// <summary>
            /// Three summary flags and an initialized list of BDMainCase rows.
            /// </summary>
            public bool allCases, stopsOverlayOnRelease, completeNativeMask;
            public bool actualRoR2 = true;
            public List<BDMainCase> cases = new List<BDMainCase>();
        }
        [Serializable]
        public class AssistSourceCheck {
            /// <summary>
            /// Six flags, four int counters, one float and a failure string that starts null.
            /// </summary>
            public bool originalBytesLoaded, selectorMatchesNative, grabCallbackMatchesNative,
                sourcePauseAndResume, sourceNineRepeats, fullNativeAI;
            public int selectorCases, grabSamples, repeatRequests, pauseTicks;
            public float maximumFrameError;
            public string failure;
            public bool actualRoR2 = true;
        }
        [Serializable]
        public class AssistCheck {
            /// <summary>
            /// Twenty-five flags in one declaration, followed by counters, damage floats and
            /// diagnostic strings.
            /// </summary>
            public bool originalModelReady, backKRoute, summonAtSourceFrame3, independentAmmo, emptyBlocked,
                normalChases, normalDamagesEnemy, normalFourHits, normalOriginalCorrected135,
                firstAwakenedVariant, variantOnlyOnce, sixSecondReload, visibleAnimated, originalScytheTrail,
                actualScytheAttachment, attachedRootNormalized, scytheTrailCameraVisible, actorCleansUp,
                nonDraratixIsolated, originalCommandSelection, sourceSpecialRoute, nineSourceGrabRequests,
                sourcePauseObserved, wrongEighteenLoopRemoved, completeOriginalAI;
            public int vertices, normalHits, normalSwings, specialSwings, poseFrames, visibleFrames,
                sourceGrabHits, sourceRepeatHits, sourcePauseTicks;
            /// <summary>
            /// Free-form text. It starts null, like error, normalBlock and normalHitDiagnostics
            /// below.
            /// </summary>
            public string sourceCallbacks;
            public float normalDamage, specialDamage, normalSourceDamage, specialSourceDamage;
            public string error, normalBlock, normalHitDiagnostics;
            public float chargeDistance, scytheAttachmentDistance;
            public bool actualRoR2 = true;
        }
        /// <summary>
        /// Sealed, so it cannot be subclassed. Its three Vector3 fields serialize as component
        /// triples.
        /// </summary>
        [Serializable]
        public sealed class WarheadProbe {
            public bool enemyReady, realProjectileHit, damagedEnemy;
            public int zones, hits, sweepHurtBoxes;
            public float healthLoss, minDistance;
            public string contact, error;
            public Vector3 start, target, lastPosition;
            public bool actualRoR2 = true;
        }
        [Serializable]
        public sealed class SustainedBlastCheck {
            /// <summary>
            /// Seven flags plus four int counters and observedSeconds.
            /// </summary>
            public bool fromActualMissileDetonation, independentOfTransientPool, persistsThroughDamagePulses,
                atlasSingleCell, cameraVisible, cleansUp, fullNativeEFXB;
            public int starts, frames, visibleFrames, pulses;
            public float observedSeconds;
            public bool actualRoR2 = true;
        }
        [Serializable]
        public class AudioCheck {
            /// <summary>
            /// Fourteen flags, all starting false.
            /// </summary>
            public bool sourceClipsLoaded, sourceLoopSamples, wwiseBankLoaded, mainFromActualFire,
                chestFromActualFire, moonFromActualAction, hatchFromActualAnimation, nativeDecoderAdvances,
                sourcePCMNonzero, cancelStopsLoop, disableStopsAll, nonDraratixIsolated,
                outputCaptureStarted, emitterFollowsBody;
            /// <summary>
            /// Declared as long, giving these two counters 64-bit range, while the counters below
            /// are 32-bit ints.
            /// </summary>
            public long nativeInputSamples, nativeInputNonzero;
            public int nativeInputFormatCalls, clips, mainStarts, chestStarts, moonStarts, hatchStarts,
                maxNativePosition, nativeControlPosition, nativeEnds;
            public float nativeDuration;
            public string lastQueryResult, nativeControlResult;
            public bool actualRoR2 = true;
            /// <summary>
            /// Starts with a fixed label, so every serialized AudioCheck shows it unless it is
            /// reassigned.
            /// </summary>
            public string player = "RoR2 Wwise PCM";
        }
        [Serializable]
        public class MainFlightCheck {
            /// <summary>
            /// Eleven flags, six int counters and six floats, all zero or false at construction
            /// except actualRoR2.
            /// </summary>
            public bool nativeTrajectoryMatches, originalGeometryLoaded, originalRadius, originalRange,
                actualWeakHoming, noTargetSwitch, homingEnds, coneRejectsOutside, freeAimStraight,
                fullNativeProjectile, clearFlightCorridor;
            public int nativeCases, sourceMeshVertices, sourceMeshIndices, endGuidanceAge,
                impactsDuringGuidanceProbe, lastProbeAge;
            public float probeHeight, nativeDirectionError, nativePositionError, radius, range, actualTurn;
            public bool actualRoR2 = true;
        }
        [Serializable]
        public class CombatEffectsCheck {
            /// <summary>
            /// Eleven flags and seven int counters.
            /// </summary>
            public bool sourceAssetsLoaded, muzzleFromActualMain, impactFromActualProjectile,
                blastFromActualAwakening, awakeningAura, awakeningEntryEffect, stepEffect, centerBoostTrail,
                explosionAtlasSingleCell, nonDraratixIsolated, fullNativeEFXB;
            public int meshes, textures, muzzlePulses, hitPulses, blastPulses, awakeningPulses, stepPulses;
            public bool actualRoR2 = true;
        }
        #region BD actual motor trace
        [Serializable]
        public sealed class BDNormalSample {
            public float dt, sourceSpeed, rootSpeed, thrustSpeed, writtenSpeed;
            public Vector3 root, thrust, written;
            public int tick, phase;
        }
        [Serializable]
        public sealed class BDOriginAttempt {
            public Vector3 planned, foot, transient;
            public bool grounded, blocked;
            public string collider;
            public float distance;
        }
        [Serializable]
        public sealed class BDMotorSample {
            public float time, fixedTime;
            public int tick, writes;
            public Vector3 foot, position, transient, velocity, written;
        }
        [Serializable]
        public sealed class BDNormalCheck {
            public List<BDNormalSample> trace = new List<BDNormalSample>();
            public Vector3 planned, initialFoot, initialPosition, initialTransient, finalPosition, finalTransient;
            public bool mapBoundsItemRestored, airFixture, motorTraceContinuous, sourceReferences, finite,
                sourceVelocityIntegrated, rootPlusSlot2, verticalPreserved, initialThrustPresent,
                sourceFloor, loopBySourceGate, pauseFrozen, mainDoesNotRestartSource, releaseStopsThrust,
                releasePreservesMomentum, stepStopsThrust, rejectedKeepsSource,
                actualMotorMoves, shaderRetained, cleanup;
            /// <summary>
            /// Five int counters starting at 0.
            /// </summary>
            public int sourceCases, sourceRows, sourceValues, samples, rounds;
            /// <summary>
            /// Eight floats. The pairs motorDistance/motorExpectedDistance and
            /// firstThrust/floorThrust are stored separately, not compared here.
            /// </summary>
            public float worldScale, firstThrust, floorThrust, loopAt, maxSpeedError,
                maxCompositionError, motorDistance, motorExpectedDistance;
            public string error;
            public List<BDOriginAttempt> attempts = new List<BDOriginAttempt>();
            public List<BDMotorSample> motorTrace = new List<BDMotorSample>();
            public bool actualRoR2 = true;
        }
        #endregion
        [Serializable]
        public sealed class ProjectileCheck {
            public bool nativeArithmeticPassed, dedicatedPrefab, nativeMissileUnchanged,
                originalMissileMesh, originalMissileTrail, noNativeAutoHoming,
                actualSpeedMatches, neverExceedsSourceCap, keepsInitialTarget, stopsHomingAtSourceAge,
                noReacquisition, originalCorrectionApplied, fullNativeHitstunDown,
                fullNativeProjectileEngine, clearFlightCorridor;
            public int speedCases, steeringCases, homingEndAge, lastObservedSourceAge;
            /// <summary>
            /// Pairs such as observedSpeed/expectedSpeed and rawSixHitDamage/correctedSixHitDamage
            /// are kept side by side so both values reach the output.
            /// </summary>
            public float probeHeight, speedError, steerError, observedSpeed, expectedSpeed, sourceSpeedCap,
                oldRoR2Speed, oldRoR2Acceleration, rawSixHitDamage, correctedSixHitDamage,
                healthLoss;
            public bool actualRoR2 = true;
        }
        #region Actual Awakening input route
        [Serializable]
        public sealed class AwakeningInputCheck {
            public bool injectsOperatingSystemKeyboard, lowGaugeBlocked, activationThroughLandingGate, cutinFromInput,
                secondQStartsAttack, attackInterruptsCutin, actualRise, tenMissiles, allDownward,
                blastFromAttack, oneAttackPerAwakening, fullNativeAwakening;
            public int inputEvents, missiles, zones, pulses;
            public float rise, maxShotY;
            public bool actualRoR2 = true;
            public bool usesPilotUpdateInputRoute = true;
        }
        #endregion
        #region Actual RoR2 physical ballistics
        [Serializable]
        public sealed class BallisticsCheck {
            public bool mainUsesFlight, actualMuzzleOrigin, actualGunAxis, visualRendererReady,
                flightRendered, sourceInitialSpeed, noInstantDamage, travelsBeforeImpact, damagesNativeEnemy,
                poolNoOverflow, fullNativeProjectile;
            public float actualSpeed, expectedSpeed, damage, flightSeconds;
            public int launched;
            public bool actualRoR2 = true;
        }
        #endregion
        #region Rainbow contact-cancellation effect source route
        [Serializable]
        public sealed class RainbowCheck {
            public bool originalTextureLoaded, cameraVisible, idleStepNoRainbow,
                heelCancelRainbow, spinCancelRainbow, effectExpires, fullNativeEffect, originalRequestBinding;
            public string sourceEffect;
            public int renderedFrames, pulses;
            public bool actualRoR2 = true;
        }
        #endregion
        #region ForwardU actual source melee route
        [Serializable]
        public sealed class ForwardMeleeCheck {
            public bool frontUStartsHeel, mainToFrontU, ordinaryAmmoUnaffected, originalAirPose, frame27HitWindow,
                damagesNativeEnemy, noRepeatedHit, stepCancels, csCanFollow, fullNativeMelee,
                targetAliveBefore, physicsTargetSynchronized;
            public int hits, targetHits;
            public float firstHitFrame, damage, targetPlacementFrame;
            public bool actualRoR2 = true;
        }
        #endregion
        #region Normal homing missile performance check

        [Serializable]
        public sealed class MissilePerformanceCheck {
            public bool meshEquivalent, cacheReducesPoseWork, preservesShotCounts, preservesMuzzles, fullFrameStutterEliminated;
            public int baselinePoses, optimizedPoses, cacheHits, baselineShots, optimizedShots;
            public double baselinePoseMs, optimizedPoseMs, baselineLaunchMs, optimizedLaunchMs;
            public float maxVertexError, maxNormalError, maxTangentError, maxExtraDirectionError;
            public bool actualRoR2 = true;
        }
        #endregion
    }
}
