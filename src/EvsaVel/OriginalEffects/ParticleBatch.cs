/*
 * Runs one batch of up to 16 particles on the GPU through NativeCompute, either billboard sprites
 * (kind 1) or models (kind 3). The constructor builds one request per emitter node and allocates
 * every GPU buffer inside a single scope. Spawn resets the free lists and object storage, then
 * runs the spawn and three init programs. Each Tick rewrites the camera environment, simulates the
 * live list into a second list, lets the geometry object build its output, and reads everything
 * back in one packed copy. The two live-index lists swap roles after each Tick. Dispose releases
 * the scope and the geometry and turns Tick into a no-op.
 */
using System;

namespace EvsaVel.OriginalEffects {
  /// Native lifecycle, simulation and rendering for one fixed GPU slot.
  public sealed class ParticleBatch : IDisposable {
    /// <summary>
    /// Upper bound on live particles. It also sizes every per-slot buffer and the readback arrays.
    /// </summary>
    public const int Capacity = 16;
    /// <summary>
    /// Slot numbers 0 to 15, written four bytes apiece. These seed both free lists.
    /// </summary>
    static byte[] Indices() {
      var bytes = new byte[Capacity * 4];
      for (var i = 0; i < Capacity; i++) NativeCompute.Put(bytes, i * 4, (uint)i);
      return bytes;
    }
    /// <summary>
    /// Writes 1f at bytes 0, 20, 40 and 60. Those are float indices 0, 5, 10 and 15, the diagonal
    /// of the first 64-byte 4x4 block. A further 1f goes at byte 68, and the rest stays zero.
    /// </summary>
    static byte[] Parent() {
      var bytes = new byte[96];
      for (var i = 0; i < 4; i++) NativeCompute.PutFloat(bytes, i * 20, 1f);
      NativeCompute.PutFloat(bytes, 68, 1f);
      return bytes;
    }
    public readonly ParticleDefinition Definition;
    public readonly int Kind;
    public readonly int[] NodeIndices;
    public readonly BillboardGeometry SpriteGeometry;
    public readonly ModelGeometry ModelGeometry;
    /// <summary>
    /// 640 bytes per slot match the objects record size, and 64 per slot match the matrices record
    /// size. ReadPacked fills both arrays on each Tick.
    /// </summary>
    public byte[] ParticleBytes = new byte[Capacity * 640];
    public byte[] MatrixBytes = new byte[Capacity * 64];
    public int AliveCount { get; private set; }
    /// <summary>
    /// Slot indices read back from the live list after the last Tick, each checked to lie in 0 to
    /// 15.
    /// </summary>
    public int[] AliveSlots = new int[0];
    public int Steps { get; private set; }
    public bool Disposed { get; private set; }
    readonly byte[] countBytes = new byte[16], indexBytes = new byte[Capacity * 4];
    readonly ParticlePrograms programs;
    readonly NativeCompute g;
    readonly NativeCompute.Scope scope;
    readonly NativeCompute.Storage requests, free, usedA, usedB, objects, groupFree, groupUsed, groups, parents, init, counter, zeros, cpuParent, matrices;
    readonly IntPtr spawnInfo, shared, system, environment, field, particleStage, matrixStage, countStage, indexStage, packedStage;
    /// <summary>
    /// The live list read during a Tick (used) and the one written (next). Spawn points them at
    /// usedA and usedB, and Tick swaps them.
    /// </summary>
    NativeCompute.Storage used, next;
    readonly int total;
    public ParticleBatch(ParticlePrograms p, ParticleDefinition d, int kind) {
      programs = p; Definition = d; Kind = kind;
      NodeIndices = kind == 1 ? d.SpriteNodes : d.ModelNodes;
      var emitters = kind == 1 ? d.SpriteEmitters : d.ModelEmitters;
      total = NodeIndices.Length;
      // Requires kind 1 or 3 and between 1 and 16 emitter nodes. Anything else throws before any
      // GPU resource is made.
      if ((kind != 1 && kind != 3) || total < 1 || total > Capacity)
        throw new ArgumentException("Native finite particle batch");
      // Assigned before the try block, so the catch can call Dispose and release whatever was
      // already created.
      g = p.GPU; scope = g.NewScope();
      try {
        // One 64-byte request per node: fields at 16, 20, 32, 36, 44 and 48, including the node
        // index, the kind and the matching emitter entry.
        var reqBytes = new byte[total * 64];
        for (var i = 0; i < total; i++) {
          NativeCompute.Put(reqBytes, i * 64 + 16, 1u);
          NativeCompute.Put(reqBytes, i * 64 + 20, (uint)NodeIndices[i]);
          NativeCompute.Put(reqBytes, i * 64 + 32, (uint)kind);
          NativeCompute.Put(reqBytes, i * 64 + 36, (uint)emitters[i]);
          NativeCompute.Put(reqBytes, i * 64 + 44, 12345u);
          NativeCompute.Put(reqBytes, i * 64 + 48, uint.MaxValue);
        }
        requests = g.Structured(scope, reqBytes, 64, false, false);
        free = g.Structured(scope, Indices(), 4, true, true);
        usedA = g.Structured(scope, new byte[Capacity * 4], 4, true, true);
        usedB = g.Structured(scope, new byte[Capacity * 4], 4, true, true);
        objects = g.Structured(scope, new byte[Capacity * 640], 640, true, false);
        groupFree = g.Structured(scope, Indices(), 4, true, true);
        groupUsed = g.Structured(scope, new byte[Capacity * 4], 4, true, true);
        groups = g.Structured(scope, new byte[Capacity * 96], 96, true, false);
        parents = g.Structured(scope, new byte[Capacity * 96], 96, true, false);
        init = g.Structured(scope, new byte[Capacity * 4], 4, true, true);
        // Each is 16 bytes, enough for the counts stored at byte offsets 0, 4 and 8.
        counter = g.UInts(scope, new byte[Capacity]); zeros = g.UInts(scope, new byte[Capacity]);
        cpuParent = g.Structured(scope, Parent(), 96, false, false);
        matrices = g.Structured(scope, new byte[Capacity * 64], 64, true, false);
        spawnInfo = g.Buffer(scope, NativeCompute.Words(new uint[] { (uint)total, (uint)kind, 0, 0 }), 4, 0, 0, 0);
        shared = g.Buffer(scope, NativeCompute.Words(new uint[] { 123, 0x3f800000, 0, 0x3f800000 }), 4, 0, 0, 0);
        system = g.Buffer(scope, NativeCompute.Words(new uint[] { 1, 1, 1, 0, 345, 0, 0, 0 }), 4, 0, 0, 0);
        environment = g.Buffer(scope, new byte[272], 4, 0, 0, 0);
        field = g.Buffer(scope, new byte[368], 4, 0, 0, 0);
        particleStage = g.Buffer(scope, new byte[ParticleBytes.Length], 0, 3, 131072, 0);
        matrixStage = g.Buffer(scope, new byte[MatrixBytes.Length], 0, 3, 131072, 0);
        countStage = g.Buffer(scope, new byte[Capacity], 0, 3, 131072, 0);
        indexStage = g.Buffer(scope, new byte[Capacity * 4], 0, 3, 131072, 0);
        if (kind == 1) SpriteGeometry = new BillboardGeometry(p, d, Capacity);
        else ModelGeometry = new ModelGeometry(p, d, Capacity);
        // Size depends on kind: 11376 + 16 × 448 = 18544 bytes for sprites, or 11376 + 16 × 208 =
        // 14704 bytes for models.
        var packedBytes = new byte[11376 + Capacity * (kind == 1 ? 448 : 208)];
        packedStage = g.Buffer(scope, packedBytes, 0, 3, 131072, 0);
      } catch { Dispose(); throw; }
    }
    /// <summary>
    /// Shared by Spawn and Tick: definition inputs at SRV slot 12 onward, the sampler at slot 7,
    /// and the shared and system constants at slot 11.
    /// </summary>
    void SourceBindings() {
      g.SRV(12, new IntPtr[] { Definition.Elements.SRV, Definition.Curves, cpuParent.SRV, Definition.Textures.SRV, Definition.MeshEmitter.SRV });
      g.Sampler(7, new IntPtr[] { programs.Sampler });
      g.Constants(11, new IntPtr[] { shared, system });
    }
    /// <summary>
    /// Can be called again to restart the batch, because it rewrites every list, record and counter
    /// it relies on.
    /// </summary>
    public void Spawn(uint seed) {
      if (Disposed) throw new ObjectDisposedException("ParticleBatch");
      g.Clear();
      g.Update(free.Buffer, Indices()); g.Update(groupFree.Buffer, Indices());
      g.Update(groups.Buffer, new byte[Capacity * 96]); g.Update(parents.Buffer, new byte[Capacity * 96]);
      g.Update(objects.Buffer, new byte[Capacity * 640]);
      g.Update(counter.Buffer, new byte[Capacity]);
      // Only the first word of the shared constants changes with each spawn, so the same seed
      // gives the same starting input.
      g.Update(shared, NativeCompute.Words(new uint[] { seed, 0x3f800000, 0, 0x3f800000 }));
      g.SRV(0, new IntPtr[] { zeros.SRV, requests.SRV, requests.SRV, requests.SRV, zeros.SRV });
      SourceBindings(); g.Constants(0, new IntPtr[] { spawnInfo });
      // The values 16 sit beside free and groupFree, which Indices() has just filled with all 16
      // slot numbers.
      g.Outputs(new IntPtr[] { free.UAV, usedA.UAV, objects.UAV, groupFree.UAV, groupUsed.UAV, groups.UAV, parents.UAV, init.UAV }, new uint[] { 16,0,0,16,0,0,0,0 });
      g.Execute(programs.Spawn, total);
      g.Clear();
      // Stores the init list's count at byte 0 of counter for the three init programs to read.
      g.Count(counter.Buffer, 0, init.UAV);
      g.SRV(0, new IntPtr[] { counter.SRV, init.SRV }); SourceBindings(); g.Outputs(new IntPtr[] { objects.UAV }, new uint[] { uint.MaxValue });
      g.Execute(programs.Init1, total); g.Execute(programs.Init2, total); g.Execute(programs.Init3, total);
      // Every node spawned one particle, so AliveCount starts at total. The next Tick reads usedA.
      g.Clear(); used = usedA; next = usedB; AliveCount = total; Steps = 0;
    }
    /// <summary>
    /// Does nothing before Spawn or after Dispose, because AliveCount is 0 in both cases.
    /// </summary>
    public void Tick(float[] camera) {
      if (AliveCount == 0) return;
      // Accepts a 16-float matrix, or 19 floats when three extra values follow it.
      if (camera.Length != 16 && camera.Length != 19) throw new ArgumentException("Native camera matrix");
      g.Clear();
      var env = new byte[272];
      // BlockCopy counts bytes, so 64 bytes copies all 16 camera floats.
      Buffer.BlockCopy(camera, 0, env, 0, 64);
      // Puts identity diagonals at bytes 64 and 128, then four 1f values at bytes 208 to 220.
      for (var o = 64; o <= 128; o += 64) for (var n = 0; n < 4; n++) NativeCompute.PutFloat(env, o + n * 20, 1f);
      for (var n = 0; n < 4; n++) NativeCompute.PutFloat(env, 208 + n * 4, 1f);
      // The three extra camera floats go to bytes 192, 196 and 200.
      if (camera.Length == 19) for (var n = 0; n < 3; n++) NativeCompute.PutFloat(env, 192 + n * 4, camera[16 + n]);
      g.Update(environment, env);
      // Stores the used list's count at byte 4 of counter.
      g.Count(counter.Buffer, 4, used.UAV);
      g.SRV(0, new IntPtr[] { used.SRV, counter.SRV });
      SourceBindings(); g.Constants(0, new IntPtr[] { environment }); g.Constants(13, new IntPtr[] { field });
      g.Outputs(new IntPtr[] { objects.UAV, matrices.UAV, free.UAV, next.UAV, groups.UAV, IntPtr.Zero, parents.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, 0, uint.MaxValue, 0, uint.MaxValue });
      // One invocation for each particle that was alive after the previous step.
      g.Execute(Kind == 1 ? programs.Billboard : programs.Model, AliveCount);
      g.Clear();
      // Stores the new live list's count at byte 8. That value becomes the next AliveCount.
      g.Count(counter.Buffer, 8, next.UAV);
      if (SpriteGeometry != null) {
        SpriteGeometry.Tick(next, objects, matrices, environment);
        // A single packed readback fills the counts, particle records, matrices, live indices and
        // the geometry arrays. ReadComplete then lets the geometry consume its bytes.
        g.ReadPacked(packedStage, new IntPtr[] { counter.Buffer, objects.Buffer, matrices.Buffer, next.Buffer, SpriteGeometry.Counts.Buffer, SpriteGeometry.Info.Buffer, SpriteGeometry.Vertices.Buffer }, new byte[][] { countBytes, ParticleBytes, MatrixBytes, indexBytes, SpriteGeometry.CountBytes, SpriteGeometry.InfoBytes, SpriteGeometry.VertexBytes });
        SpriteGeometry.ReadComplete();
      } else {
        ModelGeometry.Tick(next, objects, matrices, environment);
        g.ReadPacked(packedStage, new IntPtr[] { counter.Buffer, objects.Buffer, matrices.Buffer, next.Buffer, ModelGeometry.Counts.Buffer, ModelGeometry.Info.Buffer, ModelGeometry.Instances.Buffer }, new byte[][] { countBytes, ParticleBytes, MatrixBytes, indexBytes, ModelGeometry.CountBytes, ModelGeometry.InfoBytes, ModelGeometry.InstanceBytes });
        ModelGeometry.ReadComplete();
      }
      var count = BitConverter.ToInt32(countBytes, 8);
      // Throws when the count read back falls outside 0 to 16, rather than indexing past the
      // buffers.
      if (count < 0 || count > Capacity) throw new InvalidOperationException("Original particle counter overflow");
      AliveSlots = new int[count];
      for (var i = 0; i < count; i++) {
        var value = BitConverter.ToInt32(indexBytes, i * 4);
        if (value < 0 || value >= Capacity) throw new InvalidOperationException("Original live index bounds");
        AliveSlots[i] = value;
      }
      // The list just written becomes the input for the next Tick. Steps counts the completed
      // Ticks since Spawn.
      AliveCount = count; var swap = used; used = next; next = swap; Steps++;
    }
    /// <summary>
    /// Repeated calls do nothing after the first. Zeroing AliveCount makes later Ticks return at
    /// once, while Spawn throws ObjectDisposedException.
    /// </summary>
    public void Dispose() { if (Disposed) return; Disposed = true; if (g != null) g.Clear(); if (SpriteGeometry != null) SpriteGeometry.Dispose(); if (ModelGeometry != null) ModelGeometry.Dispose(); if (scope != null) scope.Dispose(); AliveCount = 0; }
  }
}
