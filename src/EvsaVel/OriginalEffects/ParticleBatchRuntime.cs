/*
 * Loads compute kernels from a compressed shader registry, packs one parsed effect into GPU
 * tables, and runs a small pool of finite sprite or model particles with CPU readback of the
 * results. ParticlePrograms owns the shared NativeCompute device and the kernel handles.
 * ParticleDefinition builds its element, texture, mesh-emitter and curve tables in its own scope
 * on that device. ParticleBatch owns per-pool storage and staging buffers for one kind of particle
 * of a definition. A batch is spawned, then ticked; each tick dispatches one kinetic kernel, swaps
 * its used and next index lists, and either reads results back at once or queues a readback that
 * must finish before the next Tick.
 */
using System;
using System.Collections.Generic;

namespace EvsaVel.OriginalEffects {
    // Native compute ownership for the finite Common particle path.
    public sealed class ParticlePrograms : IDisposable {
        /// <summary>
        /// Single device shared by every definition and batch built from this instance; only this
        /// class disposes it, while the others dispose just their own scopes.
        /// </summary>
        public readonly NativeCompute GPU;
        /// <summary>
        /// Kernel handles resolved by name in the constructor; each name must be present in the
        /// registry, or the dictionary indexer throws and the constructor's catch disposes
        /// everything created so far.
        /// </summary>
        public readonly IntPtr Spawn;
        public readonly IntPtr Init1;
        public readonly IntPtr Init2;
        public readonly IntPtr Init3;
        public readonly IntPtr Model;
        public readonly IntPtr Billboard;
        /// <summary>
        /// Not a registry entry: a linear-clamp sampler made on the device and bound at sampler
        /// slot 7 by every batch.
        /// </summary>
        public readonly IntPtr Sampler;
        public readonly IntPtr SpawnNull;
        public readonly IntPtr KineticNull;
        public readonly IntPtr SpawnEmitter;
        public readonly IntPtr KineticEmitter;
        public readonly IntPtr ExtractBillboard;
        public readonly IntPtr ConstructBillboard;
        public readonly IntPtr ExtractModel;
        public readonly IntPtr ConstructModel;
        /// <summary>
        /// Every eagerly or lazily compiled shader and the sampler are created in this scope, so
        /// disposing it releases them all at once.
        /// </summary>
        readonly NativeCompute.Scope scope;
        public bool Disposed { get; private set; }
        /// <summary>
        /// Bytecode of every kind-5 record, kept so Kernel can compile names outside the eager set
        /// later; a repeated kind-5 name makes Add throw.
        /// </summary>
        readonly Dictionary<string, byte[]> sourceCode =
            new Dictionary<string, byte[]>();
        /// <summary>
        /// Compiled kernels by name, shared by construction and Kernel so a name is compiled at
        /// most once.
        /// </summary>
        readonly Dictionary<string, IntPtr> loaded =
            new Dictionary<string, IntPtr>();
        /// <summary>
        /// Registry layout read below: an 8-byte ASCII tag, an int32 record count, then per record
        /// an int32 name length, the ASCII name, an int32 kind, an int32 byte count and that many
        /// bytecode bytes.
        /// </summary>
        public ParticlePrograms(System.IO.Stream registry) {
            GPU = new NativeCompute();
            scope = GPU.NewScope();
            try {
                // Alias of loaded, so kernels compiled here are returned by Kernel later without
                // recompiling.
                var names = loaded;
                // The two-argument GZipStream constructor does not leave the inner stream open, so
                // the registry stream is closed when this block ends.
                using (var decompressed = new
                    System.IO.Compression.GZipStream(registry,
                    System.IO.Compression.CompressionMode.Decompress))
                using (var binary = new System.IO.BinaryReader(decompressed)) {
                    if (System.Text.Encoding.ASCII.GetString(
                        binary.ReadBytes(8)) != "HWEFXS01")
                        throw new System.IO.InvalidDataException(
                            "Original effect registry");
                    // Only a registry with exactly 306 records is accepted; any other count is
                    // rejected before any record is read.
                    int count = binary.ReadInt32();
                    if (count != 306)
                        throw new System.IO.InvalidDataException(
                            "Original shader count");
                    for (int i = 0; i < count; i++) {
                        int nameLength = binary.ReadInt32();
                        // Bounds the name to 1..512 bytes before ReadBytes allocates for it.
                        if (nameLength < 1 || nameLength > 512)
                            throw new System.IO.InvalidDataException(
                                "Shader name length");
                        string name = System.Text.Encoding.ASCII.GetString(
                            binary.ReadBytes(nameLength));
                        int kind = binary.ReadInt32();
                        int byteCount = binary.ReadInt32();
                        // Bytecode must be 1 byte to 1 MiB; BinaryReader.ReadBytes returns fewer
                        // bytes at end of stream rather than throwing, hence the length check that
                        // follows.
                        if (byteCount < 1 || byteCount > 1048576)
                            throw new System.IO.InvalidDataException(
                                "Shader bytecode length");
                        byte[] shaderBytes = binary.ReadBytes(byteCount);
                        if (shaderBytes.Length != byteCount)
                            throw new System.IO.EndOfStreamException();
                        // Only kind 5 is retained for lazy compilation; records of other kinds are
                        // read past and dropped.
                        if (kind == 5)
                            sourceCode.Add(name, shaderBytes);
                        // Every name outside this fixed set skips compilation; the Initialize
                        // prefix admits any number of such kernels, not just the three assigned
                        // below.
                        if (name != "efxSpawnParticleCommon3rd" &&
                            !name.StartsWith("efxInitializeParticleCommon_") &&
                            name != "efxKineticParticleModel3rd" &&
                            name != "efxKineticParticleBillboard3rd" &&
                            name != "efxSpawnParticleNull3rd" &&
                            name != "efxKineticParticleNull3rd" &&
                            name != "efxSpawnEmitterCommon3rd" &&
                            name != "efxKineticEmitterCommon3rd" &&
                            name != "efxExtractDrawInfoBillboard3rd" &&
                            name != "efxConstructDrawBufferBillboard3rd" &&
                            name != "efxExtractDrawInfoModel3rd" &&
                            name != "efxConstructDrawBufferModel3rd")
                            continue;
                        // A name in the eager set must be kind 5, otherwise the whole registry is
                        // rejected.
                        if (kind != 5)
                            throw new System.IO.InvalidDataException(
                                "Source compute stage");
                        names.Add(name, GPU.Shader(scope, shaderBytes));
                    }
                }
                Spawn = names["efxSpawnParticleCommon3rd"];
                Init1 = names["efxInitializeParticleCommon_1_3rd"];
                Init2 = names["efxInitializeParticleCommon_2_3rd"];
                Init3 = names["efxInitializeParticleCommon_3_3rd"];
                Model = names["efxKineticParticleModel3rd"];
                Billboard = names["efxKineticParticleBillboard3rd"];
                Sampler = GPU.LinearClamp(scope);
                SpawnNull = names["efxSpawnParticleNull3rd"];
                KineticNull = names["efxKineticParticleNull3rd"];
                SpawnEmitter = names["efxSpawnEmitterCommon3rd"];
                KineticEmitter = names["efxKineticEmitterCommon3rd"];
                ExtractBillboard = names["efxExtractDrawInfoBillboard3rd"];
                ConstructBillboard = names["efxConstructDrawBufferBillboard3rd"];
                ExtractModel = names["efxExtractDrawInfoModel3rd"];
                ConstructModel = names["efxConstructDrawBufferModel3rd"];
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Returns the cached kernel or compiles the stored kind-5 bytecode into the programs'
        /// scope and caches it; a name with no kind-5 record throws InvalidDataException.
        /// </summary>
        public IntPtr Kernel(string name) {
            IntPtr kernel;
            if (loaded.TryGetValue(name, out kernel)) return kernel;
            byte[] code;
            if (!sourceCode.TryGetValue(name, out code))
                throw new System.IO.InvalidDataException(
                    "Source compute unavailable: " + name);
            kernel = GPU.Shader(scope, code);
            loaded.Add(name, kernel);
            return kernel;
        }
        /// <summary>
        /// Idempotent; clears device state, releases the scope's shaders and sampler, then disposes
        /// the device itself.
        /// </summary>
        public void Dispose() {
            if (Disposed) return;
            Disposed = true;
            if (GPU != null) GPU.Clear();
            if (scope != null) scope.Dispose();
            if (GPU != null) GPU.Dispose();
        }
    }

    // Storage-compatible original element area and direct curve-code areas.
    public sealed class ParticleDefinition : IDisposable {
        /// <summary>
        /// Parsed effect; its Elements order gives the element indices used in every table below.
        /// </summary>
        public readonly EffectData Source;
        /// <summary>
        /// One 880-byte record per source element, each a patched copy of the element's raw bytes.
        /// </summary>
        public readonly NativeCompute.Storage Elements;
        public readonly NativeCompute.Storage Textures;
        public readonly NativeCompute.Storage MeshEmitter;
        /// <summary>
        /// Float texture of 16384 rows of 16 samples; element records refer to rows by index.
        /// </summary>
        public readonly IntPtr Curves;
        /// <summary>
        /// Element index of each kind-1 leaf, repeated once per spawned copy; SpriteEmitters is
        /// parallel and holds each copy's parent element index, or -1 for a root. ModelNodes and
        /// ModelEmitters do the same for kind 3.
        /// </summary>
        public readonly int[] SpriteNodes;
        public readonly int[] ModelNodes;
        public readonly int[] SpriteEmitters;
        public readonly int[] ModelEmitters;
        /// <summary>
        /// Number of distinct multi-key curves given a raster row.
        /// </summary>
        public readonly int UniqueCurves;
        readonly NativeCompute.Scope scope;
        public bool Disposed { get; private set; }
        /// <summary>
        /// The graph, persistent and general flags each relax some of the shape checks below; with
        /// all false, only root one-frame emitters feeding sprite or model leaves are accepted.
        /// </summary>
        public ParticleDefinition(ParticlePrograms programs, byte[] original,
            bool graph = false, bool persistent = false,
            bool general = false) {
            Source = EffectData.Read(original);
            NativeCompute g = programs.GPU;
            scope = g.NewScope();
            try {
                byte[] data = new byte[Source.Elements.Length * 880];
                float[] rasters = new float[16384 * 16];
                // Deduplicates curves: the key is the Base64 of the curve's (time, value) pairs,
                // so curves with identical keys share one raster row.
                Dictionary<string, int> rasterIndex =
                    new Dictionary<string, int>();
                var sprites = new List<int>();
                var models = new List<int>();
                var spriteParents = new List<int>();
                var modelParents = new List<int>();
                for (int i = 0; i < Source.Elements.Length; i++) {
                    var e = Source.Elements[i];
                    // Patches a clone so the parsed element's Raw bytes stay unchanged.
                    byte[] raw = (byte[])e.Raw.Clone();
                    NativeCompute.Put(raw, 216, (uint)i);
                    NativeCompute.Put(raw, 220, 1u);
                    NativeCompute.Put(raw, 372, e.PublishedZWrite);
                    // A nonzero word at byte 716 is rejected outright; accepted records then get
                    // all ones written at byte 712.
                    if (e.U(716) != 0) throw
                        new System.IO.InvalidDataException(
                        "Mesh emitter requires source point table");
                    NativeCompute.Put(raw, 712, uint.MaxValue);
                    // Eighteen curves per element: the 16 regular curves at bytes 88 + c*8 (88 to
                    // 208), Gravity at 460 and DirectionAcceleration at 468, each written into the
                    // word at offset + 4.
                    for (int c = 0; c < 18; c++) {
                        Curve curve = c < 16 ? e.Curves[c] : c == 16 ?
                            e.Gravity : e.DirectionAcceleration;
                        int offset = c < 16 ? 88 + c * 8 : c == 16 ?
                            460 : 468;
                        // Encoding of that word: no keys gives uint.MaxValue, one key stores the
                        // key's value inline as a float, more keys store a raster row index. For
                        // example, the first distinct three-key curve gets row 0 and any later
                        // identical curve also gets 0.
                        int keys = curve.Keys.Length;
                        if (keys == 0) {
                            NativeCompute.Put(raw, offset + 4,
                                uint.MaxValue);
                        } else if (keys == 1) {
                            NativeCompute.PutFloat(raw, offset + 4,
                                curve.Keys[0].Value);
                        } else {
                            byte[] blob = new byte[keys * 8];
                            for (int k = 0; k < keys; k++) {
                                NativeCompute.PutFloat(blob, k * 8,
                                    curve.Keys[k].Time);
                                NativeCompute.PutFloat(blob, k * 8 + 4,
                                    curve.Keys[k].Value);
                            }
                            string key = Convert.ToBase64String(blob);
                            int result;
                            if (!rasterIndex.TryGetValue(key, out result)) {
                                // The next free row equals the number of distinct curves so far,
                                // so rows fill densely from 0; a 16385th distinct curve throws.
                                result = rasterIndex.Count;
                                if (result >= 16384)
                                    throw new System.IO.InvalidDataException(
                                        "Native curve capacity");
                                rasterIndex.Add(key, result);
                                // The row holds the curve's first 16 Raster samples; the keys
                                // serve only as the identity of the row.
                                Array.Copy(curve.Raster, 0, rasters,
                                    result * 16, 16);
                            }
                            NativeCompute.Put(raw, offset + 4,
                                (uint)result);
                        }
                    }
                    // A kind-9 emitter must have exactly one child. Unless general is set, it must
                    // also be a root (the root rule is lifted by graph) with LifeBase 1, EmitDelay
                    // 0, IntervalBase 1 and zero LifeRandom and IntervalRandom.
                    if (e.Kind == 9) {
                        if (e.Children.Length != 1 || (!general &&
                            (!graph && e.Parent != -1 ||
                            e.LifeBase != 1f || e.LifeRandom != 0f ||
                            e.EmitDelay != 0f || e.IntervalBase != 1f ||
                            e.IntervalRandom != 0f)))
                            throw new System.IO.InvalidDataException(
                                "Only one-frame root emitters are integrated");
                        int childKind = Source.Elements[e.Children[0]].Kind;
                        // Byte 40 takes a code picked from the child's kind: 3 gives 2, 1 gives 0,
                        // and under general 5 gives 4 and 6 gives 7. Any other child yields -1,
                        // which the next check rejects.
                        NativeCompute.Put(raw, 40, (uint)(childKind == 3 ? 2 :
                            childKind == 1 ? 0 : general && childKind == 5 ? 4 :
                            general && childKind == 6 ? 7 : -1));
                        if (childKind != 1 && childKind != 3 &&
                            (!general || (childKind != 5 && childKind != 6)))
                            throw new System.IO.InvalidDataException(
                                "Unsupported finite emitter child");
                    }
                    // Leaf kinds 1 and 3 must have no children; unless general is set, they need
                    // EmitDelay 0 and a positive LifeBase.
                    if (e.Kind == 1 || e.Kind == 3) {
                        if (e.Children.Length != 0 || (!general &&
                            (e.EmitDelay != 0f || e.LifeBase <= 0f)))
                            throw new System.IO.InvalidDataException(
                                "Only finite leaf particles are integrated");
                        int parent = e.Parent;
                        // Copies per leaf: 1 for a root or under graph, otherwise the parent's
                        // EmitCount truncated to int. A parent with EmitCount 4 adds this leaf
                        // four times.
                        int count = parent < 0 || graph ? 1 :
                            (int)Source.Elements[parent].EmitCount;
                        // Without graph, a leaf's parent must be a kind-9 emitter.
                        if (parent >= 0 && Source.Elements[parent].Kind !=
                            9 && !graph)
                            throw new System.IO.InvalidDataException(
                                "Null-parent tasks must use the complete graph");
                        // Limits each leaf to 1..16 copies; ParticleBatch separately rejects more
                        // than its Capacity in total.
                        if (count < 1 || count > 16)
                            throw new System.IO.InvalidDataException(
                                "Finite emitter capacity");
                        for (int copy = 0; copy < count; copy++) {
                            (e.Kind == 1 ? sprites : models).Add(i);
                            (e.Kind == 1 ? spriteParents : modelParents).Add(parent);
                        }
                    } else if (e.Kind != 9 && e.Kind != 8) {
                        // Other kinds except 8 and 9: general admits 5, 6 and 10. Otherwise only
                        // kind 6 passes, and only under graph, as a root with LifeBase above zero
                        // (NaN fails), and with persistent also set if ActionFlags bit 0 is on.
                        if (!general || (e.Kind != 5 && e.Kind != 6 &&
                            e.Kind != 10)) {
                            if (!graph || e.Kind != 6 || e.Parent >= 0 ||
                                !(e.LifeBase > 0f) ||
                                ((e.ActionFlags & 1u) != 0u && !persistent))
                                throw new System.IO.InvalidDataException(
                                    "Non-finite source effect requires original task graph");
                        }
                    }
                    // Copies the first 880 bytes of the patched record, so each element's Raw must
                    // be at least that long.
                    Buffer.BlockCopy(raw, 0, data, i * 880, 880);
                }
                SpriteNodes = sprites.ToArray();
                ModelNodes = models.ToArray();
                SpriteEmitters = spriteParents.ToArray();
                ModelEmitters = modelParents.ToArray();
                UniqueCurves = rasterIndex.Count;
                Elements = g.Structured(scope, data, 880, false, false);
                // At least one 184-byte record, so the texture table is never zero-sized when the
                // effect has no textures.
                byte[] textureData = new byte[Math.Max(1,
                    Source.Textures.Length) * 184];
                for (int i = 0; i < Source.Textures.Length; i++)
                    Buffer.BlockCopy(Source.Textures[i].Raw, 0, textureData,
                        i * 184, 184);
                Textures = g.Structured(scope, textureData, 184, false,
                    false);
                // A 72-byte mesh-emitter record of zeros, bound alongside the element table.
                MeshEmitter = g.Structured(scope, new byte[72], 72, false,
                    false);
                // Uploads the full 16384-row array whatever UniqueCurves is; unused rows stay
                // zero.
                Curves = g.FloatTexture(scope, rasters);
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Idempotent; releases only this definition's storage and texture, leaving the device and
        /// Source alone.
        /// </summary>
        public void Dispose() {
            if (Disposed) return;
            Disposed = true;
            if (scope != null) scope.Dispose();
        }
    }

    // One original source ParticleCommon.  Lifetime is compute-state ownership.
    public sealed class ParticleBatch : IDisposable {
        /// <summary>
        /// Pool size; free lists are seeded with 0..15, and the sizes follow from it: objects 16 x
        /// 640 = 10240 bytes, groups and parents 16 x 96 = 1536, matrices 16 x 64 = 1024, index
        /// lists 16 x 4 = 64.
        /// </summary>
        public const int Capacity = 16;
        public readonly ParticleDefinition Definition;
        public readonly int Kind;
        /// <summary>
        /// One entry per particle spawned, taken from the definition's sprite or model list by
        /// Kind.
        /// </summary>
        public readonly int[] NodeIndices;
        public readonly BillboardGeometry SpriteGeometry;
        public readonly ModelGeometry ModelGeometry;
        /// <summary>
        /// Ticks that read results back and ticks that skipped readback; Steps counts both.
        /// </summary>
        public int PublishedSteps;
        public int DeferredSteps;
        /// <summary>
        /// Live particles as of the last readback; Spawn presets it to the spawned count before any
        /// readback.
        /// </summary>
        public int AliveCount { get; private set; }
        public int Steps { get; private set; }
        public bool Disposed { get; private set; }
        readonly ParticlePrograms programs;
        readonly NativeCompute g;
        readonly NativeCompute.Scope scope;
        readonly NativeCompute.Storage requests;
        readonly NativeCompute.Storage free;
        /// <summary>
        /// Two live-index lists whose roles alternate through used and next after every tick.
        /// </summary>
        readonly NativeCompute.Storage usedA;
        readonly NativeCompute.Storage usedB;
        readonly NativeCompute.Storage objects;
        readonly NativeCompute.Storage groupFree;
        readonly NativeCompute.Storage groupUsed;
        readonly NativeCompute.Storage groups;
        readonly NativeCompute.Storage parents;
        readonly NativeCompute.Storage init;
        /// <summary>
        /// Four counter words: Spawn records the init list's count at byte 0, Tick the used count
        /// at byte 4 and the next count at byte 8, which CompletePublication reads back.
        /// </summary>
        readonly NativeCompute.Storage counter;
        /// <summary>
        /// All-zero words bound where the spawn kernel expects an empty source.
        /// </summary>
        readonly NativeCompute.Storage zeros;
        /// <summary>
        /// One fixed 96-byte record from Parent(), bound with the definition's tables at slot 14.
        /// </summary>
        readonly NativeCompute.Storage cpuParent;
        readonly NativeCompute.Storage matrices;
        readonly IntPtr spawnInfo;
        readonly IntPtr shared;
        readonly IntPtr system;
        readonly IntPtr environment;
        readonly IntPtr field;
        readonly IntPtr particleStage;
        readonly IntPtr matrixStage;
        readonly IntPtr countStage;
        readonly IntPtr indexStage;
        /// <summary>
        /// Single staging buffer for packed readback: 11376 bytes plus 448 per slot for sprites or
        /// 208 for models.
        /// </summary>
        readonly IntPtr packedStage;
        NativeCompute.Storage used;
        NativeCompute.Storage next;
        readonly int total;
        /// <summary>
        /// Delegate created once so each queued readback reuses the same callback instance.
        /// </summary>
        readonly Action completeReadback;
        /// <summary>
        /// The indices 0..Capacity-1 as consecutive 4-byte words, used to refill both free lists.
        /// </summary>
        static byte[] Indices() {
            byte[] b = new byte[Capacity * 4];
            for (int i = 0; i < Capacity; i++)
                NativeCompute.Put(b, i * 4, (uint)i);
            return b;
        }
        /// <summary>
        /// 96 bytes holding 1.0 floats at byte offsets 0, 20, 40, 60 and 68, the rest zero.
        /// </summary>
        static byte[] Parent() {
            byte[] b = new byte[96];
            for (int i = 0; i < 4; i++) NativeCompute.PutFloat(b, i * 20, 1f);
            NativeCompute.PutFloat(b, 68, 1f);
            return b;
        }
        /// <summary>
        /// Destinations overwritten by every readback; their contents match the last published step
        /// only once PendingReadback is false.
        /// </summary>
        public byte[] ParticleBytes = new byte[10240];
        public byte[] MatrixBytes = new byte[1024];
        /// <summary>
        /// Pool slot indices of live particles from the last readback, each checked to lie in
        /// 0..15.
        /// </summary>
        public int[] AliveSlots = new int[0];
        readonly byte[] countBytes = new byte[16];
        readonly byte[] indexBytes = new byte[64];
        /// <summary>
        /// Kind must be 1 or 3 and the chosen node list must hold 1..16 entries, or the constructor
        /// throws before any GPU object is made.
        /// </summary>
        public ParticleBatch(ParticlePrograms p, ParticleDefinition d,
            int kind) {
            programs = p;
            Definition = d;
            Kind = kind;
            NodeIndices = kind == 1 ? d.SpriteNodes : d.ModelNodes;
            int[] emitters = kind == 1 ? d.SpriteEmitters : d.ModelEmitters;
            total = NodeIndices.Length;
            if ((kind != 1 && kind != 3) || total < 1 || total > Capacity)
                throw new ArgumentException("Native finite particle batch");
            g = p.GPU;
            completeReadback = CompletePublication;
            scope = g.NewScope();
            try {
                // One 64-byte request per particle: a root parent of -1 is stored as uint.MaxValue
                // at byte 36.
                byte[] requestBytes = new byte[total * 64];
                for (int i = 0; i < total; i++) {
                    NativeCompute.Put(requestBytes, i * 64 + 16, 1u);
                    NativeCompute.Put(requestBytes, i * 64 + 20,
                        (uint)NodeIndices[i]);
                    NativeCompute.Put(requestBytes, i * 64 + 32, (uint)kind);
                    NativeCompute.Put(requestBytes, i * 64 + 36,
                        (uint)emitters[i]);
                    NativeCompute.Put(requestBytes, i * 64 + 44, 12345u);
                    NativeCompute.Put(requestBytes, i * 64 + 48, uint.MaxValue);
                }
                requests = g.Structured(scope, requestBytes, 64, false, false);
                free = g.Structured(scope, Indices(), 4, true, true);
                usedA = g.Structured(scope, new byte[64], 4, true, true);
                usedB = g.Structured(scope, new byte[64], 4, true, true);
                objects = g.Structured(scope, new byte[10240], 640, true,
                    false);
                groupFree = g.Structured(scope, Indices(), 4, true, true);
                groupUsed = g.Structured(scope, new byte[64], 4, true, true);
                groups = g.Structured(scope, new byte[1536], 96, true, false);
                parents = g.Structured(scope, new byte[1536], 96, true,
                    false);
                init = g.Structured(scope, new byte[64], 4, true, true);
                counter = g.UInts(scope, new byte[16]);
                zeros = g.UInts(scope, new byte[16]);
                cpuParent = g.Structured(scope, Parent(), 96, false, false);
                matrices = g.Structured(scope, new byte[1024], 64, true,
                    false);
                spawnInfo = g.Buffer(scope, NativeCompute.Words(
                    (uint)total, (uint)kind, 0, 0), 4u, 0u, 0u, 0u);
                shared = g.Buffer(scope, NativeCompute.Words(123u,
                    0x3f800000u, 0u, 0x3f800000u), 4u, 0u, 0u, 0u);
                system = g.Buffer(scope, NativeCompute.Words(1u, 1u, 1u, 0u,
                    345u, 0u, 0u, 0u), 4u, 0u, 0u, 0u);
                environment = g.Buffer(scope, new byte[272], 4u, 0u, 0u, 0u);
                field = g.Buffer(scope, new byte[368], 4u, 0u, 0u, 0u);
                particleStage = g.Buffer(scope, new byte[ParticleBytes.Length],
                    0u, 3u, 131072u, 0u);
                matrixStage = g.Buffer(scope, new byte[MatrixBytes.Length], 0u,
                    3u, 131072u, 0u);
                countStage = g.Buffer(scope, new byte[16], 0u, 3u, 131072u,
                    0u);
                indexStage = g.Buffer(scope, new byte[64], 0u, 3u, 131072u,
                    0u);
                // Only the geometry for this kind is created; the other stays null, and Tick,
                // CompletePublication and Dispose branch on which one is set.
                if (kind == 1) SpriteGeometry = new BillboardGeometry(p, d,
                    Capacity);
                else ModelGeometry = new ModelGeometry(p, d, Capacity);
                packedStage = g.Buffer(scope, new byte[11376 + Capacity *
                    (kind == 1 ? 448 : 208)], 0u, 3u, 131072u, 0u);
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Rebinds the definition's tables at SRV slots 12 to 16, the sampler and the shared
        /// constants after each Clear, so every dispatch sees the same source data.
        /// </summary>
        void SourceBindings() {
            g.SRV(12, new IntPtr[] { Definition.Elements.SRV,
                Definition.Curves, cpuParent.SRV, Definition.Textures.SRV,
                Definition.MeshEmitter.SRV });
            g.Sampler(7, new IntPtr[] { programs.Sampler });
            g.Constants(11, new IntPtr[] { shared, system });
        }
        /// <summary>
        /// True from a queued Publish until its callback runs CompletePublication.
        /// </summary>
        public bool PendingReadback { get; private set; }
        /// <summary>
        /// Asks the device to finish its queued readbacks; if this batch's callback still has not
        /// run, the publication counts as failed.
        /// </summary>
        void EnsurePublished() {
            if (PendingReadback) {
                g.CompleteReadbackBatch();
                if (PendingReadback)
                    throw new InvalidOperationException(
                        "Original particle publication failed");
            }
        }
        /// <summary>
        /// Runs right after a synchronous readback or as the queued callback. It validates the live
        /// count and each index before touching state, then swaps used and next so the next Tick
        /// reads the survivors.
        /// </summary>
        void CompletePublication() {
            PendingReadback = false;
            if (SpriteGeometry != null) SpriteGeometry.ReadComplete();
            else ModelGeometry.ReadComplete();
            // Live count is the next-list count that Tick stored at byte 8.
            int live = BitConverter.ToInt32(countBytes, 8);
            if (live < 0 || live > Capacity)
                throw new InvalidOperationException(
                    "Original particle counter overflow");
            // Example: live = 3 reads bytes 0..11 of indexBytes as slots.
            AliveSlots = new int[live];
            for (int i = 0; i < live; i++) {
                int index = BitConverter.ToInt32(indexBytes, i * 4);
                if (index < 0 || index >= Capacity)
                    throw new InvalidOperationException(
                        "Original live index bounds");
                AliveSlots[i] = index;
            }
            AliveCount = live;
            PublishedSteps++;
            NativeCompute.Storage old = used;
            used = next;
            next = old;
            Steps++;
        }
        /// <summary>
        /// Resets the pool and spawns every requested particle again, with seed written into the
        /// first shared constant word. Spawn then runs the three initialize kernels and restarts
        /// step counting, so any earlier state is discarded.
        /// </summary>
        public void Spawn(uint seed) {
            // A pending readback is completed first so it cannot overwrite the arrays after the
            // reset.
            EnsurePublished();
            if (Disposed) throw new ObjectDisposedException("ParticleBatch");
            g.Clear();
            g.Update(free.Buffer, Indices());
            g.Update(groupFree.Buffer, Indices());
            g.Update(groups.Buffer, new byte[1536]);
            g.Update(parents.Buffer, new byte[1536]);
            g.Update(objects.Buffer, new byte[10240]);
            g.Update(counter.Buffer, new byte[16]);
            g.Update(shared, NativeCompute.Words(seed, 0x3f800000u, 0u,
                0x3f800000u));
            g.SRV(0, new IntPtr[] { zeros.SRV, requests.SRV, requests.SRV,
                requests.SRV, zeros.SRV });
            SourceBindings();
            g.Constants(0, new IntPtr[] { spawnInfo });
            // Outputs' second array gives 16 for both free lists and 0 for the others, matching
            // the sixteen indices uploaded into each free list above.
            g.Outputs(new IntPtr[] { free.UAV, usedA.UAV, objects.UAV,
                groupFree.UAV, groupUsed.UAV, groups.UAV, parents.UAV,
                init.UAV }, new uint[] { 16u, 0u, 0u, 16u, 0u, 0u, 0u, 0u });
            g.Execute(programs.Spawn, total);
            g.Clear();
            // Copies the init list's count into counter word 0, which the initialize kernels read
            // through counter.SRV.
            g.Count(counter.Buffer, 0, init.UAV);
            g.SRV(0, new IntPtr[] { counter.SRV, init.SRV });
            SourceBindings();
            g.Outputs(new IntPtr[] { objects.UAV },
                new uint[] { uint.MaxValue });
            // The three initialize kernels run in order over the same bindings, each sized by
            // total.
            g.Execute(programs.Init1, total);
            g.Execute(programs.Init2, total);
            g.Execute(programs.Init3, total);
            g.Clear();
            used = usedA;
            next = usedB;
            // Starts with both used and next lists in known roles and Steps at 0, so the first
            // Tick always publishes synchronously.
            AliveCount = total;
            Steps = PublishedSteps = DeferredSteps = 0;
        }
        /// <summary>
        /// Advances the pool one step with the given camera.
        /// </summary>
        public void Tick(float[] camera, bool publish = true,
            bool queueReadback = false) {
            // A queued readback must be completed (by Spawn, Dispose or the device's batch
            // completion) before another step.
            if (PendingReadback)
                throw new InvalidOperationException(
                    "Original particle publication pending");
            // With nothing alive, no dispatch runs and no step is counted.
            if (AliveCount == 0) return;
            // The first step after Spawn always publishes and never queues: Steps 0 with publish
            // false and queueReadback true becomes publish true, queueReadback false.
            queueReadback = queueReadback && Steps > 0;
            publish = publish || Steps == 0;
            // Camera is 16 floats, or 19 with three more copied to bytes 192..200; the 16 go to
            // bytes 0..63. Floats of 1.0 are written at 64, 84, 104, 124, 128, 148, 168, 188 and
            // at 208..220.
            if (camera.Length != 16 && camera.Length != 19)
                throw new ArgumentException("Native camera matrix");
            g.Clear();
            var env = new byte[272];
            Buffer.BlockCopy(camera, 0, env, 0, 64);
            for (int offset = 64; offset <= 128; offset += 64)
                for (int i = 0; i < 4; i++) NativeCompute.PutFloat(env,
                    offset + i * 20, 1f);
            for (int i = 0; i < 4; i++) NativeCompute.PutFloat(env, 208 + i * 4,
                1f);
            if (camera.Length == 19)
                for (int i = 0; i < 3; i++)
                    NativeCompute.PutFloat(env, 192 + i * 4, camera[16 + i]);
            g.Update(environment, env);
            g.Count(counter.Buffer, 4, used.UAV);
            g.SRV(0, new IntPtr[] { used.SRV, counter.SRV });
            SourceBindings();
            g.Constants(0, new IntPtr[] { environment });
            g.Constants(13, new IntPtr[] { field });
            // next receives 0 while the other views receive uint.MaxValue, and the sixth slot is
            // left unbound.
            g.Outputs(new IntPtr[] { objects.UAV, matrices.UAV, free.UAV,
                next.UAV, groups.UAV, IntPtr.Zero, parents.UAV },
                new uint[] { uint.MaxValue, uint.MaxValue, uint.MaxValue, 0u,
                    uint.MaxValue, 0u, uint.MaxValue });
            // Dispatch size is AliveCount, which only readback refreshes; after deferred steps it
            // still holds the last published count.
            g.Execute(Kind == 1 ? programs.Billboard : programs.Model,
                AliveCount);
            g.Clear();
            // Records the survivors' count at counter byte 8 for the readback.
            g.Count(counter.Buffer, 8, next.UAV);
            // The geometry pass builds draw data from the survivors, then seven buffers are read
            // into seven arrays in matching order.
            if (publish) {
                if (SpriteGeometry != null) {
                    SpriteGeometry.Tick(next, objects, matrices, environment);
                    Publish(queueReadback, new IntPtr[] { counter.Buffer,
                        objects.Buffer, matrices.Buffer, next.Buffer,
                        SpriteGeometry.Counts.Buffer,
                        SpriteGeometry.Info.Buffer,
                        SpriteGeometry.Vertices.Buffer },
                        new byte[][] { countBytes, ParticleBytes, MatrixBytes,
                            indexBytes, SpriteGeometry.CountBytes,
                            SpriteGeometry.InfoBytes,
                            SpriteGeometry.VertexBytes });
                }
                else {
                    ModelGeometry.Tick(next, objects, matrices, environment);
                    Publish(queueReadback, new IntPtr[] { counter.Buffer,
                        objects.Buffer, matrices.Buffer, next.Buffer,
                        ModelGeometry.Counts.Buffer, ModelGeometry.Info.Buffer,
                        ModelGeometry.Instances.Buffer },
                        new byte[][] { countBytes, ParticleBytes, MatrixBytes,
                            indexBytes, ModelGeometry.CountBytes,
                            ModelGeometry.InfoBytes,
                            ModelGeometry.InstanceBytes });
                }
            } else {
                // A skipped readback still swaps the lists so the next step reads the survivors,
                // but AliveCount and AliveSlots keep their last published values.
                DeferredSteps++;
                NativeCompute.Storage old = used;
                used = next;
                next = old;
                Steps++;
            }
        }
        /// <summary>
        /// Queued mode sets PendingReadback and defers CompletePublication to the callback;
        /// otherwise the read is synchronous and results apply immediately.
        /// </summary>
        void Publish(bool queued, IntPtr[] buffers,
            byte[][] destination) {
            if (queued) {
                PendingReadback = true;
                g.ReadPackedQueued(packedStage, buffers, destination,
                    completeReadback);
            } else {
                g.ReadPacked(packedStage, buffers, destination);
                CompletePublication();
            }
        }
        /// <summary>
        /// Completes any pending readback first; the finally block releases geometry and the scope
        /// even if that completion throws.
        /// </summary>
        public void Dispose() {
            if (Disposed) return;
            try { EnsurePublished(); } finally {
                Disposed = true;
                PendingReadback = false;
                if (g != null) g.Clear();
                if (SpriteGeometry != null) SpriteGeometry.Dispose();
                if (ModelGeometry != null) ModelGeometry.Dispose();
                if (scope != null) scope.Dispose();
                AliveCount = 0;
            }
        }
    }
}
