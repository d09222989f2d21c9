/*
 * Nested data shapes: each Case holds an air flag and an array of Rows, and each Row pairs an int
 * state array with forward and velocity vectors.
 */
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public static partial class DraratixBDFlowData
    {
        public sealed class Row
        {
            public int[] state;
            public Vector3 forward;
            public Vector3 velocity;
        }

        public sealed class Case
        {
            public bool air;
            public Row[] rows;
        }

        private static partial class CasesFixture
        {
            public static readonly Case[] Value;
        }
    }
}
