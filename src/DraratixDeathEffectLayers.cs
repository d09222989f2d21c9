/*
 * Builds and animates a death-explosion particle effect from packed node data, patches fall-damage
 * immunity and skill ammo handling through MonoMod detours, and runs a bytecode-driven stage on a
 * task VM. DraratixDeathExplosion steps a DraratixDeathSource at a fixed 60 ticks per second. When
 * that source asks to spawn, DraratixDeathExplosion tries a DraratixWorldSourceEffect first and
 * falls back to DraratixDeathEffectLayers. Whichever runs writes its progress counters into the
 * shared DraratixDeathRecord. Each detour class must be installed before it is disposed.
 * DraratixNIStage loads its program once through DraratixNIStageAssets and answers the VM's world
 * syscalls from callbacks supplied by its owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview {
    /// <summary>
    /// Creates one hidden GameObject per particle instance in Initialize and animates them in
    /// LateUpdate from the time elapsed since Initialize. It owns the quads, cached materials and
    /// premultiplied textures it creates, and destroys them in OnDestroy.
    /// </summary>
    public sealed class DraratixDeathEffectLayers : MonoBehaviour {
        /// <summary>
        /// Per-instance state; ownQuad is a private copy of the shared quad, made only for kind 1
        /// nodes, so rewriting its UVs for atlas animation leaves other particles untouched.
        /// </summary>
        sealed class Particle {
            public DraratixDeathEffectAssets.Node node;
            public GameObject go;
            public Mesh ownQuad;
            public Renderer renderer;
            public Vector3 direction;
            public Vector3 offset;
            public float delay;
            public float life;
            public float angle;
            public MaterialPropertyBlock block = new MaterialPropertyBlock();
            /// <summary>
            /// Latched true on the first frame this particle's renderer is enabled and visible, and
            /// never cleared.
            /// </summary>
            public bool wasVisible;
        }
        readonly List<Particle> particles = new List<Particle>();
        /// <summary>
        /// Cache keyed by surface index, so every particle using the same surface shares one
        /// material; all negative indices share one entry per distinct negative value.
        /// </summary>
        readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();
        /// <summary>
        /// Textures created by Surface, kept here so OnDestroy can destroy them.
        /// </summary>
        readonly List<Texture2D> playbackTextures = new List<Texture2D>();
        DraratixDeathRecord record;
        Vector3 center;
        /// <summary>
        /// Time.time at Initialize; each particle's local time is measured from here minus its
        /// delay.
        /// </summary>
        float started;
        /// <summary>
        /// Seconds until the last particle ends: the largest delay plus life over all instances.
        /// </summary>
        public float Duration;
        public int Instances;
        /// <summary>
        /// One bit per node id modulo 32, set for every node that was active on some frame.
        /// </summary>
        public int DrawnNodeMask;
        public bool Complete;
        /// <summary>
        /// Returns the cached material for a surface index, creating it on first request. A
        /// negative index gives a grey metallic model material. Indices 9 and 10 use the default UI
        /// material with straight colour at render queue 3001. Every other index gets an additive
        /// material over a premultiplied copy of its texture.
        /// </summary>
        Material Surface(int index) {
            Material material;
            if (materials.TryGetValue(index, out material)) return material;
            if (index < 0) {
                material = DraratixShaders.ModelMaterial();
                material.color = new Color(.35f, .36f, .38f);
                material.SetFloat("_Metallic", .65f);
                material.SetFloat("_Glossiness", .2f);
            } else if (index == 9 || index == 10) {
                material = new Material(Graphic.defaultGraphicMaterial);
                material.mainTexture = DraratixCombatAssets.Textures[
                    DraratixDeathEffectAssets.Surfaces[index].texture];
                material.SetColor("_Color", Color.white);
                material.DisableKeyword("UNITY_UI_CLIP_RECT");
                material.DisableKeyword("UNITY_UI_ALPHACLIP");
                material.renderQueue = 3001;
            } else {
                Texture2D source = DraratixCombatAssets.Textures[
                    DraratixDeathEffectAssets.Surfaces[index].texture];
                // Premultiplies colour by alpha in integer math, e.g. r=200, a=128 gives
                // 200*128/255 = 100; the product peaks at 65025, so it fits an int before the byte
                // cast.
                Color32[] pixels = source.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) {
                    Color32 pixel = pixels[i];
                    pixel.r = (byte)(pixel.r * pixel.a / 255);
                    pixel.g = (byte)(pixel.g * pixel.a / 255);
                    pixel.b = (byte)(pixel.b * pixel.a / 255);
                    pixels[i] = pixel;
                }
                Texture2D premultiplied = new Texture2D(source.width, source.height,
                    TextureFormat.RGBA32, false);
                premultiplied.SetPixels32(pixels);
                premultiplied.Apply();
                // The new texture only inherits wrap mode; filtering stays at the Texture2D
                // default.
                premultiplied.wrapMode = source.wrapMode;
                premultiplied.name = "DeathPremultipliedPlayback_" + index;
                playbackTextures.Add(premultiplied);
                material = DraratixMainEffectsAssets.Additive(
                    DraratixDeathEffectAssets.Surfaces[index].texture);
                material.mainTexture = premultiplied;
                // SrcBlend and DstBlend set to One give additive blending, which expects the
                // premultiplied texture built above.
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            }
            // The name and cache entry are set for all three branches, so the next request for
            // this index returns at the first line.
            material.name = "OriginalDeathSourceMaterial_" + index;
            materials[index] = material;
            return material;
        }
        /// <summary>
        /// Deterministic integer hash of (id, n) mapped to 0..1 inclusive by keeping the low 16
        /// bits. The same node and copy index get the same jitter on every run. The multiplications
        /// rely on C#'s default unchecked wrap-around.
        /// </summary>
        static float Noise(int id, int n) {
            int v = id * 73856093 + n * 19349663 + 83492791;
            return ((uint)((v ^ (int)((uint)v >> 13)) * 1274126177) & 65535) / 65535f;
        }
        /// <summary>
        /// Must run once before LateUpdate does anything, since LateUpdate returns while record is
        /// null. It walks the 36 asset nodes and spawns instances only for kind 1 (camera-facing
        /// quads) and kind 3 (meshes).
        /// </summary>
        public void Initialize(DraratixDeathRecord r, Vector3 position) {
            record = r;
            center = position;
            started = Time.time;
            DraratixDeathEffectAssets.Load();
            for (int i = 0; i < 36; i++) {
                DraratixDeathEffectAssets.Node n = DraratixDeathEffectAssets.Nodes[i];
                if (n.kind != 1 && n.kind != 3) continue;
                List<DraratixDeathEffectAssets.Node> anchors =
                    new List<DraratixDeathEffectAssets.Node>();
                // Climbs the parent chain until a negative parent index, collecting every kind 9
                // ancestor as an anchor that multiplies and staggers this node.
                for (int parent = n.parent; parent >= 0;
                     parent = DraratixDeathEffectAssets.Nodes[parent].parent)
                    if (DraratixDeathEffectAssets.Nodes[parent].kind == 9)
                        anchors.Add(DraratixDeathEffectAssets.Nodes[parent]);
                // The copy count is the product of anchor counts, each at least 1. For example,
                // anchors with counts 4 and 0 give 4*1 = 4, and a node with no anchors gives 1.
                int copies = 1;
                foreach (DraratixDeathEffectAssets.Node anchor in anchors)
                    copies *= Mathf.Max(1, anchor.count);
                // Caps each node at 256 instances so a bad count cannot create unbounded
                // GameObjects.
                if (copies > 256)
                    throw new InvalidDataException(
                        "Death particle count outside bounded source");
                for (int index = 0; index < copies; index++) {
                    // The copies are spread over a unit sphere: unit is the y component, running
                    // from 1-1/copies down to -(1-1/copies), and sqrt(1-unit²) keeps the length 1.
                    // For copies=4, y is 0.75, 0.25, -0.25, -0.75. The angle advances by a fixed
                    // step plus up to 0.8 rad of noise, and a single copy uses y=0.2.
                    float angle = index * 2.3999631f + Noise(i, index) * .8f;
                    float unit = copies == 1 ? .2f : 1f - 2f * (index + .5f) / copies;
                    Vector3 direction = new Vector3(Mathf.Cos(angle)
                        * Mathf.Sqrt(1f - unit * unit), unit,
                        Mathf.Sin(angle) * Mathf.Sqrt(1f - unit * unit));
                    // Offset radius is the largest anchor radius. Anchors living over 2 and
                    // emitting more than one copy stagger start times, with life treated as 60ths
                    // of a second and capped at 120. For example, index 2 of 4 under life 90 gives
                    // 0.5*90/60 = 0.75 s.
                    float radius = 0f;
                    float delay = 0f;
                    foreach (DraratixDeathEffectAssets.Node anchor in anchors) {
                        radius = Mathf.Max(radius, anchor.radius);
                        if (anchor.life > 2f && anchor.count > 1)
                            delay = Mathf.Max(delay, index / (float)copies
                                * Mathf.Min(anchor.life, 120f) / 60f);
                    }
                    Particle particle = new Particle {
                        node = n, direction = direction,
                        offset = direction * radius, delay = delay,
                        life = n.life / 60f, angle = Noise(i, index + 100) * 360f,
                        go = new GameObject("OriginalDeathNode_" + i + "_" + index)
                    };
                    // worldPositionStays is false, so the node keeps local identity under this
                    // effect's transform until LateUpdate positions it.
                    particle.go.transform.SetParent(transform, false);
                    MeshFilter filter = particle.go.AddComponent<MeshFilter>();
                    if (n.kind == 1) {
                        // Each kind 1 particle gets its own quad instance so per-frame UV changes
                        // stay local to it; OnDestroy destroys it.
                        particle.ownQuad = UnityEngine.Object.Instantiate(
                            DraratixDeathEffectAssets.Quad);
                        filter.sharedMesh = particle.ownQuad;
                    } else {
                        filter.sharedMesh = DraratixCombatAssets.Meshes[
                            n.mesh].mesh;
                    }
                    particle.renderer = particle.go.AddComponent<MeshRenderer>();
                    // Two materials are used only for mesh nodes whose second material is a
                    // distinct index below 18; otherwise the node renders with the single primary
                    // surface.
                    if (n.kind == 3 && n.material >= 0 &&
                        n.secondMaterial >= 0 &&
                        n.secondMaterial != n.material &&
                        n.secondMaterial < 18)
                        particle.renderer.sharedMaterials = new[] {
                            Surface(n.material), Surface(n.secondMaterial) };
                    else particle.renderer.sharedMaterial = Surface(n.material);
                    particle.renderer.shadowCastingMode = UnityEngine.Rendering
                        .ShadowCastingMode.Off;
                    particle.renderer.receiveShadows = false;
                    // Starts hidden; LateUpdate activates it only while its local time lies in
                    // [delay, delay+life).
                    particle.go.SetActive(false);
                    particles.Add(particle);
                    Duration = Mathf.Max(Duration, delay + particle.life);
                }
            }
            Instances = particles.Count;
            // Publishes the built instance count and asset statistics so the record reflects the
            // fallback layers.
            record.explosionLayerNodes = DraratixDeathEffectAssets.RenderNodes;
            record.explosionInstances = Instances;
            record.explosionSourceKeyCount = DraratixDeathEffectAssets.CurveKeys;
            record.explosionDuration = Duration;
        }
        /// <summary>
        /// Skips while uninitialized or paused. For each particle, t is percent of life for curve
        /// sampling, e.g. life 1.5 s at local 0.75 s gives t=50. Every active particle counts
        /// toward the record's frame totals.
        /// </summary>
        void LateUpdate() {
            if (record == null || Time.timeScale <= 0f) return;
            float now = Time.time - started;
            // Prefers the first local user's scene camera and falls back to Camera.main; camera
            // may still be null, which disables billboarding and near culling.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            Camera camera = user == null || user.cameraRigController == null ?
                Camera.main : user.cameraRigController.sceneCam;
            bool active = false;
            bool visible = false;
            foreach (Particle p in particles) {
                DraratixDeathEffectAssets.Node n = p.node;
                float local = now - p.delay;
                float t = 100f * Mathf.Clamp01(local / Mathf.Max(.001f, p.life));
                bool nodeActive = local >= 0f && local < p.life;
                p.go.SetActive(nodeActive);
                if (!nodeActive) continue;
                active = true;
                // Curve channels 9–11 multiply the node's base scale per axis; quads keep z at 1
                // so they stay flat.
                float xs = n.Sample(9, t);
                float ys = n.Sample(10, t);
                float zs = n.Sample(11, t);
                Vector3 scale = Vector3.Scale(n.scale, new Vector3(xs, ys, zs));
                if (n.kind == 1) scale.z = 1f;
                p.go.transform.localScale = scale * DraratixProjectileRules.WorldScale;
                float speed = n.Sample(8, t);
                // Model-material meshes (material < 0) fly outward at 15 units/s along their
                // direction and fall by 9*local². At local 0.5 that is 7.5 out and 2.25 down. All
                // nodes also rise by the sampled speed times local*60.
                Vector3 offset = p.offset + (n.kind == 3 && n.material < 0 ?
                    p.direction * (local * 15f) : Vector3.zero);
                offset += Vector3.up * speed * local * 60f;
                if (n.kind == 3 && n.material < 0)
                    offset.y -= 9f * local * local;
                // The node's keyed position is mirrored in z, then offset and key are scaled by
                // WorldScale around the spawn centre.
                Vector3 keyed = n.position;
                keyed.z = -keyed.z;
                p.go.transform.position = center + (offset + keyed) * DraratixProjectileRules.WorldScale;
                // Quads face the camera and roll by their fixed random angle. Meshes instead use
                // the node rotation converted from radians, plus a spin of 180 degrees per second
                // scaled by each direction component.
                Quaternion heading = camera == null ? Quaternion.identity :
                    camera.transform.rotation;
                if (n.kind == 1) heading *= Quaternion.Euler(0, 0, p.angle);
                else heading = Quaternion.Euler(n.rotation * Mathf.Rad2Deg
                    + p.direction * (local * 180f));
                p.go.transform.rotation = heading;
                // Mesh nodes with material 14 or higher are hidden when the camera is within 1.25
                // times their largest bounds extent plus the near clip distance. For example, an
                // extent of 4 with near 0.3 hides the node closer than 5.3. Each hidden frame is
                // counted in the record.
                bool clipCull = false;
                if (camera != null && n.kind == 3 &&
                    n.material >= 14) {
                    Bounds b = p.renderer.bounds;
                    float bound = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y,
                        b.extents.z));
                    clipCull = Vector3.Distance(camera.transform.position, b.center)
                        < bound * 1.25f + camera.nearClipPlane;
                    if (clipCull) record.explosionNearShellCulls++;
                }
                p.renderer.enabled = !clipCull;
                Color color = new Color(n.Sample(12, t), n.Sample(13, t),
                    n.Sample(14, t), Mathf.Clamp01(n.Sample(15, t)));
                // Additive surfaces get alpha-premultiplied colour to match their premultiplied
                // textures; surfaces 9 and 10 and the model material keep straight colour.
                if (n.material >= 0 && n.material != 9 && n.material != 10) {
                    color.r *= color.a;
                    color.g *= color.a;
                    color.b *= color.a;
                }
                // Both colour properties are set so the colour applies whichever of them the
                // material's shader reads.
                p.block.SetColor("_Color", color);
                p.block.SetColor("_TintColor", color);
                p.renderer.SetPropertyBlock(p.block);
                if (n.material >= 0) {
                    // Atlas surfaces advance one cell per 60th of a second, clamped at the last
                    // cell, on a square grid of ceil(sqrt(cells)) per side. For cells=16 at local
                    // 0.1, cell 6 gives side 4, u=0.5 and v=(4-1-1)*0.25=0.5.
                    int cells = DraratixDeathEffectAssets
                        .Surfaces[n.material].cells;
                    if (cells > 1) {
                        int cell = Mathf.Clamp((int)(local * 60f), 0, cells - 1);
                        int side = Mathf.CeilToInt(Mathf.Sqrt((float)cells));
                        float cellSize = 1f / side;
                        float u = cell % side * cellSize;
                        // Texture coordinates are bottom-left, while DDS cell
                        // numbering begins in the upper-left corner.
                        float v = (side - 1 - cell / side) * cellSize;
                        p.ownQuad.uv = new[] {
                            new Vector2(u, v),
                            new Vector2(u + cellSize, v),
                            new Vector2(u, v + cellSize),
                            new Vector2(u + cellSize, v + cellSize) };
                        record.explosionCell = cell;
                        record.explosionSingleCell = true;
                    }
                }
                // Visibility counts need both the near-cull check and Unity's renderer visibility,
                // split into mesh and sprite totals.
                if (p.renderer.enabled && p.renderer.isVisible) {
                    visible = true;
                    p.wasVisible = true;
                    if (n.kind == 3) record.explosionMeshVisibleFrames++;
                    else record.explosionSpriteVisibleFrames++;
                }
                // % binds tighter than <<, so this sets bit (id mod 32).
                if (n.kind < 32) DrawnNodeMask |= 1 << n.id % 32;
                record.explosionCurveSamples += 7;
            }
            // The effect completes only on a frame with no active particle once now reaches
            // Duration. Frames before delayed particles start are therefore not mistaken for the
            // end.
            if (active) { record.explosionFrames++;
                if (visible) record.explosionVisibleFrames++;
            } else if (now >= Duration) { Complete = true;
                record.explosionFinished = true; }
        }
        /// <summary>
        /// Destroys every instance, per-particle quad, cached material and premultiplied texture
        /// this component created.
        /// </summary>
        void OnDestroy() {
            foreach (Particle p in particles) {
                if (p.ownQuad != null) UnityEngine.Object.Destroy(p.ownQuad);
                if (p.go != null) UnityEngine.Object.Destroy(p.go);
            }
            foreach (Material m in materials.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            foreach (Texture2D texture in playbackTextures)
                if (texture != null) UnityEngine.Object.Destroy(texture);
        }
    }
    /// <summary>
    /// Detours GlobalEventManager.IsImmuneToFallDamage so bodies whose pilot has
    /// GroundWeaponFallProtected set report immunity; every such answer is counted in
    /// ProtectedContacts.
    /// </summary>
    public static class DraratixGroundWeaponSafety {
        delegate bool Original(GlobalEventManager self, CharacterBody body);
        delegate bool Intercept(Original original, GlobalEventManager self,
            CharacterBody body);
        static Hook hook;
        public static int ProtectedContacts;
        /// <summary>
        /// Finds the instance method by name whether public or non-public; Dispose removes the
        /// detour.
        /// </summary>
        public static void Install() {
            hook = new Hook(typeof(GlobalEventManager).GetMethod(
                "IsImmuneToFallDamage", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public), new Intercept(Query));
        }
        /// <summary>
        /// A null body or a body without a protected pilot falls through to the game's own check.
        /// </summary>
        static bool Query(Original original, GlobalEventManager self,
            CharacterBody body) {
            DraratixPilot pilot = body == null ? null : body
                .GetComponent<DraratixPilot>();
            if (pilot != null && pilot.GroundWeaponFallProtected) {
                ProtectedContacts++;
                return true;
            }
            return original(self, body);
        }
        /// <summary>
        /// Tolerates being called without Install and clears the field so a later Install starts
        /// fresh.
        /// </summary>
        public static void Dispose() { if (hook != null) hook.Dispose();
            hook = null; }
    }
    /// <summary>
    /// Detours three GenericSkill methods so pilot-owned slots can accept ammo packs and are
    /// refilled after ammo pickups and resets.
    /// </summary>
    public static class DraratixItemStock {
        delegate void Original(GenericSkill skill);
        delegate bool OriginalCan(GenericSkill skill);
        delegate void Intercept(Original original, GenericSkill skill);
        delegate bool InterceptCan(OriginalCan original, GenericSkill skill);
        static Hook ammo, reset, can;
        public static void Install() {
            ammo = new Hook(typeof(GenericSkill).GetMethod("ApplyAmmoPack"),
                new Intercept(Ammo));
            reset = new Hook(typeof(GenericSkill).GetMethod("Reset",
                Type.EmptyTypes), new Intercept(Reset));
            can = new Hook(typeof(GenericSkill).GetMethod("CanApplyAmmoPack"),
                new InterceptCan(Can));
        }
        /// <summary>
        /// Returns the body's pilot only when that pilot belongs to this exact body, the body has
        /// effective authority, and its health component is alive. Otherwise it returns null, and
        /// every hook keeps plain game behaviour.
        /// </summary>
        static DraratixPilot Pilot(GenericSkill s) {
            CharacterBody body = s == null ? null : s.characterBody;
            DraratixPilot pilot = body == null ? null : body
                .GetComponent<DraratixPilot>();
            return pilot != null && pilot.Body == body &&
                body.hasEffectiveAuthority && body.healthComponent != null &&
                body.healthComponent.alive ? pilot : null;
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the pilot's own need is consulted only when the
        /// game itself would refuse the ammo pack.
        /// </summary>
        static bool Can(OriginalCan original, GenericSkill s) {
            DraratixPilot pilot = Pilot(s);
            return original(s) || pilot != null && pilot.OwnSlotNeedsAmmo(s);
        }
        /// <summary>
        /// The game's method runs first, so the pilot's restore is applied on top of the normal
        /// refill; Reset differs only by passing true.
        /// </summary>
        static void Ammo(Original original, GenericSkill s) {
            original(s);
            DraratixPilot pilot = Pilot(s);
            if (pilot != null) pilot.RestoreOwnSlot(s, false);
        }
        static void Reset(Original original, GenericSkill s) {
            original(s);
            DraratixPilot pilot = Pilot(s);
            if (pilot != null) pilot.RestoreOwnSlot(s, true);
        }
        public static void Dispose() {
            if (ammo != null) ammo.Dispose();
            if (reset != null) reset.Dispose();
            if (can != null) can.Dispose();
            can = null; reset = null; ammo = null;
        }
    }
    /// <summary>
    /// Drives one death: it steps DraratixDeathSource at 60 ticks per second, spawns the explosion
    /// on request, and mirrors source and effect state into the record every frame. The
    /// execution-order attribute sets where its LateUpdate falls relative to other scripts'
    /// LateUpdate calls.
    /// </summary>
    [DefaultExecutionOrder(10560)]
    public sealed class DraratixDeathExplosion : MonoBehaviour {
        DraratixDeathRecord record;
        DraratixDeathSource controller;
        DraratixWorldSourceEffect original;
        DraratixDeathEffectLayers layers;
        Preview preview;
        Vector3 center;
        float remainder, started;
        /// <summary>
        /// Cleanup waits for the source to end and for whichever effect was created to complete; an
        /// effect that was never created counts as complete.
        /// </summary>
        public bool CanCleanup { get { return controller != null &&
            controller.Ended && (original == null || original.Complete) &&
            (layers == null || layers.Complete); } }
        /// <summary>
        /// Spawn is assigned before Enter so that a spawn requested during entry is handled;
        /// Publish then fills the record immediately.
        /// </summary>
        public void Initialize(DraratixDeathRecord death, Vector3 position) {
            record = death;
            center = position;
            preview = GetComponent<Preview>();
            started = Time.time;
            controller = new DraratixDeathSource(0, false);
            controller.Spawn = Spawn;
            controller.Enter();
            Publish();
        }
        /// <summary>
        /// Accepts only one effect key and throws on any other. The world source effect is tried
        /// first; if its Initialize fails, it is destroyed and the layer fallback builds and fills
        /// the record itself. On success, fixed counts are recorded instead.
        /// </summary>
        void Spawn(uint key) {
            if (key != 4204361643u)
                throw new InvalidDataException("Unexpected source death effect");
            original = gameObject.AddComponent<DraratixWorldSourceEffect>();
            if (!original.Initialize(key, center)) {
                Destroy(original);
                original = null;
                layers = gameObject.AddComponent<DraratixDeathEffectLayers>();
                layers.Initialize(record, center);
            }
            else {
                record.explosionLayerNodes = 15;
                record.explosionSourceKeyCount = 732;
            }
            record.explosionStarted = true;
            record.explosionAt = Time.time - started;
            record.deathExplosionEffect = key;
            record.dedicatedOriginalDeathExplosionConfirmed = true;
        }
        /// <summary>
        /// When the world effect has a handle, its counters overwrite the record each frame. The
        /// duration is graph steps at 60 per second, e.g. 90 steps gives 1.5 s. Controller ticks
        /// are always copied, and preview visibility follows the source's hidden flag.
        /// </summary>
        void Publish() {
            if (original != null && original.Handle != null) {
                DraratixCharacterEffects.Handle h = original.Handle;
                record.explosionInstances = h.MaximumInstances;
                record.explosionFrames = h.Frames;
                record.explosionVisibleFrames = h.VisibleFrames;
                record.explosionMeshVisibleFrames = h.ModelVisibleFrames;
                record.explosionSpriteVisibleFrames = h.BillboardVisibleFrames;
                record.explosionSingleCell = h.AtlasFrames > 0 && h.AtlasValid;
                record.explosionCell = h.LastAtlasCell;
                record.explosionDuration = h.Graph.Steps / 60f;
                record.explosionFinished = original.Complete;
                record.explosionCurveSamples = h.Graph.Steps * 732;
            }
            record.deathSourceTick = controller.Tick;
            record.deathSourceHidden = controller.Hidden;
            record.deathSourceHideTick = controller.HiddenTick;
            record.deathSourceDetachTick = controller.DetachTick;
            record.deathSourceEndTick = controller.EndTick;
            record.deathSourceEffectTick = controller.EffectTick;
            if (preview != null) preview.SetDeathSourceVisible(!controller.Hidden);
        }
        /// <summary>
        /// Fixed-step accumulator: at 30 fps a 0.0333 s frame runs two steps. The small epsilon
        /// keeps float drift from postponing a step that is due, and stepping stops once the
        /// controller has ended.
        /// </summary>
        void LateUpdate() {
            if (controller == null || Time.timeScale <= 0f) return;
            remainder += Time.deltaTime;
            while (remainder + 0.000001f >= 0.016666668f &&
                   !controller.Ended) { remainder -= 0.016666668f; controller.Step(); }
            Publish();
        }
    }
    /// <summary>
    /// Reads the stage file once. The layout is an 8-byte ASCII magic, an int32 length and program
    /// bytes, an int32 reference count, then per reference distance, target flag, row count and
    /// rows of eight int32. BinaryReader reads little-endian. Anything other than exactly 6
    /// references with no bytes left over throws.
    /// </summary>
    public static class DraratixNIStageAssets {
        public sealed class Reference {
            public int distance;
            public bool target;
            public int[][] rows;
        }
        public static OriginalMscProgram Program;
        public static Reference[] References;
        public static void Load() {
            // Returns at once once Program is set, so every stage after the first reuses the
            // loaded data.
            if (Program != null) return;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(
                DraratixContent.Root, "original_neutral_I_stages.bin")))) {
                if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWNIST01")
                    throw new InvalidDataException("NI stage magic");
                Program = new OriginalMscProgram(reader.ReadBytes(reader.ReadInt32()));
                References = new Reference[reader.ReadInt32()];
                for (int r = 0; r < References.Length; r++) {
                    Reference reference = new Reference {
                        distance = reader.ReadInt32(),
                        target = reader.ReadInt32() != 0,
                        rows = new int[reader.ReadInt32()][]
                    };
                    for (int row = 0; row < reference.rows.Length; row++) {
                        reference.rows[row] = new int[8];
                        for (int key = 0; key < 8; key++)
                            reference.rows[row][key] = reader.ReadInt32();
                    }
                    References[r] = reference;
                }
                if (References.Length != 6 || reader.BaseStream.Position !=
                    reader.BaseStream.Length)
                    throw new InvalidDataException("NI stage trailing bytes");
            }
        }
    }
    /// <summary>
    /// Runs the stage program on an OriginalMscTasks VM, answering its world syscalls from
    /// owner-supplied callbacks and fields. Call Enter once, then Step once per tick until Ended.
    /// Clock grows by 100 per step, and Slot2 and Slot4 hold scripted and carried velocity.
    /// </summary>
    public sealed class DraratixNIStage {
        public OriginalMscTasks VM;
        public int Clock, Previous, Cost, Speed;
        public int Tick;
        public uint Pose;
        public Vector3 Slot2, Slot4;
        public float Heading;
        /// <summary>
        /// Every callback is null-checked before use, so the owner may leave any of them unset and
        /// get a default instead.
        /// </summary>
        public Func<float> Distance;
        public Func<float> TargetAngle;
        public Func<bool> HasTarget;
        public Func<Vector3> Incoming;
        public Action<int> Spend;
        public Action<uint[]> AnimationCommand;
        public Action<float> AnimationAdvance;
        public Action<uint, int> Bind;
        /// <summary>
        /// Stage status is read straight from VM globals; MainAllowed tests only bit 0 of its
        /// global.
        /// </summary>
        public bool Ended { get { return VM.Globals[186] != 0; } }
        public int Phase { get { return VM.Globals[192]; } }
        public bool MainAllowed { get { return (VM.Globals[157] & 1) != 0; } }
        public Vector3 Velocity { get { return Slot2 + Slot4; } }
        /// <summary>
        /// The first construction loads the stage file; the globals are seeded before any task
        /// runs.
        /// </summary>
        public DraratixNIStage() {
            DraratixNIStageAssets.Load();
            VM = new OriginalMscTasks(DraratixNIStageAssets.Program, 9);
            VM.WorldSyscall = World;
            VM.Globals[21] = -1043386990;
            VM.Globals[284] = VM.Globals[466] = VM.Globals[462] = VM.Globals[463] = 100;
        }
        /// <summary>
        /// Sets the target flag to 1 with a target and -1 without, refreshed before Enter and every
        /// Step.
        /// </summary>
        void WorldInputs() { VM.Globals[44] = HasTarget != null && HasTarget() ? 1 : -1; }
        /// <summary>
        /// Binds task 0 to program entry 964 with no arguments and runs a first VM step.
        /// </summary>
        public void Enter() { WorldInputs(); VM.Bind(0,
            VM.Program.Entries[964], new uint[0]); VM.Step(new int[1]); }
        /// <summary>
        /// Does nothing after the stage has ended. Animation advances one tick before the VM runs,
        /// and Previous keeps the old clock for the frame-gate query.
        /// </summary>
        public void Step() {
            if (Ended) return;
            if (AnimationAdvance != null) AnimationAdvance(1f);
            ++Tick; Previous = Clock; Clock += 100; WorldInputs();
            VM.Step(new int[1]);
        }
        void CostUnits(int amount) { Cost += amount; if (Spend != null)
            Spend(amount); }
        /// <summary>
        /// True only when both arrays have the same length and every element matches.
        /// </summary>
        static bool Same(uint[] a, params uint[] b) {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true;
        }
        /// <summary>
        /// Each recognised (syscall id, argument) pattern returns a fixed value or a callback
        /// result, or updates movement and cost state. Any unrecognised combination throws with the
        /// id and hex arguments.
        /// </summary>
        uint World(int sid, uint[] a) {
            if (sid == 75 && Same(a, 1u)) return 0xc1cf2d92;
            if (sid == 2 && Same(a, 3u)) return 0;
            if (sid == 89 && (Same(a, 0u, 1u) || Same(a, 1u))) return 0;
            if (sid == 0) {
                if (Same(a, 262144u, 5u) || Same(a, 262145u, 5u) || Same(a, 393229u) ||
                    Same(a, 983040u, 7u)) return 0;
                // Distance is clamped at 0, defaults to 10000 without a callback, and is truncated
                // by the cast, e.g. 12.7 becomes 12.
                if (Same(a, 262147u, 6u)) return (uint)
                    Mathf.Max(0f, Distance == null ? 10000f : Distance());
                if (a.Length == 3 && a[0] == 65536u && a[1] == 0u) return 0;
                if (Same(a, 458755u, 1u))
                    return HasTarget != null && HasTarget() ? 1u : 0u;
                // Casting through int makes negative angles wrap, e.g. -30 becomes 4294967266.
                if (Same(a, 262144u, 3u, 1u)) return (uint)(int)(TargetAngle == null ? 0f :
                    TargetAngle());
            }
            if (sid == 1 && (Same(a, 196609u, 1u) ||
                Same(a, 65536u, 0u, 66u, 0u))) return 0;
            if (sid == 72 && (Same(a, 9u, 0u, 0u, 0u) || Same(a, 3u))) return 0;
            // Animation ops 2–5 are forwarded as a cloned array, so the callback may keep it. Op 2
            // also takes pose and clock from the arguments and resets Previous so the next frame
            // gate sees no gap.
            if (sid == 71) {
                if (a[0] == 2 || a[0] == 3 || a[0] == 4 || a[0] == 5) {
                    if (AnimationCommand != null) AnimationCommand((uint[])a.Clone());
                    if (a[0] == 2) {
                        Pose = a[2]; Clock = (int)a[4]; Previous = Clock;
                        if (Bind != null) Bind(Pose, (int)a[5]);
                        return 0;
                    }
                }
                if (a[0] == 0 || a[0] == 1) return (uint)Clock;
                if (a[0] == 3 || a[0] == 4 || a[0] == 5 || a[0] == 16 ||
                    a[0] == 17 || a[0] == 18) return 0;
                // The frame gate compares the previous and current clock against the frame given
                // in a[2].
                if (a[0] == 15) return OriginalSceneClockQueries.FrameGate(
                    Previous / 100f, Clock / 6000f, false, (int)a[2], true);
                if (a[0] == 7) return 0;
            }
            // The two boost outputs cost 500 and 32 units; any other boost output throws.
            if (sid == 76) {
                if (Same(a, 8u, 4u)) CostUnits(500);
                else if (Same(a, 8u, 5u)) CostUnits(32);
                else throw new InvalidDataException("NI boost output");
                return 0;
            }
            // Movement ops work in hundredths: op 0 sets heading, e.g. 9000 gives 90 degrees. Op 1
            // sets Slot2 forward along heading plus a[3]/100 degrees at Speed/100 scaled by
            // WorldScale and 60. Op 4 copies the horizontal incoming velocity scaled by a[2]
            // percent. Op 3 scales Slot4 per axis, e.g. 50,100,50 halves x and z.
            if (sid == 70) {
                int op = (int)a[0];
                if (op == 0) { Heading = (int)a[1] * .01f; return 0; }
                if (op == 1 && a[1] == 2) {
                    Speed = (int)a[4];
                    Slot2 = Quaternion.Euler(0, Heading + (int)a[3] * .01f, 0)
                        * Vector3.forward * (Speed * .01f *
                        DraratixProjectileRules.WorldScale * 60f);
                    return 0;
                }
                if (op == 4 && a[1] == 4) {
                    Vector3 v = Incoming == null ? Velocity : Incoming();
                    v.y = 0; Slot4 = v * (a[2] * .01f); return 0;
                }
                if (op == 3 && a[1] == 4) {
                    Slot4 = Vector3.Scale(Slot4, new Vector3(a[2], a[3], a[4]) * .01f);
                    return 0;
                }
                if (op == 9 || op == 14 || op == 16) return 0;
                throw new InvalidDataException("NI movement op " + op);
            }
            if (sid == 74 || sid == 79 || sid == 83 || sid == 88) return 0;
            throw new InvalidDataException("Unprovided NI SYS " + sid + "/" +
                string.Join(",", Array.ConvertAll(a, x =>
                x.ToString("X"))));
        }
    }
}
