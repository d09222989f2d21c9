/*
 * Simulates an actor's world transform driven by six four-float velocity slots and records the
 * results in binary. OriginalSceneVelocity takes integer commands through Syscall. These reset the
 * yaw of World, or scale, capture or clamp one slot's vector. Advance then moves World's
 * translation by a root delta and the enabled slots, and derives environment velocities from the
 * change. OriginalTaskVelocityObserver loads clip root keys from an asset file and binds and
 * samples one root set per channel. Each slot it feeds the selected channel's motion delta into
 * its movement instance, and it writes per-step and warm records to two files.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
  public sealed class OriginalSceneVelocity {
    /// <summary>
    /// Passes the value through its four-byte form so each intermediate result is held at single
    /// precision; the arithmetic below wraps every step in it.
    /// </summary>
    private static float F(float v) => System.BitConverter.ToSingle(System.BitConverter.GetBytes(v), 0);
    public Matrix4x4 World = Matrix4x4.identity;
    /// <summary>
    /// Slot 0 is refreshed from the scaled root translation and slot 4 has its Y clamped in
    /// Advance; element 3 of a slot is zeroed by multiplier commands and root copies.
    /// </summary>
    public readonly float[][] Vectors = new float[6][];
    /// <summary>
    /// Flags gate both the Advance updates and which slots are added into World; a disabled slot
    /// keeps its last contents and is still written out.
    /// </summary>
    public readonly bool[] Enabled = { true, true, true, true, true, true };
    /// <summary>
    /// Advance fills only elements 0 to 2 of the three environment vectors, so element 3 stays at
    /// its initial zero.
    /// </summary>
    public readonly float[] EnvironmentWorld = new float[4];
    public readonly float[] EnvironmentRoot = new float[4];
    public readonly float[] EnvironmentWithoutSlot3 = new float[4];
    public bool GravityFrozen, GravityDisabled, GroundedGravity;
    public float Gravity = 1, Minimum = 1, Maximum = 1;
    public OriginalSceneVelocity() { for (int i = 0; i < 6; i++) Vectors[i] = new float[4]; }
    /// <summary>
    /// a[0] selects the command and a[1] is a turn amount or slot index; signed values come from
    /// casting uint to int, so 0xFFFFFF9C reads as -100. Accepted commands return 0, and other
    /// opcodes or argument counts throw.
    /// </summary>
    public uint Syscall(uint[] a) {
      if (a.Length < 2) throw new InvalidDataException("Movement arguments");
      if (a[0] == 0) {
        if (a.Length != 2) throw new InvalidDataException("Unported movement pitch");
        // Reads the current yaw from the Z axis column; the matrix is then rebuilt from its
        // position, a yaw-only quaternion and unit scale.
        float residual = F((float)Math.Atan2(World[0, 2], World[2, 2]));
        // a[1] is in hundredths of a degree: 9000 becomes 90 degrees, about 1.5708 radians, added
        // to the existing yaw.
        float turn = F(F(F((int)a[1] * 0.01f) * 3.1415927f) / 180f);
        // Half the angle, since a Y-axis quaternion uses sin and cos of angle/2.
        float half = F(F(residual + turn) * 0.5f);
        Quaternion q = new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
        World = OriginalBodyMatrixMath.TRS(new Vector3(World[0, 3], World[1, 3], World[2, 3]), q, Vector3.one);
        return 0;
      }
      // A value of a[1] above int range casts negative and is rejected like any index outside 0 to
      // 5.
      int slot = (int)a[1]; if (slot < 0 || slot >= 6) throw new InvalidDataException("Movement slot");
      float[] v = Vectors[slot];
      if (a[0] == 3) {
        if (a.Length != 5 && a.Length != 6) throw new InvalidDataException("Velocity multipliers");
        // Divides by a[5] when present, otherwise uses percent. With a[5]=4 and a[2]=2, X is
        // halved; with five arguments, a[2]=150 scales X by 1.5.
        float scale = a.Length == 6 ? F(1f / (int)a[5]) : 0.01f;
        for (int i = 0; i < 3; i++) v[i] = F(v[i] * F((int)a[i+2] * scale)); v[3] = 0; return 0;
      }
      if (a[0] == 4) {
        if (a.Length != 2 && a.Length != 3) throw new InvalidDataException("World velocity capture");
        // Copies all four elements of the EnvironmentWorld vector computed by the last Advance,
        // optionally scaled by a[2] percent.
        float scale = a.Length == 3 ? F((int)a[2] * 0.01f) : 1f;
        for (int i = 0; i < 4; i++) v[i] = F(EnvironmentWorld[i] * scale);
        return 0;
      }
      if (a[0] == 14) {
        if (a.Length != 3) throw new InvalidDataException("Velocity magnitude limit");
        // The limit is a[2] in hundredths taken as absolute, so 250 and -250 both cap the length
        // at 2.5.
        float limit = Math.Abs(F((int)a[2] / 100f));
        float length = (float)Math.Sqrt(F(F(F(v[0] * v[0]) + F(v[1] * v[1])) + F(v[2] * v[2])));
        // Only XYZ length is measured but all four elements scale: v=(3,4,0) with limit 2.5 has
        // length 5, scale 0.5, giving (1.5,2,0). Vectors at or below the limit stay unchanged.
        if (length > limit) { float scale = F(limit / length); for (int i = 0; i < 4; i++) v[i] = F(v[i] * scale); }
        return 0;
      }
      throw new InvalidDataException("Unported velocity command " + a[0]);
    }
    /// <summary>
    /// Order matters. Slot 0 and the gravity slot are refreshed first. Root plus slot 1 is combined
    /// with World through OriginalBodyMatrixMath.Multiply. Slots 2 to 5 are then added straight
    /// onto World's translation column, and velocities come from the translation change against
    /// previous.
    /// </summary>
    public void Advance(Matrix4x4 rootDelta, float delta, float scale) {
      Matrix4x4 previous = World;
      Matrix4x4 root = rootDelta;
      for (int i = 0; i < 3; i++) root[i, 3] = F(rootDelta[i, 3] * scale);
      // Overwrites slot 0 with the scaled root translation and W set to zero, replacing anything a
      // command stored there.
      if (Enabled[0]) for (int i = 0; i < 4; i++) Vectors[0][i] = i == 3 ? 0 : root[i, 3];
      if (Enabled[4] && !GravityFrozen && !GravityDisabled) {
        float[] g = Vectors[4];
        // Without grounding, Y drops by Gravity times a fixed per-step amount; grounded gravity
        // skips the drop but is still clamped.
        if (!GroundedGravity) g[1] = F(g[1] - F(Gravity * 0.081748426f));
        float lower = F(Minimum * -6f), upper = F(Maximum * 5f);
        // With Minimum and Maximum at 1, Y is kept within -6 to 5.
        g[1] = g[1] < lower ? lower : Math.Min(upper, g[1]);
      }
      // Slots 3 and 5 are accepted only while their XYZ is zero; a nonzero value throws rather
      // than being integrated here.
      if (Enabled[3]) { if (Vectors[3][0] != 0 || Vectors[3][1] != 0 || Vectors[3][2] != 0) throw new InvalidDataException("Unported nonzero slot3 update"); }
      if (Enabled[5]) { if (Vectors[5][0] != 0 || Vectors[5][1] != 0 || Vectors[5][2] != 0) throw new InvalidDataException("Unported nonzero slot5 update"); }
      // Uses the root transform, or identity when slot 0 is disabled; the root's rotation only
      // reaches World through slot 0.
      Matrix4x4 translation = Enabled[0] ? root : Matrix4x4.identity;
      float actorScale = F(delta * scale);
      if (Enabled[1])
        for (int i = 0; i < 3; i++) translation[i, 3] = F(translation[i, 3] + F(Vectors[1][i] * actorScale));
      World = OriginalBodyMatrixMath.Multiply(World, translation);
      foreach (int slot in new[] { 2, 3, 4, 5 }) if (Enabled[slot]) for (int i = 0; i < 3; i++) {
        // Slot 3, and slot 4's Y when it is zero or negative, use raw delta; everything else uses
        // delta times scale. With delta 0.5 and scale 2, a slot-4 Y of -1 moves World by -0.5,
        // while a slot-2 X of 1 moves it by 1.
        float used = slot == 3 ? delta : slot == 4 && i == 1 && Vectors[slot][1] <= 0 ? delta : actorScale;
        World[i, 3] = F(World[i, 3] + F(Vectors[slot][i] * used));
      }
      // Near-zero delta or scale is replaced by 1. EnvironmentWorld divides by delta times scale,
      // while EnvironmentRoot divides by delta only.
      float inverseDelta = delta > 0.000001f ? F(1f / delta) : 1f;
      if (scale > 0.000001f) inverseDelta = F(inverseDelta / scale);
      float environmentInverse = delta > 0.000001f ? F(1f / delta) : 1f;
      for (int i = 0; i < 3; i++) {
        EnvironmentWorld[i] = F(F(World[i, 3] - previous[i, 3]) * inverseDelta);
        EnvironmentRoot[i] = F(Vectors[0][i] * environmentInverse);
        // Slot 3 is subtracted as a velocity, unscaled by delta.
        EnvironmentWithoutSlot3[i] = F(EnvironmentWorld[i] - Vectors[3][i]);
      }
    }
    /// <summary>
    /// Layout: per slot an enabled flag and four floats, World row by row, three four-float
    /// environment vectors, three gravity flags, then Gravity, Minimum and Maximum.
    /// </summary>
    public void Write(BinaryWriter output) {
      for (int i = 0; i < 6; i++) { output.Write(Enabled[i]); foreach (float f in Vectors[i]) output.Write(f); }
      for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) output.Write(World[y, x]);
      foreach (float[] vector in new[] { EnvironmentWorld, EnvironmentRoot, EnvironmentWithoutSlot3 })
        foreach (float value in vector) output.Write(value);
      output.Write(GravityFrozen); output.Write(GravityDisabled); output.Write(GroundedGravity);
      output.Write(Gravity); output.Write(Minimum); output.Write(Maximum);
    }
  }

  public sealed class OriginalTaskVelocityObserver : IDisposable {
    private readonly OriginalPoseKeys[] clips; private readonly OriginalRootMotion motion = new OriginalRootMotion();
    private readonly OriginalClockRoots[] roots; private readonly OriginalSceneVelocity movement = new OriginalSceneVelocity();
    private readonly BinaryWriter output; private readonly BinaryWriter warmOutput; private Matrix4x4 current = Matrix4x4.identity;
    public int Selector; private bool paused; public Matrix4x4 ActorWorld => movement.World;
    private static float F(float v) => System.BitConverter.ToSingle(System.BitConverter.GetBytes(v), 0);
    private static float[] Floats(BinaryReader r, int n) { float[] a = new float[n]; for (int i = 0; i < n; i++) a[i] = r.ReadSingle(); return a; }
    /// <summary>
    /// Reads the asset file to its exact end, and any trailing bytes throw. Both channels get root
    /// sets sharing one sampler built from the four bind values. Then creates the main output and a
    /// sibling .warm file, each opened with an eight-byte tag, 1 and a fixed count.
    /// </summary>
    public OriginalTaskVelocityObserver(string assets, string target) {
      using (BinaryReader r = new BinaryReader(File.OpenRead(assets))) {
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWTRS1" || r.ReadInt32() != 1) throw new InvalidDataException("Task root assets");
        float[] bind = Floats(r, 4); float attributeA = r.ReadSingle(), attributeB = r.ReadSingle(); int n = r.ReadInt32(); clips = new OriginalPoseKeys[n];
        // The stored key count is multiplied by ten to give the number of root-key floats per
        // clip.
        for (int i = 0; i < n; i++) { clips[i] = new OriginalPoseKeys { frames = r.ReadInt32(), durationSeconds = r.ReadSingle(), rootKeys = Floats(r, r.ReadInt32() * 10) }; }
        OriginalPoseSampler sampler = new OriginalPoseSampler(1, bind[0], bind[1], bind[2], bind[3]);
        roots = new[] { new OriginalClockRoots(2, sampler, attributeA, attributeB, bind[0], bind[1], 1),
                        new OriginalClockRoots(2, sampler, attributeA, attributeB, bind[0], bind[1], 1) };
        if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Task root assets EOF");
      }
      output = new BinaryWriter(File.Create(target)); output.Write(Encoding.ASCII.GetBytes("HWEWTVR1")); output.Write(1); output.Write(122);
      warmOutput = new BinaryWriter(File.Create(target + ".warm")); warmOutput.Write(Encoding.ASCII.GetBytes("HWEWTVW1")); warmOutput.Write(1); warmOutput.Write(14);
    }
    /// <summary>
    /// Binds each channel's most recently activated clock id to the warm clip at 0, with Rate times
    /// LastDelta as the step. Then samples every bound clock.
    /// </summary>
    public void BindWarm(OriginalTaskAnimationClock scene, int index) {
      for (int channel = 0; channel < 2; channel++) {
        OriginalClockController controller = scene.Channels[channel];
        int actualId = controller.Pool.Active[controller.Pool.Active.Count - 1];
        roots[channel].Bind(actualId, clips[index], 0, F(controller.Rate * controller.LastDelta));
      }
      Source(scene);
    }
    public void OnAnimation(OriginalTaskAnimationClock scene, int tag, uint[] args) {
      // Only command 2 rebinds; args[4] reaches Bind in hundredths, so 150 becomes 1.5.
      if (args[0] != 2) return;
      int channel = OriginalTaskAnimationClock.Channel(tag);
      OriginalClockController controller = scene.Channels[channel];
      int actualId = controller.Pool.Active[controller.Pool.Active.Count - 1];
      roots[channel].Bind(actualId, clips[controller.Clocks[actualId].Clip], F((int)args[4] * 0.01f), F(controller.Rate * controller.LastDelta));
      motion.OnSourcePoseBound(args[1], 3251580306u, tag, Selector);
    }
    public void Source(OriginalTaskAnimationClock scene) {
      for (int channel = 0; channel < 2; channel++) for (int id = 0; id < 2; id++) {
        OriginalAnimationClock clock = scene.Channels[channel].Clocks[id];
        // A negative Clip marks an unbound clock, which is skipped.
        if (clock.Clip >= 0) roots[channel].Sample(id, clips[clock.Clip], clock.Time);
      }
    }
    public void AdvanceSlot(OriginalTaskAnimationClock scene, bool pause) {
      // Advances motion from the selected channel's active root, then moves the actor by
      // motion.Delta with delta and scale of 1; current takes motion.Previous as it stands after
      // that advance.
      paused = pause; motion.Advance(roots[Selector].Active(scene.Channels[Selector]), pause);
      current = motion.Previous; movement.Advance(motion.Delta, 1f, 1f);
    }
    public uint VelocityCommand(uint[] a) { return movement.Syscall(a); }
    public uint Select(OriginalTaskAnimationClock scene, uint[] a) {
      // Accepts only the pair 9 and tag. Switching channels reseeds motion.Previous from the new
      // channel's active root, and reselecting the current channel changes nothing.
      if (a.Length != 2 || a[0] != 9) throw new InvalidDataException("Root selector arguments");
      int channel = OriginalTaskAnimationClock.Channel((int)a[1]);
      if (channel != Selector) { Selector = channel; motion.Previous = roots[channel].Active(scene.Channels[channel]); }
      return 0;
    }
    private void Matrix(Matrix4x4 m) { for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) output.Write(m[y, x]); }
    /// <summary>
    /// Record layout: index and phase, then per channel and clock id a bound flag, three matrices
    /// and seven offset floats. After those come both active roots, Selector, paused, three motion
    /// matrices and the movement state.
    /// </summary>
    public void Write(int index, int phase, OriginalTaskAnimationClock scene) {
      output.Write(index); output.Write(phase);
      for (int channel = 0; channel < 2; channel++) for (int id = 0; id < 2; id++) {
        output.Write(scene.Channels[channel].Clocks[id].Clip >= 0); OriginalRootClockState state = roots[channel].States[id];
        Matrix(state.Current); Matrix(state.Previous); Matrix(state.Baseline);
        foreach (float f in new[] { state.OffsetRotation.x, state.OffsetRotation.y, state.OffsetRotation.z, state.OffsetRotation.w, state.OffsetTranslation.x, state.OffsetTranslation.y, state.OffsetTranslation.z }) output.Write(f);
      }
      for (int channel = 0; channel < 2; channel++) Matrix(roots[channel].Active(scene.Channels[channel])); output.Write(Selector); output.Write(paused); Matrix(motion.Previous); Matrix(current); Matrix(motion.Delta);
      movement.Write(output);
    }
    /// <summary>
    /// A warm record holds only the index, motion.Delta and the movement state.
    /// </summary>
    public void WriteWarm(int index) {
      warmOutput.Write(index);
      for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) warmOutput.Write(motion.Delta[y, x]);
      movement.Write(warmOutput);
    }
    public void Dispose() { output.Dispose(); warmOutput.Dispose(); }
  }
}
