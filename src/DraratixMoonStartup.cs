/*
 * Loads fixed startup profiles and reference rows, picks a profile by direction, side and air
 * state, and drives a vertical-mode DraratixMoonDrift to produce a velocity in units per second.
 * The asset loader checks the file's structure as it reads. Each profile must capture exactly once
 * on its first frame and launch exactly once on its last. DraratixMoonStartup turns the profile
 * name back into the drift's bit and air flags. Its Advance splits any dt into pieces that end on
 * 60 Hz tick boundaries, sums root, carry and drift displacement over them, and steps the drift at
 * each boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
public static class DraratixMoonStartupAssets
{
    public sealed class Frame { public float time, rate; public uint[][] commands; }
    public sealed class Profile { public string name; public Frame[] frames; }
    public sealed class Row { public Vector3 slot; public float yaw; }
    public sealed class Reference { public Profile profile; public Vector3 incoming; public Row[] rows; }

    public static Profile[] Profiles;
    public static Reference[] References;

    public static void Load()
    {
        if (Profiles != null) return;
        using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_moon_startup.bin"))))
        {
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWMNST01" || r.ReadInt32() != 12)
                throw new InvalidDataException("Moon startup header");
            Profiles = new Profile[12];
            for (int i = 0; i < 12; i++)
            {
                // Name lengths must be 1 to 60 bytes, and each profile must have exactly 9 frames.
                int n = r.ReadInt32(); if (n < 1 || n > 60) throw new InvalidDataException("Moon startup name");
                Profile p = Profiles[i] = new Profile { name = System.Text.Encoding.ASCII.GetString(r.ReadBytes(n)) };
                if (r.ReadInt32() != 9) throw new InvalidDataException("Moon startup extent");
                p.frames = new Frame[9];
                int captures = 0, launch = 0;
                for (int f = 0; f < 9; f++)
                {
                    Frame x = p.frames[f] = new Frame { time = r.ReadSingle(), rate = r.ReadSingle() };
                    int c = r.ReadInt32(); if (c < 1 || c > 8) throw new InvalidDataException("Moon startup commands");
                    x.commands = new uint[c][];
                    foreach (int q in Indices(c))
                    {
                        int m = r.ReadInt32(); if (m < 2 || m > 5) throw new InvalidDataException("Moon startup args");
                        uint[] a = x.commands[q] = new uint[m];
                        for (int j = 0; j < m; j++) a[j] = r.ReadUInt32();
                        // Op 0 must have exactly two words. Every other command must target slot 4
                        // with op 1, 3, 4 or 14.
                        if (a[0] == 0)
                        {
                            if (m != 2) throw new InvalidDataException("Moon yaw args");
                        }
                        else if (a[1] != 4 || (a[0] != 1 && a[0] != 3 && a[0] != 4 && a[0] != 14))
                            throw new InvalidDataException("Moon unowned slot/op");
                        if (a[0] == 4)
                        {
                            captures++;
                            // The capture, op 4, is allowed only on frame 0.
                            if (f != 0) throw new InvalidDataException("Moon recapture");
                        }
                        if (a[0] == 1)
                        {
                            launch++;
                            // The launch, op 1, is allowed only on frame 8 and only with these
                            // five exact words.
                            if (f != 8 || m != 5 || a[2] != 0 || a[3] != 0xFFFFDCD8U || a[4] != 250)
                                throw new InvalidDataException("Moon launch overwrite");
                        }
                    }
                }
                // Each profile needs one capture, one launch, a first-frame rate of exactly 0.5,
                // and a last-frame rate within 0.00001 of 1.4.
                if (captures != 1 || launch != 1 || p.frames[0].rate != 0.5f
                    || Mathf.Abs(p.frames[8].rate - 1.4f) > 0.00001f) throw new InvalidDataException("Moon startup invariants");
            }
            if (r.ReadInt32() != 48) throw new InvalidDataException("Moon references");
            References = new Reference[48];
            for (int i = 0; i < 48; i++)
            {
                // Each reference points into Profiles by index and stores 9 rows, one per frame.
                int profile = r.ReadInt32(); if (profile < 0 || profile >= 12) throw new InvalidDataException("Moon reference index");
                Reference result = References[i] = new Reference { profile = Profiles[profile], incoming = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), rows = new Row[9] };
                for (int f = 0; f < 9; f++) result.rows[f] = new Row { slot = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), yaw = r.ReadSingle() };
            }
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Moon trailing data");
        }
    }

    private static IEnumerable<int> Indices(int n)
    {
        for (int i = 0; i < n; i++) yield return i;
    }

    public static Profile Select(string direction, float lateral, bool air)
    {
        Load();
        // For example, ("front", -0.8, true) gives "front_left_air", while a lateral of exactly
        // 0.5 counts as centred. An unknown name throws.
        string name = direction + (Mathf.Abs(lateral) > 0.5f ? (lateral < 0 ? "_left" : "_right") : "") + (air ? "_air" : "_gnd");
        Profile found = Array.Find(Profiles, x => x.name == name);
        if (found == null) throw new InvalidDataException("Moon startup profile " + name);
        return found;
    }
}

public sealed class DraratixMoonStartup
{
    public readonly DraratixMoonDrift Core;
    /// <summary>
    /// A yaw-only rotation built from the caller's forward direction, used to place every
    /// source-space vector in the world.
    /// </summary>
    private readonly Quaternion basis;
    /// <summary>
    /// The fraction of the current 60 Hz tick already consumed, kept between 0 and 1.
    /// </summary>
    private float remainder;
    public float ClipSeconds, Rate;
    public Vector3 LastCarryWritten, LastRootWritten, LastDriftWritten;

    public int Tick { get { return Core.Tick; } }
    public int Captures { get { return Core.Captures; } }
    /// <summary>
    /// True once Clock reaches 400, which at Rate 1 is four steps of 100.
    /// </summary>
    public bool Overwritten { get { return Core.Clock >= 400; } }
    public float SourceYaw { get { return Core.Yaw; } }
    /// <summary>
    /// The source yaw is negated because source x is mirrored wherever vectors are converted below.
    /// </summary>
    public Vector3 Forward { get { return basis * Quaternion.Euler(0, -SourceYaw, 0) * Vector3.forward; } }

    public Vector3 SourceSlot { get { return Core.Slot(4); } }

    public DraratixMoonStartup(DraratixMoonStartupAssets.Profile p, Vector3 incomingSource, Vector3 forward,
        Action<uint[]> animationCommand = null, Action<float> animationAdvance = null)
    {
        forward.y = 0;
        // The forward vector is flattened to the horizontal. If it is nearly zero, +z is used so
        // LookRotation gets a valid direction.
        basis = Quaternion.LookRotation(forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward);
        string n = p.name;
        // A "front" prefix gives 4 and anything else gives 8, then 16 is added for left or 32 for
        // right. For example, a non-front "_right_gnd" name gives 40.
        int bits = n.StartsWith("front") ? 4 : 8;
        if (n.Contains("_left")) bits |= 16; else if (n.Contains("_right")) bits |= 32;
        // The drift always runs in vertical mode with a 1.3 s clip, and it starts grounded exactly
        // when the name does not end in "_air".
        Core = new DraratixMoonDrift(bits, n.EndsWith("_air"), incomingSource, 1.3f, true, !n.EndsWith("_air"), animationCommand, animationAdvance);
        Rate = Core.Rate;
    }

    public Vector3 Advance(float dt, DraratixOriginalMotion.Profile root, float scale, float unusedLaterRate)
    {
        // A dt of zero or less returns zero without stepping the drift.
        if (dt <= 0) return Vector3.zero;
        float remaining = dt; Vector3 rootDelta = Vector3.zero, carryDelta = Vector3.zero, driftDelta = Vector3.zero;
        while (remaining > 0.0000001f)
        {
            // The piece never crosses a tick boundary. With remainder 0.25, h is at most 0.75/60
            // s.
            float h = Mathf.Min(remaining, (1f - remainder) / 60f);
            // Clip seconds at the start and end of this piece: Clock plus the consumed share of
            // this tick's 100 * Rate advance, divided by 6000.
            float rawA = (Core.Clock + 100f * Core.Rate * remainder) / 6000f;
            float rawB = (Core.Clock + 100f * Core.Rate * (float)(remainder + h * 60f)) / 6000f;
            // The root displacement is the difference between the two samples, each clamped to the
            // last key time. X is mirrored, then the vector is rotated by source yaw and basis and
            // scaled.
            if (root != null) { float end=root.times[root.times.Length-1]; rootDelta += basis * Quaternion.Euler(0, -SourceYaw, 0) * new Vector3(-(root.Sample(Mathf.Min(rawB,end))-root.Sample(Mathf.Min(rawA,end))).x,(root.Sample(Mathf.Min(rawB,end))-root.Sample(Mathf.Min(rawA,end))).y,(root.Sample(Mathf.Min(rawB,end))-root.Sample(Mathf.Min(rawA,end))).z) * (scale * DraratixMoonVerticalAssets.RootScale); }
            // Slot 4 holds a per-tick velocity, so multiplying by 60 * h takes this piece's share
            // of a tick. X is mirrored as for root motion.
            Vector3 s = SourceSlot; carryDelta += basis * new Vector3(-s.x, s.y, s.z) * (scale * 60f * h);
            Vector3 k = Core.KernelDelta; driftDelta += basis * new Vector3(-k.x, k.y, k.z) * (scale * 60f * h);
            remaining -= h; remainder += h * 60f;
            // The 0.99999 threshold absorbs float error so a boundary is not missed. Any tiny
            // excess is dropped rather than carried into the next tick.
            if (remainder >= 0.99999f) { remainder = 0; Core.Step(); }
        }
        // ClipSeconds includes the partial tick, and it is clamped to the root clip's length when
        // one is given.
        ClipSeconds = (Core.Clock + 100f * Core.Rate * remainder) / 6000f;
        if (root!=null) ClipSeconds=Mathf.Min(ClipSeconds,root.times[root.times.Length-1]);
        Rate = Core.Rate;
        // Dividing by dt turns the summed displacements into velocities per second.
        LastRootWritten = rootDelta / dt; LastCarryWritten = carryDelta / dt; LastDriftWritten = driftDelta / dt;
        return LastRootWritten + LastCarryWritten + LastDriftWritten;
    }
}
}
