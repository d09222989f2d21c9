/*
 * Replays a recorded binary input through a task VM and an animation clock, and writes per-step
 * snapshots of their state to an output file. Run checks the header, then reads the program bytes,
 * five floats for masterfr and the clip headers, and builds the clock and part channels from them.
 * It then replays the warm-up steps and, for each main step, advances the scene systems, binds
 * cells and steps the VM. VM world syscalls are routed to the auxiliary, part, root observer or
 * scene handlers, and fall back to recorded return values. Side files are found next to the assets
 * and root output paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public static class OriginalTaskWorldProof
    {
        /// <summary>
        /// Run copies this delegate into the world observer at startup, so assigning it later does
        /// not reach a run already in progress.
        /// </summary>
        public static Action<int, Matrix4x4[], Matrix4x4, Dictionary<uint, float[]>> Present;

        /// <summary>
        /// The field order here is the snapshot layout, and both snapshots written per step use it.
        /// </summary>
        private static void VMState(BinaryWriter w, OriginalMscTasks vm)
        {
            foreach (int global in vm.Globals) w.Write(global);
            foreach (var line in vm.Lines) { w.Write(line.State); w.Write(line.Permanent); w.Write(line.Rate); w.Write(line.Previous); w.Write(line.Time); w.Write(line.Frame.Bytes()); }
        }
        /// <summary>
        /// Only the active and free id lists carry a count prefix; states and clocks are written
        /// without counts, and the mask block follows all channels.
        /// </summary>
        private static void AnimationState(BinaryWriter w, OriginalTaskAnimationClock scene)
        {
            foreach (var c in scene.Channels)
            {
                w.Write(c.Rate); w.Write(c.BlendRate); w.Write(c.LastDelta); w.Write(c.PreviousFrame); w.Write(c.BindingFlag);
                w.Write(c.Pool.Active.Count); foreach (var id in c.Pool.Active) w.Write(id);
                w.Write(c.Pool.Free.Count); foreach (var id in c.Pool.Free) w.Write(id);
                foreach (var s in c.Pool.States) { foreach (float f in new[] { s.Start, s.End, s.Value, s.Elapsed, s.Duration, s.Progress }) w.Write(f); w.Write(s.Kind); }
                foreach (var z in c.Clocks) { w.Write(z.Time); w.Write(z.Duration); w.Write(z.Loop); }
            }
            w.Write(scene.Mask.CurrentMask); w.Write(scene.Mask.Fading); w.Write(scene.Mask.SuppressPublication);
            foreach (var s in scene.Mask.States) { foreach (float f in new[] { s.Start, s.End, s.Value, s.Elapsed, s.Duration, s.Progress }) w.Write(f); w.Write(s.Kind); }
            foreach (float f in scene.Mask.Published) w.Write(f);
        }
        public static int Run(string input, string output, string assets, string rootOutput, string poseAssets, string poseOutput)
        {
            using var rootObserver = new OriginalTaskVelocityObserver(assets, rootOutput);
            using var auxiliary = new OriginalSceneAuxiliaryAim(Path.Combine(Path.GetDirectoryName(assets), "auxiliary_assets.bin"),
                Path.Combine(Path.GetDirectoryName(rootOutput), "auxiliary_readback.bin"), 1e-6f);
            using var poseObserver = new OriginalTaskPoseObserver(poseAssets, poseOutput);
            using var observer = new OriginalTaskWorldObserver(
                Path.Combine(Path.GetDirectoryName(assets), "task_world_assets.bin"),
                Path.Combine(Path.GetDirectoryName(assets), "task_world_targets.bin"),
                Path.Combine(Path.GetDirectoryName(rootOutput), "live_task_world_readback.bin"));
            using var r = new BinaryReader(File.OpenRead(input));
            using var w = new BinaryWriter(File.Create(output));
            poseObserver.OnComputedPose = observer.Pose;
            observer.Present = Present;
            // Because of short-circuiting, the version int is read only when the 8-byte magic
            // matches.
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWLAC1" || r.ReadInt32() != 2) throw new InvalidDataException("Live animation clock input");
            int mscSize = r.ReadInt32(); var vm = new OriginalMscProgram(r.ReadBytes(mscSize)); var masterfr = new float[5]; for (int i = 0; i < 5; i++) masterfr[i] = r.ReadSingle();
            int clipCount = r.ReadInt32(); var clips = new uint[clipCount]; var durations = new float[clipCount];
            // Each clip is an id, then a fixed tag and two uint16 values that must be 1 and 2,
            // then a duration, a unit and an ignored uint16. Unit 2 keeps the duration as is and
            // unit 1 divides it by 60 (90 becomes 1.5). Any other unit throws.
            for (int i = 0; i < clipCount; i++) { clips[i] = r.ReadUInt32(); if (r.ReadUInt32() != 0x414E494D || r.ReadUInt16() != 1 || r.ReadUInt16() != 2) throw new InvalidDataException("Original MINA header"); float d = r.ReadSingle(); short unit = r.ReadInt16(); r.ReadUInt16(); durations[i] = unit == 2 ? d : unit == 1 ? d / 60f : throw new InvalidDataException("MINA duration unit"); }
            var scene = new OriginalTaskAnimationClock(masterfr, clips, durations);
            var partScene = new OriginalScenePartChannels(masterfr[0]);
            // The same warm index is bound to both the clock and the root observer.
            int warm = r.ReadInt32(); scene.BindWarm(warm); rootObserver.BindWarm(scene, warm);
            int warmSteps = r.ReadInt32();
            for (int i = 0; i < warmSteps; i++)
            {
                // An optional seven-word argument block is issued as syscall 2 to the scene and
                // the observer before the delta is applied.
                if (r.ReadBoolean())
                {
                    var a = new uint[7]; for (int j = 0; j < 7; j++) a[j] = r.ReadUInt32();
                    scene.Syscall(2, a); rootObserver.OnAnimation(scene, 2, a);
                }
                float warmDelta = r.ReadSingle();
                scene.Advance(warmDelta);
                partScene.Advance(warmDelta);
                rootObserver.Source(scene);
                // Only warm steps 5 and 6 pass true here.
                rootObserver.AdvanceSlot(scene, i == 5 || i == 6);
                rootObserver.WriteWarm(i);
            }
            var vm2 = new OriginalMscTasks(vm, 9); int steps = r.ReadInt32();
            // The output header is a magic, version 1 and the step count.
            w.Write(Encoding.ASCII.GetBytes("HWEWLPR1")); w.Write(1); w.Write(steps);
            for (int step = 0; step < steps; step++)
            {
                // The delta is read on every step but advances the systems only when the scene
                // flag is set.
                bool isScene = r.ReadBoolean(); float deltaTime = r.ReadSingle(); if (isScene) { scene.Advance(deltaTime); partScene.Advance(deltaTime); auxiliary.Advance(deltaTime); }
                int binds = r.ReadInt32(); for (int i = 0; i < binds; i++) { int line = r.ReadInt32(); uint caller = r.ReadUInt32(); int cc = r.ReadInt32(); var cell = new uint[cc]; for (int j = 0; j < cc; j++) cell[j] = r.ReadUInt32(); vm2.Bind(line, caller, cell); }
                int expectedCount = r.ReadInt32(); var expected = new int[expectedCount]; for (int i = 0; i < expectedCount; i++) expected[i] = r.ReadInt32();
                int returnCount = r.ReadInt32(); var returns = new uint[returnCount]; for (int i = 0; i < returnCount; i++) returns[i] = r.ReadUInt32();
                // Handler order decides ownership: auxiliary first, then part channels, then
                // syscall 70 with first argument 9 (select) or 0, 3, 4 or 14 (velocity), then the
                // scene. Anything left takes the next recorded return. rc is reset on each step.
                int rc = 0; var callbacks = new List<uint[]>(); vm2.WorldSyscall = (sid, a) => {
                    if (auxiliary.Handles(sid, a)) return auxiliary.Syscall(a);
                    if (partScene.Handles(sid, a)) return partScene.Syscall(a);
                    if (sid == 70 && a.Length != 0 && a[0] == 9) return rootObserver.Select(scene, a);
                    if (sid == 70 && a.Length != 0 && (a[0] == 0 || a[0] == 3 || a[0] == 4 || a[0] == 14)) return rootObserver.VelocityCommand(a);
                    if (scene.Handles(sid, a)) { var value = scene.Syscall(vm2.CurrentTask, a); rootObserver.OnAnimation(scene, vm2.CurrentTask, a); return value; }
                    // A step asking for more fallback values than were recorded fails here.
                    if (rc >= returns.Length) throw new InvalidDataException("World SYS exhausted step=" + step + " sid=" + sid);
                    return returns[rc++]; };
                // Each record is sid, current task and returned value, followed by the arguments,
                // so a call with two arguments gives five words.
                vm2.ObserveSyscall = (sid, a, value) => { var b = new uint[a.Length + 3]; b[0] = (uint)sid; b[1] = (uint)vm2.CurrentTask; b[2] = value; Array.Copy(a, 0, b, 3, a.Length); callbacks.Add(b); };
                // Phase 0 is written before the VM step and phase 1 after it.
                rootObserver.Write(step, 0, scene);
                auxiliary.Write(step, 0);
                w.Write(step); VMState(w, vm2); AnimationState(w, scene); partScene.Write(w);
                vm2.Step(expected);
                rootObserver.Write(step, 1, scene);
                auxiliary.Write(step, 1);
                // From step 3 on, the auxiliary advances a second time with the same delta. The
                // pose is observed before AdvanceSlot, and the world observer reads ActorWorld
                // after it.
                if (step >= 3)
                {
                    auxiliary.Advance(deltaTime);
                    rootObserver.Source(scene);
                    rootObserver.Write(step, 2, scene);
                    auxiliary.Write(step, 2);
                    poseObserver.Observe(step, scene, partScene);
                    rootObserver.AdvanceSlot(scene, false);
                    observer.Observe(step, rootObserver.ActorWorld, auxiliary.Pool);
                    rootObserver.Write(step, 3, scene);
                    auxiliary.Write(step, 3);
                }
                // Every recorded return must be used within its step; leftovers throw.
                if (rc != returns.Length) throw new InvalidDataException("World SYS unconsumed step=" + step);
                // The after-step snapshot is followed by the current task, the length-prefixed
                // callback records and the trace.
                VMState(w, vm2); AnimationState(w, scene); partScene.Write(w); w.Write(vm2.CurrentTask); w.Write(callbacks.Count);
                foreach (var b in callbacks) { w.Write(b.Length); foreach (uint i in b) w.Write(i); }
                w.Write(vm2.Trace.Count); foreach (uint t in vm2.Trace) w.Write(t);
            }
            // Trailing bytes in the input are treated as an error.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Live animation EOF");
            return steps;
        }
    }
}
