/*
 * Drives a staged preview capture routine and supplies the pose, easing, blend-layer, clock and
 * root-motion math that replays use. StartRoutine waits for the preview to initialize and loads
 * settings. It records environment evidence, then hands off to the first replay coroutine whose
 * setting is present. If none is, it walks a list of clip suffixes, posing and capturing each clip
 * at three times, and ends with a mask-off/mask-on kamae pair. OriginalClockController pairs each
 * OriginalBlendPool slot with an OriginalAnimationClock of the same index, and OriginalClockRoots
 * keeps root matrices under those slot ids. Failures caught inside the routine are passed to
 * preview.Fail, which ends enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class Preview : MonoBehaviour
    {
        /// <summary>
        /// Holds a suffix so Matches can be passed to Array.Find as a predicate. The comparison is
        /// ordinal and case-sensitive, and Array.Find returns the first clip whose name ends with
        /// the suffix.
        /// </summary>
        private sealed class SuffixMatch
        {
            public string suffix;

            internal bool Matches(Clip c)
            {
                return c.name.EndsWith(suffix, StringComparison.Ordinal);
            }
        }

        private sealed partial class StartRoutine : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Resume point. 0 to 2 are the startup steps, 3 to 12 follow a handed-off coroutine,
            /// 13 to 16 belong to the capture loop, and -1 marks a step in progress or a finished
            /// routine.
            /// </summary>
            private int state;

            /// <summary>
            /// The value yielded to the scheduler. Null waits one frame. A WaitForSecondsRealtime
            /// or WaitForEndOfFrame delays the next step. A replay enumerator is run as a nested
            /// coroutine before MoveNext is called again.
            /// </summary>
            private object current;

            /// <summary>
            /// Owner whose settings, clips and evidence every step reads; it must be assigned
            /// before the first MoveNext.
            /// </summary>
            public Preview preview;

            /// <summary>
            /// Matcher for the clip now being captured; its suffix also forms the capture name,
            /// e.g. "kamae_sht_gnd_fr_1".
            /// </summary>
            private Preview.SuffixMatch suffixMatch;

            /// <summary>
            /// Looked up by the kamae suffix once the clip list is exhausted, and used for both
            /// mask captures.
            /// </summary>
            private Clip kamaeClip;

            /// <summary>
            /// Suffixes still to walk; set to null once NextClip runs past the end.
            /// </summary>
            private string[] clipSuffixes;

            private int clipIndex;

            private Clip clip;

            /// <summary>
            /// Sample index 0, 1 or 2. The pose time is duration × frame / 2, so a 1.2 s clip is
            /// posed at 0, 0.6 and 1.2 s.
            /// </summary>
            private int frame;

            [DebuggerHidden]
            public StartRoutine(int state)
            {
                // Starting with 0 runs the routine from the top.
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Both Current properties return the same field, so generic and non-generic callers
            /// see the same yielded value.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// Each case finishes the work that was waiting on the previous yield, then calls a
            /// helper. The helper either sets the next state and current and returns true, or
            /// returns false to end the routine.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                Preview preview = this.preview;
                // state holds the resume point. Each case continues after the previous yield, and −1
                // marks the step as running.
                switch (state)
                {
                    // Any state not listed, including -1 after the last step, ends enumeration.
                    default:
                        return false;
                    // State 1 is re-entered after each one-frame wait while the preview is not yet
                    // initialized.
                    case 0:
                    case 1:
                        state = -1;
                        return WaitForInitialization(preview);
                    case 2:
                        state = -1;
                        return StartPreview(preview);
                    // A replay or full-clip coroutine has completed. The routine stops here and
                    // never enters the clip capture loop.
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                    case 11:
                    case 12:
                        state = -1;
                        return false;
                    // Reached after the WaitForEndOfFrame set by NextFrame, so the capture runs
                    // after the posed frame has been rendered.
                    case 13:
                        state = -1;
                        try
                        {
                            // Recomputes the same time that NextFrame used for Pose, so the
                            // capture matches the pose.
                            preview.Capture(clip, clip.duration * frame / 2f, false, suffixMatch.suffix + "_" + frame);
                        }
                        catch (Exception ex)
                        {
                            preview.Fail(ex);
                            return false;
                        }
                        // One more frame passes before frame is advanced and the next pose is set.
                        current = null;
                        state = 14;
                        return true;
                    case 14:
                        state = -1;
                        // Incremented only after a successful capture, so NextFrame poses the
                        // following sample.
                        frame++;
                        return NextFrame(preview);
                    case 15:
                        state = -1;
                        try
                        {
                            // Only reached when captureMaskPairOnly is false; this is the mask-off
                            // frame directly before the mask-on capture.
                            preview.Capture(kamaeClip, 0f, false, "kamae_mask_reference");
                            preview.evidence.maskReferenceAdjacent = true;
                        }
                        catch (Exception ex)
                        {
                            preview.Fail(ex);
                            return false;
                        }
                        // The reference capture has the mask off, and the mask-enabled pose after
                        // it turns the mask on.
                        return PoseMaskEnabled(preview);
                    case 16:
                        state = -1;
                        try
                        {
                            // The last capture, with the mask on. Evidence is marked complete and
                            // saved, and the log line reports how many captures were recorded.
                            preview.Capture(kamaeClip, 0f, true, "kamae_mask_enabled");
                            preview.evidence.renderReadbackCompleted = true;
                            preview.SaveEvidence();
                            Debug.Log("[EvsaVel.Stage3] RUNTIME_CAPTURE_COMPLETE " + preview.evidence.captures.Count);
                        }
                        catch (Exception ex)
                        {
                            preview.Fail(ex);
                        }
                        // Enumeration ends here whether the final capture succeeded or failed.
                        return false;
                }
            }

            /// <summary>
            /// Polls preview.initialized once per frame. Once it is set, it chooses and loads
            /// settings, prepares the output directory, fills evidence, and waits for the startup
            /// delay.
            /// </summary>
            private bool WaitForInitialization(Preview preview)
            {
                if (!preview.initialized)
                {
                    // Yielding null retries this check on the next frame through state 1.
                    current = null;
                    state = 1;
                    return true;
                }
                try
                {
                    // Assist or pilot modes take built-in playable settings. Otherwise the
                    // settings come from stage3-preview.json under preview.root, and a missing or
                    // malformed file throws into the catch below.
                    preview.settings = ((preview.assistMode || preview.pilotBody != null || preview.pilotDisplay != null) ? DraratixRuntimeFiles.PlayableSettings(preview.assistMode) : JsonUtility.FromJson<Settings>(File.ReadAllText(Path.Combine(preview.root, "stage3-preview.json"))));
                    // Null settings always fail. An empty output directory fails only in the
                    // file-driven mode, the one mode that creates it below.
                    if (preview.settings == null || (string.IsNullOrEmpty(preview.settings.outputDirectory) && preview.pilotBody == null && preview.pilotDisplay == null && !preview.assistMode))
                    {
                        throw new InvalidDataException("Missing preview output directory");
                    }
                    if (preview.pilotBody == null && preview.pilotDisplay == null && !preview.assistMode && !string.IsNullOrEmpty(preview.settings.outputDirectory))
                    {
                        Directory.CreateDirectory(preview.settings.outputDirectory);
                    }
                    preview.evidence.entered = true;
                    preview.evidence.unityVersion = Application.unityVersion;
                    preview.evidence.graphicsDevice = SystemInfo.graphicsDeviceName;
                    // The assembly hash is taken only in file-driven mode and only when Location
                    // names an existing file. For an assembly loaded from bytes, Location is empty
                    // and File.Exists returns false.
                    if (preview.pilotBody == null && preview.pilotDisplay == null && !preview.assistMode && File.Exists(Assembly.GetExecutingAssembly().Location))
                    {
                        using (SHA256 sHA = SHA256.Create())
                        {
                            // BitConverter yields pairs such as "AB-CD". Removing dashes and
                            // lowercasing gives a 64-character lowercase hex digest.
                            preview.evidence.previewAssemblySHA256 = BitConverter.ToString(sHA.ComputeHash(File.ReadAllBytes(Assembly.GetExecutingAssembly().Location))).Replace("-", "").ToLowerInvariant();
                        }
                    }
                    // Evidence is written before the delay, so an entry record exists even if a
                    // later step fails.
                    preview.SaveEvidence();
                }
                catch (Exception ex)
                {
                    preview.Fail(ex);
                    return false;
                }
                // Realtime waiting ignores Time.timeScale. Pilot modes skip the delay by waiting
                // zero seconds.
                current = new WaitForSecondsRealtime((preview.pilotBody != null || preview.pilotDisplay != null) ? 0f : preview.settings.startupDelaySeconds);
                state = 2;
                return true;
            }

            /// <summary>
            /// Loads the asset and sets up the camera, except in assist mode. Then it either hands
            /// off to one replay coroutine or builds the suffix list and starts the capture loop.
            /// </summary>
            private bool StartPreview(Preview preview)
            {
                try
                {
                    preview.LoadAsset();
                    if (!preview.assistMode)
                    {
                        preview.SetUpCamera();
                    }
                }
                catch (Exception ex)
                {
                    preview.Fail(ex);
                    return false;
                }
                // Order sets priority, and only the first match runs. If both portableClockPath
                // and portablePosePath are set, only ReplayPortableClocks runs.
                if (preview.assistMode)
                {
                    current = preview.RunAssistVisual();
                    state = 3;
                    return true;
                }
                if (preview.pilotBody != null || preview.pilotDisplay != null)
                {
                    current = preview.RunPilotVisual();
                    state = 4;
                    return true;
                }
                if (!string.IsNullOrEmpty(preview.settings.portableFullScenePath))
                {
                    current = preview.ReplayMscTaskProof();
                    state = 5;
                    return true;
                }
                if (!string.IsNullOrEmpty(preview.settings.portableDirectionPath))
                {
                    current = preview.ReplayFullDirection();
                    state = 6;
                    return true;
                }
                if (!string.IsNullOrEmpty(preview.settings.portableUnifiedPath))
                {
                    current = preview.ReplayUnifiedAnimation();
                    state = 7;
                    return true;
                }
                if (!string.IsNullOrEmpty(preview.settings.portableRelativeClockPath))
                {
                    current = preview.ReplayRelativeClocks();
                    state = 8;
                    return true;
                }
                if (!string.IsNullOrEmpty(preview.settings.portableClockPath))
                {
                    current = preview.ReplayPortableClocks();
                    state = 9;
                    return true;
                }
                if (!string.IsNullOrEmpty(preview.settings.portablePosePath))
                {
                    current = preview.ReplayPortablePoseSampling();
                    state = 10;
                    return true;
                }
                if (!string.IsNullOrEmpty(preview.settings.nativeControlPath))
                {
                    current = preview.ReplayControlledRoot();
                    state = 11;
                    return true;
                }
                if (preview.settings.replayAllFrames)
                {
                    current = preview.CaptureClips();
                    state = 12;
                    return true;
                }
                // The default list has six clips, each named by this prefix plus one of the
                // suffixes below.
                const string clipPrefix = "001hito_016gundmw_002hvarms_001_";
                string[] suffixes = new string[] { "kamae_sht_gnd_fr", "15bakutyu2kai_sht_air_fr", "15sokutyu_sht_gnd_lf", "45sub11a_sht_air_fr", "50spmovefr11a_sht_air_fr", "acrobat11a_sht_gnd_fr" };
                // Builds one suffix per loaded clip. A clip without the prefix throws here,
                // outside the try above, so the exception leaves MoveNext instead of going through
                // Fail.
                if (preview.settings.captureAllClips)
                {
                    suffixes = new string[preview.clips.Length];
                    for (int i = 0; i < preview.clips.Length; i++)
                    {
                        if (!preview.clips[i].name.StartsWith(clipPrefix, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("Unexpected original clip name");
                        }
                        suffixes[i] = preview.clips[i].name.Substring(clipPrefix.Length);
                    }
                }
                // Overrides both lists above. Only the kamae clip is captured, and NextFrame then
                // takes a single frame.
                if (preview.settings.captureMaskPairOnly)
                {
                    suffixes = new string[] { "kamae_sht_gnd_fr" };
                }
                clipSuffixes = suffixes;
                clipIndex = 0;
                return NextClip(preview);
            }

            /// <summary>
            /// Resolves the current suffix to a clip and starts its frames. After the last suffix
            /// it poses the kamae clip with the mask off and waits for state 15, or in
            /// mask-pair-only mode goes straight to the mask-on pose.
            /// </summary>
            private bool NextClip(Preview preview)
            {
                if (clipIndex < clipSuffixes.Length)
                {
                    suffixMatch = new Preview.SuffixMatch();
                    suffixMatch.suffix = clipSuffixes[clipIndex];
                    // Array.Find returns null when no name ends with the suffix, which is reported
                    // through Fail below.
                    clip = Array.Find(preview.clips, suffixMatch.Matches);
                    if (clip == null)
                    {
                        preview.Fail(new InvalidDataException("Missing original clip " + suffixMatch.suffix));
                        return false;
                    }
                    frame = 0;
                    return NextFrame(preview);
                }
                clipSuffixes = null;
                // Looked up again because clip was cleared by NextFrame. If no name matches,
                // kamaeClip is null and Pose or Capture receives null.
                kamaeClip = Array.Find(preview.clips, (Clip c) => c.name.EndsWith("kamae_sht_gnd_fr", StringComparison.Ordinal));
                // In mask-pair-only mode, kamae frame 0 was already captured with the mask off
                // inside the loop, so the separate reference pose is skipped.
                if (!preview.settings.captureMaskPairOnly)
                {
                    try
                    {
                        preview.Pose(kamaeClip, 0f, mask: false);
                    }
                    catch (Exception ex)
                    {
                        preview.Fail(ex);
                        return false;
                    }
                    current = new WaitForEndOfFrame();
                    state = 15;
                    return true;
                }
                return PoseMaskEnabled(preview);
            }

            /// <summary>
            /// Poses the current clip at the next sample time and waits for end of frame, moving to
            /// state 13 for the capture. Once the frame limit is reached, it moves on to the next
            /// suffix.
            /// </summary>
            private bool NextFrame(Preview preview)
            {
                // Three samples per clip normally, one in mask-pair-only mode. With duration 2 s
                // the times are 0, 1 and 2 s.
                if (frame < (preview.settings.captureMaskPairOnly ? 1 : 3))
                {
                    try
                    {
                        preview.Pose(clip, clip.duration * frame / 2f, mask: false);
                    }
                    catch (Exception ex)
                    {
                        preview.Fail(ex);
                        return false;
                    }
                    current = new WaitForEndOfFrame();
                    state = 13;
                    return true;
                }
                // Per-clip fields are cleared before advancing, so NextClip starts each suffix
                // with a fresh matcher.
                clip = null;
                suffixMatch = null;
                clipIndex++;
                return NextClip(preview);
            }

            /// <summary>
            /// Sets the mask-on kamae pose at time 0 and yields WaitForEndOfFrame, so state 16
            /// captures the rendered result.
            /// </summary>
            private bool PoseMaskEnabled(Preview preview)
            {
                try
                {
                    preview.Pose(kamaeClip, 0f, mask: true);
                }
                catch (Exception ex)
                {
                    preview.Fail(ex);
                    return false;
                }
                current = new WaitForEndOfFrame();
                state = 16;
                return true;
            }

            /// <summary>
            /// The routine cannot be restarted; running it again needs a new instance.
            /// </summary>
            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
        }
    }

    /// <summary>
    /// A loaded Pose bank: per-frame bone keys, optional root keys and the clip duration.
    /// </summary>
    public sealed class OriginalPoseKeys
    {
        public string name;

        /// <summary>
        /// Number of key rows; the sampler clamps its key indices to frames − 1.
        /// </summary>
        public int frames;

        /// <summary>
        /// Flat array of frames × bones × 10 floats. Within each bone, slots 0 to 2 hold
        /// translation and slots 3 to 6 hold a quaternion in x, y, z, w order.
        /// </summary>
        public float[] keys;

        /// <summary>
        /// Optional root track of 10 floats per frame. When it is null, OriginalClockRoots reads
        /// the root from bone 0 of keys.
        /// </summary>
        public float[] rootKeys;

        public int[] missingFlags;

        /// <summary>
        /// Clip length in seconds; SampleTime and Raw clamp requested times to it.
        /// </summary>
        public float durationSeconds = float.NaN;
    }

    /// <summary>
    /// Samples bone keys stored at 60 rows per second. A fractional position inside [snapLow,
    /// snapHigh] is interpolated. Below the window it snaps to the lower row, and above it to the
    /// upper row.
    /// </summary>
    public sealed class OriginalPoseSampler
    {
        /// <summary>
        /// Lower and upper bounds of the fraction window in which neighbouring rows are blended.
        /// </summary>
        private readonly float snapLow;

        private readonly float snapHigh;

        /// <summary>
        /// Allowed deviation of squared quaternion length from 1 before an unblended key is
        /// renormalized.
        /// </summary>
        private readonly float normalizeThreshold;

        private readonly float slerpThreshold;

        /// <summary>
        /// Bones per row; each output holds bones × 10 floats.
        /// </summary>
        private readonly int bones;

        public OriginalPoseSampler(int bones, float snapLow, float snapHigh,
            float normalizeThreshold, float slerpThreshold)
        {
            this.bones = bones;
            this.snapLow = snapLow;
            this.snapHigh = snapHigh;
            this.normalizeThreshold = normalizeThreshold;
            this.slerpThreshold = slerpThreshold;
        }

        /// <summary>
        /// The sum order (x² + z²) + (y² + w²) fixes float rounding, and reordering can change
        /// results in the last bit. Zero length returns an all-zero quaternion rather than
        /// dividing, and a NaN or infinite length throws.
        /// </summary>
        private static Quaternion NormalizeRaw(Quaternion q)
        {
            float n = (float)Math.Sqrt(q.x * q.x + q.z * q.z + (q.y * q.y + q.w * q.w));
            if (n == 0f) return new Quaternion(0f, 0f, 0f, 0f);
            if (float.IsNaN(n) || float.IsInfinity(n))
                throw new InvalidDataException("Nonfinite original quaternion");
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        /// <summary>Sample one clip at a requested frame; returns bones × 10 floats.</summary>
        public float[] Sample(OriginalPoseKeys clip, float requestedFrame)
        {
            return SampleTime(clip, requestedFrame / 60f);
        }

        /// <summary>
        /// Example with duration 1 s, 61 frames, snap window [0.1, 0.9] and time 0.2583 s. Then p =
        /// 15.5, a = 15 and f = 0.5, so rows 15 and 16 blend at 0.5. At f = 0.95 row 16 is read
        /// alone. Times past the end clamp to the last row.
        /// </summary>
        public float[] SampleTime(OriginalPoseKeys clip, float requestedTime)
        {
            // NaN and infinities are rejected together with negative times.
            if (requestedTime < 0f || float.IsNaN(requestedTime) || float.IsInfinity(requestedTime))
                throw new InvalidDataException("Negative/extrapolated clock path not yet accepted");
            float p = Math.Min(clip.durationSeconds, requestedTime) * 60f;
            int a = (int)p;
            float f = p - a;
            int index = Math.Min(clip.frames - 1, a);
            int next = Math.Min(clip.frames - 1, a + 1);
            // Both bounds are inclusive: f equal to snapLow or snapHigh still interpolates.
            bool interpolated = !(f < snapLow) && !(f > snapHigh);
            if (f > snapHigh) index = next;
            float[] output = new float[bones * 10];
            for (int b = 0; b < bones; b++) {
                int o = b * 10;
                int ai = (index * bones + b) * 10;
                int bi = (next * bones + b) * 10;
                for (int i = 0; i < 10; i++) {
                    float av = clip.keys[ai + i];
                    float bv = clip.keys[bi + i];
                    // All ten scalars are lerped, including the quaternion slots, which are
                    // renormalized below.
                    output[o + i] = interpolated ? av + (bv - av) * f : av;
                }
                Quaternion q = new Quaternion(output[o + 3], output[o + 4], output[o + 5], output[o + 6]);
                // Every blended quaternion is normalized.
                if (interpolated) q = NormalizeRaw(q);
                // Unblended keys are also renormalized when needed. With threshold 0.01, a stored
                // squared length of 0.98 is corrected and 0.995 is kept.
                float len = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
                if (Math.Abs(len - 1f) > normalizeThreshold) q = NormalizeRaw(q);
                output[o + 3] = q.x;
                output[o + 4] = q.y;
                output[o + 5] = q.z;
                output[o + 6] = q.w;
            }
            // The first ten floats, bone 0, are overwritten with zero translation, identity
            // rotation (w = 1) and ones in slots 7 to 9. Root motion is read by
            // OriginalClockRoots.Raw instead.
            for (int s = 0; s < 10; s++) output[s] = 0f;
            output[6] = output[7] = output[8] = output[9] = 1f;
            return output;
        }

        /// <summary>
        /// The single blend entry point, shared by Blend here and by the origin setters in
        /// OriginalClockRoots.
        /// </summary>
        public Quaternion BlendQuaternion(Quaternion a, Quaternion b, float t)
        {
            return OriginalQuaternionInterpolation.Blend(a, b, t);
        }

        /// <summary>The blend pose layering: x + (y − x)·weight per scalar of every bone.</summary>
        public float[] Blend(float[] a, float[] b, float weight)
        {
            float[] result = new float[bones * 10];
            for (int bone = 0; bone < bones; bone++) {
                int o = bone * 10;
                for (int i = 0; i < 10; i++) result[o + i] = a[o + i] + (b[o + i] - a[o + i]) * weight;
                // Replaces the linearly lerped quaternion slots from the loop above with a proper
                // quaternion blend. Both inputs must hold bones × 10 floats.
                Quaternion q = BlendQuaternion(new Quaternion(a[o + 3], a[o + 4], a[o + 5], a[o + 6]),
                    new Quaternion(b[o + 3], b[o + 4], b[o + 5], b[o + 6]), weight);
                result[o + 3] = q.x;
                result[o + 4] = q.y;
                result[o + 5] = q.z;
                result[o + 6] = q.w;
            }
            return result;
        }
    }

    internal class PortablePoseCase
    {
        public int[] clips;

        public float[] frames;

        public float[] weights;
    }

    /// <summary>
    /// An easing curve that runs from Start to End over Duration. Evaluate turns Elapsed into
    /// Progress according to Kind, then lerps Value.
    /// </summary>
    public sealed class OriginalEaseState
    {
        public float Start;

        public float End = 1f;

        public float Value;

        public float Duration = 1f;

        public float Elapsed;

        public float Progress;

        public int Kind;

        /// <summary>
        /// Once the remaining time is under epsilon, the curve is finished. Progress becomes 1 for
        /// rising kinds and 0 for falling kinds 3 to 5, but Value is End in both cases. A zero
        /// Duration finishes immediately when epsilon is positive, so t is never divided by zero
        /// there.
        /// </summary>
        public void Evaluate(float epsilon)
        {
            if (Duration - Elapsed < epsilon) {
                Progress = Kind >= 3 && Kind <= 5 ? 0f : 1f;
                Value = End;
                return;
            }
            float t = Elapsed / Duration;
            // These are π/2 and π as floats; the sine and cosine curves use a quarter period.
            const float half = 1.5707964f;
            const float pi = 3.1415927f;
            float t2 = t * t;
            float t3 = t2 * t;
            switch (Kind) {
                // Kinds 0 to 2 rise from 0 to 1 and kinds 3 to 5 fall from 1 to 0. For example,
                // kind 1 at t = 0.5 gives 1 − cos(0.785) ≈ 0.293.
                case 0: Progress = t; break;
                case 1: Progress = 1f - (float)Math.Cos(t * half); break;
                case 2: Progress = (float)Math.Sin(t * half); break;
                case 3: Progress = 1f - t; break;
                case 4: Progress = (float)Math.Cos(t * half); break;
                case 5: Progress = 1f - (float)Math.Sin(t * half); break;
                // Kinds 6 to 8 pass a cubic in t through a half-cosine; each cubic is 0 at t = 0
                // and 1 at t = 1. Kind 6 gives 0.5 at t = 0.5, and kind 7 gives about 0.095 there.
                case 6: Progress = 0.5f * (1f - (float)Math.Cos((3f * t2 - 2f * t3) * pi)); break;
                case 7: Progress = 0.5f * (1f - (float)Math.Cos((0.6f * t2 + 0.4f * t3) * pi)); break;
                case 8: Progress = 0.5f * (1f - (float)Math.Cos((2.4f * t - 1.8f * t2 + 0.4f * t3) * pi)); break;
                default: throw new InvalidDataException("Unknown original easing kind");
            }
            // Start 0, End 1 and Progress 0.293 give Value 0.293.
            Value = Start * (1f - Progress) + End * Progress;
        }
    }

    /// <summary>
    /// A fixed set of ease slots. Free is used as a stack and Active keeps slots in selection
    /// order, oldest first. Entry 0 of Active is the base curve: Advance leaves it as is and
    /// Weights omits it.
    /// </summary>
    public sealed class OriginalBlendPool
    {
        public readonly OriginalEaseState[] States;

        public readonly List<int> Active = new List<int>();

        public readonly List<int> Free = new List<int>();

        private readonly float epsilon;

        public OriginalBlendPool(int capacity, float epsilon)
        {
            // Capacity must be between 1 and 64.
            if (capacity < 1 || capacity > 64) throw new InvalidDataException("Blend capacity");
            this.epsilon = epsilon;
            States = new OriginalEaseState[capacity];
            for (int i = 0; i < capacity; i++) States[i] = new OriginalEaseState();
            // Pushed in reverse, so successive pops hand out slots 0, 1, 2 and so on.
            for (int i = capacity - 1; i >= 0; i--) Free.Add(i);
        }

        /// <summary>
        /// Takes a free slot, or evicts the oldest Active entry when none is free. It resets
        /// timing, leaves Start and End as they are, and appends the slot to Active. With capacity
        /// 3 and Active [0,1,2], slot 0 is reused and Active becomes [1,2,0].
        /// </summary>
        public int Select(float duration, int kind)
        {
            if (kind < 0 || kind > 8) throw new InvalidDataException("Blend kind");
            if (Free.Count == 0) {
                // Evict the least recent curve.
                int discarded = Active[0];
                Active.RemoveAt(0);
                Free.Add(discarded);
            }
            int index = Free[Free.Count - 1];
            Free.RemoveAt(Free.Count - 1);
            OriginalEaseState state = States[index];
            state.Duration = duration;
            state.Kind = kind;
            state.Elapsed = 0f;
            state.Progress = 0f;
            state.Value = state.Start;
            state.Evaluate(epsilon);
            Active.Add(index);
            // A zero Advance lets a new curve that is already finished, such as duration 0,
            // collapse everything before it. Active [1,2] plus a new slot 0 becomes [0].
            Advance(0f);
            return index;
        }

        /// <summary>
        /// Steps every non-base curve by delta, clamping Elapsed to [0, Duration], so a negative
        /// delta rewinds. A curve that finishes releases all older entries and becomes the new
        /// base. With Active [a,b,c], b finishing leaves [b,c].
        /// </summary>
        public void Advance(float delta)
        {
            // The loop iterates over a snapshot because finishing curves remove entries from
            // Active during the loop. The Contains check skips entries already released earlier in
            // the same pass.
            int[] snapshot = Active.ToArray();
            for (int p = 1; p < snapshot.Length; p++) {
                int index = snapshot[p];
                if (!Active.Contains(index)) continue;
                OriginalEaseState state = States[index];
                // A curve that was already finished is snapped to its end values rather than
                // stepped again.
                if (state.Duration - state.Elapsed < epsilon) {
                    state.Progress = state.Kind >= 3 && state.Kind <= 5 ? 0f : 1f;
                    state.Value = state.End;
                } else {
                    float elapsed = state.Elapsed + delta;
                    state.Elapsed = elapsed < 0f ? 0f : Math.Min(state.Duration, elapsed);
                    state.Evaluate(epsilon);
                }
                if (state.Duration - state.Elapsed < epsilon) {
                    int position = Active.IndexOf(index);
                    // A finished layer releases every entry before it in Active order.
                    for (int q = 0; q < position; q++) Free.Add(Active[q]);
                    Active.RemoveRange(0, position);
                }
            }
        }

        /// <summary>Layer weights in Active order, excluding the base curve.</summary>
        public float[] Weights()
        {
            // One weight per non-base layer; Active [3,1] yields States[1].Value.
            float[] result = new float[Math.Max(0, Active.Count - 1)];
            for (int i = 0; i < result.Length; i++) result[i] = States[Active[i + 1]].Value;
            return result;
        }
    }

    public sealed class OriginalAnimationClock
    {
        /// <summary>
        /// A value of -1 means no clip has been bound yet. Time and Duration are in seconds.
        /// </summary>
        public int Clip = -1;

        public float Time;

        public float Duration;

        public bool Loop;
    }

    /// <summary>
    /// Binds clips into pool slots and steps their clocks. Clocks[i] belongs to Pool.States[i], so
    /// a slot evicted or released by the pool stops being stepped. Rate scales clock time and
    /// BlendRate scales blend time.
    /// </summary>
    public sealed class OriginalClockController
    {
        public readonly OriginalBlendPool Pool;

        public readonly OriginalAnimationClock[] Clocks;

        public float Rate = 1f;

        public float BlendRate = 1f;

        /// <summary>
        /// The frame position before the latest step. Advance sets it from the newest clock before
        /// stepping, and Bind sets it to startFrame − LastDelta × Rate.
        /// </summary>
        public float PreviousFrame;

        /// <summary>
        /// Starts at 1, so a Bind before any Advance steps the blend by one BlendRate unit.
        /// </summary>
        public float LastDelta = 1f;

        /// <summary>
        /// Set by Bind and cleared by the next Advance.
        /// </summary>
        public bool BindingFlag;

        private readonly float secondsPerFrame;

        private readonly float framesPerSecond;

        private readonly float minLoopDuration;

        private readonly float loopTolerance;

        /// <summary>
        /// constants must hold at least five values. The pool is built first, so a capacity outside
        /// 1 to 64 throws before any clock is created.
        /// </summary>
        public OriginalClockController(int capacity, float[] constants)
        {
            // Controller constants: ease epsilon, seconds per frame, frames per second, min loop duration, loop tolerance.
            Pool = new OriginalBlendPool(capacity, constants[0]);
            secondsPerFrame = constants[1];
            framesPerSecond = constants[2];
            minLoopDuration = constants[3];
            loopTolerance = constants[4];
            Clocks = new OriginalAnimationClock[capacity];
            for (int i = 0; i < capacity; i++) Clocks[i] = new OriginalAnimationClock();
        }

        public int Bind(int clip, float duration, float startFrame, float blendFrames,
            int kind, bool loop)
        {
            // Only nonnegative start frames are accepted here.
            if (startFrame < 0f)
                throw new InvalidDataException("Relative/negative frame binding is still unported");
            // blendFrames becomes the new curve's duration, and the returned slot index also
            // indexes Clocks.
            int index = Pool.Select(blendFrames, kind);
            OriginalAnimationClock instance = Clocks[index];
            instance.Clip = clip;
            instance.Duration = duration;
            instance.Loop = loop;
            // With 1/60 s per frame, startFrame 30 requests 0.5 s. A non-looping 0.4 s clip clamps
            // to 0.4 s. A looping one restarts at 0 once 0.5 exceeds duration plus tolerance, and
            // also restarts at 0 whenever the clip is shorter than minLoopDuration.
            float requested = startFrame * secondsPerFrame;
            instance.Time = loop
                ? (duration < minLoopDuration || requested > duration + loopTolerance ? 0f : requested)
                : Math.Min(requested, duration);
            // Select already ran Advance(0); this then steps the blends once by the previous
            // delta.
            Pool.Advance(LastDelta * BlendRate);
            // startFrame 30 with LastDelta 1 and Rate 1 gives PreviousFrame 29.
            PreviousFrame = startFrame - LastDelta * Rate;
            BindingFlag = true;
            return index;
        }

        /// <summary>
        /// Records the newest clock's frame, advances the pool (which may release slots), then
        /// steps only the clocks still active. A looping clock that passes duration plus tolerance
        /// jumps to 0 rather than wrapping by the overshoot.
        /// </summary>
        public void Advance(float delta)
        {
            PreviousFrame = Pool.Active.Count == 0
                ? 0f : Clocks[Pool.Active[Pool.Active.Count - 1]].Time * framesPerSecond;
            BindingFlag = false;
            Pool.Advance(delta * BlendRate);
            foreach (int index in Pool.Active) {
                OriginalAnimationClock clock = Clocks[index];
                float advanced = clock.Time + delta * Rate * secondsPerFrame;
                clock.Time = clock.Loop
                    ? (clock.Duration < minLoopDuration || advanced > clock.Duration + loopTolerance
                        ? 0f : advanced)
                    : Math.Min(advanced, clock.Duration);
            }
            LastDelta = delta;
        }
    }

    /// <summary>
    /// The fields line up with Bind's arguments (clip, kind, frame, blend, loop), Advance's delta,
    /// and the controller's Rate and BlendRate.
    /// </summary>
    internal class ClockEvent
    {
        public int op;

        public int clip;

        public int kind;

        public float frame;

        public float blend;

        public float delta;

        public float rate;

        public float blendRate;

        public bool loop;
    }

    /// <summary>
    /// Root motion state of one binding instance: current, previous and baseline root
    /// matrices plus the starting offset.
    /// </summary>
    public sealed class OriginalRootClockState
    {
        public Matrix4x4 Current = Matrix4x4.identity;

        public Matrix4x4 Previous = Matrix4x4.identity;

        public Vector3 OffsetTranslation;

        public Quaternion OffsetRotation = Quaternion.identity;

        public Matrix4x4 Baseline = Matrix4x4.identity;
    }

    /// <summary>
    /// Root-motion state per slot id, using the controller's slot indices. Raw reads root keys, the
    /// setters prepare offsets, Sample moves Current to Previous, and Active composes the newest
    /// slot's root.
    /// </summary>
    public sealed class OriginalClockRoots
    {
        public readonly OriginalRootClockState[] States;

        private readonly OriginalPoseSampler sampler;

        private readonly float secondsPerFrame;

        /// <summary>
        /// Sample times below this value reset the root to Baseline and identity.
        /// </summary>
        private readonly float negativeEpsilon;

        private readonly float snapLow;

        private readonly float snapHigh;

        /// <summary>
        /// The default 78 sets the row stride when the root is read from bone 0 of keys.
        /// </summary>
        private readonly int bones;

        public OriginalClockRoots(int count, OriginalPoseSampler sampler,
            float secondsPerFrame, float negativeEpsilon, float snapLow, float snapHigh,
            int bones = 78)
        {
            this.sampler = sampler;
            this.secondsPerFrame = secondsPerFrame;
            this.negativeEpsilon = negativeEpsilon;
            this.snapLow = snapLow;
            this.snapHigh = snapHigh;
            this.bones = bones;
            States = new OriginalRootClockState[count];
            for (int i = 0; i < count; i++) States[i] = new OriginalRootClockState();
        }

        /// <summary>Raw quaternion/translation row of the root: integer key when the
        /// fraction leaves the transition window, otherwise component lerp followed by
        /// normalization.</summary>
        private void Raw(OriginalPoseKeys clip, float requestedTime,
            out Vector3 t, out Quaternion q, bool clampTime = true)
        {
            // With clampTime false, a negative time truncates toward zero. With p = −0.5, a = 0
            // and f = −0.5, so row 0 is read. With p = −1.5, a = −1 and the bounds check below
            // throws.
            float p = (clampTime ? Math.Max(0f, Math.Min(clip.durationSeconds, requestedTime)) : requestedTime) * 60f;
            int a = (int)p;
            float f = p - a;
            // A separate root track uses stride 10; otherwise the stride skips whole bone rows of
            // keys.
            float[] k = clip.rootKeys ?? clip.keys;
            int stride = clip.rootKeys == null ? bones * 10 : 10;
            // The row count comes from the array length rather than clip.frames, so a shorter
            // supplied source is bounded by its own data.
            int frames = k.Length / stride;
            int index = a;
            int next = a + 1;
            bool interpolated = !(f < snapLow) && !(f > snapHigh);
            if (f > snapHigh) index = next;
            // A supplied source may contain only the first k < d rows; a fraction outside
            // the original snap window reads only integer key k, which must be present.
            if (index < 0 || index >= frames || (interpolated && next >= frames))
                throw new InvalidDataException("Original raw root integer key outside supplied source extent");
            int ai = index * stride;
            int bi = next * stride;
            float[] o = new float[7];
            // Only translation and quaternion, the first seven scalars, are read.
            for (int i = 0; i < 7; i++) o[i] = interpolated ? k[ai + i] + (k[bi + i] - k[ai + i]) * f : k[ai + i];
            t = new Vector3(o[0], o[1], o[2]);
            q = new Quaternion(o[3], o[4], o[5], o[6]);
            // Only blended rotations are normalized here. Raw keys pass through unchanged, and a
            // NaN length is not checked.
            if (interpolated) {
                float len = (float)Math.Sqrt(q.x * q.x + q.z * q.z + (q.y * q.y + q.w * q.w));
                q = len == 0f ? new Quaternion(0f, 0f, 0f, 0f)
                    : new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
            }
        }

        private static Matrix4x4 Matrix(Vector3 t, Quaternion q)
        {
            // Unit scale, so the upper 3×3 is a pure rotation matrix.
            return Matrix4x4.TRS(t, q, Vector3.one);
        }

        /// <summary>Static-controller binding: geometric baseline inverse, initial
        /// previous = baseline, starting offset taken from the raw source arrays.</summary>
        public void InitializeBinding(int id, OriginalPoseKeys clip, float frame)
        {
            // A fresh state object replaces any earlier one for this id.
            OriginalRootClockState c = new OriginalRootClockState();
            States[id] = c;
            Vector3 t0;
            Quaternion q0;
            Raw(clip, 0f, out t0, out q0, true);
            Vector3 t1;
            Quaternion q1;
            Raw(clip, secondsPerFrame, out t1, out q1, true);
            Quaternion inverse = Quaternion.Inverse(q1);
            // The offset is q1⁻¹·q0 and t0 − t1, without rotating the translation. Baseline stores
            // its inverse, and Previous starts from it.
            c.Baseline = Matrix(t0 - t1, inverse * q0).inverse;
            c.Previous = c.Baseline;
            c.OffsetRotation = inverse * q0;
            c.OffsetTranslation = t0 - t1;
            StartFrame(id, clip, frame);
        }

        /// <summary>
        /// Sets Current from the key at frame and Previous from the key one frame earlier. The
        /// earlier read is unclamped, so it can fall below time 0.
        /// </summary>
        public void StartFrame(int id, OriginalPoseKeys clip, float frame)
        {
            // A frame that is zero, negative or NaN leaves Current and Previous untouched.
            if (!(frame > 0f)) return;
            OriginalRootClockState c = States[id];
            Vector3 t;
            Quaternion q;
            Raw(clip, frame * secondsPerFrame, out t, out q, true);
            c.Current = Matrix(t, q);
            Raw(clip, (frame - 1f) * secondsPerFrame, out t, out q, false);
            c.Previous = Matrix(t, q);
        }

        /// <summary>
        /// Origin is frame − step, weighted by origin + 1. Frame 2 with step 0.5 reads the full key
        /// at frame 1.5. Frame 0.2 with step 0.5 reads frame 0 at weight 0.7: translation is scaled
        /// by 0.7 and rotation blended 70% from identity.
        /// </summary>
        public void SetPositiveOrigin(int id, OriginalPoseKeys clip, float frame, float step)
        {
            OriginalRootClockState c = States[id];
            float origin = frame - step;
            float weight = origin + 1f;
            Vector3 t;
            Quaternion q;
            Raw(clip, Math.Max(0f, origin) * secondsPerFrame, out t, out q, true);
            if (weight < 1f) {
                t = t * weight;
                // Weights below 0 give an identity rotation.
                q = weight < 0f ? Quaternion.identity : sampler.BlendQuaternion(Quaternion.identity, q, weight);
            }
            c.OffsetTranslation = -t;
            // The offset is the inverse key: negated translation and conjugate rotation, which
            // equals the inverse for unit quaternions.
            c.OffsetRotation = new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        /// <summary>Offset from the first root key, weighted by 1 − fraction.</summary>
        public void SetRelativeOrigin(int id, OriginalPoseKeys clip, float fraction)
        {
            Vector3 t0;
            Quaternion q0;
            Raw(clip, 0f, out t0, out q0, true);
            // Fraction 0.25 gives weight 0.75, so the offset is 75% of the first key. Weights
            // outside [0,1] clamp the rotation to identity or to q0, while translation is still
            // scaled by the weight.
            float weight = 1f - fraction;
            OriginalRootClockState c = States[id];
            c.OffsetTranslation = t0 * weight;
            c.OffsetRotation = weight < 0f ? Quaternion.identity
                : weight > 1f ? q0 : sampler.BlendQuaternion(Quaternion.identity, q0, weight);
        }

        /// <summary>Binding with a nonnegative start frame.</summary>
        public void Bind(int id, OriginalPoseKeys clip, float frame, float step)
        {
            if (frame < 0f) throw new InvalidDataException(
                "Use relative clock controller for negative binding");
            // InitializeBinding already calls StartFrame. The offset it sets is then overwritten
            // by SetPositiveOrigin, and StartFrame runs again without depending on that offset.
            InitializeBinding(id, clip, frame);
            SetPositiveOrigin(id, clip, frame, step);
            StartFrame(id, clip, frame);
        }

        public void Sample(int id, OriginalPoseKeys clip, float time)
        {
            // The old Current becomes Previous before the new sample, so two calls give
            // consecutive roots.
            OriginalRootClockState state = States[id];
            state.Previous = state.Current;
            if (time < negativeEpsilon) {
                state.Previous = state.Baseline;
                state.Current = Matrix4x4.identity;
                return;
            }
            Vector3 t;
            Quaternion q;
            Raw(clip, time, out t, out q, true);
            state.Current = Matrix(t, q);
        }

        /// <summary>Composed root of the most recent active instance.</summary>
        public Matrix4x4 Active(OriginalClockController controller)
        {
            // With no active slot the root is identity.
            if (controller.Pool.Active.Count == 0) return Matrix4x4.identity;
            // The newest Active entry is used, so States must be large enough for every slot index
            // the controller can return.
            OriginalRootClockState c = States[controller.Pool.Active[controller.Pool.Active.Count - 1]];
            Matrix4x4 current = c.Current;
            // Normalize the rotation columns of the current root before applying the offset.
            for (int column = 0; column < 3; column++) {
                Vector4 v = current.GetColumn(column);
                // The w row of these columns is 0 for TRS matrices, so this is the column's 3D
                // length; dividing removes any scale.
                float l = (float)Math.Sqrt(v.x * v.x + v.z * v.z + (v.y * v.y + v.w * v.w));
                if (l != 0f) current.SetColumn(column, v / l);
            }
            Matrix4x4 rotation = Matrix(Vector3.zero, c.OffsetRotation);
            // Offset rotation is applied on top of the normalized root. With identity rotation,
            // root translation (1,0,0) and offset (−0.5,0,0), the result translation is (0.5,0,0).
            Matrix4x4 product = rotation * current;
            Vector3 translation = rotation.MultiplyVector(
                new Vector3(current[0, 3], current[1, 3], current[2, 3]) + c.OffsetTranslation);
            product.SetColumn(3, new Vector4(translation.x, translation.y, translation.z, 1f));
            return product;
        }
    }
}
