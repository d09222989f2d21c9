/*
 * Loads weapon-carry profiles, each a list of per-tick slot commands, and replays one into an
 * OriginalSceneVelocity to yield a horizontal carry velocity. The loader checks every count and
 * requires each command to target slot 4 with op 3, 4 or 14. It also requires a single capture on
 * frame 0. Profiles are kept both by name and in file order, and the references use the file order
 * as their index. DraratixWeaponCarry applies frame 0 when it is built. Its Advance integrates the
 * slot-4 velocity over pieces bounded by 60 Hz ticks and applies a frame at each boundary, picked
 * by a fractional counter driven by the timeline rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
public static class DraratixWeaponCarryAssets
{
    public sealed class Profile
    {
        public string name;
        public uint[][][] frames; // tick -> command -> argv
    }
    public sealed class Reference { public Profile profile; public Vector3 incoming; public Vector3[] rows; }

    /// <summary>
    /// Dictionary.Add throws on a duplicate profile name, so names in the file must be unique.
    /// </summary>
    public static readonly Dictionary<string, Profile> Profiles = new Dictionary<string, Profile>();
    public static Reference[] References;

    public static void Load()
    {
        // References is assigned last and serves as the loaded flag.
        if (References != null) return;
        using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_weapon_carry.bin"))))
        {
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWWCAR01") throw new InvalidDataException("Weapon carry magic");
            int profiles = r.ReadInt32(); if (profiles != 18) throw new InvalidDataException("Weapon carry profiles");
            Profile[] ordered = new Profile[profiles];
            for (int p = 0; p < profiles; p++)
            {
                int n = r.ReadInt32(); if (n < 1 || n > 80) throw new InvalidDataException("Weapon carry name");
                Profile profile = new Profile { name = System.Text.Encoding.ASCII.GetString(r.ReadBytes(n)) };
                int frameCount = r.ReadInt32(); if (frameCount < 1 || frameCount > 500) throw new InvalidDataException("Weapon carry frame count");
                profile.frames = new uint[frameCount][][];
                int captures = 0;
                for (int f = 0; f < frameCount; f++)
                {
                    // A frame may hold zero commands; on that tick nothing is applied.
                    int ops = r.ReadInt32(); if (ops < 0 || ops > 8) throw new InvalidDataException("Weapon carry command count");
                    profile.frames[f] = new uint[ops][];
                    for (int i = 0; i < ops; i++)
                    {
                        int c = r.ReadInt32(); if (c < 3 || c > 6) throw new InvalidDataException("Weapon carry argument count");
                        uint[] a = profile.frames[f][i] = new uint[c];
                        for (int j = 0; j < c; j++) a[j] = r.ReadUInt32();
                        // Unlike the startup profiles, op 1 is not allowed here. Every command
                        // must hit slot 4 with op 3, 4 or 14.
                        if (a[1] != 4 || (a[0] != 3 && a[0] != 4 && a[0] != 14)) throw new InvalidDataException("Weapon carry slot/opcode");
                        if (a[0] == 4) { captures++; if (f != 0) throw new InvalidDataException("Unexpected weapon carry recapture"); }
                    }
                }
                if (captures != 1) throw new InvalidDataException("Weapon carry capture count");
                ordered[p] = profile; Profiles.Add(profile.name, profile);
            }
            int refs = r.ReadInt32(); if (refs != 72) throw new InvalidDataException("Weapon carry references");
            References = new Reference[refs];
            for (int rix = 0; rix < refs; rix++)
            {
                int pi = r.ReadInt32(); if (pi < 0 || pi >= profiles) throw new InvalidDataException("Weapon carry reference index");
                // The reference index refers to file order, which is why the loader keeps the
                // ordered array alongside the dictionary.
                Reference rr = new Reference { profile = ordered[pi], incoming = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) };
                // Each reference must hold exactly one row per profile frame.
                int count = r.ReadInt32(); if (count != rr.profile.frames.Length) throw new InvalidDataException("Weapon carry reference length");
                rr.rows = new Vector3[count];
                for (int i = 0; i < count; i++) rr.rows[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                References[rix] = rr;
            }
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Weapon carry trailing data");
        }
    }
}

public sealed class DraratixWeaponCarry
{
    public int Tick { get; private set; }
    public int Captures { get; private set; }
    public Vector3 SourceVelocity { get { float[] v = slots.Vectors[4]; return new Vector3(v[0], v[1], v[2]); } }
    /// <summary>
    /// The vertical part is dropped and the horizontal part is scaled by a fixed factor.
    /// </summary>
    public Vector3 Velocity { get { Vector3 v = SourceVelocity; v.y = 0; return v * 7.9011316f; } }

    private readonly DraratixWeaponCarryAssets.Profile profile;
    private readonly OriginalSceneVelocity slots = new OriginalSceneVelocity();
    private float remainder;
    /// <summary>
    /// The fractional frame position, kept in double so rate steps such as 0.1 accumulate without
    /// drifting.
    /// </summary>
    private double profileTick;

    public DraratixWeaponCarry(DraratixWeaponCarryAssets.Profile p, Vector3 incomingSource)
    {
        profile = p;
        slots.EnvironmentWorld[0] = incomingSource.x;
        slots.EnvironmentWorld[1] = incomingSource.y;
        slots.EnvironmentWorld[2] = incomingSource.z;
        // Frame 0, which holds the capture, runs immediately, so Captures is 1 before the first
        // Advance.
        Apply(0);
    }

    private void Apply(int tick)
    {
        // Past the last frame nothing is applied, and the slots keep their last velocity.
        if (tick >= profile.frames.Length) return;
        foreach (uint[] c in profile.frames[tick])
        {
            slots.Syscall(c);
            if (c[0] == 4) Captures++;
        }
    }

    // dt is physics time.
    public Vector3 Advance(float dt, float timelineRate = 1f)
    {
        if (dt <= 0) return Vector3.zero;
        float remaining = dt; Vector3 result = Vector3.zero;
        while (remaining > 0.000001f)
        {
            float h = Mathf.Min(remaining, (1f - remainder) / 60f);
            // This piece uses the velocity from before the boundary frame below is applied.
            result += Velocity * h;
            remaining -= h; remainder += h * 60f;
            if (remainder >= 0.99999f)
            {
                remainder = 0; Tick++;
                // Keep the fractional profile tick rather than rounding at
                // each tick.
                profileTick += Math.Max(0.1, timelineRate);
                // Frame 0 is never reapplied. At rate 0.5 the counter reads 0.5, 1.0, 1.5 and 2.0,
                // which applies frames 1, 1, 1 and 2. At rate 2 it applies 2, 4 and 6, skipping
                // the odd frames.
                int locked = Math.Max(1, (int)Math.Floor(profileTick + 1e-7));
                Apply(locked);
            }
        }
        // The result is the average velocity over dt, not a displacement.
        return result / dt;
    }
}
}
