/*
 * Replays recorded binary streams through the task VM, the animation clocks, a velocity model and
 * an auxiliary aim pool, and writes their state to binary output files. The task proof reads a
 * program, pose clips and warm-up slots, then runs VM steps. During each step it answers world
 * syscalls from part channels, the root observer, the animation clock or a queue of recorded
 * return values. The boundary proof rebuilds a velocity model for each frame and applies recorded
 * syscalls to it. The aim pool keeps fixed slots keyed by bone and priority, and
 * OriginalSceneAuxiliaryAim turns syscall 71 arguments into pool calls through an alias table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
namespace EvsaVel.Stage3Preview {
 public static class OriginalTaskVelocityProof {
  /// <summary>
  /// Writes the globals, then six fields per task line. Anything that reads the output must use
  /// this same field order.
  /// </summary>
  static void VMState(BinaryWriter w, OriginalMscTasks vm) { foreach (int c in vm.Globals) w.Write(c); foreach (OriginalMscTaskLine e in vm.Lines) { w.Write(e.State); w.Write(e.Permanent); w.Write(e.Rate); w.Write(e.Previous); w.Write(e.Time); w.Write(e.Frame.Bytes()); } }
  /// <summary>
  /// Only the active and free id lists carry a count. Ease states, clocks and the mask values are
  /// written without a length, so the reader must already know their sizes.
  /// </summary>
  static void AnimationState(BinaryWriter w, OriginalTaskAnimationClock scene) {
   foreach (OriginalClockController c in scene.Channels) {
    w.Write(c.Rate); w.Write(c.BlendRate); w.Write(c.LastDelta); w.Write(c.PreviousFrame); w.Write(c.BindingFlag); w.Write(c.Pool.Active.Count); foreach (int id in c.Pool.Active) w.Write(id); w.Write(c.Pool.Free.Count); foreach (int id in c.Pool.Free) w.Write(id); foreach (OriginalEaseState e in c.Pool.States) { w.Write(e.Start); w.Write(e.End); w.Write(e.Value); w.Write(e.Elapsed); w.Write(e.Duration); w.Write(e.Progress); w.Write(e.Kind); } foreach (OriginalAnimationClock clock in c.Clocks) { w.Write(clock.Time); w.Write(clock.Duration); w.Write(clock.Loop); }
   }
   w.Write(scene.Mask.CurrentMask); w.Write(scene.Mask.Fading); w.Write(scene.Mask.SuppressPublication); foreach (OriginalEaseState e in scene.Mask.States) { w.Write(e.Start); w.Write(e.End); w.Write(e.Value); w.Write(e.Elapsed); w.Write(e.Duration); w.Write(e.Progress); w.Write(e.Kind); } foreach (float value in scene.Mask.Published) w.Write(value);
  }
  public static int Run(string input, string output, string assets, string rootOutput, string poseAssets, string poseOutput) {
   using var rootObserver = new OriginalTaskVelocityObserver(assets, rootOutput);
   using var poseObserver = new OriginalTaskPoseObserver(poseAssets, poseOutput);
   using var r = new BinaryReader(File.OpenRead(input));
   using var w = new BinaryWriter(File.Create(output));
   // The input is rejected before anything else is read unless it has the 8-byte tag and format
   // version 2.
   if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWLAC1" || r.ReadInt32() != 2) throw new InvalidDataException("Live animation clock input");
   // poses[0] alone seeds the part channels. All five pose values go to the animation clock.
   int controlLength = r.ReadInt32(); var program = new OriginalMscProgram(r.ReadBytes(controlLength)); var poses = new float[5]; for (int i = 0; i < 5; i++) poses[i] = r.ReadSingle(); int poseCount = r.ReadInt32(); var sources = new uint[poseCount]; var durations = new float[poseCount];
   // Each pose header stores its duration with a unit. Unit 2 keeps the value as read, unit 1
   // divides it by 60 (30 becomes 0.5), and any other unit throws.
   for (int i = 0; i < poseCount; i++) { sources[i] = r.ReadUInt32(); if (r.ReadUInt32() != 0x4D494E41 || r.ReadUInt16() != 1 || r.ReadUInt16() != 2) throw new InvalidDataException("Original MINA header"); float legacy = r.ReadSingle(), durationUnit = r.ReadInt16(); r.ReadUInt16(); durations[i] = durationUnit == 2 ? legacy : durationUnit == 1 ? legacy / 60f : throw new InvalidDataException("MINA duration unit"); }
   // The warm count is bound to both the scene and the root observer before any warm-up slot is
   // replayed.
   var scene = new OriginalTaskAnimationClock(poses, sources, durations); var partScene = new OriginalScenePartChannels(poses[0]); int warm = r.ReadInt32(); scene.BindWarm(warm); rootObserver.BindWarm(scene, warm); int slots = r.ReadInt32();
   for (int slot = 0; slot < slots; slot++) {
    // An optional recorded animation call with seven arguments is issued as task 2 during warm-up.
    if (r.ReadBoolean()) { var a = new uint[7]; for (int j = 0; j < 7; j++) a[j] = r.ReadUInt32(); scene.Syscall(2, a); rootObserver.OnAnimation(scene, 2, a); }
    // Both scenes advance by the same delta in every slot. Only slots 5 and 6 pass true to
    // AdvanceSlot.
    float delta = r.ReadSingle(); scene.Advance(delta); partScene.Advance(delta); rootObserver.Source(scene); rootObserver.AdvanceSlot(scene, slot == 5 || slot == 6); rootObserver.WriteWarm(slot);
   }
   var vm = new OriginalMscTasks(program, 9); int steps = r.ReadInt32(); w.Write(Encoding.ASCII.GetBytes("HWEWLPR1")); w.Write(1); w.Write(steps);
   for (int step = 0; step < steps; step++) {
    // The delta is always read so the stream stays aligned. It is applied only when the advance
    // flag is set.
    bool advance = r.ReadBoolean(); float delta = r.ReadSingle(); if (advance) { scene.Advance(delta); partScene.Advance(delta); }
    int lineCount = r.ReadInt32();
    for (int i = 0; i < lineCount; i++) { int line = r.ReadInt32(); uint frame = r.ReadUInt32(); int argCount = r.ReadInt32(); var args = new uint[argCount]; for (int j = 0; j < argCount; j++) args[j] = r.ReadUInt32(); vm.Bind(line, frame, args); }
    // These recorded return values answer the world syscalls that no local handler claims. The
    // cursor consumes them in order.
    int syscallCount = r.ReadInt32(); var stepSources = new int[syscallCount]; for (int i = 0; i < syscallCount; i++) stepSources[i] = r.ReadInt32(); int returnCount = r.ReadInt32(); var returns = new uint[returnCount]; for (int i = 0; i < returnCount; i++) returns[i] = r.ReadUInt32(); int cursor = 0; var callbacks = new List<uint[]>();
    // Handlers are tried in a fixed order: part channels, then sid 70 selector 9, then sid 70
    // velocity commands 0, 3, 4 and 14, then the animation clock, then the recorded returns. A
    // call claimed earlier never reaches a later handler. Running out of recorded returns throws.
    vm.WorldSyscall = (sid, a) => { if (partScene.Handles(sid, a)) return partScene.Syscall(a); if (sid == 70 && a.Length != 0 && a[0] == 9) return rootObserver.Select(scene, a); if (sid == 70 && a.Length != 0 && (a[0] == 0 || a[0] == 3 || a[0] == 4 || a[0] == 14)) return rootObserver.VelocityCommand(a); if (scene.Handles(sid, a)) { uint animationResult = scene.Syscall(vm.CurrentTask, a); rootObserver.OnAnimation(scene, vm.CurrentTask, a); return animationResult; } if (cursor >= returns.Length) throw new InvalidDataException($"World SYS exhausted step={step} sid={sid}"); return returns[cursor++]; };
    // Each callback stores sid, current task and returned value before the call's own arguments.
    // Observer phase 0 is written before the VM step and phase 1 after it. From step 3 on, phases
    // 2 and 3 bracket the pose observation.
    vm.ObserveSyscall = (sid, a, value) => { var arguments = new uint[a.Length + 3]; arguments[0] = (uint)sid; arguments[1] = (uint)vm.CurrentTask; arguments[2] = value; Array.Copy(a, 0, arguments, 3, a.Length); callbacks.Add(arguments); }; rootObserver.Write(step, 0, scene); w.Write(step); VMState(w, vm); AnimationState(w, scene); partScene.Write(w); vm.Step(stepSources); rootObserver.Write(step, 1, scene); if (step >= 3) { rootObserver.Source(scene); rootObserver.Write(step, 2, scene); poseObserver.Observe(step, scene, partScene); rootObserver.AdvanceSlot(scene, false); rootObserver.Write(step, 3, scene); }
    // The step fails unless it consumed every recorded return exactly. Only then is the post-step
    // state written.
    if (cursor != returns.Length) throw new InvalidDataException($"World SYS unconsumed step={step}"); VMState(w, vm); AnimationState(w, scene); partScene.Write(w); w.Write(vm.CurrentTask); w.Write(callbacks.Count); foreach (var a in callbacks) { w.Write(a.Length); foreach (uint value in a) w.Write(value); }
    w.Write(vm.Trace.Count); foreach (uint id in vm.Trace) w.Write(id);
   }
   // Trailing bytes in the input count as a format error.
   if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Live animation EOF"); return steps;
  }
 }
 public static class OriginalVelocityBoundaryProof {
  /// <summary>
  /// Reads 16 floats in row-major order.
  /// </summary>
  static Matrix4x4 Matrix(BinaryReader r) { var m = new Matrix4x4(); for (int row = 0; row < 4; row++) for (int column = 0; column < 4; column++) m[row, column] = r.ReadSingle(); return m; }
  public static void Run(string input, string output) {
   using var r = new BinaryReader(File.OpenRead(input)); using var w = new BinaryWriter(File.Create(output));
   if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWVBX1" || r.ReadInt32() != 1) throw new InvalidDataException("Velocity boundary input");
   int frames = r.ReadInt32(); w.Write(Encoding.ASCII.GetBytes("HWEWVBR1")); w.Write(1); w.Write(frames);
   for (int index = 0; index < frames; index++) {
    int step = r.ReadInt32(); var velocity = new OriginalSceneVelocity(); velocity.World = Matrix(r);
    // Each of the six channels carries an enabled flag and four floats.
    for (int channel = 0; channel < 6; channel++) { velocity.Enabled[channel] = r.ReadBoolean(); for (int i = 0; i < 4; i++) velocity.Vectors[channel][i] = r.ReadSingle(); }
    velocity.GravityFrozen = r.ReadBoolean(); velocity.GravityDisabled = r.ReadBoolean(); velocity.GroundedGravity = r.ReadBoolean(); velocity.Gravity = r.ReadSingle(); velocity.Minimum = r.ReadSingle(); velocity.Maximum = r.ReadSingle(); for (int i = 0; i < 4; i++) velocity.EnvironmentWorld[i] = r.ReadSingle(); var motion = Matrix(r); bool advance = r.ReadBoolean(); float delta = r.ReadSingle(), scale = r.ReadSingle();
    int syscallCount = r.ReadInt32(); for (int i = 0; i < syscallCount; i++) { int length = r.ReadInt32(); var a = new uint[length]; for (int j = 0; j < length; j++) a[j] = r.ReadUInt32(); velocity.Syscall(a); }
    // A fresh root motion per frame means no motion state carries across frames. The recorded
    // syscalls have already been applied before the advance.
    if (advance) { var root = new OriginalRootMotion(); root.Advance(motion, false); velocity.Advance(root.Delta, delta, scale); }
    w.Write(step); velocity.Write(w);
   }
   if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Velocity boundary EOF");
  }
 }
 /// <summary>
 /// One aim slot. It has a primary ease, a secondary ease, a bone/priority key, a mode, two groups
 /// of four range values and freeze and removal flags.
 /// </summary>
 public sealed class OriginalAuxiliaryAimEntry {
  public readonly OriginalEaseState Ease = new OriginalEaseState();
  public readonly OriginalEaseState Secondary = new OriginalEaseState();
  public uint Bone, Priority; public int Mode; public readonly float[] Ranges = new float[8]; public bool FreezeA, FreezeB, Removing;
  /// <summary>
  /// Returns the slot to idle. Bone and Priority become uint.MaxValue and both eases are zeroed.
  /// Removing is set to true, which together with a value below epsilon lets Bind reuse the slot.
  /// </summary>
  public void Reset(float epsilon) { foreach (var e in new[] { Ease, Secondary }) { e.Start = e.End = e.Elapsed = e.Duration = 0; e.Progress = 0; e.Kind = 0; e.Evaluate(epsilon); } Bone = Priority = uint.MaxValue; Mode = 8; FreezeA = FreezeB = Removing = true; float pi = 3.14159274f; Ranges[0] = Ranges[4] = pi; Ranges[1] = Ranges[5] = -pi; Ranges[2] = Ranges[6] = 6.28318548f; Ranges[3] = Ranges[7] = 1; }
 }
 /// <summary>
 /// Fixed-capacity slot table. Bind, Fade and Advance move slots between bound, removing and idle.
 /// </summary>
 public sealed class OriginalAuxiliaryAimPool { public readonly OriginalAuxiliaryAimEntry[] Slots; readonly float epsilon;
  /// <summary>
  /// Passes a value through its 4-byte form so each intermediate is held as a single-precision
  /// float.
  /// </summary>
  static float F(float v) { return BitConverter.ToSingle(BitConverter.GetBytes(v), 0); }
  /// <summary>
  /// Capacity must be between 1 and 64. Every slot starts reset.
  /// </summary>
  public OriginalAuxiliaryAimPool(int capacity, float epsilon) { if (capacity < 1 || capacity > 64) throw new InvalidDataException("Auxiliary pool capacity"); this.epsilon = epsilon; Slots = new OriginalAuxiliaryAimEntry[capacity]; for (int i = 0; i < capacity; i++) { Slots[i] = new OriginalAuxiliaryAimEntry(); Slots[i].Reset(epsilon); } }
  void Start(OriginalEaseState e, float start, float end, float duration, int kind) { e.Start = start; e.End = end; e.Elapsed = e.Progress = 0; e.Duration = duration; e.Kind = kind; e.Evaluate(epsilon); }
  /// <summary>
  /// A matching bone and priority pair is reused and unfrozen. If it was fading out, it restarts
  /// from its current value toward end. The search returns on a match, so a free slot found earlier
  /// is ignored. Among idle slots, the last one seen wins.
  /// </summary>
  public bool Bind(uint bone, uint priority, float duration, int kind, float end, int mode) { if (kind < 0 || kind > 8 || mode < 0 || mode > 3) throw new InvalidDataException("Auxiliary bind mode"); int free = Slots.Length; for (int i = 0; i < Slots.Length; i++) { var e = Slots[i]; if (e.Bone == bone && e.Priority == priority) { if (e.Removing) { Start(e.Ease, e.Ease.Value, end, duration, kind); e.Mode = mode; e.Bone = bone; e.Priority = priority; e.Ranges[2] = e.Ranges[6] = 6.28318548f; e.Ranges[3] = e.Ranges[7] = 1; e.Removing = false; } e.FreezeA = e.FreezeB = false; return true; } if (e.Ease.Value < epsilon && e.Removing) free = i; }
   // With no idle slot, the bind fails and returns false. A new slot always eases from 0.
   if (free == Slots.Length) return false; var target = Slots[free]; Start(target.Ease, 0, end, duration, kind); target.Bone = bone; target.Priority = priority; target.Mode = mode; target.Ranges[2] = target.Ranges[6] = 6.28318548f; target.Ranges[3] = target.Ranges[7] = 1; target.FreezeA = target.FreezeB = target.Removing = false; return true; }
  /// <summary>
  /// A priority of uint.MaxValue matches any priority. Bit (Mode &amp; 31) of modeMask selects
  /// modes, so a mask of 15 covers modes 0 to 3.
  /// </summary>
  public void Freeze(uint bone, uint priority, uint modeMask, bool a, bool b) { foreach (var e in Slots) if (e.Bone == bone && (priority == uint.MaxValue || e.Priority == priority) && (modeMask >> (e.Mode & 31) & 1) != 0) { e.FreezeA = a; e.FreezeB = b; } }
  /// <summary>
  /// The ease runs from its current value toward 0. The immediate Advance(0) touches all slots, so
  /// a zero-duration fade resets its slot at once.
  /// </summary>
  public void Fade(uint bone, uint priority, float duration, int kind, uint modeMask, bool includeRemoving) { foreach (var e in Slots) if (e.Bone == bone && (priority == uint.MaxValue || e.Priority == priority) && (includeRemoving || !e.Removing) && (modeMask >> (e.Mode & 31) & 1) != 0) { Start(e.Ease, e.Ease.Value, 0, duration, kind); e.Removing = true; Advance(0); } }
  /// <summary>
  /// The first slot for the bone with mode 3 or below decides. Its ease having run out, or the slot
  /// fading, yields true. With no such slot the result is false.
  /// </summary>
  public bool Finished(uint bone) { foreach (var e in Slots) if (e.Bone == bone && e.Mode <= 3) return F(e.Ease.Duration - e.Ease.Elapsed) < epsilon || e.Removing; return false; }
  /// <summary>
  /// Only the first slot bound to the bone is updated.
  /// </summary>
  public void Range(uint bone, float firstHigh, float firstLow, float secondHigh, float secondLow) { foreach (var e in Slots) if (e.Bone == bone) { e.Ranges[0] = firstHigh; e.Ranges[1] = firstLow; e.Ranges[4] = secondHigh; e.Ranges[5] = secondLow; return; } }
  /// <summary>
  /// A finished ease pins Value to End, with Progress 0 for kinds 3 to 5 and 1 otherwise. Otherwise
  /// Elapsed is clamped into [0, Duration], so a negative delta cannot push it below 0.
  /// </summary>
  void AdvanceEase(OriginalEaseState e, float delta) { if (F(e.Duration - e.Elapsed) < epsilon) { e.Progress = e.Kind >= 3 && e.Kind <= 5 ? 0 : 1; e.Value = e.End; return; } float raw = F(e.Elapsed + delta); e.Elapsed = raw < 0 ? 0 : Math.Min(e.Duration, raw); e.Evaluate(epsilon); }
  /// <summary>
  /// The completion check runs after advancing. A removal that finishes on this tick resets its
  /// slot on the same tick.
  /// </summary>
  public void Advance(float delta) { foreach (var e in Slots) { AdvanceEase(e.Ease, delta); AdvanceEase(e.Secondary, delta); if (e.Removing && F(e.Ease.Duration - e.Ease.Elapsed) < epsilon && e.Bone != uint.MaxValue) e.Reset(epsilon); } }
  static void WriteEase(BinaryWriter w, OriginalEaseState e) { foreach (float value in new[] { e.Start, e.End, e.Value, e.Elapsed, e.Duration, e.Progress }) w.Write(value); w.Write(e.Kind); }
  public void Write(BinaryWriter w) { w.Write(Slots.Length); foreach (var e in Slots) { w.Write(e.Bone); w.Write(e.Priority); w.Write(e.Mode); WriteEase(w, e.Ease); WriteEase(w, e.Secondary); foreach (float value in e.Ranges) w.Write(value); w.Write(e.FreezeA); w.Write(e.FreezeB); w.Write(e.Removing); } }
 }
 public sealed class OriginalSceneAuxiliaryAim : IDisposable {
  /// <summary>
  /// The aliases map maps alias ids to bone ids.
  /// </summary>
  public readonly OriginalAuxiliaryAimPool Pool; readonly Dictionary<uint, uint> aliases = new Dictionary<uint, uint>(); readonly BinaryWriter output; readonly float hundredths = 0.01f, pi = 3.14159274f, degrees = 180;
  static float F(float v) { return BitConverter.ToSingle(BitConverter.GetBytes(v), 0); }
  public OriginalSceneAuxiliaryAim(string asset, string target, float epsilon) {
   using (var r = new BinaryReader(File.OpenRead(asset))) {
    // The asset holds a capacity and a set of alias pairs. A duplicate alias key makes
    // Dictionary.Add throw.
    if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWAUX1" || r.ReadInt32() != 1) throw new InvalidDataException("Auxiliary aliases asset");
    Pool = new OriginalAuxiliaryAimPool(r.ReadInt32(), epsilon); int count = r.ReadInt32(); for (int i = 0; i < count; i++) aliases.Add(r.ReadUInt32(), r.ReadUInt32()); if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Auxiliary aliases EOF");
   }
   // A null target sends the snapshots to Stream.Null.
   output = new BinaryWriter(target == null ? Stream.Null : File.Create(target)); output.Write(Encoding.ASCII.GetBytes("HWEWAUR1")); output.Write(1); output.Write(122);
  }
  /// <summary>
  /// An unknown alias yields uint.MaxValue, the same value Reset stores in unbound slots.
  /// </summary>
  uint Bone(uint alias) { uint bone; return aliases.TryGetValue(alias, out bone) ? bone : uint.MaxValue; }
  /// <summary>
  /// 1 maps to 1 and 0 maps to 0. Every other code maps to 2.
  /// </summary>
  static int Kind(uint kind) { return kind == 1 ? 1 : kind == 0 ? 0 : 2; }
  /// <summary>
  /// Treats the value as signed, scales it by 0.01, then multiplies by pi/180. For example, 9000
  /// gives 90, then 282.74, then about 1.5708.
  /// </summary>
  float Radians(uint value) { return F(F(F((int)value * hundredths) * pi) / degrees); }
  public bool Handles(int sid, uint[] a) { return sid == 71 && a.Length > 0 && (a[0] == 22 || a[0] == 23 || a[0] == 24 || a[0] == 25 || a[0] == 32); }
  /// <summary>
  /// Every command needs the fixed target constant in a[1] and the bone alias in a[2].
  /// </summary>
  public uint Syscall(uint[] a) { if (a.Length < 3 || a[1] != 0xC0E09012u) throw new InvalidDataException("Unported auxiliary target"); uint bone = Bone(a[2]);
   switch (a[0]) {
    // Missing fields take defaults: duration 5 (a[4]=150 gives 1.5), kind 2, end 1. a[9] maps 1→2,
    // 2→3, 3→0 and anything else to mode 1. The bind's success flag is discarded.
    case 22: if (a.Length < 4 || a.Length > 10) throw new InvalidDataException("Auxiliary bind fields"); uint target = a.Length < 10 ? 0 : a[9]; Pool.Bind(bone, Bone(a[3]), a.Length < 5 ? 5 : F((int)a[4] * hundredths), a.Length < 9 ? 2 : Kind(a[8]), a.Length < 8 ? 1 : F((int)a[7] * hundredths), target == 1 ? 2 : target == 2 ? 3 : target == 3 ? 0 : 1); return 0;
    // Side 0 freezes both halves, side 1 only FreezeA and side 2 only FreezeB. This applies across
    // all priorities and modes 0 to 3.
    case 23: if (a.Length > 4) throw new InvalidDataException("Auxiliary freeze fields"); uint side = a.Length < 4 ? 0 : a[3]; Pool.Freeze(bone, uint.MaxValue, 15, side != 2, side != 1); return 0;
    case 24: if (a.Length != 3) throw new InvalidDataException("Auxiliary query fields"); return Pool.Finished(bone) ? 1u : 0;
    // Defaults are duration 5 and kind 0. Slots already fading out are skipped.
    case 25: if (a.Length > 5) throw new InvalidDataException("Auxiliary fade fields"); Pool.Fade(bone, uint.MaxValue, a.Length < 4 ? 5 : F((int)a[3] * hundredths), a.Length < 5 ? 0 : Kind(a[4]), 15, false); return 0;
    case 32: if (a.Length != 7) throw new InvalidDataException("Auxiliary ranges fields"); Pool.Range(bone, Radians(a[3]), Radians(a[4]), Radians(a[5]), Radians(a[6])); return 0;
    default: throw new InvalidDataException("Unported auxiliary command");
   }
  }
  public void Advance(float delta) { Pool.Advance(delta); }
  /// <summary>
  /// Each snapshot is tagged with the caller's index and phase before the pool dump.
  /// </summary>
  public void Write(int index, int phase) { output.Write(index); output.Write(phase); Pool.Write(output); }
  public void Dispose() { output.Dispose(); }
 }
}
