/*
 * Runs one particle effect on the GPU through NativeCompute and mirrors the results back to the
 * CPU. The constructor sorts the definition's elements by kind and allocates per-kind particle
 * pools, request queues, parent and group tables, and one packed readback buffer. Spawn resets all
 * of that state and seeds the roots. Each Tick then runs spawn and kinetic kernels in a fixed
 * order: null levels and emitters append request records that later dispatches in the same step
 * consume. The geometry builders then run, and counters and buffers are read back, either at once
 * or through a queued batch. Only one readback may be pending at a time; the completion methods
 * update pool counts, views and auxiliaries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EvsaVel.OriginalEffects
{
    /// <summary>
    /// Every GPU resource is created inside the scope, so Dispose releases it all by disposing the
    /// three geometry builders and that scope.
    /// </summary>
    public sealed class CharacterGraph : IDisposable
    {
        /// <summary>
        /// CPU mirror of one leaf pool. Tick's readback fills Particles, Matrices and Indices, and
        /// ReadView then sets Count and Slots. Slots stays empty while particle capture is off.
        /// </summary>
        public sealed class View
        {
            public int Kind;
            public int Count;
            public byte[] Particles;
            public byte[] Matrices;
            public byte[] Indices;
            public int[] Slots = new int[0];
        }

        /// <summary>
        /// GPU state for one kind. Free starts as every slot 0..Capacity-1. A and B are append
        /// lists of live indices, and each kinetic pass reads Used and writes Next, after which the
        /// two swap. Count is only known on the CPU after a readback.
        /// </summary>
        private sealed class Pool
        {
            public int Kind;
            public int Capacity;
            public int Count;
            public NativeCompute.Storage Free;
            public NativeCompute.Storage A;
            public NativeCompute.Storage B;
            public NativeCompute.Storage Used;
            public NativeCompute.Storage Next;
            public NativeCompute.Storage Objects;
            public NativeCompute.Storage Matrix;
            public View View;
        }

        /// <summary>
        /// Request buffer of requestCapacity records, each 64 bytes, with a separate counter buffer
        /// filled by QueueCount. Bytes receives the readback and LastCount holds the record count
        /// from the last full publication.
        /// </summary>
        private sealed class Queue
        {
            public NativeCompute.Storage Data;
            public NativeCompute.Storage Count;
            public byte[] Bytes;
            public int LastCount;
        }

        /// <summary>
        /// Element of kind 8 or 10 that has no GPU pool and is tracked only on the CPU. Parent
        /// below 4096 is a copy index; otherwise it is a parent-table slot plus 4096. Started is
        /// the step at which it was created.
        /// </summary>
        public sealed class Auxiliary
        {
            public int Node;
            public int Parent;
            public int Started;
            public bool Active = true;
        }

        private readonly ParticlePrograms programs;
        private readonly ParticleDefinition definition;
        private readonly NativeCompute g;
        private readonly NativeCompute.Scope scope;
        private readonly List<Pool> pools = new List<Pool>();
        /// <summary>
        /// Kind flags from the constructor; each one decides whether its pool gets full capacity or
        /// a single dummy slot, and whether its kernels run.
        /// </summary>
        private readonly bool hasNulls;
        private readonly bool hasEmitters;
        private readonly bool hasSprites;
        private readonly bool hasModels;
        private readonly bool hasStrips;
        /// <summary>
        /// capacity is the requested count; parentCapacity and requestCapacity are derived from it
        /// in the constructor.
        /// </summary>
        private readonly int capacity;
        private readonly int parentCapacity;
        private readonly int requestCapacity;
        private readonly int rootCount;
        private readonly int nullEmitterRootCount;
        /// <summary>
        /// One null pool per null nesting depth, with levels holding the matching outgoing request
        /// queue for each depth.
        /// </summary>
        private readonly Pool[] nulls;
        private readonly Pool emitters;
        private readonly Pool nullEmitters;
        private readonly Pool sprites;
        private readonly Pool models;
        private readonly Pool strips;
        private readonly Queue initial;
        private readonly Queue generated;
        private readonly Queue[] levels;
        private readonly NativeCompute.Storage roots;
        private readonly NativeCompute.Storage nullEmitterRoots;
        private readonly NativeCompute.Storage empty;
        private readonly NativeCompute.Storage parents;
        private readonly NativeCompute.Storage parentFree;
        private readonly NativeCompute.Storage groups;
        private readonly NativeCompute.Storage groupFree;
        private readonly NativeCompute.Storage groupUsed;
        private readonly NativeCompute.Storage initialize;
        private readonly NativeCompute.Storage counters;
        /// <summary>
        /// One 96-byte record per copy. The first 64 bytes are the parent matrix, the word at byte
        /// 64 is set by RequestStop and the word at byte 84 is set by Delete; sourceParent is its
        /// CPU copy.
        /// </summary>
        private readonly NativeCompute.Storage cpuParent;
        private readonly NativeCompute.Storage rings;
        private readonly IntPtr information;
        private readonly IntPtr shared;
        private readonly IntPtr system;
        private readonly IntPtr environment;
        private readonly IntPtr field;
        private readonly IntPtr packed;
        private byte[] sourceParent;
        public readonly BillboardGeometry Billboard;
        public readonly ModelGeometry Model;
        public readonly StripGeometry Strip;
        public readonly List<Auxiliary> Auxiliaries = new List<Auxiliary>();
        /// <summary>
        /// CPU copies of the parent and group tables, 96 bytes per slot, refreshed by each full
        /// readback and scanned by Recycle and the auxiliary checks.
        /// </summary>
        public readonly byte[] ParentBytes;
        public readonly byte[] GroupBytes;
        private readonly byte[] counterBytes;
        public readonly List<string> Unsupported = new List<string>();

        /// <summary>
        /// When false, pool particle data and the initial queue are not read back and views carry
        /// only counts.
        /// </summary>
        public bool CaptureParticleState = true;
        /// <summary>
        /// Staging for the compact trail readback: 32 strips at 128 info bytes and 192 vertex bytes
        /// each, the same limit enforced in CompleteCompactTrail.
        /// </summary>
        private readonly byte[] compactTrailInfo = new byte[128 * 32];
        private readonly byte[] compactTrailVertices = new byte[192 * 32];

        public int Steps;
        public int MaximumLeaves;
        public int GeneratedRequests;
        public int RecycledParents;
        public int RecycledGroups;
        /// <summary>
        /// Number of independent instances that share the pools, limited to 1..16 by the
        /// constructor.
        /// </summary>
        public readonly int CopyCount;
        /// <summary>
        /// True when some kind 8 or 10 element has a parent; such auxiliaries are only found by
        /// reading the level queues back.
        /// </summary>
        private readonly bool nestedAuxiliary;
        public bool Started;
        public bool Deleted;
        public bool StopRequested;
        public bool Disposed;
        public uint Seed;

        /// <summary>
        /// Sums pool counts from the last readback, so it lags the GPU while a readback is deferred
        /// or pending.
        /// </summary>
        public int LeafCount { get { return sprites.Count + models.Count + strips.Count; } }
        /// <summary>
        /// Alive is false before Spawn. It stays true while any pool holds particles or any
        /// auxiliary is active, and otherwise only at step 0, so a freshly spawned graph with empty
        /// pools still gets its first Tick.
        /// </summary>
        public bool Alive
        {
            get
            {
                if (!Started)
                    return false;
                foreach (Pool pool in pools)
                {
                    if (pool.Count > 0)
                        return true;
                }
                foreach (Auxiliary auxiliary in Auxiliaries)
                {
                    if (auxiliary.Active)
                        return true;
                }
                return Steps == 0;
            }
        }
        public View Sprites { get { return sprites.View; } }
        public View Models { get { return models.View; } }
        public View Strips { get { return strips.View; } }
        /// <summary>
        /// Set once in the constructor: deferral needs a single copy of the two-element persistent
        /// trail, and the fast trail and queued BD readback also need a matching fingerprint.
        /// </summary>
        public readonly bool CanDeferReadback;
        public bool PendingReadback { get; private set; }
        public System.Exception ReadbackFailure { get; private set; }
        public readonly bool CanFastTrail;
        public readonly bool CanQueueBD;
        public int DeferredSteps;
        public int PublishedReadbacks;
        public int FastTrailSteps;
        public int FastTrailPublications;
        public bool LastCompactPublication;
        public int QueuedReadbacks;

        /// <summary>
        /// Flushes the queued batch, whose callback clears PendingReadback; if the flag is still
        /// set afterwards, the batch did not run this graph's callback, so the method throws.
        /// </summary>
        private void CompletePending()
        {
            if (!PendingReadback)
                return;
            g.CompleteReadbackBatch();
            if (PendingReadback)
                throw new InvalidOperationException("Unresolved source character readback");
        }

        /// <summary>
        /// Folds the raw bytes of every element, then every texture, then each key's time and value
        /// bytes in that order, so reordering or editing any of them changes the result.
        /// </summary>
        private static ulong TrailFingerprint(EffectData source)
        {
            const ulong offset = 14695981039346656037UL, prime = 1099511628211UL;
            ulong value = offset;
            foreach (Element element in source.Elements)
                foreach (byte b in element.Raw) { value ^= b; value *= prime; }
            foreach (TextureParameter texture in source.Textures)
                foreach (byte b in texture.Raw) { value ^= b; value *= prime; }
            foreach (FloatKey key in source.Keys)
            {
                foreach (byte b in BitConverter.GetBytes(key.Time)) { value ^= b; value *= prime; }
                foreach (byte b in BitConverter.GetBytes(key.Value)) { value ^= b; value *= prime; }
            }
            return value;
        }

        // FNV-1a fingerprints of the verified missile trail's elements, curves and textures.
        private static bool ExactMissileTrail(EffectData source)
        {
            ulong fingerprint = TrailFingerprint(source);
            return fingerprint == 3958911912167268952UL || fingerprint == 640546974150609368UL;
        }

        // FNV-1a fingerprints of the verified BD effect's elements, curves and textures.
        private static bool ExactBD(EffectData source)
        {
            ulong fingerprint = TrailFingerprint(source);
            return fingerprint == 12219396944881387944UL || fingerprint == 13353584144295175724UL;
        }

        /// <summary>
        /// Accepts only exactly two elements: a root null of kind 6 whose single child is index 1,
        /// and a strip of kind 5 parented to it, both with fixed action flags, fixed lifetimes and
        /// no emit delay.
        /// </summary>
        private static bool PersistentTrail(EffectData d)
        {
            if (d.Elements.Length != 2)
                return false;
            Element trail = d.Elements[0], carrier = d.Elements[1];
            return trail.Kind == 6 && trail.Parent == -1 && trail.Children.Length == 1 &&
                trail.Children[0] == 1 && trail.ActionFlags == 918529U &&
                trail.LifeBase == 1 && trail.LifeRandom == 0 && trail.EmitDelay == 0 &&
                carrier.Kind == 5 && carrier.Parent == 0 && carrier.Children.Length == 0 &&
                carrier.ActionFlags == 1074758673U && carrier.LifeBase == 20 &&
                carrier.LifeRandom == 0 && carrier.EmitDelay == 0;
        }

        /// <summary>
        /// count sets the pool base size. Parents get max(256, 2·count) slots and requests max(256,
        /// 8·count); for example, count 256 gives 512 parent slots and 2048 request records.
        /// </summary>
        public CharacterGraph(ParticlePrograms p, ParticleDefinition d, int count = 256, int copies = 1)
        {
            if (copies < 1 || copies > 16)
                throw new ArgumentOutOfRangeException("copies");
            CopyCount = copies;
            // Fast trail depends on CanDeferReadback, so it also requires copies == 1; queued BD
            // readback allows 1 or 4 copies.
            CanDeferReadback = copies == 1 && PersistentTrail(d.Source);
            CanFastTrail = CanDeferReadback && ExactMissileTrail(d.Source);
            CanQueueBD = (copies == 1 || copies == 4) && ExactBD(d.Source);
            this.programs = p;
            definition = d;
            g = p.GPU;
            capacity = count;
            parentCapacity = Math.Max(256, count * 2);
            requestCapacity = Math.Max(256, count * 8);
            scope = g.NewScope();
            try
            {
                // Kind-9 elements count as ordinary emitters only when their first child is not a
                // null; a kind 9 element with no children throws here when Children[0] is read.
                int maximumNull = 0;
                foreach (Element e in d.Source.Elements)
                {
                    hasNulls |= e.Kind == 6;
                    hasEmitters |= e.Kind == 9 && d.Source.Elements[e.Children[0]].Kind != 6;
                    hasSprites |= e.Kind == 1;
                    hasModels |= e.Kind == 3;
                    hasStrips |= e.Kind == 5;
                }
                List<int> ordinaryRoots = new List<int>();
                List<int> nullEmitterRoots = new List<int>();
                var source = d.Source.Elements;
                for (int i = 0; i < source.Length; i++)
                {
                    Element e = source[i];
                    // A kind 8 or 10 element with a parent can only be created by GPU requests,
                    // which forces level-queue readback in Tick.
                    nestedAuxiliary |= (e.Kind == 8 || e.Kind == 10) && e.Parent >= 0;
                    if (e.Kind == 6)
                    {
                        // Counts null ancestors only. For example, a null under a null under a
                        // root null gets depth 2, which gives three null pools and three level
                        // queues.
                        int depth = 0;
                        for (int cursor = e.Parent; cursor >= 0; cursor = source[cursor].Parent)
                            if (source[cursor].Kind == 6)
                                depth++;
                        maximumNull = Math.Max(maximumNull, depth);
                    }
                    // Null emitters must be roots, because their requests are seeded only from
                    // nullEmitterRoots.
                    if (e.Kind == 9 && source[e.Children[0]].Kind == 6 && e.Parent >= 0)
                        throw new ArgumentException("Nested null emitters require a source CPU dispatch mapping");
                    // Only root elements become seed requests; null emitters (runtime kind 7) are
                    // kept apart because Spawn dispatches them directly.
                    if (e.Parent >= 0)
                        continue;
                    if (RuntimeKind(i) == 7)
                        nullEmitterRoots.Add(i);
                    else
                        ordinaryRoots.Add(i);
                }
                // Both counts are multiplied by copies because Requests writes one record per node
                // per copy.
                rootCount = ordinaryRoots.Count * copies;
                nullEmitterRootCount = nullEmitterRoots.Count * copies;
                roots = g.Structured(scope, Requests(ordinaryRoots, RuntimeKind), 64, false, false);
                this.nullEmitterRoots = g.Structured(scope, Requests(nullEmitterRoots, RuntimeKind), 64, false, false);
                empty = g.UInts(scope, new byte[32]);
                // Pool creation order fixes each pool's index in pools and so its counter offset
                // of index·4: nulls first, then emitters, null emitters, sprites, models and
                // strips. Absent kinds get one slot so that no buffer is empty.
                nulls = new Pool[maximumNull + 1];
                levels = new Queue[maximumNull + 1];
                for (int i = 0; i < nulls.Length; i++)
                { nulls[i] = Create(6, 368, hasNulls ? Math.Min(count, 256) : 1); levels[i] = CreateQueue(); }
                emitters = Create(0, 64, hasEmitters ? count : 1);
                nullEmitters = Create(7, 64, nullEmitterRootCount > 0 ? Math.Min(count, 256) : 1);
                sprites = Create(1, 640, hasSprites ? count : 1);
                models = Create(3, 640, hasModels ? count : 1);
                strips = Create(5, 640, hasStrips ? Math.Min(count, 64) : 1);
                // Strip ring storage is 1152 bytes for each strip slot.
                rings = g.Structured(scope, new byte[strips.Capacity * 1152], 1152, true, false);
                initial = CreateQueue(); generated = CreateQueue();
                ParentBytes = new byte[parentCapacity * 96]; GroupBytes = new byte[parentCapacity * 96];
                parents = g.Structured(scope, ParentBytes, 96, true, false);
                // Parent ids start at 4096, which keeps them apart from the copy indices (below
                // 4096) that root auxiliaries use as Parent.
                parentFree = g.Structured(scope, Indices(parentCapacity, 4096U), 4, true, true);
                groups = g.Structured(scope, GroupBytes, 96, true, false);
                groupFree = g.Structured(scope, Indices(parentCapacity, 0U), 4, true, true);
                groupUsed = g.Structured(scope, new byte[parentCapacity * 4], 4, true, true);
                initialize = g.Structured(scope, new byte[count * 4], 4, true, true);
                // counters holds one uint per pool, with a minimum of 32 bytes.
                counters = g.UInts(scope, new byte[Math.Max(32, pools.Count * 4)]);
                counterBytes = new byte[Math.Max(32, pools.Count * 4)];
                // Per-copy parent records start as identity matrices with stop and delete words
                // cleared.
                sourceParent = Parent();
                cpuParent = g.Structured(scope, sourceParent, 96, false, false);
                information = g.Buffer(scope, new byte[16], 4, 0, 0, 0);
                shared = g.Buffer(scope, new byte[16], 4, 0, 0, 0);
                system = g.Buffer(scope, NativeCompute.Words(1, 1, 1, 0, 345, 0, 0, 0), 4, 0, 0, 0);
                environment = g.Buffer(scope, new byte[272], 4, 0, 0, 0);
                field = g.Buffer(scope, new byte[368], 4, 0, 0, 0);
                Billboard = new BillboardGeometry(p, d, sprites.Capacity);
                Model = new ModelGeometry(p, d, models.Capacity);
                Strip = new StripGeometry(p, d, strips.Capacity);
                // Sized as the sum of the byte arrays that Tick reads back in one batch, including
                // every level queue plus the initial queue, together with fixed allowances.
                int bytes = counterBytes.Length + ParentBytes.Length + GroupBytes.Length + 64 +
                    Billboard.InfoBytes.Length + Billboard.VertexBytes.Length + Model.InfoBytes.Length +
                    Model.InstanceBytes.Length + 32 + Strip.InfoBytes.Length +
                    Strip.VertexBytes.Length + (levels.Length + 1) * (32 + requestCapacity * 64);
                foreach (View view in new[] { sprites.View, models.View, strips.View })
                    bytes += view.Particles.Length + view.Matrices.Length + view.Indices.Length;
                packed = g.Buffer(scope, new byte[bytes], 0, 3, 131072, 0);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Writes i + offset for each slot; for example, count 3 with offset 4096 gives 4096, 4097,
        /// 4098.
        /// </summary>
        private static byte[] Indices(int count, uint offset = 0U)
        {
            byte[] bytes = new byte[count * 4];
            for (int i = 0; i < count; i++)
                NativeCompute.Put(bytes, i * 4, (uint)i + offset);
            return bytes;
        }

        /// <summary>
        /// Writes 1.0 at bytes 0, 20, 40 and 60 of each 96-byte record, which are float indices 0,
        /// 5, 10 and 15, the diagonal of a 4x4 matrix. It also writes 1.0 at byte 68 and leaves the
        /// words at 64 and 84 zero.
        /// </summary>
        private byte[] Parent()
        {
            byte[] value = new byte[96 * CopyCount];
            for (int copy = 0; copy < CopyCount; copy++)
            {
                for (int i = 0; i < 4; i++)
                    NativeCompute.PutFloat(value, copy * 96 + i * 20, 1f);
                NativeCompute.PutFloat(value, copy * 96 + 68, 1f);
            }
            return value;
        }

        /// <summary>
        /// Non-kind-9 elements keep their own kind. Kind 9 maps from its first child's kind: null
        /// to 7, strip to 4, model to 2, sprite to 0, and anything else to -1.
        /// </summary>
        private int RuntimeKind(int node)
        {
            Element e = definition.Source.Elements[node];
            if (e.Kind != 9)
                return e.Kind;
            switch (definition.Source.Elements[e.Children[0]].Kind)
            {
                case 6: return 7;
                case 5: return 4;
                case 3: return 2;
                case 1: return 0;
                default: return -1;
            }
        }

        /// <summary>
        /// Records are laid out copy-major. With 2 nodes and 2 copies, node index 1 of copy 1 lands
        /// at (1·2+1)·64 = 192. Node, copy and kind sit at bytes 20, 28 and 32, the same offsets
        /// CompletePublication reads from GPU-generated requests.
        /// </summary>
        private byte[] Requests(List<int> nodes, Func<int, int> kind)
        {
            // At least one record is allocated so the structured buffer is never zero-sized, even
            // with no roots.
            byte[] bytes = new byte[Math.Max(1, nodes.Count * CopyCount) * 64];
            for (int copy = 0; copy < CopyCount; copy++)
                for (int i = 0; i < nodes.Count; i++)
                {
                    int o = (copy * nodes.Count + i) * 64;
                    NativeCompute.Put(bytes, o + 28, (uint)copy);
                    NativeCompute.Put(bytes, o + 16, 1);
                    NativeCompute.Put(bytes, o + 20, (uint)nodes[i]);
                    NativeCompute.Put(bytes, o + 32, (uint)kind(nodes[i]));
                    NativeCompute.Put(bytes, o + 36, uint.MaxValue);
                    NativeCompute.Put(bytes, o + 44, 12345);
                    NativeCompute.Put(bytes, o + 48, uint.MaxValue);
                }
            return bytes;
        }

        /// <summary>
        /// Registers the pool in pools, which fixes its counter slot. Free starts full, while A and
        /// B start as empty append lists with Used pointing at A.
        /// </summary>
        private Pool Create(int kind, int stride, int count)
        {
            Pool pool = new Pool();
            pool.Kind = kind; pool.Capacity = count;
            pool.View = new View { Kind = kind, Particles = new byte[count * stride], Matrices = new byte[count * 64], Indices = new byte[count * 4] };
            pool.Free = g.Structured(scope, Indices(count, 0U), 4, true, true);
            pool.A = g.Structured(scope, new byte[count * 4], 4, true, true);
            pool.B = g.Structured(scope, new byte[count * 4], 4, true, true);
            pool.Objects = g.Structured(scope, pool.View.Particles, stride, true, false);
            pool.Matrix = g.Structured(scope, pool.View.Matrices, 64, true, false);
            pool.Used = pool.A; pool.Next = pool.B;
            pools.Add(pool);
            return pool;
        }

        private Queue CreateQueue()
        {
            return new Queue
            {
                Data = g.Structured(scope, new byte[requestCapacity * 64], 64, true, true),
                Count = g.UInts(scope, new byte[32]),
                Bytes = new byte[requestCapacity * 64]
            };
        }
        /// <summary>
        /// Binds the resources that every kernel reads: element, curve, parent, texture and
        /// mesh-emitter views from slot 12, the sampler at 7, and shared and system constants at
        /// 11.
        /// </summary>
        private void Common()
        {
            g.SRV(12, new IntPtr[] { definition.Elements.SRV, definition.Curves, cpuParent.SRV, definition.Textures.SRV, definition.MeshEmitter.SRV });
            g.Sampler(7, new[] { programs.Sampler });
            g.Constants(11, new[] { shared, system });
        }
        /// <summary>
        /// Copies the queue's append counter into its Count buffer so that later kernels and the
        /// readback see how many requests were appended.
        /// </summary>
        private void QueueCount(Queue q)
        {
            g.Clear(); g.Count(q.Count.Buffer, 0, q.Data.UAV);
        }
        /// <summary>
        /// Refills the free list, zeroes the objects, and sets the append counters to Capacity for
        /// Free and 0 for A and B, then restores Used to A so the GPU and CPU agree.
        /// </summary>
        private void Reset(Pool p)
        {
            g.Update(p.Free.Buffer, Indices(p.Capacity, 0U));
            g.Update(p.Objects.Buffer, new byte[p.View.Particles.Length]);
            g.Outputs(new[] { p.Free.UAV, p.A.UAV, p.B.UAV }, new uint[] { (uint)p.Capacity, 0, 0 });
            g.Clear(); p.Used = p.A; p.Next = p.B; p.Count = 0; p.View.Slots = new int[0];
        }
        /// <summary>
        /// Must complete any pending readback first, because the callback would otherwise overwrite
        /// the freshly reset counters and views.
        /// </summary>
        public void Spawn(uint seed)
        {
            CompletePending();
            ReadbackFailure = null;
            LastCompactPublication = false;
            FastTrailPublications = FastTrailSteps = QueuedReadbacks = 0;
            g.Clear(); Seed = seed; Steps = MaximumLeaves = GeneratedRequests = RecycledParents = RecycledGroups = DeferredSteps = PublishedReadbacks = 0;
            Deleted = StopRequested = false; Started = true; Auxiliaries.Clear();
            // Resets every pool, the parent, group and ring tables, both free lists, every queue
            // counter and the parent records, leaving the graph as if newly built.
            foreach (Pool p in pools)
                Reset(p);
            g.Update(parents.Buffer, new byte[ParentBytes.Length]);
            g.Update(groups.Buffer, new byte[GroupBytes.Length]);
            g.Update(rings.Buffer, new byte[rings.Bytes]);
            g.Update(parentFree.Buffer, Indices(parentCapacity, 4096U));
            g.Update(groupFree.Buffer, Indices(parentCapacity, 0U));
            g.Outputs(new[] { parentFree.UAV, groupFree.UAV, groupUsed.UAV }, new uint[] { (uint)parentCapacity, (uint)parentCapacity, 0 });
            g.Clear();
            sourceParent = Parent();
            g.Update(cpuParent.Buffer, sourceParent);
            foreach (Queue q in levels)
            { g.Outputs(new[] { q.Data.UAV }, new uint[] { 0 }); g.Clear(); QueueCount(q); }
            foreach (Queue q in new[] { initial, generated })
            { g.Outputs(new[] { q.Data.UAV }, new uint[] { 0 }); g.Clear(); QueueCount(q); }
            g.Update(shared, NativeCompute.Words(seed, 1065353216U, 0, 1065353216U));
            // Null-emitter roots are spawned here, once per spawn; other roots wait for Tick at
            // step 0.
            if (nullEmitterRootCount > 0)
            {
                g.Update(information, NativeCompute.Words((uint)nullEmitterRootCount, 7, 0, 0));
                g.SRV(0, new[] { nullEmitterRoots.SRV }); Common(); g.Constants(0, new[] { information });
                g.Outputs(new[] { nullEmitters.Free.UAV, nullEmitters.Used.UAV, nullEmitters.Objects.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue });
                g.Execute(programs.Kernel("efxSpawnEmitterNull3rd"), nullEmitterRootCount);
                g.Clear();
            }
            // Root kind 8 and 10 elements get one auxiliary per copy, with Parent set to the copy
            // index so they count as rooted.
            for (int i = 0; i < definition.Source.Elements.Length; i++)
            {
                Element e = definition.Source.Elements[i];
                if (e.Parent >= 0 || (e.Kind != 8 && e.Kind != 10)) continue;
                for (int copy = 0; copy < CopyCount; copy++)
                    Auxiliaries.Add(new Auxiliary { Node = i, Parent = copy, Started = 0 });
            }
        }
        /// <summary>
        /// cpuCount is nonzero only at step 0, when root requests are read from roots; on later
        /// calls only the queue supplies requests. The dispatch covers requestCapacity so that
        /// every possible record is visited.
        /// </summary>
        private void SpawnEmitters(Queue q, int cpuCount)
        {
            if (!hasEmitters)
                return;
            QueueCount(q);
            g.Update(information, NativeCompute.Words((uint)cpuCount, 0, 0, 0));
            g.SRV(0, new[] { roots.SRV, q.Data.SRV, q.Count.SRV }); Common(); g.Constants(0, new[] { information });
            // Emitter spawning allocates groups and parents as well as emitter slots, so all of
            // those free lists are bound with their counters preserved.
            g.Outputs(new[] { emitters.Free.UAV, emitters.Used.UAV, emitters.Objects.UAV, groupFree.UAV, groupUsed.UAV, groups.UAV, parents.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue });
            g.Execute(programs.SpawnEmitter, requestCapacity);
            g.Clear();
        }
        /// <summary>
        /// The emitter flag swaps which bindings hold the queue and which hold roots or the empty
        /// buffer. Spawned slots are appended to initialize, whose count then sizes the three init
        /// passes.
        /// </summary>
        private void SpawnLeaves(Pool p, Queue q, bool emitter, int cpuCount)
        {
            if (!Has(p.Kind))
                return;
            QueueCount(q);
            g.Update(information, NativeCompute.Words((uint)cpuCount, (uint)p.Kind, 0, 0));
            // When emitter is true the queue count and data take the first two slots; otherwise
            // roots and the queue data sit in slots 1 and 3, with the count last.
            g.SRV(0, new[] { emitter ? q.Count.SRV : empty.SRV, emitter ? q.Data.SRV : roots.SRV, roots.SRV, emitter ? roots.SRV : q.Data.SRV, emitter ? empty.SRV : q.Count.SRV });
            Common(); g.Constants(0, new[] { information });
            g.Outputs(new[] { p.Free.UAV, p.Used.UAV, p.Objects.UAV, groupFree.UAV, groupUsed.UAV, groups.UAV, parents.UAV, initialize.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, 0 });
            g.Execute(programs.Spawn, requestCapacity);
            g.Clear();
            // Uses offset 0 of counters as scratch space; Tick recounts every pool into counters
            // before any readback.
            g.Count(counters.Buffer, 0, initialize.UAV);
            g.SRV(0, new[] { counters.SRV, initialize.SRV }); Common();
            g.Outputs(new[] { p.Objects.UAV }, new uint[] { uint.MaxValue });
            g.Execute(programs.Init1, p.Capacity); g.Execute(programs.Init2, p.Capacity); g.Execute(programs.Init3, p.Capacity);
            g.Clear();
        }
        /// <summary>
        /// First spawns null particles from incoming, using parentFree because nulls own parent
        /// records. The kinetic pass then writes survivors into Next and child requests into
        /// outgoing, and the Used/Next swap follows.
        /// </summary>
        private void NullStep(Pool p, Queue incoming, Queue outgoing, int cpuCount, bool nested)
        {
            QueueCount(incoming);
            g.Update(information, NativeCompute.Words((uint)cpuCount, 6, nested ? 1U : 0U, 0));
            g.SRV(0, new[] { roots.SRV, incoming.Data.SRV, incoming.Count.SRV }); Common(); g.Constants(0, new[] { information });
            g.Outputs(new[] { p.Free.UAV, p.Used.UAV, p.Objects.UAV, parentFree.UAV, IntPtr.Zero, IntPtr.Zero, parents.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, uint.MaxValue, 0, 0, uint.MaxValue });
            g.Execute(programs.SpawnNull, requestCapacity);
            g.Clear();
            g.Count(counters.Buffer, 4, p.Used.UAV);
            g.SRV(0, new[] { p.Used.SRV, counters.SRV }); Common(); g.Constants(0, new[] { environment }); g.Constants(13, new[] { field });
            // The outgoing counter is reset to 0, so each level queue holds only the requests from
            // this step.
            g.Outputs(new[] { p.Objects.UAV, p.Matrix.UAV, outgoing.Data.UAV, p.Free.UAV, p.Next.UAV, IntPtr.Zero, parents.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, 0, uint.MaxValue, 0, 0, uint.MaxValue });
            g.Execute(programs.KineticNull, p.Capacity);
            g.Clear();
            NativeCompute.Storage temporary = p.Used; p.Used = p.Next; p.Next = temporary;
        }

        /// <summary>
        /// Kinetic pass of the first null pool with no spawn, used by the fast trail once the trail
        /// already exists.
        /// </summary>
        private void EstablishedTrailNullStep()
        {
            Pool p = nulls[0];
            g.Count(counters.Buffer, 4, p.Used.UAV);
            g.SRV(0, new[] { p.Used.SRV, counters.SRV }); Common(); g.Constants(0, new[] { environment }); g.Constants(13, new[] { field });
            g.Outputs(new[] { p.Objects.UAV, p.Matrix.UAV, levels[0].Data.UAV, p.Free.UAV, p.Next.UAV, IntPtr.Zero, parents.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, 0, uint.MaxValue, 0, 0, uint.MaxValue });
            g.Execute(programs.KineticNull, p.Capacity);
            g.Clear();
            NativeCompute.Storage temporary = p.Used; p.Used = p.Next; p.Next = temporary;
        }
        /// <summary>
        /// Null emitters append requests into the initial queue and ordinary emitters into
        /// generated, in both cases with the queue counter reset. Only the ordinary path binds
        /// groups.
        /// </summary>
        private void EmitterStep(Pool p, Queue q, bool isNull)
        {
            if (isNull ? nullEmitterRootCount == 0 : !hasEmitters) return;
            g.Count(counters.Buffer, 4, p.Used.UAV);
            g.SRV(0, new[] { p.Used.SRV, counters.SRV }); Common();
            g.Constants(0, new[] { environment });
            if (isNull)
                g.Outputs(new[] { q.Data.UAV, IntPtr.Zero, p.Objects.UAV, p.Free.UAV, p.Next.UAV, IntPtr.Zero, parents.UAV }, new uint[] { 0, 0, uint.MaxValue, uint.MaxValue, 0, 0, uint.MaxValue });
            else
                g.Outputs(new[] { q.Data.UAV, IntPtr.Zero, p.Objects.UAV, p.Free.UAV, p.Next.UAV, groups.UAV, parents.UAV }, new uint[] { 0, 0, uint.MaxValue, uint.MaxValue, 0, uint.MaxValue, uint.MaxValue });
            g.Execute(isNull ? programs.Kernel("efxKineticEmitterNull3rd") : programs.KineticEmitter, p.Capacity);
            g.Clear();
            NativeCompute.Storage temporary = p.Used; p.Used = p.Next; p.Next = temporary;
        }
        /// <summary>
        /// Any kind other than 1 or 3 reports the strip flag; it is called only with leaf pools.
        /// </summary>
        private bool Has(int kind)
        {
            switch (kind) { case 1: return hasSprites; case 3: return hasModels; default: return hasStrips; }
        }
        /// <summary>
        /// Strips also write ring data, and their free list and next list sit in the opposite
        /// binding slots from sprites and models.
        /// </summary>
        private void LeafStep(Pool p)
        {
            if (!Has(p.Kind)) return;
            g.Count(counters.Buffer, 4, p.Used.UAV);
            g.SRV(0, new[] { p.Used.SRV, counters.SRV }); Common(); g.Constants(0, new[] { environment }); g.Constants(13, new[] { field });
            if (p.Kind == 5)
                g.Outputs(new[] { p.Objects.UAV, p.Matrix.UAV, rings.UAV, p.Next.UAV, p.Free.UAV, groups.UAV, parents.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, 0, uint.MaxValue, uint.MaxValue, uint.MaxValue });
            else
                g.Outputs(new[] { p.Objects.UAV, p.Matrix.UAV, p.Free.UAV, p.Next.UAV, groups.UAV, IntPtr.Zero, parents.UAV }, new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, 0, uint.MaxValue, 0, uint.MaxValue });
            g.Execute(p.Kind == 1 ? programs.Billboard : p.Kind == 3 ? programs.Model : programs.Kernel("efxKineticParticleStrip3rd"), p.Capacity);
            g.Clear();
            NativeCompute.Storage temporary = p.Used; p.Used = p.Next; p.Next = temporary;
        }
        /// <summary>
        /// Adds to both lists together so that from[i] always pairs with to[i]; CompletePublication
        /// looks entries up by index on that basis.
        /// </summary>
        private void AddRead(List<IntPtr> from, List<byte[]> to, NativeCompute.Storage s, byte[] bytes)
        {
            from.Add(s.Buffer); to.Add(bytes);
        }
        /// <summary>
        /// A record counts as free when its word at byte 72 (parents) or byte 4 (groups) is zero.
        /// For example, parent slots 0 and 3 in use give indices 4097, 4098, 4100 and so on. The
        /// free list and its counter are then rebuilt from that count.
        /// </summary>
        private int Recycle(NativeCompute.Storage free, byte[] records, bool parent)
        {
            int count = 0;
            byte[] indices = new byte[parentCapacity * 4];
            for (int i = 0; i < parentCapacity; i++)
            {
                if (BitConverter.ToInt32(records, i * 96 + (parent ? 72 : 4)) != 0)
                    continue;
                NativeCompute.Put(indices, count * 4, (uint)(i + (parent ? 4096 : 0))); count++;
            }
            g.Update(free.Buffer, indices);
            g.Outputs(new[] { free.UAV }, new uint[] { (uint)count });
            g.Clear();
            return count;
        }
        /// <summary>
        /// Indices holds the Used list from the readback; its first Count entries are live slot
        /// numbers, and any outside 0..Capacity-1 throws.
        /// </summary>
        private void ReadView(Pool p)
        {
            p.View.Count = p.Count;
            if (!CaptureParticleState)
            {
                p.View.Slots = new int[0];
                return;
            }
            p.View.Slots = new int[p.Count];
            for (int i = 0; i < p.Count; i++)
            {
                int slot = BitConverter.ToInt32(p.View.Indices, i * 4);
                if (slot < 0 || slot >= p.Capacity)
                    throw new InvalidOperationException("Source character slot overflow");
                p.View.Slots[i] = slot;
            }
        }
        /// <summary>
        /// Preconditions: no pending readback, a camera of 16 or 19 floats, and a parent of
        /// 16·CopyCount floats when given. Each call that returns after work advances Steps, either
        /// directly or in the completion callback.
        /// </summary>
        public void Tick(float[] camera, float[] parent = null, bool publish = true, bool queueReadback = false)
        {
            if (PendingReadback)
                throw new InvalidOperationException("Source character readback is pending");
            if (!Alive)
                return;
            if (camera.Length != 16 && camera.Length != 19)
                throw new ArgumentException("Source character camera");
            // With capture off and nothing on the GPU, only auxiliary lifetimes advance.
            // ActionFlags bit 0 exempts an element from expiring by LifeBase.
            if (!CaptureParticleState && !hasNulls && !hasEmitters && !hasSprites && !hasModels && !hasStrips && nullEmitterRootCount == 0)
            {
                foreach (Auxiliary auxiliary in Auxiliaries)
                {
                    if (!auxiliary.Active)
                        continue;
                    Element element = definition.Source.Elements[auxiliary.Node];
                    if (Deleted || StopRequested || ((element.ActionFlags & 1U) == 0 && Steps - auxiliary.Started >= element.LifeBase))
                        auxiliary.Active = false;
                }
                Steps++;
                return;
            }
            g.Clear();
            // Only the first 64 bytes of each record are replaced, so the stop and delete words
            // survive.
            if (parent != null)
            {
                if (parent.Length != 16 * CopyCount)
                    throw new ArgumentException("Source parent matrix count");
                for (int copy = 0; copy < CopyCount; copy++)
                    Buffer.BlockCopy(parent, copy * 64, sourceParent, copy * 96, 64);
                g.Update(cpuParent.Buffer, sourceParent);
            }
            g.Update(shared, NativeCompute.Words(Seed, 1065353216U, (uint)Steps, 1065353216U));
            // Layout: camera matrix at bytes 0..63, identity matrices at 64 and 128, four 1.0
            // values at 208, and the three optional camera extras at 192.
            byte[] env = new byte[272];
            Buffer.BlockCopy(camera, 0, env, 0, 64);
            for (int i = 0; i < 4; i++)
            {
                NativeCompute.PutFloat(env, 64 + i * 20, 1);
                NativeCompute.PutFloat(env, 128 + i * 20, 1);
                NativeCompute.PutFloat(env, 208 + i * 4, 1);
            }
            if (camera.Length == 19)
                for (int i = 0; i < 3; i++)
                    NativeCompute.PutFloat(env, 192 + i * 4, camera[16 + i]);
            g.Update(environment, env);
            // The fast trail applies only after the first step and while the effect is neither
            // stopping nor deleted; it skips all spawning.
            bool fastTrail = CanFastTrail && Steps > 0 && !StopRequested && !Deleted;
            if (fastTrail)
            {
                FastTrailSteps++;
                EstablishedTrailNullStep();
                LeafStep(strips);
            }
            else
            {
            // Null emitters run first so that the requests they put into initial feed the null
            // chain in this same step.
            EmitterStep(nullEmitters, initial, true);
            if (Steps == 0)
            {
                SpawnEmitters(generated, rootCount);
                SpawnLeaves(sprites, generated, false, rootCount);
                SpawnLeaves(models, generated, false, rootCount);
                SpawnLeaves(strips, generated, false, rootCount);
            }
            Queue spawned = initial;
            // Runs nulls.Length + 1 times. For example, with one null pool, iteration 0 spawns
            // from initial and steps nulls[0] into levels[0]; iteration 1 spawns from levels[0]
            // and breaks.
            for (int nullIndex = 0; hasNulls && nullIndex <= nulls.Length; nullIndex++)
            {
                SpawnEmitters(spawned, 0);
                SpawnLeaves(sprites, spawned, false, 0);
                SpawnLeaves(models, spawned, false, 0);
                SpawnLeaves(strips, spawned, false, 0);
                if (nullIndex == nulls.Length)
                    break;
                // Root nulls receive rootCount only at step 0 and depth 0, so they are seeded
                // exactly once; depths above 0 are flagged as nested.
                NullStep(nulls[nullIndex], spawned, levels[nullIndex], Steps == 0 && nullIndex == 0 ? rootCount : 0, nullIndex > 0);
                spawned = levels[nullIndex];
            }
            // Ordinary emitters run after the null chain, and the leaves they request are spawned
            // before the leaf kinetic passes so that new leaves move in this step.
            EmitterStep(emitters, generated, false);
            SpawnLeaves(sprites, generated, true, 0);
            SpawnLeaves(models, generated, true, 0);
            SpawnLeaves(strips, generated, true, 0);
            LeafStep(sprites); LeafStep(models); LeafStep(strips);
            }
            // A deferred step skips geometry and readback, so counts and views stay as of the last
            // publication while Steps still advances.
            if (!publish && CanDeferReadback && Steps > 0 && !StopRequested && !Deleted)
            {
                DeferredSteps++; Steps++; return;
            }
            if (hasSprites)
                Billboard.Tick(sprites.Used, sprites.Objects, sprites.Matrix, environment);
            if (hasModels)
                Model.Tick(models.Used, models.Objects, models.Matrix, environment);
            if (hasStrips)
            {
                if (fastTrail)
                    Strip.TickSinglePersistent(strips.Used, strips.Objects, strips.Matrix, rings, environment);
                else
                    Strip.Tick(strips.Used, strips.Objects, strips.Matrix, rings, environment);
            }
            g.Clear();
            // Recounts every pool at offset index·4 in pools order, overwriting earlier scratch
            // use, which is the layout the completion methods expect.
            for (int i = 0; i < pools.Count; i++)
                g.Count(counters.Buffer, (uint)(i * 4), pools[i].Used.UAV);
            // The compact path reads only counters, strip counts, and the first 32 strips' info
            // and vertices; parents, groups and queues are not refreshed.
            if (fastTrail && !CaptureParticleState)
            {
                IntPtr[] compactFrom = new[] { counters.Buffer, Strip.Counts.Buffer, Strip.Info.Buffer, Strip.Vertices.Buffer };
                byte[][] compactTo = new[] { counterBytes, Strip.CountBytes, compactTrailInfo, compactTrailVertices };
                Action completeCompact = () =>
                {
                    PendingReadback = false;
                    try { CompleteCompactTrail(); }
                    catch (Exception failure) { ReadbackFailure = failure; throw; }
                };
                // PendingReadback is set before queueing and cleared by the callback; a failure is
                // stored in ReadbackFailure and rethrown.
                if (queueReadback)
                {
                    PendingReadback = true;
                    QueuedReadbacks++;
                    try { g.ReadPackedQueued(packed, compactFrom, compactTo, completeCompact); }
                    catch { PendingReadback = false; throw; }
                }
                else
                {
                    g.ReadPacked(packed, compactFrom, compactTo);
                    completeCompact();
                }
                return;
            }
            // The full readback always includes counters, parents, groups and all geometry
            // outputs; pool data and queues are added only under the conditions below.
            List<IntPtr> from = new List<IntPtr>();
            List<byte[]> to = new List<byte[]>();
            AddRead(from, to, counters, counterBytes);
            if (CaptureParticleState)
            {
                foreach (Pool p in new[] { sprites, models, strips })
                {
                    AddRead(from, to, p.Objects, p.View.Particles);
                    AddRead(from, to, p.Matrix, p.View.Matrices);
                    AddRead(from, to, p.Used, p.View.Indices);
                }
            }
            AddRead(from, to, parents, ParentBytes);
            AddRead(from, to, groups, GroupBytes);
            AddRead(from, to, Billboard.Counts, Billboard.CountBytes); AddRead(from, to, Billboard.Info, Billboard.InfoBytes); AddRead(from, to, Billboard.Vertices, Billboard.VertexBytes);
            AddRead(from, to, Model.Counts, Model.CountBytes); AddRead(from, to, Model.Info, Model.InfoBytes); AddRead(from, to, Model.Instances, Model.InstanceBytes);
            AddRead(from, to, Strip.Counts, Strip.CountBytes); AddRead(from, to, Strip.Info, Strip.InfoBytes); AddRead(from, to, Strip.Vertices, Strip.VertexBytes);
            // This condition must match the one in CompletePublication, which looks up each
            // level's count buffer in from.
            if (CaptureParticleState || nestedAuxiliary)
            {
                foreach (Queue q in levels)
                {
                    QueueCount(q);
                    AddRead(from, to, q.Count, new byte[32]);
                    AddRead(from, to, q.Data, q.Bytes);
                }
            }
            if (CaptureParticleState)
            {
                QueueCount(initial);
                AddRead(from, to, initial.Count, new byte[32]);
                AddRead(from, to, initial.Data, initial.Bytes);
            }
            // Queueing is allowed only for deferrable or BD graphs after the first step while not
            // stopping; the closure keeps the lists, which are not touched again here.
            if (queueReadback && (CanDeferReadback || CanQueueBD) && Steps > 0 && !StopRequested && !Deleted)
            {
                Action complete = () =>
                {
                    PendingReadback = false;
                    try { CompletePublication(from, to); }
                    catch (Exception failure) { ReadbackFailure = failure; throw; }
                };
                PendingReadback = true;
                QueuedReadbacks++;
                try { g.ReadPackedQueued(packed, from.ToArray(), to.ToArray(), complete); }
                catch { PendingReadback = false; throw; }
                return;
            }
            g.ReadPacked(packed, from.ToArray(), to.ToArray());
            CompletePublication(from, to);
        }

        /// <summary>
        /// Applies the compact readback: it validates counts, refreshes views and strip counts, and
        /// copies only Strip.Count records into the full geometry arrays. Auxiliaries and free
        /// lists are not updated.
        /// </summary>
        private void CompleteCompactTrail()
        {
            PublishedReadbacks++;
            FastTrailPublications++;
            LastCompactPublication = true;
            for (int i = 0; i < pools.Count; i++)
            {
                int read = BitConverter.ToInt32(counterBytes, i * 4);
                if (read < 0 || read > pools[i].Capacity)
                    throw new InvalidOperationException("Source character particle capacity");
                pools[i].Count = read;
            }
            ReadView(sprites);
            ReadView(models);
            ReadView(strips);
            Strip.ReadComplete();
            // The staging arrays hold 32 strips, so a larger count would have been truncated.
            if (Strip.Count > 32)
                throw new InvalidOperationException("Verified source trail exceeded fixed ring geometry");
            Buffer.BlockCopy(compactTrailInfo, 0, Strip.InfoBytes, 0, Strip.Count * 128);
            Buffer.BlockCopy(compactTrailVertices, 0, Strip.VertexBytes, 0, Strip.Count * 192);
            MaximumLeaves = Math.Max(MaximumLeaves, LeafCount);
            Steps++;
        }

        /// <summary>
        /// Applies a full readback: it validates each pool count against capacity, refreshes views
        /// and geometry, collects new auxiliaries from the level queues, and expires auxiliaries.
        /// </summary>
        private void CompletePublication(List<IntPtr> from, List<byte[]> to)
        {
            LastCompactPublication = false;
            PublishedReadbacks++;
            for (int i = 0; i < pools.Count; i++)
            {
                int read = BitConverter.ToInt32(counterBytes, i * 4);
                if (read < 0 || read > pools[i].Capacity)
                    throw new InvalidOperationException("Source character particle capacity");
                pools[i].Count = read;
            }
            ReadView(sprites); ReadView(models); ReadView(strips);
            Billboard.ReadComplete(); Model.ReadComplete(); Strip.ReadComplete();
            if (CaptureParticleState || nestedAuxiliary)
                foreach (Queue q in levels)
                {
                    // Each request with kind 8 or 10 becomes an auxiliary, taking its node from
                    // byte 20 and its parent from byte 28, the same layout Requests uses.
                    int index = from.IndexOf(q.Count.Buffer);
                    q.LastCount = BitConverter.ToInt32(to[index], 0);
                    if (q.LastCount < 0 || q.LastCount > requestCapacity)
                        throw new InvalidOperationException("Source null requests overflow");
                    GeneratedRequests += q.LastCount;
                    for (int i = 0; i < q.LastCount; i++)
                    {
                        int kind = BitConverter.ToInt32(q.Bytes, i * 64 + 32);
                        if (kind == 8 || kind == 10)
                            Auxiliaries.Add(new Auxiliary { Node = BitConverter.ToInt32(q.Bytes, i * 64 + 20), Parent = BitConverter.ToInt32(q.Bytes, i * 64 + 28), Started = Steps });
                    }
                }
            foreach (Auxiliary auxiliary in Auxiliaries)
            {
                if (!auxiliary.Active)
                    continue;
                Element element = definition.Source.Elements[auxiliary.Node];
                // A copy-rooted auxiliary is always rooted. Otherwise record Parent − 4096 must
                // have a zero delete word at byte 84, and while stopping also a zero stop word at
                // byte 64. For example, Parent 4100 checks bytes 468 and 448.
                bool rooted = auxiliary.Parent < 4096 || (BitConverter.ToInt32(ParentBytes, (auxiliary.Parent - 4096) * 96 + 84) == 0 && (!StopRequested || BitConverter.ToInt32(ParentBytes, (auxiliary.Parent - 4096) * 96 + 64) == 0));
                // A stop ends copy-rooted auxiliaries at once, while parent-rooted ones end when
                // their parent record is flagged or gone.
                if (Deleted || (StopRequested && auxiliary.Parent < 4096) || !rooted || ((element.ActionFlags & 1U) == 0 && Steps - auxiliary.Started >= element.LifeBase))
                    auxiliary.Active = false;
            }
            // Fast-trail graphs past step 0 skip recycling unless they are stopping or deleted,
            // which keeps their parent and group slots as they are.
            if (!CanFastTrail || Steps <= 0 || StopRequested || Deleted)
            {
                Recycle(parentFree, ParentBytes, true);
                Recycle(groupFree, GroupBytes, false);
            }
            MaximumLeaves = Math.Max(MaximumLeaves, LeafCount);
            Steps++;
        }
        /// <summary>
        /// Sets the stop word at byte 64 of every copy's record; a second call, or a call after
        /// Delete, does nothing.
        /// </summary>
        public void RequestStop()
        {
            CompletePending();
            if (StopRequested || Deleted)
                return;
            StopRequested = true;
            g.Clear();
            for (int copy = 0; copy < CopyCount; copy++)
                NativeCompute.Put(sourceParent, copy * 96 + 64, 1);
            g.Update(cpuParent.Buffer, sourceParent);
        }
        /// <summary>
        /// Sets the delete word at byte 84 of every copy and deactivates all auxiliaries
        /// immediately instead of waiting for a readback.
        /// </summary>
        public void Delete()
        {
            CompletePending();
            if (Deleted)
                return;
            Deleted = true;
            g.Clear();
            for (int copy = 0; copy < CopyCount; copy++)
                NativeCompute.Put(sourceParent, copy * 96 + 84, 1);
            g.Update(cpuParent.Buffer, sourceParent);
            foreach (Auxiliary auxiliary in Auxiliaries) auxiliary.Active = false;
        }

        /// <summary>
        /// Disposed is set in the finally block, so resources are released even when completing a
        /// pending readback throws, and any later call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (Disposed)
                return;
            try
            {
                CompletePending();
            }
            finally
            {
                Disposed = true;
                if (g != null) g.Clear();
                if (Billboard != null) Billboard.Dispose();
                if (Model != null) Model.Dispose();
                if (Strip != null) Strip.Dispose();
                if (scope != null) scope.Dispose();
            }
        }
    }
}
