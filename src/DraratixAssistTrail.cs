/*
 * Draws the assist's blade trail at the ATH_STRIP bone. Initialize makes a copy of the blade
 * texture with its alpha capped by red, then sets up a material and a TrailRenderer on a separate
 * anchor object. Each LateUpdate treats the blade as active only while the actor is ready, active
 * and bladed and the bone resolves. When the owner's native effects are ready, the effect starts
 * on the rising edge with BladeMatrix and finishes on the falling edge, while the TrailRenderer
 * stays off. Otherwise the TrailRenderer emits. The counters record the starts, the active frames
 * and the visible frames.
 */
using System;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
/// <summary>
/// A high execution order runs this LateUpdate after scripts with lower order values.
/// </summary>
[DefaultExecutionOrder(11010)]
public sealed class DraratixAssistTrail : MonoBehaviour
{
    DraratixCharacterEffects.Handle nativeBlade;
    DraratixCharacterEffects nativeEffects;
    public int NativeStarts;
    DraratixDeathscytheActor actor;
    TrailRenderer trail;
    GameObject anchor;
    Material material;
    Texture2D alphaCopy;
    bool emitting;
    public int Frames, VisibleFrames;
    public float MaxAttachmentDistance;
    public bool OriginalTexture, OriginalAttachment;

    public void Initialize(DraratixDeathscytheActor value)
    {
        actor=value;
        nativeEffects=actor.Owner.GetComponent<DraratixCharacterEffects>();
        DraratixCombatAssets.Load();
        var original=DraratixCombatAssets.Textures[0x91B04195];
        alphaCopy=UnityEngine.Object.Instantiate(original);
        var pixels=original.GetPixels32();
        // Alpha becomes min(a, r), so a=255 with r=40 gives 40.
        for(int i=0;i<pixels.Length;i++) pixels[i].a=(byte)Mathf.Min(pixels[i].a,pixels[i].r);
        alphaCopy.SetPixels32(pixels); alphaCopy.Apply();
        material = DraratixCombatAssets.Material(0x91B04195);
        material.mainTexture=alphaCopy;
        // The anchor is a root object moved to the bone tip each frame. OnDestroy removes it.
        anchor = new GameObject("Deathscythe original ATH_STRIP trail");
        trail=anchor.AddComponent<TrailRenderer>(); trail.sharedMaterial=material;
        trail.time=0.18f; trail.minVertexDistance=0.02f; trail.widthMultiplier=0.45f;
        trail.startColor=new Color(1,1,1,0.9f); trail.endColor=new Color(1,1,1,0);
        trail.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; trail.receiveShadows=false;
        trail.emitting=false; OriginalTexture=true;
    }
    void LateUpdate()
    {
        if(actor==null || trail==null) return;
        bool active = actor.Ready && actor.Active && actor.BladeActive;
        if(active)
        {
            Vector3 tip;
            OriginalAttachment=actor.Visual.AssistBone("ATH_STRIP",out tip);
            if(OriginalAttachment)
            {
                anchor.transform.position=tip;
                MaxAttachmentDistance=Mathf.Max(MaxAttachmentDistance,Vector3.Distance(tip,actor.transform.position));
            }
            else active=false;
        }
        if(nativeEffects!=null && nativeEffects.Ready)
        {
            // The effect starts only on the change from inactive to active, and NativeStarts
            // counts only effects that actually started.
            if(active && !emitting) { nativeBlade=nativeEffects.Play(0x91B04195,()=>BladeMatrix(),-1f); if(nativeBlade!=null) NativeStarts++; }
            if(!active && emitting && nativeBlade!=null) { nativeBlade.Finish(); nativeBlade=null; }
            // The TrailRenderer is forced off here so the two trails never draw at once.
            trail.emitting=false; emitting=active; if(active) { Frames++; if(nativeBlade!=null && nativeBlade.VisibleFrames>0) VisibleFrames++; }
            return;
        }
        // Clearing on a new swing keeps it from joining the points left by the previous swing.
        if(active && !emitting) trail.Clear();
        trail.emitting=active; emitting=active; if(active){Frames++;if(trail.isVisible)VisibleFrames++;}
    }
    Matrix4x4 BladeMatrix()
    {
        Matrix4x4 matrix;
        // The native effect calls this every frame, so a missing bone throws.
        if(actor==null || !actor.Visual.OriginalEffectMatrix("ATH_STRIP", Vector3.zero, out matrix)) throw new MissingReferenceException("Source assist blade bone");
        // Mirrors Z and divides by WorldScale before the bone matrix is applied.
        return matrix * Matrix4x4.Scale(new Vector3(1,1,-1)/DraratixProjectileRules.WorldScale);
    }
    void OnDestroy() { if(nativeBlade!=null) nativeBlade.Finish(); if(anchor!=null) UnityEngine.Object.Destroy(anchor); if(material!=null) UnityEngine.Object.Destroy(material); if(alphaCopy!=null) UnityEngine.Object.Destroy(alphaCopy); }
}
}
