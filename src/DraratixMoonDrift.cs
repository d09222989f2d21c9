/*
 * Runs a bytecode task program in an OriginalMscTasks VM and answers its system calls by writing
 * velocity slots, forwarding animation commands and reporting clip time. The constructor loads the
 * stage assets, seeds VM globals, binds entry 970 to task 3 and runs one step. Each later Step
 * advances a clock by 100 per tick scaled by Rate, passes any pending drop as a global, steps task
 * 3 again, and then applies friction and optional vertical gravity to the slots. World is the
 * handler the VM calls back during a step, so it reads the Clock, Previous, Rate and Grounded
 * values set just before that step. Any syscall or op it does not know throws InvalidDataException
 * instead of returning a default.
 */
using System;
using System.IO;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
// Original MSC Moon battle task 3.
public sealed class DraratixMoonDrift
{
    /// <summary>
    /// Its Globals array is the state shared with the task: the constructor and Step write it, and
    /// Phase, Stage, Mask and Ended read it.
    /// </summary>
    public readonly OriginalMscTasks VM;
    /// <summary>
    /// Built from the same program; it answers the SYS 0 queries whose first word is 65537.
    /// </summary>
    private readonly OriginalBattleTables tables;
    private readonly float duration;
    private readonly bool vertical;
    public System.Action<uint[]> AnimationCommand;
    public System.Action<float> AnimationAdvance;
    public readonly OriginalSceneVelocity Slots = new OriginalSceneVelocity();
    /// <summary>
    /// Per-component state carried between OriginalFriction.Advance calls on slot 3, one entry for
    /// each of the slot's four floats.
    /// </summary>
    private readonly float[] frictionPrevious = new float[4];
    public float Rate = 1f;
    public int Tick, Captures, DropBinds, GravityRequests;
    /// <summary>
    /// Clock runs at 6000 units per clip second, so 100 per tick at Rate 1 is one sixtieth of a
    /// second. Previous holds the value from before the latest advance so op 15 can detect a
    /// crossing.
    /// </summary>
    public float Clock, Previous;
    public uint Pose;
    public bool Grounded;
    public bool DropPending, LandingRequested;

    public int Phase { get { return VM.Globals[192]; } }
    public int Stage { get { return VM.Globals[248]; } }
    public int Mask { get { return VM.Globals[157]; } }
    public bool Ended { get { return VM.Globals[186] != 0; } }
    /// <summary>
    /// Heading of the world matrix's third column in degrees, taken from its x and z terms: facing
    /// +z gives 0 and facing +x gives 90.
    /// </summary>
    public float Yaw { get { return Mathf.Atan2(Slots.World[0,2], Slots.World[2,2]) * Mathf.Rad2Deg; } }

    public Vector3 Slot(int i)
    {
        float[] v = Slots.Vectors[i];
        return new Vector3(v[0], v[1], v[2]);
    }

    /// <summary>
    /// Slot 1 is stored in local space and rotated here, while slots 2 and 3 are already in world
    /// space (see ops 1 and 2 in World) and are added as they are.
    /// </summary>
    public Vector3 KernelDelta { get { return Slots.World.MultiplyVector(Slot(1)) + Slot(2) + Slot(3); } }

    public DraratixMoonDrift(int bits, bool air, Vector3 incoming, float clipDuration = 1.3f,
        bool sourceVertical = false, bool initialGrounded = false, Action<uint[]> animationCommand = null,
        Action<float> animationAdvance = null)
    {
        AnimationCommand = animationCommand;
        AnimationAdvance = animationAdvance;
        duration = clipDuration; vertical = sourceVertical; Grounded = initialGrounded;
        if (vertical)
        {
            DraratixMoonVerticalAssets.Load();
            Slots.Gravity = DraratixMoonVerticalAssets.Gravity;
            Slots.Minimum = DraratixMoonVerticalAssets.Minimum;
            Slots.Maximum = DraratixMoonVerticalAssets.Maximum;
        }
        DraratixNIStageAssets.Load();
        VM = new OriginalMscTasks(DraratixNIStageAssets.Program, 9);
        tables = new OriginalBattleTables(VM.Program);
        VM.WorldSyscall = World;
        // The value stored at global 0x15 is the same one World returns for SYS 75 with the single
        // argument 1.
        VM.Globals[0x15] = unchecked((int)0xC1CF2D92);
        foreach (int i in new[] { 0x11C, 0x1D2, 0x1CE, 0x1CF }) VM.Globals[i] = 100;
        VM.Globals[0x2C] = -1;
        // Only the air flag selects this global's value: 0x01000000 when airborne, 0 otherwise.
        VM.Globals[0x19] = air ? 0x01000000 : 0;
        VM.Globals[0xB5] = VM.Globals[0x5E] = bits; VM.Globals[0xDC] = VM.Globals[0xDD] = 20;
        Slots.EnvironmentWorld[0] = incoming.x; Slots.EnvironmentWorld[1] = incoming.y; Slots.EnvironmentWorld[2] = incoming.z;
        // The first step runs here so the slots already hold the task's startup writes before any
        // caller Step. Friction follows that step, as it follows every later one.
        VM.Bind(3, VM.Program.Entries[970]);
        VM.Step(new int[] { 3 }); UpdateFriction();
    }

    private void UpdateFriction()
    {
        OriginalFriction.Advance(Slots.Vectors[3], frictionPrevious, 1f);
        // Gravity runs after friction and only in vertical mode, using Grounded as it stands at
        // that moment.
        if (vertical) DraratixMoonVerticalAssets.AdvanceGravity(Slots, Grounded);
    }

    public void Step()
    {
        // Once global 186 is nonzero, Step stops advancing the clock, counters and VM entirely.
        if (Ended) return;
        if (AnimationAdvance != null) AnimationAdvance(1f);
        // At Rate 1.4 the clock gains 140 per tick, and Previous keeps the old value for op 15.
        Tick++; Previous = Clock; Clock += 100f * Rate;
        // A drop reaches the task for exactly one step: the global is 0x80 during that step and
        // the flag is cleared before the next.
        VM.Globals[0x36] = DropPending ? 0x80 : 0;
        DropPending = false;
        VM.Step(new int[] { 3 }); UpdateFriction();
    }

    private static bool Same(uint[] a, params uint[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    private uint TimeQuery()
    {
        // The time is clamped so the task never reads past the clip end. With a 1.3 s clip the cap
        // is 7800, and a Clock of 123.5 rounds to 124.
        return (uint)Math.Round(Math.Min(Clock, duration * 6000f), MidpointRounding.AwayFromZero);
    }

    private uint World(int sid, uint[] a)
    {
        if (sid == 75 && Same(a, 1)) return 0xC1CF2D92;
        if (sid == 75 && (Same(a, 3) || Same(a, 2, 0xBF031191, 0x55C05E70, 0x4094B0F4))) return 0;
        if (sid == 0)
        {
            // 65537 equals 0x00010001, the only opcode OriginalBattleTables.Query accepts. An
            // unregistered bank and index throws there.
            if (a.Length == 3 && a[0] == 65537) return tables.Query(a);
            if (Same(a, 196608)) return (uint)(Grounded ? 0 : 1);
            if (Same(a, 327682)) return (uint)(Grounded ? 1 : 0);
            if (Same(a, 262147, 6)) return 10000;
            if (Same(a, 262144, 5) || Same(a, 262145, 5) || Same(a, 393229)
                || Same(a, 983040u, 7) || Same(a, 262144, 1) || Same(a, 262146, 6) || Same(a, 196608)
                || (a.Length == 3 && a[0] == 65536 && a[1] == 0)) return 0;
        }
        if (sid == 1 && (Same(a, 196609, 0) || Same(a, 196609, 1) || Same(a, 65536u, 0, 0x42, 0))) return 0;
        if (sid == 72 && (a[0] == 3 || a[0] == 9
            || a[0] == 10 || a[0] == 14)) return 0;
        // Ops 2 through 5 go to the listener as a clone, so a listener that keeps or edits the
        // array does not touch the VM's argument list.
        if (sid == 0x47)
        {
            if (a[0] == 2 || a[0] == 3 || a[0] == 4 || a[0] == 5)
                if (AnimationCommand != null) AnimationCommand((uint[])a.Clone());
            if (a[0] == 2)
            {
                // Any pose other than this one stops the drift path by setting LandingRequested,
                // and leaves clock and rate unchanged.
                if (a[2] != 0x858D5631U) { LandingRequested = true; return 0; }
                if (a[4] == 6000) DropBinds++;
                // a[4] is the start time in clock units and a[3] is a percentage, so 140 gives
                // Rate 1.4. Setting Clock and Previous together means op 15 sees no crossing on
                // the jump.
                Pose = a[2]; Clock = Previous = a[4]; Rate = a[3] * 0.01f;
                return 0;
            }
            if (a[0] == 5) { Rate = a[2] * 0.01f; return 0; }
            if (a[0] == 0) return TimeQuery();
            // This is the clip length plus one tick: for 1.3 s it is (1.3 + 1/60) * 6000 = 7900.
            if (a[0] == 1) return (uint)Math.Round((duration + 1f / 60f) * 6000f, MidpointRounding.AwayFromZero);
            if (a[0] == 15)
            {
                uint n = a[2] - 1;
                // True only when n lies in the range (Previous, Clock]. For example, a[2] = 201
                // gives n = 200, which is true on the step that moves Clock from 100 to 200 and
                // false on the next.
                return (Previous < (float)n && (float)n <= Clock) ? 1u : 0u;
            }
            if (a[0] == 3 || a[0] == 4 || a[0] == 7 || a[0] == 16 || a[0] == 17 || a[0] == 18) return 0;
        }
        if (sid == 0x46)
        {
            int op = (int)a[0];
            // Op 1 replaces the slot's xyz and op 2 adds to it. Either way only slots 1 to 4 with
            // exactly five words are accepted.
            if (op == 1 || op == 2)
            {
                int d = (int)a[1];
                if ((d != 1 && d != 2 && d != 3 && d != 4) || a.Length != 5)
                {
                    throw new InvalidDataException("Moon unowned vector");
                }
                // Angles and speed arrive in hundredths and are read as signed ints. Yaw 9000 with
                // pitch 0 points along +x. A pitch of -9000 points straight up, because y is
                // negated.
                float yaw = (int)a[2] * 0.01f * Mathf.Deg2Rad, pitch = (int)a[3] * 0.01f * Mathf.Deg2Rad, speed = (int)a[4] * 0.01f;
                Vector3 v = new Vector3((float)(Math.Sin(yaw) * Math.Cos(pitch)) * speed,
                                        -(float)Math.Sin(pitch) * speed,
                                        (float)(Math.Cos(yaw) * Math.Cos(pitch)) * speed);
                // Only slot 1 stays in local space; the other slots are rotated into world space
                // before the write.
                if (d != 1) v = Slots.World.MultiplyVector(v);
                var s = Slots.Vectors[d];
                for (int i = 0; i < 3; i++) s[i] = op == 1 ? v[i] : s[i] + v[i];
                s[3] = 0; return 0;
            }
            if (op == 0 || op == 3 || op == 4 || op == 14)
            {
                // Captures counts op 4 before the shared slot handler runs it.
                if (op == 4) Captures++;
                return Slots.Syscall(a);
            }
            if (op == 10 && Same(a, 10, 80))
            {
                GravityRequests++;
                // The argument is a percentage, so 80 scales the vertical gravity to 0.8. Outside
                // vertical mode only the counter changes.
                if (vertical) Slots.Gravity = DraratixMoonVerticalAssets.Gravity * a[1] * 0.01f;
                return 0;
            }
            if (op == 9 && Same(a, 9, 2))
                return 0;
            throw new InvalidDataException("Unported Moon drift op " + op);
        }
        if (sid == 74 || sid == 76 || sid == 79 || sid == 83 || sid == 88) return 0;
        throw new InvalidDataException("Unprovided Moon SYS " + sid + "/" + string.Join(",", Array.ConvertAll(a, x => x.ToString("X"))));
    }
}
}
