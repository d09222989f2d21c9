using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        private IEnumerator ContactTransitionSmoke()
        {
            // The foot position, gravity scale and target-lock settings are captured before the
            // try block so the finally block can restore them whatever happens during the run.
            var report = new ContactTransitionCheck();
            var _transitions = new List<MainTransitionCase>();
            var contacts = new List<HeelContactCase>();
            // A prepared QA foot position is used as the anchor when one is ready; otherwise the
            // body's current foot position is used.
            var origin = qaSafeFootReady ? qaSafeFoot : Body.footPosition;
            var gravity = Body.characterMotor.gravityScale;
            var locked = TargetLock.Enabled;
            var target = TargetLock.Target;
            GameObject floor = null;
            try
            {
                qaAimEnabled = true;
                TargetLock.Enabled = true;
                TargetLock.Target = null;
                qaHeadingMoving = false;
                // Zero gravity keeps the body hanging where it is teleported, so only the action's
                // own root motion and carried velocity change its position during the transition
                // cases.
                Body.characterMotor.gravityScale = 0f;
                // Four transition cases run: locked and free aim, each on the left and right side.
                // The aggregation later requires exactly four entries.
                foreach (var free in new[] { false, true })
                    foreach (var side in new[] { "left", "right" })
                    {
                        TargetLock.Enabled = !free;
                        StopWeaponAction();
                        OriginalMotion.Stop();
                        LandingUntil = ActionUntil = 0f;
                        mainWasHeld = false; mainAmmo = 150;
                        mainReload = 0f; qaFire = false;
                        // Each case starts 70 units above the anchor and is forced off the ground,
                        // so the special melee runs in the air.
                        TeleportHelper.TeleportBody(Body, origin + Vector3.up * 70f);
                        Body.characterMotor.Motor.ForceUnground(2f);
                        Body.characterMotor.velocity = Vector3.zero;
                        Body.characterDirection.forward = Vector3.forward;
                        qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                        BeginSpecialMelee(side, 0f);
                        var end = Time.time + 1f;
                        while (OriginalMotion.Elapsed * 60f < 25f && Time.time < end) yield return null;
                        Visual.RefreshPilotPose(true);
                        Vector3 _position; Quaternion jump;
                        // Reads the MUNE1 bone rotation before the main cancel so it can be
                        // compared with the rotation right after it. The two reads are AND-ed, so
                        // the tracking flag holds only if both succeed.
                        var tracked = Visual.BoneLocalForQA("MUNE1", out _position, out jump);
                        var beforeCancel = SideMainCancels;
                        var beforeShots = Rounds;
                        var carryingVelocity = Body.characterMotor.velocity;
                        var slideStart = Body.footPosition; var slideAt = Time.time;
                        UpdateMainBurst(true);
                        Visual.RefreshPilotPose(true);
                        Quaternion snapshot;
                        tracked &= Visual.BoneLocalForQA("MUNE1", out _position, out snapshot);
                        // canceledAtWindow holds only when the side-main cancel counter rose by
                        // exactly one. startJumpDegrees is the bone rotation jump that the cancel
                        // caused.
                        var value = new MainTransitionCase { side = side, freeAim = free, canceledAtWindow = SideMainCancels == beforeCancel + 1, startJumpDegrees = Quaternion.Angle(jump, snapshot) };
                        value.speedBeforeCancel = new Vector2(carryingVelocity.x, carryingVelocity.z).magnitude;
                        value.speedAfterCancel = new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude;
                        // Inertia counts as captured when carry is active and the horizontal
                        // speed, using x and z only, changed by less than 0.001 across the cancel.
                        value.inertiaCaptured = OriginalMotion.MainCarryActive && Mathf.Abs(value.speedBeforeCancel - value.speedAfterCancel) < 0.001f;
                        qaHeadingMoving = free; qaHeadingVector = side == "left" ? Vector3.left : Vector3.right;
                        // A continuous snapshot means the cancel blend has started at weight 0 and
                        // the bone moved less than 0.05 degrees, so the pose did not pop.
                        value.snapshotContinuous = tracked && Visual.MainCancelBlendActive && Visual.MainCancelBlendWeight == 0f && value.startJumpDegrees < 0.05f;
                        var outgoingStart = Visual.MainCancelOutgoingFrame;
                        var previousWeight = Visual.MainCancelBlendWeight;
                        var monotonic = true;
                        var middle = false;
                        qaFire = true;
                        // Samples the blend for 0.32 seconds while firing is held. Weights may dip
                        // by at most 0.0001 before monotonic turns false.
                        end = Time.time + 0.32f;
                        while (Time.time < end)
                        {
                            Visual.RefreshPilotPose(true);
                            var weight = Visual.MainCancelBlendWeight;
                            monotonic &= weight >= previousWeight - 0.0001f;
                            value.outgoingFrames = Mathf.Max(value.outgoingFrames, Visual.MainCancelOutgoingFrame - outgoingStart);
                            value.outgoingAngle = Mathf.Max(value.outgoingAngle, Visual.MainCancelOutgoingAngle);
                            value.maximumWeightStep = Mathf.Max(value.maximumWeightStep, weight - previousWeight);
                            // Records whether any sampled weight fell strictly between 0 and 1,
                            // which proves the blend passed through intermediate values instead of
                            // jumping.
                            middle |= weight > 0f && weight < 1f;
                            previousWeight = weight;
                            value.maximumCarrySpeedError = Mathf.Max(value.maximumCarrySpeedError, Mathf.Abs(new Vector2(Body.characterMotor.velocity.x, Body.characterMotor.velocity.z).magnitude - value.speedBeforeCancel));
                            ++value.samples;
                            // A screenshot is taken on the fifth sampled frame, named by side and
                            // aim mode.
                            if (value.samples == 5) ScreenCapture.CaptureScreenshot(EvidencePath("I_J_" + side + (free ? "_free" : "_locked") + "_transition_actual.png"));
                            yield return null;
                        }
                        // The intermediate-weight check also needs more than five samples, so a
                        // blend that ends within a few frames fails it.
                        value.intermediateWeights = monotonic && middle && value.samples > 5;
                        value.blendCompleted = !Visual.MainCancelBlendActive && Visual.MainCancelBlendWeight == 1f;
                        value.actualShots = Rounds > beforeShots;
                        // The outgoing clock must advance more than 6 frames and reach an angle
                        // above 0.1 for the outgoing pose to count as still playing.
                        value.outgoingClockAdvances = value.outgoingFrames > 6f && value.outgoingAngle > 0.1f;
                        value.inertiaContinues = OriginalMotion.MainCarryActive && value.maximumCarrySpeedError < 0.01f;
                        var travel = Body.footPosition - slideStart;
                        value.slideDistance = new Vector2(travel.x, travel.z).magnitude;
                        // The expected slide is the pre-cancel speed times the elapsed time. For
                        // example, 10 units/s over 0.33 s gives 3.3, so the accepted range becomes
                        // 2.145 to 3.8 units, and any expectation of 1 or less fails.
                        value.slideExpected = value.speedBeforeCancel * (Time.time - slideAt);
                        value.actualSlide = value.slideExpected > 1f && value.slideDistance > value.slideExpected * 0.65f && value.slideDistance < value.slideExpected + 0.5f;
                        qaHeadingMoving = false;
                        // Checks that the rule constants are 12 main-blend frames and 13 aim-bind
                        // frames.
                        value.sourceDurations = DraratixTransitionRules.MainBlendFrames == 12f && DraratixTransitionRules.AimBindFrames == 13f;
                        _transitions.Add(value);
                        qaFire = false;
                    }
                StopWeaponAction(); OriginalMotion.Stop(); TargetLock.Enabled = true;
                Body.characterMotor.gravityScale = gravity;
                // A temporary 80 by 80 box on the world layer, 35 units above the anchor, gives
                // the heel cases a surface that can be tilted.
                floor = new GameObject("Draratix contact repair QA temporary floor") { layer = LayerIndex.world.intVal };
                floor.transform.position = origin + Vector3.up * 35f; floor.AddComponent<BoxCollider>().size = new Vector3(80f, 1f, 80f);
                for (var index = 0; index < 6; ++index)
                {
                    UnityEngine.Debug.Log("[EvsaVel.Playable] CONTACT_CASE_START " + index);
                    // Case heights are 0, 3, 2, 6, 10 and 12 units. Case 0 starts grounded, and
                    // case 2 also tilts the floor by 10 degrees.
                    var value = new HeelContactCase { startHeight = index == 0 ? 0f : index == 1 ? 3f : index == 2 ? 2f : index == 3 ? 6f : index == 4 ? 10f : 12f, slope = index == 2 ? 10 : 0 };
                    contacts.Add(value);
                    StopWeaponAction(); OriginalMotion.Stop(); qaFire = false; LandingUntil = ActionUntil = 0f;
                    floor.transform.rotation = Quaternion.AngleAxis(value.slope, Vector3.right);
                    // Syncs the rotated collider into physics before the teleport, so the body
                    // lands on the tilted surface.
                    Physics.SyncTransforms();
                    // Places the body 0.55 above the floor's center, just over the 0.5 half-height
                    // of the box, and lets it settle for 0.4 seconds.
                    TeleportHelper.TeleportBody(Body, floor.transform.position + Vector3.up * .55f); Body.characterMotor.velocity = Vector3.zero; yield return new WaitForSeconds(.4f);
                    if (value.startHeight > 0f)
                    {
                        // For raised cases the body is lifted from its settled foot position and
                        // briefly ungrounded, and the code waits one physics step before starting.
                        TeleportHelper.TeleportBody(Body, Body.footPosition + Vector3.up * value.startHeight); Body.characterMotor.Motor.ForceUnground(.1f); Body.characterMotor.velocity = Vector3.zero; yield return new WaitForFixedUpdate();
                    }
                    // The gauge is set to 20, the threshold TryQueuedI also requires, with
                    // boostSpent set. The final check expects it back at 100 after the step and
                    // fire window.
                    LandingUntil = 0f; BoostGauge = 20f; boostSpent = true;
                    Body.characterDirection.forward = Vector3.forward; qaAimPoint = Body.corePosition + Vector3.forward * 100f; Body.inputBank.moveVector = Vector3.forward;
                    var before = HeelContacts; var start = Time.time; MicroMissiles(false); value.started = heelActive;
                    // Both flags start true and are AND-ed each sampled frame, so a single
                    // violating frame fails them.
                    value.sourceVerticalScale = DraratixTransitionRules.HeelRootY; value.originalVerticalCurve = value.rootHorizontalSuppressed = true;
                    var outgoing = Body.footPosition.y; var timeout = Time.time + 2f;
                    // Samples until the heel contact counter changes or two seconds pass.
                    while (HeelContacts == before && Time.time < timeout)
                    {
                        // rise is the highest point the foot reaches above its starting height.
                        // The two minimums track the most downward authored root motion and the
                        // most downward actual velocity.
                        value.leftGround |= !Body.characterMotor.isGrounded; value.rise = Mathf.Max(value.rise, Body.footPosition.y - outgoing);
                        value.minimumAuthoredDownSpeed = Mathf.Min(value.minimumAuthoredDownSpeed, OriginalMotion.LastRootWritten.y);
                        value.minimumActualDownSpeed = Mathf.Min(value.minimumActualDownSpeed, Body.characterMotor.velocity.y);
                        // Root checks apply only while the heel is active, not recovering, and its
                        // motion has begun.
                        if (heelActive && !heelRecovery && OriginalMotion.Elapsed > 0f)
                        {
                            value.originalVerticalCurve &= HeelSourceVertical;
                            value.rootHorizontalSuppressed &= Mathf.Abs(OriginalMotion.LastRootWritten.x) < .001f && Mathf.Abs(OriginalMotion.LastRootWritten.z) < .001f;
                        }
                        yield return null;
                    }
                    value.seconds = Time.time - start; value.contactSourceFrame = OriginalMotion.Elapsed * 60f; value.contactActionFrame = HeelLastContactActionFrame;
                    // A real contact needs an action frame of at least 25, exactly one new
                    // contact, a grounded motor and the heel's own ground-contact flag.
                    value.realContact = value.contactActionFrame >= 25f && HeelContacts == before + 1 && Body.characterMotor.isGrounded && HeelGroundContact;
                    // The ground pose must be the named ground clip, with the source frame inside
                    // the three-frame window that starts at HeelContactFrame.
                    value.groundPose = ActionClip == "heelkick11a_sht_gnd_fr" && value.contactSourceFrame >= DraratixTransitionRules.HeelContactFrame && value.contactSourceFrame < DraratixTransitionRules.HeelContactFrame + 3f;
                    value.stepAccepted = value.realContact && StartStep("front"); value.stepStaysGrounded = value.stepAccepted;
                    // The front step must keep the body grounded on every frame for 0.1 seconds
                    // after it is accepted.
                    timeout = Time.time + .1f; while (Time.time < timeout) { value.stepStaysGrounded &= Body.characterMotor.isGrounded; yield return null; }
                    // Ammo and reload are reset so that main fire can start. stepToMain then needs
                    // exactly one ground-step main cancel and active firing within 0.12 seconds.
                    var previousWindows = GroundStepMainCancels; mainWasHeld = false; mainAmmo = 150; mainReload = 0f; qaFire = true;
                    yield return new WaitForSeconds(.12f); value.stepToMain = GroundStepMainCancels == previousWindows + 1 && Firing; qaFire = false;
                    yield return new WaitForSeconds(.6f); value.boostRecovers = BoostGauge == 100f;
                }
                report.allTransitions = _transitions.Count == 4;
                // The transition summary is true only with four cases, each passing every listed
                // check.
                foreach (var value in _transitions) report.allTransitions &= value.inertiaCaptured && value.inertiaContinues && value.actualSlide && value.canceledAtWindow && value.snapshotContinuous && value.intermediateWeights && value.blendCompleted && value.actualShots && value.outgoingClockAdvances && value.sourceDurations;
                report.allContacts = contacts.Count == 6;
                // The contact summary needs six cases, each passing every check, including a
                // vertical scale of exactly 1.2.
                foreach (var value in contacts) report.allContacts &= value.rootHorizontalSuppressed && value.originalVerticalCurve && value.sourceVerticalScale == 1.2f && value.started && value.leftGround && value.realContact && value.groundPose && value.stepAccepted && value.stepStaysGrounded && value.stepToMain && value.boostRecovers;
                report.bdHorizontalCap = BDNominalInitialSpeed;
            }
            finally
            {
                // Runs when the try block finishes or throws. It clears the QA flags, stops
                // actions, and restores gravity, lock state and the anchor position, with full
                // ammo and boost.
                qaFire = qaAimEnabled = false; StopWeaponAction(); OriginalMotion.Stop(); ActionUntil = LandingUntil = 0f; Body.characterMotor.gravityScale = gravity;
                TargetLock.Enabled = locked; TargetLock.Target = target; if (floor != null) Destroy(floor);
                TeleportHelper.TeleportBody(Body, origin); Body.characterMotor.velocity = Vector3.zero; mainAmmo = 150; mainReload = 0f; BoostGauge = 100f; boostSpent = false;
                report.manualStateRestored = true;
            }
            // Waiting a frame lets Destroy take effect; Unity's null comparison is then true for
            // the destroyed floor.
            yield return null; report.temporaryFloorRemoved = floor == null;
            // The pretty-printed report is cut at its last closing brace so the transition and
            // contact arrays can be appended as extra JSON fields, and the object is then closed
            // again.
            var result = JsonUtility.ToJson(report, true); result = result.Substring(0, result.LastIndexOf('}')) + ",\"transitions\":[";
            for (var index = 0; index < _transitions.Count; ++index) { if (index > 0) result += ","; result += JsonUtility.ToJson(_transitions[index]); }
            result += "],\"contacts\":[";
            for (var index = 0; index < contacts.Count; ++index) { if (index > 0) result += ","; result += JsonUtility.ToJson(contacts[index]); }
            result += "]}";
            File.WriteAllText(EvidencePath("contact_transition_smoke.json"), result);
            UnityEngine.Debug.Log("[EvsaVel.Playable] CONTACT_TRANSITION " + result);
        }

        private void ClearQueuedInputs() { pendingMain = pendingI = false; }
        private bool CanSourceCancel(int bit)
        {
            // The elapsed source time is converted to frames at 60 per second and scaled by attack
            // speed; for example, 0.5 s at speed 1.2 gives frame 36. Awakening actions never allow
            // a cancel.
            return sourceAction != null && !sourceAction.name.StartsWith("awakening_") && DraratixCancelWindows.Allows(sourceAction.name, (Time.time - sourceStarted) * sourceAttackSpeed * 60f, bit);
        }

        private bool CanStartI()
        {
            if (LandingLocked || heelActive || backActive) return false;
            if (sourceAction != null && !CanSourceCancel(512)) return false;
            if (specialMove == SpecialMove.Moon || specialMove == SpecialMove.Landing) return false;
            if (specialMove == SpecialMove.Side && OriginalMotion.Elapsed * 60f < 40f) return false;
            return true;
        }

        private void QueueI()
        {
            if (!LocalInput())
            {
                return;
            }
            pendingI = true;
            // The request is buffered for 0.25 seconds, together with the direction and lateral
            // input read now, and an immediate attempt follows.
            pendingIUntil = Time.time + 0.25f;
            pendingIDirection = Direction();
            pendingILateral = SpecialLateralInput();
            TryQueuedI();
        }

        private void TryQueuedI()
        {
            if (!pendingI)
            {
                return;
            }
            // Holding the key, or the QA hold flag, keeps extending the buffer, so a held input
            // never expires.
            if (ReadKey(KeyCode.I) || (QAControlling && qaHeldI))
            {
                pendingIUntil = Time.time + 0.25f;
            }
            if (Time.time > pendingIUntil)
            {
                pendingI = false;
                return;
            }
            // A blocked start leaves the request queued for a later attempt until the buffer
            // expires.
            if (!CanStartI() || BoostGauge < 20f || Time.time < nextBoost)
            {
                return;
            }
            // Whether a source action was running is read before ExecuteI, so the cancel count
            // reflects the state at the attempt.
            var source = sourceAction != null;
            if (ExecuteI(pendingIDirection, pendingILateral))
            {
                pendingI = false;
                ++QueuedIStarts;
                if (source) ++SourceICancels;
            }
        }

        private IEnumerator AssistSourceProof()
        {
            var check = new AssistSourceCheck();
            try
            {
                DraratixAssistSourceAssets.Load();
                // The load check requires the expected entry counts in both tables.
                check.originalBytesLoaded = DraratixAssistSourceAssets.Combat.Entries.Length == 961 && DraratixAssistSourceAssets.Selector.Entries.Length == 172;
                check.selectorMatchesNative = true;
                foreach (var choice in DraratixAssistSourceAssets.Choices)
                {
                    ++check.selectorCases;
                    // Each stored choice must produce its recorded command from Select.
                    check.selectorMatchesNative &= DraratixAssistSourceAssets.Select(choice.variant, choice.phase, choice.current) == choice.command;
                }
                // The source is given a clip-length function that always returns 2 and starts
                // held.
                var source = new DraratixAssistSource(clip => 2f) { Held = true };
                source.Enter(942, false);
                check.grabCallbackMatchesNative = true;
                foreach (var sample in DraratixAssistSourceAssets.Samples)
                {
                    // The first sample, with tick 0, is compared before any step; every later
                    // sample advances the source one step.
                    if (sample.tick > 0) source.Step();
                    ++check.grabSamples;
                    var error = Mathf.Abs(source.TimeSeconds * 60f - sample.frame);
                    check.maximumFrameError = Mathf.Max(check.maximumFrameError, error);
                    var hitsMatch = source.DirectHits.Count == sample.hits.Length;
                    for (var index = 0; hitsMatch && index < sample.hits.Length; ++index) hitsMatch &= source.DirectHits[index] == sample.hits[index];
                    // A sample matches only when the frame error is below 0.002, the rate is
                    // within 0.0001, the held state and both VM globals equal the recorded fields,
                    // and the direct hits match in count and order.
                    check.grabCallbackMatchesNative &= error < 0.002f && Mathf.Abs(source.Rate - sample.rate) < 0.0001f && source.Held == (sample.held != 0) && source.VM.Globals[254] == sample.repeat && source.VM.Globals[249] == sample.pause && hitsMatch;
                    foreach (var command in source.DirectHits) if (command == 520985107u) ++check.repeatRequests;
                }
                check.pauseTicks = source.PauseTicks;
                // Pause ticks must equal the number of samples whose rate is zero, and the source
                // must have resumed with a positive rate by the end.
                check.sourcePauseAndResume = check.pauseTicks == Array.FindAll(DraratixAssistSourceAssets.Samples, sample => sample.rate == 0f).Length && source.Rate > 0f;
                check.sourceNineRepeats = check.repeatRequests == 9;
            }
            catch (Exception failure) { check.failure = failure.ToString(); }
            File.WriteAllText(EvidencePath("assist_source_native_smoke.json"), JsonUtility.ToJson(check, true));
            UnityEngine.Debug.Log("[EvsaVel.Playable] ASSIST_SOURCE " + JsonUtility.ToJson(check));
            yield return null;
        }

        private void PrepareAssist()
        {
            // Only one assist actor is ever created.
            if (AssistActor != null) return;
            AssistActor = new GameObject("EvsaVel Original Deathscythe Assist").AddComponent<DraratixDeathscytheActor>();
            AssistActor.Initialize(this);
        }

        private bool CallAssist()
        {
            // A call fails on remote input, during a landing lock, with no ammo, with a call
            // already pending, or when the actor is missing, not ready or already active.
            if (!LocalInput() || LandingLocked || AssistAmmo == 0 || assistPending || AssistActor == null || !AssistActor.Ready || AssistActor.Active) return false;
            BeginSourceAction("assist_call_" + (Body.characterMotor.isGrounded ? "gnd" : "air"), false, false);
            // The summon happens 0.05 seconds later in UpdateAssist. It is special only when
            // awakened and the special has not been used yet.
            assistPending = true; pendingAssistSpecial = Awakened && !assistSpecialUsed; assistAt = Time.time + 0.05f; return true;
        }

        private void UpdateAssist()
        {
            // Ammo refills to one charge once the reload time passes.
            if (AssistAmmo == 0 && Time.time >= AssistReload) { AssistAmmo = 1; AssistReload = 0f; }
            if (!assistPending) return;
            // If the assist call action was replaced, the pending summon is dropped.
            if (SourceActionName == null || !SourceActionName.StartsWith("assist_call_")) { assistPending = false; return; }
            if (Time.time < assistAt) return;
            assistPending = false;
            // The server summons directly; a client sends a request through the network helper
            // instead.
            var summoned = NetworkServer.active ? AssistActor.Summon(pendingAssistSpecial) : DraratixNetwork.RequestAssist(this, pendingAssistSpecial);
            if (summoned)
            {
                // Ammo and reload change only after a successful summon, with a recharge based on
                // six seconds and the special skill.
                AssistAmmo = 0; AssistReload = Time.time + ItemRecharge(6f, Body.skillLocator.special); ++AssistCalls;
                PilotVoice("assist", 30);
                if (pendingAssistSpecial) { assistSpecialUsed = true; ++AssistSpecialCalls; }
            }
        }
    }
}
