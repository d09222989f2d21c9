/*
 * Shows short-lived hit flashes for keys accepted by DraratixMainHitAssets.IsMain, built from 14
 * layers that take their size, colour and lifetime from the loaded main hit nodes. Play first
 * hands the hit to DraratixOriginalParticleEffects when that component exists, and takes an idle
 * entry from a fixed pool of 64 pulses only if that fails. Start must run before Play does
 * anything, because Ready depends on the materials it builds. LateUpdate redraws each active pulse
 * every frame and retires it after half a second, or as soon as the pilot's body is missing or
 * dead; the public counters record usage and the largest scale and colour mismatch seen.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace EvsaVel.Stage3Preview
{
[DefaultExecutionOrder(10545)]
public sealed class DraratixMainHitEffects : MonoBehaviour
{
    sealed class Pulse {public GameObject root;public Transform[] layers;public Renderer[] renderers;public Vector3 origin,normal;public Quaternion basis;public float started;public bool active;public MaterialPropertyBlock block=new MaterialPropertyBlock();}
    readonly Pulse[] pool=new Pulse[64];
    Material[] materials;Mesh quad;
    DraratixPilot pilot;
    public int Pulses,Dropped,CreatedParticles,ReusedPulses,CurveSamples,RenderedFrames,CameraVisibleFrames,SparkVisibleFrames,SourceNodeMask;
    public bool Ready=>materials!=null;
    public int ActiveCount{get{int n=0;foreach(var p in pool) if(p!=null&&p.active)n++;return n;}}
    public Vector3 LastPosition,LastNormal;
    public uint LastKey;
    public float LastAge,MaxScaleError,MaxColorError;
    /// <summary>
    /// Layers 0 to 3 each use their own node, and layers 4 to 13 all share node 5, giving ten spark
    /// layers.
    /// </summary>
    public static int SourceNode(int i)=>i<4?i:5;
    void Awake(){pilot=GetComponent<DraratixPilot>();}
    void Start()
    {
        DraratixMainHitAssets.Load();
        quad=new Mesh{name="Host quad for original main hit type1"};
        quad.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)};
        quad.uv=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one};
        quad.triangles=new[]{0,1,2,1,3,2};quad.RecalculateBounds();
        materials=new Material[5];
        // Five materials: one for each of nodes 0 to 3, and one shared by every node-5 layer,
        // matching the material index chosen in Play.
        for(int i=0;i<5;i++) materials[i]=DraratixMainEffectsAssets.Additive(DraratixMainHitAssets.Nodes[i<4?i:5].texture);
        for(int i=0;i<pool.Length;i++)pool[i]=new Pulse();
    }
    public void Play(Vector3 position,Vector3 incoming,Vector3 normal,uint key)
    {
        if(!Ready||!DraratixMainHitAssets.IsMain(key))return;
        var particles=GetComponent<DraratixOriginalParticleEffects>();
        // A successful particle play still counts as a pulse and updates the Last fields, but it
        // uses no pool entry and stores the raw normal in LastNormal.
        if(particles!=null&&particles.Play(5,position,normal.sqrMagnitude>0.001f?normal:-incoming)){Pulses++;LastPosition=position;LastNormal=normal;LastKey=key;return;}
        // Takes the first idle pulse; when all 64 are busy, the hit is counted in Dropped and not
        // shown.
        Pulse p=null;foreach(var q in pool)if(!q.active){p=q;break;}
        if(p==null){Dropped++;return;}
        // The 14-child hierarchy is built only the first time a pool entry is used, and is reused
        // afterwards.
        if(p.root==null)
        {
            p.root=new GameObject("OriginalMainHit_C3EACEA6");p.layers=new Transform[14];p.renderers=new Renderer[14];
            for(int i=0;i<14;i++)
            {
                int source=SourceNode(i);
                var child=new GameObject("SourceHitNode_"+source+"_"+i);child.transform.SetParent(p.root.transform,false);
                // Only the first two layers draw the node's own mesh; the rest draw the shared
                // quad built in Start.
                child.AddComponent<MeshFilter>().sharedMesh=i<2?DraratixCombatAssets.Meshes[DraratixMainHitAssets.Nodes[source].mesh].mesh:quad;
                var renderer=child.AddComponent<MeshRenderer>();renderer.sharedMaterial=materials[i<4?i:4];
                renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;
                p.layers[i]=child.transform;p.renderers[i]=renderer;CreatedParticles++;
            }
        } else ReusedPulses++;
        p.origin=position;p.normal=normal.sqrMagnitude>.001f?normal.normalized:-incoming.normalized;
        // When both the normal and the incoming direction are near zero, normalizing gives a zero
        // vector, so the normal falls back to world up.
        if(p.normal.sqrMagnitude<.001f)p.normal=Vector3.up;p.basis=Util.QuaternionSafeLookRotation(p.normal);
        p.started=Time.time;p.active=true;p.root.transform.position=position;p.root.SetActive(true);
        // Drawing at age 0 straight away places the layers before the first render instead of
        // waiting for LateUpdate.
        LastPosition=position;LastNormal=p.normal;LastKey=key;LastAge=0;Pulses++;Draw(p,0);
    }
    /// <summary>
    /// Poses every layer for the given age; a layer is hidden once age reaches its node's life
    /// divided by 60, so a life of 30 hides it at 0.5 s.
    /// </summary>
    void Draw(Pulse p,float age)
    {
        var user=LocalUserManager.GetFirstLocalUser();var camera=user==null||user.cameraRigController==null?Camera.main:user.cameraRigController.sceneCam;
        float scale=DraratixProjectileRules.WorldScale;
        for(int i=0;i<14;i++)
        {
            int source=SourceNode(i);var n=DraratixMainHitAssets.Nodes[source];
            bool alive=age<n.life/60f;p.renderers[i].enabled=alive;
            if(!alive)continue;
            // percent is the age as a percentage of life: age 0.25 s with life 30 gives 0.25*6000/30
            // = 50.
            float percent=age*6000f/n.life;Vector3 scaleValue=n.Scale(percent)*scale;Vector3 local=n.position;
            Quaternion rotation=p.basis*Quaternion.Euler(-n.rotation.x*Mathf.Rad2Deg,-n.rotation.y*Mathf.Rad2Deg,n.rotation.z*Mathf.Rad2Deg);
            if(source==5){
                // Spark layers are spread around the normal in 36-degree steps (layer 4 at 0,
                // layer 13 at 324 degrees). They move outward at 3 units per second before world
                // scaling, along a direction tilted toward the normal by the 0.35 forward part.
                float azimuth=(i-4)*Mathf.PI*.2f;
                Vector3 direction=new Vector3(Mathf.Cos(azimuth),Mathf.Sin(azimuth),.35f).normalized;
                local+=direction*(age*3f);
                rotation=(camera==null?p.basis:camera.transform.rotation)*Quaternion.Euler(0,0,azimuth*Mathf.Rad2Deg);
            } else if(n.kind==1 && camera!=null) rotation=camera.transform.rotation;
            // The small offset along the normal keeps the layers just in front of the hit point.
            var t=p.layers[i];t.SetPositionAndRotation(p.origin+p.normal*.004f+p.basis*local*scale,rotation);t.localScale=scaleValue;
            Color c=DraratixMainColor.Display(n.Color(percent));p.block.SetColor("_Color",c);p.block.SetColor("_TintColor",c);p.renderers[i].SetPropertyBlock(p.block);
            // The two Max fields compare what was written with what the transform and property
            // block read back. Seven samples are counted per layer: three for scale and four for
            // colour.
            MaxScaleError=Mathf.Max(MaxScaleError,Vector3.Distance(t.localScale,scaleValue));
            p.renderers[i].GetPropertyBlock(p.block);Color displayed=p.block.GetColor("_Color");MaxColorError=Mathf.Max(MaxColorError,Mathf.Abs(displayed.r-c.r)+Mathf.Abs(displayed.g-c.g)+Mathf.Abs(displayed.b-c.b)+Mathf.Abs(displayed.a-c.a));
            CurveSamples+=7;SourceNodeMask|=1<<source;
            if(p.renderers[i].isVisible){CameraVisibleFrames++;if(source==5)SparkVisibleFrames++;}
        }
        RenderedFrames++;
    }
    void LateUpdate()
    {
        if(!Ready)return;
        bool owner=pilot!=null&&pilot.Body!=null&&pilot.Body.healthComponent!=null&&pilot.Body.healthComponent.alive;
        foreach(var p in pool) if(p.active)
        {
            float age=Time.time-p.started;LastAge=age;
            // Pulses end at 0.5 s whatever the node lives are, and all of them end together when
            // the owner is not alive.
            if(!owner||age>=.5f){p.active=false;p.root.SetActive(false);continue;}
            Draw(p,age);
        }
    }
    public void Clear(){foreach(var p in pool)if(p!=null){p.active=false;if(p.root!=null)p.root.SetActive(false);}}
    void OnDisable(){Clear();}
    /// <summary>
    /// Destroys the pooled objects, along with the materials and the mesh made in Start.
    /// </summary>
    void OnDestroy(){Clear();foreach(var p in pool)if(p!=null&&p.root!=null)Destroy(p.root);if(materials!=null)foreach(var m in materials)Destroy(m);if(quad!=null)Destroy(quad);}
}
}
