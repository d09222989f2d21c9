using System.IO;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
public static class DraratixMainEffectsAssets{
 public static Vector3 FlareScale,StreakScale,ShellScale; public static Material BulletMaterial;
 /// <summary>
 /// Loads once, guarded by BulletMaterial; the muzzle layout must match the expected two-layer
 /// shape exactly or loading throws, so StreakScale and FlareScale always come from known layers.
 /// </summary>
 public static void Load(){ if(BulletMaterial)return; DraratixCombatAssets.Load(); DraratixMainSourceCurves.Load(); var n=DraratixMainSourceCurves.Muzzle; if(n.Length!=2||n[0].kind!=1||n[0].texture!=1794748831u||n[1].kind!=3||n[1].mesh!=3467831543u||n[1].texture!=2703861132u) throw new InvalidDataException("Main actual presentation root E59FBB34"); StreakScale=n[0].scale; FlareScale=n[1].scale; ShellScale=Vector3.zero; foreach(var b in DraratixMainSourceCurves.Bullet){ if(b.texture!=2902944246u) throw new InvalidDataException("Main bullet layered texture"); }
   // Every bullet layer was checked to use the same texture above, so the first layer's texture
   // stands for all of them.
   BulletMaterial=DraratixNativeMainMaterial.Create(DraratixCombatAssets.Textures[DraratixMainSourceCurves.Bullet[0].texture],2u);
 }
 /// <summary>
 /// Throws unless the shader exposes blend controls; optional properties are set only when present,
 /// so one routine serves several shader variants.
 /// </summary>
 public static Material Additive(uint texture){ DraratixCombatAssets.Load(); var m=DraratixEffectMaterial.Create(); if(!m.HasProperty("_SrcBlend")||!m.HasProperty("_DstBlend")) throw new InvalidDataException("Main effect requires additive blend controls"); m.name="OriginalMainAdditive_"+texture.ToString("X8"); m.mainTexture=DraratixCombatAssets.Textures[texture]; m.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.SrcAlpha); m.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.One); foreach(var p in new[]{"_Cloud1Tex","_Cloud2Tex","_RemapTex"}) if(m.HasProperty(p))m.SetTexture(p,Texture2D.whiteTexture); foreach(var p in new[]{"_Boost","_AlphaBoost"}) if(m.HasProperty(p))m.SetFloat(p,1); if(m.HasProperty("_AlphaBias"))m.SetFloat("_AlphaBias",0); if(m.HasProperty("_Cull"))m.SetFloat("_Cull",0); if(m.HasProperty("_ZWrite"))m.SetFloat("_ZWrite",0); if(m.HasProperty("_TintColor"))m.SetColor("_TintColor",Color.white); if(m.HasProperty("_Color"))m.SetColor("_Color",Color.white); m.EnableKeyword("DISABLEREMAP"); m.renderQueue=3000; return m; }
}

[DefaultExecutionOrder(10540)] public sealed class DraratixMainEffects:MonoBehaviour{
 private const int Pool=64;
 private sealed class Flash{public GameObject root;public Transform[] layers;public Renderer[] renderers;public Transform muzzle;public Quaternion launch,attachmentRotation;public Vector3 origin;public float started;public bool active;public MaterialPropertyBlock block=new MaterialPropertyBlock();}
 private readonly Flash[] flashes=new Flash[Pool];private Material[] materials;private Mesh quad;private DraratixPilot pilot;
 public int Pulses,RenderedFrames,CameraVisibleFrames,Dropped,SourceCurveSamples,Merged,PeakActive;
 public float LargestLayerDimension,MaximumAlpha,AttachmentError;
 /// <summary>
 /// AdditiveBlend checks for the BlendMode.SrcAlpha and BlendMode.One factors set in
 /// Additive.
 /// </summary>
 public bool Ready=>materials!=null;public string ShaderName=>materials==null?"":materials[0].shader.name;public bool AdditiveBlend=>materials!=null&&materials[0].GetFloat("_SrcBlend")==(float)UnityEngine.Rendering.BlendMode.SrcAlpha&&materials[0].GetFloat("_DstBlend")==(float)UnityEngine.Rendering.BlendMode.One;

 void Awake(){pilot=GetComponent<DraratixPilot>();}
 /// <summary>
 /// Two triangles over a unit quad centred on the origin, so layer scale maps directly to world
 /// size.
 /// </summary>
 void Start(){DraratixMainEffectsAssets.Load();DraratixMainSourceCurves.Load();quad=new Mesh{name="Host quad for source EFXB type1 main layers"};quad.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)};quad.uv=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one};quad.triangles=new[]{0,1,2,1,3,2};quad.RecalculateBounds();
  // Material order follows Muzzle order; ShaderName and AdditiveBlend read index 0.
  materials=new[]{DraratixMainEffectsAssets.Additive(DraratixMainSourceCurves.Muzzle[0].texture),DraratixMainEffectsAssets.Additive(DraratixMainSourceCurves.Muzzle[1].texture)};
  for(int i=0;i<flashes.Length;i++)flashes[i]=new Flash();
 }
 /// <summary>
 /// A shot the particle component takes as effect 0 counts as the pulse with no pooled flash. Otherwise a flash already
 /// following the same attachment is restarted (Merged) rather than stacked, else a free one is taken; with all 64 busy
 /// the shot is counted in Dropped.
 /// </summary>
 public void Fire(Vector3 position,Vector3 direction,Transform attachment){if(!Ready)return;var original=GetComponent<DraratixOriginalParticleEffects>();if(original!=null&&original.Play(0,position,direction,attachment)){Pulses++;return;}
  Flash f=null;if(attachment!=null)foreach(var c in flashes)if(c.active&&c.muzzle==attachment){f=c;Merged++;break;}if(f==null)foreach(var c in flashes)if(!c.active){f=c;break;}if(f==null){Dropped++;return;}
  // Layers are built on first use and kept: layer 0 is the Muzzle[0] streak quad, the others the MeshEmissions copies of
  // the Muzzle[1] mesh (names ending in 3).
  if(f.root==null){f.root=new GameObject("OriginalMainMuzzleLayers");int count=1+DraratixMainSourceCurves.MeshEmissions;f.layers=new Transform[count];f.renderers=new Renderer[count];for(int j=0;j<count;j++){var go=new GameObject("SourceMainMuzzleNode_"+(j==0?1:3));go.transform.SetParent(f.root.transform,false);go.AddComponent<MeshFilter>().sharedMesh=j==0?quad:DraratixCombatAssets.Meshes[DraratixMainSourceCurves.Muzzle[1].mesh].mesh;var r=f.renderers[j]=go.AddComponent<MeshRenderer>();r.sharedMaterial=materials[j==0?0:1];r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;f.layers[j]=go.transform;}}
  f.origin=position;f.launch=RoR2.Util.QuaternionSafeLookRotation(direction);f.muzzle=attachment;f.attachmentRotation=attachment==null?Quaternion.identity:attachment.rotation;f.started=Time.time;f.active=true;f.root.SetActive(true);int live=0;foreach(var c in flashes)if(c.active)live++;PeakActive=Mathf.Max(PeakActive,live);Pulses++;Draw(f,0);}
 /// <summary>
 /// The flash follows its attachment, turned by the attachment's rotation change since firing. Source units are drawn at
 /// 0.13168553 x MuzzleScale, the main muzzle size of the particle path; each layer samples 13 curves (position,
 /// rotation, scale, colour) and hides once its node life (60 Hz frames) is over.
 /// </summary>
 void Draw(Flash f,float age){const float scale=DraratixProjectileRules.WorldScale*DraratixMainColor.MuzzleScale;f.root.transform.SetPositionAndRotation(f.muzzle==null?f.origin:f.muzzle.position,f.muzzle==null?f.launch:f.muzzle.rotation*Quaternion.Inverse(f.attachmentRotation)*f.launch);if(f.muzzle!=null)AttachmentError=Mathf.Max(AttachmentError,Vector3.Distance(f.root.transform.position,f.muzzle.position));
  for(int j=0;j<f.layers.Length;j++){var n=DraratixMainSourceCurves.Muzzle[j==0?0:1];bool alive=age<n.life/60f;f.renderers[j].enabled=alive;if(!alive)continue;float percent=age*6000f/n.life;var t=f.layers[j];t.localPosition=DraratixMissileEffectAssets.Position(n,percent)*scale;t.localRotation=(j==0?Quaternion.Euler(0,90,0):Quaternion.AngleAxis((j-1)*360f/(f.layers.Length-1),Vector3.forward))*DraratixMissileEffectAssets.Rotation(n,percent);var s=n.Scale(percent)*scale;if(j==0)s.z=scale;t.localScale=s;
   var d=Vector3.Scale((j==0?quad:DraratixCombatAssets.Meshes[n.mesh].mesh).bounds.size,s);LargestLayerDimension=Mathf.Max(LargestLayerDimension,Mathf.Max(d.x,Mathf.Max(d.y,d.z)));
   var c=DraratixMainColor.Muzzle(n.Color(percent),j>0);MaximumAlpha=Mathf.Max(MaximumAlpha,c.a);f.block.SetColor("_Color",c);f.block.SetColor("_TintColor",c);f.renderers[j].SetPropertyBlock(f.block);SourceCurveSamples+=13;if(f.renderers[j].isVisible)CameraVisibleFrames++;}
  RenderedFrames++;}
 /// <summary>
 /// A flash ends after MuzzleDuration (the longest muzzle node life), or at once when the pilot body is gone or dead.
 /// </summary>
 void LateUpdate(){if(!Ready)return;bool owner=pilot!=null&&pilot.Body!=null&&pilot.Body.healthComponent!=null&&pilot.Body.healthComponent.alive;foreach(var f in flashes)if(f.active){float age=Time.time-f.started;if(!owner||age>=DraratixMainSourceCurves.MuzzleDuration){f.active=false;f.root.SetActive(false);continue;}Draw(f,age);}}
 /// <summary>
 /// Flashes are only hidden here, not destroyed, so the pool can be reused after re-enabling.
 /// </summary>
 public void Clear(){var original=GetComponent<DraratixOriginalParticleEffects>();if(original!=null)original.Clear(0);foreach(var f in flashes)if(f!=null){f.active=false;if(f.root)f.root.SetActive(false);}}
 /// <summary>
 /// Materials and the quad are created per instance in Start, so they are destroyed here to avoid
 /// leaking them.
 /// </summary>
 void OnDisable(){Clear();}void OnDestroy(){Clear();foreach(var f in flashes)if(f!=null&&f.root)Object.Destroy(f.root);if(materials!=null)foreach(var m in materials)Object.Destroy(m);if(quad)Object.Destroy(quad);}
}
}
