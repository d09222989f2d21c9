/*
 * Drives a character's velocity from recorded root-motion curves read from a binary table. Awake
 * loads 85 named profiles of timed positions, and Begin picks one and takes over the
 * CharacterMotor by turning off air control. On each physics step, Tick samples the active curve,
 * converts the position change into world velocity and mixes in several pilot-supplied layers
 * before writing motor.velocity. When no curve is active, leftover horizontal momentum held in the
 * coast array decays through OriginalFriction until it runs out or the player steers. Restore
 * hands air control back. Two side-shot profiles also run a DraratixSideIStage and switch from the
 * curve to a fixed release velocity at a set frame.
 */
using RoR2;
using Rewired;
using Rewired.Data;
using Rewired.InputManagement;
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RoR2.CharacterAI;


namespace EvsaVel.Stage3Preview
{
    public sealed class DraratixOriginalMotion : MonoBehaviour
    {
        /// <summary>
        /// Holds one curve. times must be ascending for the binary search, and positions holds x,
        /// y, z triples, one per time.
        /// </summary>
        [Serializable] public class Profile { public string name; public float[] times, positions; public bool Vertical;
            /// <summary>
            /// Example: times {0, 0.5, 1} and time 0.75 give ~2 from the search, so i=2, a=1 and
            /// t=0.5, which is halfway between points 1 and 2. Times before the first entry or
            /// after the last clamp to the end points, and an exact hit gives t=1, which is point
            /// i.
            /// </summary>
            public Vector3 Sample(float time) { int i = Array.BinarySearch(times, time); if (i < 0) i = ~i;
                if (i <= 0) return V(0); if (i >= times.Length) return V(times.Length - 1);
                int a = i - 1; float t = times[i] > times[a] ? Mathf.Clamp01((time - times[a]) / (times[i] - times[a])) : 0f; return Vector3.LerpUnclamped(V(a), V(i), t); }
            Vector3 V(int i) { return new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]); } }
        [Serializable] public class Catalog { public Profile[] profiles; public float sourceHeight; public float sourceFPS; public string sourceSHA256; }
        Catalog catalog; DraratixPilot pilot; Profile active; Quaternion basis; float elapsed, scale, oldAirControl; bool oldForced, controlling, repeating;
        /// <summary>
        /// coast[0] and coast[2] are horizontal velocity in source units per 1/60 s frame; the y
        /// slots stay zero. backShotRetention is a per-frame percentage used only during back-turn
        /// shots.
        /// </summary>
        readonly float[] coast = new float[4], coastPrevious = new float[4]; int backShotRetention = 100;
        public float LastCoastSpeed, LastStartedSpeed;
        public string CurrentProfile;
        /// <summary>
        /// Private CharacterMotor field read and written by reflection, so Control can force air
        /// control and Restore can put back its earlier value.
        /// </summary>
        static readonly System.Reflection.FieldInfo forcedField = typeof(CharacterMotor).GetField("isAirControlForced", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        public bool IsRootActive => active != null;
        public float Elapsed => elapsed;
        public float Duration => active != null ? active.times[active.times.Length - 1] : 0f;
        void Awake() { pilot = GetComponent<DraratixPilot>();
            // Layout: an 8-byte ASCII tag, source height and rate as floats, then exactly 85
            // records. Each record has a name length of 1–200, the name, a sample count of
            // 1–10000, then that many times followed by three times as many position floats. Any
            // mismatch or leftover byte throws, and the component fails to initialise.
            using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_motion_profiles.bin")))) {
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWMOT001") throw new InvalidDataException("Original motion table magic");
                catalog = new Catalog { sourceHeight = r.ReadSingle(), sourceFPS = r.ReadSingle() }; int n = r.ReadInt32(); if (n != 85) throw new InvalidDataException("Original motion count");
                catalog.profiles = new Profile[n];
                for (int p = 0; p < n; p++) { int nl = r.ReadInt32(); if (nl < 1 || nl > 200) throw new InvalidDataException("Original motion name"); string name = Encoding.ASCII.GetString(r.ReadBytes(nl)); int len = r.ReadInt32(); if (len < 1 || len > 10000) throw new InvalidDataException("Original motion length"); Profile m = new Profile { name = name, times = new float[len], positions = new float[len * 3] };
                    for (int i = 0; i < len; i++) m.times[i] = r.ReadSingle(); for (int i = 0; i < len * 3; i++) m.positions[i] = r.ReadSingle();
                    // A profile counts as vertical only if its y values span more than 0.001
                    // source units. Tick uses this to decide whether the curve or the motor
                    // controls y.
                    float low = m.positions[1], high = low; for (int i = 1; i < len; i++) { low = Mathf.Min(low, m.positions[i * 3 + 1]); high = Mathf.Max(high, m.positions[i * 3 + 1]); } m.Vertical = high - low > 0.001f; catalog.profiles[p] = m; }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Original motion trailing bytes"); }
            // Makes sourceHeight source units equal 2.2 world units. Multiplying by 60 more turns
            // per-frame source motion into world units per second.
            scale = 2.2f / catalog.sourceHeight; }
        public DraratixSideIStage SideStage => sideStage;
        public bool MainCarryActive => mainCarry;
        public bool SideRootDetached { get; private set; }
        public Vector3 SideReleaseVelocity { get; private set; }
        public float SideReleaseAt { get; private set; }
        public Vector3 LastRootWritten { get; private set; }
        /// <summary>
        /// Finds the profile, first capturing current velocity as coast so an interrupted move
        /// keeps momentum. It throws on an unknown name before any state is changed. The flattened
        /// forward sets the playback basis, and reverse turns the basis 180°.
        /// </summary>
        public void Begin(string suffix, Vector3 forward, bool reverse = false, bool repeat = false) {
            Vector3 planarStart = pilot.Body != null && pilot.Body.characterMotor != null ? pilot.Body.characterMotor.velocity : Vector3.zero;
            repeating = repeat; playbackRate = 1f;
            Profile found = Array.Find(catalog.profiles, p => p.name == suffix); if (found == null) throw new InvalidDataException("Missing original motion " + suffix);
            CaptureInertia(); mainCarry = false;
            active = found; LastRootWritten = Vector3.zero; CurrentProfile = suffix; elapsed = 0f;
            sideRoot = suffix == "15sokutyu_sht_gnd_lf" || suffix == "15sokutyu_sht_gnd_rt"; sideStage = null; sideRemainder = 0f; inheritedSideCarry = Vector3.zero;
            // Side profiles start a stage, 1 for _lf and 2 otherwise, fed the current velocity
            // converted to source units per frame. Its HorizontalCarry is converted back to world
            // units per second.
            if (sideRoot) { sideStage = new DraratixSideIStage(suffix.EndsWith("_lf") ? 1 : 2, planarStart / (scale * 60f));
                sideStage.VM.ObserveSyscall += pilot.ObserveOriginalEffect;
                pilot.Visual.BeginNativeSource("sideI"); sideStage.AnimationCommand = pilot.Visual.NativeStageCommand; sideStage.AnimationAdvance = pilot.Visual.AdvanceNativeStage; sideStage.Enter();
                inheritedSideCarry = sideStage.HorizontalCarry * (scale * 60f); }
            SideRootDetached = false; SideReleaseVelocity = Vector3.zero; SideReleaseAt = -1f;
            if (sideRoot) DraratixSideMotionRules.Load();
            // A near-vertical or zero forward, with horizontal length under 0.1, falls back to the
            // object's own facing.
            forward.y = 0f; if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
            basis = Quaternion.LookRotation(forward.normalized) * (reverse ? Quaternion.Euler(0, 180, 0) : Quaternion.identity); Control(); }
        public void HoldWeaponCarry() => Control();
        /// <summary>
        /// Does nothing while already controlling, so the saved air-control values are taken once
        /// and are not overwritten by the zeroed ones. Restore undoes it.
        /// </summary>
        void Control() { if (controlling || pilot.Body == null || pilot.Body.characterMotor == null) return; var m = pilot.Body.characterMotor; oldAirControl = m.airControl; oldForced = (bool)forcedField.GetValue(m); m.airControl = 0f; forcedField.SetValue(m, true); controlling = true; }
        /// <summary>
        /// Example: with scale 0.01 a unit is 0.6, so velocity (6, 0, 8) gives coast x 10 and z
        /// ≈13.33, and LastStartedSpeed 10. Vertical velocity is dropped.
        /// </summary>
        public void CaptureInertia() {
            if (pilot == null || pilot.Body == null || pilot.Body.characterMotor == null) return;
            Vector3 previous = pilot.Body.characterMotor.velocity;
            float unit = scale * 60f;
            coast[0] = previous.x / unit; coast[1] = 0f; coast[2] = previous.z / unit; coast[3] = 0f;
            Array.Clear(coastPrevious, 0, 4);
            LastStartedSpeed = new Vector2(previous.x, previous.z).magnitude;
        }
        /// <summary>
        /// percent is kept per 60 Hz frame while the pilot reports a back-turn shot; 100 means no
        /// extra decay.
        /// </summary>
        public void BeginBackShotInertia(int percent) { CaptureInertia(); backShotRetention = percent; Control(); }
        public Profile ProfileByName(string name) { Profile p = Array.Find(catalog.profiles, c => c.name == name); if (p == null) throw new InvalidDataException("Missing motion " + name); return p; }
        public float ProfileDuration(string name) { Profile p = Array.Find(catalog.profiles, c => c.name == name); if (p == null) throw new InvalidDataException("Missing original motion " + name); return p.times[p.times.Length - 1]; }
        float playbackRate = 1f;
        public float PlaybackRate => playbackRate;
        public void Seek(float time) { if (active != null) elapsed = Mathf.Clamp(time, 0f, Duration); }
        /// <summary>
        /// Negative rates clamp to 0, which freezes playback without ending it.
        /// </summary>
        public void SetRate(float rate) { playbackRate = Mathf.Max(0f, rate); }
        public Vector3 ActionForward => basis * Vector3.forward;
        /// <summary>
        /// Ignored when the horizontal part is too short. Unlike Begin, it never applies the 180°
        /// reverse.
        /// </summary>
        public void SetHeading(Vector3 forward) { forward.y = 0f; if (forward.sqrMagnitude > 0.01f) basis = Quaternion.LookRotation(forward.normalized); }
        /// <summary>
        /// Clears the curve but leaves the motor in its controlled state. Without preserve the
        /// coast is zero, so the next Tick restores air control. With preserve, the current
        /// velocity keeps coasting.
        /// </summary>
        public void Cancel(bool preserve) { if (preserve) CaptureInertia(); else Array.Clear(coast, 0, 4); active = null; sideRoot = false; sideStage = null; inheritedSideCarry = Vector3.zero; mainCarry = false; SideRootDetached = false; if (preserve) Control(); }
        public void CancelToMainInertia() { Cancel(true); mainCarry = true; }
        /// <summary>
        /// Airborne cancels set mainCarry so friction is skipped until landing; grounded ones coast
        /// with friction.
        /// </summary>
        public void PreserveAirMomentum() { if (pilot.Body == null || pilot.Body.characterMotor == null || pilot.Body.characterMotor.isGrounded) { Cancel(true); return; } Cancel(true); mainCarry = true; }
        public Vector3 InheritedSideCarry => inheritedSideCarry;
        public void Stop() { sideStage = null; sideRemainder = 0f; inheritedSideCarry = Vector3.zero; active = null; sideRoot = false; mainCarry = false; SideRootDetached = false; Array.Clear(coast, 0, 4); Restore(); }
        bool sideRoot; DraratixSideIStage sideStage; float sideRemainder; Vector3 inheritedSideCarry; bool mainCarry;
        /// <summary>
        /// Curve motion is only followed up to ReleaseFrame. After that, the velocity over the last
        /// 1/60 s before release continues in a straight line. Once both ends are past release, the
        /// curve part is zero and only the release velocity remains. Returns displacement divided
        /// by dt as a velocity.
        /// </summary>
        Vector3 SideRootVelocity(float start, float end, float dt) {
            float release = DraratixSideMotionRules.ReleaseFrame / 60f;
            Vector3 sprite = Vector3.Scale(active.Sample(Mathf.Min(end, release)) - active.Sample(Mathf.Min(start, release)), DraratixSideMotionRules.RootScale);
            Vector3 displacement = basis * new Vector3(-sprite.x, sprite.y, sprite.z) * scale;
            // Latched once per Begin; SideReleaseAt is stored in frames, not seconds.
            if (end >= release) { if (!SideRootDetached) { Vector3 prior = Vector3.Scale(active.Sample(release) - active.Sample(release - 1f / 60f), DraratixSideMotionRules.RootScale) * scale * 60f; SideReleaseVelocity = basis * new Vector3(-prior.x, prior.y, prior.z); SideReleaseAt = DraratixSideMotionRules.ReleaseFrame; SideRootDetached = true; }
                displacement += SideReleaseVelocity * Mathf.Max(0f, end - Mathf.Max(start, release)); }
            return displacement / Mathf.Max(dt, 0.0001f);
        }
        /// <summary>
        /// Steps the stage on a fixed 60 Hz grid whatever dt is, with sideRemainder as the fraction
        /// of the current frame already used. Example: dt 0.02 from remainder 0 uses 1/60 s, steps
        /// the stage, then uses 0.00333 s, leaving a remainder of 0.2.
        /// </summary>
        Vector3 AdvanceSideCarry(float dt) { if (sideStage == null) return Vector3.zero; float remaining = dt; Vector3 displacement = Vector3.zero;
            while (remaining > 1e-6f) { float step = Mathf.Min(remaining, (1f - sideRemainder) / 60f);
                displacement += sideStage.HorizontalCarry * (scale * 60f) * step; sideRemainder += step * 60f; remaining -= step;
                // The 0.99999 threshold absorbs float error so a full frame is not missed by a
                // rounding step.
                if (sideRemainder >= 0.99999f) { sideRemainder = 0f; sideStage.Step(); } }
            inheritedSideCarry = sideStage.HorizontalCarry * (scale * 60f); return displacement / Mathf.Max(0.0001f, dt); }
        public Vector3 LastSideCarryWritten { get; private set; }
        /// <summary>
        /// Runs only on the authoritative body. The priority order is a pending BD release
        /// velocity, then curve playback, then coasting, and each branch returns on its own.
        /// </summary>
        public void Tick() {
            if (pilot.Body == null || !pilot.Body.hasEffectiveAuthority) return; CharacterMotor motor = pilot.Body.characterMotor; if (motor == null) return;
            float dt = Time.fixedDeltaTime; pilot.CompleteNeutralIMotion();
            Vector3 releaseVelocity;
            // A BD release replaces horizontal velocity for this step and keeps vertical velocity.
            if (pilot.TryBDReleaseVelocity(dt, out releaseVelocity)) {
                Control();
                Vector3 releaseMove = motor.velocity;
                releaseMove.x = releaseVelocity.x; releaseMove.z = releaseVelocity.z;
                motor.moveDirection = Vector3.zero;
                motor.velocity = releaseMove;
                LastCoastSpeed = new Vector2(releaseMove.x, releaseMove.z).magnitude;
                return;
            }
            if (active != null) {
                Control();
                // elapsed is clamped to the last time, so the final step may be shorter and the
                // end check below always triggers.
                float start = elapsed; Vector3 previous = active.Sample(elapsed); elapsed = Mathf.Min(elapsed + dt * playbackRate, active.times[active.times.Length - 1]);
                Vector3 delta = (active.Sample(elapsed) - previous) * (scale / Mathf.Max(dt, 0.0001f));
                // In heel source mode, only the vertical part of the curve is kept, scaled by
                // HeelRootY.
                if (pilot.HeelSourceVertical) { DraratixTransitionRules.Load(); delta = Vector3.Scale(delta, new Vector3(0, DraratixTransitionRules.HeelRootY, 0)); }
                Vector3 move = sideRoot ? SideRootVelocity(start, elapsed, dt) : basis * new Vector3(-delta.x, delta.y, delta.z);
                Vector3 moonVelocity, moonForward; float moonElapsed;
                if (pilot.TryMoonMotion(active, scale, dt, start, playbackRate, out moonVelocity, out moonElapsed, out moonForward)) {
                    move = moonVelocity; elapsed = moonElapsed; basis = Quaternion.LookRotation(moonForward);
                    LastRootWritten = pilot.MoonRootWritten; playbackRate = pilot.MoonCurrentRate;
                } else LastRootWritten = move;
                if (sideRoot) { LastSideCarryWritten = AdvanceSideCarry(dt); move.x += LastSideCarryWritten.x; move.z += LastSideCarryWritten.z; }
                motor.moveDirection = Vector3.zero;
                if (pilot.KeepGroundStep) move.y = Mathf.Min(move.y, 0f);
                // Upward motion above 0.1 on the ground needs an explicit unground, or the
                // grounded motor would keep the body on the floor.
                if (move.y > 0.1f && motor.isGrounded) motor.Motor.ForceUnground(0.1f);
                // Picks who owns y: the moon motion itself; the root clamped to no more than the
                // current fall; plain motor gravity; or the curve. gravity.y is negative, so the
                // curve case adds g·gravityScale·dt.
                if (!pilot.MoonNativeVertical) {
                    if (pilot.HeelNaturalFall) move.y = Mathf.Min(move.y, motor.velocity.y);
                    else if (pilot.KeepGroundStep || pilot.MoonNaturalFall || (sideRoot && start >= DraratixSideMotionRules.ReleaseFrame / 60f)) move.y = motor.velocity.y;
                    else if (active.Vertical) move.y -= Physics.gravity.y * motor.gravityScale * dt;
                    else move.y = motor.velocity.y;
                }
                // The pilot layers are applied in this order after the vertical choice, so they
                // can change y too.
                move = pilot.AddBDSourceVelocity(move, basis * Vector3.forward, scale, dt);
                move = pilot.AddHeelApproach(move, basis * Vector3.forward, scale, start, elapsed, dt);
                move = pilot.AddNeutralIMotion(move, dt);
                move = pilot.AddWeaponCarryMotion(move, dt);
                motor.velocity = move;
                pilot.BDLastObserved = motor.velocity;
                // Ends when the clamped time reaches the end, unless moon startup holds it open,
                // or when the side stage finishes. Repeat restarts at 0 and keeps the velocity
                // just written. Otherwise that velocity becomes the coast, and an airborne side
                // finish keeps it free of friction.
                if ((elapsed >= active.times[active.times.Length - 1] && !(pilot.MoonStartupActive)) || (sideRoot && sideStage != null && sideStage.Ended)) { if (repeating) { elapsed = 0; return; } bool side = sideRoot; active = null; sideRoot = false; sideStage = null; CaptureInertia(); if (side && !motor.isGrounded) mainCarry = true; }
                return;
            }
            float residual = coast[0] * coast[0] + coast[2] * coast[2];
            // Stops coasting once motion is below a tiny threshold or control was never taken,
            // giving air control back.
            if (!controlling || residual < 1.1920929e-07f) { Restore(); mainCarry = false; LastCoastSpeed = 0f; return; }
            if (mainCarry && motor.isGrounded) mainCarry = false;
            // Landing ends mainCarry, so friction then applies. Back-turn shots always get
            // friction.
            if (!mainCarry || pilot.IsBackTurnShot) OriginalFriction.Advance(coast, coastPrevious, dt * 60f);
            // Retention compounds per 60 Hz frame: 90% at dt 1/50 gives 0.9^1.2 ≈ 0.881 this step.
            if (pilot.IsBackTurnShot) { float factor = Mathf.Pow(backShotRetention / 100f, dt * 60f); coast[0] *= factor; coast[2] *= factor; }
            else backShotRetention = 100;
            Vector3 vel = motor.velocity; vel.x = coast[0] * scale * 60f; vel.z = coast[2] * scale * 60f; motor.moveDirection = Vector3.zero; motor.velocity = vel; LastCoastSpeed = new Vector2(vel.x, vel.z).magnitude;
            // Steering input ends the coast once it is slower than the body's own move speed,
            // except during an airborne carry.
            if (!mainCarry && pilot.Body.inputBank.moveVector.sqrMagnitude > 0.05f && LastCoastSpeed < pilot.Body.moveSpeed) { Restore(); Array.Clear(coast, 0, 4); }
        }
        /// <summary>
        /// Only acts after Control, so it is safe to call repeatedly and puts back the values saved
        /// then.
        /// </summary>
        void Restore() { if (!controlling || pilot == null || pilot.Body == null || pilot.Body.characterMotor == null) return; var m = pilot.Body.characterMotor; m.airControl = oldAirControl; forcedField.SetValue(m, oldForced); controlling = false; }
        void OnDestroy() { Restore(); }
    }
}
