/*
 * Gives a missile a trail and counts its frames. Initialize picks one of two effect ids from the
 * shot's visual and reads that effect's curve to get the life and width. It first tries a native
 * effect that follows this transform. If that fails, it builds a child TrailRenderer. LateUpdate
 * adds the frame counts both here and on the owner pilot. When the missile goes away, the fallback
 * trail is detached and left to fade.
 */
using System;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
public sealed class DraratixMissileTrail : MonoBehaviour
{
    DraratixCharacterEffects.Handle nativeTrail;
    TrailRenderer trail;
    GameObject visual;
    DraratixPilot owner;
    public bool Ready;
    public int Frames, VisibleFrames;
    public uint SourceEffect;
    public float SourceLife, SourceWidth;
    public void Initialize(DraratixPilot pilot, uint shot)
    {
        owner=pilot; DraratixMissileEffectAssets.Load();
        // Visual 0x8237972D selects effect 0x3B93BA27 and TrailB. Any other visual selects
        // 0x22888B66 and TrailA.
        SourceEffect=DraratixMissileEffectAssets.Visual(shot)==0x8237972Du ? 0x3B93BA27u : 0x22888B66u;
        var curve = SourceEffect==0x3B93BA27u ? DraratixMissileEffectAssets.TrailB[1] : DraratixMissileEffectAssets.TrailA[1];
        // Life is in 60 Hz frames, so a life of 30 gives 0.5 s.
        SourceLife = curve.life/60f; SourceWidth = curve.scale.x*DraratixProjectileRules.WorldScale;
        var effects=pilot==null?null:pilot.GetComponent<DraratixCharacterEffects>();
        if(effects!=null) nativeTrail=effects.Play(SourceEffect,()=>Matrix4x4.TRS(transform.position,transform.rotation,Vector3.one),-1f);
        // With a native trail the fallback objects are never built.
        if(nativeTrail!=null) { Ready=true; if(owner!=null) owner.MissileTrailStarts++; return; }
        visual = new GameObject("Original missile type5 trail_"+SourceEffect.ToString("X8")); visual.transform.SetParent(transform,false);
        visual.transform.localPosition = DraratixMissileEffectAssets.Position(curve,0f)*DraratixProjectileRules.WorldScale;
        trail = visual.AddComponent<TrailRenderer>(); trail.sharedMaterial = DraratixMissileEffectAssets.Materials[curve.texture];
        trail.time = SourceLife; trail.minVertexDistance = 0.025f; trail.startWidth = trail.endWidth = SourceWidth;
        trail.startColor = trail.endColor = DraratixMissileEffectAssets.Color(curve,0f);
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.receiveShadows=false; trail.emitting = true;
        // Ready holds only when the trail's material texture is the combat texture 0xF3F0E025.
        Ready = trail.enabled && trail.sharedMaterial.mainTexture == DraratixCombatAssets.Textures[0xF3F0E025];
        if(owner!=null) owner.MissileTrailStarts++;
    }
    void LateUpdate()
    {
        if(nativeTrail!=null && !nativeTrail.Disposed) { Frames++; if(owner!=null) owner.MissileTrailFrames++; if(nativeTrail.VisibleFrames>0){ VisibleFrames++; if(owner!=null) owner.MissileTrailVisibleFrames++; } return; }
        if(!Ready || trail == null) return;
        Frames++; if(owner!=null)owner.MissileTrailFrames++; if(trail.isVisible) { VisibleFrames++; if(owner!=null)owner.MissileTrailVisibleFrames++; }
    }
    void OnDisable() { if(nativeTrail!=null) nativeTrail.Finish(); if(trail!=null) trail.emitting = false; }
    void OnDestroy()
    {
        Ready = false;
        if(nativeTrail!=null) nativeTrail.Finish();
        if(visual != null)
        {
            // Detaching keeps the trail in world space after the missile is destroyed. The extra
            // 0.05 s lets the last points expire before the object goes.
            visual.transform.SetParent(null, true);
            trail.emitting = false;
            trail.autodestruct = true;
            UnityEngine.Object.Destroy(visual, SourceLife + 0.05f);
        }
    }
}
}
