/*
 * Runs a smoke test of the Moon startup motion as a coroutine and records the results in one
 * MoonStartupCheck. It first replays every reference offline: it compares the simulated slot, yaw,
 * clip clock, capture count and rate against the reference rows, then integrates the same eight
 * ticks at several step sizes. It then drives the live character on a temporary floor through
 * twelve startup cases, four contact cases and one moving sub_right check, sampling motor,
 * OriginalMotion and moonStartup state between fixed updates. The finally block restores the saved
 * motor, aim and lock state, removes the floor, and writes the collected JSON to an evidence file
 * and the log.
 */
using System;
using System.Collections;
using System.IO;
using EntityStates;
using Rewired;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace EvsaVel.Stage3Preview {
public sealed partial class DraratixPilot : MonoBehaviour {
    IEnumerator MoonStartupSmoke() {
        var e = new MoonStartupCheck();
        DraratixMoonStartupAssets.Load();
        e.profiles = DraratixMoonStartupAssets.Profiles.Length;
        foreach (var reference in DraratixMoonStartupAssets.References) {
            var startup = new DraratixMoonStartup(reference.profile,
                reference.incoming, Vector3.forward, null, null);
            for (int i = 0; i < 9; i++) {
                // Row 0 is compared against the freshly constructed startup, so each reference
                // gets one initial sample and then eight 1/60 s advances.
                if (i > 0) startup.Advance(1f / 60f, null, DraratixProjectileRules.WorldScale, 1.4f);
                var row = reference.rows[i];
                e.referenceSamples++;
                e.maxSlotError = Mathf.Max(e.maxSlotError,
                    (startup.SourceSlot - row.slot).magnitude);
                e.maxYawError = Mathf.Max(e.maxYawError, Mathf.Abs(
                    Mathf.DeltaAngle(startup.SourceYaw, row.yaw)));
                e.maxClockError = Mathf.Max(e.maxClockError, Mathf.Abs(
                    startup.ClipSeconds - reference.profile.frames[i].time));
                // Every sample must show exactly one capture and a rate within 0.00001 of the
                // profile frame. This throw happens before the try block, so no state has changed
                // yet and no evidence file is written.
                if (startup.Captures != 1 || Mathf.Abs(startup.Rate
                    - reference.profile.frames[i].rate) > 0.00001f)
                    throw new InvalidOperationException(
                        "Moon startup capture/rate reference");
            }
            // Expected horizontal displacement over eight ticks is the sum of the first eight
            // rows' x/z slots times WorldScale. The loop below compares this against velocity
            // multiplied by time, so each row's slot is taken as that tick's displacement.
            var expected = Vector3.zero;
            for (int i = 0; i < 8; i++)
                expected += new Vector3(reference.rows[i].slot.x, 0f,
                    reference.rows[i].slot.z) * DraratixProjectileRules.WorldScale;
            // Each step size must reach the same 8/60 s total. With 0.05 the steps are 0.05, 0.05
            // and a clamped 0.0333…; with 0.01 there are about fourteen steps, the last one
            // clamped.
            foreach (var dt in new[] { 0.02f, 0.01f, 0.05f, 0.033333335f }) {
                var sim = new DraratixMoonStartup(reference.profile,
                    reference.incoming, Vector3.forward, null, null);
                var actual = Vector3.zero; float left = 0f;
                const float total = 8f / 60f;
                // The small epsilon stops float accumulation from adding a vanishing extra step
                // after the total has been reached.
                while (left < total - 0.0000001f) {
                    float step = Mathf.Min(dt, total - left);
                    actual += sim.Advance(step, null, DraratixProjectileRules.WorldScale, 1.4f) * step;
                    left += step;
                }
                e.maxIntegrationError = Mathf.Max(e.maxIntegrationError,
                    (actual - expected).magnitude);
            }
        }
        // Passing needs 432 samples (48 references at nine samples each) across 12 profiles, plus
        // all three error bounds.
        e.nativeReferences = e.referenceSamples == 432 && e.profiles == 12
            && e.maxSlotError < 0.00002f && e.maxYawError < 0.00005f
            && e.maxClockError < 0.000001f;
        e.substepIntegration = e.maxIntegrationError < 0.0001f;
        // These arrays are allocated before the try so the finally block can serialize whatever
        // cases were filled in before a failure. Unfilled entries stay null and are skipped.
        var cases = new MoonStartupCase[12];
        var contacts = new MoonContactCase[4];
        var m = Body.characterMotor;
        var foot = qaSafeFootReady ? qaSafeFoot : Body.footPosition;
        // These values are captured so the finally block can put them back. Air control is only
        // read, so the final check can confirm nothing altered it.
        float gravity = m.gravityScale, airControl = m.airControl;
        bool oldLock = TargetLock.Enabled, oldAim = qaAimEnabled;
        CharacterBody oldTarget = TargetLock.Target;
        Vector3 oldPoint = qaAimPoint;
        GameObject floor = null;
        try {
            floor = new GameObject("Draratix Moon startup QA floor");
            floor.layer = LayerIndex.world.intVal;
            // A 1-unit-thick box centred 29.5 above the foot puts its top surface at +30, where
            // ground cases are teleported. Air cases start at +90, above it.
            floor.transform.position = foot + Vector3.up * 29.5f;
            floor.AddComponent<BoxCollider>().size =
                new Vector3(240f, 1f, 240f);
            // Syncing transforms makes the new collider visible to physics queries before the
            // first teleport.
            Physics.SyncTransforms();
            TargetLock.Enabled = false; TargetLock.Target = null;
            qaAimEnabled = true; qaFire = qaHoldBD = qaHoldThrust = false;
            Body.inputBank.moveVector = Vector3.zero;
            qaHeadingMoving = false;
            // Cases 0–5 are grounded and 6–11 airborne. Variants 0–2 face front and 3–5 back, and
            // variant % 3 maps to lateral 0, −1 or +1; for example, i = 10 is airborne, back,
            // lateral −1.
            for (int i = 0; i < 12; i++) {
                bool air = i >= 6; int variant = i % 6;
                string dir = variant < 3 ? "front" : "back";
                float lateral = variant % 3 == 1 ? -1
                    : variant % 3 == 2 ? 1 : 0;
                var c = cases[i] = new MoonStartupCase { profile =
                    DraratixMoonStartupAssets.Select(dir, lateral, air).name,
                    airborne = air };
                StopWeaponAction(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                // Zero gravity keeps airborne cases from falling onto the floor while they are
                // measured.
                m.gravityScale = air ? 0f : gravity;
                TeleportWeaponQAFoot(foot + Vector3.up * (air ? 90 : 30));
                m.Motor.ForceUnground(air ? 20 : 0);
                m.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate(); yield return null;
                if (!air) {
                    float end = Time.time + 3f;
                    while (!m.isGrounded && Time.time < end)
                        yield return new WaitForFixedUpdate();
                    yield return null;
                    end = Time.time + 3f;
                    while (LandingLocked && Time.time < end)
                        yield return new WaitForFixedUpdate();
                }
                // A ground case must end up grounded and an air case ungrounded, with no landing
                // lock. A throw here still runs the finally block, which restores state and writes
                // the partial evidence.
                if (air == m.isGrounded || LandingLocked)
                    throw new InvalidOperationException(
                        "Moon startup QA ground/recovery");
                ActionUntil = LandingUntil = nextBoost = 0f;
                BoostGauge = 100f;
                qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                // Seeding a sideways-and-forward velocity gives the startup existing horizontal
                // motion that it has to replace.
                m.velocity = Vector3.right * 12f + Vector3.forward * 6f;
                // The heading is read before ExecuteI so the instant-turn and final-yaw checks
                // measure against the pre-action facing.
                var baseForward = Facing(); c.started = ExecuteI(dir, lateral);
                var live = moonStartup;
                if (live == null) throw new InvalidOperationException(
                    "Moon startup instance missing");
                c.startRate = OriginalMotion.PlaybackRate;
                c.halfRateEntry = Mathf.Abs(c.startRate - 0.5f) < 0.00001f;
                c.noInstantTurn = Vector3.Angle(OriginalMotion.ActionForward,
                    baseForward) < 0.001f;
                var start = m.Motor.TransientPosition;
                var ref0 = Array.Find(DraratixMoonStartupAssets.References,
                    x => x.profile.name == c.profile);
                // The expected final yaw is the negated yaw of the reference's ninth row (tick 8),
                // taken from the first reference whose profile name matches.
                c.expectedYaw = -ref0.rows[8].yaw;
                float moonLimit = Time.time + 0.6f;
                // Sampling stops once the startup reaches tick 8 or after 0.6 s, whichever comes
                // first.
                while (live.Tick < 8 && Time.time < moonLimit) {
                    yield return new WaitForFixedUpdate(); c.samples++;
                    // The &= flags stay true only if every sampled fixed step meets the condition.
                    c.captureOnce &= moonStartup == live && live.Captures == 1;
                    c.maxWriteError = Mathf.Max(c.maxWriteError, new Vector2(
                        m.velocity.x - LastMoonCombined.x,
                        m.velocity.z - LastMoonCombined.z).magnitude);
                    // Root motion written by OriginalMotion plus the carry term must add up to the
                    // combined Moon velocity within 0.003 on x/z.
                    var written = OriginalMotion.LastRootWritten
                        + MoonCarryWritten;
                    c.rootPlusCarry &= new Vector2(written.x - LastMoonCombined.x,
                        written.z - LastMoonCombined.z).magnitude < 0.003f;
                    // Turning is checked only on ticks 2–6 and skips variant 0 only, so
                    // back-straight (variant 3) is also sampled. The yaw must be nonzero and must
                    // not overshoot the expected final yaw.
                    if (live.Tick >= 2 && live.Tick <= 6 && variant != 0) {
                        float dt = Mathf.Abs(Mathf.DeltaAngle(0f, live.SourceYaw));
                        c.turnSamples++;
                        c.progressiveTurn &= dt > 0.1f && dt <= Mathf.Abs(
                            c.expectedYaw) + 0.001f;
                    }
                }
                c.finalYaw = Vector3.SignedAngle(baseForward,
                    OriginalMotion.ActionForward, Vector3.up);
                c.originalFinalHeading = Mathf.Abs(Mathf.DeltaAngle(c.finalYaw,
                    c.expectedYaw)) < 0.001f;
                c.launchOverwritesHorizontal = live.Overwritten
                    && new Vector2(live.SourceSlot.x, live.SourceSlot.z)
                    .magnitude < 0.00001f;
                c.distance = new Vector2(m.Motor.TransientPosition.x - start.x,
                    m.Motor.TransientPosition.z - start.z).magnitude;
                // Real movement needs more than 0.05 units of horizontal travel and at least seven
                // sampled fixed steps.
                c.actualKccMovement = c.distance > 0.05f && !(c.samples < 7);
                if (variant != 0) c.progressiveTurn &= c.turnSamples >= 3;
                // Only the last case (airborne, back, lateral +1) runs the pause check. At
                // timeScale 0 the realtime wait passes while tick, clip clock and elapsed time
                // must stay exactly unchanged; the inner finally restores the time scale even if
                // the coroutine throws.
                if (i == 11) {
                    int tick = live.Tick;
                    float slot = live.ClipSeconds;
                    float elapsed = OriginalMotion.Elapsed;
                    float saved = Time.timeScale;
                    try {
                        Time.timeScale = 0f;
                        yield return new WaitForSecondsRealtime(0.12f);
                        c.pauseFrozen = live.Tick == tick
                            && live.ClipSeconds == slot
                            && OriginalMotion.Elapsed == elapsed;
                    } finally { Time.timeScale = saved; }
                }
                LandingUntil = 0f;
                BoostGauge = 100f;
                qaHoldBD = true;
                // Holding BD and starting it must clear the startup instance and return the
                // special move to "None".
                c.BDCancelClears = StartBD(KeyCode.L, false) &&
                    moonStartup == null && SpecialMoveName == "None";
                qaHoldBD = false; EndBD();
            }
            for (int i = 0; i < 4; i++) {
                // Cases 0–1 go front and 2–3 back; odd indices also request a drop.
                var c = contacts[i] = new MoonContactCase {
                    direction = i < 2 ? "front" : "back", drop = (i & 1) != 0 };
                StopWeaponAction(); OriginalMotion.Stop();
                ActionUntil = LandingUntil = nextBoost = 0f;
                m.gravityScale = gravity;
                TeleportWeaponQAFoot(foot + Vector3.up * 30f);
                m.Motor.ForceUnground(0f);
                m.velocity = Vector3.zero;
                yield return new WaitForFixedUpdate(); yield return null;
                float limit = Time.time + 3f;
                while (!m.isGrounded && Time.time < limit)
                    yield return new WaitForFixedUpdate();
                yield return null;
                limit = Time.time + 3f;
                while (LandingLocked && Time.time < limit)
                    yield return new WaitForFixedUpdate();
                if (!m.isGrounded || LandingLocked)
                    throw new InvalidOperationException(
                        "Moon contact QA ground/recovery");
                ActionUntil = LandingUntil = nextBoost = 0f;
                qaAimPoint = Body.corePosition + Vector3.forward * 100f;
                var start = m.Motor.TransientPosition;
                // The top value tracks the highest foot height during the move, so the rise is
                // measured relative to the starting floor height.
                float floorY = Body.footPosition.y, top = floorY;
                float began = Time.time;
                int before = MoonContacts;
                BoostGauge = 100f;
                c.started = ExecuteI(c.direction, 0f);
                bool dropped = false, main = false;
                limit = Time.time + 6f;
                while (SpecialMoveName == "Moon" && Time.time < limit) {
                    c.leftGround |= !m.isGrounded;
                    top = Mathf.Max(top, Body.footPosition.y);
                    // Converts elapsed seconds to 60 fps clip frames; for example, 0.2 s gives
                    // frame 12.
                    float clip = OriginalMotion.Elapsed * 60f;
                    // Once, at frame 12, ammo is refilled and a main burst is attempted. The main
                    // weapon counts as blocked if ammo is unchanged and no burst started.
                    if (clip >= 12f && !main) {
                        main = true; mainAmmo = 150; mainReload = 0f;
                        mainWasHeld = false;
                        int ammoBefore = mainAmmo;
                        UpdateMainBurst(true);
                        c.mainBlocked = mainAmmo == ammoBefore && !mainBurst;
                    }
                    // The drop is requested once at frame 16. After one fixed step, both the
                    // action clock and the startup clock must have jumped to frame 60 or later.
                    if (c.drop && !dropped && clip >= 16f) {
                        dropped = true;
                        c.dropAccepted = RequestMoonDrop();
                        yield return new WaitForFixedUpdate();
                        c.dropSeekPreserved = OriginalMotion.Elapsed * 60f
                            >= 60f && moonStartup != null
                            && moonStartup.ClipSeconds * 60f >= 60f;
                    }
                    yield return new WaitForFixedUpdate();
                }
                // A real contact means exactly one new Moon contact and a grounded motor when the
                // loop ends.
                c.realContact = MoonContacts == before + 1 && m.isGrounded;
                c.landingPose = SpecialMoveName == "Landing"
                    && ActionClip == "landlong_sht_gnd_fr";
                c.rise = top - floorY; c.seconds = Time.time - began;
                // Distance is the signed travel along world forward, so back-direction cases can
                // come out negative.
                c.distance = Vector3.Dot(m.Motor.TransientPosition - start,
                    Vector3.forward);
            }
            // This final case launches sub_right while airborne and moving forward, then checks
            // that no Moon startup was created and that the weapon carry alone produced the motor
            // velocity.
            StopWeaponAction(); OriginalMotion.Stop();
            ActionUntil = LandingUntil = nextBoost = 0f;
            m.gravityScale = 0f;
            TeleportWeaponQAFoot(foot + Vector3.up * 90f);
            m.Motor.ForceUnground(20f); m.velocity = Vector3.forward * 12f;
            BeginSourceAction("sub_right", true, false);
            yield return new WaitForSeconds(0.15f);
            e.movingKUnaffected = moonStartup == null && weaponCarry != null
                && WeaponCarryRootComposed && new Vector2(m.velocity.x
                    - LastCombinedWeaponVelocity.x, m.velocity.z
                    - LastCombinedWeaponVelocity.z).magnitude < 0.003f;
        } finally {
            qaFire = qaHoldBD = qaHoldThrust = false;
            StopWeaponAction(); OriginalMotion.Stop();
            ActionUntil = LandingUntil = nextBoost = 0f;
            m.gravityScale = gravity; m.Motor.ForceUnground(0f);
            TeleportWeaponQAFoot(foot);
            m.velocity = Vector3.zero;
            TargetLock.Enabled = oldLock; TargetLock.Target = oldTarget;
            qaAimEnabled = oldAim; qaAimPoint = oldPoint;
            // Object.Destroy only takes effect at the end of the frame, so the floor is
            // deactivated first; the temporaryFloorRemoved check below therefore reads activeSelf.
            if (floor != null) { floor.SetActive(false); Object.Destroy(floor); }
            e.cleanup = moonStartup == null && weaponCarry == null &&
                SpecialMoveName == "None"; e.temporaryFloorRemoved = floor == null
                || !floor.activeSelf; e.hostAccelerationRestored =
                Mathf.Abs(m.airControl - airControl) < 0.00001f;
            // The closing brace of the check's JSON is cut off so the two case arrays can be
            // appended by hand before the object is closed again.
            var text = JsonUtility.ToJson(e, true);
            text = text.Substring(0, text.LastIndexOf('}'))
                + ",\"observedCases\":[";
            // A comma is written before each non-null element after the first one written.
            bool first = false;
            foreach (var c in cases) { if (c == null) continue;
                if (first) text += ","; text += JsonUtility.ToJson(c);
                first = true; }
            text += "],\"observedContacts\":[";
            first = false;
            foreach (var c in contacts) { if (c == null) continue;
                if (first) text += ","; text += JsonUtility.ToJson(c);
                first = true; }
            text += "]}";
            // The same text goes to the evidence file and to the log line.
            File.WriteAllText(EvidencePath("moon_startup_smoke.json"), text);
            Debug.Log("[EvsaVel.Playable] MOON_STARTUP " + text);
        }
    }
}
}
