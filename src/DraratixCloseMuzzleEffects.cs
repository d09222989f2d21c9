/*
 * Plays short close-range muzzle flashes, first offering each one to a sibling particle component
 * and otherwise drawing it from a fixed pool of sixteen pre-built flashes. Start reads the curve
 * nodes, builds two materials and the pool, then sets Ready, and Play and LateUpdate do nothing
 * before that. Play claims a slot and draws frame zero, LateUpdate redraws each active flash by
 * its age until it expires, and Clear, OnDisable and OnDestroy hide or free the pool.
 */
using System.IO;
using UnityEngine;
namespace EvsaVel.Stage3Preview
{
    [DefaultExecutionOrder(10547)]
    public sealed class DraratixCloseMuzzleEffects : MonoBehaviour
    {
        DraratixMainSourceCurves.Node[] nodes;
        Material sprite, mesh;
        DraratixPilot pilot;
        readonly Flash[] pool = new Flash[16];
        public bool Ready; public int Pulses, Dropped, RenderedFrames;
        void Awake() { pilot = GetComponent<DraratixPilot>(); }
        void Start()
        {
            DraratixMissileEffectAssets.Load();
            nodes = DraratixMainSourceCurves.Read("0x1587139A_1034.bin", 4, 81, false);
            // If the nodes lack these counts and links, Start throws before Ready is set, so the
            // component stays inert.
            if (nodes[0].count != 1 || nodes[2].count != 5 || nodes[1].texture != 1794748831U || nodes[3].mesh != 2789499285U) throw new InvalidDataException("Original close-range muzzle typed links");
            sprite = DraratixMainEffectsAssets.Additive(nodes[1].texture); mesh = DraratixMainEffectsAssets.Additive(nodes[3].texture);
            for (var i = 0; i < pool.Length; i++)
            {
                // Each flash has six layers: layer zero is the quad with node 1's sprite material,
                // and layers one to five carry node 3's mesh.
                var f = new Flash { root = new GameObject("OriginalCloseMuzzle_0B91DA18"), layers = new Transform[6], renderers = new Renderer[6] };
                for (var j = 0; j < 6; j++)
                {
                    var go = new GameObject("SourceCloseMuzzleNode_" + (j == 0 ? 1 : 3)); go.transform.SetParent(f.root.transform, false); go.AddComponent<MeshFilter>().sharedMesh = j == 0 ? DraratixMissileEffectAssets.Quad : DraratixCombatAssets.Meshes[2789499285U].mesh;
                    f.layers[j] = go.transform; Renderer r = f.renderers[j] = go.AddComponent<MeshRenderer>(); r.sharedMaterial = j == 0 ? sprite : mesh; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                }
                f.root.SetActive(false); pool[i] = f;
            }
            Ready = true;
        }
        public void Play(Vector3 origin, Vector3 direction, Transform attachment)
        {
            if (!Ready) return;
            var particles = GetComponent<DraratixOriginalParticleEffects>();
            if (particles != null && particles.Play(1, origin, direction, attachment)) { Pulses++; return; }
            Flash target = null;
            // A flash already following the same non-null attachment is restarted rather than
            // duplicated; otherwise the first inactive slot is used, and a full pool counts the
            // request as Dropped.
            foreach (var f in pool) if (f.active && f.attachment == attachment && attachment != null) { target = f; break; }
            if (target == null) foreach (var f in pool) if (!f.active) { target = f; break; }
            if (target == null) { Dropped++; return; }
            // The attachment's rotation at start is stored so Draw can carry later turns of the
            // attachment onto the original aim.
            target.origin = origin; target.basis = RoR2.Util.QuaternionSafeLookRotation(direction); target.attachment = attachment; target.initialAttachment = attachment == null ? Quaternion.identity : attachment.rotation; target.started = Time.time; target.active = true; target.root.SetActive(true); Pulses++; Draw(target, 0);
        }
        void Draw(Flash f, float age)
        {
            // Attached flashes track the attachment's live position, and their basis is the aim
            // rotated by however far the attachment has turned since Play.
            var origin = f.attachment == null ? f.origin : f.attachment.position; var basis = f.attachment == null ? f.basis : f.attachment.rotation * Quaternion.Inverse(f.initialAttachment) * f.basis; const float scale = DraratixProjectileRules.WorldScale;
            for (var j = 0; j < 6; j++)
            {
                // Life is divided by 60 to get seconds, and percent runs 0 to 100 over it: with
                // life 30 a layer shows for 0.5 s and age 0.25 gives percent 50. Mesh layers are
                // spun 0, 72, 144, 216 and 288 degrees about forward, and the flat quad keeps its
                // z scale at WorldScale.
                var n = nodes[j == 0 ? 1 : 3]; var alive = age < n.life / 60f; f.renderers[j].enabled = alive; if (!alive) continue; var percent = age * 6000f / n.life; var t = f.layers[j]; t.position = origin + basis * DraratixMissileEffectAssets.Position(n, percent) * scale; t.rotation = basis * (j == 0 ? Quaternion.Euler(0, 90, 0) : Quaternion.AngleAxis((j - 1) * 72, Vector3.forward)) * DraratixMissileEffectAssets.Rotation(n, percent); var s = n.Scale(percent) * scale; if (j == 0) s.z = scale; t.localScale = s; DraratixMissileEffectAssets.Tint(f.renderers[j], f.block, n, percent);
            }
            RenderedFrames++;
        }
        void LateUpdate()
        {
            if (!Ready) return;
            foreach (var f in pool)
            {
                // A flash ends after 8/60 s, or at once if the pilot or its body is missing or the
                // body is no longer alive.
                if (!f.active) continue; var age = Time.time - f.started; if (age >= 8 / 60f || pilot == null || pilot.Body == null || !pilot.Body.healthComponent.alive) { f.active = false; if (f.root != null) f.root.SetActive(false); continue; } Draw(f, age);
            }
        }
        public void Clear()
        {
            var particles = GetComponent<DraratixOriginalParticleEffects>(); if (particles != null) particles.Clear(1);
            foreach (var f in pool) if (f != null) { f.active = false; if (f.root != null) f.root.SetActive(false); }
        }
        void OnDisable() { Clear(); }
        /// <summary>
        /// Both materials were created in Start, so they are destroyed here along with each pooled
        /// root.
        /// </summary>
        void OnDestroy() { Clear(); foreach (var f in pool) if (f != null) Destroy(f.root); if (sprite != null) Destroy(sprite); if (mesh != null) Destroy(mesh); }
        sealed class Flash
        {
            public GameObject root; public Transform[] layers; public Renderer[] renderers; public Vector3 origin; public Quaternion basis, initialAttachment; public Transform attachment; public float started; public bool active;
            public MaterialPropertyBlock block = new MaterialPropertyBlock();
        }
    }
}
