/*
 * Captures the camera's color and a float depth texture before transparent geometry draws, then
 * runs a post effect on the finished frame. It does this only while DraratixEffectPostScene
 * reports an active scene. OnPreCull builds or frees the capture buffer and its two textures.
 * OnRenderImage renders the post material into a temporary texture and passes it through the
 * bridge shader's gamma pass to the target. All instances share one lazily loaded bridge material
 * and quad. Any exception is stored in Failure and the frame falls back to a plain copy.
 */
using EvsaVel.OriginalEffects;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvsaVel.Stage3Preview {
public sealed class DraratixEffectCamera : MonoBehaviour {
 /// <summary>
 /// Shared by every instance and created on the first Bridge call; DisposeAssets destroys them, and
 /// the next Bridge call loads them again.
 /// </summary>
 static AssetBundle bundle;static Material bridge;static Mesh quad;
 /// <summary>
 /// capture, depth and screen are created together in Prepare and freed together in Release; width
 /// and height are the pixel size they were built for.
 /// </summary>
 Camera scene;CommandBuffer capture;RenderTexture depth,screen;int width,height;
 public int CapturedFrames,PostFrames;public string Failure;
 public RenderTexture Depth=>depth;public RenderTexture Screen=>screen;
 /// <summary>
 /// The resource is read in a loop because Read may return fewer bytes than asked, and a stream
 /// that ends early throws. The bundle must hold exactly one supported shader. The quad spans clip
 /// space from -1 to 1 with UV (0,0) at the bottom left, so drawing it with the identity matrix
 /// covers the whole target.
 /// </summary>
 public static Material Bridge(){if(bridge!=null)return bridge;using(Stream s=typeof(DraratixEffectCamera).Assembly.GetManifestResourceStream("EvsaVel.host_bridge_053.bundle")){if(s==null)throw new InvalidDataException("Host effect bridge absent");byte[] b=new byte[checked((int)s.Length)];for(int o=0;o<b.Length;){int n=s.Read(b,o,b.Length-o);if(n<=0)throw new EndOfStreamException();o+=n;}bundle=AssetBundle.LoadFromMemory(b);}if(bundle==null)throw new InvalidDataException("Host bridge rejected");Shader[] shaders=bundle.LoadAllAssets<Shader>();if(shaders.Length!=1||!shaders[0].isSupported)throw new InvalidDataException("Host bridge unsupported");bridge=new Material(shaders[0]);quad=new Mesh{name="HostEffectBridgeQuad"};quad.vertices=new[]{new Vector3(-1,-1,0),new Vector3(-1,1,0),new Vector3(1,1,0),new Vector3(1,-1,0)};quad.uv=new[]{Vector2.zero,Vector2.up,Vector2.one,Vector2.right};quad.colors=new[]{Color.white,Color.white,Color.white,Color.white};quad.triangles=new[]{0,1,2,0,2,3};return bridge;}
 /// <summary>
 /// sRGB writes are enabled only in Linear color space and only for the backbuffer (null) or an
 /// sRGB target. The finally block restores the previous sRGB state and active texture even when
 /// SetPass fails.
 /// </summary>
 public static void Decode(Texture source,RenderTexture target){Material m=Bridge();m.SetTexture("_MainTex",source);RenderTexture previous=RenderTexture.active;bool sRGB=GL.sRGBWrite;try{Graphics.SetRenderTarget(target);GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear&&(target==null||target.sRGB);if(!m.SetPass(0))throw new InvalidOperationException("Host gamma bridge pass unavailable");Graphics.DrawMeshNow(quad,Matrix4x4.identity);}finally{GL.sRGBWrite=sRGB;RenderTexture.active=previous;}}
 /// <summary>
 /// Unload(true) also unloads the objects loaded from the bundle; clearing the fields makes the
 /// next Bridge call rebuild everything.
 /// </summary>
 public static void DisposeAssets(){if(bridge!=null)UnityEngine.Object.Destroy(bridge);if(quad!=null)UnityEngine.Object.Destroy(quad);if(bundle!=null)bundle.Unload(true);bridge=null;quad=null;bundle=null;}
 void Awake(){scene=GetComponent<Camera>();}public static DraratixEffectCamera Ensure(Camera camera){if(camera==null)return null;DraratixEffectCamera v=camera.GetComponent<DraratixEffectCamera>();if(v==null)v=camera.gameObject.AddComponent<DraratixEffectCamera>();return v;}
 /// <summary>
 /// When no post scene is active, resources are freed so nothing is captured. After a failure,
 /// Release clears capture, so the next frame retries Prepare from scratch.
 /// </summary>
 void OnPreCull(){try{if(!DraratixEffectPostScene.AnyActive){Release();return;}Prepare();}catch(Exception e){Failure=e.ToString();Debug.LogError("[EvsaVel] Effect camera "+e);Release();}}
 /// <summary>
 /// Rebuilds only when capture is missing or the pixel size changed, for example a resize from
 /// 1920x1080 to 1280x720. Max(1, …) keeps texture sizes valid for a zero-size viewport. At
 /// BeforeForwardAlpha, screen receives the scene before transparent drawing, and pass 1 of the
 /// bridge material fills depth.
 /// </summary>
 void Prepare(){int nextWidth=Mathf.Max(1,scene.pixelWidth),nextHeight=Mathf.Max(1,scene.pixelHeight);if(capture!=null&&nextWidth==width&&nextHeight==height)return;Release();width=nextWidth;height=nextHeight;scene.depthTextureMode|=DepthTextureMode.Depth;depth=new RenderTexture(width,height,0,RenderTextureFormat.ARGBFloat,RenderTextureReadWrite.Linear){name="Draratix native depth channels",filterMode=FilterMode.Point};depth.Create();screen=new RenderTexture(width,height,0,RenderTextureFormat.DefaultHDR,RenderTextureReadWrite.Linear){name="Draratix native pre-particle scene"};screen.Create();Material m=Bridge();capture=new CommandBuffer{name="Draratix original particle scene inputs"};capture.Blit(BuiltinRenderTextureType.CurrentActive,screen);capture.SetRenderTarget(depth);capture.DrawMesh(quad,Matrix4x4.identity,m,0,1);scene.AddCommandBuffer(CameraEvent.BeforeForwardAlpha,capture);}
 void OnPostRender(){if(capture!=null)CapturedFrames++;}
 /// <summary>
 /// The intermediate matches the source size and format but has no depth buffer, no MSAA and no
 /// sRGB conversion, so Decode alone controls the final gamma. The temporary texture is always
 /// returned in finally.
 /// </summary>
 void OnRenderImage(RenderTexture source,RenderTexture target){try{Vector4[] uniforms;if(!DraratixEffectPostScene.TryBuild(scene,out uniforms)){Graphics.Blit(source,target);return;}RenderTextureDescriptor descriptor=source.descriptor;descriptor.depthBufferBits=0;descriptor.msaaSamples=1;descriptor.sRGB=false;RenderTexture intermediate=RenderTexture.GetTemporary(descriptor);try{DraratixOriginalPostMaterial.Render(source,intermediate,uniforms);Decode(intermediate,target);PostFrames++;DraratixEffectPostScene.ActualPostFrames++;}finally{RenderTexture.ReleaseTemporary(intermediate);}}catch(Exception e){Failure=e.ToString();Debug.LogError("[EvsaVel] Original post failed: "+e);Graphics.Blit(source,target);}}
 /// <summary>
 /// Each resource is nulled after being freed, so repeated calls do nothing.
 /// </summary>
 void Release(){if(capture!=null){scene.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha,capture);capture.Release();capture=null;}if(depth!=null){depth.Release();UnityEngine.Object.Destroy(depth);depth=null;}if(screen!=null){screen.Release();UnityEngine.Object.Destroy(screen);screen=null;}}
 /// <summary>
 /// After the component is re-enabled, the next OnPreCull recreates the capture.
 /// </summary>
 void OnDisable(){Release();}void OnDestroy(){Release();}
}
}
