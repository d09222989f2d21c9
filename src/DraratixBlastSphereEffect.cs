/*
 * Loads one sphere mesh and checks it, then builds three additively blended shells from copies of
 * that mesh, parented to this object. Each frame, every shell's UVs are moved into one cell of an
 * 8×8 texture atlas, and the shell is scaled, spun and faded. Initialize must run before Tick does
 * anything, and LateUpdate repeats Tick on every frame after that. Public counters and maxima
 * record the results of each frame for later inspection.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvsaVel.Stage3Preview
{
    /* Source blast sphere: 623 vertices, radius five Unity units. */
    public static class DraratixBlastSphereAssets
    {
        public const uint MeshKey=848139320;
        public static DraratixCombatAssets.Geometry Geometry;
        public static void Load()
        {
            // The geometry is cached, so once a load has passed, later calls return at once.
            if(Geometry!=null)return;
            DraratixCombatAssets.Load();
            Geometry=DraratixCombatAssets.Meshes[MeshKey];
            var bounds=Geometry.mesh.bounds;
            // A sphere of radius 5 spans 10 units on every axis, so each bounds dimension must be
            // 10 within 0.001.
            if(Geometry.positions.Length!=623 ||
               Vector3.Distance(bounds.size,Vector3.one*10.0f)>0.001f)
                throw new System.InvalidOperationException("Source spherical blast geometry");
            // Every vertex must sit at radius 5, so scaling by radius/5 in Tick gives exactly the
            // requested world radius.
            foreach(var p in Geometry.positions)
                if(Mathf.Abs(p.magnitude-5.0f)>0.0001f)throw new System.InvalidOperationException("Source sphere radius");
        }
    }

    public sealed class DraratixBlastSphereVisual:MonoBehaviour
    {
        public const int Shells=3;
        public bool Ready;
        /// <summary>
        /// Frames counts Tick calls. VisibleFrames counts visible shells per Tick, so it can rise
        /// by up to three per Tick. LastAtlasFrame holds the cell of the last shell processed.
        /// </summary>
        public int Frames,VisibleFrames,LastAtlasFrame;
        /// <summary>
        /// These only ever latch or grow: AllCellsValid turns false once any UV leaves its cell,
        /// and the two maxima never decrease.
        /// </summary>
        public bool AllCellsValid=true;
        public float MaxAspectError;
        public float MaximumDiameter;
        private sealed class Shell
        {
            public Transform transform;public Mesh mesh;public Material material;
            public Renderer renderer;public Vector2[] uv;public Color[] colors;
        }
        private DraratixPilot pilot;
        private CharacterBody owner;
        private readonly Shell[] shells=new Shell[3];
        /// <summary>
        /// started is the Time.time at Initialize, radius is the target world radius and lifetime
        /// is the number of seconds before full fade-out.
        /// </summary>
        private float started,radius,lifetime;
        public uint SourceMesh{get{return DraratixBlastSphereAssets.MeshKey;}}
        public int SourceVertices{get{return DraratixBlastSphereAssets.Geometry.positions.Length;}}
        /// <summary>
        /// body must be non-null, because GetComponent is called on it directly.
        /// </summary>
        public void Initialize(CharacterBody body,float size,float duration)
        {
            owner=body;pilot=body.GetComponent<DraratixPilot>();
            radius=size;lifetime=duration;started=Time.time;
            DraratixBlastSphereAssets.Load();
            for(int i=0;i<3;i++)
            {
                Shell s=shells[i]=new Shell();
                var io=new GameObject("Original sphere blast shell "+i);
                io.transform.SetParent(transform,false);s.transform=io.transform;
                // Each shell gets its own copy because Tick rewrites uv and colors, and the shared
                // asset mesh must stay unchanged.
                s.mesh=Object.Instantiate(DraratixBlastSphereAssets.Geometry.mesh);
                s.uv=new Vector2[DraratixBlastSphereAssets.Geometry.uv.Length];
                s.colors=new Color[s.uv.Length];
                io.AddComponent<MeshFilter>().sharedMesh=s.mesh;
                s.material=DraratixMainEffectsAssets.Additive(0xfa9977ab);
                // Queues 3000, 3001 and 3002 make the shells draw in a fixed order from outer to
                // inner.
                s.material.renderQueue=3000+i;
                s.renderer=io.AddComponent<MeshRenderer>();
                s.renderer.sharedMaterial=s.material;
                s.renderer.shadowCastingMode=ShadowCastingMode.Off;
                s.renderer.receiveShadows=false;
            }
            // Ready is set first because Tick returns early without it. The immediate Tick sets
            // scale and UVs before the first render, instead of showing the raw diameter-10 mesh.
            Ready=true;Tick();
        }
        public void SetRadius(float value){radius=value;}
        public void Tick()
        {
            if(!Ready)return;
            float age=Mathf.Max(0.0f,Time.time-started);
            // Grows from 0.25 to full size over 0.12 s with smoothing. For example, at age 0.06
            // the value of t is 0.5, which gives 0.625.
            float growth=Mathf.SmoothStep(0.25f,1.0f,Mathf.Clamp01(age/0.12f));
            var source=DraratixBlastSphereAssets.Geometry.uv;
            for(int pass=0;pass<3;pass++)
            {
                var s=shells[pass];
                // The atlas advances 60 cells per second, and each shell leads the previous one by
                // 3 cells; at the end it holds cell 63. At age 0.1, shell 0 uses cell 6 and shell
                // 2 uses cell 12.
                int atlasFrame=Mathf.Clamp((int)(age*60.0f)+pass*3,0,63);
                // Rows count from the top, so V is flipped. Cell 12 is column 4, row 1, which
                // gives minU 0.5 and minV 0.75.
                float minU=(atlasFrame%8)*0.125f;float minV=(7-atlasFrame/8)*0.125f;
                for(int v=0;v<s.uv.Length;v++)
                {
                    // Source UVs are clamped to 0–1, so the scaled UV cannot leave its 0.125 cell.
                    float u=Mathf.Clamp01(source[v].x);float w=Mathf.Clamp01(source[v].y);
                    s.uv[v]=new Vector2(minU+u*0.125f,minV+w*0.125f);
                    AllCellsValid&=s.uv[v].x>=minU-1e-5f&&s.uv[v].x<=minU+0.12501f&&
                        s.uv[v].y>=minV-1e-5f&&s.uv[v].y<=minV+0.12501f;
                }
                s.mesh.uv=s.uv;
                // The outer shell is full size and the inner ones are 78% and 55% of it.
                float weight=pass==0?1.0f:(pass==1?0.78f:0.55f);
                s.transform.localPosition=Vector3.zero;
                // Each shell has a fixed tilt plus a yaw that spins at 16°/s, with adjacent shells
                // turning in opposite directions.
                s.transform.localRotation=Quaternion.Euler(pass*31,age*16*(pass%2==0?1:-1)+pass*73,pass*19);
                // For radius 10, full growth and pass 1, the scale is 2 × 0.78 = 1.56, which gives
                // a diameter of 15.6.
                float size=(radius/5.0f)*growth*weight;s.transform.localScale=Vector3.one*size;
                MaximumDiameter=Mathf.Max(MaximumDiameter,10.0f*size);
                MaxAspectError=Mathf.Max(MaxAspectError,Mathf.Abs(s.transform.localScale.x-s.transform.localScale.y)+
                    Mathf.Abs(s.transform.localScale.y-s.transform.localScale.z));
                // Alpha fades in over 0.04 s and out over the last 0.16 s of lifetime, and stays 0
                // after that. Tick does not destroy anything.
                float fadeIn=Mathf.Clamp01(age/0.04f),fadeOut=Mathf.Clamp01((lifetime-age)/0.16f);
                var c=new Color(1.0f,1.0f,1.0f,fadeIn*fadeOut*(pass==0?0.85f:0.65f));
                for(int v=0;v<s.colors.Length;v++)s.colors[v]=c;s.mesh.colors=s.colors;
                // isVisible reflects the previous render, not the one this Tick prepares.
                if(s.renderer.isVisible)VisibleFrames++;
                LastAtlasFrame=atlasFrame;
            }
            Frames++;
        }
        /// <summary>
        /// Initialize has already called Tick once, so the first frame can advance the counters
        /// twice.
        /// </summary>
        private void LateUpdate(){if(Ready)Tick();}
        /// <summary>
        /// Returns true only when every shell, after scaling, is thicker than 0.01 on all axes and
        /// equal across axes within 0.001, meaning it still renders as a sphere.
        /// </summary>
        public bool HasThreeDimensionalBounds()
        {
            if(!Ready)return false;
            foreach(var s in shells)
            {
                Vector3 bounds=s.mesh.bounds.size;
                Vector3 scale=s.transform.localScale;
                Vector3 rendered=Vector3.Scale(bounds,scale);
                if(rendered.x<=0.01f||rendered.y<=0.01f||rendered.z<=0.01f||
                   Mathf.Abs(rendered.x-rendered.y)>0.001f||Mathf.Abs(rendered.y-rendered.z)>0.001f)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Clearing Ready stops further Ticks. Each shell's mesh copy and material are destroyed
        /// here, while its child GameObject goes away with this object.
        /// </summary>
        private void OnDestroy()
        {
            Ready=false;
            foreach(var s in shells)if(s!=null)
            {
                if(s.mesh!=null)Object.Destroy(s.mesh);
                if(s.material!=null)Object.Destroy(s.material);
            }
        }
    }
}
