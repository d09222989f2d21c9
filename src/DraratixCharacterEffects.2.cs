/*
 * Runs particle effects through pooled CharacterGraph simulations and turns each frame's graph
 * output into Unity meshes, point lights and post-scene requests. The component waits for the
 * sibling DraratixOriginalParticleEffects to become Ready. It then prewarms a fixed list of
 * effects by spawning, ticking and deleting one graph each, and only afterwards accepts Play or
 * PlayGroup calls. Each call rents a graph keyed by effect id and copy count, wraps it in a
 * Handle, and LateUpdate updates every handle, disposing and unlisting those that finish. On
 * destroy, idle graphs and cached definitions are disposed, and graphs handed back after that
 * point are disposed rather than pooled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using EvsaVel.OriginalEffects;
using Debug = UnityEngine.Debug;

namespace EvsaVel.Stage3Preview
{
    /// <summary>
    /// Unity runs this component's callbacks after components with a lower execution order, so
    /// LateUpdate sees anchor transforms already moved that frame by those components.
    /// </summary>
    [DefaultExecutionOrder(10552)]
    public sealed class DraratixCharacterEffects : MonoBehaviour
    {
        /// <summary>
        /// Idle graphs grouped by a key that packs the copy count into the high 32 bits and the
        /// effect id into the low 32 bits, so a 4-copy graph never serves a 1-copy request. Return
        /// caps each stack at 8 graphs.
        /// </summary>
        private readonly Dictionary<ulong, Stack<OriginalEffects.CharacterGraph>>
                       graphPool = new Dictionary<ulong, Stack<OriginalEffects.CharacterGraph>>();
        /// <summary>
        /// Parsed definitions cached per effect id. They are built lazily by Definition and
        /// disposed only in OnDestroy, so they outlive every handle that uses them.
        /// </summary>
        private readonly Dictionary<uint, OriginalEffects.ParticleDefinition>
                       definitions = new Dictionary<uint, OriginalEffects.ParticleDefinition>();
        private readonly List<Handle> handles = new List<Handle>();
         /// <summary>
         /// warmed is set only when the prewarm coroutine completes every effect. destroying is set
         /// first in OnDestroy and makes Return dispose graphs instead of pooling them.
         /// </summary>
         private bool warmed, destroying;
         private DraratixOriginalParticleEffects source;
        public double LastUpdateMilliseconds, MaximumUpdateMilliseconds;
        /// <summary>
        /// Starts counts successful Play/PlayGroup calls and Ends counts handles removed by
        /// LateUpdate; handles dropped by Clear are not counted. NativeSteps and VisibleFrames add
        /// up per-frame deltas only from handles that stay alive that frame.
        /// </summary>
        public int Starts, Ends, VisibleFrames, NativeSteps;
        /// <summary>
        /// Text of the most recent exception from prewarm, starting an effect, or a handle's
        /// Update.
        /// </summary>
        public string Failure;
         public int ActiveCount { get { return handles.Count; } }
         /// <summary>
         /// All of these must hold before any effect can start. A failed prewarm leaves warmed
         /// false, so Ready stays false for the life of the component.
         /// </summary>
         public bool Ready { get { return warmed && !destroying && source != null && source.enabled && source.Ready && source.SourcePrograms != null; } }
         /// <summary>
         /// The source must sit on the same GameObject. If it is missing, source stays null, Start
         /// exits immediately and Ready never becomes true.
         /// </summary>
         private void Awake() {
             source =
             GetComponent
             <DraratixOriginalParticleEffects>();
         }
        /// <summary>
        /// Per-copy particle capacity for a graph; any key not listed gets 256. Callers multiply
        /// this by the copy count, so a listed 64-capacity effect rented with 4 copies gets
        /// capacity 256.
        /// </summary>
        private static int GraphCapacity(uint key)
        {
            if (key == 0xfa9977abu) return 2048;
            if (key == 0x591d8a27u || key == 0xc0674cc5u
                                   || key == 0x91b04195u)
                return 64;
            if (key == 0x3aa86061u || key == 0xa5550f37u
                                   || key == 0x22888b66u
                                   || key == 0x3b93ba27u)
                return 16;
            if (key == 0x042903aau || key == 0x70c05068u) return 128;
            return 256;
        }

        /// <summary>
        /// Builds a definition on first use from the source programs and the effect's resource
        /// bytes, then returns the cached instance. Any exception thrown while building is not
        /// cached and reaches the caller's catch block.
        /// </summary>
        private OriginalEffects.ParticleDefinition Definition(uint effect)
        {
            OriginalEffects.ParticleDefinition result;
            if (definitions.TryGetValue(effect, out result)) return result;
            result = new OriginalEffects.ParticleDefinition(
                         source.SourcePrograms,
                         DraratixExtraEffectResources.GetOriginal(
                                    DraratixCharacterEffectFiles.Files[effect]),
                         true, true, true);
            definitions.Add(effect, result);
            return result;
        }

        /// <summary>
        /// Pops an idle graph for this effect and copy count if one exists. Otherwise it allocates
        /// a new graph sized GraphCapacity × copies. A pooled graph is handed out as is; the Handle
        /// constructor calls Spawn on it.
        /// </summary>
        private OriginalEffects.CharacterGraph Rent(uint effect,
                                                    int copies = 1)
        {
            // Example: copies 4 puts 4 in the high word, and the effect id fills the low word
            // unchanged.
            ulong key = ((ulong)(uint)copies << 32) | effect;
            Stack<OriginalEffects.CharacterGraph> free;
            if (graphPool.TryGetValue(key, out free) && free.Count > 0)
                return free.Pop();
            return new OriginalEffects.CharacterGraph(
                source.SourcePrograms, Definition(effect),
                GraphCapacity(effect) * copies, copies);
        }

        /// <summary>
        /// Puts a graph back under the key built from its own CopyCount, which matches the key Rent
        /// used for it. At most 8 idle graphs are kept per key, and extra graphs are disposed.
        /// During teardown every graph is disposed.
        /// </summary>
        private void Return(uint effect, OriginalEffects.CharacterGraph graph)
        {
            if (destroying) { graph.Dispose(); return; }
            ulong key = ((ulong)(uint)graph.CopyCount << 32) | effect;
            Stack<OriginalEffects.CharacterGraph> free;
            if (!graphPool.TryGetValue(key, out free))
            {
                free = new Stack<OriginalEffects.CharacterGraph>();
                graphPool.Add(key, free);
            }
            if (free.Count >= 8) { graph.Dispose(); return; }
            free.Push(graph);
        }

        /// <summary>
        /// Coroutine that polls once per frame until the source is Ready or reports a Failure. It
        /// then prewarms one effect per frame. Any exception records Failure, logs it and ends the
        /// coroutine before warmed is set, so Ready stays false.
        /// </summary>
        private IEnumerator Start()
        {
            while (source != null && !source.Ready && source.Failure == null)
                yield return null;
            if (source == null || !source.Ready) yield break;
            uint[] effects = { 0x591d8a27u, 0xc0674cc5u, 0x3aa86061u,
                               0xa5550f37u, 0x22888b66u, 0x3b93ba27u,
                               0x042903aau, 0x70c05068u, 0x1305150fu,
                               0x91b04195u, 0x420bee89u, 0x5b10dfc8u,
                               0xc2198e72u, 0xb51ebee4u, 0x2b7a2b47u };
            foreach (uint effect in effects)
            {
                OriginalEffects.CharacterGraph graph = null;
                try
                {
                    // These two effects are prewarmed with 4 copies. Their graphs go into the
                    // copy-count-4 pool, so only a PlayGroup with exactly 4 providers reuses them.
                    int copies = effect == 0x591d8a27u || effect == 0xc0674cc5u
                               ? 4 : 1;
                    graph = new OriginalEffects.CharacterGraph(
                        source.SourcePrograms, Definition(effect),
                        GraphCapacity(effect) * copies, copies);
                    graph.Spawn(123);
                    // Same 19-float layout that Handle.Camera builds: a column-major identity
                    // rotation followed by a camera position of (0, 0, -20).
                    float[] camera = {1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1,
                                      0,0,-20};
                    graph.Tick(camera, null);
                    graph.Delete();
                    // After Delete the graph gets at most 8 more ticks to drain. A graph still
                    // alive after that counts as a prewarm failure.
                    int guard = 0;
                    while (graph.Alive && guard++ < 8) graph.Tick(camera, null);
                    if (graph.Alive)
                        throw new InvalidOperationException(
                              "Source prewarm delete did not drain");
                    // The drained graph is pooled, so the first real Play of this effect reuses it
                    // instead of allocating.
                    Return(effect, graph);
                }
                catch (Exception e)
                {
                    Failure = e.ToString();
                    Debug.LogError("[EvsaVel] Original character prewarm failed: " + e);
                    yield break;
                }
                // Spreads prewarm work over frames, one effect per frame.
                yield return null;
            }
            warmed = true;
        }

        /// <summary>
        /// Runs one graph shared by all providers, with one copy per provider. providers[0] also
        /// serves as the main anchor. Duration -1 means no timed finish, so the effect runs until
        /// the graph dies or Finish or Stop is called. If anything throws, the rented graph goes
        /// back to the pool and null is returned.
        /// </summary>
        public Handle PlayGroup(uint effect, System.Func<Matrix4x4>[] providers)
        {
            if (!Ready || providers == null || providers.Length == 0) return null;
            OriginalEffects.CharacterGraph graph = null;
            try
            {
                graph = Rent(effect, providers.Length);
                Handle result = new Handle(
                    effect, source.SourcePrograms, Definition(effect),
                    providers[0], -1f, graph, g => Return(effect, g),
                    providers);
                handles.Add(result);
                Starts++;
                return result;
            }
            catch (Exception e)
            {
                if (graph != null) Return(effect, graph);
                Failure = e.ToString();
                Debug.LogError("[EvsaVel] Source grouped effect failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// Starts a single-copy effect that follows anchor. A negative seconds value means no timed
        /// finish. Otherwise Handle.Update calls Finish once that many seconds of Time.time have
        /// passed. Unknown effect ids return null before anything is rented.
        /// </summary>
        public Handle Play(uint effect, System.Func<Matrix4x4> anchor, float seconds = -1f)
        {
            if (!Ready || !DraratixCharacterEffectFiles.Files.ContainsKey(effect)) return null;
            OriginalEffects.CharacterGraph graph = null;
            try {
                OriginalEffects.ParticleDefinition definition =
                    Definition(effect);
                graph = Rent(effect, 1);
                Handle result = new Handle(effect, source.SourcePrograms,
                                           definition, anchor, seconds, graph,
                                           g => Return(effect, g));
                handles.Add(result);
                Starts++;
                return result;
            } catch (Exception e) {
                if (graph != null) Return(effect, graph);
                Failure = e.ToString();
                Debug.LogError("[EvsaVel] Cannot start original character effect " +
                               effect.ToString("X8") + ": " + e);
                return null;
            }
        }

        /// <summary>
        /// Updates every live handle once per frame and records how long the whole pass took.
        /// </summary>
        private void LateUpdate()
        {
            DraratixEffectCamera.Ensure(DraratixMissileEffectAssets.Camera());
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Iterates backwards so RemoveAt(i) does not shift handles that have not yet been
            // visited.
            for (int i = handles.Count - 1; i >= 0; i--)
            {
                Handle handle = handles[i];
                // Step and visible-frame counts are taken before Update so that only this frame's
                // increase is added to the totals.
                int steps = handle.Graph.Steps, visible = handle.VisibleFrames;
                if (!handle.Update())
                {
                    // A handle that reports false is finished or failed. Its failure text, if any,
                    // becomes the component's Failure before the handle is disposed.
                    if (handle.Failure != null) Failure = handle.Failure;
                    handle.Dispose(); handles.RemoveAt(i); Ends++;
                }
                else { NativeSteps += handle.Graph.Steps - steps; VisibleFrames += handle.VisibleFrames - visible; }
            }
            stopwatch.Stop();
            LastUpdateMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            MaximumUpdateMilliseconds = Math.Max(MaximumUpdateMilliseconds,
                                                 LastUpdateMilliseconds);
        }

        /// <summary>
        /// Disposes every handle, which hands each graph to Return (pooled, or disposed during
        /// teardown), and empties the list. Ends is not incremented here.
        /// </summary>
        public void Clear()
        {
            foreach (Handle handle in handles) handle.Dispose();
            handles.Clear();
        }

        /// <summary>
        /// Disabling drops running effects but keeps the pool, the definitions and the warmed flag
        /// for when the component is re-enabled.
        /// </summary>
        private void OnDisable() { Clear(); }

        private void OnDestroy()
        {
            // Must come before Clear, so that graphs released by disposing handles are disposed
            // instead of re-entering a pool that is about to be emptied.
            destroying = true;
            Clear();
            foreach (Stack<OriginalEffects.CharacterGraph> free
                     in graphPool.Values)
                foreach (OriginalEffects.CharacterGraph graph in free)
                    graph.Dispose();
            graphPool.Clear();
            foreach (OriginalEffects.ParticleDefinition definition
                     in definitions.Values) definition.Dispose();
            definitions.Clear();
        }

        /// <summary>
        /// One playing effect. It owns a root GameObject holding per-batch mesh renderers and
        /// lights, and holds its graph until Dispose gives it to release.
        /// </summary>
        public sealed class Handle : IDisposable
        {
            public readonly uint Effect;
            /// <summary>
            /// One anchor per graph copy. parents holds each anchor's most recent matrix, which is
            /// passed to the graph every tick.
            /// </summary>
            private readonly Func<Matrix4x4>[] anchors;
            private readonly Matrix4x4[] parents;
            /// <summary>
            /// Returns the graph to the owner's pool. When null, Dispose disposes the graph itself.
            /// </summary>
            private readonly Action<OriginalEffects.CharacterGraph> release;
            public readonly OriginalEffects.CharacterGraph Graph;
            public readonly OriginalEffects.ParticleDefinition Definition;
            /// <summary>
            /// Stopped is set by Finish, by Stop, or when reading an anchor throws
            /// MissingReferenceException. After that the anchors are no longer read.
            /// </summary>
            public bool Disposed, Stopped;
            private readonly GameObject root;
            private readonly Func<Matrix4x4> anchor;
            private readonly float duration, started;
            private Matrix4x4 last;
            /// <summary>
            /// Graph ticks run since the start. Update compares this with a target of 60 ticks per
            /// second of Time.time.
            /// </summary>
            private int ticks;
            public int Frames, VisibleFrames, ModelVisibleFrames,
                       BillboardVisibleFrames, AtlasFrames, LastAtlasCell;
            public int MaximumInstances, LightFrames, PostRequests;
            public float MaximumDiameter;
            public int NonfiniteSourceQuads;
            /// <summary>
            /// Stays true only while every checked atlas quad's UV span fits within one cell. One
            /// oversized quad makes it false for the rest of the handle's life.
            /// </summary>
            public bool AtlasValid = true;
            /// <summary>
            /// Passed unchanged to DraratixEffectPostScene.Publish for post auxiliaries. Its
            /// default is -1.
            /// </summary>
            public float PostShapeRadiusWorld = -1f;
            public string Failure;
            private readonly Dictionary<long, Batch> batches =
                new Dictionary<long, Batch>();
            /// <summary>
            /// One point light per light auxiliary, created the first time that auxiliary is seen
            /// and destroyed together with root.
            /// </summary>
            private readonly Dictionary<OriginalEffects.CharacterGraph.Auxiliary, Light>
                lights = new Dictionary<OriginalEffects.CharacterGraph.Auxiliary, Light>();
            /// <summary>
            /// Post auxiliaries already counted in PostRequests, so each one is counted only once.
            /// </summary>
            private readonly HashSet<OriginalEffects.CharacterGraph.Auxiliary>
                posts = new HashSet<OriginalEffects.CharacterGraph.Auxiliary>();
            /// <summary>
            /// Mirror on Z. Wrapping a matrix as z * M * z converts it between the graph's Z
            /// direction and Unity's, as done in DrawModels, ParentMatrix, Camera and Parent.
            /// </summary>
            private static readonly Matrix4x4 z =
                Matrix4x4.Scale(new Vector3(1f, 1f, -1f));

            /// <summary>
            /// Geometry combined into one dynamic mesh for a node, pass and slot. The lists are
            /// cleared and refilled on every Update.
            /// </summary>
            private sealed class Batch
            {
                public int Node, Pass, Kind;
                public Mesh Mesh;
                public Renderer Renderer;
                public Material Material;
                public readonly List<Vector3> Vertices = new List<Vector3>();
                public readonly List<Vector3> Normals = new List<Vector3>();
                public readonly List<Vector3> Binormals = new List<Vector3>();
                public readonly List<Vector4> Tangents = new List<Vector4>();
                public readonly List<Vector4> SourcePositions = new List<Vector4>();
                public readonly List<Vector2> UV = new List<Vector2>();
                public readonly List<Vector2> OffsetUV = new List<Vector2>();
                public readonly List<Color> Colors = new List<Color>();
                public readonly List<int> Indices = new List<int>();
            }

            /// <summary>
            /// Uses the recycled graph when one is given, otherwise allocates one sized for all
            /// anchors, then spawns it with the root object's instance id. Anchors are read
            /// immediately so the first tick has parent matrices; an exception from an anchor here
            /// reaches the caller's catch block.
            /// </summary>
            internal Handle(uint key, OriginalEffects.ParticlePrograms programs,
                            OriginalEffects.ParticleDefinition definition,
                            Func<Matrix4x4> provider, float seconds,
                            OriginalEffects.CharacterGraph recycled = null,
                            Action<OriginalEffects.CharacterGraph> returnGraph = null,
                            Func<Matrix4x4>[] groupAnchors = null)
            {
                Effect = key; Definition = definition; anchor = provider;
                duration = seconds; started = Time.time;
                root = new GameObject("OriginalCharacterEffect_" + key.ToString("X8"));
                // A single-effect handle treats its provider as the only anchor, so parents has
                // length 1.
                anchors = groupAnchors ?? new Func<Matrix4x4>[] { provider };
                parents = new Matrix4x4[anchors.Length];
                release = returnGraph;
                Graph = recycled ?? new OriginalEffects.CharacterGraph(
                    programs, definition,
                    GraphCapacity(key) * anchors.Length, anchors.Length);
                Graph.CaptureParticleState = false;
                Graph.Spawn((uint)root.GetInstanceID());
                last = anchor();
                for (int i = 0; i < parents.Length; i++) parents[i] = anchors[i]();
            }

            /// <summary>
            /// Reads a float at byte offset p using BitConverter's platform byte order.
            /// </summary>
            private static float F(byte[] b, int p) { return BitConverter.ToSingle(b,p); }
            /// <summary>
            /// For these three effects, UVs go through DraratixNativeMainMaterial.SourceUV and
            /// batches use the addressed-source material.
            /// </summary>
            bool SourceAddressing
            {
                get
                {
                    return Effect == 0x70c05068u || Effect == 0x591d8a27u
                        || Effect == 0xc0674cc5u;
                }
            }
            Vector2 AddressUV(OriginalEffects.Element e, int pass,
                              bool offset, Vector2 uv)
            {
                if (!SourceAddressing) return uv;
                return DraratixNativeMainMaterial.SourceUV(
                           Definition.Source, e, pass, offset, uv);
            }
            /// <summary>
            /// Finds or creates the batch for a node, pass and slot. Key example: node 3, pass 1,
            /// slot 5 gives (3*2+1)=7 in the high word and 6 in the low word, and slot -1 maps to
            /// 0. The null result for a pass without a second material is not reached by the draw
            /// methods, because they skip pass 1 unless Material(1) &gt;= 0.
            /// </summary>
            private Batch Get(int node, int pass, int slot = -1)
            {
                long key = ((long)(node * 2 + pass) << 32) | (uint)(slot + 1);
                Batch value;
                if (batches.TryGetValue(key, out value)) return value;
                OriginalEffects.Element e = Definition.Source.Elements[node];
                if (e.Material(pass) < 0 && pass > 0) return null;
                value = new Batch { Node = node, Pass = pass, Kind = e.Kind,
                                   Mesh = new Mesh() };
                value.Mesh.name = "OriginalCombined_" + Effect.ToString("X8") +
                                  "_" + node + "_" + pass + "_" + slot;
                // 32-bit indices let a combined mesh exceed 65535 vertices. MarkDynamic suits a
                // mesh that is rewritten every frame.
                value.Mesh.indexFormat = IndexFormat.UInt32; value.Mesh.MarkDynamic();
                GameObject child = new GameObject(value.Mesh.name);
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = value.Mesh;
                value.Renderer = child.AddComponent<MeshRenderer>();
                value.Material =
                    SourceAddressing
                    ? DraratixNativeMainMaterial.CreateAddressedSource(
                          Definition.Source, e, pass)
                    : DraratixNativeMainMaterial.CreateSource(
                          Definition.Source, e, pass);
                child.AddComponent<DraratixNativeMainView>();
                value.Renderer.sharedMaterial = value.Material;
                value.Renderer.shadowCastingMode = ShadowCastingMode.Off;
                value.Renderer.receiveShadows = false;
                batches.Add(key, value);
                return value;
            }
            /// <summary>
            /// Maps a mesh UV through an offset (at, at+4) and scale (at+8, at+12) stored in the
            /// instance record; a negative scale mirrors that axis. Example: offset (0.25, 0.5),
            /// scale (0.5, -0.25), input (0.2, 0.4) gives u = 0.25+0.5*0.2 = 0.35 and v =
            /// 1-(0.5+0.25*0.4) = 0.4.
            /// </summary>
            private static Vector2 ModelUV(byte[] bytes, int at, Vector2 input)
            {
                float scaleU = F(bytes, at + 8), scaleV = F(bytes, at + 12);
                return new Vector2(
                    F(bytes, at) + Mathf.Abs(scaleU) *
                    (scaleU < 0f ? 1f - input.x : input.x),
                    1f - (F(bytes, at + 4) + Mathf.Abs(scaleV) *
                         (scaleV < 0f ? input.y : 1f - input.y)));
            }
            /// <summary>
            /// A few listed effects are recoloured by DraratixMainColor. All others keep RGB and
            /// only have alpha clamped to [0, 1].
            /// </summary>
            private Color Tint(Color c)
            {
                if (Effect == 0xe59fbb34u)
                    return DraratixMainColor.Muzzle(c, true);
                if (Effect == 0xc3eacea6u || Effect == 0xe2f7fc99u
                                          || Effect == 0x7bfead23u)
                    return DraratixMainColor.Display(c);
                c.a = Mathf.Clamp01(c.a); return c;
            }
            /// <summary>
            /// Appends every model instance's mesh to its node's batches. Each info record is 64
            /// bytes with the node index at byte 60. Each instance record is 144 bytes: colour at
            /// 0, a 4x4 matrix at 16, and UV offset/scale blocks at 80 and 96, repeated 32 bytes
            /// later for pass 1.
            /// </summary>
            private void DrawModels()
            {
                OriginalEffects.ModelGeometry g = Graph.Model;
                for (int i = 0; i < g.Count; i++)
                {
                    int node = BitConverter.ToInt32(g.InfoBytes, i * 64 + 60);
                    int instance = i * 144;
                    OriginalEffects.Element e = Definition.Source.Elements[node];
                    DraratixCombatAssets.Geometry m = DraratixCombatAssets.Meshes[e.MeshHash];
                    Matrix4x4 o = Matrix4x4.identity;
                    for (int row = 0; row < 4; row++)
                        for (int col = 0; col < 4; col++)
                            o[row, col] = F(g.InstanceBytes, instance + 16 + col * 16 + row * 4);
                    o = z * o * z;
                    // Normals, tangents and binormals are only built when this element flag is
                    // set. The inverse-transpose keeps normals perpendicular to surfaces under
                    // non-uniform scale.
                    bool normals = e.U(452) != 0;
                    Matrix4x4 normalMatrix =
                        normals ? o.inverse.transpose : Matrix4x4.identity;
                    Vector3[] sourceNormals = m.normals;
                    Color multiplier = Tint(new Color(
                        F(g.InstanceBytes, instance), F(g.InstanceBytes, instance + 4),
                        F(g.InstanceBytes, instance + 8), F(g.InstanceBytes, instance + 12)));
                    // A second pass is drawn only when the element has a distinct second material.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        if (pass > 0 && !(e.Material(1) >= 0 &&
                            e.Material(1) != e.Material(0))) continue;
                        Batch b = Get(node, pass);
                        int first = b.Vertices.Count;
                        for (int vertex = 0; vertex < m.positions.Length; vertex++)
                        {
                            Vector3 local = o.MultiplyPoint3x4(m.positions[vertex]);
                            // Vertices are scaled into Unity units, while SourcePositions keep the
                            // unscaled transformed position with w = 1.
                            b.Vertices.Add(local * 0.13168553f);
                            if (normals)
                            {
                                b.SourcePositions.Add(new Vector4(
                                    local.x, local.y, local.z, 1f));
                                // Falls back to a forward normal when the mesh's normal count does
                                // not match its position count.
                                b.Normals.Add(sourceNormals.Length ==
                                              m.positions.Length
                                              ? normalMatrix.MultiplyVector(
                                                    sourceNormals[vertex])
                                                    .normalized
                                              : Vector3.forward);
                                Vector3 tangent = normalMatrix.MultiplyVector(
                                                      m.tangents[vertex])
                                                      .normalized;
                                b.Tangents.Add(new Vector4(
                                    tangent.x, tangent.y, tangent.z, 1f));
                                b.Binormals.Add(normalMatrix.MultiplyVector(
                                                    m.binormals[vertex])
                                                    .normalized);
                            }
                            b.UV.Add(AddressUV(e, pass, false, ModelUV(g.InstanceBytes,
                                      instance + 80 + pass * 32,
                                      m.uv[vertex])));
                            b.OffsetUV.Add(AddressUV(e, pass, true, ModelUV(
                                            g.InstanceBytes,
                                            instance + 96 + pass * 32,
                                            m.uv[vertex])));
                            b.Colors.Add((m.colors == null ? Color.white
                                         : m.colors[vertex]) * multiplier);
                        }
                        // Mesh indices are offset by the vertices already in the batch, so several
                        // instances share one mesh.
                        foreach (int index in m.indices) b.Indices.Add(first + index);
                    }
                }
            }
            private static bool Finite(float x)
            {
                return !float.IsNaN(x) && !float.IsInfinity(x);
            }
            /// <summary>
            /// Appends each quad to its node's batches. A quad is 192 bytes with four 48-byte
            /// corners: position at 0–11, a w value at 12, colour at 16, a UV per pass at 32 +
            /// pass*8, and an offset UV at 40. The info stride and node offset differ between
            /// billboards (256/228) and strips (128/116).
            /// </summary>
            private void DrawQuads(byte[] info, byte[] vertices, int count,
                                   int infoStride, int nodeOffset, bool strip)
            {
                for (int quad = 0; quad < count; quad++)
                {
                    // One bit per corner, cleared when that corner's position has a NaN or
                    // infinity.
                    int mask = 0xf;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        int p = quad * 192 + corner * 48;
                        if (!Finite(F(vertices, p))
                            || !Finite(F(vertices, p + 4))
                            || !Finite(F(vertices, p + 8))) mask &= ~(1 << corner);
                    }
                    if (mask != 15)
                    {
                        // A quad missing only corner 1 or corner 3 is drawn
                        // as its remaining finite triangle; any other
                        // incomplete quad is skipped.
                        NonfiniteSourceQuads++;
                        // NonfiniteSourceQuads counts every incomplete quad, including drawn ones.
                        // With corner 1 missing (mask 13), corners 0, 2 and 3 are appended as
                        // first..first+2, and the single triangle below uses them.
                        if ((mask & 7) != 7 && (mask & 13) != 13) continue;
                    }
                    int node = BitConverter.ToInt32(info, quad * infoStride +
                                                            nodeOffset);
                    OriginalEffects.Element e = Definition.Source.Elements[node];
                    for (int pass = 0; pass < 2; pass++)
                    {
                        if (pass > 0 && !(e.Material(1) >= 0 &&
                                          e.Material(1) != e.Material(0))) continue;
                        // Billboards of elements with the flag set split into batches by a
                        // per-quad slot read at info byte 248. Strips always use slot -1.
                        int slot = e.U(452) != 0 && !strip
                            ? BitConverter.ToInt32(info, quad * infoStride + 248)
                            : -1;
                    Batch b = Get(node, pass, slot);
                    int first = b.Vertices.Count;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        if ((mask & (1 << corner)) == 0) continue;
                        int p = quad * 192 + corner * 48;
                        // Z is negated and the position is scaled into Unity units. Unlike models,
                        // SourcePositions here store the scaled position plus the corner's w
                        // value.
                        Vector3 v = new Vector3(F(vertices, p), F(vertices, p + 4),
                                                -F(vertices, p + 8)) *
                                    0.13168553f;
                        b.Vertices.Add(v); b.SourcePositions.Add(new Vector4(v.x, v.y, v.z, F(vertices, p + 12)));
                        b.UV.Add(AddressUV(e, pass, false, new Vector2(F(vertices, p + 32 + pass * 8),
                                  1f - F(vertices, p + 36 + pass * 8))));
                        b.OffsetUV.Add(AddressUV(e, pass, true, new Vector2(F(vertices, p + 40),
                                        1f - F(vertices, p + 44))));
                        b.Colors.Add(Tint(new Color(F(vertices, p + 16), F(vertices, p + 20),
                                                   F(vertices, p + 24), F(vertices, p + 28))));
                    }
                    int texture = e.Material(pass);
                    // The atlas check runs only for complete billboard quads whose texture is an
                    // animated sheet (PatternType 2) with more than one frame.
                    if (mask == 15 && !strip && texture >= 0)
                    {
                        OriginalEffects.TextureParameter sheet = Definition.Source.Textures[texture];
                        if (sheet.PatternType == 2 && sheet.FrameCount > 1 &&
                            sheet.Width > 0 && sheet.Height > 0)
                        {
                            float minX = float.PositiveInfinity, minY = minX, maxX = float.NegativeInfinity, maxY = maxX;
                            for (int i = 0; i < 4; i++)
                            {
                                Vector2 uv = b.UV[first + i];
                                minX = Mathf.Min(minX, uv.x); minY = Mathf.Min(minY, uv.y);
                                maxX = Mathf.Max(maxX, uv.x); maxY = Mathf.Max(maxY, uv.y);
                            }
                            float cellWidth = (float)sheet.FrameWidth / sheet.Width;
                            float cellHeight = (float)sheet.FrameHeight / sheet.Height;
                            // Example: 64-pixel frames on a 256-pixel sheet give cells 0.25 wide.
                            // Minimum UV (0.5, 0.25) with 4 cells per line gives LastAtlasCell = 2
                            // + 1*4 = 6.
                            AtlasValid &= maxX - minX <= cellWidth + 0.0001f && maxY - minY <= cellHeight + 0.0001f;
                            LastAtlasCell = (int)(minX / Mathf.Max(0.00001f, cellWidth)) +
                                            (int)(minY / Mathf.Max(0.00001f, cellHeight)) * (int)sheet.CellsPerLine;
                            AtlasFrames++;
                        }
                    }
                    // The first triangle uses the first three appended corners. The second, built
                    // from corners 0, 2 and 3, is added only for a complete quad.
                    b.Indices.Add(first); b.Indices.Add(first + 1); b.Indices.Add(first + 2);
                    if (mask == 15) { b.Indices.Add(first); b.Indices.Add(first + 2); b.Indices.Add(first + 3); }
                    }
                }
            }
            /// <summary>
            /// Parent indices below 4096 select an anchor's matrix. Higher indices select a 96-byte
            /// record in Graph.ParentBytes whose first 64 bytes are a column-major matrix; index
            /// 4098 reads from offset 192. That matrix is mirrored and its translation scaled into
            /// Unity units.
            /// </summary>
            private Matrix4x4 ParentMatrix(int index)
            {
                if (index < 4096) return parents[index];
                int p = (index - 4096) * 96; Matrix4x4 o = Matrix4x4.identity;
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++)
                    o[i, j] = F(Graph.ParentBytes, p + (j * 4 + i) * 4);
                o = z * o * z;
                o.m03 *= 0.13168553f; o.m13 *= 0.13168553f; o.m23 *= 0.13168553f;
                return o;
            }
            /// <summary>
            /// Kind 10 auxiliaries are published to DraratixEffectPostScene at their offset
            /// position. Every other auxiliary drives a point light placed, coloured and sized from
            /// the element's curves.
            /// </summary>
            private void DrawAuxiliary()
            {
                foreach (OriginalEffects.CharacterGraph.Auxiliary a in Graph.Auxiliaries)
                {
                    OriginalEffects.Element e = Definition.Source.Elements[a.Node];
                    if (e.Kind == 10)
                    {
                        // HashSet.Add is true only the first time, so PostRequests grows once per
                        // auxiliary, the first frame it is seen active.
                        if (a.Active && posts.Add(a)) PostRequests++; Matrix4x4 parent0 = ParentMatrix(a.Parent);
                        OriginalEffects.Float4 position0 = e.PositionOffset;
                        Vector3 apex = parent0.MultiplyPoint3x4(new Vector3(
                            position0.X, position0.Y, -position0.Z) * 0.13168553f);
                        // Age is passed as graph steps since the auxiliary started. The scale is
                        // the length of the parent's transformed X axis.
                        DraratixEffectPostScene.Publish(this, a, e,
                            Graph.Steps - a.Started, a.Active, apex,
                            parent0.MultiplyVector(Vector3.right).magnitude,
                            PostShapeRadiusWorld);
                        continue;
                    }
                    Light light;
                    if (!lights.TryGetValue(a, out light))
                    {
                        GameObject child = new GameObject("OriginalLight_" + a.Node);
                        child.transform.SetParent(root.transform, false);
                        light = child.AddComponent<Light>();
                        light.type = LightType.Point; light.shadows = LightShadows.None;
                        lights.Add(a, light);
                    }
                    // Inactive lights stay allocated but disabled, so they can turn back on
                    // without being rebuilt.
                    light.enabled = a.Active;
                    if (!a.Active) continue;
                    Matrix4x4 parent = ParentMatrix(a.Parent);
                    OriginalEffects.Float4 offset = e.PositionOffset;
                    light.transform.position = parent.MultiplyPoint3x4(new Vector3(
                        offset.X, offset.Y, -offset.Z) * 0.13168553f);
                    // Normalized age over the element's LifeBase, clamped to [0, 1]; a
                    // non-positive LifeBase samples the curves at 0.
                    float normalized = e.LifeBase <= 0 ? 0 :
                        Mathf.Clamp01((Graph.Steps - a.Started) / e.LifeBase);
                    // Curves 12–14 give RGB and curve 15 gives intensity.
                    Color color = new Color(e.Curves[12].SampleCPU(normalized),
                                            e.Curves[13].SampleCPU(normalized),
                                            e.Curves[14].SampleCPU(normalized));
                    light.color = color;
                    float transformScale = parent.MultiplyVector(Vector3.right).magnitude;
                    // Range is kept at 0.001 or more. Intensity is multiplied by the unit scale
                    // squared.
                    light.range = Mathf.Max(0.001f, e.LightRadius * transformScale * 0.13168553f);
                    light.intensity = Mathf.Max(0, e.Curves[15].SampleCPU(normalized)) *
                                      0.13168553f * 0.13168553f;
                    LightFrames++;
                }
            }
            /// <summary>
            /// Builds the graph's 19-float camera input: 16 column-major values of the mirrored
            /// camera rotation (no translation), then the position converted out of Unity units
            /// with Z negated. With no camera, rotation is identity and the position stays zero.
            /// </summary>
            private float[] Camera()
            {
                Camera c = DraratixMissileEffectAssets.Camera();
                float[] values = new float[19];
                Matrix4x4 camera = z *
                    Matrix4x4.Rotate(c == null ? Quaternion.identity :
                                     c.transform.rotation) * z;
                for (int column = 0; column < 4; column++)
                    for (int row = 0; row < 4; row++)
                        values[column * 4 + row] = camera[row, column];
                if (c != null)
                {
                    Vector3 position = c.transform.position / 0.13168553f;
                    values[16] = position.x;
                    values[17] = position.y;
                    values[18] = -position.z;
                }
                return values;
            }
            /// <summary>
            /// Reverse of the ParentMatrix conversion for anchors: each parent is mirrored, its
            /// translation divided by the unit scale, and written as 16 column-major floats per
            /// copy.
            /// </summary>
            private float[] Parent()
            {
                float[] values = new float[parents.Length * 16];
                for (int particle = 0; particle < parents.Length; particle++)
                {
                    Matrix4x4 p = z * parents[particle] * z;
                    p.m03 /= 0.13168553f;
                    p.m13 /= 0.13168553f;
                    p.m23 /= 0.13168553f;
                    for (int column = 0; column < 4; column++)
                        for (int row = 0; row < 4; row++)
                            values[particle * 16 + column * 4 + row] = p[row, column];
                }
                return values;
            }
            /// <summary>
            /// Returns false once disposed, failed, or no longer alive. While the game is paused it
            /// returns true without ticking or redrawing, so paused effects keep their last mesh.
            /// </summary>
            public bool Update()
            {
                if (Disposed) return false;
                if (Time.timeScale <= 0f) return true;
                try
                {
                    if (!Stopped) try {
                        // A destroyed Unity anchor throws MissingReferenceException. Stop then
                        // deletes the graph and the effect ends without following the anchor.
                        last = anchor();
                        for (int i = 0; i < parents.Length; i++)
                            parents[i] = anchors[i]();
                    }
                    catch (MissingReferenceException) { Stop(); }
                    if (duration >= 0 && Time.time - started >= duration) Finish();
                    // Ticks catch up to 60 per second since start. Example: after 0.5 s, wanted =
                    // 31; a long frame can run several ticks, each with freshly built camera and
                    // parent arrays.
                    int wanted = 1 + (int)((Time.time - started) * 60f);
                    while (Graph.Alive && ticks < wanted)
                    {
                        Graph.Tick(Camera(), Parent());
                        ticks++;
                    }
                    // Lists are cleared but batches, meshes and renderers are kept and refilled
                    // below.
                    foreach (Batch b in batches.Values)
                    {
                        b.Vertices.Clear(); b.Normals.Clear();
                        b.Tangents.Clear(); b.Binormals.Clear(); b.SourcePositions.Clear();
                        b.UV.Clear(); b.OffsetUV.Clear(); b.Colors.Clear(); b.Indices.Clear();
                    }
                    DrawModels();
                    DrawQuads(Graph.Billboard.InfoBytes, Graph.Billboard.VertexBytes,
                              Graph.Billboard.Count, 256, 228, false);
                    DrawQuads(Graph.Strip.InfoBytes, Graph.Strip.VertexBytes,
                              Graph.Strip.Count, 128, 116, true);
                    foreach (Batch b in batches.Values)
                    {
                        b.Mesh.Clear(false);
                        if (b.Vertices.Count > 0)
                        {
                            b.Mesh.SetVertices(b.Vertices);
                            // Extra channels are uploaded only for natively lit materials: source
                            // positions into UV2, and for model batches (Kind 3) normals, tangents
                            // and binormals into UV3.
                            if (DraratixNativeLighting.IsNative(b.Material))
                            {
                                b.Mesh.SetUVs(2, b.SourcePositions);
                                if (b.Kind == 3)
                                {
                                    b.Mesh.SetNormals(b.Normals);
                                    b.Mesh.SetTangents(b.Tangents);
                                    b.Mesh.SetUVs(3, b.Binormals);
                                }
                            }
                            b.Mesh.SetUVs(0, b.UV); b.Mesh.SetUVs(1, b.OffsetUV);
                            b.Mesh.SetColors(b.Colors);
                            b.Mesh.SetTriangles(b.Indices, 0);
                            b.Mesh.RecalculateBounds();
                            // Largest bounds diagonal seen across all batches and frames.
                            MaximumDiameter = Mathf.Max(MaximumDiameter,
                                                       b.Mesh.bounds.size.magnitude);
                        }
                        // Empty batches are hidden. isVisible reflects whether any camera rendered
                        // the renderer, so these counters lag the current frame.
                        b.Renderer.enabled = b.Vertices.Count > 0;
                        if (b.Renderer.enabled && b.Renderer.isVisible)
                        {
                            VisibleFrames++;
                            if (b.Kind == 3) ModelVisibleFrames++;
                            else if (b.Kind == 1) BillboardVisibleFrames++;
                        }
                    }
                    DrawAuxiliary(); Frames++;
                    MaximumInstances = Mathf.Max(MaximumInstances,
                                                 Graph.LeafCount);
                    // The graph decides the effect's lifetime; a finished or deleted graph ends
                    // the handle on its next LateUpdate.
                    return Graph.Alive;
                }
                catch (Exception e) { Failure = e.ToString(); Debug.LogError("[EvsaVel] Character source effect failed " + Effect.ToString("X8") + ": " + e); return false; }
            }

            /// <summary>
            /// Renderers that are enabled and currently have geometry.
            /// </summary>
            public Renderer[] ActiveRenderers()
            {
                List<Renderer> result = new List<Renderer>();
                foreach (Batch batch in batches.Values)
                {
                    if (batch.Renderer == null || !batch.Renderer.enabled ||
                        batch.Mesh == null || batch.Mesh.vertexCount <= 0) continue;
                    result.Add(batch.Renderer);
                }
                return result.ToArray();
            }

            /// <summary>
            /// Graceful end: the graph is asked to stop and keeps ticking until it drains. This
            /// does nothing if the handle is already stopped or disposed.
            /// </summary>
            public void Finish()
            {
                if (Disposed || Stopped) return;
                Stopped = true;
                Graph.RequestStop();
            }

            /// <summary>
            /// Immediate end: the graph is deleted. It checks Graph.Deleted rather than Stopped, so
            /// it can still follow a Finish.
            /// </summary>
            public void Stop()
            {
                if (Disposed || Graph.Deleted) return;
                Stopped = true;
                Graph.Delete();
            }

            /// <summary>
            /// Can be called more than once. It removes the handle from the post scene, hands the
            /// graph to release (or disposes it), and destroys the meshes, materials and the root
            /// with its renderer and light children.
            /// </summary>
            public void Dispose()
            {
                if (Disposed) return; Disposed = true;
                DraratixEffectPostScene.Remove(this);
                if (release != null) release(Graph);
                else Graph.Dispose();
                foreach (Batch b in batches.Values)
                { if (b.Mesh != null) UnityEngine.Object.Destroy(b.Mesh); if (b.Material != null) UnityEngine.Object.Destroy(b.Material); }
                UnityEngine.Object.Destroy(root);
            }
        }
    }
}
