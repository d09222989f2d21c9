/*
 * Replays a prebuilt cut-in as screen-space UI and can frame the camera on the pilot while it
 * plays. A binary table holds six variants of 80 frames each, and each frame lists up to 64
 * textured polygons on a 1920×1080 canvas. DraratixCutinQuad submits one polygon as UI triangles.
 * Play checks local ownership, picks the variant and takes the camera override when it is free.
 * LateUpdate then draws the frame matching the elapsed time at 60 fps. StopPresentation releases
 * the camera and destroys the canvas. The timeline and its textures are cached statically across
 * instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    /// <summary>Original geometry/UV/alpha submitted directly as UI triangles; Color.white means tint multiplier one, not a baked flash.</summary>
    public sealed class DraratixCutinQuad : MaskableGraphic
    {
        /// <summary>
        /// When Image is null, mainTexture falls back to white, so only the tint shows.
        /// </summary>
        public Texture Image;
        public float[] XY, UV;
        public int[] Triangles;
        public Color Tint;
        public override Texture mainTexture => Image ? Image : Texture2D.whiteTexture;
        public void Set(Texture image, float[] xy, float[] uv, int[] triangles, Color tint)
        { Image = image; XY = xy; UV = uv; Triangles = triangles; Tint = tint; SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// XY and UV are interleaved pairs. Y and V are flipped against the top-left source space,
        /// so source point (100, 80) lands at UI (100, 1000).
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear(); if (XY == null) return;
            for (int i=0;i<XY.Length/2;i++) helper.AddVert(new Vector3(XY[i*2], 1080f-XY[i*2+1],0f),Tint,new Vector2(UV[i*2],1f-UV[i*2+1]));
            // Indices are read in groups of three and refer to vertices in the order they were
            // added above.
            for(int i=0;i<Triangles.Length;i+=3)helper.AddTriangle(Triangles[i],Triangles[i+1],Triangles[i+2]);
        }
    }

    [DefaultExecutionOrder(11000)]
    public sealed class DraratixAwakeningPresentation : MonoBehaviour, ICameraStateProvider
    {
        /// <summary>
        /// One draw: group and image choose the PNG, color is the tint and indices form a triangle
        /// list.
        /// </summary>
        sealed class Quad { public int group, image; public float[] xy, uv; public Color color; public int[] indices; }
        /// <summary>
        /// Indexed as [variant][frame][draw]; filled once by Load.
        /// </summary>
        static Quad[][][] timelines;
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        DraratixPilot pilot; readonly List<DraratixCutinQuad> layers = new List<DraratixCutinQuad>();
        GameObject canvasGO; CameraRigController ownedRig; CameraState startState;
        float started = -100f; int variant;
        /// <summary>
        /// Lasts 80 frames at 60 fps, about 1.33 s. A value of -100 marks idle.
        /// </summary>
        public bool Active => started >= 0f && Time.time - started < 80f/60f;
        public int Starts, RenderedFrames, CurrentSourceFrame; public bool PortraitVisible; public bool CameraOwned => ownedRig && ownedRig.IsOverrideCam(this);
        static float[] Floats(BinaryReader r,int n){var a=new float[n];for(int i=0;i<n;i++)a[i]=r.ReadSingle();return a;}
        static void Load()
        {
            if(timelines!=null)return;
            using(var f=System.IO.File.OpenRead(Path.Combine(DraratixContent.Root,"original_cutin/original_cutin_timeline.bin")))using(var r=new BinaryReader(f))
            {
                // Any header mismatch, any count outside its bounds or any trailing bytes throws
                // InvalidDataException.
                if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWCUT002"||r.ReadInt32()!=6||r.ReadInt32()!=80||r.ReadInt32()!=1920||r.ReadInt32()!=1080)throw new InvalidDataException("Original cutin table");
                timelines=new Quad[6][][]; for(int t=0;t<6;t++){ timelines[t]=new Quad[80][];for(int fr=0;fr<80;fr++){int n=r.ReadInt32();if(n<0||n>64)throw new InvalidDataException("Cutin draw bound");timelines[t][fr]=new Quad[n];
                    // Each record holds group, image, vertex count and index count, then 2v XY
                    // floats, 2v UV floats, four RGBA floats and the index ints.
                    for(int q=0;q<n;q++){int g=r.ReadInt32(),im=r.ReadInt32(),v=r.ReadInt32(),i=r.ReadInt32();if(v<3||v>128||i<3||i>384)throw new InvalidDataException("Cutin geometry bound");var z=new Quad{group=g,image=im,xy=Floats(r,v*2),uv=Floats(r,v*2)};var c=Floats(r,4);z.color=new Color(c[0],c[1],c[2],c[3]);z.indices=new int[i];for(int j=0;j<i;j++)z.indices[j]=r.ReadInt32();timelines[t][fr][q]=z;}}}
                if(f.Position!=f.Length)throw new InvalidDataException("Cutin table trailing bytes");
            }
        }
        static Texture2D Image(int group,int index)
        {
            // Group 1, index 1 resolves to "group1_01.png". Each decoded texture is cached under
            // that name.
            string name="group"+group+"_"+index.ToString("00")+".png"; Texture2D t; if(textures.TryGetValue(name,out t))return t;
            t=new Texture2D(2,2,TextureFormat.RGBA32,false); if(!ImageConversion.LoadImage(t,System.IO.File.ReadAllBytes(Path.Combine(DraratixContent.Root,"original_cutin/"+name)),false))throw new InvalidDataException("Original cutin image");
            t.name="DraratixOriginal_"+name; t.wrapMode=TextureWrapMode.Clamp; textures.Add(name,t); return t;
        }
        void Awake(){pilot=GetComponent<DraratixPilot>();}
        /// <summary>
        /// Plays only for the living, locally authoritative body that the first local user's camera
        /// targets, with no UI focus and time not paused.
        /// </summary>
        bool OwnLocal(out LocalUser u){u=LocalUserManager.GetFirstLocalUser();return pilot!=null&&pilot.Body!=null&&pilot.Body.hasEffectiveAuthority&&pilot.Body.healthComponent!=null&&pilot.Body.healthComponent.alive&&u!=null&&u.cachedBody==pilot.Body&&u.cameraRigController!=null&&u.cameraRigController.targetBody==pilot.Body&&!u.isUIFocused&&Time.timeScale>0f;}
        public bool Play(bool full,string type)
        {
            // Variant is typeIndex*2 plus 1 for a partial cut-in: full "F" gives 2, partial "E"
            // gives 5. Stopping first means a new call restarts from frame 0.
            LocalUser u; if(!OwnLocal(out u))return false; StopPresentation(); Load(); variant=(type=="F"?1:type=="E"?2:0)*2+(full?0:1); started=Time.time; Starts++;
            // The camera is taken only if no other override or cutscene holds it. Otherwise the
            // overlay plays without it and ownedRig stays null.
            if(!u.cameraRigController.hasOverride && !u.cameraRigController.isCutscene){ownedRig=u.cameraRigController; startState=ownedRig.currentCameraState; ownedRig.SetOverrideCam(this,.12f);} Draw(0); return true;
        }
        void EnsureCanvas()
        {
            // Canvas scales from a 1920×1080 reference with Expand and is parented here, so it is
            // destroyed with this object.
            if(canvasGO)return; canvasGO=new GameObject("Draratix original awakening cutin",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler)); var c=canvasGO.GetComponent<Canvas>(); c.renderMode=RenderMode.ScreenSpaceOverlay; c.sortingOrder=80; var s=canvasGO.GetComponent<CanvasScaler>(); s.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; s.referenceResolution=new Vector2(1920f,1080f); s.screenMatchMode=CanvasScaler.ScreenMatchMode.Expand; canvasGO.transform.SetParent(transform,false);
        }
        void Draw(int f)
        {
            // Layers only grow. Each is a full-reference rect pinned bottom-left, so the quad
            // coordinates map directly.
            EnsureCanvas(); var src=timelines[variant][f]; while(layers.Count<src.Length){var go=new GameObject("Original LMB quad "+layers.Count,typeof(RectTransform),typeof(CanvasRenderer));go.transform.SetParent(canvasGO.transform,false);var g=go.AddComponent<DraratixCutinQuad>();g.raycastTarget=false;g.rectTransform.anchorMin=g.rectTransform.anchorMax=Vector2.zero;g.rectTransform.pivot=Vector2.zero;g.rectTransform.anchoredPosition=Vector2.zero;g.rectTransform.sizeDelta=new Vector2(1920f,1080f);layers.Add(g);}
            // Surplus layers are hidden. PortraitVisible is true when group 1, image 1 draws with
            // nonzero alpha.
            PortraitVisible=false;for(int i=0;i<layers.Count;i++){layers[i].gameObject.SetActive(i<src.Length);if(i<src.Length){var q=src[i];layers[i].Set(Image(q.group,q.image),q.xy,q.uv,q.indices,q.color);PortraitVisible|=q.group==1&&q.image==1&&q.color.a>0f;}}
            CurrentSourceFrame=f;RenderedFrames++;
        }
        void LateUpdate()
        {
            if(!Active){if(started>=0f)StopPresentation();return;} LocalUser u; if(!OwnLocal(out u)){StopPresentation();return;}
            // Stops if another provider took the override or the user's rig changed. At 0.5 s
            // elapsed it draws frame 30, and the index is clamped to 79.
            if(ownedRig && (!ownedRig.IsOverrideCam(this) || u.cameraRigController!=ownedRig)){StopPresentation();return;} Draw(Mathf.Clamp((int)((Time.time-started)*60f),0,79));
        }
        public void GetCameraState(CameraRigController rig,ref CameraState state)
        {
            // Distance fits 60% of the pilot bounds height into half the FOV: a height of 2 at a
            // 60° FOV gives 1.2/tan 30° ≈ 2.08.
            if(!Active||rig!=ownedRig||pilot.Visual==null){state=startState;return;} var b=pilot.Visual.PilotWorldBounds;var fwd=pilot.Body.characterDirection?pilot.Body.characterDirection.forward:transform.forward;fwd.y=0f;if(fwd.sqrMagnitude<.01f)fwd=transform.forward;fwd.Normalize();var right=Vector3.Cross(Vector3.up,fwd);var center=b.center+Vector3.up*b.size.y*.15f;float fov=startState.fov, distance=b.size.y*.6f/Mathf.Tan(fov*Mathf.Deg2Rad*.5f); var pos=center+(fwd*.95f+right*.30f+Vector3.up*.12f).normalized*distance;RaycastHit hit;
            // If world geometry blocks the line, the camera moves to the hit point, pulled 0.15
            // toward the center.
            if(Physics.Linecast(center,pos,out hit,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){pos=hit.point;pos=pos+(center-hit.point).normalized*.15f;}state=new CameraState{position=pos,rotation=Util.QuaternionSafeLookRotation(center-pos),fov=fov};
        }
        public bool IsUserLookAllowed(CameraRigController rig)=>false;public bool IsUserControlAllowed(CameraRigController rig)=>true;public bool IsHudAllowed(CameraRigController rig)=>true;
        /// <summary>
        /// Safe to call repeatedly. The override is released with a 0.18 s blend only while it is
        /// still this provider's.
        /// </summary>
        public void StopPresentation(){started=-100f;PortraitVisible=false;if(ownedRig&&ownedRig.IsOverrideCam(this))ownedRig.SetOverrideCam(null,.18f);ownedRig=null;if(canvasGO)Destroy(canvasGO);canvasGO=null;layers.Clear();}
        void OnDisable()=>StopPresentation();void OnDestroy()=>StopPresentation();
    }
}
