/*
 * Plays missile launch and impact effects for a pilot. It uses DraratixOriginalParticleEffects
 * when that component exists and accepts the play, and otherwise falls back to pooled quad pulses
 * (32 launch, 64 impact). Start builds the pools once the effect assets are loaded, and Ready
 * holds off Launch and Impact until then. LateUpdate ages each active pulse and hides it after
 * 0.25 s for launches or about 1.067 s for impacts, or at once when the pilot's body is missing or
 * dead. It redraws the rest through Draw, and the public counters and Last fields record what was
 * played and drawn.
 */
using System;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    [DefaultExecutionOrder(10546)]
    public sealed class DraratixMissileEffects : MonoBehaviour
    {
        private DraratixPilot pilot;
        private readonly Pulse[] launches = new Pulse[32];
        private readonly Pulse[] hits = new Pulse[64];
        public int Launches, Impacts, Dropped, CurveSamples, LaunchNodeMask, HitNodeMask, CameraVisibleFrames, CreatedLayers, ReuseCount, FlightStarts, FlightFrames, FlightVisibleFrames;
        public uint LastShot, LastHitShot;
        public Vector3 LastLaunch, LastHit;
        public int LastPrimaryCell = -1, LastSecondaryCell = -1;
        public float LastAge, MaximumHitLayerDimension;
        public bool Ready;
        public int ActiveCount
        {
            get
            {
                int n = 0;
                foreach (Pulse p in launches) if (p != null && p.active) n++;
                foreach (Pulse p in hits) if (p != null && p.active) n++;
                return n;
            }
        }
        /// <summary>
        /// Maps a layer index to the asset node it animates: launch layer 0 uses node 0 and launch
        /// layers 1 to 5 all use node 2. Impact layers 0, 1 and 2 use nodes 2, 4 and 5.
        /// </summary>
        public int SourceNode(bool hit, int i)
        {
            if (!hit) return i == 0 ? 0 : 2;
            switch (i) { case 0: return 2; case 1: return 4; default: return 5; }
        }
        void Awake(){pilot=GetComponent<DraratixPilot>();}
        void Start()
        {
            DraratixMissileEffectAssets.Load();
            for (int i=0;i<launches.Length;i++) launches[i]=Create(false);
            for (int i=0;i<hits.Length;i++) hits[i]=Create(true);
            Ready=true;
        }
        private Pulse Create(bool hit)
        {
            Pulse p=new Pulse{hit=hit,root=new GameObject(hit?"OriginalMissileImpact_DAF1FFE7":"OriginalMissileLaunch_57BBB94D")};
            int n=hit?3:6; p.layers=new Transform[n]; p.renderers=new Renderer[n];
            if(hit){p.atlasMeshes=new Mesh[2]; p.atlasUV=new[]{new Vector2[4],new Vector2[4]};}
            for(int i=0;i<n;i++)
            {
                int source=SourceNode(hit,i); var node=(hit?DraratixMissileEffectAssets.Hit:DraratixMissileEffectAssets.Launch)[source];
                var go=new GameObject("SourceMissileNode_"+source+"_"+i); go.transform.SetParent(p.root.transform,false);
                // The first two impact layers get their own copy of the quad because Draw rewrites
                // their UVs every frame. Writing those UVs on the shared quad would change every
                // other layer using it.
                var mf=go.AddComponent<MeshFilter>(); if(hit&&i<2){p.atlasMeshes[i]=UnityEngine.Object.Instantiate(DraratixMissileEffectAssets.Quad);mf.sharedMesh=p.atlasMeshes[i];} else mf.sharedMesh=DraratixMissileEffectAssets.Quad;
                var mr=go.AddComponent<MeshRenderer>(); mr.sharedMaterial=DraratixMissileEffectAssets.Materials[node.texture]; mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows=false;
                p.layers[i]=go.transform; p.renderers[i]=mr; CreatedLayers++;
            }
            p.root.SetActive(false); return p;
        }
        public bool Launch(Vector3 origin,Vector3 direction,uint shot)
        {
            // Launches is counted as soon as the shot has a visual, even when the native system
            // plays it instead of the pool.
            if (!Ready || DraratixMissileEffectAssets.Visual(shot)==0) return false; LastShot=shot;LastLaunch=origin; Launches++;
            var native=GetComponent<DraratixOriginalParticleEffects>();
            if(native!=null && native.Play(2,origin,direction)) return true;
            return Play(launches,origin,direction);
        }
        public bool Impact(Vector3 position,Vector3 normal,uint shot)
        {
            uint v=DraratixMissileEffectAssets.Visual(shot); if(!Ready||v==0) return false;
            // This visual id is reported as handled without spawning anything or updating the
            // impact fields.
            if (v==36042710u) return true;
            LastHitShot=shot;LastHit=position;Impacts++;
            var native=GetComponent<DraratixOriginalParticleEffects>();
            if(native!=null && native.Play(3,position,normal)) return true;
            return Play(hits,position,normal);
        }
        private bool Play(Pulse[] pool,Vector3 position,Vector3 direction)
        {
            Pulse p=null; foreach(var c in pool) if(!c.active){p=c;break;}
            // A full pool drops the effect but still returns true, so callers see it as handled;
            // only Dropped records the loss.
            if(p==null){Dropped++;return true;} ReuseCount++;
            // A near-zero direction falls back to world up so the look rotation is defined.
            p.origin=position;p.basis=Util.QuaternionSafeLookRotation(direction.sqrMagnitude>1e-5f?direction:Vector3.up);
            // Drawing at age 0 here poses the layers before the first LateUpdate reaches them.
            p.started=Time.time;p.active=true;p.root.SetActive(true);Draw(p,0); return true;
        }
        private void Draw(Pulse p,float age)
        {
            float persistedAsset=DraratixProjectileRules.WorldScale;
            var camera=DraratixMissileEffectAssets.Camera(); var set=p.hit?DraratixMissileEffectAssets.Hit:DraratixMissileEffectAssets.Launch;
            for(int i=0;i<p.layers.Length;i++)
            {
                // node.life is in 60ths of a second, so a node with life 30 is shown for the first
                // 0.5 s of the pulse.
                int source=SourceNode(p.hit,i); var node=set[source]; bool vis=age<node.life/60f;
                p.renderers[i].enabled=vis;
                if(vis)
                {
                    // Maps age onto 0 to 100 over the node's life: with life 30 and age 0.25 s,
                    // persisted is 50.
                    float persisted=age*6000f/node.life;
                    var position=DraratixMissileEffectAssets.Position(node,persisted); var scale=node.Scale(persisted); float angle=0;
                    if(!p.hit&&i>0)
                    {
                        // Launch layers 1 to 5 are spread evenly around a circle using
                        // Launch[1].count. They drift outward at 2 units per second in the basis
                        // plane before world scaling.
                        float a=(i-1)*Mathf.PI*2/DraratixMissileEffectAssets.Launch[1].count;
                        angle=a*Mathf.Rad2Deg;
                        position+=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0)*age*2f;
                    }
                    scale*=persistedAsset; scale.z=persistedAsset;
                    if(p.hit) MaximumHitLayerDimension=Mathf.Max(MaximumHitLayerDimension,Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y)));
                    // Offsets are scaled by WorldScale and turned by the pulse basis. The layer
                    // faces the camera when one is found, and otherwise the basis.
                    p.layers[i].SetPositionAndRotation(p.origin+p.basis*position*persistedAsset,(camera==null?p.basis:camera.transform.rotation)*DraratixMissileEffectAssets.Rotation(node,persisted)*Quaternion.AngleAxis(angle,Vector3.forward));
                    p.layers[i].localScale=scale;
                    // The primary atlas is a 64-cell 8x8 timeline; the secondary one uses 32 cells.
                    int source_cell=p.hit&&source!=5?Mathf.Clamp((int)(age*60f),0,source==2?63:31):-1;
                    DraratixMissileEffectAssets.Tint(p.renderers[i],p.block,node,persisted,-1);
                    if(source_cell>=0)
                    {
                        // Row 0 sits at the top of the atlas: cell 10 gives u 0.25 and v 0.75.
                        float u=(source_cell%8)*.125f,v=(7-source_cell/8)*.125f;
                        var uv=p.atlasUV[i]; uv[0]=new Vector2(u,v);uv[1]=new Vector2(u+.125f,v);uv[2]=new Vector2(u,v+.125f);uv[3]=new Vector2(u+.125f,v+.125f);
                        p.atlasMeshes[i].uv=uv;
                        if(source==2)LastPrimaryCell=source_cell;else LastSecondaryCell=source_cell;
                    }
                    CurveSamples+=16;
                    if(p.hit) HitNodeMask|=1<<source; else LaunchNodeMask|=1<<source;
                    if(p.renderers[i].isVisible) CameraVisibleFrames++;
                }
            }
        }
        void LateUpdate()
        {
            if(!Ready)return;
            bool alive=pilot!=null&&pilot.Body!=null&&pilot.Body.healthComponent.alive;
            // The impact duration is 64/60 s, the length of the 64-cell primary atlas at 60 cells
            // per second.
            Tick(launches,.25f,alive); Tick(hits,1.0666667f,alive);
        }
        private void Tick(Pulse[] pool,float duration,bool alive)
        {
            // LastAge ends up as the age of the last active pulse visited.
            foreach(var p in pool)if(p.active){float age=Time.time-p.started;LastAge=age;if(!alive||age>=duration){p.active=false;if(p.root!=null)p.root.SetActive(false);}else Draw(p,age);} 
        }
        public bool AtlasUVValid()
        {
            // Recomputes each enabled atlas layer's expected cell from the current Time.time, not
            // from the time of the Draw that wrote the UVs. It then compares the first and last UV
            // corners against that cell within 1e-5.
            foreach(var p in hits) if(p.active)for(int i=0;i<2;i++)if(p.renderers[i].enabled){int cell=Mathf.Clamp((int)((Time.time-p.started)*60f),0,i==0?63:31);var uv=p.atlasMeshes[i].uv;float u=(cell%8)*.125f,v=(7-cell/8)*.125f;if(uv.Length!=4||Vector2.Distance(uv[0],new Vector2(u,v))>1e-5f||Vector2.Distance(uv[3],new Vector2(u+.125f,v+.125f))>1e-5f)return false;}
            return true;
        }
        public void Clear()
        {
            // Also clears native channels 2 and 3, the ones Launch and Impact play on.
            var native=GetComponent<DraratixOriginalParticleEffects>();if(native!=null){native.Clear(2);native.Clear(3);}
            foreach(var p in launches)if(p!=null){p.active=false;if(p.root!=null)p.root.SetActive(false);} foreach(var p in hits)if(p!=null){p.active=false;if(p.root!=null)p.root.SetActive(false);}
        }
        void OnDisable(){Clear();}
        /// <summary>
        /// Only impact pulses own mesh copies, so only their atlasMeshes are destroyed.
        /// </summary>
        void OnDestroy(){Clear();foreach(var p in launches)if(p!=null)UnityEngine.Object.Destroy(p.root);foreach(var p in hits)if(p!=null){UnityEngine.Object.Destroy(p.root);foreach(var m in p.atlasMeshes)UnityEngine.Object.Destroy(m);}}
        private sealed class Pulse
        {
            public GameObject root; public Transform[] layers; public Renderer[] renderers; public Mesh[] atlasMeshes; public Vector2[][] atlasUV;
            public bool hit,active; public Vector3 origin; public Quaternion basis; public float started;
            /// <summary>
            /// One property block per pulse, shared by all of its layers through Tint.
            /// </summary>
            public MaterialPropertyBlock block=new MaterialPropertyBlock();
        }
    }
}
