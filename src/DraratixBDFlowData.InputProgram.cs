using System;
using System.Collections.Generic;
using static EvsaVel.Stage3Preview.OriginalMscOpcodes;

namespace EvsaVel.Stage3Preview
{
    public static partial class DraratixBDFlowData
    {
        /// <summary>
        /// The BD input program: 30 functions, each a begin. Entry 13 registers property 15
        /// (continue, 1) and 16 (end, 2) through SYS 1. Entries 28 and 29 set global 65 (released)
        /// when bit 128 of the mask in global 2 is clear, and then return global 7 (property 15)
        /// while the button is held, or property 16 read back through SYS 0.
        /// </summary>
        public static readonly OriginalMscProgram InputProgram = BuildInputProgram();

        /// <summary>
        /// Opcode byte (bit 7 pushes the result), then big-endian operands.
        /// </summary>
        static void Op(List<byte> c, int op, bool push = false) { c.Add((byte)(op | (push ? 128 : 0))); }
        static void Half(List<byte> c, int v) { c.Add((byte)(v >> 8)); c.Add((byte)v); }
        static void Word(List<byte> c, int v) { Half(c, v >> 16); Half(c, v); }

        static OriginalMscProgram BuildInputProgram()
        {
            var c = new List<byte>(); var entries = new List<uint>();
            for (int e = 0; e < 30; e++)
            {
                entries.Add((uint)c.Count); Op(c, Begin); Half(c, 0); Half(c, 0);
                // Entry 13: SYS 1 {0x10000, 1, key, value} for key 15 (value 1) and 16 (value 2).
                if (e == 13)
                    for (int key = 15; key <= 16; key++)
                    {
                        Op(c, Integer, true); Word(c, 0x10000); Op(c, PackedInteger, true); Half(c, 1);
                        Op(c, PackedInteger, true); Half(c, key); Op(c, PackedInteger, true); Half(c, key - 14);
                        Op(c, Syscall); c.Add(4); c.Add(1);
                    }
                if (e == 28 || e == 29)
                {
                    // global 65 = (global 2 & 128) == 0; if released, jump to the end branch.
                    Op(c, Read, true); c.Add(1); Half(c, 2); Op(c, PackedInteger, true); Half(c, 128);
                    Op(c, And, true); Op(c, Not, true); Op(c, Assign, true); c.Add(1); Half(c, 65);
                    // The jump skips its own 4 operand bytes and the 5 bytes of the held branch
                    // (read global 7, return it).
                    Op(c, JumpIf); Word(c, c.Count + 4 + 5);
                    Op(c, Read, true); c.Add(1); Half(c, 7); Op(c, ReturnExpression);
                    // End branch: return SYS 0 {0x10000, 1, 16}, the registered end choice.
                    Op(c, Integer, true); Word(c, 0x10000); Op(c, PackedInteger, true); Half(c, 1);
                    Op(c, PackedInteger, true); Half(c, 16); Op(c, Syscall, true); c.Add(3); c.Add(0); Op(c, ReturnExpression);
                }
                else Op(c, End);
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
        /// No recorded input selections.
        /// </summary>
        private static partial class SelectorsFixture
        {
            public static readonly int[][] Value = new int[0][];
        }
    }
}
