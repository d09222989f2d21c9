/*
 * Times clip playback in frames, samples bone poses including times before a clip's first key,
 * applies orientation constraints to world bone matrices and runs timed rotation channels.
 * OriginalRelativeClockController binds a clip to a pooled clock slot, carrying a prior clock's
 * fractional frame into negative start frames, and clears per-slot Ready flags as Advance retires
 * slots and PoseEvaluated sees clips drain. OriginalUnifiedPoseSampler hands non-negative times to
 * another sampler and extrapolates negative ones from key frames 0 and 1. OriginalConstraints.Read
 * loads records that Apply runs in order, moving descendant bones with each target. Most helpers
 * pass partial results through BitConverter so each is held as a 32-bit float.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace EvsaVel.Stage3Preview
{
    /// <summary>
    /// Keeps per-slot Ready and NeedsRest flags beside an OriginalClockController; Bind sets both,
    /// Advance and PoseEvaluated clear them.
    /// </summary>
    public sealed class OriginalRelativeClockController
    {
        public readonly OriginalClockController Core;
        /// <summary>
        /// Indexed by clock slot id; true from Bind until the slot leaves the active list or
        /// PoseEvaluated sees the clip drained.
        /// </summary>
        public readonly bool[] Ready;
        /// <summary>
        /// Starts true for every slot; Bind sets it again and PoseEvaluated clears it.
        /// </summary>
        public readonly bool[] NeedsRest;
        /// <summary>
        /// Holds the frame after Bind's adjustments, not the frame passed in.
        /// </summary>
        public float LastBoundFrame;
        private readonly float secondsPerFrame;
        private readonly float framesPerSecond;
        private readonly float minDuration;
        private readonly float loopTolerance;
        private readonly float oldDurationMargin;
        private readonly float floorThreshold;
        private readonly float floorValue;
        private readonly float endEpsilon;

        /// <summary>
        /// clockConstants is read at indices 1 to 4 and relativeConstants at 0 to 3, so shorter
        /// arrays throw; the whole clockConstants array is also passed to OriginalClockController.
        /// </summary>
        public OriginalRelativeClockController(int capacity, float[] clockConstants, float[] relativeConstants)
        {
            Core = new OriginalClockController(capacity, clockConstants);
            Ready = new bool[capacity]; NeedsRest = new bool[capacity];
            for (int i = 0; i < capacity; i++) NeedsRest[i] = true;
            secondsPerFrame = clockConstants[1]; framesPerSecond = clockConstants[2];
            minDuration = clockConstants[3]; loopTolerance = clockConstants[4];
            oldDurationMargin = relativeConstants[0]; floorThreshold = relativeConstants[1];
            floorValue = relativeConstants[2]; endEpsilon = relativeConstants[3];
        }

        /// <summary>
        /// Converts a frame to seconds. Looping clocks restart at 0 when the clip is shorter than
        /// minDuration or the request passes the end by more than loopTolerance; otherwise the time
        /// is kept. Non-looping clocks are capped at Duration, but a negative request stays
        /// negative. Example: frame 30 at secondsPerFrame 1/60 requests 0.5 s; a non-looping 0.4 s
        /// clip gets 0.4.
        /// </summary>
        private void SetTime(OriginalAnimationClock clock, float frame)
        {
            float requested = frame * secondsPerFrame;
            clock.Time = clock.Loop
                ? ((clock.Duration < minDuration || requested > clock.Duration + loopTolerance) ? 0f : requested)
                : Math.Min(requested, clock.Duration);
        }

        /// <summary>
        /// Truncates toward zero, but NaN and values outside the int range map to int.MinValue
        /// instead of relying on the cast's unspecified result for them.
        /// </summary>
        private static int SourceTruncate(float value)
        {
            if (float.IsNaN(value) || value >= 2147483647f || value < -2147483647f) return int.MinValue;
            return (int)value;
        }

        /// <summary>
        /// Binds clip to the slot chosen by Core.Pool.Select and returns its id. With a prior
        /// active slot and a negative frame, the frame is shifted by the prior clock's fractional
        /// frame and wrap position; otherwise roots gets a positive origin. The clock time is set
        /// before the adjustment and again after it.
        /// </summary>
        public int Bind(int clip, OriginalPoseKeys keys, float frame, float blend, int kind, bool loop, OriginalClockRoots roots)
        {
            // Read before Select changes the pool; -1 means nothing was active, which skips the
            // relative branch.
            int prior = Core.Pool.Active.Count == 0 ? -1 : Core.Pool.Active[Core.Pool.Active.Count - 1];
            int id = Core.Pool.Select(blend, kind);
            OriginalAnimationClock c = Core.Clocks[id]; c.Clip = clip; c.Duration = keys.durationSeconds; c.Loop = loop; SetTime(c, frame);
            roots.InitializeBinding(id, keys, frame); Ready[id] = true; NeedsRest[id] = true;
            // Frames the pool advanced last tick, scaled by Core.Rate.
            float oldDelta = Core.Rate * Core.LastDelta;
            if (prior >= 0 && frame < 0f)
            {
                OriginalAnimationClock old = Core.Clocks[prior];
                // Prior clock position in frames, stepped back by one scaled tick.
                float frames = old.Time * framesPerSecond - oldDelta;
                // Fractional part with the sign of frames, since SourceTruncate truncates toward
                // zero: 28.5 gives 0.5, -2.25 gives -0.25.
                float remainder = frames - SourceTruncate(frames);
                // limit is the prior clip's last frame extended by oldDurationMargin; span is how
                // far the prior clock has run past it.
                float limit = (old.Duration + oldDurationMargin) * framesPerSecond - 1f;
                float span = frames - limit;
                if (span > 0f)
                {
                    // Floored modulo: C# % keeps the dividend's sign, so a negative remainder gets
                    // oldDelta added. Worked through: old.Time 0.5 s, 60 fps, oldDelta 1.5,
                    // Duration 0.4, margin 0 give frames 28.5, remainder 0.5, limit 23, span 5.5,
                    // modulo 1.0; frame gains 1, then 0.5 from remainder and 0.5 from trim, so -3
                    // becomes -1 unless floorThreshold catches it.
                    float wrapped = span % oldDelta; float modulo = wrapped + (0f > wrapped ? oldDelta : 0f);
                    frame += SourceTruncate(modulo);
                }
                frame += remainder;
                roots.SetRelativeOrigin(id, keys, remainder);
                float trim = oldDelta - 1f; frame += trim;
                // Frames below floorThreshold are replaced by floorValue, not clamped to the
                // threshold.
                if (frame < floorThreshold) frame = floorValue;
            }
            else roots.SetPositiveOrigin(id, keys, frame, oldDelta);
            // Pool.Advance receives frame + 1 for a negative frame (so -1 passes 0), otherwise the
            // last tick's delta times BlendRate.
            Core.Pool.Advance(frame < 0f ? frame + 1f : Core.LastDelta * Core.BlendRate);
            SetTime(c, frame); roots.StartFrame(id, keys, frame);
            // PreviousFrame trails the bound frame by oldDelta.
            Core.PreviousFrame = frame - oldDelta; Core.BindingFlag = true; LastBoundFrame = frame;
            return id;
        }

        /// <summary>
        /// Ready is cleared for every slot that Core.Advance left out of the active list and is
        /// never set here; Contains scans the list, so the loop costs capacity times active count.
        /// </summary>
        public void Advance(float delta)
        {
            Core.Advance(delta);
            for (int i = 0; i < Ready.Length; i++) if (!Core.Pool.Active.Contains(i)) Ready[i] = false;
        }

        /// <summary>
        /// Round-trips through the four-byte form so the value is held as a 32-bit float before
        /// comparison.
        /// </summary>
        private static float SourceFloat(float value) { return BitConverter.ToSingle(BitConverter.GetBytes(value), 0); }
        /// <summary>
        /// Clears NeedsRest every time, and clears Ready when the clip is near zero length or a
        /// non-looping clip is within endEpsilon frames of its end. Example at 60 fps: a 1 s clip
        /// has duration 60; with endEpsilon 0.5, a time past 59.5 frames drains it.
        /// </summary>
        public void PoseEvaluated(int id)
        {
            OriginalAnimationClock clock = Core.Clocks[id];
            float duration = SourceFloat(clock.Duration * framesPerSecond);
            float frame = SourceFloat(clock.Time * framesPerSecond);
            float drainedFrame = SourceFloat(duration - endEpsilon);
            if (Math.Abs(duration) < endEpsilon || (!clock.Loop && frame > drainedFrame)) Ready[id] = false;
            NeedsRest[id] = false;
        }
    }

    /// <summary>
    /// Returns a flat pose of 10 floats per bone: translation at 0 to 2, rotation x, y, z, w at 3
    /// to 6 and scale at 7 to 9, matching the key layout it reads. Keys are stored frame by frame,
    /// so bone b of frame f starts at (f * bones + b) * 10.
    /// </summary>
    public sealed class OriginalUnifiedPoseSampler
    {
        private readonly OriginalPoseSampler positive;
        private readonly int bones;
        private readonly float snapLow;
        private readonly float snapHigh;
        private readonly float normalThreshold;
        private readonly float secondsPerFrame;
        /// <summary>
        /// Copied for each negative-time sample and kept for any channel a bone's missingFlags mark
        /// absent; must hold bones * 10 floats.
        /// </summary>
        private readonly float[] rest;

        public OriginalUnifiedPoseSampler(OriginalPoseSampler positive, int bones, float[] constants, float secondsPerFrame, float[] rest)
        {
            this.positive = positive; this.bones = bones; this.snapLow = constants[0]; this.snapHigh = constants[1];
            this.normalThreshold = constants[2]; this.secondsPerFrame = secondsPerFrame; this.rest = rest;
        }

        private static float SourceFloat(float v) { return BitConverter.ToSingle(BitConverter.GetBytes(v), 0); }
        /// <summary>
        /// Divides by the length; a zero quaternion becomes default(Quaternion), all zeros, not
        /// identity.
        /// </summary>
        private static Quaternion Normalize(Quaternion q)
        {
            float n = (float)Math.Sqrt((double)(q.x * q.x + q.z * q.z + (q.y * q.y + q.w * q.w)));
            return n == 0f ? default(Quaternion) : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
        /// <summary>
        /// Reads scale at key offset 7 with time counted at 60 frames per second. Frames blend only
        /// when the fraction lies within [snapLow, snapHigh]; above snapHigh the upper frame is
        /// used alone, below snapLow the lower one. Throws when a chosen frame falls outside
        /// clip.frames. Example: time 0.51 gives 30.6; with snapLow 0.1 and snapHigh 0.9 it blends
        /// frames 30 and 31 at 0.6.
        /// </summary>
        private Vector3 Scale(OriginalPoseKeys clip, int bone, float time)
        {
            float value = time * 60f; int lower = (int)value; float fraction = value - lower; int upper = lower + 1;
            bool interpolate = !(fraction < snapLow) && !(fraction > snapHigh); if (fraction > snapHigh) lower = upper;
            if (lower < 0 || lower >= clip.frames || (interpolate && upper >= clip.frames)) throw new InvalidDataException("Negative pose Scale source extent");
            int l = (lower * bones + bone) * 10 + 7, u = (upper * bones + bone) * 10 + 7;
            return new Vector3(interpolate ? clip.keys[l] + (clip.keys[u] - clip.keys[l]) * fraction : clip.keys[l],
                interpolate ? clip.keys[l + 1] + (clip.keys[u + 1] - clip.keys[l + 1]) * fraction : clip.keys[l + 1],
                interpolate ? clip.keys[l + 2] + (clip.keys[u + 2] - clip.keys[l + 2]) * fraction : clip.keys[l + 2]);
        }

        /// <summary>
        /// Non-negative times go to the positive sampler unchanged; negative times start from a
        /// copy of rest and extend backwards from key frames 0 and 1. NaN or infinite time throws.
        /// </summary>
        public float[] SampleTime(OriginalPoseKeys clip, float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time)) throw new InvalidDataException("Nonfinite full pose time");
            if (time >= 0f) return positive.SampleTime(clip, time);
            float[] pose = (float[])rest.Clone();
            // Weight of frame 0: time 0 would give 1, one frame before gives 0, two frames before
            // gives -1.
            float current = SourceFloat(SourceFloat(time * 60f) + 1f);
            // Scale is not extrapolated but read at clip.durationSeconds + secondsPerFrame + time,
            // counting back from one frame past the clip's length.
            float endTime = SourceFloat(SourceFloat(clip.durationSeconds + secondsPerFrame) + time);
            // Starts at bone 1; bone 0 is overwritten after the loop.
            for (int bone = 1; bone < bones; bone++)
            {
                // o addresses the bone in frame 0 and r the same bone in frame 1; missingFlags
                // bits 1, 2 and 4 keep the rest translation, rotation and scale.
                int o = bone * 10, r = (bones + bone) * 10; int missing = clip.missingFlags[bone];
                if ((missing & 1) == 0)
                    for (int axis = 0; axis < 3; axis++)
                    {
                        // With d = p0 - p1 the result is p0 + d - d * current: 2 * p0 - p1 at
                        // current 0 and p0 at current 1. Example: p0 2, p1 3 give 1 at current 0
                        // and 0 at current -1.
                        float p = clip.keys[o + axis]; float d = SourceFloat(p - clip.keys[r + axis]);
                        float endComponent = SourceFloat(p + d); float segment = SourceFloat(p - endComponent);
                        pose[o + axis] = SourceFloat(endComponent + SourceFloat(segment * current));
                    }
                Quaternion q = new Quaternion(rest[o + 3], rest[o + 4], rest[o + 5], rest[o + 6]);
                if ((missing & 2) == 0)
                {
                    Quaternion end = new Quaternion(clip.keys[o + 3], clip.keys[o + 4], clip.keys[o + 5], clip.keys[o + 6]);
                    Quaternion reference = new Quaternion(clip.keys[r + 3], clip.keys[r + 4], clip.keys[r + 5], clip.keys[r + 6]);
                    // difference is the step from frame 1 to frame 0; applying it once more to
                    // frame 0 gives reconstructedEnd, which is blended toward frame 0 with current
                    // as the weight, as translation uses it.
                    Quaternion difference = OriginalQuaternionInterpolation.Multiply(OriginalQuaternionInterpolation.Inverse(reference), end);
                    Quaternion reconstructedEnd = OriginalQuaternionInterpolation.Multiply(end, difference);
                    q = positive.BlendQuaternion(reconstructedEnd, end, current);
                }
                // Renormalized only when the squared length differs from 1 by more than
                // normalThreshold; this also covers rest rotations.
                float extent = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
                if (Math.Abs(extent - 1f) > normalThreshold) q = Normalize(q);
                pose[o + 3] = q.x; pose[o + 4] = q.y; pose[o + 5] = q.z; pose[o + 6] = q.w;
                if ((missing & 4) == 0) { Vector3 s = Scale(clip, bone, endTime); pose[o + 7] = s.x; pose[o + 8] = s.y; pose[o + 9] = s.z; }
            }
            // The root block is reset to zero translation, rotation (0, 0, 0, 1) and unit scale
            // whatever the keys hold.
            for (int i = 0; i < 10; i++) pose[i] = 0f; pose[6] = pose[7] = pose[8] = pose[9] = 1f;
            return pose;
        }
    }

    /// <summary>
    /// One record as Read loads it: bone indices into the world matrix array, with a negative
    /// TargetParent meaning none, a reference rotation, per-axis Euler limits and per-axis weights.
    /// </summary>
    public sealed class OriginalOrientConstraint
    {
        public int Type, Target, TargetParent, Parent1, Parent2, Source, Kind;
        public Quaternion Reference, Second; public Vector3 Min, Max, Weights;
    }

    /// <summary>
    /// Holds constraint records, a parent index per bone and a sampler whose BlendQuaternion serves
    /// Kind 2 constraints.
    /// </summary>
    public sealed class OriginalConstraints
    {
        private readonly OriginalOrientConstraint[] constraints; private readonly int[] parents; private readonly OriginalPoseSampler sampler;
        public OriginalConstraints(OriginalOrientConstraint[] constraints, int[] parents, OriginalPoseSampler sampler)
        { this.constraints = constraints; this.parents = parents; this.sampler = sampler; }

        /// <summary>
        /// Requires exactly 12 records of seven Int32 values, two quaternions read x, y, z, w, and
        /// three Vector3s. A record with Type other than 0, Kind other than 0 or 2, or Second
        /// unequal to identity throws, so only those shapes reach Orientation.
        /// </summary>
        public static OriginalOrientConstraint[] Read(BinaryReader r)
        {
            int count = r.ReadInt32();
            if (count != 12) throw new InvalidDataException("Original HLPB count");
            OriginalOrientConstraint[] result = new OriginalOrientConstraint[count];
            for (int i = 0; i < count; i++)
            {
                OriginalOrientConstraint c = new OriginalOrientConstraint();
                c.Type = r.ReadInt32(); c.Target = r.ReadInt32(); c.TargetParent = r.ReadInt32(); c.Parent1 = r.ReadInt32(); c.Parent2 = r.ReadInt32(); c.Source = r.ReadInt32(); c.Kind = r.ReadInt32();
                c.Reference = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); c.Second = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                c.Min = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); c.Max = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); c.Weights = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (c.Type != 0 || (c.Kind != 0 && c.Kind != 2 || c.Second != Quaternion.identity)) throw new InvalidDataException("Unsupported original HLPB schema");
                result[i] = c;
            }
            return result;
        }

        /// <summary>
        /// Round-trips through four bytes so each partial result is a 32-bit float; the helpers
        /// below wrap sums in F to fix the rounding order.
        /// </summary>
        private static float F(float value) { return BitConverter.ToSingle(BitConverter.GetBytes(value), 0); }
        /// <summary>
        /// Hamilton product a * b with each pair of terms rounded before adding.
        /// </summary>
        private static Quaternion Mul(Quaternion a, Quaternion b)
        { return new Quaternion(F(F(a.w * b.x + a.x * b.w) + F(a.y * b.z - a.z * b.y)), F(F(a.w * b.y - a.x * b.z) + F(a.y * b.w + a.z * b.x)), F(F(a.w * b.z + a.x * b.y) + F(-a.y * b.x + a.z * b.w)), F(F(a.w * b.w - a.x * b.x) + F(-a.y * b.y - a.z * b.z))); }
        private static Quaternion Normalize(Quaternion q)
        { float n = (float)Math.Sqrt((double)F(F(q.x * q.x + q.z * q.z) + F(q.y * q.y + q.w * q.w))); return n == 0f ? default(Quaternion) : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n); }
        /// <summary>
        /// Conjugate divided by squared length; a non-positive squared length gives all zeros.
        /// </summary>
        private static Quaternion Inverse(Quaternion q)
        { float n = F(F(q.x * q.x + q.y * q.y) + F(q.z * q.z + q.w * q.w)); return n <= 0f ? default(Quaternion) : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
        private static float Length(Vector4 v) { return (float)Math.Sqrt((double)F(F(v.x * v.x + v.z * v.z) + F(v.y * v.y + v.w * v.w))); }
        /// <summary>
        /// Rotation of the upper 3x3: columns are first scaled to unit length, using all four
        /// components and throwing on a zero column, then the signs of the diagonal choose which of
        /// x, y, z, w is built from it, and the result is normalized.
        /// </summary>
        private static Quaternion MatrixQ(Matrix4x4 m)
        {
            for (int column = 0; column < 3; column++) { Vector4 v = m.GetColumn(column); float n = Length(v); if (n == 0f) throw new InvalidDataException("Singular source HLPB orientation"); m.SetColumn(column, v * F(1f / n)); }
            float m00 = m[0, 0], m11 = m[1, 1], m22 = m[2, 2], xy = m[0, 1] + m[1, 0], xz = m[0, 2] + m[2, 0], yz = m[1, 2] + m[2, 1];
            float zy = m[2, 1] - m[1, 2], xz2 = m[0, 2] - m[2, 0], yx = m[1, 0] - m[0, 1]; Quaternion v0;
            if (m22 <= 0f)
                v0 = m11 - m00 <= 0f ? new Quaternion(F(F(F(m00 - m11) - m22) + 1f), xy, xz, zy) : new Quaternion(xy, F(F(F(m11 - m00) - m22) + 1f), yz, xz2);
            else
                v0 = m11 + m00 <= 0f ? new Quaternion(xz, yz, F(F(F(m22 - m00) - m11) + 1f), yx) : new Quaternion(zy, xz2, yx, F(F(F(m00 + m11) + m22) + 1f));
            return Normalize(Normalize(v0));
        }
        /// <summary>
        /// Returns 0 when both arguments are within 1e-6 of zero.
        /// </summary>
        private static float Atan(float a, float b) { return Math.Abs(a) < 1e-6f && Math.Abs(b) < 1e-6f ? 0f : (float)Math.Atan2((double)a, (double)b); }
        /// <summary>
        /// Angles about x, y, z in that order under the names yaw, pitch, roll; the asin argument
        /// is clamped to [-1, 1] so rounding cannot produce NaN.
        /// </summary>
        private static Vector3 Euler(Quaternion q)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            float yaw = Atan(F(2f * F(w * x + y * z)), F(1f - F(2f * F(x * x + y * y))));
            float pitch = (float)Math.Asin((double)Math.Max(-1f, Math.Min(1f, F(2f * F(w * y - z * x)))));
            float roll = Atan(F(2f * F(w * z + x * y)), F(1f - F(2f * F(y * y + z * z))));
            return new Vector3(yaw, pitch, roll);
        }
        /// <summary>
        /// Builds x, y, z, w from half-angle sines and cosines in the same axis order Euler
        /// returns.
        /// </summary>
        private static Quaternion FromEuler(Vector3 value)
        {
            float yaw = value.x * 0.5f, pitch = value.y * 0.5f, roll = value.z * 0.5f;
            float sy = (float)Math.Sin((double)yaw), cy = (float)Math.Cos((double)yaw), sp = (float)Math.Sin((double)pitch), cp = (float)Math.Cos((double)pitch), sr = (float)Math.Sin((double)roll), cr = (float)Math.Cos((double)roll);
            return new Quaternion(F(F(sy * cp * cr) - F(cy * sp * sr)), F(F(cy * sp * cr) + F(sy * cp * sr)), F(F(cy * cp * sr) - F(sy * sp * cr)), F(F(cy * cp * cr) + F(sy * sp * sr)));
        }
        /// <summary>
        /// Returns the target's new rotation relative to its parent. ref1 and ref2 are the Parent1
        /// and Parent2 world rotations each followed by Reference; the reference change and the
        /// source are both taken relative to ref2, and the result is re-applied to ref2 and then to
        /// the inverse parent rotation.
        /// </summary>
        private Quaternion Orientation(OriginalOrientConstraint c, Matrix4x4[] worlds)
        {
            Quaternion parent = c.TargetParent < 0 ? Quaternion.identity : MatrixQ(OriginalMatrixInverse.Invert(worlds[c.TargetParent]));
            Quaternion source = MatrixQ(worlds[c.Source]), ref1 = Mul(MatrixQ(worlds[c.Parent1]), c.Reference), ref2 = Mul(MatrixQ(worlds[c.Parent2]), c.Reference);
            Quaternion referenceInverse = Inverse(ref2), referenceDifference = Mul(referenceInverse, ref1), sourceDifference = Mul(referenceInverse, source), value;
            if (c.Kind == 2)
            {
                // Takes the rotation p remaining from the reference change to the source, uses its
                // absolute unit axis to mix the three Weights; a zero axis falls back to x.
                // Example: axis (0.6, 0.8, 0) with Weights (1, 0.5, 0) gives factor (0.6 + 0.4) /
                // 1.4, about 0.714.
                Quaternion conjugate = new Quaternion(-referenceDifference.x, -referenceDifference.y, -referenceDifference.z, referenceDifference.w), p = Mul(conjugate, sourceDifference);
                float n = (float)Math.Sqrt((double)F(F(p.x * p.x + p.y * p.y) + p.z * p.z)); Vector3 axis = n == 0f ? Vector3.right : new Vector3(Math.Abs(p.x) / n, Math.Abs(p.y) / n, Math.Abs(p.z) / n);
                float s = F(F(axis.x + axis.y) + axis.z); float factor = s == 0f ? 0f : F(F(F(axis.x * c.Weights.x + axis.y * c.Weights.y) + axis.z * c.Weights.z) / s);
                value = sampler.BlendQuaternion(referenceDifference, sourceDifference, factor);
            }
            else
            {
                // Any other Kind, which Read limits to 0, works per Euler angle: the difference is
                // wrapped into [-pi, pi) before weighting and the sum clamped to [Min, Max].
                // Example: a 3, b -3 gives delta -6, wrapped to about 0.283.
                Vector3 a = Euler(referenceDifference), b = Euler(sourceDifference), sum = a; float pi = 3.1415927f, tau = 2f * pi;
                for (int axis = 0; axis < 3; axis++) { float delta = F(b[axis] - a[axis]); delta = F(delta - F((float)Math.Floor((double)F(F(delta / tau) + 0.5f)) * tau)); sum[axis] = Math.Min(c.Max[axis], Math.Max(c.Min[axis], F(a[axis] + F(delta * c.Weights[axis])))); }
                value = FromEuler(sum);
            }
            return Mul(parent, Mul(ref2, value));
        }
        /// <summary>
        /// Rotation matrix from q with each column scaled by s and translation in the last column,
        /// without the per-step rounding of OriginalBodyMatrixMath.TRS; q is not normalized here.
        /// </summary>
        private static Matrix4x4 Local(Vector3 t, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            Matrix4x4 m = Matrix4x4.identity;
            m[0, 0] = (1f - 2f * (y * y + z * z)) * s.x; m[1, 0] = 2f * (x * y + z * w) * s.x; m[2, 0] = 2f * (x * z - y * w) * s.x;
            m[0, 1] = 2f * (x * y - z * w) * s.y; m[1, 1] = (1f - 2f * (x * x + z * z)) * s.y; m[2, 1] = 2f * (y * z + x * w) * s.y;
            m[0, 2] = 2f * (x * z + y * w) * s.z; m[1, 2] = 2f * (y * z - x * w) * s.z; m[2, 2] = (1f - 2f * (x * x + y * y)) * s.z;
            m[0, 3] = t.x; m[1, 3] = t.y; m[2, 3] = t.z; return m;
        }
        /// <summary>
        /// Left-multiplies every descendant by delta, depth first, so their placement relative to
        /// bone is kept; parents must form a tree, since a cycle would recurse without end.
        /// </summary>
        private void Children(int bone, Matrix4x4 delta, Matrix4x4[] worlds)
        { for (int i = 0; i < parents.Length; i++) if (parents[i] == bone) { worlds[i] = delta * worlds[i]; Children(i, delta, worlds); } }
        /// <summary>
        /// Works on a copy, so input is left unchanged; constraints run in array order and each
        /// reads the matrices as earlier ones left them.
        /// </summary>
        public Matrix4x4[] Apply(Matrix4x4[] input)
        {
            Matrix4x4[] current = (Matrix4x4[])input.Clone();
            foreach (OriginalOrientConstraint c in constraints)
            {
                Matrix4x4 original = current[c.Target];
                // Targets whose column-length product is below 1e-6, such as a zero-scaled bone,
                // are skipped unchanged.
                float extent = Length(original.GetColumn(0)) * Length(original.GetColumn(1)) * Length(original.GetColumn(2));
                if (extent < 1e-6f) continue;
                Matrix4x4 parentNow = c.TargetParent < 0 ? Matrix4x4.identity : current[c.TargetParent];
                // Translation and scale come from the target's current local matrix; only the
                // rotation is replaced.
                Matrix4x4 local = OriginalMatrixInverse.Invert(parentNow) * original;
                Quaternion q = Orientation(c, current);
                Vector3 scale = new Vector3(Length(local.GetColumn(0)), Length(local.GetColumn(1)), Length(local.GetColumn(2)));
                Vector3 translation = new Vector3(local[0, 3], local[1, 3], local[2, 3]);
                current[c.Target] = parentNow * Local(translation, q, scale);
                // delta maps the old target world onto the new one; passing it to Children moves
                // the descendants along with the target.
                Matrix4x4 delta = current[c.Target] * OriginalMatrixInverse.Invert(original);
                Children(c.Target, delta, current);
            }
            return current;
        }
    }

    /// <summary>
    /// Matrix helpers that round each product and partial sum to a 32-bit float in a fixed order.
    /// </summary>
    public static class OriginalBodyMatrixMath
    {
        private static float F(float v) { return BitConverter.ToSingle(BitConverter.GetBytes(v), 0); }
        /// <summary>
        /// Ordinary a * b, summing terms as (k=2 + k=0) + (k=3 + k=1); float addition is not
        /// associative, so this order decides the last bits.
        /// </summary>
        public static Matrix4x4 Multiply(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 result;
            result = default(Matrix4x4);
            for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++) result[r, c] = F(F(F(a[r,2]*b[2,c]) + F(a[r,0]*b[0,c])) + F(F(a[r,3]*b[3,c]) + F(a[r,1]*b[1,c]))); return result;
        }
        /// <summary>
        /// Rotation from q with columns scaled by s and translation in column 3; the bottom row
        /// stays as in identity.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            float xx = F(F(q.x + q.x) * q.x), yy = F(F(q.y + q.y) * q.y), zz = F(F(q.z + q.z) * q.z);
            float xy = F(F(q.x + q.x) * q.y), xz = F(F(q.x + q.x) * q.z), yz = F(F(q.y + q.y) * q.z);
            float xw = F(F(q.x + q.x) * q.w), yw = F(F(q.y + q.y) * q.w), zw = F(F(q.z + q.z) * q.w);
            Matrix4x4 m = Matrix4x4.identity;
            m[0,0] = F(F(F(1f - yy) - zz) * s.x); m[1,0] = F(F(xy + zw) * s.x); m[2,0] = F(F(xz - yw) * s.x);
            m[0,1] = F(F(xy - zw) * s.y); m[1,1] = F(F(F(1f - xx) - zz) * s.y); m[2,1] = F(F(yz + xw) * s.y);
            m[0,2] = F(F(xz + yw) * s.z); m[1,2] = F(F(yz - xw) * s.z); m[2,2] = F(F(F(1f - xx) - yy) * s.z);
            m[0,3] = t.x; m[1,3] = t.y; m[2,3] = t.z; return m;
        }
    }

    /// <summary>
    /// Quaternion helpers with the same fixed rounding and grouping.
    /// </summary>
    public static class OriginalQuaternionInterpolation
    {
        private static float F(float v) { return BitConverter.ToSingle(BitConverter.GetBytes(v), 0); }
        public static Quaternion Inverse(Quaternion q)
        { float n = F(F(F(q.y * q.y) + F(q.w * q.w)) + F(F(q.x * q.x) + F(q.z * q.z))); return n <= 0f ? default(Quaternion) : new Quaternion(F(-q.x / n), F(-q.y / n), F(-q.z / n), F(q.w / n)); }
        public static Quaternion Multiply(Quaternion a, Quaternion b)
        { return new Quaternion(F(F(F(-a.z * b.y) + F(a.y * b.z)) + F(F(a.w * b.x) + F(a.x * b.w))), F(F(F(a.z * b.x) + F(a.y * b.w)) + F(F(a.w * b.y) + F(-a.x * b.z))), F(F(F(a.z * b.w) + F(-a.y * b.x)) + F(F(a.w * b.z) + F(a.x * b.y))), F(F(F(-a.z * b.z) + F(-a.y * b.y)) + F(F(a.w * b.w) + F(-a.x * b.x)))); }
        /// <summary>
        /// Evaluates a fixed polynomial in the squared ratio sine / cosine, times the ratio; when
        /// the ratio exceeds 1 in magnitude it uses the reciprocal and returns 1.5707964 minus the
        /// result. A cosine of 0 returns 1.5707964 directly.
        /// </summary>
        private static float Angle(float sine, float cosine)
        {
            if (cosine == 0f) return 1.5707964f;
            float value = F(sine / cosine); bool direct = Math.Abs(value) <= 1f; float operand = direct ? value : F(1f / value); float square = F(operand * operand);
            float[] coefficients = new float[] { -0.016165737f, 0.042909615f, -0.07528964f, 0.10656264f, -0.142089f, 0.19993551f, -0.33333147f, 1f };
            float angle = 0.0028662258f; foreach (float coefficient in coefficients) angle = F(F(angle * square) + coefficient); angle = F(angle * operand);
            return direct ? angle : F(1.5707964f - angle);
        }
        /// <summary>
        /// Removes the nearest whole multiple of 6.2831855, rounding half to even, reflects
        /// anything beyond ±1.5707964 about ±3.1415927, then evaluates a fixed odd polynomial in
        /// the reduced value.
        /// </summary>
        private static float Sin(float value)
        {
            float quarter = (float)Math.Round((double)F(value * 0.15915494f), MidpointRounding.ToEven); float reduced = F(value - F(quarter * 6.2831855f));
            if (Math.Abs(reduced) > 1.5707964f) reduced = F((reduced < 0f ? -3.1415927f : 3.1415927f) - reduced);
            float square = F(reduced * reduced); float value2 = -2.3889859E-08f;
            float[] coefficients = new float[] { 2.7525562E-06f, -0.00019840874f, 0.008333331f, -0.16666667f, 1f };
            foreach (float coefficient in coefficients) value2 = F(F(value2 * square) + coefficient);
            return F(value2 * reduced);
        }
        /// <summary>
        /// A negative dot product negates b's weight so the shorter arc is taken; below cosine
        /// 0.99999 the weights are Sin of angle times 1 - t and t, divided by the sine, otherwise
        /// plain 1 - t and t. The result is not normalized. Example: t 0.5 with a equal to b gives
        /// 0.5 a + 0.5 b = a.
        /// </summary>
        public static Quaternion Blend(Quaternion a, Quaternion b, float t)
        {
            float cosine = F(F(F(a.y * b.y) + F(a.w * b.w)) + F(F(a.x * b.x) + F(a.z * b.z))); float sign = cosine < 0f ? -1f : 1f; cosine = F(cosine * sign);
            float left = F(1f - t), right = t;
            if (cosine < 0.99999f)
            {
                float sine = (float)Math.Sqrt((double)F(1f - F(cosine * cosine))), angle = Angle(sine, cosine);
                left = F(Sin(F(angle * left)) / sine); right = F(Sin(F(angle * right)) / sine);
            }
            right = F(right * sign);
            return new Quaternion(F(F(a.x*left) + F(b.x*right)), F(F(a.y*left) + F(b.y*right)), F(F(a.z*left) + F(b.z*right)), F(F(a.w*left) + F(b.w*right)));
        }
    }

    /// <summary>
    /// Value moves linearly from Start to Target by Factor: 0 gives Start, 1 gives Target.
    /// </summary>
    public sealed class SourceZRotation
    {
        public uint Alias; public float Start, Target, Elapsed, Duration, Factor;
        public float Value { get { return Target * Factor + Start * (1f - Factor); } }
    }

    /// <summary>
    /// Keeps one timed rotation per alias; Command starts a move from the current value and Advance
    /// steps every channel, dropping finished ones whose target is zero.
    /// </summary>
    public sealed class OriginalLinearZParts
    {
        private readonly float hundredths, pi, degrees, epsilon;
        public readonly Dictionary<uint, SourceZRotation> Channels = new Dictionary<uint, SourceZRotation>();
        public OriginalLinearZParts(float hundredths, float pi, float degrees, float epsilon)
        { this.hundredths = hundredths; this.pi = pi; this.degrees = degrees; this.epsilon = epsilon; }

        /// <summary>
        /// The new channel starts from the old channel's current Value, or 0, so retargeting
        /// mid-move does not jump; durations below epsilon complete at once. Example: with
        /// hundredths 0.01, pi 3.1415927 and degrees 180, targetHundredths 9000 gives 1.5707964.
        /// </summary>
        public void Command(uint alias, int targetHundredths, int durationHundredths)
        {
            SourceZRotation old; float start = Channels.TryGetValue(alias, out old) ? old.Value : 0f;
            float duration = durationHundredths * hundredths;
            if (duration < 0f) throw new InvalidDataException("Negative source duration not yet accepted");
            float target = targetHundredths * hundredths * pi / degrees;
            Channels[alias] = new SourceZRotation { Alias = alias, Start = start, Target = target, Elapsed = 0f, Duration = duration, Factor = duration < epsilon ? 1 : 0 };
        }

        /// <summary>
        /// A channel with less than epsilon left snaps to its end; otherwise Elapsed moves by
        /// delta, clamped to [0, Duration], and Factor becomes Elapsed / Duration, so a negative
        /// delta can move an unfinished channel back. Example: Duration 2, Elapsed 0.5, delta 0.5
        /// gives Factor 0.5.
        /// </summary>
        public void Advance(float delta)
        {
            if (float.IsNaN(delta) || float.IsInfinity(delta)) throw new InvalidDataException("Nonfinite part delta");
            List<uint> expired = new List<uint>();
            foreach (KeyValuePair<uint, SourceZRotation> entry in Channels)
            {
                SourceZRotation c = entry.Value;
                if (c.Duration - c.Elapsed < epsilon) { c.Elapsed = c.Duration; c.Factor = 1f; }
                else { float time = c.Elapsed + delta; c.Elapsed = time < 0f ? 0f : Math.Min(c.Duration, time); c.Factor = c.Duration < epsilon ? 1f : c.Elapsed / c.Duration; }
                // Finished channels with Target 0 are collected and removed after the loop, since
                // removing entries while enumerating a Dictionary throws.
                if (c.Target == 0f && c.Duration - c.Elapsed < epsilon) expired.Add(entry.Key);
            }
            foreach (uint id in expired) Channels.Remove(id);
        }
    }

    /// <summary>
    /// Holds per-part arrays, an OriginalLinearZParts controller and an alias map; it has no
    /// behaviour of its own, and nothing here checks that the arrays agree in size.
    /// </summary>
    internal class ContinuousPartRig
    {
        public uint key; public int part, basis; public int[] parents; public int[] joints; public float[] pose; public float[] vertices; public float[] weights; public Matrix4x4[] inverse;
        public OriginalLinearZParts controller;
        public Dictionary<uint, int> aliases = new Dictionary<uint, int>();
    }
    /// <summary>
    /// Pairs an integer syscall number with its unsigned arguments, unchecked.
    /// </summary>
    internal class ContinuousPartCommand { public int syscall; public uint[] args; }
}
