/*
 * Animates a flying missile. Initialize must run first, because LateUpdate does nothing until
 * Ready is set. It takes a flight lease from the pilot's DraratixOriginalParticleEffects, and
 * while that lease is active it hides the child DraratixOriginalMissileMesh renderer and only
 * counts frames. Otherwise it builds two quad layers from Flight nodes 2 and 3 and loops them
 * around the missile. Disabling or destroying the component stops the lease.
 */
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public sealed class DraratixMissileFlightEffects : MonoBehaviour
    {
        private Transform[] layers; private Renderer[] renderers; private MaterialPropertyBlock block=new MaterialPropertyBlock();
        private DraratixMissileEffects owner;
        private float started;
        private DraratixOriginalParticleEffects native;
        private int nativeLease;
        private Renderer originalModel;
        public bool Ready;
        public int Frames,VisibleFrames;
        public int NativeLeaseQA{get{return nativeLease;}}
        public bool NativeEnabled{get{return native!=null&&native.FlightLeaseActive(nativeLease);}}
        public void Initialize(DraratixPilot pilot)
        {
            DraratixMissileEffectAssets.Load();
            native=pilot==null?null:pilot.GetComponent<DraratixOriginalParticleEffects>();
            if(native!=null)nativeLease=native.StartFlight(transform);
            foreach(var renderer in GetComponentsInChildren<Renderer>())if(renderer.name=="DraratixOriginalMissileMesh"){originalModel=renderer;break;}
            // The original mesh is hidden only while the native lease is live, so the mesh and the
            // native effect do not show together.
            if(NativeEnabled&&originalModel!=null)originalModel.enabled=false;
            owner=pilot==null?null:pilot.GetComponent<DraratixMissileEffects>();
            started=Time.time;
            if(NativeEnabled){Ready=true;if(owner!=null)owner.FlightStarts++;return;}
            CreateLegacy();
            Ready=true;
            if(owner!=null)owner.FlightStarts++;
        }
        private void CreateLegacy()
        {
            layers=new Transform[2];renderers=new Renderer[2];
            for(int i=0;i<2;i++)
            {
                var node=DraratixMissileEffectAssets.Flight[i+2];var go=new GameObject("OriginalMissileFlightNode_"+(i+2));go.transform.SetParent(transform,false);layers[i]=go.transform;
                go.AddComponent<MeshFilter>().sharedMesh=DraratixMissileEffectAssets.Quad;var mr=go.AddComponent<MeshRenderer>();mr.sharedMaterial=DraratixMissileEffectAssets.Materials[node.texture];mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;mr.receiveShadows=false;renderers[i]=mr;
            }
        }
        private void LateUpdate()
        {
            if(!Ready)return;
            if(NativeEnabled){Frames++;if(native.FlightLeaseVisible(nativeLease)){VisibleFrames++;if(owner!=null)owner.FlightVisibleFrames++;}if(owner!=null)owner.FlightFrames++;return;}
            // Layers are null only when Initialize took the native path. If that lease has since
            // ended, the mesh is shown again and the quad layers are built now.
            if(layers==null){if(originalModel!=null)originalModel.enabled=true;CreateLegacy();}
            var camera=DraratixMissileEffectAssets.Camera();
            const float persistedAsset=DraratixProjectileRules.WorldScale;
            for(int i=0;i<2;i++)
            {
                // Elapsed frames wrap every node.life frames and map to 0 to 100: with life 40 and
                // 1 s elapsed, 60 frames wrap to 20 and persisted is 50.
                var node=DraratixMissileEffectAssets.Flight[i+2];float persisted=Mathf.Repeat((Time.time-started)*60f,node.life)*100f/node.life;var scale=node.Scale(persisted)*persistedAsset;scale.z=persistedAsset;
                // Dividing by the missile's lossy scale keeps each layer's world size at the
                // computed scale whatever the parent's scale. The 1e-6 floor avoids dividing by
                // zero.
                layers[i].position=transform.position+transform.rotation*DraratixMissileEffectAssets.Position(node,persisted)*persistedAsset;layers[i].rotation=(camera==null?transform.rotation:camera.transform.rotation)*DraratixMissileEffectAssets.Rotation(node,persisted);var lossy=transform.lossyScale;layers[i].localScale=new Vector3(scale.x/Mathf.Max(1e-6f,Mathf.Abs(lossy.x)),scale.y/Mathf.Max(1e-6f,Mathf.Abs(lossy.y)),scale.z/Mathf.Max(1e-6f,Mathf.Abs(lossy.z)));DraratixMissileEffectAssets.Tint(renderers[i],block,node,persisted,-1);if(renderers[i].isVisible)
                {
                    VisibleFrames++;
                    if(owner!=null)owner.FlightVisibleFrames++;
                }
            }
            // Frames rises once per frame, while VisibleFrames can rise once for each visible
            // layer.
            Frames++;
            if(owner!=null)owner.FlightFrames++;
        }
        void OnDisable(){if(native!=null)native.StopFlight(nativeLease);nativeLease=0;}
        void OnDestroy(){if(native!=null)native.StopFlight(nativeLease);nativeLease=0;}
    }
}
