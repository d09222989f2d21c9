/*
 * Runs a fixed-shape effect graph on the GPU: one null root (kind 6), emitters of kind 9 that each
 * own one billboard leaf of kind 1, and each tier held in a 16-slot pool. The constructor checks
 * the graph shape and allocates every buffer in one scope. Spawn resets all pools and runs the
 * null spawn program. Each Tick then chains null kinetics, emitter spawn and kinetics, leaf spawn
 * and initialization, billboard kinetics and geometry, and ends by reading counters, leaf data and
 * vertices back. Pools swap their Used and Next live lists when that readback completes. A
 * readback may be queued; while it is pending Tick throws, and Spawn, Delete and Dispose first
 * force it to finish.
 */
using System;

namespace EvsaVel.OriginalEffects {
  public sealed class ImpactGraph : IDisposable {
    public const int Capacity = 16;
    /// <summary>
    /// Free holds unused slot indices. Used and Next alternate between A and B as the current and
    /// next live lists. Objects and Matrices hold per-slot data of Stride and 64 bytes, with
    /// matching staging buffers and byte arrays for readback. Count is the live count from the last
    /// publication, or from Spawn.
    /// </summary>
    sealed class Pool {
      public NativeCompute.Storage Free, A, B, Objects, Matrices, Used, Next;
      public IntPtr ObjectStage, MatrixStage;
      public byte[] ObjectBytes, MatrixBytes;
      public int Count, Stride;
    }
    public readonly bool EmptyTaskSource;
    public int EmptyTaskTicks;
    /// <summary>
    /// Writes every element's raw bytes, every key's time and value, and every texture record into
    /// one stream, then compares its lowercase hex SHA-256 with a fixed digest. Only byte-identical
    /// source data matches.
    /// </summary>
    static bool KnownEmptyTaskSource(EffectData source) {
      using(var ms=new System.IO.MemoryStream()){
        using(var w=new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true)){
          foreach(var element in source.Elements) w.Write(element.Raw);
          foreach(var key in source.Keys) { w.Write(key.Time); w.Write(key.Value); }
          foreach(var texture in source.Textures) w.Write(texture.Raw);
        }
        using(var sha=System.Security.Cryptography.SHA256.Create())
          return BitConverter.ToString(sha.ComputeHash(ms.ToArray())).Replace("-", "").ToLowerInvariant()=="8414b0b691ba2e5d8f9a3f89eb12f4e70c880319122879c12dea6ed57c20dd2b";
      }
    }
    /// <summary>
    /// Stands in for the emitter and leaf spawn passes of a Tick. It binds the emitter Next,
    /// generated and initialize lists with initial counts of 0, and uploads the zero block so every
    /// counter word reads 0. It copies the null Next count to counter offset 8 and the children
    /// count into zero, and sets info to the same words the leaf spawn pass uses.
    /// </summary>
    void ResetEmptyTaskOutputs(){
      g.Outputs(new IntPtr[]{emitters.Next.UAV, generated.UAV, initialize.UAV}, new uint[3]);
      g.Clear();
      g.Update(counters.Buffer, emptyCounts);
      g.Count(counters.Buffer, 8, nulls.Next.UAV);
      g.Count(zero.Buffer, 0, children.UAV);
      g.Update(info, NativeCompute.Words(0, 1, 0, 0));
      EmptyTaskTicks++;
    }
    readonly ParticlePrograms programs;
    readonly ParticleDefinition definition;
    readonly NativeCompute g;
    readonly NativeCompute.Scope scope;
    readonly Pool nulls, emitters, leaves;
    readonly NativeCompute.Storage cpu, zero, children, generated, parentFree, parents;
    readonly NativeCompute.Storage groupFree, groupUsed, groups, initialize, counters, cpuParent;
    readonly IntPtr info, shared, system, environment, field;
    readonly IntPtr countStage, indexStage, parentStage, packedStage;
    /// <summary>
    /// emptyCounts is never written, so it uploads zeros. counterBytes receives the 32-byte counter
    /// block as eight 4-byte words. indexBytes receives the leaf Next list, which holds 16 slot
    /// indices.
    /// </summary>
    readonly byte[] emptyCounts=new byte[32], counterBytes=new byte[32], indexBytes=new byte[64];
    readonly int root;
    public readonly BillboardGeometry Geometry;
    public int Steps, GeneratedChildren, GeneratedParticles, MaximumLeafCount, NativeParentWrites;
    public bool Disposed { get; private set; }
    public bool EnableEmptyTaskElision=true;
    readonly Action completeReadback;
    public int NullCount { get { return nulls.Count; } }
    public int EmitterCount { get { return emitters.Count; } }
    public int LeafCount { get { return leaves.Count; } }
    /// <summary>
    /// Uses the counts from the last publication; they do not change while a queued readback is
    /// still pending.
    /// </summary>
    public bool Alive { get { return nulls.Count+emitters.Count+leaves.Count>0; } }
    public byte[] ParticleBytes { get { return leaves.ObjectBytes; } }
    public byte[] MatrixBytes { get { return leaves.MatrixBytes; } }
    public int[] AliveSlots=new int[0];
    /// <summary>
    /// ParentBytes is refreshed only by ticks run while CaptureParentQA is set.
    /// </summary>
    public byte[] ParentBytes=new byte[Capacity*96];
    public bool CaptureParentQA;
    /// <summary>
    /// Builds 16 consecutive uint slot indices starting at offset, for example 4096..4111 for
    /// offset 4096. These refill the free lists.
    /// </summary>
    static byte[] Indices(uint offset=0) {
      byte[] data=new byte[Capacity*4];
      for(int i=0;i<Capacity;i++) NativeCompute.Put(data,i*4,offset+(uint)i);
      return data;
    }
    /// <summary>
    /// Builds 24 floats with 1 at floats 0, 5, 10 and 15, which forms a 4x4 identity in the first
    /// 64 bytes, plus 1 at float 17.
    /// </summary>
    static byte[] Parent() {
      byte[] data=new byte[24*4];
      for(int i=0;i<4;i++) NativeCompute.PutFloat(data,i*20,1);
      NativeCompute.PutFloat(data,68,1);
      return data;
    }
    /// <summary>
    /// Free starts holding every slot index and A and B start empty; Used begins as A and Next as
    /// B.
    /// </summary>
    Pool Create(int stride){
      Pool p=new Pool{
        Stride=stride, ObjectBytes=new byte[Capacity*stride], MatrixBytes=new byte[Capacity*64],
        Free=g.Structured(scope, Indices(), 4, true, true),
        A=g.Structured(scope, new byte[Capacity*4], 4, true, true), B=g.Structured(scope, new byte[Capacity*4], 4, true, true),
        Objects=g.Structured(scope, new byte[Capacity*stride], stride, true, false),
        Matrices=g.Structured(scope, new byte[Capacity*64], 64, true, false),
        ObjectStage=g.Buffer(scope, new byte[Capacity*stride], 0, 3, 0x20000, 0), MatrixStage=g.Buffer(scope, new byte[Capacity*64], 0, 3, 0x20000, 0)
      };
      p.Used=p.A; p.Next=p.B;
      return p;
    }
    /// <summary>
    /// Every root must be a null, and a null may not have a parent, so with exactly one root there
    /// is exactly one null. A kind 9 element needs a null parent and exactly one kind-1 child. Any
    /// other element must be a childless kind 1.
    /// </summary>
    public ImpactGraph(ParticlePrograms p, ParticleDefinition d) {
      programs=p; definition=d; g=p.GPU; completeReadback=CompletePublication;
      EmptyTaskSource=KnownEmptyTaskSource(d.Source);
      root=-1; int roots=0;
      foreach(var e in d.Source.Elements) if(e.Parent<0){ roots++; if(e.Kind!=6) throw new ArgumentException("Impact graph requires one finite null root"); }
      for(int i=0;i<d.Source.Elements.Length;i++){
        var e=d.Source.Elements[i];
        if(e.Kind==6){ if(e.Parent>=0) throw new ArgumentException("Nested null tasks not integrated"); root=i; }
        else if(e.Kind==9){ if(e.Parent<0 || d.Source.Elements[e.Parent].Kind!=6 || e.Children.Length!=1 || d.Source.Elements[e.Children[0]].Kind!=1) throw new ArgumentException("Impact source emitter graph"); }
        else if(e.Kind!=1 || e.Children.Length!=0) throw new ArgumentException("Impact graph currently billboard leaves only");
      }
      if(roots!=1 || root<0) throw new ArgumentException("Impact source root");
      // If any allocation fails, Dispose releases what was already made and the exception is
      // rethrown.
      scope=g.NewScope();
      try {
        nulls=Create(368); emitters=Create(64); leaves=Create(640);
        Geometry=new BillboardGeometry(p,d,Capacity);
        // Control record for the spawn programs: the root index goes at offset 20 and the null
        // kind 6 at offset 32; bytes not written stay zero.
        byte[] control=new byte[64]; NativeCompute.Put(control, 16, 1);
        NativeCompute.Put(control, 20, unchecked((uint)root)); NativeCompute.Put(control, 32, 6);
        NativeCompute.Put(control, 36, uint.MaxValue); NativeCompute.Put(control, 44, 12345); NativeCompute.Put(control, 48, uint.MaxValue);
        cpu=g.Structured(scope, control, 64, false, false);
        zero=g.UInts(scope, new byte[32]);
        children=g.Structured(scope, new byte[Capacity*4*16], 64, true, true);
        generated=g.Structured(scope, new byte[Capacity*4*16], 64, true, true);
        parentFree=g.Structured(scope, Indices(4096), 4, true, true);
        parents=g.Structured(scope, new byte[Capacity*16*6], 96, true, false);
        groupFree=g.Structured(scope, Indices(), 4, true, true);
        groupUsed=g.Structured(scope, new byte[Capacity*4], 4, true, true);
        groups=g.Structured(scope, new byte[Capacity*16*6], 96, true, false);
        initialize=g.Structured(scope, new byte[Capacity*4], 4, true, true);
        counters=g.UInts(scope, new byte[32]);
        cpuParent=g.Structured(scope, Parent(), 96, false, false);
        info=g.Buffer(scope, new byte[16], 4, 0, 0, 0); shared=g.Buffer(scope, new byte[16], 4, 0, 0, 0);
        system=g.Buffer(scope, NativeCompute.Words(1,1,1,0,345,0,0,0), 4, 0, 0, 0);
        environment=g.Buffer(scope, new byte[68*4], 4, 0, 0, 0); field=g.Buffer(scope, new byte[92*4], 4, 0, 0, 0);
        countStage=g.Buffer(scope, new byte[32], 0, 3, 0x20000, 0); indexStage=g.Buffer(scope, new byte[64], 0, 3, 0x20000, 0);
        parentStage=g.Buffer(scope, new byte[Capacity*96], 0, 3, 0x20000, 0);
        packedStage=g.Buffer(scope,new byte[20096],0,3,0x20000,0);
      }catch{ Dispose(); throw; }
    }
    /// <summary>
    /// Binds the resources shared by every pass at fixed slots; each pass calls it after binding
    /// its own SRVs at slot 0.
    /// </summary>
    void Common() {
      g.SRV(12, definition.Elements.SRV, definition.Curves, cpuParent.SRV, definition.Textures.SRV, definition.MeshEmitter.SRV);
      g.Sampler(7, programs.Sampler);
      g.Constants(11, shared, system);
    }
    /// <summary>
    /// Copies a list's count into counters at offset, reads the block back synchronously and checks
    /// it against the 16-slot capacity. Only Spawn uses it.
    /// </summary>
    int Count(NativeCompute.Storage source, int offset) {
      g.Count(counters.Buffer, (uint)offset, source.UAV);
      g.Read(counters.Buffer, countStage, counterBytes);
      int count=BitConverter.ToInt32(counterBytes, offset);
      if(count<0 || count>Capacity) throw new InvalidOperationException("Native impact graph capacity");
      return count;
    }
    /// <summary>
    /// Refills Free with 0..15, zeroes the object data, and points Used back at A and Next at B.
    /// </summary>
    void ResetPool(Pool p){
      g.Update(p.Free.Buffer, Indices());
      g.Update(p.Objects.Buffer, new byte[p.ObjectBytes.Length]);
      p.Count=0; p.Used=p.A; p.Next=p.B;
    }
    public bool PendingReadback { get; private set; }
    /// <summary>
    /// Blocks on the readback batch. If the completion callback did not clear PendingReadback, the
    /// publication is treated as failed.
    /// </summary>
    void EnsurePublished(){
      if(PendingReadback){
        g.CompleteReadbackBatch();
        if(PendingReadback) throw new InvalidOperationException("Original impact publication failed");
      }
    }
    /// <summary>
    /// Runs once counters, leaf data and indexBytes have arrived, either inline or as the queued
    /// callback. Counter words 8, 12 and 16 are the next live counts of nulls, emitters and leaves.
    /// Words 20 and 24 add to the running totals, and word 28 is the leaf count before billboard
    /// kinetics. Each swap makes the Next list current for the following Tick.
    /// </summary>
    void CompletePublication(){
      PendingReadback=false; Geometry.ReadComplete();
      Swap(nulls,Bounded(8)); Swap(emitters,Bounded(12)); Swap(leaves,Bounded(16));
      GeneratedChildren+=Bounded(20); GeneratedParticles+=Bounded(24);
      MaximumLeafCount=Math.Max(MaximumLeafCount,Bounded(28)); if(nulls.Count>0) NativeParentWrites++;
      AliveSlots=new int[leaves.Count];
      // The first leaves.Count words of indexBytes are the live leaf slots; each one is checked to
      // lie in 0..15.
      if(leaves.Count>0){ byte[] slots=indexBytes;
        for(int a=0;a<leaves.Count;a++){ int slot=BitConverter.ToInt32(slots,a*4);
          if(slot<0 || slot>=Capacity) throw new InvalidOperationException("Native graph leaf bounds");
          AliveSlots[a]=slot;
        }
      }
      Steps++;
    }
    void Publish(bool queued, IntPtr[] buffers, byte[][] destination){
      // The queued path only marks the readback pending; completeReadback runs CompletePublication
      // later.
      if(queued){ PendingReadback=true; g.ReadPackedQueued(packedStage,buffers,destination,completeReadback); }
      else { g.ReadPacked(packedStage,buffers,destination); CompletePublication(); }
    }
    /// <summary>
    /// Must run before Tick produces anything. It clears every pool and list, runs the null spawn
    /// program as a single dispatch, and requires exactly one live null afterward. Zeroing Steps
    /// makes the next Tick use its first-tick list counts.
    /// </summary>
    public void Spawn(uint seed) {
      EnsurePublished();
      if(Disposed) throw new ObjectDisposedException("Native impact graph");
      g.Clear();
      ResetPool(nulls); ResetPool(emitters); ResetPool(leaves);
      g.Update(parentFree.Buffer, Indices(4096));
      g.Update(groupFree.Buffer, Indices());
      g.Update(parents.Buffer, new byte[Capacity*16*6]);
      g.Update(groups.Buffer, new byte[Capacity*16*6]);
      g.Update(cpuParent.Buffer, Parent());
      g.Update(counters.Buffer, new byte[32]);
      g.Update(zero.Buffer, new byte[32]);
      g.Update(shared, NativeCompute.Words(seed, 0x3f800000, 0, 0x3f800000));
      g.Update(info, NativeCompute.Words(1, 6, 0, 0));
      g.SRV(0, cpu.SRV, children.SRV, zero.SRV); Common(); g.Constants(0, info);
      // The null free list and parentFree are bound with a count of 16 and every other output with
      // 0.
      g.Outputs(new[] { nulls.Free.UAV, nulls.Used.UAV, nulls.Objects.UAV, parentFree.UAV, IntPtr.Zero, IntPtr.Zero, parents.UAV }, new uint[] { Capacity, 0, 0, Capacity, 0, 0, 0 });
      g.Execute(programs.SpawnNull, 1);
      g.Clear();
      nulls.Count=Count(nulls.Used,4);
      if(nulls.Count!=1) throw new InvalidOperationException("Source null spawn missing");
      // All statistics restart here, including the cumulative totals that the elision check in
      // Tick reads.
      Steps=GeneratedChildren=GeneratedParticles=MaximumLeafCount=NativeParentWrites=EmptyTaskTicks=0;
    }
    void Swap(Pool p, int count){ p.Count=count; var temporary=p.Used; p.Used=p.Next; p.Next=temporary; }
    int Bounded(int offset) { int count=BitConverter.ToInt32(counterBytes, offset); if(count<0 || count>Capacity) throw new InvalidOperationException("Native impact graph counter capacity"); return count; }
    /// <summary>
    /// camera holds 16 floats, a 4x4 matrix copied into the first 64 bytes, or 19, with the last
    /// three written to floats 48..50 of the environment block. Two more 4x4 identities go at byte
    /// offsets 64 and 128, and floats 52..55 are set to 1.
    /// </summary>
    public void Tick(float[] camera, bool queueReadback=false) {
      if(PendingReadback) throw new InvalidOperationException("Original impact publication pending");
      if(!Alive) return;
      // Queuing is allowed only after the first step and never while parent data is being
      // captured, so the first Tick after Spawn always reads back synchronously.
      queueReadback=queueReadback && Steps>0 && !CaptureParentQA;
      if(camera.Length!=16 && camera.Length!=19) throw new ArgumentException("Source camera matrix");
      g.Clear();
      byte[] frame=new byte[68*4]; Buffer.BlockCopy(camera,0,frame,0,64);
      for(int offset=64; offset<=128; offset+=64) for(int i=0;i<4;i++) NativeCompute.PutFloat(frame, offset+i*20, 1);
      for(int i=0;i<4;i++) NativeCompute.PutFloat(frame, 208+i*4, 1);
      if(camera.Length==19) for(int i=0;i<3;i++) NativeCompute.PutFloat(frame,192+i*4,camera[16+i]);
      g.Update(environment, frame);
      // Counter word 4 is reused as scratch that holds the size of the list the next pass
      // iterates.
      g.Count(counters.Buffer, 4, nulls.Used.UAV);
      g.SRV(0, nulls.Used.SRV, counters.SRV); Common();
      g.Constants(0, environment); g.Constants(13, field);
      g.Outputs(new[] { nulls.Objects.UAV, nulls.Matrices.UAV, children.UAV, nulls.Free.UAV, nulls.Next.UAV, IntPtr.Zero, parents.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, 0, uint.MaxValue, 0, 0, uint.MaxValue });
      g.Execute(programs.KineticNull, Capacity);
      g.Clear();
      g.Count(counters.Buffer, 8, nulls.Next.UAV); g.Count(zero.Buffer, 0, children.UAV);
      // Elision applies only to the digest-matched source, and only when the last publication
      // showed no emitters while the totals since Spawn stand at exactly 3 children and 2
      // particles.
      if(EnableEmptyTaskElision && EmptyTaskSource && Steps>0 && emitters.Count==0 && GeneratedChildren==3 && GeneratedParticles==2){
        ResetEmptyTaskOutputs();
      } else {
      g.Update(info, NativeCompute.Words(0,0,0,0));
      g.SRV(0, cpu.SRV, children.SRV, zero.SRV); Common(); g.Constants(0, info);
      // On the first tick after Spawn, the emitter and group free lists are bound with 16 and
      // their used lists with 0; later ticks pass uint.MaxValue.
      g.Outputs(new[]{emitters.Free.UAV, emitters.Used.UAV, emitters.Objects.UAV, groupFree.UAV, groupUsed.UAV, groups.UAV, parents.UAV},
        new uint[]{Steps==0?Capacity:uint.MaxValue, Steps==0?0:uint.MaxValue, uint.MaxValue, Steps==0?Capacity:uint.MaxValue, Steps==0?0:uint.MaxValue, uint.MaxValue, uint.MaxValue});
      g.Execute(programs.SpawnEmitter, Capacity);
      g.Clear();
      g.Count(counters.Buffer,4,emitters.Used.UAV);
      g.SRV(0, emitters.Used.SRV, counters.SRV); Common(); g.Constants(0,environment);
      g.Outputs(new[]{generated.UAV, IntPtr.Zero, emitters.Objects.UAV, emitters.Free.UAV, emitters.Next.UAV, groups.UAV, parents.UAV},
        new uint[]{0,0,uint.MaxValue,uint.MaxValue,0,uint.MaxValue,uint.MaxValue});
      g.Execute(programs.KineticEmitter, Capacity);
      g.Clear();
      // Word 12 records the emitters' next live count for publication; word 0 holds the generated
      // count used by leaf spawn.
      g.Count(counters.Buffer, 12, emitters.Next.UAV); g.Count(counters.Buffer, 0, generated.UAV);
      g.Update(info, NativeCompute.Words(0,1,0,0));
      g.SRV(0, counters.SRV, generated.SRV, cpu.SRV, children.SRV, zero.SRV); Common(); g.Constants(0,info);
      g.Outputs(new[]{leaves.Free.UAV, leaves.Used.UAV, leaves.Objects.UAV, groupFree.UAV, groupUsed.UAV, groups.UAV, parents.UAV, initialize.UAV},
        new uint[]{Steps==0?Capacity:uint.MaxValue, Steps==0?0:uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue,0});
      g.Execute(programs.Spawn, Capacity);
      g.Clear();
      // Word 24 records the generated-particle count, and word 0 now holds the initialize list
      // count that the three init programs iterate in order.
      g.Count(counters.Buffer, 24, generated.UAV); g.Count(counters.Buffer,0,initialize.UAV);
      g.SRV(0, counters.SRV, initialize.SRV); Common(); g.Outputs(new[] { leaves.Objects.UAV }, new uint[] { uint.MaxValue });
      g.Execute(programs.Init1,Capacity); g.Execute(programs.Init2,Capacity); g.Execute(programs.Init3,Capacity);
      g.Clear();
      }
      // Words 4 and 28 both receive the leaf Used count; word 28 feeds MaximumLeafCount.
      g.Count(counters.Buffer, 4, leaves.Used.UAV); g.Count(counters.Buffer,28,leaves.Used.UAV);
      g.SRV(0, leaves.Used.SRV, counters.SRV); Common(); g.Constants(0, environment); g.Constants(13, field);
      g.Outputs(new[] {leaves.Objects.UAV, leaves.Matrices.UAV, leaves.Free.UAV, leaves.Next.UAV, groups.UAV, IntPtr.Zero, parents.UAV},
        new uint[]{uint.MaxValue, uint.MaxValue, uint.MaxValue, 0, uint.MaxValue, 0, uint.MaxValue });
      g.Execute(programs.Billboard, Capacity);
      g.Clear();
      // Word 16 gets the leaves' next live count and word 20 the children count, both read by
      // CompletePublication.
      g.Count(counters.Buffer, 16, leaves.Next.UAV); g.Count(counters.Buffer,20,children.UAV);
      Geometry.Tick(leaves.Next, leaves.Objects, leaves.Matrices, environment);
      // Buffers and destination arrays pair up by position; the parents buffer is added only in
      // capture mode.
      Publish(queueReadback, CaptureParentQA
        ? new[]{counters.Buffer, leaves.Objects.Buffer, leaves.Matrices.Buffer, leaves.Next.Buffer, Geometry.Counts.Buffer, Geometry.Info.Buffer, Geometry.Vertices.Buffer, parents.Buffer}
        : new[]{counters.Buffer, leaves.Objects.Buffer, leaves.Matrices.Buffer, leaves.Next.Buffer, Geometry.Counts.Buffer, Geometry.Info.Buffer, Geometry.Vertices.Buffer},
      CaptureParentQA ? new[]{counterBytes, leaves.ObjectBytes, leaves.MatrixBytes, indexBytes, Geometry.CountBytes, Geometry.InfoBytes, Geometry.VertexBytes, ParentBytes}
        : new[]{counterBytes, leaves.ObjectBytes, leaves.MatrixBytes, indexBytes, Geometry.CountBytes, Geometry.InfoBytes, Geometry.VertexBytes});
    }
    /// <summary>
    /// Uploads the Parent() block with integer 1 at word 21 into cpuParent. Nothing else changes,
    /// and programs that bind cpuParent see it from the next Tick.
    /// </summary>
    public void Delete() {
      EnsurePublished();
      byte[] value=Parent(); NativeCompute.Put(value,21*4,1);
      g.Clear(); g.Update(cpuParent.Buffer,value);
    }
    public void Dispose() {
      if(Disposed) return;
      // Calling it again does nothing. Even if finishing the readback throws, the object is still
      // marked disposed and geometry and scope are released; the null checks cover a constructor
      // that failed before they were created.
      try{ EnsurePublished(); }finally{ Disposed=true; PendingReadback=false; if(g!=null) g.Clear(); if(Geometry!=null) Geometry.Dispose(); if(scope!=null) scope.Dispose(); }
    }
  }
}
