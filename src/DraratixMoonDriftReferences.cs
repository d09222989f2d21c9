/*
 * Loads the drift reference recordings once into Cases. The file holds a header, then 24 cases,
 * each with its starting inputs and 120 per-step rows. A row stores clock, rate, globals, yaw,
 * four slot vectors and the kernel delta, with field names that mirror DraratixMoonDrift's public
 * state. Every count is checked against a fixed value, and any mismatch or leftover byte throws
 * InvalidDataException.
 */
using System.IO;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
public static class DraratixMoonDriftReferences
{
    public sealed class Row
    {
        public bool drop;
        public float clock, previous, rate, yaw;
        public int phase, stage, mask, ended;
        public Vector3[] slots;
        public Vector3 delta;
    }
    public sealed class Case
    {
        public int bits;
        public bool air, drop;
        public Vector3 incoming;
        public Row[] rows;
    }

    public static Case[] Cases;

    public static void Load()
    {
        if (Cases != null) return;
        using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_moon_drift.bin"))))
        {
            // The header is an 8-byte ASCII tag followed by a case count that must be 24.
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWMDRF01" || r.ReadInt32() != 24)
                throw new InvalidDataException("Moon drift references");
            Cases = new Case[24];
            for (int c = 0; c < 24; c++)
            {
                Case item = Cases[c] = new Case { bits = r.ReadInt32(), air = r.ReadInt32() != 0, drop = r.ReadInt32() != 0,
                    incoming = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
                // Every case must carry exactly 120 rows.
                if (r.ReadInt32() != 120) throw new InvalidDataException("Moon drift rows");
                item.rows = new Row[120];
                for (int f = 0; f < 120; f++)
                {
                    Row k = item.rows[f] = new Row { drop = r.ReadInt32() != 0, clock = r.ReadSingle(), previous = r.ReadSingle(),
                        rate = r.ReadSingle(), phase = r.ReadInt32(), stage = r.ReadInt32(), mask = r.ReadInt32(), ended = r.ReadInt32(),
                        yaw = r.ReadSingle(), slots = new Vector3[4] };
                    // The slots are read in order 0 to 3, and then the delta follows.
                    for (int s = 0; s < 4; s++) k.slots[s] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    k.delta = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
            }
            // Reading must end exactly at the end of the stream, so a file with extra bytes is
            // rejected.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Moon drift trailing data");
        }
    }
}
}
