/*
 * Plays a short full-screen cut-in for the locally controlled pilot. On first use it reads a
 * binary timeline of six variants, each frame holding textured triangle meshes, and pushes each
 * frame's draws into a pool of UI graphics on a screen-space canvas. While a run lasts it may take
 * over the local camera rig and frame the pilot from the front, and each LateUpdate picks the
 * frame from elapsed time at 60 per second. Loss of authority, focus, camera ownership or the
 * 80-frame window ends the run through StopPresentation, which releases the camera and destroys
 * the canvas.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    /// <summary>
    /// UI graphic that draws one arbitrary triangle list instead of a rectangle, with coordinates
    /// in a 1920 by 1080 space whose origin is the top left; the owning RectTransform must be sized
    /// and pivoted to match.
    /// </summary>
    public sealed class DraratixCutinQuad : MaskableGraphic
    {
        public Texture Image;
        /// <summary>
        /// Interleaved x,y pairs, one pair per vertex; UV must have the same length, and Triangles
        /// holds vertex indices in groups of three.
        /// </summary>
        public float[] XY;
        public float[] UV;
        public int[] Triangles;
        public Color Tint;

        /// <summary>
        /// Falls back to Unity's white texture so a quad with no image still renders its tint.
        /// </summary>
        public override Texture mainTexture { get { return Image != null ? Image : Texture2D.whiteTexture; } }

        /// <summary>
        /// Replaces all mesh inputs at once and marks both vertices and material dirty, so the new
        /// geometry and texture appear on the next canvas rebuild; the arrays are stored by
        /// reference.
        /// </summary>
        public void Set(Texture image, float[] xy, float[] uv, int[] triangles, Color tint)
        {
            Image = image;
            XY = xy;
            UV = uv;
            Triangles = triangles;
            Tint = tint;
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Rebuilds the mesh from the stored arrays; with no XY the mesh is left empty.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            if (XY == null)
            {
                return;
            }
            for (int vertex = 0; vertex < XY.Length / 2; vertex++)
            {
                // Flips from a top-left origin to Unity's bottom-left one: a source y of 100 lands
                // at 980, and a v of 0.25 becomes 0.75.
                helper.AddVert(new Vector3(XY[vertex * 2], 1080f - XY[vertex * 2 + 1]), Tint,
                    new Vector2(UV[vertex * 2], 1f - UV[vertex * 2 + 1]));
            }
            for (int i = 0; i < Triangles.Length; i += 3)
            {
                // Indices refer to the vertices added above, counted from zero in the order they
                // were added.
                helper.AddTriangle(Triangles[i], Triangles[i + 1], Triangles[i + 2]);
            }
        }
    }

    /// <summary>
    /// The high execution order makes this component's update callbacks run after those of
    /// components with lower order values.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class DraratixAwakeningPresentation : MonoBehaviour, ICameraStateProvider
    {
        /// <summary>
        /// One draw of one source frame: which image it uses, its mesh and its tint.
        /// </summary>
        private sealed class Quad
        {
            public int group;
            public int image;
            public float[] xy;
            public float[] uv;
            public Color color;
            public int[] indices;
        }

        /// <summary>
        /// Indexed as [variant][frame][draw]; static and filled by Load, so every instance shares
        /// the same data.
        /// </summary>
        private static Quad[][][] timelines;
        /// <summary>
        /// Cache of decoded textures keyed by file name, shared by all instances and never emptied.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Pool of child graphics reused across frames; it only grows, and surplus entries are
        /// hidden.
        /// </summary>
        private readonly List<DraratixCutinQuad> layers = new List<DraratixCutinQuad>();
        private DraratixPilot pilot;
        private GameObject canvasGO;
        private CameraRigController ownedRig;
        private CameraState startState;
        /// <summary>
        /// Time.time when the current run began; any negative value means idle.
        /// </summary>
        private float started = -100f;
        /// <summary>
        /// Index from 0 to 5 into timelines, chosen in Play.
        /// </summary>
        private int variant;
        public int Starts;
        public int RenderedFrames;
        public int CurrentSourceFrame;
        public bool PortraitVisible;

        /// <summary>
        /// True for 80 frames' worth of time at 60 per second, about 1.33 seconds after Play.
        /// </summary>
        public bool Active { get { return started >= 0f && Time.time - started < 80f / 60f; } }
        /// <summary>
        /// Checks that the rig still routes its override to this instance, since another provider
        /// can replace it.
        /// </summary>
        public bool CameraOwned { get { return ownedRig != null && ownedRig.IsOverrideCam(this); } }

        private static float[] Floats(BinaryReader r, int n)
        {
            float[] items = new float[n];
            for (int i = 0; i < n; i++) items[i] = r.ReadSingle();
            return items;
        }

        /// <summary>
        /// Reads the timeline file once per process. A header mismatch, an out-of-range count or
        /// leftover bytes throw InvalidDataException.
        /// </summary>
        private static void Load()
        {
            if (timelines != null) return;
            using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root,
                "original_cutin/original_cutin_timeline.bin"))))
            {
                // The header is the eight-byte ASCII tag followed by four ints: variant count 6,
                // frame count, then a 1920 by 1080 canvas size.
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWCUT002" || r.ReadInt32() != 6 ||
                    r.ReadInt32() != DraratixSourceCutins.CutinFrames || r.ReadInt32() != 1920 || r.ReadInt32() != 1080)
                {
                    throw new InvalidDataException("Original cutin table");
                }
                timelines = new Quad[6][][];
                for (int item = 0; item < 6; item++)
                {
                    timelines[item] = new Quad[DraratixSourceCutins.CutinFrames][];
                    for (int frame = 0; frame < DraratixSourceCutins.CutinFrames; frame++)
                    {
                        int draws = r.ReadInt32();
                        // Per-frame and per-draw bounds cap allocations from a bad file at 64
                        // draws, 128 vertices and 384 indices.
                        if (draws < 0 || draws > 64)
                        {
                            throw new InvalidDataException("Cutin draw bound");
                        }
                        timelines[item][frame] = new Quad[draws];
                        for (int draw = 0; draw < draws; draw++)
                        {
                            int group = r.ReadInt32(), image = r.ReadInt32();
                            int vertices = r.ReadInt32(), indices = r.ReadInt32();
                            if (vertices < 3 || vertices > 128 || indices < 3 || indices > 384)
                            {
                                throw new InvalidDataException("Cutin geometry bound");
                            }
                            // Each draw stores xy and then uv, each as vertices times two floats,
                            // followed by four tint floats and the index list, in that order.
                            Quad q = new Quad { group = group, image = image,
                                xy = Floats(r, vertices * 2), uv = Floats(r, vertices * 2) };
                            float[] tint = Floats(r, 4);
                            q.color = new Color(tint[0], tint[1], tint[2], tint[3]);
                            q.indices = new int[indices];
                            for (int i = 0; i < indices; i++) q.indices[i] = r.ReadInt32();
                            timelines[item][frame][draw] = q;
                        }
                    }
                }
                // Requiring the stream to end exactly here rejects a file whose layout does not
                // match this reader.
                if (r.BaseStream.Position != r.BaseStream.Length)
                {
                    throw new InvalidDataException("Cutin table trailing bytes");
                }
            }
        }

        /// <summary>
        /// Loads a cut-in texture by group and zero-padded index, so group 1 with index 3 gives
        /// group1_03.png; it decodes each file once and serves later calls from the cache.
        /// </summary>
        private static Texture2D Image(int group, int index)
        {
            string key = "group" + group + "_" + index.ToString("00") + ".png";
            Texture2D image;
            if (textures.TryGetValue(key, out image)) return image;
            // The 2 by 2 size is a placeholder; LoadImage resizes the texture to the file's
            // dimensions.
            image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(image, File.ReadAllBytes(Path.Combine(DraratixContent.Root,
                    "original_cutin/" + key))))
            {
                throw new InvalidDataException("Original cutin image");
            }
            image.name = "DraratixOriginal_" + key;
            // Clamp stops texels from the opposite edge bleeding in where UVs reach 0 or 1.
            image.wrapMode = TextureWrapMode.Clamp;
            textures.Add(key, image);
            return image;
        }

        private void Awake() { pilot = GetComponent<DraratixPilot>(); }

        /// <summary>
        /// Every condition must hold: the pilot's body has authority and is alive, the first local
        /// user controls and views it, no UI has focus, and the game is not paused.
        /// </summary>
        private bool OwnLocal(out LocalUser u)
        {
            u = LocalUserManager.GetFirstLocalUser();
            return pilot != null && pilot.Body != null && pilot.Body.hasEffectiveAuthority &&
                pilot.Body.healthComponent != null && pilot.Body.healthComponent.alive &&
                u != null && u.cachedBody == pilot.Body && u.cameraRigController != null &&
                u.cameraRigController.targetBody == pilot.Body && !u.isUIFocused && Time.timeScale > 0f;
        }

        /// <summary>
        /// Starts a run and returns false, changing nothing, when OwnLocal fails; full and type
        /// together pick the variant.
        /// </summary>
        public bool Play(bool full, string type)
        {
            LocalUser user;
            if (!OwnLocal(out user)) return false;
            // Stopping first tears down any previous run, so a restart begins from a fresh canvas
            // and releases any camera it held.
            StopPresentation();
            Load();
            // Type F maps to 1, E to 2 and anything else to 0; that is doubled, plus 1 for a short
            // run, so type E with full false gives 5.
            variant = (type == "F" ? 1 : type == "E" ? 2 : 0) * 2 + (full ? 0 : 1);
            started = Time.time;
            Starts++;
            // The camera is taken only when no other override is active and no cutscene is
            // running; otherwise the overlay plays without a camera change and ownedRig stays
            // null.
            if (!user.cameraRigController.hasOverride && !user.cameraRigController.isCutscene)
            {
                ownedRig = user.cameraRigController;
                startState = ownedRig.currentCameraState;
                ownedRig.SetOverrideCam(this, 0.12f);
            }
            // Drawing frame 0 at once avoids a frame without overlay before the first LateUpdate.
            Draw(0);
            return true;
        }

        /// <summary>
        /// Creates the overlay canvas on demand as a child of this object; Expand matching against
        /// a 1920 by 1080 reference keeps the whole source area on screen at other aspect ratios.
        /// </summary>
        private void EnsureCanvas()
        {
            if (canvasGO != null) return;
            canvasGO = new GameObject("Draratix original awakening cutin", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler));
            Canvas canvas = canvasGO.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 80;
            CanvasScaler scaler = canvasGO.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            canvasGO.transform.SetParent(transform, false);
        }

        /// <summary>
        /// Shows source frame f by assigning draws to pooled layers in draw order, so later draws
        /// render on top.
        /// </summary>
        private void Draw(int f)
        {
            EnsureCanvas();
            Quad[] quads = timelines[variant][f];
            while (layers.Count < quads.Length)
            {
                GameObject go = new GameObject("Original LMB quad " + layers.Count, typeof(RectTransform),
                    typeof(CanvasRenderer));
                go.transform.SetParent(canvasGO.transform, false);
                DraratixCutinQuad quad = go.AddComponent<DraratixCutinQuad>();
                quad.raycastTarget = false;
                // Bottom-left anchors and pivot with a 1920 by 1080 size make local mesh
                // coordinates equal canvas reference units.
                quad.rectTransform.anchorMin = quad.rectTransform.anchorMax = Vector2.zero;
                quad.rectTransform.pivot = Vector2.zero;
                quad.rectTransform.anchoredPosition = Vector2.zero;
                quad.rectTransform.sizeDelta = new Vector2(1920f, 1080f);
                layers.Add(quad);
            }
            // Cleared before the loop, so the flag reflects only this frame's draws.
            PortraitVisible = false;
            for (int i = 0; i < layers.Count; i++)
            {
                layers[i].gameObject.SetActive(i < quads.Length);
                if (i < quads.Length)
                {
                    Quad q = quads[i];
                    layers[i].Set(Image(q.group, q.image), q.xy, q.uv, q.indices, q.color);
                    PortraitVisible |= q.group == 1 && q.image == 1 && q.color.a > 0f;
                }
            }
            CurrentSourceFrame = f;
            RenderedFrames++;
        }

        private void LateUpdate()
        {
            if (!Active)
            {
                // Cleans up once when the window has elapsed; idle instances skip the cleanup.
                if (started >= 0f) StopPresentation();
                return;
            }
            LocalUser user;
            if (!OwnLocal(out user)) { StopPresentation(); return; }
            // Ends the run if the rig gave its override to another provider or the local user
            // moved to a different rig.
            if (ownedRig != null && (!ownedRig.IsOverrideCam(this) || user.cameraRigController != ownedRig))
            {
                StopPresentation();
                return;
            }
            // Elapsed seconds times 60 gives the frame, so 0.5 seconds yields frame 30; the clamp
            // keeps the index within the 80 frames.
            Draw(Mathf.Clamp((int)((Time.time - started) * 60f), 0, 79));
        }

        public void GetCameraState(CameraRigController rig, ref CameraState state)
        {
            // Outside an owned run it returns the state captured in Play, so the rig blends back
            // toward where it began.
            if (!Active || rig != ownedRig || pilot.Visual == null) { state = startState; return; }
            Bounds bounds = pilot.Visual.PilotWorldBounds;
            Vector3 face = pilot.Body.characterDirection != null ? pilot.Body.characterDirection.forward : transform.forward;
            face.y = 0f;
            // A facing that is nearly vertical falls back to this transform's forward before
            // normalizing.
            if (face.sqrMagnitude < .01f) face = transform.forward;
            face.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, face);
            // Aims slightly above the middle of the pilot's bounds.
            Vector3 target = bounds.center + Vector3.up * bounds.size.y * .15f;
            float fov = startState.fov;
            // Fits 1.2 times the bounds height into the vertical field of view: a 2-unit-tall
            // pilot at fov 60 gives 1.2 divided by tan 30, about 2.08.
            float distance = bounds.size.y * .6f / Mathf.Tan(fov * Mathf.Deg2Rad * .5f);
            // Offsets the camera mostly in front of the pilot, a little to its right and above, so
            // it looks back at the pilot.
            Vector3 position = target + (face * .95f + right * .3f + Vector3.up * .12f).normalized * distance;
            RaycastHit hit;
            // If world geometry blocks the line of sight, the camera is placed 0.15 units from the
            // hit point, toward the target.
            if (Physics.Linecast(target, position, out hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                position = hit.point + (target - hit.point).normalized * .15f;
            }
            state = new CameraState { position = position, rotation = Util.QuaternionSafeLookRotation(target - position), fov = fov };
        }
        /// <summary>
        /// Look input is blocked during the framing, while movement input and the HUD stay allowed.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController rig) { return false; }
        public bool IsUserControlAllowed(CameraRigController rig) { return true; }
        public bool IsHudAllowed(CameraRigController rig) { return true; }

        /// <summary>
        /// Every step is guarded or resets to the idle values, so repeated calls leave the same
        /// state.
        /// </summary>
        public void StopPresentation()
        {
            started = -100f;
            PortraitVisible = false;
            // Releases the camera only if the rig still points to this instance, leaving another
            // provider's override alone.
            if (ownedRig != null && ownedRig.IsOverrideCam(this))
            {
                ownedRig.SetOverrideCam(null, .18f);
            }
            ownedRig = null;
            // Destroying the canvas also destroys its pooled layers, so the list is cleared to let
            // Draw rebuild them.
            if (canvasGO != null) Destroy(canvasGO);
            canvasGO = null;
            layers.Clear();
        }

        /// <summary>
        /// Disabling or destroying the component ends any run so the camera is not left overridden.
        /// </summary>
        private void OnDisable() { StopPresentation(); }
        private void OnDestroy() { StopPresentation(); }
    }

    /// <summary>
    /// Returns its argument after copying the 32-bit pattern through a struct whose float and uint
    /// fields overlap; NoInlining keeps the copy as a separate call.
    /// </summary>
    public static class OriginalSingleRound
    {
        [StructLayout(LayoutKind.Explicit)]
        private struct SingleStorage { [FieldOffset(0)] public float Value; [FieldOffset(0)] public uint Bits; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Store(float value)
        {
            SingleStorage storage = new SingleStorage { Value = value };
            SingleStorage result = default(SingleStorage);
            result.Bits = storage.Bits;
            return result.Value;
        }
    }
}
