/*
 * Runs a GPU particle simulation for one effect definition. The constructor allocates everything
 * in one NativeCompute scope: a pool per particle kind, request queues, and shared parent and
 * group records. Spawn resets that state and must come first, because Alive stays false until
 * Started is set. Each Tick then dispatches spawn, kinetic and geometry kernels in a fixed order
 * and fetches results in one packed readback. From those bytes it sets pool counts, creates
 * Auxiliary entries from queued requests, and rebuilds the parent and group free lists.
 */
using System;
using System.Collections.Generic;

namespace EvsaVel.OriginalEffects {
  public sealed class CharacterGraph : IDisposable {
    private readonly ParticlePrograms programs;
    private readonly ParticleDefinition definition;
    private readonly NativeCompute g;
    private readonly NativeCompute.Scope scope;
    private readonly bool hasNulls, hasEmitters, hasSprites, hasModels, hasStrips;
    /// <summary>
    /// requestCapacity and parentCapacity scale with count but have a floor of 256; for example,
    /// count 256 gives parentCapacity 512 and requestCapacity 2048.
    /// </summary>
    private readonly int capacity, parentCapacity, requestCapacity, rootCount, nullEmitterRootCount;
    /// <summary>
    /// There is one pool and one output queue per nesting depth of kind-6 elements, so index i
    /// holds the particles and emitted requests of depth i.
    /// </summary>
    private readonly Pool[] nulls;
    private readonly Pool emitters, nullEmitters, sprites, models, strips;
    private readonly Queue initial, generated;
    private readonly Queue[] levels;
    /// <summary>
    /// parentFree hands out indices offset by 4096 while groupFree starts at 0. Auxiliary.Parent
    /// uses the same split to tell copy indices from parent records.
    /// </summary>
    private readonly NativeCompute.Storage roots, nullEmitterRoots, empty, parents, parentFree, groups, groupFree, groupUsed, initialize, counters, cpuParent, rings;
    private readonly IntPtr information, shared, system, environment, field, packed;
    private readonly List<Pool> pools = new List<Pool>();
    private readonly byte[] counterBytes;
    private byte[] sourceParent;
    public readonly BillboardGeometry Billboard;
    public readonly ModelGeometry Model;
    public readonly StripGeometry Strip;
    public readonly byte[] ParentBytes, GroupBytes;
    /// <summary>
    /// Steps counts ticks since Spawn; Steps == 0 is what makes Tick spawn root requests and pass
    /// rootCount into the first NullStep.
    /// </summary>
    public int Steps, MaximumLeaves, GeneratedRequests, RecycledParents, RecycledGroups;
    public readonly int CopyCount;
    private readonly bool nestedAuxiliary;
    /// <summary>
    /// CaptureParticleState defaults to true. When it is false, per-particle views and most queue
    /// readbacks are skipped, and Tick may take the early path that only ages auxiliaries.
    /// </summary>
    public bool Started, Deleted, StopRequested, Disposed, CaptureParticleState = true;
    public uint Seed;
    public readonly List<Auxiliary> Auxiliaries = new List<Auxiliary>();
    public readonly List<string> Unsupported = new List<string>();
    /// <summary>
    /// These Count values come from the most recent readback, so they lag the GPU by the current
    /// step until Tick finishes.
    /// </summary>
    public int LeafCount { get { return sprites.Count + models.Count + strips.Count; } }
    /// <summary>
    /// Steps == 0 keeps a freshly spawned graph alive even with empty pools, so the first Tick
    /// still runs and spawns the roots.
    /// </summary>
    public bool Alive { get { if (!Started) return false; foreach (Pool p in pools) if (p.Count > 0) return true;
      foreach (Auxiliary a in Auxiliaries) if (a.Active) return true; return Steps == 0; } }
    public sealed class View { public int Kind, Count; public byte[] Particles, Matrices, Indices; public int[] Slots = new int[0]; }
    private sealed class Pool {
      public int Kind, Capacity, Count;
      /// <summary>
      /// Free holds unused slot indices. Used and Next alternate between A and B: each kinetic
      /// kernel reads Used, writes survivors to Next, and then the two are swapped.
      /// </summary>
      public NativeCompute.Storage Free, A, B, Used, Next, Objects, Matrix;
      public View View;
    }
    /// <summary>
    /// Data holds 64-byte request records. Count receives Data's append count through g.Count, and
    /// Bytes and LastCount are the CPU copies filled by readback.
    /// </summary>
    private sealed class Queue { public NativeCompute.Storage Data, Count; public byte[] Bytes; public int LastCount; }
    /// <summary>
    /// Parent is either a copy index below 4096 or a parent record index plus 4096. Started is the
    /// Steps value when the entry was added and is used for lifetime checks.
    /// </summary>
    public sealed class Auxiliary { public int Node, Parent, Started; public bool Active = true; }
    public View Sprites { get { return sprites.View; } }
    public View Models { get { return models.View; } }
    public View Strips { get { return strips.View; } }
    /// <summary>
    /// Writes consecutive uints starting at offset; for example, count 3 with offset 4096 gives
    /// 4096, 4097 and 4098.
    /// </summary>
    private static byte[] Indices(int count, uint offset = 0) { byte[] b = new byte[count * 4]; for (int i = 0; i < count; i++) NativeCompute.Put(b, i * 4, (uint)i + offset); return b; }
    /// <summary>
    /// Builds one 96-byte record per copy. The floats at bytes 0, 20, 40 and 60 are the diagonal of
    /// a 4x4 matrix, so its first 64 bytes start as an identity matrix, and a further 1f is written
    /// at byte 68.
    /// </summary>
    private byte[] Parent() { byte[] b = new byte[96 * CopyCount];
      for (int i = 0; i < CopyCount; i++) { for (int row = 0; row < 4; row++) NativeCompute.PutFloat(b, i * 96 + row * 20, 1f);
        NativeCompute.PutFloat(b, i * 96 + 68, 1f); } return b; }
    /// <summary>
    /// Non-9 elements keep their own kind. A kind-9 element maps its first child's kind to a pool
    /// kind (6→7, 5→4, 3→2, 1→0, otherwise -1), and the constructor uses 7 to route roots to the
    /// null-emitter path.
    /// </summary>
    private int RuntimeKind(int node) { Element e = definition.Source.Elements[node]; if (e.Kind != 9) return e.Kind;
      switch (definition.Source.Elements[e.Children[0]].Kind) { case 6: return 7; case 5: return 4; case 3: return 2; case 1: return 0; default: return -1; } }
    /// <summary>
    /// Records are laid out copy-major: copy i, node j sits at (i*nodes.Count + j)*64, so 2 nodes
    /// with copy 1, node 0 lands at byte 128. The buffer keeps room for one record even when nodes
    /// is empty. Copy goes at 28, node at 20 and kind at 32, the same offsets Tick reads back from
    /// queues.
    /// </summary>
    private byte[] Requests(List<int> nodes, Func<int,int> kind) { byte[] b = new byte[Math.Max(1, nodes.Count * CopyCount) * 64];
      for (int i = 0; i < CopyCount; i++) for (int j = 0; j < nodes.Count; j++) { int o = (i * nodes.Count + j) * 64; NativeCompute.Put(b,o+28,(uint)i); NativeCompute.Put(b,o+16,1); NativeCompute.Put(b,o+20,(uint)nodes[j]); NativeCompute.Put(b,o+32,(uint)kind(nodes[j])); NativeCompute.Put(b,o+36,uint.MaxValue); NativeCompute.Put(b,o+44,12345); NativeCompute.Put(b,o+48,uint.MaxValue); } return b;
    }
    /// <summary>
    /// Free starts full with slots 0..count-1, and A and B start zeroed. Adding to pools fixes the
    /// pool's counter slot in Tick, in creation order: null levels, emitters, nullEmitters,
    /// sprites, models, strips.
    /// </summary>
    private Pool Create(int kind, int stride, int count) { var p = new Pool { Kind = kind, Capacity = count,
      View = new View { Kind = kind, Particles = new byte[count * stride], Matrices = new byte[count * 64], Indices = new byte[count * 4] }};
      p.Free = g.Structured(scope, Indices(count), 4, true, true); p.A = g.Structured(scope, new byte[count*4],4,true,true);
      p.B = g.Structured(scope, new byte[count*4],4,true,true); p.Objects = g.Structured(scope, p.View.Particles, stride, true, false);
      p.Matrix = g.Structured(scope, p.View.Matrices, 64, true, false); p.Used = p.A; p.Next = p.B; pools.Add(p); return p; }
    private Queue CreateQueue() { return new Queue { Data = g.Structured(scope, new byte[requestCapacity*64], 64, true, true), Count = g.UInts(scope, new byte[32]), Bytes = new byte[requestCapacity*64] }; }
    /// <summary>
    /// copies must be 1..16. If any allocation throws, Dispose releases what the scope already
    /// holds before the exception is rethrown.
    /// </summary>
    public CharacterGraph(ParticlePrograms p, ParticleDefinition d, int count = 256, int copies = 1) { if (copies < 1 || copies > 16) throw new ArgumentOutOfRangeException("copies"); CopyCount = copies; programs = p; definition = d; g = p.GPU; capacity = count; parentCapacity = Math.Max(256, count * 2); requestCapacity = Math.Max(256, count * 8); scope = g.NewScope(); try {
      // These flags decide which pools get real capacity; a kind that is absent still gets a pool
      // of capacity 1, and the Has checks skip its dispatches.
      int maxNull = 0; foreach (Element e in d.Source.Elements) { hasNulls |= e.Kind == 6; hasEmitters |= e.Kind == 9 && d.Source.Elements[e.Children[0]].Kind != 6; hasSprites |= e.Kind == 1; hasModels |= e.Kind == 3; hasStrips |= e.Kind == 5; }
      var roots = new List<int>(); var nullRoots = new List<int>(); Element[] el = d.Source.Elements;
      for (int i = 0; i < el.Length; i++) { Element e = el[i]; nestedAuxiliary |= (e.Kind == 8 || e.Kind == 10) && e.Parent >= 0;
        // depth counts kind-6 ancestors, so a kind-6 element under another kind-6 root has depth 1
        // and needs two levels.
        if (e.Kind == 6) { int depth = 0; for (int q = e.Parent; q >= 0; q = el[q].Parent) if (el[q].Kind == 6) depth++; maxNull = Math.Max(maxNull, depth); }
        // A kind-9 element whose first child is kind 6 is accepted only as a root; such roots are
        // spawned once in Spawn.
        if (e.Kind == 9 && el[e.Children[0]].Kind == 6 && e.Parent >= 0) throw new ArgumentException("Nested null emitters require a source CPU dispatch mapping");
        // Roots with runtime kind 7 go to nullRoots, which Spawn dispatches. All other roots are
        // spawned in Tick on step 0.
        if (e.Parent < 0) { if (RuntimeKind(i) == 7) nullRoots.Add(i); else roots.Add(i); } }
      // Both counts are multiplied by copies because Requests writes one record per node per copy.
      rootCount = roots.Count * copies; nullEmitterRootCount = nullRoots.Count * copies;
      this.roots = g.Structured(scope, Requests(roots, RuntimeKind), 64, false, false);
      this.nullEmitterRoots = g.Structured(scope, Requests(nullRoots, RuntimeKind), 64, false, false);
      empty = g.UInts(scope, new byte[32]);
      nulls = new Pool[maxNull + 1]; levels = new Queue[maxNull + 1]; for (int i = 0; i < nulls.Length; i++) { nulls[i] = Create(6, 368, hasNulls ? Math.Min(count,256) : 1); levels[i] = CreateQueue(); }
      emitters = Create(0, 64, hasEmitters ? count : 1); nullEmitters = Create(7, 64, nullRoots.Count > 0 ? Math.Min(count,256) : 1); sprites = Create(1, 640, hasSprites ? count : 1); models = Create(3, 640, hasModels ? count : 1);
      // Strip capacity is capped at 64, and rings reserves 1152 bytes for each strip slot.
      strips = Create(5, 640, hasStrips ? Math.Min(count,64) : 1); rings = g.Structured(scope, new byte[strips.Capacity * 1152], 1152, true, false);
      initial = CreateQueue(); generated = CreateQueue(); ParentBytes = new byte[parentCapacity*96]; GroupBytes = new byte[parentCapacity*96];
      parents = g.Structured(scope, ParentBytes, 96, true, false); parentFree = g.Structured(scope, Indices(parentCapacity,4096), 4, true, true);
      groups = g.Structured(scope, GroupBytes, 96, true, false); groupFree = g.Structured(scope, Indices(parentCapacity), 4, true, true);
      groupUsed = g.Structured(scope, new byte[parentCapacity*4], 4, true, true); initialize = g.Structured(scope, new byte[count*4], 4, true, true);
      counters = g.UInts(scope, new byte[Math.Max(32, pools.Count*4)]); counterBytes = new byte[Math.Max(32, pools.Count*4)];
      sourceParent = Parent(); cpuParent = g.Structured(scope, sourceParent, 96, false, false);
      information = g.Buffer(scope, new byte[16]); shared = g.Buffer(scope, new byte[16]); system = g.Buffer(scope, NativeCompute.Words(1,1,1,0,345u,0,0,0));
      environment = g.Buffer(scope, new byte[272]); field = g.Buffer(scope, new byte[368]);
      Billboard = new BillboardGeometry(p, d, sprites.Capacity); Model = new ModelGeometry(p, d, models.Capacity); Strip = new StripGeometry(p, d, strips.Capacity);
      // c adds up the sizes of every range Tick may read back, including the levels plus the
      // initial queue, each with a 32-byte count, so the packed buffer can hold the largest read.
      int c = counterBytes.Length + ParentBytes.Length + GroupBytes.Length + 64 + Billboard.InfoBytes.Length + Billboard.VertexBytes.Length + Model.InfoBytes.Length + Model.InstanceBytes.Length + 32 + Strip.InfoBytes.Length + Strip.VertexBytes.Length + (levels.Length+1)*(32+requestCapacity*64);
      foreach (View v in new View[] { sprites.View, models.View, strips.View }) c += v.Particles.Length + v.Matrices.Length + v.Indices.Length;
      packed = g.Buffer(scope, new byte[c], 0, 3, 131072);
    } catch { Dispose(); throw; } }
    /// <summary>
    /// Binds the definition, parent records, textures, sampler and shared constants at fixed slots;
    /// every dispatch path calls it after setting its own slot-0 inputs.
    /// </summary>
    void Common() { g.SRV(12, new[] { definition.Elements.SRV, definition.Curves, cpuParent.SRV, definition.Textures.SRV, definition.MeshEmitter.SRV }); g.Sampler(7, new[] { programs.Sampler }); g.Constants(11, new[] { shared, system }); }
    /// <summary>
    /// Kernels and readback read a queue's length from Count, so this runs before a queue is
    /// consumed or read.
    /// </summary>
    void QueueCount(Queue q) { g.Clear(); g.Count(q.Count.Buffer, 0, q.Data.UAV); }
    /// <summary>
    /// Refills Free and sets the counters to capacity, 0 and 0. Used and Next go back to A and B,
    /// so the swap parity restarts at each Spawn.
    /// </summary>
    void Reset(Pool p) { g.Update(p.Free.Buffer, Indices(p.Capacity)); g.Update(p.Objects.Buffer, new byte[p.View.Particles.Length]); g.Outputs(new[] { p.Free.UAV, p.A.UAV, p.B.UAV }, new uint[] { (uint)p.Capacity, 0, 0 }); g.Clear(); p.Used = p.A; p.Next = p.B; p.Count = 0; p.View.Slots = new int[0]; }
    /// <summary>
    /// Spawn resets statistics, flags and auxiliaries, then clears all GPU state before writing the
    /// seed with step 0.
    /// </summary>
    public void Spawn(uint seed) { g.Clear(); Seed = seed; Steps = RecycledParents = RecycledGroups = GeneratedRequests = MaximumLeaves = 0; Deleted = StopRequested = false; Started = true; Auxiliaries.Clear();
      // Restoring sourceParent clears the flags that RequestStop and Delete wrote, and also
      // discards any parent matrices from earlier ticks.
      foreach (Pool p in pools) Reset(p); g.Update(parents.Buffer, new byte[ParentBytes.Length]); g.Update(groups.Buffer, new byte[GroupBytes.Length]); g.Update(rings.Buffer, new byte[rings.Bytes]); g.Update(parentFree.Buffer, Indices(parentCapacity,4096)); g.Update(groupFree.Buffer, Indices(parentCapacity)); g.Outputs(new[] { parentFree.UAV, groupFree.UAV, groupUsed.UAV }, new uint[] { (uint)parentCapacity, (uint)parentCapacity, 0 }); g.Clear(); sourceParent = Parent(); g.Update(cpuParent.Buffer, sourceParent);
      foreach (Queue q in levels) { g.Outputs(new[] { q.Data.UAV }, new uint[] { 0 }); g.Clear(); QueueCount(q); }
      foreach (Queue q in new[] { initial, generated }) { g.Outputs(new[] { q.Data.UAV }, new uint[] { 0 }); g.Clear(); QueueCount(q); }
      g.Update(shared, NativeCompute.Words(seed,NativeCompute.Bits(1f),0,NativeCompute.Bits(1f)));
      // One thread per null-emitter root record, copies included, spawns into nullEmitters and
      // keeps its existing counters.
      if (nullEmitterRootCount > 0) { g.Update(information, NativeCompute.Words((uint)nullEmitterRootCount,7,0,0)); g.SRV(0, new[] { nullEmitterRoots.SRV }); Common();
        g.Constants(0, new[] { information }); g.Outputs(new[] { nullEmitters.Free.UAV, nullEmitters.Used.UAV, nullEmitters.Objects.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue }); g.Execute(programs.Kernel("efxSpawnEmitterNull3rd"), nullEmitterRootCount); g.Clear(); }
      // Each root kind-8 or kind-10 element gets one Auxiliary per copy, with Parent set to the
      // copy index, which is always below 4096.
      for (int i = 0; i < definition.Source.Elements.Length; i++) { Element e = definition.Source.Elements[i]; if (e.Parent < 0 && (e.Kind == 8 || e.Kind == 10)) for (int c = 0; c < CopyCount; c++) Auxiliaries.Add(new Auxiliary { Node = i, Parent = c, Started = 0 }); }
    }
    /// <summary>
    /// The kernel runs requestCapacity threads and reads cpuCount root records plus the counted
    /// requests in q. The uint.MaxValue counts keep each list's current counter.
    /// </summary>
    void SpawnEmitters(Queue q, int cpuCount) { if (!hasEmitters) return; QueueCount(q); g.Update(information, NativeCompute.Words((uint)cpuCount,0,0,0)); g.SRV(0, new[] { roots.SRV, q.Data.SRV, q.Count.SRV }); Common(); g.Constants(0, new[] { information }); g.Outputs(new[] { emitters.Free.UAV, emitters.Used.UAV, emitters.Objects.UAV, groupFree.UAV, groupUsed.UAV, groups.UAV, parents.UAV }, new uint[] { uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue }); g.Execute(programs.SpawnEmitter, requestCapacity); g.Clear(); }
    /// <summary>
    /// With emitter true, the queue count and data go in slots 0-1 and roots/empty in 3-4;
    /// otherwise the order is reversed. New slots are appended to initialize, whose counter starts
    /// at 0 each call.
    /// </summary>
    void SpawnLeaves(Pool p, Queue q, bool emitter, int cpuCount) { if (!Has(p.Kind)) return; QueueCount(q); g.Update(information, NativeCompute.Words((uint)cpuCount, (uint)p.Kind,0,0)); g.SRV(0, new[] { emitter ? q.Count.SRV : empty.SRV, emitter ? q.Data.SRV : roots.SRV, roots.SRV, emitter ? roots.SRV : q.Data.SRV, emitter ? empty.SRV : q.Count.SRV }); Common();
      g.Constants(0, new[] { information }); g.Outputs(new[] { p.Free.UAV,p.Used.UAV,p.Objects.UAV,groupFree.UAV,groupUsed.UAV,groups.UAV,parents.UAV,initialize.UAV }, new uint[] { uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,0 }); g.Execute(programs.Spawn, requestCapacity); g.Clear();
      // The initialize count is copied to counters offset 0, so Init1, Init2 and Init3 run in that
      // order over the slots spawned in this call only.
      g.Count(counters.Buffer,0,initialize.UAV); g.SRV(0,new[]{counters.SRV,initialize.SRV}); Common(); g.Outputs(new[]{p.Objects.UAV}, new uint[]{uint.MaxValue}); g.Execute(programs.Init1,p.Capacity); g.Execute(programs.Init2,p.Capacity); g.Execute(programs.Init3,p.Capacity); g.Clear(); }
    /// <summary>
    /// The function first spawns into p from incoming, then runs the kinetic kernel, which appends
    /// emitted requests to outgoing and survivors to Next. Both of those counters start at 0, and
    /// the lists are swapped afterwards.
    /// </summary>
    void NullStep(Pool p, Queue incoming, Queue outgoing, int cpuCount, bool nested) {
      QueueCount(incoming); g.Update(information,NativeCompute.Words((uint)cpuCount,6,nested?1u:0u,0)); g.SRV(0,new[]{roots.SRV,incoming.Data.SRV,incoming.Count.SRV}); Common();
      g.Constants(0,new[]{information}); g.Outputs(new[]{p.Free.UAV,p.Used.UAV,p.Objects.UAV,parentFree.UAV,IntPtr.Zero,IntPtr.Zero,parents.UAV}, new uint[] { uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,0,0,uint.MaxValue });
      g.Execute(programs.SpawnNull,requestCapacity);g.Clear();g.Count(counters.Buffer,4,p.Used.UAV);g.SRV(0,new[]{p.Used.SRV,counters.SRV});Common();g.Constants(0,new[]{environment});g.Constants(13,new[]{field});g.Outputs(new[]{p.Objects.UAV,p.Matrix.UAV,outgoing.Data.UAV,p.Free.UAV,p.Next.UAV,IntPtr.Zero,parents.UAV},new uint[]{uint.MaxValue,uint.MaxValue,0,uint.MaxValue,0,0,uint.MaxValue});g.Execute(programs.KineticNull,p.Capacity);g.Clear();NativeCompute.Storage s=p.Used;p.Used=p.Next;p.Next=s; }
    /// <summary>
    /// q's counter is set to 0, so the queue holds only requests emitted in this step. The null
    /// variant writes into initial, and the other variant into generated and groups.
    /// </summary>
    void EmitterStep(Pool p, Queue q, bool isNull) { if (isNull ? nullEmitterRootCount == 0 : !hasEmitters) return; g.Count(counters.Buffer,4,p.Used.UAV);g.SRV(0,new[]{p.Used.SRV,counters.SRV});Common();g.Constants(0,new[]{environment});if (isNull) { g.Outputs(new[]{q.Data.UAV,IntPtr.Zero,p.Objects.UAV,p.Free.UAV,p.Next.UAV,IntPtr.Zero,parents.UAV},new uint[]{0,0,uint.MaxValue,uint.MaxValue,0,0,uint.MaxValue}); g.Execute(programs.Kernel("efxKineticEmitterNull3rd"),p.Capacity);} else {g.Outputs(new[]{q.Data.UAV,IntPtr.Zero,p.Objects.UAV,p.Free.UAV,p.Next.UAV,groups.UAV,parents.UAV},new uint[]{0,0,uint.MaxValue,uint.MaxValue,0,uint.MaxValue,uint.MaxValue});g.Execute(programs.KineticEmitter,p.Capacity);}g.Clear();NativeCompute.Storage s=p.Used;p.Used=p.Next;p.Next=s; }
    /// <summary>
    /// Any kind other than 3 or 1 falls through to hasStrips, so this is only called with leaf
    /// pools.
    /// </summary>
    bool Has(int kind) { return kind == 3 ? hasModels : kind == 1 ? hasSprites : hasStrips; }
    /// <summary>
    /// Strips also write rings and use their own kernel. Sprites and models choose Billboard or
    /// Model by kind and get a different output-slot layout.
    /// </summary>
    void LeafStep(Pool p) { if (!Has(p.Kind)) return; g.Count(counters.Buffer,4,p.Used.UAV); g.SRV(0,new[]{p.Used.SRV,counters.SRV}); Common(); g.Constants(0,new[]{environment}); g.Constants(13,new[]{field});
      if (p.Kind == 5) { g.Outputs(new[]{p.Objects.UAV,p.Matrix.UAV,rings.UAV,p.Next.UAV,p.Free.UAV,groups.UAV,parents.UAV},new uint[]{uint.MaxValue,uint.MaxValue,uint.MaxValue,0,uint.MaxValue,uint.MaxValue,uint.MaxValue});}
      else g.Outputs(new[]{p.Objects.UAV,p.Matrix.UAV,p.Free.UAV,p.Next.UAV,groups.UAV,IntPtr.Zero,parents.UAV},new uint[]{uint.MaxValue,uint.MaxValue,uint.MaxValue,0,uint.MaxValue,0,uint.MaxValue}); g.Execute(p.Kind == 1 ? programs.Billboard : p.Kind == 3 ? programs.Model : programs.Kernel("efxKineticParticleStrip3rd"),p.Capacity); g.Clear(); NativeCompute.Storage s=p.Used;p.Used=p.Next;p.Next=s;}
    private void AddRead(List<IntPtr> from, List<byte[]> to, NativeCompute.Storage storage, byte[] bytes) { from.Add(storage.Buffer); to.Add(bytes); }
    /// <summary>
    /// The function scans readback records and treats a zero int at byte 72 (parent) or byte 4
    /// (group) as free. For example, zero parent records 0 and 2 give the list 4096, 4098 with
    /// count 2. The whole free list is rewritten from the CPU copy.
    /// </summary>
    int Recycle(NativeCompute.Storage free, byte[] records, bool parent) { int count = 0; byte[] b = new byte[parentCapacity*4]; for (int i=0;i<parentCapacity;i++) if (BitConverter.ToInt32(records,i*96+(parent?72:4))==0) { NativeCompute.Put(b,count*4,(uint)(i+(parent?4096:0))); count++; } g.Update(free.Buffer,b); g.Outputs(new[]{free.UAV},new uint[]{(uint)count}); g.Clear(); return count; }
    /// <summary>
    /// Each slot index from the Used readback is checked against capacity before it is exposed, so
    /// a corrupt count fails loudly.
    /// </summary>
    void ReadView(Pool p) { p.View.Count = p.Count; if (!CaptureParticleState) { p.View.Slots=new int[0]; return;} p.View.Slots=new int[p.Count]; for (int i=0;i<p.Count;i++) { int slot=BitConverter.ToInt32(p.View.Indices,i*4); if(slot<0||slot>=p.Capacity) throw new InvalidOperationException("Source character slot overflow"); p.View.Slots[i]=slot; } }
    /// <summary>
    /// The camera has 16 floats, or 19 with three extra values. When no kind exists and capture is
    /// off, only auxiliary lifetimes advance and nothing is dispatched.
    /// </summary>
    public void Tick(float[] camera, float[] parent = null) { if (!Alive) return; if (camera.Length != 16 && camera.Length != 19) throw new ArgumentException("Source character camera"); if (!CaptureParticleState && !hasNulls && !hasEmitters && !hasSprites && !hasModels && !hasStrips && nullEmitterRootCount == 0) { foreach (Auxiliary a in Auxiliaries) if (a.Active) { Element e = definition.Source.Elements[a.Node]; if (Deleted || StopRequested || ((e.ActionFlags & 1)==0 && Steps-a.Started >= e.LifeBase)) a.Active=false; } Steps++; return; }
      // Each copy's 16 parent floats replace only the first 64 bytes of its 96-byte record, which
      // keeps the stop and delete flags at 64 and 84.
      g.Clear(); if (parent != null) { if (parent.Length != 16*CopyCount) throw new ArgumentException("Source parent matrix count"); for (int i=0;i<CopyCount;i++) Buffer.BlockCopy(parent,i*64,sourceParent,i*96,64); g.Update(cpuParent.Buffer,sourceParent); }
      // The shared constants now carry Steps. env starts with the camera matrix, gets diagonal 1s
      // at 64 and 128, 1s at 208..220, and the three extra camera floats at 192..200.
      g.Update(shared, NativeCompute.Words(Seed, NativeCompute.Bits(1f), (uint)Steps, NativeCompute.Bits(1f))); byte[] env = new byte[272]; Buffer.BlockCopy(camera,0,env,0,64);
      for (int i=0;i<4;i++) { NativeCompute.PutFloat(env,64+i*20,1); NativeCompute.PutFloat(env,128+i*20,1); NativeCompute.PutFloat(env,208+i*4,1); } if (camera.Length == 19) for (int i=0;i<3;i++) NativeCompute.PutFloat(env,192+i*4,camera[16+i]); g.Update(environment,env);
      // Null emitters run first so that their requests in initial are consumed by the null levels
      // in this same step.
      EmitterStep(nullEmitters, initial, true);
      if (Steps == 0) { SpawnEmitters(generated, rootCount); SpawnLeaves(sprites, generated, false, rootCount); SpawnLeaves(models, generated, false, rootCount); SpawnLeaves(strips, generated, false, rootCount); }
      // The loop makes nulls.Length+1 passes. Each pass spawns emitters and leaves from input,
      // then NullStep i moves to levels[i]; the last pass only spawns from the deepest level. With
      // one level, pass 0 handles initial and pass 1 handles levels[0].
      Queue input = initial; for (int i=0;hasNulls&&i<=nulls.Length;i++) { SpawnEmitters(input,0); SpawnLeaves(sprites,input,false,0); SpawnLeaves(models,input,false,0); SpawnLeaves(strips,input,false,0); if (i==nulls.Length) break; NullStep(nulls[i],input,levels[i],Steps==0&&i==0?rootCount:0,i>0); input=levels[i]; }
      // Emitters must step before leaves spawn from generated, and leaves spawn before their
      // kinetic step so new particles are simulated at once.
      EmitterStep(emitters, generated, false); SpawnLeaves(sprites,generated,true,0); SpawnLeaves(models,generated,true,0); SpawnLeaves(strips,generated,true,0); LeafStep(sprites); LeafStep(models); LeafStep(strips);
      if (hasSprites) Billboard.Tick(sprites.Used, sprites.Objects, sprites.Matrix, environment); if (hasModels) Model.Tick(models.Used, models.Objects, models.Matrix, environment); if (hasStrips) Strip.Tick(strips.Used, strips.Objects, strips.Matrix, rings, environment);
      // Each pool's Used count lands at offset i*4 in pools order, which matches the validation
      // loop after readback.
      g.Clear(); for (int i=0;i<pools.Count;i++) g.Count(counters.Buffer,(uint)(i*4),pools[i].Used.UAV);
      // reads and ranges are parallel lists; the queue lookup after readback relies on IndexOf
      // matching the two by position.
      List<IntPtr> reads=new List<IntPtr>();List<byte[]> ranges=new List<byte[]>();AddRead(reads,ranges,counters,counterBytes);
      if(CaptureParticleState){foreach(Pool p in new[]{sprites,models,strips}){AddRead(reads,ranges,p.Objects,p.View.Particles);AddRead(reads,ranges,p.Matrix,p.View.Matrices);AddRead(reads,ranges,p.Used,p.View.Indices);}}
      AddRead(reads,ranges,parents,ParentBytes);AddRead(reads,ranges,groups,GroupBytes);AddRead(reads,ranges,Billboard.Counts,Billboard.CountBytes);AddRead(reads,ranges,Billboard.Info,Billboard.InfoBytes);AddRead(reads,ranges,Billboard.Vertices,Billboard.VertexBytes);AddRead(reads,ranges,Model.Counts,Model.CountBytes);AddRead(reads,ranges,Model.Info,Model.InfoBytes);AddRead(reads,ranges,Model.Instances,Model.InstanceBytes);AddRead(reads,ranges,Strip.Counts,Strip.CountBytes);AddRead(reads,ranges,Strip.Info,Strip.InfoBytes);AddRead(reads,ranges,Strip.Vertices,Strip.VertexBytes);
      if(CaptureParticleState||nestedAuxiliary){foreach(Queue q in levels){QueueCount(q);AddRead(reads,ranges,q.Count,new byte[32]);AddRead(reads,ranges,q.Data,q.Bytes);}}
      if(CaptureParticleState){QueueCount(initial);AddRead(reads,ranges,initial.Count,new byte[32]);AddRead(reads,ranges,initial.Data,initial.Bytes);}
      g.ReadPacked(packed,reads.ToArray(),ranges.ToArray());for(int i=0;i<pools.Count;i++){int c=BitConverter.ToInt32(counterBytes,i*4);if(c<0||c>pools[i].Capacity)throw new InvalidOperationException("Source character particle capacity");pools[i].Count=c;}ReadView(sprites);ReadView(models);ReadView(strips);Billboard.ReadComplete();Model.ReadComplete();Strip.ReadComplete();
      // Requests of kind 8 or 10 found in level queues become Auxiliaries, with node at byte 20
      // and parent at byte 28 of the record. The check runs only when level queues were read back.
      if(CaptureParticleState||nestedAuxiliary){foreach(Queue q in levels){int range=reads.IndexOf(q.Count.Buffer);q.LastCount=BitConverter.ToInt32(ranges[range],0);if(q.LastCount<0||q.LastCount>requestCapacity)throw new InvalidOperationException("Source null requests overflow");GeneratedRequests+=q.LastCount;for(int i=0;i<q.LastCount;i++){int type=BitConverter.ToInt32(q.Bytes,i*64+32);if(type==8||type==10)Auxiliaries.Add(new Auxiliary{Node=BitConverter.ToInt32(q.Bytes,i*64+20),Parent=BitConverter.ToInt32(q.Bytes,i*64+28),Started=Steps});}}}
      // Copy-rooted entries end on stop; parent-rooted entries end when their record has byte 84
      // set, or byte 64 during a stop. Without ActionFlags bit 0, an entry also ends after
      // LifeBase steps: started at 5 with LifeBase 30, it ends at Steps 35.
      foreach (Auxiliary a in Auxiliaries) if (a.Active) { Element e = definition.Source.Elements[a.Node]; if ((StopRequested && a.Parent < 4096) || Deleted || (a.Parent >= 4096 && (BitConverter.ToInt32(ParentBytes,(a.Parent-4096)*96+84)!=0 || (StopRequested && BitConverter.ToInt32(ParentBytes,(a.Parent-4096)*96+64)!=0))) || ((e.ActionFlags & 1)==0 && Steps-a.Started>=e.LifeBase)) a.Active=false; }
      // Recycling must follow the readback because it rebuilds the free lists from ParentBytes and
      // GroupBytes as read this tick.
      Recycle(parentFree, ParentBytes, true); Recycle(groupFree, GroupBytes, false); MaximumLeaves = Math.Max(MaximumLeaves, LeafCount); Steps++; }
    /// <summary>
    /// Sets byte 64 of every copy's parent record so kernels and auxiliary checks can see the stop;
    /// repeated calls do nothing.
    /// </summary>
    public void RequestStop() { if (StopRequested || Deleted) return; StopRequested = true; g.Clear(); for (int i=0;i<CopyCount;i++) NativeCompute.Put(sourceParent,i*96+64,1); g.Update(cpuParent.Buffer,sourceParent); }
    /// <summary>
    /// Sets byte 84 of every copy's parent record and deactivates all auxiliaries at once.
    /// </summary>
    public void Delete() { if (Deleted) return; Deleted = true; g.Clear(); for (int i=0;i<CopyCount;i++) NativeCompute.Put(sourceParent,i*96+84,1); g.Update(cpuParent.Buffer,sourceParent); foreach (Auxiliary a in Auxiliaries) a.Active=false; }
    /// <summary>
    /// Null checks allow Dispose from a constructor that failed partway; disposing scope releases
    /// every buffer created in it.
    /// </summary>
    public void Dispose() { if (Disposed) return; Disposed = true; if (g != null) g.Clear(); if (Billboard != null) Billboard.Dispose(); if (Model != null) Model.Dispose(); if (Strip != null) Strip.Dispose(); if (scope != null) scope.Dispose(); }
  }
}
