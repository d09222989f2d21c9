/*
 * Loads combat-effect textures and meshes from binary sources into static caches keyed by uint. It
 * then drives a 64-slot pool of short-lived pulses for muzzle flashes, hits, blasts, steps and an
 * awakening fallback on a pilot. Load fills the caches once. Material builds a brightness-capped
 * copy of each texture and creates the shared explosion quad on first use. Public entry points
 * either hand off to sibling components or call Play, which claims a free pulse; LateUpdate then
 * places, scales, fades and animates each active pulse until its duration runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview {
public static class DraratixCombatAssets {
	/// <summary>
	/// For ExplosionQuad only mesh is set; the vertex arrays stay null.
	/// </summary>
	public sealed class Geometry {
		public Mesh mesh;
		public Vector3[] positions;
		public Vector3[] normals;
		public Vector3[] binormals;
		public Vector3[] tangents;
		public Vector2[] uv;
		public Color[] colors;
		public int[] indices;
	}
	/// <summary>
	/// Meshes.Count doubles as the loaded flag for Load; keys repeated across sources throw from
	/// Dictionary.Add.
	/// </summary>
	public static readonly Dictionary<uint, Geometry> Meshes = new Dictionary<uint, Geometry>();
	public static readonly Dictionary<uint, Texture2D> Textures = new Dictionary<uint, Texture2D>();
	/// <summary>
	/// Holds one alpha-adjusted copy per texture key, built on first request by Material and kept
	/// for the process lifetime.
	/// </summary>
	private static readonly Dictionary<uint, Texture2D> playbackTextures = new Dictionary<uint, Texture2D>();
	public static readonly Vector3[] MainLayerScales = new Vector3[3];
	public static Geometry ExplosionQuad;

	public static Geometry GeometryFor(uint key) {
		// The explosion key maps to the procedural quad, which is null until EnsureQuad has run;
		// any other key missing from Meshes throws KeyNotFoundException.
		return key == 4204361643u ? ExplosionQuad : Meshes[key];
	}

	public static void Load() {
		if (Meshes.Count > 0) return;
		// Sources are read in this order: the file on disk, then two embedded resources, each in
		// the same HWFX layout.
		using (var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(Path.Combine(DraratixContent.Root, "original_combat_effects.bin")))))
			LoadSource(reader);
		LoadSource(DraratixExtraEffectResources.Get("assets"));
		LoadSource(DraratixExtraEffectResources.Get("dust_assets"));
		using (var reader = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root, "original_effects/0x1587139A_919.bin")))) {
			for (int layer = 0; layer < DraratixCombatAssets.MainLayerScales.Length; layer++) {
				// Each layer is read from a fixed base plus an 880-byte stride plus 200; for layer
				// 2 that is 64 + 1760 + 200 = 2024.
				reader.BaseStream.Position = 64 + layer * 880 + 200;
				DraratixCombatAssets.MainLayerScales[layer] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
			}
		}
	}

	private static void LoadSource(byte[] data) {
		using (var reader = new BinaryReader(new MemoryStream(data))) LoadSource(reader);
	}

	/// <summary>
	/// Expected layout: an 8-byte magic, a texture count with key/length/PNG entries, then a mesh
	/// count with key, buffer count, index count, float buffers and triangle indices. The stream
	/// must then end exactly.
	/// </summary>
	private static void LoadSource(BinaryReader reader) {
			if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWFX0001") throw new InvalidDataException("Combat effect source magic");
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++) {
				uint key = reader.ReadUInt32();
				int length = reader.ReadInt32();
				var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
				// LoadImage resizes the 2x2 placeholder; passing false keeps the pixels readable,
				// which Material needs for GetPixels32.
				if (!texture.LoadImage(reader.ReadBytes(length), false)) throw new InvalidDataException("Original effect PNG");
				texture.name = "OriginalEffect_" + key.ToString("X8");
				texture.wrapMode = TextureWrapMode.Clamp;
				Textures.Add(key, texture);
			}
			count = reader.ReadInt32();
			for (int i = 0; i < count; i++) {
				uint key = reader.ReadUInt32();
				int bufferCount = reader.ReadInt32();
				int indexCount = reader.ReadInt32();
				var geometry = new Geometry();
				var semanticUVs = new Dictionary<int, List<Vector3>>();
				for (int buffer = 0; buffer < bufferCount; buffer++) {
					// Width is the number of floats per vertex, and values are stored vertex by
					// vertex.
					int kind = reader.ReadInt32(), layer = reader.ReadInt32(), vertexCount = reader.ReadInt32(), width = reader.ReadInt32();
					float[] values = new float[vertexCount * width];
					for (int j = 0; j < values.Length; j++) values[j] = reader.ReadSingle();
					if (kind == 0) {
						geometry.positions = new Vector3[vertexCount];
						// Z is negated, mirroring the mesh; the index loop below swaps winding to
						// keep faces pointing outward.
						for (int v = 0; v < vertexCount; v++) geometry.positions[v] = new Vector3(values[v * width], values[v * width + 1], -values[v * width + 2]);
					} else if (kind == 4 && layer == 0) {
						geometry.uv = new Vector2[vertexCount];
						// V is flipped, so 0.2 becomes 0.8.
						for (int v = 0; v < vertexCount; v++) geometry.uv[v] = new Vector2(values[v * width], 1f - values[v * width + 1]);
					} else if (kind == 8 && layer == 0) {
						geometry.colors = new Color[vertexCount];
						for (int v = 0; v < vertexCount; v++) geometry.colors[v] = new Color(values[v * width], values[v * width + 1], values[v * width + 2], values[v * width + 3]);
					} else if (width == 3) {
						var vectors = new List<Vector3>(vertexCount);
						for (int v = 0; v < vertexCount; v++) vectors.Add(new Vector3(values[v * width], values[v * width + 1], -values[v * width + 2]));
						semanticUVs[kind * 8 + layer] = vectors;
					} else if (width == 2) {
						var vectors = new List<Vector3>(vertexCount);
						for (int v = 0; v < vertexCount; v++) vectors.Add(new Vector3(values[v * width], values[v * width + 1], 0f));
						semanticUVs[kind * 8 + layer] = vectors;
					}
				}
				geometry.indices = new int[indexCount];
				// indexCount must be a multiple of 3. The second and third indices of each
				// triangle are swapped, so (0,1,2) is stored as (0,2,1).
				for (int j = 0; j < indexCount; j += 3) {
					geometry.indices[j] = reader.ReadInt32();
					int b = reader.ReadInt32(), c = reader.ReadInt32();
					geometry.indices[j + 1] = c;
					geometry.indices[j + 2] = b;
				}
				var geo = geometry;
				geo.mesh = new Mesh();
				geo.mesh.name = "OriginalEffectMesh_" + key.ToString("X8");
				// Every mesh needs a kind 0 buffer, because positions.Length sizes the fallbacks
				// below.
				geo.mesh.vertices = geo.positions;
				geo.mesh.uv = geo.uv;
				if (geo.colors != null) geo.mesh.colors = geo.colors;
				List<Vector3> vectors2;
				// A missing semantic becomes zero vectors of the vertex count; a present one must
				// match that count for the tangent loop and mesh setters.
				geo.normals = semanticUVs.TryGetValue(8, out vectors2) ? vectors2.ToArray() : new Vector3[geo.positions.Length];
				geo.binormals = semanticUVs.TryGetValue(16, out vectors2) ? vectors2.ToArray() : new Vector3[geo.positions.Length];
				geo.tangents = semanticUVs.TryGetValue(24, out vectors2) ? vectors2.ToArray() : new Vector3[geo.positions.Length];
				geo.mesh.normals = geo.normals;
				var tangents = new Vector4[geo.positions.Length];
				for (int j = 0; j < tangents.Length; j++) tangents[j] = new Vector4(geo.tangents[j].x, geo.tangents[j].y, geo.tangents[j].z, 1f);
				geo.mesh.tangents = tangents;
				int uvChannel = 1;
				// Remaining semantics fill UV channels from 1 in the dictionary's enumeration
				// order, skipping normals. For example, keys 16 and 24 land in channels 1 and 2,
				// and a third entry in channel 3 would be replaced on the next line.
				foreach (var pair in semanticUVs) if (pair.Key != 8 && uvChannel < 8) geo.mesh.SetUVs(uvChannel++, pair.Value);
				geo.mesh.SetUVs(3, new List<Vector3>(geo.binormals));
				geo.mesh.triangles = geo.indices;
				geo.mesh.RecalculateBounds();
				Meshes.Add(key, geo);
			}
			// Any unread bytes mean the counts and the data disagree, so the whole source is
			// rejected.
			if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Combat effect source trailing bytes");
	}

	/// <summary>
	/// Builds a unit quad centred on the origin in the XY plane with full 0..1 UVs. Explosion
	/// pulses clone it and rewrite the UVs per frame.
	/// </summary>
	private static void EnsureQuad() {
		if (ExplosionQuad != null) return;
		var m = new Mesh();
		m.name = "Host billboard for original explosion atlas";
		m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
		m.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
		m.triangles = new[] { 0, 1, 2, 1, 3, 2 };
		m.RecalculateBounds();
		ExplosionQuad = new Geometry { mesh = m };
	}

	public static Material OriginalSurfaceMaterial(uint texture) {
		Load();
		// Each call returns a new Material that the caller owns; an unknown key throws.
		return new Material(Graphic.defaultGraphicMaterial) { mainTexture = Textures[texture] };
	}
	/// <summary>
	/// Also ensures the explosion quad exists, so Play can clone it right after calling this. Like
	/// OriginalSurfaceMaterial, it returns a fresh Material each call, while the texture copy is
	/// shared.
	/// </summary>
	public static Material Material(uint texture) {
		Load();
		EnsureQuad();
		Texture2D playback;
		if (!playbackTextures.TryGetValue(texture, out playback)) {
			Texture2D source = Textures[texture];
			playback = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
			Color32[] pixels = source.GetPixels32();
			for (int i = 0; i < pixels.Length; i++) {
				Color32 p = pixels[i];
				// Alpha is capped at the brightest colour channel so dark pixels fade out: (40,
				// 10, 0, 255) becomes alpha 40.
				p.a = (byte)Mathf.Min(p.a, Mathf.Max(p.r, Mathf.Max(p.g, p.b)));
				pixels[i] = p;
			}
			playback.SetPixels32(pixels);
			playback.Apply();
			playback.wrapMode = source.wrapMode;
			playbackTextures.Add(texture, playback);
		}
		return new Material(Graphic.defaultGraphicMaterial) { mainTexture = playback };
	}
}

/// <summary>
/// Runs after components with lower execution order values within each frame phase.
/// </summary>
[DefaultExecutionOrder(10530)]
public sealed class DraratixCombatEffects : MonoBehaviour {
	/// <summary>
	/// Set while the awakening is drawn by DraratixCharacterEffects; while it is null, the aura
	/// object and a follow pulse stand in.
	/// </summary>
	private DraratixCharacterEffects.Handle originalAwakening;
	/// <summary>
	/// kind stores the mesh key currently bound, so reusing a slot for the same key skips
	/// rebuilding its material and mesh.
	/// </summary>
	private sealed class Pulse {
		public GameObject go;
		public Mesh atlasMesh;
		public Vector2[] atlasUV;
		public Renderer renderer;
		public Material material;
		public float started, duration, size;
		public bool active, follow;
		public Vector3 position;
		public Transform attachment;
		public Vector3 direction;
		public uint kind;
	}
	/// <summary>
	/// Play drops a request when all 64 slots are active.
	/// </summary>
	private readonly Pulse[] pulses = new Pulse[64];
	private DraratixPilot pilot;
	private bool wasAwakened;
	private GameObject aura;
	private Material auraMaterial;
	/// <summary>
	/// Counters are only incremented in this class; nothing here reads or resets them.
	/// </summary>
	public int AtlasFrames;
	public bool AtlasSingleCell;
	public int MuzzlePulses, HitPulses, BlastPulses, AwakeningPulses, StepPulses;
	public int VisibleFrames, CameraVisibleFrames;
	public bool AuraVisible;

	private void Awake() { pilot = GetComponent<DraratixPilot>(); }

	/// <summary>
	/// Play does nothing until this fills the pool. The aura owns its own material, which OnDestroy
	/// frees.
	/// </summary>
	private void Start() {
		DraratixCombatAssets.Load();
		for (int i = 0; i < pulses.Length; i++) pulses[i] = new Pulse();
		aura = new GameObject("DraratixOriginalAwakeningAura");
		aura.AddComponent<MeshFilter>().sharedMesh = DraratixCombatAssets.Meshes[69796778].mesh;
		auraMaterial = DraratixCombatAssets.Material(69796778);
		aura.AddComponent<MeshRenderer>().sharedMaterial = auraMaterial;
		aura.SetActive(false);
	}

	/// <summary>
	/// Main shots are delegated to DraratixMainEffects and are never drawn from the pool. The
	/// counter still increments even if that component is absent.
	/// </summary>
	public void Muzzle(Vector3 position, Vector3 direction, Transform attachment = null, bool main = false) {
		if (main) {
			var shot = GetComponent<DraratixMainEffects>();
			if (shot != null) shot.Fire(position, direction, attachment);
		} else {
			// This mesh key is oriented along the shot direction and is not grown over its 0.09 s
			// life in LateUpdate.
			Play(3467831543u, 1794748831u, position, direction, .18f, .09f, attachment);
		}
		MuzzlePulses++;
	}
	public void SourceMuzzle(Vector3 position, Vector3 direction, Transform attachment, uint key) {
		// When the close-muzzle component is missing or not ready, the key falls through to the
		// ordinary path with its main flag.
		if (DraratixWeaponEffectLinks.CloseMuzzle(key)) {
			var close = GetComponent<DraratixCloseMuzzleEffects>();
			if (close != null && close.Ready) {
				close.Play(position, direction, attachment);
				MuzzlePulses++;
				return;
			}
		}
		Muzzle(position, direction, attachment, DraratixWeaponEffectLinks.MainMuzzle(key));
	}
	public void ProjectileImpact(Vector3 position, Vector3 direction, Vector3 normal, uint key) {
		if (DraratixMainHitAssets.IsMain(key)) {
			var hit = GetComponent<DraratixMainHitEffects>();
			// HitPulses is counted once on either path.
			if (hit != null && hit.Ready) { hit.Play(position, direction, normal, key); HitPulses++; return; }
		}
		Impact(position, direction);
	}
	public void Impact(Vector3 position, Vector3 direction) {
		// One impact uses two pool slots but counts as a single hit.
		Play(2789499285u, 2789499285u, position, direction, .65f, .18f);
		Play(2703861132u, 2703861132u, position, direction, .5f, .15f);
		HitPulses++;
	}
	public void Blast(Vector3 position, float radius) {
		// The duration 8/7.5 ≈ 1.067 s spread over 64 atlas frames plays at 60 frames per second.
		Play(4204361643u, 4204361643u, position, Vector3.forward, radius * 1.5f, 8f / 7.5f);
		BlastPulses++;
	}
	public void MissileImpact(Vector3 position, uint shot = 0, Vector3 normal = default(Vector3)) {
		var missiles = GetComponent<DraratixMissileEffects>();
		// A true result means the missile component drew the hit. Otherwise a fixed 1.4-size
		// explosion is played, and normal is unused.
		if (missiles != null && missiles.Impact(position, normal, shot)) { HitPulses++; return; }
		Play(4204361643u, 4204361643u, position, Vector3.forward, 1.4f, 8f / 7.5f);
		HitPulses++;
	}
	/// <summary>
	/// StepPulses counts even when the rainbow component is absent or the body check has passed
	/// without drawing.
	/// </summary>
	public void Step(int kind = 0) {
		if (pilot == null || pilot.Body == null) return;
		if (kind != 0) {
			var rainbow = GetComponent<DraratixRainbowStep>();
			if (rainbow != null) rainbow.Play(kind);
		} else {
			var source = GetComponent<DraratixSourceEffectCommands>();
			if (source == null || !source.PlayStep(false, pilot.SourceStepEffectYaw))
				Play(1043313898u, 1043313898u, pilot.Body.corePosition, pilot.BodyHeading, 2.5f, .18f);
		}
		StepPulses++;
	}

	/// <summary>
	/// Claims the first inactive slot. It rebinds the material and mesh only when the slot last
	/// held a different mesh key; a fresh slot has kind 0.
	/// </summary>
	private void Play(uint mesh, uint tex, Vector3 position, Vector3 direction, float size, float duration, Transform attachment = null, bool follow = false) {
		if (pulses[0] == null) return;
		Pulse p = null;
		foreach (var c in pulses) if (!c.active) { p = c; break; }
		if (p == null) return;
		if (p.go == null) {
			p.go = new GameObject("DraratixOriginalCombatPulse");
			p.go.AddComponent<MeshFilter>();
			p.renderer = p.go.AddComponent<MeshRenderer>();
			p.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			p.renderer.receiveShadows = false;
		}
		if (p.kind != mesh) {
			// Material returns a new instance per call, so the previous one is destroyed here to
			// avoid leaking it.
			if (p.material != null) UnityEngine.Object.Destroy(p.material);
				// This must run before the clone below, because it creates ExplosionQuad.
				p.material = DraratixCombatAssets.Material(tex); p.renderer.sharedMaterial = p.material;
			if (p.atlasMesh != null) { UnityEngine.Object.Destroy(p.atlasMesh); p.atlasMesh = null; }
			if (mesh == 4204361643u) {
				// Each explosion pulse gets its own quad copy so that per-pulse UV animation does
				// not affect other pulses.
				p.atlasMesh = UnityEngine.Object.Instantiate(DraratixCombatAssets.ExplosionQuad.mesh);
				p.atlasUV = new Vector2[4]; p.go.GetComponent<MeshFilter>().sharedMesh = p.atlasMesh;
			} else { p.go.GetComponent<MeshFilter>().sharedMesh = DraratixCombatAssets.GeometryFor(mesh).mesh; }
			p.kind = mesh;
		}
		p.position = position; p.direction = direction; p.duration = duration; p.size = size;
		// The start time is taken from Time.time; LateUpdate measures age against it.
		p.attachment = attachment; p.follow = follow; p.started = Time.time; p.active = true;
		p.go.SetActive(true);
	}

	private void LateUpdate() {
		if (pilot == null || pilot.Body == null) return;
		bool alive = pilot.Body.healthComponent != null && pilot.Body.healthComponent.alive;
		var localUser = RoR2.LocalUserManager.GetFirstLocalUser();
		// Prefers the first local user's scene camera and otherwise uses Camera.main, which may be
		// null.
		var cam = localUser == null || localUser.cameraRigController == null ? Camera.main : localUser.cameraRigController.sceneCam;
		bool awakened = alive && pilot.Awakened;
		// The rising edge of awakening starts the effect once; the falling edge below finishes it.
		if (awakened && !wasAwakened) {
			var energy = GetComponent<DraratixCharacterEffects>();
			if (energy != null) {
				// The matrix lambda is evaluated by the effect, so it tracks the body's current
				// position and heading.
				originalAwakening = energy.Play(69796778u, () => Matrix4x4.TRS(
					pilot.Body.corePosition, RoR2.Util.QuaternionSafeLookRotation(pilot.BodyHeading), Vector3.one), -1f);
			}
			AwakeningPulses++;
			if (originalAwakening == null) Play(69796778u, 69796778u, pilot.Body.corePosition, pilot.BodyHeading, 3.4f, .6f, null, true);
		}
		if (!awakened && originalAwakening != null) { originalAwakening.Finish(); originalAwakening = null; }
		wasAwakened = awakened;
		AuraVisible = awakened;
		if (aura != null) {
			// The aura shows only while awakened without a character-effect handle.
			bool transitionalCover = awakened && originalAwakening == null;
			aura.SetActive(transitionalCover);
			if (transitionalCover) {
				aura.transform.SetPositionAndRotation(pilot.Body.corePosition,
					(cam != null ? cam.transform.rotation : Quaternion.identity) * Quaternion.Euler(0f, 0f, Time.time * 40f));
				float auraBasis = DraratixCombatAssets.Meshes[69796778u].mesh.bounds.size.magnitude;
				// Scales the mesh's bounds diagonal to 3.1 units; a diagonal of 2 gives a scale of
				// 1.55. The Max guards against zero.
				aura.transform.localScale = Vector3.one * (3.1f / Mathf.Max(auraBasis, .001f));
				if (auraMaterial.HasProperty("_Color")) auraMaterial.color = new Color(1f, .7f, .25f, .55f);
			}
		}
		foreach (var p in pulses) {
			if (p == null || !p.active) continue;
			// t is the normalised age: 0 at the start, 1 at the end of the duration.
			float t = (Time.time - p.started) / p.duration;
			// A dead pilot ends every active pulse at once.
			if (t >= 1f || !alive) { p.active = false; p.go.SetActive(false); continue; }
			// An attachment takes precedence, then following the body, then the stored position.
			var at = p.attachment != null ? p.attachment.position : p.follow ? pilot.Body.corePosition : p.position;
			Quaternion rotation = p.kind == 3467831543u ? RoR2.Util.QuaternionSafeLookRotation(p.direction)
				: cam != null ? cam.transform.rotation : Quaternion.identity;
			p.go.transform.SetPositionAndRotation(at, rotation);
			float basis = DraratixCombatAssets.GeometryFor(p.kind).mesh.bounds.size.magnitude;
			// Size is divided by the bounds diagonal, and non-muzzle pulses grow from 0.65 to 1.3
			// of it. For example, size 2.5, diagonal 5 and t 0.5 give 2.5 × 0.975 / 5 = 0.4875.
			p.go.transform.localScale = Vector3.one * (p.size * (p.kind == 3467831543u ? 1 : Mathf.Lerp(.65f, 1.3f, t)) / Mathf.Max(basis, .001f));
			if (p.material.HasProperty("_Color")) p.material.color = new Color(1, 1, 1, 1 - t);
				if (p.kind == 4204361643u) {
					// The atlas is 8×8 with rows counted from the top; frame 10 gives column 2,
					// row 1, so u = 0.25 and v = 0.75.
					int frame = Mathf.Clamp(Mathf.FloorToInt(t * 64f), 0, 63);
					float u = (frame % 8) / 8f, v = (7 - frame / 8) / 8f;
					p.atlasUV[0] = new Vector2(u, v); p.atlasUV[1] = new Vector2(u + .125f, v);
					p.atlasUV[2] = new Vector2(u, v + .125f); p.atlasUV[3] = new Vector2(u + .125f, v + .125f);
					p.atlasMesh.uv = p.atlasUV; AtlasFrames++;
					// This flag is true when the rewritten UVs span exactly one 1/8 cell.
					AtlasSingleCell = Mathf.Abs(p.atlasUV[3].x - p.atlasUV[0].x - .125f) < .0001f && Mathf.Abs(p.atlasUV[3].y - p.atlasUV[0].y - .125f) < .0001f;
				}
			VisibleFrames++; if (p.renderer.isVisible) CameraVisibleFrames++;
		}
	}

	/// <summary>
	/// Pulses and the aura are hidden but kept for reuse.
	/// </summary>
	private void OnDisable() { foreach (var p in pulses) if (p != null && p.go != null) { p.active = false; p.go.SetActive(false); } if (aura != null) aura.SetActive(false); }
	private void OnDestroy() {
		// Only per-pulse objects are destroyed; the static textures, meshes and ExplosionQuad stay
		// alive.
		foreach (var p in pulses) if (p != null) { if (p.atlasMesh != null) UnityEngine.Object.Destroy(p.atlasMesh); if (p.go != null) UnityEngine.Object.Destroy(p.go); if (p.material != null) UnityEngine.Object.Destroy(p.material); }
		if (aura != null) UnityEngine.Object.Destroy(aura);
		if (auraMaterial != null) UnityEngine.Object.Destroy(auraMaterial);
	}
}
}
