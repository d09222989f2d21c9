/*
 * Runs a script VM to produce player poses and a release velocity, after choosing a writable
 * diagnostics folder. The VM answers the script's world syscalls with fixed replies or with stored
 * tables. Initialize keeps the first candidate folder where a probe file can be both written and
 * deleted. Both sources load DraratixNIStageAssets, build an OriginalMscTasks over its Program and
 * seed the same globals. They route syscalls through a World method that throws on any request it
 * does not recognize. The release source reads the Tables that a freshly built pose source has
 * filled during its setup runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EvsaVel.Stage3Preview;

public static class DraratixRuntimeFiles
{
    public static bool Quitting;
    /// <summary>
    /// This stays false once Quitting is set, without asking the sound engine.
    /// </summary>
    public static bool NativeAudioAvailable => !Quitting && AkSoundEngine.IsInitialized();
    public static string PluginRoot, EvidenceDirectory, Root;

    public static void Initialize(string root)
    {
        Root = Path.GetFullPath(root);
        string[] candidates =
        [
            Path.Combine(Root, "playable_evidence"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvsaVel", "Logs"),
            Path.Combine(Path.GetTempPath(), "EvsaVel", "Logs")
        ];
        // Candidates are tried in order, and the break keeps the first that passes. The probe has
        // a random name so it cannot clash with an existing file. If a candidate fails, the loop
        // logs a warning and moves to the next one.
        foreach (string directory in candidates)
            try
            {
                Directory.CreateDirectory(directory);
                string probe = Path.Combine(directory, "write_probe_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                EvidenceDirectory = directory;
                break;
            }
            catch (Exception error)
            {
                Debug.LogWarning($"[EvsaVel] Diagnostic folder unavailable: {directory} {error.Message}");
            }
        if (EvidenceDirectory == null) Debug.LogWarning("[EvsaVel] Diagnostics disabled; model loading will continue.");
    }

    /// <summary>
    /// When no folder passed the probe, outputDirectory is null here.
    /// </summary>
    public static Settings PlayableSettings(bool assist) => new()
    {
        dataPath = assist ? "original_assist.bin" : "stage3_preview.bin",
        outputDirectory = EvidenceDirectory, startupDelaySeconds = 0, imageSize = 960
    };

    /// <summary>
    /// Without a diagnostics folder, paths resolve into the system temp directory.
    /// </summary>
    public static string EvidencePath(string name) => Path.Combine(EvidenceDirectory ?? Path.GetTempPath(), name);
}

/// <summary>Generic-player pose source driven by the original script.</summary>
public sealed class DraratixCommonPoseSource
{
    public readonly OriginalMscTasks VM;
    public Func<uint[], uint> Animation;
    /// <summary>
    /// State -1 means no state has been entered, -2 selects the entry pair 50/52, and -3 marks
    /// death.
    /// </summary>
    public int State = -1, Tick, Requests;
    public uint LastPose;
    public uint[] LastBind;
    public bool Death, DeathLoop;

    public DraratixCommonPoseSource(Func<uint[], uint> animation)
    {
        Animation = animation;
        DraratixNIStageAssets.Load();
        VM = new OriginalMscTasks(DraratixNIStageAssets.Program, 9);
        VM.WorldSyscall = World;
        // The setup entries run in this order before the globals below are written.
        foreach (int setup in new[] { 1021, 1022, 846 }) Run(setup);
        VM.Globals[21] = unchecked((int)0xbe340172);
        VM.Globals[180] = VM.Globals[284] = VM.Globals[466] = 100;
        VM.Globals[44] = -1;
    }

    private void Run(int function, params uint[] args)
    {
        VM.Bind(2, VM.Program.Entries[function], args);
        VM.Step(2);
    }
    /// <summary>
    /// Heading 60 gives 6000, 6000 and bucket 1, heading -60 gives bucket 3, and heading -150 gives
    /// bucket 2 because its magnitude exceeds 135.
    /// </summary>
    public void Inputs(bool air, float heading)
    {
        VM.Globals[25] = air ? 0x1000000 : 0;
        VM.Globals[273] = (int)(heading * 100);
        VM.Globals[274] = (int)(Math.Abs(heading) * 100);
        VM.Globals[275] = Math.Abs(heading) > 135 ? 2 : heading > 45 ? 1 : heading < -45 ? 3 : 0;
    }
    /// <summary>
    /// Enter clears global 246, so this reports completion of the current state only.
    /// </summary>
    public bool Complete => VM.Globals[246] != 0;
    public void Enter(int state)
    {
        State = state; Tick = 0; Death = false; VM.Globals[246] = 0;
        if (state == -2) Run(50); else Run(71, (uint)state);
    }
    public void EnterDeath()
    {
        Death = true; DeathLoop = false; State = -3; Tick = 0;
        VM.Globals[593] = VM.Globals[558] = 306; VM.Globals[597] = 1; VM.Globals[25] = 0x1000000;
        Run(697);
    }
    public void Step()
    {
        Tick++;
        // In death, the code polls Animation until it returns nonzero, then runs entry 698 once.
        // After that, Step only advances Tick.
        if (Death) { if (!DeathLoop && Animation(new uint[] { 7, 0xc0487b12 }) != 0) { Run(698); DeathLoop = true; } }
        else if (State == -2) Run(52); else Run(74);
    }
    private uint World(int sid, uint[] a)
    {
        // Subcall 0x10001 writes under syscall 1 and reads under syscall 0. A key that was never
        // written reads as 0.
        if (sid == 1 && a.Length == 4 && a[0] == 0x10001)
        {
            Tables[Key(a[1], a[2])] = a[3];
            return 0;
        }
        if (sid == 0 && a.Length == 3 && a[0] == 0x10001)
            return Tables.TryGetValue(Key(a[1], a[2]), out uint stored) ? stored : 0;
        if (sid == 0 && a.Length == 2 && a[0] == 0xb0004 && a[1] == 1) return 0;
        if (sid == 2 && a.Length == 1 && a[0] == 3) return 2;
        if (sid == 75 && a.Length == 1 && a[0] == 1) return 0xc0487b12;
        if (sid == 71)
        {
            // Subcommand 2 records the requested pose from a[2] and keeps a copy of the arguments.
            // Subcommands 16–18 are answered 0 without calling Animation.
            if (a[0] == 2) { LastPose = a[2]; LastBind = (uint[])a.Clone(); Requests++; }
            return a[0] is 16 or 17 or 18 ? 0 : Animation(a);
        }
        if (sid is 70 or 1 or 74 or 78 or 79 or 81 or 83 or 85 or 88) return 0;
        if (Death && sid == 0 && a.Length == 1 && a[0] == 0xd0000) return 0;
        if (Death && sid == 0 && a.Length == 1 && a[0] == 0x50002) return 0;
        throw new InvalidDataException("Unprovided common pose SYS " + sid + " / " + string.Join(",", Array.ConvertAll(a, v => v.ToString("X"))));
    }
    public readonly Dictionary<ulong, uint> Tables = new();
    /// <summary>
    /// The bank fills the high 32 bits, so bank 1, index 5 gives 0x100000005.
    /// </summary>
    private static ulong Key(uint bank, uint index) => ((ulong)bank << 32) | index;
}

public static class DraratixNativeClockBinding
{
    public static void Bind(OriginalClockController c, int clip, float duration, float frame, int blend, bool loop = false)
    {
        // A non-negative frame is handed straight to the controller's own Bind.
        if (frame >= 0) { c.Bind(clip, duration, frame, blend, 0, loop); return; }
        // The previous slot is read before Select, so it names the clip that was active until now.
        int previous = c.Pool.Active.Count == 0 ? -1 : c.Pool.Active[c.Pool.Active.Count - 1];
        int slot = c.Pool.Select(blend, 0);
        var current = c.Clocks[slot];
        current.Clip = clip; current.Duration = duration; current.Loop = loop; current.Time = frame * 0.016666668f;
        // This is the number of frames that elapsed in the last update.
        float steps = c.Rate * c.LastDelta;
        if (previous >= 0)
        {
            var before = c.Clocks[previous];
            // Example: with a previous Time of 0.5 s, 1 step and a duration of 0.4, calc is 29 and
            // fraction is 0. The end frame is (0.4+1/60)*60-1 = 24, so overshoot is 5.
            float calc = before.Time * 60 - steps, fraction = calc - Truncate(calc), overshoot = calc - ((before.Duration + 0.016666668f) * 60 - 1);
            // The overshoot is folded modulo steps, kept non-negative, and its whole part is added
            // to the start frame.
            if (overshoot > 0) { float r = overshoot % steps; frame += Truncate(r + (r < 0 ? steps : 0)); }
            frame += fraction;
            frame += steps - 1;
            // Frames below -1 are clamped to -1.
            if (frame < -1.0001f) frame = -1;
        }
        // A still-negative frame advances the blend by frame+1. Otherwise it advances by the
        // per-delta blend rate.
        c.Pool.Advance(frame < 0 ? frame + 1 : c.LastDelta * c.BlendRate);
        float seconds = frame * 0.016666668f;
        // Looping clips restart at 0 when they have zero length or run past the end. Non-looping
        // clips clamp to the duration.
        current.Time = loop ? (duration < 1e-6f || seconds > duration + 1e-4f ? 0 : seconds) : Math.Min(seconds, duration);
        c.PreviousFrame = frame - steps; c.BindingFlag = true;
    }
    /// <summary>
    /// NaN and out-of-range values map to int.MinValue instead of an undefined cast.
    /// </summary>
    private static int Truncate(float v) => float.IsNaN(v) || v >= 2147483648f || v < -2147483648f ? int.MinValue : (int)v;
}

public sealed class DraratixBDReleaseSource
{
    public readonly OriginalMscTasks VM;
    public readonly OriginalSceneVelocity Slots = new();
    private readonly Dictionary<ulong, uint> tables;
    /// <summary>
    /// Captures and Scales count only the syscall 70 patterns that are forwarded to Slots.
    /// </summary>
    public int Tick, Captures, Scales;
    public bool PoseComplete;
    public bool Ready => VM.Globals[12] != 0;
    /// <summary>
    /// The velocity is read from vector slot 4 of Slots.
    /// </summary>
    public Vector3 Velocity => new(Slots.Vectors[4][0], Slots.Vectors[4][1], Slots.Vectors[4][2]);

    public DraratixBDReleaseSource(Vector3 incoming)
    {
        DraratixNIStageAssets.Load();
        VM = new OriginalMscTasks(DraratixNIStageAssets.Program, 9);
        VM.WorldSyscall = World;
        tables = new DraratixCommonPoseSource(_ => 0).Tables;
        VM.Globals[21] = unchecked((int)0xbe340172); VM.Globals[25] = 0x1000000;
        VM.Globals[180] = VM.Globals[284] = VM.Globals[466] = 100; VM.Globals[44] = -1;
        // The incoming vector seeds the environment vector that Slots uses.
        Slots.EnvironmentWorld[0] = incoming.x; Slots.EnvironmentWorld[1] = incoming.y; Slots.EnvironmentWorld[2] = incoming.z;
    }
    /// <summary>
    /// Enter binds entry 451 on task 0 and must run before Step.
    /// </summary>
    public void Enter() { VM.Bind(0, VM.Program.Entries[451]); VM.Step(0); }
    public void Step(bool complete)
    {
        // Global 246 is the same flag that the pose source's Complete reads, so pose completion
        // can be fed in here.
        Tick++; PoseComplete = complete; VM.Globals[246] = complete ? 1 : 0; VM.Step(0);
    }
    private static bool Same(uint[] a, params uint[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }
    private uint World(int sid, uint[] a)
    {
        if (sid == 0)
        {
            if (a.Length == 3 && a[0] == 0x10001)
                return tables.TryGetValue(((ulong)a[1] << 32) | a[2], out uint v) ? v : 0;
            if (Same(a, 0x40005)) return 0;
            if (Same(a, 0x100000, 100)) return 100;
        }
        if (sid == 75) { if (Same(a, 1)) return 0xc0487b12; }
        if (sid == 70)
        {
            // Only these exact argument lists reach Slots. Any other motion request throws.
            if (a[0] == 4 && Same(a, 4, 4, 100)) { Captures++; return Slots.Syscall(a); }
            if (a[0] == 3 && Same(a, 3, 4, 99, 100, 99)) { Scales++; return Slots.Syscall(a); }
            if (Same(a, 10, 50)) return 0;
            throw new InvalidDataException("Unprovided BD release motion " + a[0]);
        }
        if (sid == 71)
        {
            // Subcommand 7 reports the completion flag passed to the latest Step.
            if (a[0] == 7) return (uint)(PoseComplete ? 1 : 0);
            if (a[0] is 2 or 3 or 4 or 5 or 16 or 17 or 18) return 0;
        }
        if (sid is 74 or 76 or 79 or 83 or 88) return 0;
        if (sid == 1 && (a[0] == 0x30001 || a[0] == 0x10000)) return 0;
        // The error lists the unanswered syscall and its arguments in hex.
        throw new InvalidDataException("Unprovided BD release SYS " + sid + "/" + string.Join(",", Array.ConvertAll(a, v => v.ToString("X"))));
    }
}
