/*
 * Replays a recorded live animation session from a binary input and writes VM and animation state
 * for every step. It checks the header, then loads a script, five function values and clip
 * durations and builds the animation clock and part channels. Warm-up requests advance both,
 * together with the root observer. Each later step optionally advances the scene, binds script
 * chunks and runs one VM step. World syscalls in that step go to the part channels, the root
 * selector, the animation scene or a queue of recorded return values. State is written before and
 * after each step, and the root observer writes up to four phases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvsaVel.Stage3Preview {
  // Runs one original bytecode scene and one installed MINA clock together.
  // Whenever either asynchronously changes its active animation, this opens the
  // elder game's file-2616 root-motion path with the corresponding bind time.
  public static class OriginalTaskRootProof {
    /// <summary>
    /// Writes globals, then each task line's fields in a fixed order that defines the record
    /// layout.
    /// </summary>
    private static void VMState(BinaryWriter w, OriginalMscTasks vm) {
      foreach (int g in vm.Globals) w.Write(g);
      foreach (OriginalMscTaskLine line in vm.Lines) {
        w.Write(line.State);
        w.Write(line.Permanent);
        w.Write(line.Rate);
        w.Write(line.Previous);
        w.Write(line.Time);
        w.Write(line.Frame.Bytes());
      }
    }
    /// <summary>
    /// Pool lists are written with their counts, while ease states and clocks are written without
    /// counts.
    /// </summary>
    private static void AnimationState(BinaryWriter w, OriginalTaskAnimationClock scene) {
      foreach (OriginalClockController channel in scene.Channels) {
        w.Write(channel.Rate); w.Write(channel.BlendRate); w.Write(channel.LastDelta);
        w.Write(channel.PreviousFrame); w.Write(channel.BindingFlag);
        w.Write(channel.Pool.Active.Count); foreach (int a in channel.Pool.Active) w.Write(a);
        w.Write(channel.Pool.Free.Count); foreach (int f in channel.Pool.Free) w.Write(f);
        foreach (OriginalEaseState ease in channel.Pool.States) {
          foreach (float x in new[] { ease.Start, ease.End, ease.Value, ease.Elapsed, ease.Duration, ease.Progress }) w.Write(x);
          w.Write(ease.Kind);
        }
        foreach (OriginalAnimationClock clock in channel.Clocks) { w.Write(clock.Time); w.Write(clock.Duration); w.Write(clock.Loop); }
      }
      w.Write(scene.Mask.CurrentMask); w.Write(scene.Mask.Fading); w.Write(scene.Mask.SuppressPublication);
      foreach (OriginalEaseState ease in scene.Mask.States) {
        foreach (float x in new[] { ease.Start, ease.End, ease.Value, ease.Elapsed, ease.Duration, ease.Progress }) w.Write(x);
        w.Write(ease.Kind);
      }
      foreach (float x in scene.Mask.Published) w.Write(x);
    }
    public static int Run(string input, string output, string assets, string rootOutput, string poseAssets, string poseOutput) {
      using (OriginalTaskRootObserver rootObserver = new OriginalTaskRootObserver(assets, rootOutput))
      using (OriginalTaskPoseObserver poseObserver = new OriginalTaskPoseObserver(poseAssets, poseOutput))
      using (BinaryReader r = new BinaryReader(File.OpenRead(input)))
      using (BinaryWriter w = new BinaryWriter(File.Create(output))) {
        // Input must start with this tag and version 2.
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWLAC1" || r.ReadInt32() != 2) throw new InvalidDataException("Live animation clock input");
        int scriptLen = r.ReadInt32();
        OriginalMscProgram program = new OriginalMscProgram(r.ReadBytes(scriptLen));
        float[] functions = new float[5]; for (int i = 0; i < 5; i++) functions[i] = r.ReadSingle();
        int clipCount = r.ReadInt32();
        uint[] clipNames = new uint[clipCount]; float[] durations = new float[clipCount];
        for (int i = 0; i < clipCount; i++) {
          clipNames[i] = r.ReadUInt32();
          // Each clip entry is a name followed by a checked header (magic, 1, 2), a duration, a
          // unit and a skipped 16-bit field.
          if (r.ReadUInt32() != 0x414E494D || r.ReadUInt16() != 1 || r.ReadUInt16() != 2) throw new InvalidDataException("Original MINA header");
          float duration = r.ReadSingle(); int unit = r.ReadInt16(); r.ReadUInt16();
          // Unit 1 durations are divided by 60, so 120 becomes 2; unit 2 is used as is, and any
          // other unit throws.
          durations[i] = unit == 1 ? duration / 60f : unit == 2 ? duration : throw new InvalidDataException("MINA duration unit");
        }
        OriginalTaskAnimationClock scene = new OriginalTaskAnimationClock(functions, clipNames, durations);
        OriginalScenePartChannels partScene = new OriginalScenePartChannels(functions[0]);
        // The scene binds the warm clip first, because the root observer reads the scene's newly
        // active clocks.
        int warm = r.ReadInt32(); scene.BindWarm(warm); rootObserver.BindWarm(scene, warm);
        int requests = r.ReadInt32();
        for (int i = 0; i < requests; i++) {
          // A request may carry a seven-word command, sent as tag 2 to both scene and root
          // observer before the delta is applied. Requests 5 and 6 advance root motion as paused.
          if (r.ReadBoolean()) { uint[] owner = new uint[7]; for (int j = 0; j < 7; j++) owner[j] = r.ReadUInt32(); scene.Syscall(2, owner); rootObserver.OnAnimation(scene, 2, owner); }
          float delta = r.ReadSingle(); scene.Advance(delta); partScene.Advance(delta);
          rootObserver.Source(scene);
          rootObserver.AdvanceSlot(scene, i == 5 || i == 6);
        }
        OriginalMscTasks vm = new OriginalMscTasks(program, 9);
        int steps = r.ReadInt32(); w.Write(Encoding.ASCII.GetBytes("HWEWLPR1")); w.Write(1); w.Write(steps);
        for (int step = 0; step < steps; step++) {
          // The wall delta is always read but only applied when the step's run flag is set.
          bool runs = r.ReadBoolean(); float wallDelta = r.ReadSingle(); if (runs) { scene.Advance(wallDelta); partScene.Advance(wallDelta); }
          int binds = r.ReadInt32();
          for (int i = 0; i < binds; i++) {
            int probe = r.ReadInt32(); uint entry = r.ReadUInt32(); int len = r.ReadInt32();
            uint[] chunk = new uint[len]; for (int j = 0; j < len; j++) chunk[j] = r.ReadUInt32();
            vm.Bind(probe, entry, chunk);
          }
          int values = r.ReadInt32(); int[] globals = new int[values]; for (int i = 0; i < values; i++) globals[i] = r.ReadInt32();
          int returnCount = r.ReadInt32(); uint[] returns = new uint[returnCount]; for (int i = 0; i < returnCount; i++) returns[i] = r.ReadUInt32();
          // cursor counts the recorded returns consumed in order by unhandled world syscalls;
          // callbacks gathers observed calls for this step.
          int cursor = 0; List<uint[]> callbacks = new List<uint[]>();
          // Routing order matters: part channels first, then sid 70 with a[0]=9 as root selection.
          // The animation scene comes next and also rebinds roots under the current task; only
          // then is a recorded return used, and running out throws.
          vm.WorldSyscall = delegate(int sid, uint[] a) {
            if (partScene.Handles(sid, a)) return partScene.Syscall(a);
            if (sid == 70 && a.Length >= 1 && a[0] == 9) return rootObserver.Select(scene, a);
            if (scene.Handles(sid, a)) { uint op = scene.Syscall(vm.CurrentTask, a); rootObserver.OnAnimation(scene, vm.CurrentTask, a); return op; }
            if (cursor >= returns.Length) throw new InvalidDataException("World SYS exhausted step=" + step + " sid=" + sid);
            return returns[cursor++];
          };
          vm.ObserveSyscall = delegate(int sid, uint[] a, uint value) {
            // Each observed call is stored as sid, current task, returned value, then its
            // arguments.
            uint[] watched = new uint[a.Length + 3]; watched[0] = (uint)sid; watched[1] = (uint)vm.CurrentTask; watched[2] = value;
            Array.Copy(a, 0, watched, 3, a.Length); callbacks.Add(watched);
          };
          // Phase 0 is before the VM step and phase 1 after it. From step 3 on, roots are
          // resampled (phase 2), the pose is observed and root motion advances (phase 3).
          rootObserver.Write(step, 0, scene);
          w.Write(step); VMState(w, vm); AnimationState(w, scene); partScene.Write(w);
          vm.Step(globals);
          rootObserver.Write(step, 1, scene);
          if (step >= 3) { rootObserver.Source(scene); rootObserver.Write(step, 2, scene); poseObserver.Observe(step, scene, partScene); rootObserver.AdvanceSlot(scene, false); rootObserver.Write(step, 3, scene); }
          // Every recorded return must be consumed within its step.
          if (cursor != returns.Length) throw new InvalidDataException("World SYS unconsumed step=" + step);
          VMState(w, vm); AnimationState(w, scene); partScene.Write(w); w.Write(vm.CurrentTask);
          w.Write(callbacks.Count); foreach (uint[] entryCall in callbacks) { w.Write(entryCall.Length); foreach (uint x in entryCall) w.Write(x); }
          w.Write(vm.Trace.Count); foreach (uint x in vm.Trace) w.Write(x);
        }
        // Any unread input left after the last step throws.
        if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Live animation EOF");
        return steps;
      }
    }
  }
}
