/*
 * Keeps a registry of post-process entries published by effect nodes, and turns it, for a given
 * camera, into sixteen shader constants in the shape the fullscreen post pass reads. It also loads
 * the post shader and the main effect shader from embedded asset bundles and builds main effect
 * materials from element data. DraratixNativeMainView writes per-camera matrices and textures onto
 * native effect renderers before they draw. Shaders, bundles and generated textures stay in static
 * fields until the matching Dispose call.
 */
using System;
using System.Collections.Generic;
using EvsaVel.OriginalEffects;
using EffectData = EvsaVel.OriginalEffects.EffectData;
using RoR2;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
 public static class DraratixEffectPostScene {
  /// <summary>
  /// Publishes counts new entries, Releases counts removals and Rendered counts TryBuild calls that
  /// return constants.
  /// </summary>
  public static int Publishes,Releases,Rendered,ActualPostFrames;
  static readonly List<Entry> entries=new List<Entry>();
  /// <summary>
  /// A camera's view is dropped whenever TryBuild rejects that camera, so its filter starts fresh
  /// once the camera qualifies again.
  /// </summary>
  static readonly Dictionary<Camera,View> views=new Dictionary<Camera,View>();
  /// <summary>
  /// Slot stays fixed for the entry's lifetime, lies in 0..127 and ranks field entries. A negative
  /// ShapeRadiusWorld means the radius comes from the element.
  /// </summary>
  sealed class Entry {public object Owner,Node;public Element Element;public PostControl Control;public Vector3 Position;public float Scale;public int Slot;public float ShapeRadiusWorld=-1f;}
  sealed class View {public readonly PostFilter Filter=new PostFilter();public int Tick=-1;}
  public static bool AnyActive{get{return DraratixPilotExists()||entries.Count>0;}}
  static bool DraratixPilotExists(){LocalUser user=LocalUserManager.GetFirstLocalUser();return user!=null&&user.cachedBody!=null&&user.cachedBody.GetComponent<DraratixPilot>()!=null;}
  /// <summary>
  /// Accepts only the first local user's scene camera. That holds while the body has a
  /// DraratixPilot, or while there is no body and the camera already has a view.
  /// </summary>
  static bool OwnCamera(Camera camera){LocalUser user=LocalUserManager.GetFirstLocalUser();return user!=null&&user.cameraRigController!=null&&user.cameraRigController.sceneCam==camera&&(DraratixPilotExists()||user.cachedBody==null&&views.ContainsKey(camera));}
  /// <summary>
  /// With active false, an existing entry is removed and nothing else happens. A new entry takes
  /// the lowest free slot, so with slots 0, 1 and 3 taken it gets 2. When all 128 slots are taken,
  /// the publish is dropped without notice.
  /// </summary>
  public static void Publish(object owner,object node,Element element,int age,bool active,Vector3 position,float scale,float shapeRadiusWorld=-1f){
   Entry found=null;
   foreach(Entry entry in entries)if(entry.Owner==owner&&entry.Node==node){found=entry;break;}
   if(!active){if(found!=null){entries.Remove(found);Releases++;}return;}
   if(found==null){int slot=0;for(;slot<128;slot++){bool used=false;foreach(Entry entry in entries)if(entry.Slot==slot){used=true;break;}if(!used)break;}if(slot==128)return;found=new Entry{Owner=owner,Node=node,Slot=slot};entries.Add(found);Publishes++;}
   found.Element=element;found.Control=PostControl.Evaluate(element,age,1f,true);found.Position=position;found.Scale=scale;found.ShapeRadiusWorld=shapeRadiusWorld;
  }
  /// <summary>
  /// Walks backwards so RemoveAt never shifts an unchecked entry into a visited index. Every entry
  /// of the owner goes, whatever its node.
  /// </summary>
  public static void Remove(object owner){for(int index=entries.Count-1;index>=0;index--)if(entries[index].Owner==owner){entries.RemoveAt(index);Releases++;}}
  public static int Count{get{return entries.Count;}}
  /// <summary>
  /// Returns false with null constants for a camera it does not own, or when no screen, viewport or
  /// filter output is active. Otherwise it returns a new array where unused vectors stay zero.
  /// </summary>
  public static bool TryBuild(Camera camera,out Vector4[] constants){
   constants=null;if(!OwnCamera(camera)){views.Remove(camera);return false;}
   View view;if(!views.TryGetValue(camera,out view)){view=new View();views.Add(camera,view);}
   Vector4[] cb=new Vector4[16];
   Entry screen=null,viewport=null,field=null;
   foreach(Entry entry in entries){
    if(!entry.Control.Enabled)continue;
    if(entry.Control.Kind==2){
     // For a field, an explicit world radius is divided by WorldScale into element units;
     // otherwise the element radius is scaled by the entry. A radius of zero or less skips the
     // entry.
     float radius=entry.ShapeRadiusWorld>=0f?entry.ShapeRadiusWorld/DraratixProjectileRules.WorldScale:entry.Element.F(688)*entry.Scale;if(radius<=0f)continue;
     Vector3 local=(camera.transform.position-entry.Position)/DraratixProjectileRules.WorldScale;
     // Among fields that contain the camera, the lowest slot wins whatever the list order.
     if(PostFilter.ContainsSphere(local.x,local.y,local.z,radius,1)&&(field==null||entry.Slot<field.Slot))field=entry;
    } else {
     // Entries behind the camera plane are skipped. An entry within 0.001 units of the camera
     // (squared 1e-6) is kept.
     Vector3 toCamera=entry.Position-camera.transform.position;if(toCamera.sqrMagnitude>1e-6f&&Vector3.Dot(toCamera,camera.transform.forward)<=0f)continue;
     // For kinds 0 and 1, the last qualifying entry in list order wins.
     if(entry.Control.Kind==0)screen=entry;else if(entry.Control.Kind==1)viewport=entry;
    }
   }
   // The filter steps at 60 ticks per second. A new view starts one tick behind, so Time.time 2.5
   // gives tick 150 and exactly one step.
   int tick=(int)(Time.time*60f);if(view.Tick<0)view.Tick=tick-1;
   // Catch-up is capped at 120 steps, and a clock that went backwards gives none. While timeScale
   // is 0, view.Tick is not advanced, so resuming replays up to 120 steps. With no field, the
   // filter gets slot -1 and a zero colour.
   if(Time.timeScale>0f){for(int ticks=Mathf.Min(120,Mathf.Max(0,tick-view.Tick)),step=0;step<ticks;step++)view.Filter.Tick(field==null?-1:field.Slot,field==null?new Float4():field.Control.Color);
   view.Tick=tick;}
   // Vector 0 holds the enable flag as raw bits, then strength and rate. Vector 1 holds the
   // viewport position, 0..1 across the screen.
   if(screen!=null){Vector3 position=camera.WorldToViewportPoint(screen.Position);cb[0]=new Vector4(Bits(1u),screen.Control.Strength,screen.Control.Rate,1f);cb[1]=new Vector4(position.x,position.y,0f,0f);}
   if(viewport!=null){Vector3 position=camera.WorldToViewportPoint(viewport.Position);Float4 colour=viewport.Control.Color;cb[2]=new Vector4(colour.X,colour.Y,colour.Z,colour.W);cb[3]=new Vector4(Bits(1u),viewport.Control.Rate,position.x,position.y);}
   // Vectors 4 and 5 follow the per-camera filter's own state, not any current entry.
   if(view.Filter.Enabled){Float4 colour=view.Filter.Color;cb[4]=new Vector4(colour.X,colour.Y,colour.Z,view.Filter.Alpha);cb[5].x=Bits(1u);}
   if(screen==null&&viewport==null&&!view.Filter.Enabled)return false;
   constants=cb;Rendered++;return true;
  }
  /// <summary>
  /// Reinterprets the integer's bits as a float so the shader can read the exact integer back.
  /// Bits(1u) is a tiny denormal, not 1.0.
  /// </summary>
  static float Bits(uint n){return BitConverter.ToSingle(BitConverter.GetBytes(n),0);}
  public static void Clear(){entries.Clear();views.Clear();}
 }
 public static class DraratixOriginalPostMaterial {
  static AssetBundle bundle;static Material material;static Mesh quad;
  /// <summary>
  /// Caches after the first successful call. It throws if the resource is missing or truncated, the
  /// bundle is rejected, or the bundle lacks exactly one supported shader.
  /// </summary>
  public static Material Get(){
   if(material!=null)return material;
   using(System.IO.Stream stream=typeof(DraratixOriginalPostMaterial).Assembly.GetManifestResourceStream("EvsaVel.original_post_052.bundle")){
    if(stream==null)throw new System.IO.InvalidDataException("Original post shader resource absent");
    byte[] bytes=new byte[checked((int)stream.Length)];int offset=0;
    // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full. A zero
    // read before then means the stream ended early.
    while(offset<bytes.Length){int read=stream.Read(bytes,offset,bytes.Length-offset);if(read<=0)throw new System.IO.EndOfStreamException();offset+=read;}
    bundle=AssetBundle.LoadFromMemory(bytes);
   }
   if(bundle==null)throw new System.IO.InvalidDataException("Original post bundle rejected");
   Shader[] shaders=bundle.LoadAllAssets<Shader>();if(shaders.Length!=1||!shaders[0].isSupported)throw new System.IO.InvalidDataException("Original post D3D11 shader unsupported");
   material=new Material(shaders[0]);
   quad=new Mesh();quad.name="OriginalPostFullscreenClipQuad";
   // Corners are already in clip space from -1 to 1, so the identity matrix makes the quad cover
   // the whole target. UV (0,0) sits bottom-left.
   quad.vertices=new Vector3[]{new Vector3(-1f,-1f,0f),new Vector3(-1f,1f,0f),new Vector3(1f,1f,0f),new Vector3(1f,-1f,0f)};
   quad.uv=new Vector2[]{new Vector2(0f,0f),new Vector2(0f,1f),new Vector2(1f,1f),new Vector2(1f,0f)};
   quad.colors=new Color[]{Color.white,Color.white,Color.white,Color.white};
   quad.triangles=new int[]{0,1,2,0,2,3};quad.RecalculateBounds();
   return material;
  }
  public static void Render(Texture source,RenderTexture destination,Vector4[] constants){
   Material m=Get();if(constants.Length!=16)throw new ArgumentException("Original post CB6 length");
   // The shader reads exactly sixteen vectors, _SourcePost0 to _SourcePost15.
   for(int index=0;index<16;index++)m.SetVector("_SourcePost"+index,constants[index]);
   m.SetTexture("_MainTex",source);
   // The previous target and sRGB flag are restored in finally, even when SetPass throws.
   RenderTexture previous=RenderTexture.active;bool previousWrite=GL.sRGBWrite;
   try{Graphics.SetRenderTarget(destination);GL.sRGBWrite=false;if(!m.SetPass(0))throw new InvalidOperationException("Original post pass unavailable");Graphics.DrawMeshNow(quad,Matrix4x4.identity);}
   finally{GL.sRGBWrite=previousWrite;RenderTexture.active=previous;}
  }
  /// <summary>
  /// Unload(true) also unloads assets taken from the bundle, and the next Get reloads everything.
  /// </summary>
  public static void Dispose(){if(material!=null)UnityEngine.Object.Destroy(material);if(quad!=null)UnityEngine.Object.Destroy(quad);if(bundle!=null)bundle.Unload(true);material=null;quad=null;bundle=null;}
 }
 public static class DraratixNativeMainMaterial {
  static AssetBundle bundle;static Shader shader;
  static readonly Dictionary<ulong,Texture2D> addressedTextures=new Dictionary<ulong,Texture2D>();
  /// <summary>
  /// Hash 0 gives white and mode 1 gives the shared source as is. Modes 0, 2 and 3 (values above 3
  /// count as 0) give a cached copy with Repeat, Mirror or Clamp wrapping.
  /// </summary>
  static Texture SourceTexture(TextureParameter parameter){
   uint texture=parameter.TextureHash,mode=parameter.AddressMode;if(texture==0)return Texture2D.whiteTexture;
   Texture2D source=DraratixCombatAssets.Textures[texture];if(mode==1)return source;if(mode>3)mode=0;
   // The hash fills the upper 32 bits and the mode the lower, so each texture and mode pair is
   // built once.
   ulong key=((ulong)texture<<32)|mode;Texture2D existing;if(addressedTextures.TryGetValue(key,out existing))return existing;
   // Mode 3 adds a one-pixel border on every side, so 64 by 32 becomes 66 by 34. Border pixels
   // keep the array's zero default, so clamped reads outside the image see transparent black.
   int border=mode==3?1:0;Texture2D created=new Texture2D(source.width+border*2,source.height+border*2,TextureFormat.RGBA32,false);
   created.name=source.name+"_Address"+mode;Color32[] pixels=source.GetPixels32();
   // Source row y lands at row y+1, column 1, of the larger image.
   if(border==0)created.SetPixels32(pixels);else{Color32[] expanded=new Color32[created.width*created.height];for(int y=0;y<source.height;y++)Array.Copy(pixels,y*source.width,expanded,(y+1)*created.width+1,source.width);created.SetPixels32(expanded);}
   created.wrapMode=mode==0?TextureWrapMode.Repeat:mode==2?TextureWrapMode.Mirror:TextureWrapMode.Clamp;created.filterMode=source.filterMode;created.Apply();addressedTextures.Add(key,created);return created;
  }
  /// <summary>
  /// For a mode 3 texture, maps uv onto the bordered copy's inner pixels as (u*w+1)/(w+2). With w
  /// 64, u 0 gives 1/66 and u 1 gives 65/66. The offset flag picks the UV material slot; other
  /// modes return uv unchanged.
  /// </summary>
  public static Vector2 SourceUV(EffectData data,Element element,int pass,bool offset,Vector2 uv){
   int material=offset?element.UVMaterial(pass):element.Material(pass);if(material<0)return uv;TextureParameter parameter=data.Textures[material];
   if(parameter.AddressMode!=3||parameter.TextureHash==0)return uv;Texture2D texture=DraratixCombatAssets.Textures[parameter.TextureHash];
   return new Vector2((uv.x*texture.width+1f)/(texture.width+2),(uv.y*texture.height+1f)/(texture.height+2));
  }
  public static Material CreateAddressedSource(EffectData data,Element element,int pass=0){
   Material material=CreateSource(data,element,pass);int main=element.Material(pass),offset=element.UVMaterial(pass);
   // For a mode 3 main texture, _MainDraw0.x and .y are scaled by w/(w+2), for example 64/66, to
   // match the bordered copy.
   if(main>=0){TextureParameter parameter=data.Textures[main];material.SetTexture("_MainTex",SourceTexture(parameter));if(parameter.AddressMode==3&&parameter.TextureHash!=0){Texture2D texture=DraratixCombatAssets.Textures[parameter.TextureHash];Vector4 draw=material.GetVector("_MainDraw0");draw.x*=(float)texture.width/(texture.width+2);draw.y*=(float)texture.height/(texture.height+2);material.SetVector("_MainDraw0",draw);}}
   if(offset>=0)material.SetTexture("_MainOffsetTex",SourceTexture(data.Textures[offset]));return material;
  }
  /// <summary>
  /// Blend 0 is One/Zero, 1 is SrcAlpha/OneMinusSrcAlpha and 2 is additive SrcAlpha/One. Other
  /// values throw. The shader loads once and is shared by every material.
  /// </summary>
  public static Material Create(Texture texture,uint blend=2){
   if(blend>2)throw new System.IO.InvalidDataException("Original main blend");
   if(shader==null){using(System.IO.Stream stream=typeof(DraratixNativeMainMaterial).Assembly.GetManifestResourceStream("EvsaVel.original_effect_053.bundle")){if(stream==null)throw new System.IO.InvalidDataException("Original main shader resource absent");byte[] bytes=new byte[checked((int)stream.Length)];int offset=0;while(offset<bytes.Length){int read=stream.Read(bytes,offset,bytes.Length-offset);if(read<=0)throw new System.IO.EndOfStreamException();offset+=read;}bundle=AssetBundle.LoadFromMemory(bytes);}if(bundle==null)throw new System.IO.InvalidDataException("Original main bundle rejected");Shader[] shaders=bundle.LoadAllAssets<Shader>();if(shaders.Length!=1||!shaders[0].isSupported)throw new System.IO.InvalidDataException("Original main D3D11 shader unsupported");shader=shaders[0];}
   Material material=new Material(shader);material.name="OriginalMainNativeVSPS";material.SetTexture("_MainTex",texture);material.SetFloat("_MainDstBlend",blend==0?(float)UnityEngine.Rendering.BlendMode.Zero:blend==1?(float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha:(float)UnityEngine.Rendering.BlendMode.One);
   // ZTest 4 is LessEqual in Unity's CompareFunction; depth writes and culling start off.
   material.SetFloat("_MainSrcBlend",blend==0?(float)UnityEngine.Rendering.BlendMode.One:(float)UnityEngine.Rendering.BlendMode.SrcAlpha);material.SetFloat("_MainZTest",4f);material.SetFloat("_MainZWrite",0f);material.SetFloat("_MainCull",0f);
   // The default depth texture holds the far-plane value: 0 with a reversed Z buffer, 1 otherwise.
   material.SetTexture("_MainDepthTex",SystemInfo.usesReversedZBuffer?Texture2D.blackTexture:Texture2D.whiteTexture);material.SetTexture("_MainOffsetTex",Texture2D.whiteTexture);
   material.SetTexture("_MainScreenTex",Texture2D.blackTexture);material.SetTexture("_MainFogTex",Texture2D.blackTexture);
   for(int index=0;index<19;index++)material.SetVector("_MainScene"+index,Vector4.zero);
   material.SetVector("_MainDraw0",new Vector4(0f,0f,BitConverter.ToSingle(BitConverter.GetBytes(0x00040000u),0),0f));
   material.SetVector("_MainDraw1",Vector4.zero);
   // Queue 3000 is Unity's Transparent queue.
   material.renderQueue=3000;return material;
  }
  public static Material CreateSource(EffectData data,Element e,int pass=0){
   int main=e.Material(pass);int offset=e.UVMaterial(pass);Material material=Create(main<0?Texture2D.whiteTexture:TextureFor(data.Textures[main].TextureHash),e.BlendState);
   // Flag bits join the 0x00040000 base. An offset texture with no main texture gives 0x00040280.
   uint mode=0x00040000u;if(e.U(396)!=0)mode|=1;if(offset>=0)mode|=128;if(main<0)mode|=512;if(e.F(704)!=0)mode|=0x00010000;
   material.SetTexture("_MainOffsetTex",offset<0?Texture2D.whiteTexture:TextureFor(data.Textures[offset].TextureHash));
   // The w component and _MainDraw1.x are scaled to world units and floored at 1e-6, so they stay
   // positive when the element value is zero.
   material.SetVector("_MainDraw0",new Vector4(offset<0?0f:data.Textures[offset].F(112),offset<0?0f:data.Textures[offset].F(116),BitConverter.ToSingle(BitConverter.GetBytes(mode),0),Mathf.Max(1e-6f,e.F(508)*DraratixProjectileRules.WorldScale)));
   material.SetVector("_MainDraw1",new Vector4(Mathf.Max(1e-6f,e.F(700)*DraratixProjectileRules.WorldScale),e.F(704),0f,0f));
   // Element ZTest 0 maps to 8 (Always) and anything else to LessEqual. Lighting is applied after
   // every base property is set.
   material.SetFloat("_MainZTest",e.ZTest==0?8f:4f);material.SetFloat("_MainZWrite",e.PublishedZWrite);material.SetFloat("_MainCull",e.CullType);
   DraratixNativeLighting.Apply(material,data,e,pass);
   return material;
  }
  static Texture TextureFor(uint key){return key==0?Texture2D.whiteTexture:DraratixCombatAssets.Textures[key];}
  public static bool IsNative(Material m){return m!=null&&(m.shader==shader||DraratixNativeLighting.IsNative(m));}
  /// <summary>
  /// Binds an identity view and an orthographic projection over 0..1 in x and y, with near 0.1 and
  /// far 1000.
  /// </summary>
  public static void FixtureMatrices(Material m){
   Matrix4x4 view=Matrix4x4.identity,projection=Matrix4x4.Ortho(0f,1f,0f,1f,-1f,1f);
   for(int column=0;column<4;column++){m.SetVector("_MainView"+column,view.GetColumn(column));m.SetVector("_MainView"+(column+8),projection.GetColumn(column));}
   m.SetVector("_MainCamera0",new Vector4(0.1f,1000f,0f,0f));
  }
  /// <summary>
  /// Only the generated copies are destroyed; textures from DraratixCombatAssets are left alone.
  /// </summary>
  public static void Dispose(){foreach(Texture2D texture in addressedTextures.Values)if(texture!=null)UnityEngine.Object.Destroy(texture);addressedTextures.Clear();if(bundle!=null)bundle.Unload(true);shader=null;bundle=null;}
 }
 public sealed class DraratixNativeMainView : MonoBehaviour {
  readonly MaterialPropertyBlock properties=new MaterialPropertyBlock();public static int CameraBindings;
  Renderer target;
  void Awake(){target=GetComponent<Renderer>();}
  /// <summary>
  /// The view is model-view: world-to-camera times the object's local-to-world.
  /// </summary>
  void OnWillRenderObject(){Camera camera=Camera.current;if(camera==null||target==null)return;var view=camera.worldToCameraMatrix*transform.localToWorldMatrix;
   bool rendersIntoTarget=camera.targetTexture!=null||camera.forceIntoRenderTexture||camera.actualRenderingPath==RenderingPath.DeferredShading;
   // The flag tells GetGPUProjectionMatrix whether the draw goes into a texture, which can flip Y
   // on some graphics APIs. Reading the block first keeps properties other code has set.
   var projection=GL.GetGPUProjectionMatrix(camera.projectionMatrix,rendersIntoTarget);target.GetPropertyBlock(properties);
   for(int column=0;column<4;column++){properties.SetVector("_MainView"+column,view.GetColumn(column));properties.SetVector("_MainView"+(column+8),projection.GetColumn(column));}
   properties.SetVector("_MainCamera0",new Vector4(camera.nearClipPlane,camera.farClipPlane,0f,0f));
   float m22=projection.m22;float m23=projection.m23;
   // A perspective projection has m32 near -1 and an orthographic one has 0. Only in the
   // perspective case are -m22 and m23 also passed.
   if(Mathf.Abs(projection.m32)>0.5f){properties.SetVector("_MainCamera0",new Vector4(camera.nearClipPlane,camera.farClipPlane,0f,-m22));properties.SetVector("_MainCamera1",new Vector4(m23,0f,0f,0f));}
   DraratixEffectCamera effect=camera.GetComponent<DraratixEffectCamera>();
   // Without a depth texture from DraratixEffectCamera, the same far-plane default as in Create is
   // bound.
   properties.SetTexture("_MainDepthTex",effect!=null&&effect.Depth!=null?effect.Depth:SystemInfo.usesReversedZBuffer?Texture2D.blackTexture:Texture2D.whiteTexture);
   properties.SetTexture("_MainScreenTex",effect!=null&&effect.Screen!=null?effect.Screen:Texture2D.blackTexture);
   if(DraratixNativeLighting.IsNative(target.sharedMaterial))DraratixNativeLighting.Camera(properties,transform,camera,DraratixNativeLighting.IsModel(target.sharedMaterial));
   // CameraBindings counts every completed binding.
   target.SetPropertyBlock(properties);CameraBindings++;}
 }
}
