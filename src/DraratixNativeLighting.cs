/*
 * Turns materials into lit variants by swapping in shaders loaded from embedded asset bundles and
 * writing their per-draw constants. Apply picks one of four shader labels from flag bits, attaches
 * a normal map, clears the scene vectors and fills the draw vectors. Camera then supplies
 * per-renderer view matrices and sun lighting through a MaterialPropertyBlock. Shaders, bundles
 * and normal maps are cached in static dictionaries on first use, and Dispose frees them so later
 * calls reload.
 */
using EvsaVel.OriginalEffects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvsaVel.Stage3Preview {
public static class DraratixNativeLighting {
 /// <summary>
 /// Missing resources throw with the name. The checked cast throws for streams longer than
 /// int.MaxValue.
 /// </summary>
 static byte[] Resource(string name){using(Stream s=typeof(DraratixNativeLighting).Assembly.GetManifestResourceStream("EvsaVel."+name)){if(s==null)throw new InvalidDataException(name);byte[] b=new byte[checked((int)s.Length)];for(int off=0;off<b.Length;){int n=s.Read(b,off,b.Length-off);if(n<=0)throw new EndOfStreamException();off+=n;}return b;}}
 /// <summary>
 /// A bundle and its shader are cached only after the bundle proves to hold exactly one supported
 /// shader; otherwise an exception is thrown.
 /// </summary>
 static Shader Get(string label){Shader result;if(shaders.TryGetValue(label,out result))return result;AssetBundle bundle=AssetBundle.LoadFromMemory(Resource(label+"_054.bundle"));if(bundle==null)throw new InvalidDataException("Source lighting bundle "+label);Shader[] found=bundle.LoadAllAssets<Shader>();if(found.Length!=1||!found[0].isSupported)throw new InvalidDataException("Source lighting unsupported "+label);bundles.Add(label,bundle);shaders.Add(label,found[0]);return found[0];}
 /// <summary>
 /// All maps load in one pass on the first call. The layout is an 8-byte ASCII header, an int
 /// count, then for each entry a uint id, an int length and PNG bytes. Each decoded map must match
 /// its SHA-256 of RGBA bytes; one id has its own expected hash and all others share the other. On
 /// a mismatch, rows are flipped vertically (row y moves to height-1-y) and the hash is checked
 /// again. A key that is not in the cache throws from the dictionary indexer.
 /// </summary>
 public static Texture2D Normal(uint key){if(normals.Count==0){using(BinaryReader r=new BinaryReader(new MemoryStream(Resource("normal_maps_054.bin")))){if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HANRM054")throw new InvalidDataException("Source normal header");int count=r.ReadInt32();for(int i=0;i<count;i++){uint id=r.ReadUInt32();int n=r.ReadInt32();Texture2D t=new Texture2D(2,2,TextureFormat.RGBA32,false,true){name="OriginalLinearNormal_"+id.ToString("X8"),wrapMode=TextureWrapMode.Clamp};if(!ImageConversion.LoadImage(t,r.ReadBytes(n),false))throw new InvalidDataException("Source normal PNG");string expected=id==0x5C6B33BA?"606e83a9eeff63d0b88de943743b6007ee86845b38dc679ee9123b587e521e2b":"06a6887c1d91bea642ea6c36dc1360e6b12e8a85f4049fd0e1f3d423e8e2fe41";if(RGBAHash(t)!=expected){Color32[] pixels=t.GetPixels32();Color32[] vertical=new Color32[pixels.Length];for(int y=0;y<t.height;y++)Array.Copy(pixels,y*t.width,vertical,(t.height-1-y)*t.width,t.width);t.SetPixels32(vertical);t.Apply(false,false);if(RGBAHash(t)!=expected)throw new InvalidDataException("Original normal RGBA provenance");}normals.Add(id,t);}}}return normals[key];}
 public static bool IsNative(Material m)=>m!=null&&m.shader!=null&&m.shader.name.StartsWith("EvsaVel/OriginalLighting054/",StringComparison.Ordinal);
 /// <summary>
 /// Model variants are told apart from face variants only by the "/model_" segment of the shader
 /// name.
 /// </summary>
 public static bool IsModel(Material m)=>IsNative(m)&&m.shader.name.Contains("/model_");
 /// <summary>
 /// Bits reinterprets the bit pattern instead of converting the value, so 0x4 becomes a tiny float
 /// rather than 4.0 and the flags survive inside a vector.
 /// </summary>
 static float Bits(uint n)=>BitConverter.ToSingle(BitConverter.GetBytes(n),0);
 /// <summary>
 /// A zero pack leaves the material unchanged. Kind 3 selects a model label: with bit 4 set it
 /// picks model_lit_highlight if bit 1 is also set, otherwise model_highlight; without bit 4 it
 /// picks model_lit. Every other kind uses face_lit. Flag starts from the bits of _MainDraw0.z; for
 /// example, pack 5 adds 0x4 and 0x20000.
 /// </summary>
 public static void Apply(Material material,EffectData data,Element e,int pass){uint pack=e.U(0x1C4);if(pack==0)return;bool model=e.Kind==3;string label=model?((pack&0x4)!=0?(((pack&1)!=0)?"model_lit_highlight":"model_highlight"):"model_lit"):"face_lit";Vector4 draw0=material.GetVector("_MainDraw0");Vector4 draw1=material.GetVector("_MainDraw1");uint flag=BitConverter.ToUInt32(BitConverter.GetBytes(draw0.z),0);if((pack&1)!=0)flag|=0x4;if((pack&2)!=0)flag|=0x800;if((pack&4)!=0)flag|=0x20000;
  // Models with a normal map also set flag 0x8; without one, Unity's flat default normal texture
  // is bound.
  material.shader=Get(label);if(e.U(0x1C8)!=0){material.SetTexture("_MainNormalTex",Normal(e.U(0x1C8)));if(model)flag|=0x8;}else material.SetTexture("_MainNormalTex",Texture2D.normalTexture);
  // Camera later fills _MainScene10 and _MainScene11 per renderer through the property block.
  for(int i=0;i<22;i++)material.SetVector("_MainScene"+i,Vector4.zero);
  if(model){material.SetTexture("_MainLightMapA",Texture2D.whiteTexture);material.SetTexture("_MainLightMapB",Texture2D.whiteTexture);
   // One shared single-element buffer holds white color, identity rotation rows and full 0..1 UV
   // rectangles. Its stride is the marshalled size of nine Vector4s, 144 bytes.
   if(modelIdentity==null){modelIdentity=new ComputeBuffer(1,Marshal.SizeOf(typeof(ModelInfo)),ComputeBufferType.Structured);modelIdentity.SetData(new[]{new ModelInfo{Color=Vector4.one,R0=new Vector4(1,0,0,0),R1=new Vector4(0,1,0,0),R2=new Vector4(0,0,1,0),R3=new Vector4(0,0,0,1),UV0=new Vector4(0,0,1,1),UV1=new Vector4(0,0,1,1),UV2=new Vector4(0,0,1,1),UV3=new Vector4(0,0,1,1)}});}
   // For models, the flag moves to _MainDraw1.x, the old _MainDraw0.w moves to _MainDraw1.z, and
   // draw1.x and draw1.y shift into _MainDraw2.w and _MainDraw3.x. _MainDraw6 to _MainDraw9
   // receive identity columns.
   material.SetBuffer("_MainModelInstances",modelIdentity);material.SetVector("_MainInstanceOffset0",Vector4.zero);material.SetVector("_MainDraw0",new Vector4(draw0.x,draw0.y,0,0));material.SetVector("_MainDraw1",new Vector4(Bits(flag),0,draw0.w,e.F(0x230)*DraratixProjectileRules.WorldScale));material.SetVector("_MainDraw2",new Vector4(e.F(0x234),e.F(0x274),e.U(0x278),draw1.x));material.SetVector("_MainDraw3",new Vector4(draw1.y,e.F(0x2C4),0,0));Float4 aura=e.V(0x210),extra=e.V(0x220);material.SetVector("_MainDraw4",new Vector4(aura.X,aura.Y,aura.Z,aura.W));material.SetVector("_MainDraw5",new Vector4(extra.X,extra.Y,extra.Z,extra.W));for(int i=0;i<4;i++)material.SetVector("_MainDraw"+(6+i),Matrix4x4.identity.GetColumn(i));
  }else{draw0.z=Bits(flag);material.SetVector("_MainDraw0",draw0);material.SetVector("_MainDraw1",draw1);}
  // A 1x1 black cubemap is built once and bound whenever no custom reflection is set.
  if(blackCube==null){blackCube=new Cubemap(1,TextureFormat.RGBA32,false);foreach(CubemapFace f in new[]{CubemapFace.PositiveX,CubemapFace.NegativeX,CubemapFace.PositiveY,CubemapFace.NegativeY,CubemapFace.PositiveZ,CubemapFace.NegativeZ})blackCube.SetPixel(f,0,0,Color.black);blackCube.Apply();}material.SetTexture("_MainCube",RenderSettings.customReflection!=null?RenderSettings.customReflection:blackCube);
 }
 /// <summary>
 /// The view matrix takes the renderer into camera space; models add a uniform WorldScale scale.
 /// Columns go to _MainView0-3 and the inverse columns to _MainView4-7.
 /// </summary>
 public static void Camera(MaterialPropertyBlock block,Transform renderer,Camera camera,bool model){Matrix4x4 view=camera.worldToCameraMatrix*renderer.localToWorldMatrix*(model?Matrix4x4.Scale(Vector3.one*DraratixProjectileRules.WorldScale):Matrix4x4.identity),inverse=view.inverse;for(int i=0;i<4;i++){block.SetVector("_MainView"+i,view.GetColumn(i));block.SetVector("_MainView"+(4+i),inverse.GetColumn(i));}
  // Light direction points toward the sun, or straight up with no sun, and is expressed in the
  // renderer's local space. Color is the linear sun color times its intensity, or ambient light
  // when there is no sun.
  Light sun=RenderSettings.sun;Vector3 dir=sun!=null?-sun.transform.forward:Vector3.up;dir=renderer.InverseTransformDirection(dir).normalized;Color c=sun!=null?sun.color.linear*sun.intensity:RenderSettings.ambientLight.linear;block.SetVector("_MainScene10",new Vector4(dir.x,dir.y,dir.z,0));block.SetVector("_MainScene11",new Vector4(c.r,c.g,c.b,1));}
 /// <summary>
 /// The hash covers raw bytes in pixel order, so it changes with row order; that is why Normal can
 /// detect a flipped image.
 /// </summary>
 public static string RGBAHash(Texture2D texture){Color32[] pixels=texture.GetPixels32();byte[] bytes=new byte[pixels.Length*4];for(int i=0;i<pixels.Length;i++){bytes[i*4]=pixels[i].r;bytes[i*4+1]=pixels[i].g;bytes[i*4+2]=pixels[i].b;bytes[i*4+3]=pixels[i].a;}using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Clearing the dictionaries makes the next Get or Normal call load from the resources again.
 /// </summary>
 public static void Dispose(){if(modelIdentity!=null){modelIdentity.Release();modelIdentity=null;}foreach(Texture2D t in normals.Values)UnityEngine.Object.Destroy(t);normals.Clear();if(blackCube!=null)UnityEngine.Object.Destroy(blackCube);blackCube=null;foreach(AssetBundle b in bundles.Values){if(b!=null)b.Unload(true);}bundles.Clear();shaders.Clear();}
 /// <summary>
 /// Sequential layout keeps the marshalled size equal to the buffer stride.
 /// </summary>
 static readonly Dictionary<string,AssetBundle> bundles=new Dictionary<string,AssetBundle>();static readonly Dictionary<string,Shader> shaders=new Dictionary<string,Shader>();static readonly Dictionary<uint,Texture2D> normals=new Dictionary<uint,Texture2D>();static ComputeBuffer modelIdentity;static Cubemap blackCube;[StructLayout(LayoutKind.Sequential)]struct ModelInfo{public Vector4 Color,R0,R1,R2,R3,UV0,UV1,UV2,UV3;}
}
}
