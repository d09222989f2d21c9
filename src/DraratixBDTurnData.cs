/*
 * Static fixture data: cases, each holding a flag and rows that pair an integer state with forward
 * and velocity vectors, plus a two-entry parameter table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvsaVel.Stage3Preview;

public static partial class DraratixBDTurnData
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

    public static readonly Dictionary<uint, uint> GlobalParameters = new Dictionary<uint, uint>
    {
        {0x656F323B, 70},
        {0x4862E2EA, 125}
    };

    /// <summary>
    /// Each read returns the same shared array, not a copy.
    /// </summary>
    public static Case[] Cases => CasesFixture.Value;

    private static partial class CasesFixture
    {
        public static readonly Case[] Value;
    }
}
