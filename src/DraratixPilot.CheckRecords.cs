/*
 * Declares, inside the partial DraratixPilot MonoBehaviour, nested record classes that hold the
 * outcome of checks: pass flags, measured distances, angles, times, counts and error text. None
 * has methods or constructors. Apart from a few field initializers, every value must be assigned
 * by the code that builds the record. Most carry [System.Serializable], so Unity's serializer and
 * JsonUtility can write their public fields, including nested collections such as
 * BDInputCheck.cases and IntegrationCheck.roots. BDInputCheck and AimHeadingCheck each gather
 * their per-trial case records in a list.
 */
namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Of the many flags, only actualRoR2 starts true. Every other bool starts false, the ints
        /// and floats start at zero and the two strings start null, so a fresh record reads as
        /// failed and empty until each measurement is written.
        /// </summary>
        [System.Serializable] public class BoostPresentationCheck { public bool actualRoR2 = true; public bool localCapacity, bdStartCost, bdFrameCost, stepGroundCost, stepAirCost, airDoesNotRefill, exhaustionEndsBD, exhaustionStopsThrust, landingBlocksBD, landingBlocksMovement, landingBlocksPublicSkills, landingRecovers, normalColor, lowColor, emptyColor, recoveredColor, whiteAlphaMask, dashEffects, stepEffects, thrustEffects, effectsStop, altBinding, altClearsTarget, altStaysUnlocked, altRestoresLock, backShotGround, backShotAir, originalFullGaugeController, originalFullEffects; public int bdTicks, emitters, groundRetention, airRetention; public float bdBegin, bdAfter, expectedBdAfter, groundStep, airStep, backShotInitialSpeed, backShotAfterSpeed, attachmentError; public string error, shader; }
        /// <summary>
        /// One record per trial. No field has an initializer, so any value a trial never sets stays
        /// false or zero in the output.
        /// </summary>
        [System.Serializable] public class BDInputCase { public float requestedGap, actualGap, firstRise, upBeforeSecond, upAfterSecond, firstUp; public float distance; public bool firstTapJumped, accepted, shortReleaseCommitted, endedAfterStart, climbStopped; }
        [System.Serializable]
        public class BDInputCheck
        {
            /// <summary>
            /// actualRoR2 is the only flag here that defaults to true. The outcome flags on the
            /// next line all start false.
            /// </summary>
            public bool actualRoR2 = true;
            public bool controlledFloorRemoved, stableGroundStart, allCases, sameKeyRequired, lateTapNotBD, fullNativeMovement;
            public float window;
            /// <summary>
            /// The list is created with the record, so cases can be added without a null check. A
            /// record with no trials serializes with an empty list rather than a missing one.
            /// </summary>
            public System.Collections.Generic.List<BDInputCase> cases = new System.Collections.Generic.List<BDInputCase>();
        }
        [System.Serializable]
        public class AimHeadingCase
        {
            public int selectionYawHundredths;
            public float yaw, pitch, bodyYawChange, sideFactor, verticalFactor, gunError, turnRemaining;
            public bool air, leftArm, expectedTurn, turnObserved;
            /// <summary>
            /// These two flags and the counters below start false or zero, like every field in this
            /// case class.
            /// </summary>
            public bool bodyRetained, originalPoseApplied;
            public int rounds;
            /// <summary>
            /// Both vectors start as the zero vector when left unset, which is indistinguishable
            /// from a measured zero.
            /// </summary>
            public UnityEngine.Vector3 axis, targetDirection;
        }
        [System.Serializable]
        public class AimHeadingCheck
        {
            public bool actualRoR2 = true;
            public bool controlledFloorRemoved, bothOriginalFamilies, insideArcKeepsBody, outsideArcTurns, shotArmMatches, movingBodyIndependent, freeAimNative, allGunAxesTrack, stepCancelsTurn, allMainShotsUseGunAxes, movingTargetTurn;
            public int checkedShots;
            /// <summary>
            /// horizontalArc and turnFrames are initialized from DraratixPilot's MainHorizontalArc
            /// and MainTurnFrames. Each new record therefore carries those values alongside its
            /// results, while the three error maxima start at zero.
            /// </summary>
            public float horizontalArc = DraratixPilot.MainHorizontalArc, turnFrames = DraratixPilot.MainTurnFrames, maximumGunError, maximumBulletAxisError, movingTargetGunError;
            public string error;
            public System.Collections.Generic.List<AimHeadingCase> cases = new System.Collections.Generic.List<AimHeadingCase>();
        }
        /// <summary>
        /// Small per-profile record. IntegrationCheck holds these in its roots array.
        /// </summary>
        [System.Serializable] public class RootCheck { public string profile; public float seconds, side, forward, rise, coastInitial, coastAfter; public bool directionPassed, coastNonIncreasing; }
        /// <summary>
        /// localFilesAuthoritative and actualRoR2 default to true and localMissileCapacity to 40.
        /// The roots array has no initializer, so it stays null until a RootCheck array is
        /// assigned.
        /// </summary>
        [System.Serializable] public class IntegrationCheck { public bool localFilesAuthoritative = true, actualRoR2 = true; public int localMissileCapacity = 40; public bool lockAcquired, cycleChanged, aimTracksEnemy, cameraTracksEnemy, deadTargetReleased, isolatedPrefab, fullOriginalRules, stage3Complete; public float cameraAngle; public RootCheck[] roots; public string enemyLoadStatus, enemyDetails; }
        [System.Serializable] public class TraversalCheck { public bool actualRoR2 = true; public bool infoHeldFromBackquote, infoReleased, infoPromptTilde, infoOtherActionsUnaffected, bdDoubleTap, bdMoved, stepDoubleTap, stepMoved, noAirRecovery, landRecovery, originalBoostCostsVerified, originalFlightPenaltyVerified, originalAwakeningAttackComplete; public float bdDistance, stepDistance, airBefore, airAfter; }
        [System.Serializable] public class SpecialMoveCase { public string direction; public bool drop, started, leftGround, dropAccepted, realGroundContact, landingPose, mainBlockedInMoon, rate140, rate10; public float rise, seconds, dropFrame, dropSeekFrame; }
        [System.Serializable]
        public class SpecialMoveCheck
        {
            /// <summary>
            /// Two flags default to true here, actualRoR2 and localScriptRules. Everything else
            /// starts false, zero or null.
            /// </summary>
            public bool actualRoR2 = true, localScriptRules = true;
            public bool allGroundContacts, frontBackDirections, dropLowersApex, dropShortensAirTime, sideMainCancel, emptyMainCancelFalls, groundStepCancel, groundStepStaysGrounded, controlledFloorForStep, controlledFloorRemoved, sideEarlyMainBlocked, bdCanOverrideDrop, localNativeBoostCosts, nativeSixSlotMovement;
            public string failure;
            public float frontDistance, backDistance, stepStartY, stepEndY;
            public int stepUngroundedFrames;
        }
        [System.Serializable] public class BattleHUDCheck {
            public bool actualRoR2 = true;
            /// <summary>
            /// Only actualRoR2 is preset. The two render flags, for 1280 and 1920, pair with
            /// firstWidth/firstHeight and secondWidth/secondHeight further down, which start at
            /// zero.
            /// </summary>
            public bool temporaryChargeFloorRemoved, stableGroundForCharge, groundedAtFullDraw, chargingAtFullDraw, originalImagesLoaded, actualAmmoBoostChargeBound, nativeHealthSkillsHidden, nativeRestorationPassed, nativeHudReacquired, originalPrefabUnaffected, renderedAt1280, renderedAt1920;
            public bool originalBurstPlate, sourceChargeGlow, directionalChargeIcon, radarRendered, radarBodyRelative, radarEdgeClamp, layoutFits1280, layoutFits1920, equipmentRepositioned, emptyWarning, originalLmbTimelinePorted;
            public float chargeAtFullDraw, landingTimeAtFullDraw;
            public int textureCount, hiddenElements, firstWidth, firstHeight, secondWidth, secondHeight;
        }
        /// <summary>
        /// A snapshot record with no initializers. Vectors default to zero, flags to false and
        /// internalState to null.
        /// </summary>
        [System.Serializable] public class HUDGroundTrace { public UnityEngine.Vector3 foot, velocity, floor; public bool motorEnabled, kccEnabled, grounded, localInput, rootActive, landingLocked, rayHits; public float time, gravity, rayDistance; public string internalState; }
        /// <summary>
        /// The class is sealed, unlike most records here. key is a uint, and the position,
        /// direction and aimFrame vectors default to zero when unset.
        /// </summary>
        [System.Serializable] public sealed class SourceShotTrace { public float mainPoseFrame; public float aimSide, aimVertical; public bool aimStopped; public int mainSerial; public UnityEngine.Vector3 bodyHeading; public string action; public string bone; public uint key; public float requestedTime, actualTime, yaw, pitch, podMinAngle, podSlideDistance, gunAxisError; public UnityEngine.Vector3 position, direction, aimFrame; public bool muzzleResolved, podBound, podOpen, gunAxisUsed; }
        /// <summary>
        /// expected and observed are separate ints, and ammoBefore and ammoAfter are kept as raw
        /// counts. countPassed and ammoPassed hold their own results rather than being derived
        /// here.
        /// </summary>
        [System.Serializable] public class SourceAttackCase { public string name; public int expected, observed, missingMuzzles, ammoBefore, ammoAfter, perShotFrames; public bool countPassed, ammoPassed; public float meanSide, meanForward, damageObserved, maximumAimYawChange; }
        [System.Serializable]
        public class SourceWeaponsCheck
        {
            public bool actualRoR2 = true;
            /// <summary>
            /// All of these outcome flags start false. Only actualRoR2 above is preset.
            /// </summary>
            public bool csAllFiveDirections, mainTapTen, mainHoldThirty, mainReleaseRequired, mainSixSecondReload, ordinarySingleShot, ordinaryDoesNotStartCSAnimation, ordinaryMoving, csAtZeroOrdinaryAmmo, chargeSurvivesStep, earlyCancelStopsShots, allShotCounts, allMuzzles, csSidePatterns, damageToNativeEnemy, awakeningTenMissiles, awakeningJumpObserved, awakeningDownwardShots, awakeningWarheadHit, awakeningBlastObserved, normalMissileUsesSingleTargetImpact, fullOriginalCombat;
            public bool ordinaryMovingFloorRemoved, weaponTestFloorRemoved, damageLineOfSight;
            public int zones, pulses;
            public float damage, awakeningRise, awakeningMaxShotY, ordinaryHorizontalDistance;
            public string error;
        }
        /// <summary>
        /// blocker is a string reference and stays null unless assigned.
        /// </summary>
        [System.Serializable] public class WeaponTargetSetup { public bool grounded, lineOfSight; public UnityEngine.Vector3 plannedOrigin; public float playerOriginError; public UnityEngine.Vector3 playerFoot, playerCore, targetCore, targetBefore; public string blocker; }
        /// <summary>
        /// Per-pose muzzle record. All of its fields start at zero, false or null.
        /// </summary>
        [System.Serializable]
        public class MuzzleCase { public string pose, bone; public uint key; public UnityEngine.Vector3 muzzle, tracerStart, legacyRootStart, attachmentAtActivation; public float tracerError, nearestGunVertex, legacyRootError; public bool originalGunGeometry, actualNativeTracer, validChildIndex; }
        /// <summary>
        /// actualRoR2 and originalModelUnchanged default to true. The two maxima start at zero and
        /// grow only through assignment.
        /// </summary>
        [System.Serializable] public class MuzzleCheck { public bool actualRoR2 = true, originalModelUnchanged = true; public bool legacyRootFallbackReproduced, allNativeTracersAtMuzzle, allGunGeometryPassed; public float maximumTracerError, maximumSurfaceDistance; }
        /// <summary>
        /// Private, so only DraratixPilot code can name it. cameraSchemaVersion defaults to 2 and
        /// actualRoR2 to true, while every other flag starts false.
        /// </summary>
        [System.Serializable] private class PresentationCheck { public int cameraSchemaVersion = 2; public bool actualRoR2 = true, noTargetReturnsToBody, noTargetGroundView, freeViewFollowsBody, freeViewGroundVisible, lockedAirGroundVisible, altUnlockStartsFacingBody, altContinuousForward, cutinSixVariants, originalPortraitVisible, cameraCloseup, cameraRestored, interruptionRestores, otherCharacterHasNoPresentation, originalFullCameraPath, originalFullLmbMasks, originalParticleEffects; public float closestCameraDistance; public int cutinStarts; }
        /// <summary>
        /// Unlike its neighbours, this class has no [System.Serializable] attribute, so Unity's
        /// serializer does not write fields of this type. args is an array that stays null until
        /// assigned.
        /// </summary>
        private sealed class PodRelease { public float at; public uint[] args; }
        /// <summary>
        /// Private per-action record. The counts and angles start at zero.
        /// </summary>
        [System.Serializable] private class PodCase { public string action; public bool opened, closed, allMissilesOpen; public float angle, meshDelta, closedMeshDelta, minShotAngle, minLeafMeshDelta; public int movedVertices, missiles, checkedLeaves; }
        /// <summary>
        /// actualRoR2 and originalPartArguments default to true, and the remaining flags start
        /// false. missileWeaponCases and totalMissiles start at zero.
        /// </summary>
        [System.Serializable] private class PodCheck { public bool actualRoR2 = true, originalPartArguments = true, ordinaryLeft, ordinaryRight, csLegs, subAllCovers, allMissileWeaponsCovered, allMissileShotsOpen, cancelClosesSmoothly, repeatRefreshes, transitionPreservesCoverPose, fullNativeCoverRouting; public int missileWeaponCases, totalMissiles; }
    }
}
