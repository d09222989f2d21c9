/*
 * Runs a combat script in an OriginalMscMachine and answers its outside calls from the state kept
 * here. The constructor loads the assets, seeds three globals and routes every function index that
 * is neither in Core nor a callback range to Boundary, and every syscall to World. Enter picks a
 * callback, clears the result globals and runs it. Each Step moves animation time forward by
 * Rate/60 seconds and reruns the same callback. Animation syscalls set Clip, TimeSeconds and Rate,
 * and hit syscalls fill DirectHits. Any call not matched here throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvsaVel.Stage3Preview
{
public sealed class DraratixAssistSource
{
    /// <summary>
    /// Function indices the VM executes itself. Any index missing here that is also outside the
    /// callback ranges is treated as a boundary.
    /// </summary>
    static readonly HashSet<int> Core = new HashSet<int>
    {
        91,96,112,117,118,150,151,240,289,300,311,312,313,314,534,536,539,540,542,543,544,
        545,546,547,550,583,914,954,955,956
    };
    /// <summary>
    /// Boundary functions whose calls are accepted and ignored.
    /// </summary>
    static readonly HashSet<int> OutputOnly = new HashSet<int> { 541, 953 };
    /// <summary>
    /// Time advances by Rate/60 seconds per Step, so 0.5 takes two Steps per 60 Hz frame.
    /// </summary>
    public float Rate = 1f;
    public OriginalMscMachine VM;
    public float TimeSeconds;
    /// <summary>
    /// Value of TimeSeconds*60 taken before the latest advance, which FrameGate uses as the start
    /// of the interval.
    /// </summary>
    public float PreviousFrame;
    public int Callback;
    public int Ticks;
    public int PauseTicks;
    public int GrabRequests;
    /// <summary>
    /// First argument of the most recent call to function 0x53.
    /// </summary>
    public uint ForcedAction;
    public bool Held;
    public bool ProofMode;
    public Action<uint[]> EffectCommand;
    public Action<uint[]> AnimationCommand;
    public Action<float> AnimationAdvance;
    /// <summary>
    /// Cleared at the start of every Run, so it lists only the hits from the latest callback run.
    /// </summary>
    public readonly List<uint> DirectHits = new List<uint>();
    public Action<uint> DirectDamage;
    public DraratixAssistSource(Func<string, float> duration)
    {
        DraratixAssistSourceAssets.Load(); Duration = duration;
        VM = new OriginalMscMachine(DraratixAssistSourceAssets.Combat);
        VM.Globals[0x15] = 1; VM.Globals[0x11a] = 100; VM.Globals[0x1d0] = 100;
        VM.IsBoundary = i => !Core.Contains(i) && !IsCallback(i);
        VM.Boundary = Boundary; VM.Syscall = World;
    }
    static bool IsCallback(int i) { return (i >= 0x395 && i <= 0x399) || (i >= 0x3A7 && i <= 0x3A9) || (i >= 0x3AC && i <= 0x3AF); }
    int? Boundary(int i, uint[] a)
    {
        uint function = VM.Program.Entries[i];
        // Function 0x53 is handled by index rather than by entry address, and it only records its
        // argument.
        if(i == 0x53) { ForcedAction = a[0]; return null; }
        if(OutputOnly.Contains(i)) return null;
        if(function==0xED4A||function==0x99A6||function==0xD8E0||function==0x7AA8||function==0x802E||function==0x8588||function==0x8606) return null;
        // Reports whether the current Clip has played out at TimeSeconds.
        if(function==0x679E) return (int)OriginalSceneClockQueries.Finished(Duration(Clip), TimeSeconds, true);
        throw new InvalidDataException("Unprovided assist function " + i + " / " + function.ToString("X"));
    }
    uint World(int sid, uint[] a)
    {
        if(sid==0x02 && a.Length==1 && a[0]==0x03) return 0x03;
        if(sid==0x4b && a.Length==1 && a[0]==1) return 1;
        if(sid==0x4b && a.Length==3 && (a[0]==6 || a[0]==0x10)) return 0;
        if(sid==0x47)
        {
            // Commands 2 to 5 are forwarded as a copy of the argument array.
            if(a[0]==2 || a[0]==3 || a[0]==4 || a[0]==5) if(AnimationCommand!=null) AnimationCommand((uint[])a.Clone());
            // Arguments use 6000 units per second, so a[4]=600 gives TimeSeconds 0.1 and
            // PreviousFrame 6, and a[3]=50 gives Rate 0.5.
            if(a[0]==2) { Clip=DraratixAssistSourceAssets.Poses[a[2]]; TimeSeconds=a[4]/6000f; PreviousFrame=TimeSeconds*60f; Rate=a[3]/100f; return 0; }
            if(a[0]==3 || a[0]==4) return 0;
            if(a[0]==5) { Rate=a[2]/100f; return 0; }
            // Returns time in the same units, so 0.5 s returns 3000.
            if(a[0]==0) return (uint)(TimeSeconds*6000f);
            if(a[0]==7) return OriginalSceneClockQueries.Finished(Duration(Clip), TimeSeconds, true);
            if(a[0]==0x0f) return OriginalSceneClockQueries.FrameGate(PreviousFrame, TimeSeconds, false, (int)a[2], true);
        }
        if(sid==0x00)
        {
            if(a.Length==2 && a[0]==0xf0000 && a[1]==0) return Held ? 1u : 0u;
            if(a.Length==2 && a[0]==0x70003) return Held ? 1u : 0u;
            if(a.Length==3 && a[0]==0x70005 && a[1]==0x1e) return 0x7b;
            if(a.Length==1 && a[0]==0xb0002) return 0x7b;
        }
        // Held changes only on the three-argument form with a[1]==0. Every matching call returns
        // 0.
        if(sid==0x01 && a.Length>=2 && a[0]==0xf0000) { if(a[1]==0 && a.Length==3) Held=a[2]!=0; return 0; }
        if(sid==0x48)
        {
            // uint.MaxValue is returned when the blade is not held.
            if(a.Length==1 && a[0]==8) return Held ? 1u : uint.MaxValue;
            // a[2] is recorded as a hit, counted as a grab request and passed to DirectDamage.
            if(a.Length==3 && a[0]==7) { DirectHits.Add(a[2]); GrabRequests++; if(DirectDamage!=null) DirectDamage(a[2]); return 0; }
            if(a.Length==4 && a[0]==10) return 0;
        }
        if(sid==0x4A) { if(EffectCommand!=null) EffectCommand(a); return 0; }
        if(sid==0x46 || sid==0x58) return 0;
        throw new InvalidDataException("Unprovided assist SYS " + sid + " / " + string.Join(",", Array.ConvertAll(a,x=>x.ToString("X"))));
    }
    public Func<string,float> Duration;
    public string Clip;
    /// <summary>
    /// The five globals are zeroed so Finished, HitWindow, BladeActive and Continuation start
    /// clear. preservePose keeps Rate and global 0x11a.
    /// </summary>
    public void Enter(int callback, bool preservePose = false)
    {
        Callback = callback;
        VM.Globals[0xf6] = 0; VM.Globals[0x93] = 0; VM.Globals[0x102] = 0; VM.Globals[0x72] = 0; VM.Globals[0x292] = 0;
        if(!preservePose) { Rate = 1f; VM.Globals[0x11a] = 100; }
        Run();
    }
    public void Step()
    {
        if(AnimationAdvance!=null) AnimationAdvance(1f);
        // PreviousFrame is captured before the advance so a frame gate sees the interval this Step
        // covers.
        PreviousFrame=TimeSeconds*60f;
        TimeSeconds += Rate / 60f; Ticks++; if(Rate==0) PauseTicks++; Run();
    }
    void Run() { DirectHits.Clear(); VM.Run(Callback, new uint[0]); }
    public uint HitWindow { get { return VM.Globals[0x72]==0 ? 0u : (uint)VM.Globals[0x74]; } }
    public bool Finished { get { return VM.Globals[0x102] != 0; } }
    /// <summary>
    /// When global 0x292 is 9, frames in the inclusive range [0x293, 0x294] count, in
    /// 6000-per-second units. Otherwise a nonzero HitWindow counts.
    /// </summary>
    public bool BladeActive { get { float frame=TimeSeconds*6000f; return VM.Globals[0x292]==9 ? (frame>=VM.Globals[0x293] && frame<=VM.Globals[0x294]) : HitWindow!=0; } }
    public int Continuation(bool hit)
    {
        // Flags are checked in the order 0x400, 0x800, 0x200. The first whose threshold frame is
        // reached gives the function index. A miss or no match gives -1.
        int flags = VM.Globals[0x93]; if(!hit) return -1;
        float frame=TimeSeconds*6000f;
        if((flags & 0x400)!=0 && frame>=VM.Globals[0x1ae]) return VM.Program.FunctionAt((uint)VM.Globals[0x1af]);
        if((flags & 0x800)!=0 && frame>=VM.Globals[0x1b0]) return VM.Program.FunctionAt((uint)VM.Globals[0x1b1]);
        if((flags & 0x200)!=0 && frame>=VM.Globals[0x1b2]) return VM.Program.FunctionAt((uint)VM.Globals[0x1b3]);
        return -1;
    }
}
}
