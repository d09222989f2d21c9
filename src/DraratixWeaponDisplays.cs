/*
 * Simulates pooled projectile rounds, draws them, tracks a step effect's visibility and loads
 * boost tuning data. Launch puts a round into a 512-slot pool. FixedUpdate moves each live round
 * in 1/60-second sub-steps, with sphere casts, optional steering, damage and impact effects.
 * LateUpdate rebuilds one dynamic mesh of every live round each frame. Each round is drawn from a
 * template baked once per effect by DraratixOriginalBulletTemplates, or from layered fallback
 * geometry when no template can be built. Start must have created the mesh before anything is
 * drawn.
 */
using System;
using System.Collections.Generic;
using RoR2;
using EvsaVel.OriginalEffects;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace EvsaVel.Stage3Preview {
/// <summary>
/// Bakes a particle effect's three model parts into one vertex and index set and caches it per
/// effect id. A failed build is not cached, so the next call for that effect tries again and logs
/// again.
/// </summary>
public sealed class DraratixOriginalBulletTemplates {
    /// <summary>
    /// Vertices are in the effect's local frame and already scaled to game units. Indices and
    /// AlphaIndices both point into Vertices; callers place and rotate the vertices themselves.
    /// </summary>
    public sealed class Template {
        public Vector3[] Vertices; public Vector2[] UV;
        public Color[] Colors; public int[] Indices, AlphaIndices;
    }
    const float GameUnitsPerEffectMetre = DraratixProjectileRules.WorldScale;
    readonly Dictionary<uint, Template> cache = new Dictionary<uint, Template>();
    /// <summary>
    /// Counts successful builds, which equals the number of cache entries added.
    /// </summary>
    public int Builds;
    public int NativeRounds;
    /// <summary>
    /// Holds the text of the last exception and is not cleared by a later success.
    /// </summary>
    public string Failure;
    /// <summary>
    /// A cached template is returned before the backend is checked, so cached effects still resolve
    /// with a null backend. A missing or unready backend returns null without setting Failure.
    /// </summary>
    public Template Get(DraratixOriginalParticleEffects backend, uint effect) {
        if (cache.TryGetValue(effect, out var cached)) return cached;
        if (backend == null || !backend.Ready) return null;
        try {
            // An effect id with no entry in Files throws here, and the catch below turns that into
            // a null result.
            string original = DraratixCharacterEffectFiles.Files[effect];
            using var source = new ParticleDefinition(backend.SourcePrograms,
                DraratixExtraEffectResources.GetOriginal(original), true, true, true);
            // The graph is spawned once and ticked a single time, so its model buffers hold one
            // frame of instance data to bake from. The first sixteen values of the array form an
            // identity matrix.
            using var graph = new CharacterGraph(backend.SourcePrograms, source, 16, 1);
            graph.Spawn(123);
            float[] identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, -20 };
            graph.Tick(identity, null);
            // The loop below reads exactly three model instances, so any other topology is
            // rejected rather than baked partly.
            if (graph.Model.Count != 3 || graph.Billboard.Count != 0 ||
                graph.Strip.Count != 0)
                throw new InvalidOperationException("Original bullet template topology");
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var colors = new List<Color>();
            var indices = new List<int>();
            var alphaIndices = new List<int>();
            // Conjugating by this Z mirror (flip * m * flip) re-expresses each instance matrix
            // with its Z axis negated, switching coordinate handedness.
            Matrix4x4 flip = Matrix4x4.Scale(new Vector3(1, 1, -1));
            for (int part = 0; part < 3; part++) {
                // Model info records are 64 bytes each with the element index at byte 60. Instance
                // records are 144 bytes each.
                int element = BitConverter.ToInt32(graph.Model.InfoBytes, part * 64 + 60);
                int instance = part * 144;
                Element sourceElement = source.Source.Elements[element];
                // Bit 0 of ActionFlags must be set and SizeRandom must be zero, so that one baked
                // snapshot matches every spawn of the effect.
                if ((sourceElement.ActionFlags & 1) == 0 ||
                    sourceElement.SizeRandom.X != 0 || sourceElement.SizeRandom.Y != 0 ||
                    sourceElement.SizeRandom.Z != 0)
                    throw new InvalidOperationException("Original bullet must be persistent and deterministic");
                // The material's texture must match the same hash that Start uses to pick the
                // alpha material's texture. Otherwise the baked UVs would be drawn with the wrong
                // texture.
                if (source.Source.Textures[sourceElement.Material(0)].TextureHash !=
                    2902944246u)
                    throw new InvalidOperationException("Original bullet material changed");
                DraratixCombatAssets.Geometry mesh =
                    DraratixCombatAssets.Meshes[sourceElement.MeshHash];
                Matrix4x4 transform = Matrix4x4.identity;
                // Bytes 16 to 79 of the instance hold a column-major 4x4 float matrix. Bytes 0 to
                // 15 hold the RGBA tint read below.
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                        transform[row, column] = F(graph.Model.InstanceBytes,
                            instance + 16 + column * 16 + row * 4);
                transform = flip * transform * flip;
                Color tint = new Color(
                    F(graph.Model.InstanceBytes, instance),
                    F(graph.Model.InstanceBytes, instance + 4),
                    F(graph.Model.InstanceBytes, instance + 8),
                    F(graph.Model.InstanceBytes, instance + 12));
                int from = vertices.Count;
                // Positions go through the instance matrix, then are scaled from effect metres to
                // game units.
                for (int i = 0; i < mesh.positions.Length; i++) {
                    vertices.Add(transform.MultiplyPoint3x4(mesh.positions[i]) *
                        GameUnitsPerEffectMetre);
                    // Bytes 80 to 95 are scroll offset and scroll scale. A negative scale mirrors
                    // that axis. Example for U: scrollX 0.25, speedX -0.5, mesh u 0.2 gives 0.25 +
                    // 0.5 × 0.8 = 0.65. V is built flipped and then flipped back, so scroll 0 with
                    // speed 1 leaves v unchanged.
                    float scrollX = F(graph.Model.InstanceBytes, instance + 80);
                    float scrollY = F(graph.Model.InstanceBytes, instance + 84);
                    float speedX = F(graph.Model.InstanceBytes, instance + 88);
                    float speedY = F(graph.Model.InstanceBytes, instance + 92);
                    uv.Add(new Vector2(scrollX +
                        Mathf.Abs(speedX) * (speedX < 0 ? 1 - mesh.uv[i].x : mesh.uv[i].x),
                        1 - (scrollY + Mathf.Abs(speedY) * (speedY < 0 ?
                            mesh.uv[i].y : 1 - mesh.uv[i].y))));
                    // A mesh without vertex colours counts as white, so only the instance tint
                    // applies.
                    colors.Add((mesh.colors == null ? Color.white : mesh.colors[i]) * tint);
                }
                // Blend state 1 goes to the alpha list (submesh 1) and state 2 to the main list
                // (submesh 0). Any other state aborts the whole build. Adding `from` rebases
                // part-local indices onto the combined vertex list.
                foreach (int index in mesh.indices) {
                    if (sourceElement.BlendState == 1) alphaIndices.Add(from + index);
                    else if (sourceElement.BlendState == 2) indices.Add(from + index);
                    else throw new InvalidOperationException("Unmapped original bullet blend");
                }
            }
            Template made = new Template {
                Vertices = vertices.ToArray(),
                UV = uv.ToArray(),
                Colors = colors.ToArray(),
                Indices = indices.ToArray(),
                AlphaIndices = alphaIndices.ToArray()
            };
            // Reaching here means no entry exists for this effect, because a cache hit returns at
            // the top of Get.
            cache.Add(effect, made);
            Builds++;
            return made;
        } catch (Exception exception) {
            Failure = exception.ToString();
            Debug.LogError("[EvsaVel] Original bullet template failed: " + exception);
            return null;
        }
    }
    /// <summary>
    /// Reads a 4-byte float at a byte offset. An offset past the buffer throws, and the catch in
    /// Get reports it.
    /// </summary>
    static float F(byte[] b, int at) { return BitConverter.ToSingle(b, at); }
}
/// <summary>
/// Maps a round key to the effect id whose template draws it. Every value is one of two effect ids.
/// </summary>
public static class DraratixOriginalBulletLinks {
    public static readonly Dictionary<uint, uint> Effects = new Dictionary<uint, uint> {
        {152007865,3807902873},{397510859,3807902873},{637442956,3807902873},
        {666097085,3807902873},{678551676,3807902873},{713212818,2080288035},
        {759146522,3807902873},{777011904,3807902873},{800595280,3807902873},
        {940644746,2080288035},{1145510620,3807902873},{1293382726,2080288035},
        {1354032427,3807902873},{1526326958,3807902873},{1618462335,3807902873},
        {1659925301,3807902873},{1662528677,3807902873},{1698270745,3807902873},
        {1701235448,2080288035},{1756820969,3807902873},{1794882520,3807902873},
        {2230704884,3807902873},{2394478961,3807902873},{2416321795,3807902873},
        {2674522011,2080288035},{2977477062,3807902873},{3023501728,3807902873},
        {3065072874,3807902873},{3071822117,2080288035},{3076068218,3807902873},
        {3170355766,3807902873},{3199894535,3807902873},{3256755433,2080288035},
        {3287332628,3807902873},{3498966769,2080288035},{3712895846,3807902873},
        {4055868499,3807902873},{4092783202,3807902873},{4185823173,3807902873},
        {4195450143,3807902873},{4227408527,3807902873},{4231061411,3807902873}};
    /// <summary>
    /// Unknown keys, including key 0 for unkeyed rounds, fall back to the default effect id.
    /// </summary>
    public static uint For(uint key) {
        return Effects.TryGetValue(key, out uint effect) ? effect : 3807902873u;
    }
}
/// <summary>
/// Runs a fixed pool of 512 rounds and draws them through one renderer with two submeshes.
/// </summary>
[DefaultExecutionOrder(10400)]
public sealed class DraratixBallistics : MonoBehaviour {
    const float GameUnitsPerEffectMetre = DraratixProjectileRules.WorldScale;
    /// <summary>
    /// These lists are reused every LateUpdate. Their initial capacities avoid regrowth in typical
    /// frames, and the indices list is three times the vertex capacity.
    /// </summary>
    readonly List<int> alphaIndices = new List<int>();
    readonly DraratixOriginalBulletTemplates sourceTemplates = new DraratixOriginalBulletTemplates();
    readonly Round[] rounds = new Round[512];
    /// <summary>
    /// SphereCastNonAlloc fills at most these 64 entries, so any hits beyond that are not seen in a
    /// step.
    /// </summary>
    readonly RaycastHit[] collisions = new RaycastHit[64];
    readonly List<Vector3> vertices = new List<Vector3>(65536);
    readonly List<Vector2> uv = new List<Vector2>(65536);
    readonly List<Color> colors = new List<Color>(65536);
    readonly List<int> indices = new List<int>(196608);
    /// <summary>
    /// Slot where the next free-slot search starts, which spreads new rounds round-robin over the
    /// pool.
    /// </summary>
    int cursor;
    public int NativeBulletDrawFrames;
    public int NativeBulletTemplateBuilds => sourceTemplates.Builds;
    DraratixPilot pilot;
    GameObject visual;
    Mesh mesh;
    Material material, alphaMaterial;
    public Vector3 LastOrigin, LastDirection, LastLivePosition, LastLiveDirection;
    public Transform LastInitialTarget;
    public int LastSourceAge;
    public bool LastGuidance;
    public int RenderedFrames;
    public int CameraVisibleFrames;
    public int Launched;
    public int Impacts;
    public int Dropped;
    public float LastSpeed;
    public float LastFlightTime;
    public float MaximumTravel;
    /// <summary>
    /// True only after Start has built the mesh.
    /// </summary>
    public bool Ready { get { return mesh != null; } }
    public int ActiveRounds {
        // Scans all 512 slots on every read.
        get { int count = 0;
            foreach (Round round in rounds) if (round.active) count++; return count; }
    }
    void Awake() { pilot = GetComponent<DraratixPilot>(); }
    void Start() {
        // These asset loads run first because the materials and meshes below read from them.
        DraratixMainFlightRules.Load(); DraratixCombatAssets.Load();
        DraratixMainEffectsAssets.Load();
        material = new Material(DraratixMainEffectsAssets.BulletMaterial);
        // Uses the same texture hash that the template builder requires of its source material.
        alphaMaterial = DraratixNativeMainMaterial.Create(DraratixCombatAssets.Textures[2902944246u], 1u);
        mesh = new Mesh { name = "DraratixOriginalPooledBulletMeshes" };
        // 32-bit indices let the combined mesh pass 65535 vertices. MarkDynamic suits the mesh
        // because it is rewritten every frame.
        mesh.indexFormat = IndexFormat.UInt32; mesh.MarkDynamic();
        visual = new GameObject("DraratixOriginalBallistics");
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
        // Material order matches submesh order: submesh 0 gets the main material, submesh 1 the
        // alpha material.
        renderer.sharedMaterials = new[] { material, alphaMaterial };
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        visual.AddComponent<DraratixNativeMainView>();
    }
    /// <summary>
    /// Scans from cursor for the first inactive slot. With all 512 active, the round is counted in
    /// Dropped and discarded. sourceSpeed is per 1/60-second step: with world scale s, sourceSpeed
    /// 2 stores 120·s per second, and FixedUpdate divides by 60 to move 2·s per step. A null group
    /// gets a fresh group for this round alone. Guidance starts on only when a target is given.
    /// </summary>
    public void Launch(Vector3 position, Vector3 direction, float sourceSpeed,
                       float damage, bool crit, uint key = 0,
                       DraratixDamageGroup group = null, Transform target = null) {
        int free = -1;
        for (int offset = 0; offset < rounds.Length; offset++) {
            int slot = (cursor + offset) % rounds.Length;
            if (!rounds[slot].active) { free = slot; break; }
        }
        if (free < 0) { Dropped++; return; }
        cursor = (free+1) % rounds.Length;
        float pixelsPerMetre = sourceSpeed * GameUnitsPerEffectMetre * 60f;
        rounds[free] = new Round { active=true, key=key, group=group ?? new DraratixDamageGroup(),
            origin=position, position=position, previous=position,
            direction=direction.normalized, speed=pixelsPerMetre,
            damage=damage, crit=crit, target=target, guidance=target!=null };
        LastSpeed=pixelsPerMetre; LastOrigin=position; LastDirection=direction.normalized;
        LastInitialTarget=target; Launched++;
    }
    /// <summary>
    /// Converts elapsed fixed time into 1/60-second sub-steps. With fixedDeltaTime 0.02 each call
    /// adds 1.2, so one step runs and 0.2 carries over, and every fifth call runs two.
    /// </summary>
    void FixedUpdate() {
        // Without a pilot body the rounds are neither moved nor expired.
        if (pilot==null || pilot.Body==null) return;
        for (int slot=0; slot<rounds.Length; slot++) {
            // Round is a struct, so this is a copy. It is written back at the end of the slot
            // loop, and without that write every change here would be lost.
            Round round=rounds[slot]; if (!round.active) continue;
            round.remainder += Time.fixedDeltaTime * 60f;
            while (round.remainder >= 1f && round.active) {
                round.remainder--; round.previous = round.position;
                // Unkeyed rounds keep these defaults, already in game units, and their launch
                // speed.
                float radius = 0.08f; float range = 160f;
                // Keyed rounds take speed from their age every step, plus a per-key hit radius and
                // a range. Without a positive row range, the range falls back to 160.
                if (round.key != 0) {
                    DraratixProjectileRules.Row row =
                        DraratixProjectileRules.Rows[round.key];
                    round.speed = DraratixProjectileRules.Speed(round.key, round.age) *
                        GameUnitsPerEffectMetre * 60f;
                    radius = DraratixMainFlightRules.Radii[round.key] *
                        GameUnitsPerEffectMetre;
                    range = row.range > 0 ? row.range *
                        GameUnitsPerEffectMetre : 160f;
                    // A target whose hurtbox has no health component or is dead stops guidance for
                    // good. A target without a HurtBox is kept.
                    if (round.target!=null) {
                        HurtBox box=round.target.GetComponent<HurtBox>();
                        if (box!=null && (box.healthComponent==null ||
                                !box.healthComponent.alive)) {
                            round.target=null; round.guidance=false;
                        }
                    }
                    // CanSteer gets both distances converted back to effect metres and may switch
                    // guidance through the ref argument. Steering uses a 1.25 factor for the first
                    // 8 steps.
                    if (round.target==null) round.guidance=false;
                    else if (DraratixProjectileRules.CanSteer(row, round.age,
                            Vector3.Distance(round.position,round.target.position) /
                            GameUnitsPerEffectMetre,
                            round.distance /
                            GameUnitsPerEffectMetre,
                            ref round.guidance)) {
                        round.direction=DraratixProjectileRules.Steer(row,
                            round.direction, round.target.position - round.position,
                            round.age < 8 ? 1.25f : 1f);
                    }
                }
                // Speed is per second, so one sub-step covers a sixtieth of it.
                float distance=round.speed/60f;
                int count=Physics.SphereCastNonAlloc(round.position, radius,
                    round.direction, collisions, distance,
                    LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Collide);
                float nearest=float.PositiveInfinity; HealthComponent hit=null;
                Vector3 point=Vector3.zero,normal=-round.direction;
                bool impacted=false;
                // Skips the shooter's own health, dead targets and hits that friendly fire rules
                // reject. Colliders without a hurtbox count only on the world layer. The nearest
                // accepted hit wins.
                for (int i=0;i<count;i++) {
                    RaycastHit item=collisions[i];
                    HurtBox box=item.collider.GetComponent<HurtBox>();
                    HealthComponent candidate=box==null?null:box.healthComponent;
                    if (candidate!=null) {
                        if (candidate==pilot.Body.healthComponent || !candidate.alive) continue;
                        if (!FriendlyFireManager.ShouldDirectHitProceed(candidate,
                            pilot.Body.teamComponent.teamIndex)) continue;
                    } else if (item.collider.gameObject.layer != LayerIndex.world.intVal) continue;
                    if (item.distance<nearest) { nearest=item.distance; hit=candidate;
                        point=item.point; normal=item.normal; impacted=true; }
                }
                // On impact the round stops at the contact distance instead of travelling the full
                // step.
                round.distance += impacted ? nearest : distance;
                round.position += round.direction*(impacted?nearest:distance); round.age++;
                LastLivePosition=round.position; LastLiveDirection=round.direction;
                LastSourceAge=round.age; LastGuidance=round.guidance;
                MaximumTravel=Mathf.Max(MaximumTravel,round.distance);
                // Only the server applies damage, while the impact effect plays wherever this
                // runs. Keyed rounds deal damage through their damage group with the row's hit
                // value. Unkeyed rounds call TakeDamage and raise the global hit events
                // themselves.
                if (impacted) {
                    if (hit!=null && NetworkServer.active) {
                        DamageInfo damageInfo = new DamageInfo { attacker=gameObject,
                            damage=round.damage, crit=round.crit, position=point,
                            procCoefficient=.5f, damageType=DamageType.Generic };
                        if (round.key != 0)
                            round.group.Damage(pilot.Body, hit,
                                DraratixProjectileRules.Rows[round.key].hit,
                                round.damage, round.crit, point, .5f, null,
                                default(ProcChainMask));
                        else {
                            hit.TakeDamage(damageInfo);
                            GlobalEventManager.instance.OnHitEnemy(damageInfo,hit.gameObject);
                            GlobalEventManager.instance.OnHitAll(damageInfo,hit.gameObject);
                        }
                    }
                    DraratixCombatEffects fx=GetComponent<DraratixCombatEffects>();
                    if (fx!=null) fx.ProjectileImpact(point,round.direction,normal,round.key);
                    // Flight time counts 1/60-second steps, so age 30 records 0.5 seconds.
                    Impacts++; LastFlightTime=round.age/60f; round.active=false;
                } else if (Vector3.SqrMagnitude(round.position-round.origin)>=range*range)
                    round.active=false;
            }
            rounds[slot]=round;
        }
    }
    void LateUpdate() {
        // The whole mesh is rebuilt from the live rounds every frame. Before Start has run there
        // is nothing to draw into.
        if (mesh==null) return; vertices.Clear(); uv.Clear(); colors.Clear();
        indices.Clear(); alphaIndices.Clear();
        // Fallback geometry, used only for rounds whose template is null.
        DraratixCombatAssets.Geometry geometry = DraratixCombatAssets.Meshes[3807902873u];
        foreach (Round round in rounds) {
            if (!round.active) continue;
            // Each round looks up its template every frame. Failed or unavailable templates return
            // null and drop to the layered fallback below.
            DraratixOriginalBulletTemplates.Template template = sourceTemplates.Get(
                GetComponent<DraratixOriginalParticleEffects>(), DraratixOriginalBulletLinks.For(round.key));
            if (template != null) {
                int firstTemplate = vertices.Count;
                Quaternion templateRotation = Util.QuaternionSafeLookRotation(round.direction);
                // remainder is the unused sub-step fraction left by FixedUpdate, so the round is
                // drawn that far between its last two step positions.
                Vector3 templateOrigin = Vector3.Lerp(round.previous, round.position, round.remainder);
                for (int index = 0; index < template.Vertices.Length; index++) {
                    vertices.Add(templateOrigin + templateRotation * template.Vertices[index]);
                    uv.Add(template.UV[index]);
                    // Rounds with a main key have their vertex colours passed through Display, and
                    // other rounds keep the baked colour.
                    colors.Add(DraratixMainHitAssets.IsMain(round.key) ?
                        DraratixMainColor.Display(template.Colors[index]) : template.Colors[index]);
                }
                foreach (int index in template.Indices) indices.Add(firstTemplate + index);
                foreach (int index in template.AlphaIndices) alphaIndices.Add(firstTemplate + index);
                NativeBulletDrawFrames++;
                continue;
            }
            // The fallback draws one copy of the geometry per layer scale, tinted from that
            // layer's curve at time 0. Layer 2 goes to the alpha submesh and every other layer to
            // submesh 0.
            for (int layer=0; layer<DraratixCombatAssets.MainLayerScales.Length; layer++) {
                Vector3 scale = DraratixCombatAssets.MainLayerScales[layer];
                Color tint = DraratixMainSourceCurves.Bullet[layer].Color(0f);
                if (DraratixMainHitAssets.IsMain(round.key)) tint = DraratixMainColor.Display(tint);
                int first = vertices.Count;
                Quaternion rotation = Util.QuaternionSafeLookRotation(round.direction);
                Vector3 origin = Vector3.Lerp(round.previous,round.position,round.remainder);
                for (int index=0; index<geometry.positions.Length; index++) {
                    Vector3 sourcePoint = geometry.positions[index];
                    sourcePoint = Vector3.Scale(sourcePoint, scale) *
                        GameUnitsPerEffectMetre;
                    vertices.Add(origin + rotation * sourcePoint);
                    uv.Add(geometry.uv[index]);
                    colors.Add((geometry.colors==null?Color.white:geometry.colors[index]) * tint);
                }
                foreach (int local in geometry.indices) {
                    if (layer == 2) alphaIndices.Add(local + first);
                    else indices.Add(local + first);
                }
            }
        }
        // The same UVs are written to channels 0 and 1. subMeshCount must be 2 before triangles
        // can be set on submesh 1.
        mesh.Clear(false); mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv); mesh.SetUVs(1, uv); mesh.SetColors(colors);
        mesh.subMeshCount = 2; mesh.SetTriangles(indices, 0);
        mesh.SetTriangles(alphaIndices, 1);
        // A frame counts as rendered only when at least one round produced vertices.
        if (vertices.Count>0) {
            RenderedFrames++;
            if (visual.GetComponent<Renderer>().isVisible) CameraVisibleFrames++;
        }
    }
    /// <summary>
    /// True only when the alpha material is native and its destination blend is OneMinusSrcAlpha.
    /// </summary>
    public bool OriginalAlphaLayerEnabled {
        get { return alphaMaterial != null && DraratixNativeMainMaterial.IsNative(alphaMaterial) &&
                alphaMaterial.GetFloat("_MainDstBlend") == (float)BlendMode.OneMinusSrcAlpha; }
    }
    public bool VertexColorEnabled { get {
        return material != null && DraratixNativeMainMaterial.IsNative(material); } }
    /// <summary>
    /// Zeroing the structs marks every round inactive and drops their group and target references.
    /// </summary>
    public void Clear() {
        Array.Clear(rounds, 0, rounds.Length);
        if (mesh!=null) mesh.Clear(false);
    }
    /// <summary>
    /// Destroys the Unity objects made in Start. The template cache holds only plain arrays.
    /// </summary>
    void OnDestroy() {
        if (visual!=null) Destroy(visual); if (mesh!=null) Destroy(mesh);
        if (material!=null) Destroy(material);
        if (alphaMaterial!=null) Destroy(alphaMaterial);
    }
    /// <summary>
    /// A value type, so pool entries are copied out and written back on every change.
    /// </summary>
    struct Round {
        public bool active, crit, guidance;
        public uint key;
        public int age;
        public float remainder;
        public DraratixDamageGroup group;
        public Transform target;
        public Vector3 origin, position, previous, direction;
        public float speed, damage, distance;
    }
}
/// <summary>
/// Play asks the source effect commands for a step effect and, if they accept, starts polling.
/// LateUpdate polls MoveHandle until a handle appears, adopts it and stops polling once that handle
/// is disposed. CameraVisibleFrames adds the growth of the handle's own VisibleFrames counter.
/// </summary>
[DefaultExecutionOrder(10553)]
public sealed class DraratixRainbowStep : MonoBehaviour {
    DraratixCharacterEffects.Handle original;
    bool sourceRequested;
    public int CameraVisibleFrames;
    int lastNativeVisible;
    public int Pulses, VisibleFrames;
    public bool UsesOriginalGraph => original != null;
    public uint SourceEffect => original == null ? 0 : original.Effect;
    public bool Visible { get { return original != null && !original.Disposed; } }
    public void Play(int kind = 1) {
        DraratixPilot pilot=GetComponent<DraratixPilot>();
        DraratixSourceEffectCommands commands=GetComponent<DraratixSourceEffectCommands>();
        if (pilot!=null && commands!=null && commands.PlayStep(kind, pilot.SourceStepEffectYaw,
                DraratixBurstParameters.Variant(pilot.AwakeningType))) {
            // Clearing the old handle and counter makes the next adopted handle start counting
            // from zero.
            original = null; sourceRequested = true; lastNativeVisible = 0; Pulses++;
        }
    }
    void LateUpdate() {
        if (sourceRequested) {
            DraratixSourceEffectCommands commands=GetComponent<DraratixSourceEffectCommands>();
            DraratixCharacterEffects.Handle source = commands == null ? null :
                commands.MoveHandle(1u, 4u);
            if (source==null) return;
            // A different handle resets the baseline, so its frames are not measured against the
            // previous handle's count.
            if (!ReferenceEquals(source, original)) { original=source; lastNativeVisible=0; }
            if (source.Disposed) sourceRequested=false;
        }
        if (original == null) return;
        if (original.Disposed) { original = null; return; }
        VisibleFrames++;
        // Max(0, …) keeps the total from shrinking if the handle's counter drops.
        CameraVisibleFrames += Mathf.Max(0,original.VisibleFrames-lastNativeVisible);
        lastNativeVisible=original.VisibleFrames;
    }
    /// <summary>
    /// Stops polling and finishes any live handle so it does not outlive this component.
    /// </summary>
    void OnDisable() {
        sourceRequested=false;
        if (original!=null) original.Finish(); original = null;
    }
}
/// <summary>
/// Lazily created single instance loaded from a binary file. If the constructor throws, Instance
/// stays null and the next Get reads the file again.
/// </summary>
public sealed class DraratixBoostResources {
    public static DraratixBoostResources Instance;
    public sealed class Jet {
        public string bone; public uint effect, secondary, states;
        public float scale, secondaryScale; public Vector3 offset;
    }
    public int Capacity,GroundRecovery,AirRecovery;
    public int[] BeginCost=new int[19],FrameCost=new int[19],Turn=new int[4],FlightThresholds=new int[5];
    public Jet[] Jets;
    public Mesh Flame;
    public Texture2D Texture;
    public static DraratixBoostResources Get() {
        if (Instance==null) Instance=new DraratixBoostResources(); return Instance;
    }
    DraratixBoostResources() {
        // Layout, all little-endian as BinaryReader reads it: an 8-byte ASCII tag; Capacity and
        // two recovery values; 19 begin costs, 19 frame costs, 4 turn values and 5 thresholds; a
        // jet count that must be 10 with Capacity 10000; each jet; vertex and index counts, the
        // vertices, the indices; a length-prefixed image. Any bytes left over reject the file.
        using (System.IO.BinaryReader r=new System.IO.BinaryReader(System.IO.File.OpenRead(
            System.IO.Path.Combine(DraratixContent.Root,"original_boost_runtime.bin")))) {
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWBOOST1")
                throw new System.IO.InvalidDataException("Boost source format");
            Capacity=r.ReadInt32(); GroundRecovery=r.ReadInt32(); AirRecovery=r.ReadInt32();
            for(int i=0;i<19;i++) BeginCost[i]=r.ReadInt32();
            for(int i=0;i<19;i++) FrameCost[i]=r.ReadInt32();
            for(int i=0;i<4;i++) Turn[i]=r.ReadInt32();
            for(int i=0;i<5;i++) FlightThresholds[i]=r.ReadInt32();
            int jets=r.ReadInt32();
            if (jets!=10 || Capacity!=10000) throw new System.IO.InvalidDataException("Boost table counts");
            Jets=new Jet[jets];
            for(int i=0;i<jets;i++) {
                Jet jet=new Jet();
                // Each jet is a length-prefixed UTF-8 bone name, three uint ids, two scales and a
                // three-float offset.
                jet.bone=System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                jet.effect=r.ReadUInt32(); jet.secondary=r.ReadUInt32(); jet.states=r.ReadUInt32();
                jet.scale=r.ReadSingle(); jet.secondaryScale=r.ReadSingle();
                jet.offset=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); Jets[i]=jet;
            }
            int vertices=r.ReadInt32(), indices=r.ReadInt32();
            Vector3[] points=new Vector3[vertices]; Vector2[] uv=new Vector2[vertices];
            for(int i=0;i<vertices;i++) { points[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                // V is stored flipped and is inverted here to match Unity's UV origin.
                uv[i]=new Vector2(r.ReadSingle(), 1-r.ReadSingle()); }
            int[] triangles=new int[indices]; for(int i=0;i<indices;i++) triangles[i]=r.ReadInt32();
            Flame=new Mesh { name="Original vernier_002" };
            Flame.vertices=points; Flame.uv=uv; Flame.triangles=triangles; Flame.RecalculateBounds();
            // The 2x2 size is only a start, since LoadImage replaces the texture with the decoded
            // image at its own size.
            Texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
            ImageConversion.LoadImage(Texture,r.ReadBytes(r.ReadInt32())); Texture.wrapMode=TextureWrapMode.Clamp;
            if (r.BaseStream.Position!=r.BaseStream.Length) throw new System.IO.InvalidDataException("Boost source trailing bytes");
        }
    }
    /// <summary>
    /// Interpolates between a pair of Turn values: Turn[0..1] on ground, Turn[2..3] in air. Angles
    /// are hundredths truncated to int. Up to 113 the phase is 100, giving Turn[source + 1], and
    /// beyond that it drops by 1 per 0.67. Example: angle 120 gives 12000, phase 100 - 700/67 = 90.
    /// With Turn values 1000 and 2000 that is 1000 + (1000×90 + 50)/100 = 1900. At 180 the phase
    /// reaches 0, giving Turn[source]. The +50 rounds the division to the nearest whole number for
    /// positive products.
    /// </summary>
    public int TurnRetention(float angle, bool ground) {
        int degrees = (int)(Mathf.Abs(angle) * 100f);
        int phase = 100;
        if (degrees > 11300) phase = 100 - (degrees - 11300) / 67;
        int source = ground ? 0 : 2;
        return Turn[source] + ((Turn[source + 1] - Turn[source]) * phase + 50) / 100;
    }
}
}
