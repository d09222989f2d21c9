/*
 * Tests script-program decoding, matrix inversion and a keyed table lookup. Program assembles the
 * program images these tests feed to OriginalMscProgram.
 */
using System;
using System.IO;
using EvsaVel.Stage3Preview;
using UnityEngine;
using Xunit;

namespace EvsaVel.Tests
{
    public class DecodingTests
    {
        /// <summary>
        /// Builds the image: a fixed eight-byte signature at 0, the code length at 16, the entry
        /// count at 24, and the code at 48. The entry table starts at the end of the code rounded
        /// up to 16; six code bytes end at 54, so the table starts at 64.
        /// </summary>
        internal static byte[] Program(byte[] code, params uint[] entries)
        {
            int table = (code.Length + 48 + 15) & ~15;
            var bytes = new byte[table + entries.Length * 4];
            new byte[] { 178, 172, 188, 186, 230, 144, 50, 1 }.CopyTo(bytes, 0);
            BitConverter.GetBytes((uint)code.Length).CopyTo(bytes, 16);
            BitConverter.GetBytes((uint)entries.Length).CopyTo(bytes, 24);
            code.CopyTo(bytes, 48);
            for (int i = 0; i < entries.Length; i++) BitConverter.GetBytes(entries[i]).CopyTo(bytes, table + i * 4);
            return bytes;
        }

        [Fact]
        public void ScriptProgramDecodesBigEndianOperandsAndThePushFlag()
        {
            // 0x84 decodes as opcode 4 with the push flag set. Its four operand bytes read
            // big-endian as 0x102, and the next instruction starts at 5. At offset 6, the end of
            // the code, decoding throws.
            var program = new OriginalMscProgram(Program(new byte[] { 0x84, 0, 0, 1, 2, 0x00 }, 0));
            var first = program.At(0, 0);
            Assert.Equal(4, first.Op);
            Assert.True(first.Push);
            Assert.Equal(new uint[] { 0x102 }, first.Parameters);
            var second = program.At(0, first.Next);
            Assert.Equal(0, second.Op);
            Assert.Equal(6u, second.Next);
            Assert.Throws<InvalidDataException>(() => program.At(0, 6));
        }

        [Fact]
        public void ScriptProgramRefusesBadMagicDuplicateEntriesAndUnknownOpcodes()
        {
            // The constructor rejects a changed signature byte and a repeated entry offset. The
            // unknown opcode 1 is only rejected when At decodes it.
            var bad = Program(new byte[] { 0 }, 0);
            bad[0] = 0;
            Assert.Throws<InvalidDataException>(() => new OriginalMscProgram(bad));
            Assert.Throws<InvalidDataException>(() => new OriginalMscProgram(Program(new byte[] { 0, 0 }, 0, 0)));
            Assert.Throws<InvalidDataException>(() => new OriginalMscProgram(Program(new byte[] { 1 }, 0)).At(0, 0));
        }

        [Fact]
        public void MatrixInverseUndoesATransform()
        {
            var m = Matrix4x4.TRS(new Vector3(1f, -2f, 3f), Quaternion.Euler(10f, 20f, 30f), new Vector3(2f, 1f, 0.5f));
            var product = OriginalMatrixInverse.Invert(m) * m;
            // Each element must match the identity to four decimal places.
            for (int i = 0; i < 16; i++) Assert.Equal(Matrix4x4.identity[i], product[i], 4);
        }

        [Fact]
        public void ReactionChoiceMatchesAllFourKeysOrThrows()
        {
            // The lookup is keyed on four values. A combination with no matching row throws
            // instead of returning a default.
            var row = DraratixReactionChoices.Get(667, 200, true, 1);
            Assert.Equal(1541687487u, row.args[2]);
            Assert.Throws<InvalidDataException>(() => DraratixReactionChoices.Get(667, 208, false, 1));
        }
    }
}
