/*
 * Drives two hit-reaction scripts, one for weak hits and one for hard hits, by running functions
 * of the loaded stage program in an OriginalMscTasks VM and answering its world syscalls from
 * local state. Each source loads the shared assets, runs entry 846 once in its constructor and
 * seeds fixed globals. Enter writes status, direction and air flag into globals and runs the
 * reaction entry, and each later Step rewrites the air flag and reruns that entry. World stores
 * and reads table values, reports air state and, for hard hits, velocity-derived numbers, and
 * forwards unhandled syscall 71 commands to the animation callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    /// <summary>
    /// Weak-hit reaction for statuses 201 to 203, whose script is entry 666 on every Enter and
    /// Step.
    /// </summary>
    public sealed class DraratixWeakReactionSource
    {
        public readonly OriginalMscTasks VM;
        private readonly Func<uint[], uint> animation;
        /// <summary>
        /// Values written by syscall 1 and read back by syscall 0, keyed per bank and index; a
        /// missing key reads as 0.
        /// </summary>
        readonly Dictionary<ulong, uint> tables = new Dictionary<ulong, uint>();
        public bool Air; public int Tick, Bindings; public uint LastPose;
        /// <summary>
        /// Once global 605 is nonzero, Step returns without running the script.
        /// </summary>
        public bool Complete { get { return VM.Globals[605] != 0; } }
        public DraratixWeakReactionSource(Func<uint[], uint> callback)
        {
            animation = callback;
            DraratixNIStageAssets.Load();
            VM = new OriginalMscTasks(DraratixNIStageAssets.Program, 9);
            VM.WorldSyscall = World;
            // Entry 846 runs before the globals below are seeded, so those writes replace anything
            // it left in them.
            Run(846);
            VM.Globals[21] = unchecked((int)0xC1CF2D92); VM.Globals[38] = 0x01000000;
            VM.Globals[71] = VM.Globals[180] = VM.Globals[284] = VM.Globals[466] = 100;
            VM.Globals[597] = 1;
        }
        void Run(int function)
        {
            // Binds task slot 2 to the chosen entry with no arguments, then steps only slot 2.
            VM.Bind(2, VM.Program.Entries[function], new uint[0]);
            VM.Step(new int[] { 2 });
        }
        public void Enter(int status, bool air, int direction)
        {
            // Rejects statuses outside 201–203 or directions outside 0–3 before any field or
            // global is touched.
            if (status < 201 || status > 203 || direction < 0 || direction > 3)
                throw new ArgumentOutOfRangeException("Original weak-hit context");
            Air = air; VM.Globals[25] = Air ? 0x01000000 : 0; VM.Globals[558] = status;
            // The same direction goes into both globals 588 and 589.
            VM.Globals[588] = VM.Globals[589] = direction; Run(666);
        }
        public void Step(bool air)
        {
            if (Complete) return;
            // Both the Air field read by World and global 25 are updated before the run, so the
            // script sees one air state either way.
            Air = air; ++Tick; VM.Globals[25] = Air ? 0x01000000 : 0; Run(666);
        }
        /// <summary>
        /// Puts bank in the high 32 bits and index in the low 32, so distinct pairs never collide;
        /// bank 3, index 5 gives 0x0000000300000005.
        /// </summary>
        static ulong Key(uint bank, uint index) { return (((ulong)bank) << 32) | index; }
        /// <summary>
        /// Rules are checked in order and the first match answers; any unmatched call throws,
        /// listing the id and arguments in hex.
        /// </summary>
        uint World(int sid, uint[] a)
        {
            if (sid == 1 && a.Length == 4 && a[0] == 0x00010001u) { tables[Key(a[1], a[2])] = a[3]; return 0; }
            if (sid == 0 && a.Length == 3 && a[0] == 0x00010001u)
            {
                uint value; return tables.TryGetValue(Key(a[1], a[2]), out value) ? value : 0;
            }
            if (sid == 75 && a.Length == 1 && a[0] == 1u) return 0xC1CF2D92u;
            if (sid == 2 && a.Length == 1 && a[0] == 3u) return 2u;
            if (sid == 0 && a.Length == 1 && a[0] == 0x000D0000u) return 0;
            if (sid == 0 && a.Length == 1 && a[0] == 0x00030000u) return Air ? 1u : 0u;
            if (sid == 71)
            {
                // Command 2 records its third argument as the last pose and counts a binding, then
                // still reaches the callback.
                if (a[0] == 2u) { LastPose = a[2]; ++Bindings; }
                // Commands 0x10 to 0x12 are answered with 0 and never reach the callback.
                if (a[0] == 0x10u || a[0] == 0x11u || a[0] == 0x12u) return 0;
                return animation(a);
            }
            // These ids are answered with 0; syscall 1 lands here only when it is not a
            // four-argument table write.
            if (sid == 1 || sid == 70 || sid == 72 || sid == 74 || sid == 78 || sid == 79 ||
                sid == 81 || sid == 83 || sid == 85 || sid == 88) return 0;
            throw new InvalidDataException("Unprovided weak reaction SYS " + sid + " / " + string.Join(",", Array.ConvertAll(a, v => v.ToString("X"))));
        }
    }

    // Original hard-hit tasks with table, physics, auxiliary and pose-driver
    // opcode boundaries used by status 300/302/304/306.
    public sealed class DraratixHardReactionSource
    {
        public readonly OriginalMscTasks VM;
        private readonly Func<uint[], uint> animation;
        public bool Air; public Vector3 SourceVelocity; public int Tick, Bindings, PhysicsOutputs, AuxiliaryOutputs;
        public uint LastPose; public uint[] LastBind;
        /// <summary>
        /// Enter resets this state to 5 before running entry 665.
        /// </summary>
        public int State { get { return VM.Globals[336]; } }
        public bool CanRecover { get { return VM.Globals[605] != 0; } }
        /// <summary>
        /// Needs state 18, a nonzero global 167 and a nonzero callback reply to command 7; the
        /// callback is queried on every read.
        /// </summary>
        public bool Complete { get { return State == 18 && VM.Globals[167] != 0 && animation(new uint[] { 7u, 0xC1CF2D92u }) != 0; } }
        readonly Dictionary<ulong, uint> tables = new Dictionary<ulong, uint>();
        public DraratixHardReactionSource(Func<uint[], uint> callback)
        {
            animation = callback;
            DraratixNIStageAssets.Load();
            VM = new OriginalMscTasks(DraratixNIStageAssets.Program, 9);
            VM.WorldSyscall = World;
            Run(846);
            VM.Globals[21] = unchecked((int)0xC1CF2D92); VM.Globals[38] = 0x01000000;
            VM.Globals[71] = VM.Globals[180] = VM.Globals[284] = VM.Globals[466] = 100;
            VM.Globals[597] = 1;
        }
        void Run(int function)
        {
            VM.Bind(2, VM.Program.Entries[function], new uint[0]);
            VM.Step(new int[] { 2 });
        }
        public void Enter(int status, bool air, int direction, Vector3 velocity)
        {
            if (status != 300 && status != 302 && status != 304 && status != 306 || direction < 0 || direction > 3)
                throw new ArgumentOutOfRangeException("Original hard-hit context");
            Air = air; SourceVelocity = velocity; VM.Globals[336] = 5;
            VM.Globals[25] = Air ? 0x01000000 : 0; VM.Globals[558] = status;
            VM.Globals[588] = VM.Globals[589] = direction; Run(665);
        }
        public void Step(bool air, Vector3 velocity)
        {
            // Unlike the weak source, Step keeps running after CanRecover or Complete becomes
            // true.
            Air = air; SourceVelocity = velocity; ++Tick; VM.Globals[25] = Air ? 0x01000000 : 0; Run(665);
        }
        static ulong Key(uint bank, uint index) { return (((ulong)bank)<<32)|index; }
        uint World(int sid, uint[] a)
        {
            if (sid == 1 && a.Length == 4 && a[0] == 0x00010001u) { tables[Key(a[1], a[2])] = a[3]; return 0; }
            if (sid == 0 && a.Length == 3 && a[0] == 0x00010001u)
            {
                uint value; return tables.TryGetValue(Key(a[1], a[2]), out value) ? value : 0;
            }
            if (sid == 75 && a.Length == 1 && a[0] == 1u) return 0xC1CF2D92u;
            if (sid == 2 && a.Length == 1 && a[0] == 3u) return 2u;
            if (sid == 0 && a.Length == 1 && a[0] == 0x000D0000u) return 0;
            if (sid == 0 && a.Length == 1 && a[0] == 0x00030000u) return Air ? 1u : 0u;
            if (sid == 0 && a.Length == 1 && a[0] == 0x0003000Cu) return Air ? 0u : 1u;
            if (sid == 0 && a.Length == 1 && a[0] == 0x00080002u) return Air ? 1u : 0u;
            // Horizontal speed in hundredths, truncated toward zero: velocity (3, y, 4) gives
            // magnitude 5 and returns 500.
            if (sid == 0 && a.Length == 1 && a[0] == 0x00080003u) return (uint)(int)(new Vector2(SourceVelocity.x, SourceVelocity.z).magnitude * 100f);
            // Negative speeds wrap through int, so -0.5 gives -50, returned as 0xFFFFFFCE.
            if (sid == 0 && a.Length == 1 && a[0] == 0x00080004u) return (uint)(int)(SourceVelocity.y * 100f);
            // Angle in hundredths of a degree between horizontal speed and downward speed;
            // velocity (1, -1, 0) gives atan2(1, 1), about 45°, so about 4500.
            if (sid == 0 && a.Length == 1 && a[0] == 0x00080005u) return (uint)(int)(Mathf.Atan2(-SourceVelocity.y, new Vector2(SourceVelocity.x, SourceVelocity.z).magnitude) * Mathf.Rad2Deg * 100f);
            if (sid == 0 && a.Length == 4 && a[0] == 0x00900000u && a[1] == 0u && a[2] == 100u) return 0;
            if (sid == 71)
            {
                // Clones the arguments so LastBind keeps this command even if the array is later
                // changed.
                if (a[0] == 2u) { LastPose = a[2]; LastBind = (uint[])a.Clone(); ++Bindings; }
                if (a[0] == 0x10u || a[0] == 0x11u || a[0] == 0x12u) return 0;
                // Commands 0x23, 0x24 and 0x2F are only counted and answered with 0.
                if (a[0] == 0x23u || a[0] == 0x24u || a[0] == 0x2Fu) { ++AuxiliaryOutputs; return 0; }
                return animation(a);
            }
            // Syscall 70 is counted here, whereas the weak source answers it with 0 uncounted.
            if (sid == 70) { ++PhysicsOutputs; return 0; }
            if (sid == 1 || sid == 72 || sid == 74 || sid == 78 || sid == 79 ||
                sid == 81 || sid == 83 || sid == 85 || sid == 88) return 0;
            throw new InvalidDataException("Unprovided hard reaction SYS " + sid + " / " + string.Join(",", Array.ConvertAll(a, v => v.ToString("X"))));
        }
    }
}
