/*
 * Runs a fixed input program on an OriginalMscTasks VM: the constructor runs entry 13, and each
 * Select call loads its inputs into VM globals, runs entry 28 or 29, and reads the chosen value
 * and two output globals back. World answers the script's syscalls. It stores properties the
 * script sets and returns them, the current gauge, or fixed zeros.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvsaVel.Stage3Preview
{
    public sealed class DraratixBDInputSelector
    {
        public readonly OriginalMscTasks VM;
        public int Gauge, Released, Flags, Selections;
        public uint LastChoice;
        /// <summary>
        /// Filled only by World on a sid 1 set call. Select and IsEnd index keys 15 and 16
        /// directly, so they throw KeyNotFoundException if the script never stored those keys.
        /// </summary>
        private readonly Dictionary<uint, uint> properties = new Dictionary<uint, uint>();

        public DraratixBDInputSelector()
        {
            VM = new OriginalMscTasks(DraratixBDFlowData.InputProgram, 1);
            VM.WorldSyscall = World;
            Run(13);
        }
        /// <summary>
        /// Binds the chosen entry on slot 0 with no arguments, steps the VM and returns its
        /// LastResult.
        /// </summary>
        private int Run(int function) { VM.Bind(0, VM.Program.Entries[function], new uint[0]); VM.Step(new int[1]); return VM.LastResult; }
        public uint Select(int function, int ready, bool air, int gauge, int mask)
        {
            if (function != 28 && function != 29) throw new ArgumentOutOfRangeException("BD input callback");
            Gauge = gauge;
            VM.Globals[7] = VM.Globals[8] = (int)properties[15U];
            VM.Globals[2] = mask; VM.Globals[15] = VM.Globals[18] = ready;
            VM.Globals[19] = VM.Globals[45] = VM.Globals[57] = 0; VM.Globals[20] = air ? 1 << 24 : 0;
            LastChoice = (uint)Run(function); Selections++;
            Released = VM.Globals[65]; Flags = VM.Globals[57];
            return LastChoice;
        }
        public bool IsEnd { get { return LastChoice == properties[16U]; } }

        private uint World(int sid, uint[] a)
        {
            if (sid == 1 && a.Length == 4 && a[0] == 0x10000 && a[1] == 1) { properties[a[2]] = a[3]; return 0U; }
            if (sid == 0 && a.Length == 1 && a[0] == 0x60000) return (uint)Gauge;
            if (sid == 0 && a.Length == 3 && a[0] == 0x10000 && a[1] == 1)
            {
                uint value; if (!properties.TryGetValue(a[2], out value)) throw new InvalidDataException("Missing native input property"); return value;
            }
            if (sid == 0 && a.Length == 3 && a[0] == 0x1000A && a[1] == 2) return 0U;
            if (sid == 0 && a.Length == 3 && a[0] == 0x10003 && a[1] == 1 && a[2] == 7) return 0U;
            throw new InvalidDataException("Unprovided BD input SYS " + sid + "/" + String.Join(",", Array.ConvertAll(a, x => x.ToString("X"))));
        }
    }
}
