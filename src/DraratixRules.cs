/*
 * Reads fixed-layout binary rule tables from DraratixContent.Root and answers queries over them.
 * Each reader first compares an 8-byte ASCII tag, then checks counts and values, and all but the
 * landing reader reject bytes left after the last field; a mismatch throws InvalidDataException.
 * Landing rules load once through the static Instance, the other tables through Load methods that
 * return early once filled, and Allows and Select call Load themselves. The missile stepper loads
 * projectile rules on construction and moves a projectile in 1/60-second ticks, fixing speed and
 * steering once at the start of each tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
    public sealed class DraratixLandingRules {
        /// <summary>
        /// Built on first use of the type, so a missing or malformed file surfaces as a
        /// TypeInitializationException, and every later access fails the same way.
        /// </summary>
        public static readonly DraratixLandingRules Instance = new DraratixLandingRules();
        public readonly int Threshold;
        public readonly int BlueFrames;
        public readonly int YellowMaxFrames;
        public readonly int RedFrames;

        /// <summary>
        /// Reads the tag and four little-endian int32s; they must be 4000, 20, 35 and 40, and the
        /// stream must stand at byte 24 (tag plus 16), so the queries below always work with
        /// exactly these numbers.
        /// </summary>
        private DraratixLandingRules() {
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_landing_rules.bin")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWLAND01")
                    throw new InvalidDataException("Landing source format");
                Threshold = reader.ReadInt32();
                BlueFrames = reader.ReadInt32();
                YellowMaxFrames = reader.ReadInt32();
                RedFrames = reader.ReadInt32();
                if (Threshold != 4000 || BlueFrames != 20 || YellowMaxFrames != 35 ||
                    RedFrames != 40 || reader.BaseStream.Position != 24)
                    throw new InvalidDataException("Landing source values");
            }
        }

        /// <summary>
        /// Rounds the percentage of boost capacity to whole units with Mathf.RoundToInt and clamps
        /// to 0..Capacity, so negative or over-100 input saturates; with a capacity of 10000, 40
        /// percent gives 4000.
        /// </summary>
        public int Units(float percent) {
            return Mathf.Clamp(Mathf.RoundToInt(percent * DraratixBoostResources.Get().Capacity / 100), 0,
                DraratixBoostResources.Get().Capacity);
        }
        public int Tier(float percent) {
            int units = Units(percent);
            // 2 for zero units, 1 for any amount below Threshold, 0 at or above it.
            return units == 0 ? 2 : (units < Threshold ? 1 : 0);
        }
        /// <summary>
        /// Result is in hundredths of a 1/60 s frame: zero units give RedFrames (4000), at or above
        /// Threshold BlueFrames (2000), and between them extra time grows with the missing share.
        /// Example: 2000 units give remaining 50, then (35-20)*50/100 = 7 after integer division,
        /// times 100, total 2700 or 27 frames; the /100*100 keeps results to whole frames.
        /// </summary>
        public int Hundredths(float percent) {
            int units = Units(percent);
            if (units <= 0) return RedFrames * 100;
            int remaining = 100 - units * 100 / Threshold;
            return BlueFrames * 100 + (remaining > 0 ? (YellowMaxFrames - BlueFrames) * remaining / 100 * 100 : 0);
        }
        /// <summary>
        /// 6000 is 100 hundredths times 60 frames per second, so 2700 becomes 0.45 s.
        /// </summary>
        public float Seconds(float percent) { return Hundredths(percent) / 6000f; }
    }

    public static class DraratixBackRules {
        /// <summary>
        /// One timed entry: frame, kind code and 1 to 8 raw uint32 arguments, left uninterpreted
        /// here.
        /// </summary>
        public sealed class Event {
            public int frame; public int kind; public uint[] args;
        }
        public static int WindupEnd, ApproachStart, GrabStart, GrabEnd, ReleaseFrame;
        public static Event[] Events;

        /// <summary>
        /// Layout after the tag: five int32 frame markers, an event count of 20 to 100, then per
        /// event its frame, kind, argument count and arguments, ending exactly at end of stream. A
        /// non-null Events makes later calls return at once.
        /// </summary>
        public static void Load() {
            if (Events != null) return;
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(
                DraratixContent.Root, "original_back_melee.bin")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWBACK01")
                    throw new InvalidDataException("Back melee source table");
                WindupEnd = reader.ReadInt32();
                ApproachStart = reader.ReadInt32();
                GrabStart = reader.ReadInt32();
                GrabEnd = reader.ReadInt32();
                ReleaseFrame = reader.ReadInt32();
                int count = reader.ReadInt32();
                if (count < 20 || count > 100) throw new InvalidDataException("Back melee events");
                Events = new Event[count];
                for (int index = 0; index < count; index++) {
                    var item = new Event { frame = reader.ReadInt32(), kind = reader.ReadInt32() };
                    int args = reader.ReadInt32();
                    if (args < 1 || args > 8) throw new InvalidDataException("Back melee arguments");
                    item.args = new uint[args];
                    for (int arg = 0; arg < args; arg++) item.args[arg] = reader.ReadUInt32();
                    Events[index] = item;
                }
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Back melee trailing bytes");
            }
        }
    }

    public static class DraratixSideMotionRules {
        /// <summary>
        /// A named per-frame position track with a yaw and a release point; Load requires exactly
        /// four of them.
        /// </summary>
        public sealed class Reference {
            public string name; public float yaw; public Vector3 release; public Vector3[] positions;
            /// <summary>
            /// Interpolates between neighbouring frames: 2.25 lies a quarter of the way from
            /// positions[2] to positions[3]. From the last index on it returns the final position;
            /// below zero the index clamps to 0 and LerpUnclamped extrapolates, so -0.5 lands half
            /// a step before positions[0], away from positions[1].
            /// </summary>
            public Vector3 Sample(float frame) {
                int index = Mathf.Clamp(Mathf.FloorToInt(frame), 0, positions.Length - 1);
                return index == positions.Length - 1 ? positions[index] :
                    Vector3.LerpUnclamped(positions[index], positions[index + 1], frame - index);
            }
        }
        /// <summary>
        /// Set only after every check passes, so a Load that throws is attempted again on the next
        /// call.
        /// </summary>
        private static bool loaded;
        public static Vector3 RootScale;
        public static float ReleaseFrame, MaskFrames, MaskID;
        public static Reference[] References;

        /// <summary>
        /// Layout after the tag: RootScale as three floats, ReleaseFrame, MaskFrames and MaskID as
        /// floats, a count that must be 4, then per reference a 1 to 80 byte ASCII name, yaw, a
        /// sample count of 51 to 1000, the release vector and the positions.
        /// </summary>
        public static void Load() {
            if (loaded) return;
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(
                DraratixContent.Root, "original_side_motion.bin")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWSIDE01")
                    throw new InvalidDataException("Original side motion magic");
                RootScale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                ReleaseFrame = reader.ReadSingle(); MaskFrames = reader.ReadSingle(); MaskID = reader.ReadSingle();
                int count = reader.ReadInt32();
                if (count != 4) throw new InvalidDataException("Side reference count");
                References = new Reference[count];
                for (int index = 0; index < count; index++) {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 80) throw new InvalidDataException("Side reference name");
                    var reference = new Reference { name = Encoding.ASCII.GetString(reader.ReadBytes(length)),
                        yaw = reader.ReadSingle() };
                    int samples = reader.ReadInt32();
                    if (samples < 51 || samples > 1000)
                        throw new InvalidDataException("Side reference samples");
                    reference.release = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    reference.positions = new Vector3[samples];
                    for (int sample = 0; sample < samples; sample++)
                        reference.positions[sample] = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                            reader.ReadSingle());
                    References[index] = reference;
                }
                // Checked after the full read: RootScale.x must be positive, ReleaseFrame above 1
                // and no bytes may remain.
                if (RootScale.x <= 0 || ReleaseFrame <= 1 || reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Original side motion values");
            }
            loaded = true;
        }
    }

    public static class DraratixTransitionRules {
        private static bool loaded;
        public static float MainBlendFrames, AimBindFrames, HeelRootY, HeelContactFrame, HeelOrdinaryFrame,
            HeelTimeoutFrame;
        /// <summary>
        /// Reads six floats in field order; only the two frame counts (must be positive) and
        /// HeelContactFrame (not negative) are range-checked, and no bytes may remain.
        /// </summary>
        public static void Load() {
            if (loaded) return;
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(
                DraratixContent.Root, "original_transition_rules.bin")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWTRANS1")
                    throw new InvalidDataException("Original transition rules magic");
                MainBlendFrames = reader.ReadSingle(); AimBindFrames = reader.ReadSingle();
                HeelRootY = reader.ReadSingle(); HeelContactFrame = reader.ReadSingle();
                HeelOrdinaryFrame = reader.ReadSingle(); HeelTimeoutFrame = reader.ReadSingle();
                if (MainBlendFrames <= 0 || AimBindFrames <= 0 || HeelContactFrame < 0 ||
                    reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Original transition rules values");
            }
            loaded = true;
        }
    }

    public static class DraratixCancelWindows {
        /// <summary>
        /// A window holds from its tick until the next window in the chain; mask is the set of bits
        /// allowed meanwhile.
        /// </summary>
        public sealed class Window { public int tick, mask; }
        private static readonly Dictionary<string, Window[]> windows = new Dictionary<string, Window[]>();
        public static int Actions { get { Load(); return windows.Count; } }
        public static void Load() {
            if (windows.Count > 0) return;
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(
                DraratixContent.Root, "original_cancel_windows.bin")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWCAN001")
                    throw new InvalidDataException("Cancel table magic");
                int count = reader.ReadInt32();
                if (count < 1 || count > 100) throw new InvalidDataException("Cancel table count");
                for (int index = 0; index < count; index++) {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 128) throw new InvalidDataException("Cancel name");
                    string name = Encoding.ASCII.GetString(reader.ReadBytes(length));
                    // A per-entry int32 read and discarded to keep the stream aligned.
                    reader.ReadInt32();
                    int chainCount = reader.ReadInt32();
                    if (chainCount < 0 || chainCount > 100) throw new InvalidDataException("Cancel windows");
                    var chain = new Window[chainCount];
                    for (int item = 0; item < chainCount; item++)
                        chain[item] = new Window { tick = reader.ReadInt32(), mask = reader.ReadInt32() };
                    // Add throws ArgumentException on a repeated name.
                    windows.Add(name, chain);
                }
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Cancel trailing bytes");
            }
        }
        /// <summary>
        /// Takes the mask of the last window whose tick is at or before ticks, then tests bit. The
        /// scan stops at the first later window, so chains are read as ascending. Example: windows
        /// (0,0), (10,3), (20,1) at 15 ticks give mask 3, allowing bit 2; the 0.0001 tolerance
        /// already admits tick 10 at 9.99995. Unknown actions and times before the first window
        /// give false.
        /// </summary>
        public static bool Allows(string action, float ticks, int bit) {
            Load();
            Window[] chain;
            if (!windows.TryGetValue(action, out chain)) return false;
            int mask = 0;
            foreach (var window in chain) {
                if (window.tick > ticks + 0.0001f) break;
                mask = window.mask;
            }
            return (mask & bit) != 0;
        }
    }

    public sealed class DraratixMissileStepper {
        private readonly uint key;
        private readonly DraratixProjectileRules.Row row;
        public Vector3 Position, Forward;
        public int Age;
        /// <summary>
        /// Traveled is world distance; Phase is the elapsed share of the current 1/60 s tick; Speed
        /// is world units per second, fixed for the tick.
        /// </summary>
        public float Traveled, Phase, Speed;
        public bool LastAllowed;
        public bool Guidance = true;
        public bool Broken;
        /// <summary>
        /// Tested on each segment before it is applied; true stops Advance, which then returns
        /// false.
        /// </summary>
        public Func<Vector3, Vector3, bool> Hit;
        /// <summary>
        /// Raised as a tick completes, with that tick's Age before the increment.
        /// </summary>
        public Action<int, Vector3, Vector3, bool> TickCompleted;
        public bool ReliableHoming;

        public DraratixMissileStepper(uint sourceKey, Vector3 position, Vector3 forward) {
            DraratixProjectileRules.Load();
            key = sourceKey;
            row = DraratixProjectileRules.Rows[key];
            Position = position; Forward = forward.normalized;
        }

        /// <summary>
        /// Nothing in this class clears Broken, so no later tick steers.
        /// </summary>
        public void BreakGuidance() { Guidance = false; Broken = true; }

        /// <summary>
        /// Leads the target by its velocity, capped at 100 units/s, for distance over speed but at
        /// most 0.6 s, then turns toward that point by at most 24 degrees under 4 units, 15 under
        /// 12, else 9. Example: distance 10 at speed 50 gives 0.2 s of lead and a 15 degree limit.
        /// A lead point within 0.001 of the position keeps forward.
        /// </summary>
        public static Vector3 Pursue(Vector3 forward, Vector3 position, Vector3 target, Vector3 targetVelocity,
            float speed) {
            float distance = Vector3.Distance(position, target);
            float aimTime = Mathf.Clamp(distance / Mathf.Max(speed, 1f), 0, .6f);
            Vector3 delta = target + Vector3.ClampMagnitude(targetVelocity, 100) * aimTime - position;
            if (delta.sqrMagnitude < 1e-6f) return forward;
            float degreesPerFrame = distance < 4 ? 1440 : distance < 12 ? 900 : 540;
            return Vector3.RotateTowards(forward.normalized, delta.normalized,
                degreesPerFrame * Mathf.Deg2Rad / 60, 0).normalized;
        }

        /// <summary>
        /// Splits seconds into segments that never cross a tick boundary. When a tick starts,
        /// speed, the steering decision and the new forward are computed once, against the target
        /// interpolated between targetBefore and targetNow by how far into this call the tick
        /// begins; an unfinished tick carries those decisions into the next call. Returns false on
        /// a hit before moving that segment, otherwise true.
        /// </summary>
        public bool Advance(float seconds, Vector3 targetBefore, Vector3 targetNow, bool hasTarget) {
            if (!hasTarget) BreakGuidance();
            float remaining = seconds;
            int guard = 0;
            while (remaining > 1e-7f) {
                // Each pass finishes a tick or uses up the time, so the budget covers about 34 s
                // of input; longer spans throw.
                if (++guard > 2048) throw new InvalidOperationException("Missile source tick budget");
                if (!prepared) {
                    var target = Vector3.LerpUnclamped(targetBefore, targetNow,
                        seconds > 0 ? Mathf.Clamp01((seconds - remaining) / seconds) : 1);
                    // Rule speed times WorldScale gives world units per tick, and times 60 per
                    // second; CanSteer gets distances divided back by WorldScale.
                    Speed = DraratixProjectileRules.Speed(key, Age) * DraratixProjectileRules.WorldScale * 60;
                    // ReliableHoming bypasses CanSteer; otherwise CanSteer decides and may rewrite
                    // Guidance through its ref parameter.
                    LastAllowed = !Broken && hasTarget && (ReliableHoming || DraratixProjectileRules.CanSteer(row, Age,
                        Vector3.Distance(Position, target) / DraratixProjectileRules.WorldScale, Traveled / DraratixProjectileRules.WorldScale, ref Guidance));
                    if (LastAllowed) {
                        if (ReliableHoming) {
                            Guidance = true;
                            Forward = Pursue(Forward, Position, target,
                                seconds > 0 ? (targetNow - targetBefore) / seconds : Vector3.zero, Speed);
                        } else Forward = DraratixProjectileRules.Steer(row, Forward, target - Position,
                            Age < 8 ? 1.25f : 1);
                    }
                    prepared = true;
                }
                // Time to the tick boundary: with Phase 0.5, a 1/60 s call runs 1/120 s to finish
                // the tick, then 1/120 s into a new tick with fresh steering.
                float step = Mathf.Min(remaining, (1 - Phase) / 60);
                var next = Position + Forward * (Speed * step);
                if (Hit != null && Hit(Position, next)) return false;
                Traveled += Speed * step; Position = next; Phase += step * 60; remaining -= step;
                if (Phase >= .999999f) {
                    if (TickCompleted != null) TickCompleted(Age, Position, Forward, Guidance);
                    ++Age; Phase = 0; prepared = false;
                }
            }
            return true;
        }
        private bool prepared;
    }

    public static class DraratixAssistSourceAssets {
        public sealed class Choice {
            public int variant, phase;
            public uint current, command;
        }
        public sealed class Sample {
            public int tick, held, repeat, pause;
            public float frame, rate;
            public uint[] hits;
        }
        public static readonly Dictionary<uint, string> Poses = new Dictionary<uint, string>();
        public static OriginalMscProgram Selector, Combat;
        public static Choice[] Choices;
        public static Sample[] Samples;

        /// <summary>
        /// Layout after the tag: Selector and Combat as int32-length byte blocks, a pose count with
        /// uint32 keys and length-prefixed strings, a choice count with four fields each, and a
        /// sample count with six fields, a hit count and hits each; the file must end there. A
        /// non-null Selector marks it loaded.
        /// </summary>
        public static void Load() {
            if (Selector != null) return;
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(
                DraratixContent.Root, "original_assist_source.bin")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWASVM01")
                    throw new InvalidDataException("Assist source magic");
                Selector = new OriginalMscProgram(reader.ReadBytes(reader.ReadInt32()));
                Combat = new OriginalMscProgram(reader.ReadBytes(reader.ReadInt32()));
                for (int count = reader.ReadInt32(), i = 0; i < count; i++)
                    Poses.Add(reader.ReadUInt32(), reader.ReadString());
                Choices = new Choice[reader.ReadInt32()];
                for (int i = 0; i < Choices.Length; i++)
                    Choices[i] = new Choice { variant = reader.ReadInt32(), phase = reader.ReadInt32(),
                        current = reader.ReadUInt32(), command = reader.ReadUInt32() };
                Samples = new Sample[reader.ReadInt32()];
                for (int i = 0; i < Samples.Length; i++) {
                    var item = new Sample { tick = reader.ReadInt32(), frame = reader.ReadSingle(),
                        rate = reader.ReadSingle(), held = reader.ReadInt32(), repeat = reader.ReadInt32(),
                        pause = reader.ReadInt32() };
                    item.hits = new uint[reader.ReadInt32()];
                    for (int hit = 0; hit < item.hits.Length; hit++) item.hits[hit] = reader.ReadUInt32();
                    Samples[i] = item;
                }
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Assist source trailing bytes");
            }
        }

        /// <summary>
        /// Runs the Selector program on a fresh machine per call, with Globals[8] set to current
        /// and Globals[15] to phase, and returns Globals[25]. The syscall hook answers three
        /// argument patterns, the first with variant and the others with 0; any other request
        /// throws InvalidDataException and the selection fails.
        /// </summary>
        public static uint Select(int variant, int phase = 1, uint current = 0x4ac375c7) {
            Load();
            var machine = new OriginalMscMachine(Selector);
            machine.Globals[8] = (int)current;
            machine.Globals[15] = phase;
            machine.Syscall = (sid, a) => {
                if (sid == 0 && a.Length == 1 && a[0] == 0xd0003) return (uint)variant;
                if (sid == 0 && a.Length == 3 && a[0] == 0x10000 && a[1] == 1 && (a[2] == 0x21 || a[2] == 0x23)) return 0;
                if (sid == 0 && a.Length == 3 && a[0] == 0x10000 && a[1] == 0 && a[2] == 0x46) return 0;
                throw new InvalidDataException("Unprovided assist selector boundary");
            };
            machine.Run(170, new uint[0]);
            return (uint)machine.Globals[25];
        }
    }
}
