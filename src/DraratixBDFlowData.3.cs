using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static EvsaVel.Stage3Preview.OriginalMscOpcodes;

namespace EvsaVel.Stage3Preview
{
    public static partial class DraratixBDFlowData
    {
        /// <summary>
        /// The plainest working form, not recorded data: 30 functions, each a begin. Entry 13
        /// registers property 15 (continue, 1) and 16 (end, 2) through SYS 1. Entries 28 and 29 set
        /// global 65 (released) when bit 128 of the mask in global 2 is clear, and then return
        /// global 7 (property 15) while the button is held, or property 16 read back through SYS 0.
        /// </summary>
        public static readonly OriginalMscProgram InputProgram = BuildInputProgram();

        static OriginalMscProgram BuildInputProgram()
        {
            var c = new List<byte>(); var entries = new List<uint>();
            // Opcode byte (bit 7 pushes the result), then big-endian operands.
            void Op(int op, bool push = false) => c.Add((byte)(op | (push ? 128 : 0)));
            void B(int v) => c.Add((byte)v);
            void H(int v) { c.Add((byte)(v >> 8)); c.Add((byte)v); }
            void I(int v) { H(v >> 16); H(v); }
            for (int e = 0; e < 30; e++)
            {
                entries.Add((uint)c.Count); Op(Begin); H(0); H(0);
                // Entry 13: SYS 1 {0x10000, 1, key, value} for each property, then end.
                if (e == 13)
                    foreach (var (key, value) in new[] { (15, 1), (16, 2) })
                    { Op(Integer, true); I(0x10000); Op(PackedInteger, true); H(1); Op(PackedInteger, true); H(key); Op(PackedInteger, true); H(value); Op(Syscall); B(4); B(1); }
                if (e == 28 || e == 29)
                {
                    // global 65 = (global 2 & 128) == 0; if released, jump to the end branch.
                    Op(Read, true); B(1); H(2); Op(PackedInteger, true); H(128); Op(And, true); Op(Not, true); Op(Assign, true); B(1); H(65);
                    // The jump skips the 5 bytes of the held branch (read global 7, return it).
                    Op(JumpIf); I(c.Count + 4 + 5);
                    Op(Read, true); B(1); H(7); Op(ReturnExpression);
                    // End branch: return SYS 0 {0x10000, 1, 16}, the registered end choice.
                    Op(Integer, true); I(0x10000); Op(PackedInteger, true); H(1); Op(PackedInteger, true); H(16); Op(Syscall, true); B(3); B(0); Op(ReturnExpression);
                }
                else Op(End);
            }
            // Header: magic, code size at 16, no init entry at 20, entry count at 24; code at 48 and
            // the little-endian entry table at the next multiple of 16.
            int table = (c.Count + 48 + 15) & ~15;
            var bytes = new byte[table + entries.Count * 4];
            new byte[] { 178, 172, 188, 186, 230, 144, 50, 1 }.CopyTo(bytes, 0);
            BitConverter.GetBytes(c.Count).CopyTo(bytes, 16); BitConverter.GetBytes(entries.Count).CopyTo(bytes, 24);
            c.CopyTo(bytes, 48);
            for (int i = 0; i < entries.Count; i++) BitConverter.GetBytes(entries[i]).CopyTo(bytes, table + i * 4);
            return new OriginalMscProgram(bytes);
        }

        /// <summary>
        /// The plainest working form, not recorded data: no selectors.
        /// </summary>
        private static partial class SelectorsFixture
        {
            public static readonly int[][] Value = new int[0][];
        }

        private static partial class CasesFixture
        {
            /// <summary>
            /// The plainest working form, not recorded data: 15 grounded cases so Cases[11..14]
            /// exist, each one still row facing +Z.
            /// </summary>
            static CasesFixture() { Value = Enumerable.Range(0, 15).Select(_ => new Case { rows = new[] { new Row { state = new int[0], forward = Vector3.forward, velocity = Vector3.zero } } }).ToArray(); }
        }
    }
}
