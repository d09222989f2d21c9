/*
 * Runs in-game checks on the ported source effects: step trails, depth writes, ground dust and
 * lighting. Each check fills a result object, saves screenshots or pixel captures through
 * EvidencePath, and writes its result as JSON plus one tagged log line. The step and dust checks
 * are coroutines that drive the body through waits. They share the pilot's Body, TargetLock,
 * ActionUntil, LandingUntil and BoostGauge with the rest of the class. Each one records the values
 * it changes and puts them back in a finally block, so a check that stops early still leaves the
 * character usable.
 */
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Text;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using RoR2.Networking;
using UnityEngine.Networking;
using RoR2.UI;
using UnityEngine.AddressableAssets;
using EntityStates;
using MonoMod.RuntimeDetour;
using UnityEngine.Rendering;
using static UnityEngine.Object;
using RoR2.Audio;
using EvsaVel.OriginalEffects;
using EffectData = EvsaVel.OriginalEffects.EffectData;
namespace EvsaVel.Stage3Preview;
public sealed partial class DraratixPilot:MonoBehaviour{
 /// <summary>
 /// Fills e step by step, so a check that throws keeps its earlier fields. The finally block then
 /// restores the body and records whether both move handles were released.
 /// </summary>
 private IEnumerator SourceStepSmokeBody(StepEffectsCheck e){
  // The foot position and target-lock flag are captured before anything changes so the finally
  // block can put the body back where it started.
  DraratixSourceEffectCommands commands=GetComponent<DraratixSourceEffectCommands>();Vector3 origin=Body.footPosition;bool oldLock=TargetLock.Enabled;
  try{StopWeaponAction();OriginalMotion.Stop();TargetLock.Enabled=false;ActionUntil=LandingUntil=0f;BoostGauge=100f;
   // Starts true and is only ANDed afterwards, so one missing observation in any of the ten
   // side/angle cases makes the whole flag false.
   e.nativeRequestParity=true;
   // Exercise every dispatched side and its exact graph binding.
   foreach(bool rainbow in new[]{false,true})foreach(int put in new[]{-18000,-9000,0,9000,18000}){
     commands.PlayStep(rainbow,put);
     // Values are formatted as unpadded uppercase hex. A rainbow step must therefore produce
     // "0,420C2A89,…" style text that exactly matches what commands.Observed recorded; any change
     // to the formatting breaks the match.
     string request=string.Join(",",Array.ConvertAll(new uint[]{0,rainbow?1108078217u:319100175u,0xc1cf2d92u,1,1,rainbow?4u:0u},v=>v.ToString("X")));
     // The int angle is cast to uint in the default unchecked context, so put=-18000 wraps to
     // 0xFFFFB9B0 and the expected text for a normal step is "9,1,0,0,FFFFB9B0,0".
     string play=string.Join(",",Array.ConvertAll(new uint[]{9,1,rainbow?4u:0u,0,(uint)put,0},v=>v.ToString("X")));
     e.nativeRequestParity&=commands.Observed.Contains(request)&&commands.Observed.Contains(play);
     e.cases++;yield return null;}
   // The same pair of commands is sent in the finally block, which then expects MoveHandle(1,0)
   // and MoveHandle(1,4) to be null. Sending it here stops handles from the dispatch loop leaking
   // into the live-step checks.
   commands.Command(new uint[]{1,1,0});commands.Command(new uint[]{1,1,4});
   GetComponent<DraratixCharacterEffects>().Clear();yield return new WaitForEndOfFrame();yield return new WaitForEndOfFrame();
   // Request counters are snapshotted here so the later check can require exactly one new normal
   // request and no new rainbow request.
   int normalBefore=commands.OriginalStepRequests,rainbowBefore=commands.OriginalRainbowRequests;
   // Waits out StepRepeatRemaining plus a 0.04 s margin so StartStep is not refused by the repeat
   // timer. The same pattern comes before every later step.
   yield return new WaitForSeconds(StepRepeatRemaining+0.04f);
   StartStep("left");yield return new WaitForSeconds(0.04f);
   DraratixCharacterEffects.Handle h=commands.MoveHandle(1,0);
   // The handle lookup happens 0.04 s after the step, so the effect must already be bound by then.
   // A null handle counts as failure, not as an error.
   e.normalGraphBinding=h!=null&&h.Effect==319100175u;
   e.exclusiveNormalRoute=commands.OriginalStepRequests==normalBefore+1&&commands.OriginalRainbowRequests==rainbowBefore;
   e.rootYaw=new int[4];
   e.rootYaw[0]=SourceStepEffectYaw;
   // Sample while the emitter is live and then confirm disposal.
   float end=Time.time+.5f;
   while(Time.time<end){if(h!=null){e.maximumNormalStrips=Mathf.Max(e.maximumNormalStrips,h.Graph.Strip.Count);e.normalVisible|=h.VisibleFrames>0;
       if(!e.actualNormalPixels&&h.Graph.Strip.Count>10){e.normalPixels=Mathf.Max(e.normalPixels,StepCloseup(h.ActiveRenderers(),"normal"));e.actualNormalPixels=e.normalPixels>0;}}yield return null;}
   e.normalStripGeometry=e.maximumNormalStrips>0;yield return new WaitForEndOfFrame();
   ScreenCapture.CaptureScreenshot(EvidencePath("source_normal_step_actual.png"));
   // Waits a further 0.8 s and then expects the handle to report Disposed, which checks that the
   // emitter ends on its own. Nonfinite quad counts are added across both sides.
   yield return new WaitForSeconds(.8f);e.normalLifetime=h!=null&&h.Disposed;if(h!=null)e.sourceNonfiniteQuads+=h.NonfiniteSourceQuads;
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0f;BoostGauge=100f;
   // The right step is taken 0.1 s into a forward melee, with LandingUntil cleared just before the
   // step. The rainbow binding is then expected at MoveHandle(1,4).
   yield return new WaitForSeconds(StepRepeatRemaining+.04f);BeginForwardMelee();yield return new WaitForSeconds(.1f);LandingUntil=0f;
   StartStep("right");yield return new WaitForSeconds(.04f);h=commands.MoveHandle(1,4);
   e.rainbowGraphBinding=h!=null&&h.Effect==1108078217u;
   e.rootYaw[1]=SourceStepEffectYaw;
   end=Time.time+.3f;while(Time.time<end){if(h!=null){e.maximumRainbowStrips=Mathf.Max(e.maximumRainbowStrips,h.Graph.Strip.Count);e.rainbowVisible|=h.VisibleFrames>0;
       if(!e.actualRainbowPixels&&h.Graph.Strip.Count>10){e.rainbowPixels=Mathf.Max(e.rainbowPixels,StepCloseup(h.ActiveRenderers(),"rainbow"));e.actualRainbowPixels=e.rainbowPixels>0;}}yield return null;}
   e.rainbowStripGeometry=e.maximumRainbowStrips>0;yield return new WaitForEndOfFrame();
   ScreenCapture.CaptureScreenshot(EvidencePath("source_rainbow_strip_actual.png"));
   // The rainbow window is shorter (0.3 s sampling) but the disposal wait is longer (1.1 s) than
   // for the normal step.
   yield return new WaitForSeconds(1.1f);e.rainbowLifetime=h!=null&&h.Disposed;if(h!=null)e.sourceNonfiniteQuads+=h.NonfiniteSourceQuads;
   // Directional trails for both fixed-target requests.
   foreach(string direction in new[]{"front","back"}){
    StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0f;BoostGauge=100f;
    yield return new WaitForSeconds(StepRepeatRemaining+.04f);StartStep(direction);
    // rootYaw slots are fixed: 0 left, 1 right, 2 front, 3 back. Only the yaw is recorded for the
    // two directional steps.
    e.rootYaw[direction=="front"?2:3]=SourceStepEffectYaw;
    yield return new WaitForSeconds(.1f);}
   // Copies the full observed command log into the result so it is written out with the rest of
   // the check.
   e.observed=new string[commands.Observed.Count];commands.Observed.CopyTo(e.observed);
  }finally{
   commands.Command(new uint[]{1,1,0});commands.Command(new uint[]{1,1,4});
   // Teleports back to the saved foot position and zeroes velocity before restoring the lock, so
   // repeated runs start from the same spot.
   StopWeaponAction();OriginalMotion.Stop();TeleportHelper.TeleportBody(Body,origin);Body.characterMotor.velocity=Vector3.zero;ActionUntil=LandingUntil=0f;TargetLock.Enabled=oldLock;
   e.cleanup=commands.MoveHandle(1,0)==null&&commands.MoveHandle(1,4)==null;}
 }
 /// <summary>
 /// Builds a unit quad spanning 0–1 in x and y at a fixed z, as two triangles with a uniform
 /// colour. UV channel 2 repeats each vertex position with w=1, and normals, tangents and UV3 are
 /// filled so every vertex stream has defined values.
 /// </summary>
 private Mesh DepthQuad(float depth,Color color){var mesh=new Mesh();mesh.vertices=new[]{new Vector3(0,0,depth),new Vector3(0,1,depth),new Vector3(1,1,depth),new Vector3(1,0,depth)};mesh.uv=new[]{Vector2.zero,Vector2.up,Vector2.one,Vector2.right};mesh.colors=new[]{color,color,color,color};mesh.normals=new[]{Vector3.forward,Vector3.forward,Vector3.forward,Vector3.forward};mesh.tangents=new[]{new Vector4(1,0,0,1),new Vector4(1,0,0,1),new Vector4(1,0,0,1),new Vector4(1,0,0,1)};mesh.SetUVs(2,new List<Vector4>{new Vector4(0,0,depth,1),new Vector4(0,1,depth,1),new Vector4(1,1,depth,1),new Vector4(1,0,depth,1)});mesh.SetUVs(3,new List<Vector3>{Vector3.up,Vector3.up,Vector3.up,Vector3.up});mesh.triangles=new[]{0,1,2,0,2,3};mesh.RecalculateBounds();return mesh;}
 /// <summary>
 /// Clears to black with depth 1, then draws the near quad with depth writing on or off and the far
 /// quad with it always off. If the near quad wrote depth, the far quad fails the depth test and
 /// the centre pixel (8,8) stays red; otherwise it turns green.
 /// </summary>
 private Color DepthPixel(Material material,Mesh near,Mesh far,RenderTexture target,Texture2D pixels,bool writes){
  Graphics.SetRenderTarget(target);GL.Clear(true,true,Color.black,1f);GL.sRGBWrite=false;
  material.SetFloat("_MainZWrite",writes?1f:0f);material.SetPass(0);Graphics.DrawMeshNow(near,Matrix4x4.identity);
  material.SetFloat("_MainZWrite",0f);material.SetPass(0);Graphics.DrawMeshNow(far,Matrix4x4.identity);
  RenderTexture.active=target;pixels.ReadPixels(new Rect(0,0,16,16),0,0,false);pixels.Apply();return pixels.GetPixel(8,8);
 }
 /// <summary>
 /// For three effect elements, checks that the created material enables depth writing, then renders
 /// the near/far pair with writes forced on and off. The result is always written, including on
 /// failure, with cleanup set after every created object is destroyed.
 /// </summary>
 private void DepthWriteSmoke(){
  var r=new DepthCheck{enabled=new Color[3],disabled=new Color[3],sourceDepthEnabled=true,nearOccludesFar=true,disabledControlShowsFar=true};
  var materials=new List<Material>();Mesh near=null,far=null;RenderTexture target=null;Texture2D pixels=null;var oldRT=RenderTexture.active;var oldSrgb=GL.sRGBWrite;
  // In view space the quads sit at distances 0.2 (red) and 0.6 (green), both inside the 0.1–1
  // ortho range set below.
  try{near=DepthQuad(-.2f,Color.red);far=DepthQuad(-.6f,Color.green);target=new RenderTexture(16,16,24,RenderTextureFormat.ARGBFloat,RenderTextureReadWrite.Linear);target.Create();
   pixels=new Texture2D(16,16,TextureFormat.RGBAFloat,false,true);
   // files and elements are parallel arrays: variant i reads element elements[i] of the effect
   // file keyed by files[i].
   uint[] files={3422290885u,4204361643u,4204361643u};int[] elements={1,31,33};
   for(int i=0;i<3;i++){var data=EffectData.Read(DraratixExtraEffectResources.GetOriginal(DraratixCharacterEffectFiles.Files[files[i]]));var element=data.Elements[elements[i]];
    var material=DraratixNativeMainMaterial.CreateSource(data,element,0);materials.Add(material);
    // Read before any override below, so this reflects the value CreateSource derived from the
    // effect data.
    r.sourceDepthEnabled&=material.GetFloat("_MainZWrite")==1f;
    // This is an off-screen render-to-texture fixture, not an original effect.
    DraratixNativeMainMaterial.FixtureMatrices(material);
    // Overrides the fixture matrices with an orthographic projection adjusted by
    // GetGPUProjectionMatrix for rendering into a texture, and an identity view. Each matrix
    // column goes into its own vector property.
    var projection=GL.GetGPUProjectionMatrix(Matrix4x4.Ortho(0,1,0,1,.1f,1f),true);
    for(int row=0;row<4;row++)material.SetVector("_MainView"+(8+row),projection.GetColumn(row));
    for(int row=0;row<4;row++)material.SetVector("_MainView"+(4+row),Matrix4x4.identity.GetColumn(row));material.SetTexture("_MainTex",Texture2D.whiteTexture);
    // One/Zero blending makes each draw overwrite the pixel. ZTest 4 is CompareFunction.LessEqual
    // and cull 0 turns culling off, so only depth decides the colour.
    material.SetFloat("_MainSrcBlend",(float)BlendMode.One);material.SetFloat("_MainDstBlend",(float)BlendMode.Zero);material.SetFloat("_MainZTest",4f);material.SetFloat("_MainCull",0f);
    // The integer bit pattern 1<<18 is reinterpreted as a float so the shader receives those exact
    // bits in the vector's x component.
    material.SetVector("_MainDraw1",new Vector4(BitConverter.ToSingle(BitConverter.GetBytes(1u<<18),0),0,1,0));material.SetVector("_MainDraw2",new Vector4(0,100,0,0));
    r.enabled[i]=DepthPixel(material,near,far,target,pixels,true);r.disabled[i]=DepthPixel(material,near,far,target,pixels,false);
    // Thresholds leave room for float noise: writes on must show red with essentially no green,
    // and writes off must show green with essentially no red.
    r.nearOccludesFar&=r.enabled[i].r>.05f&&r.enabled[i].g<.001f;r.disabledControlShowsFar&=r.disabled[i].g>.05f&&r.disabled[i].r<.001f;r.variants++;
   }
  }catch(Exception e){r.failure=e.ToString();Debug.LogError("[EvsaVel] Depth QA "+e);}finally{
   // The previous render target and sRGB-write state are restored before destroying resources, so
   // the game's rendering is not left pointed at the fixture texture.
   GL.sRGBWrite=oldSrgb;RenderTexture.active=oldRT;foreach(var material in materials)Destroy(material);
   if(near!=null)Destroy(near);if(far!=null)Destroy(far);
   if(target!=null){target.Release();Destroy(target);}if(pixels!=null)Destroy(pixels);r.cleanup=true;
  }
  File.WriteAllText(EvidencePath("source_depth_smoke.json"),JsonUtility.ToJson(r,true));Debug.Log("[EvsaVel.Playable] SOURCE_DEPTH "+JsonUtility.ToJson(r));
 }
 /// <summary>
 /// Steps the inner enumerator by hand because C# does not allow yield return inside a try block
 /// that has a catch clause. An exception is stored in failure, the loop stops, and the JSON is
 /// still written.
 /// </summary>
 private IEnumerator DustSmoke(){var e=new DustCheck();var inner=DustSmokeBody(e);while(true){bool next;object current;try{next=inner.MoveNext();current=next?inner.Current:null;}catch(Exception ex){e.failure=ex.ToString();Debug.LogError("[EvsaVel] Dust QA "+ex);break;}if(!next)break;yield return current;}File.WriteAllText(EvidencePath("source_dust_smoke.json"),JsonUtility.ToJson(e,true));Debug.Log("[EvsaVel.Playable] SOURCE_DUST "+JsonUtility.ToJson(e));}
 private IEnumerator DustSmokeBody(DustCheck e){
  // Gravity scale, foot position and lock state are saved for the finally block. dust and fixture
  // start null so cleanup can tell what was actually created.
  var motor=Body.characterMotor;float gravity=motor.gravityScale;Vector3 foot=Body.footPosition;bool oldLock=TargetLock.Enabled;DraratixSourceDust dust=null;DraratixCharacterEffects.Handle fixture=null;
  var effects=GetComponent<DraratixCharacterEffects>();
  try{
   StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0f;TargetLock.Enabled=false;motor.velocity=Vector3.zero;
   // After the {5,9} command, the dust component is fetched and 0.2 s later is expected to show
   // the stationary-ground effect key.
   var commands=GetComponent<DraratixSourceEffectCommands>();commands.Command(new uint[]{5,9});dust=GetComponent<DraratixSourceDust>();
   yield return new WaitForSeconds(.2f);
   e.groundStationary=dust!=null&&dust.Current==1298601933u;
   e.sourceCommandsHandled=commands.UnsupportedMask==0;
   // Velocity is set every frame for 0.4 s so the body keeps moving for the whole window instead
   // of relying on one push.
   float end=Time.time+.4f;while(Time.time<end){motor.velocity=Vector3.forward*12f;yield return null;}e.groundMoving=dust.Current==3563996791u;
   e.sourceGeometryVisible=dust.Visible;yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(EvidencePath("source_dust_moving_actual.png"));
   // Zero gravity, an 8-unit lift and a forced unground keep the body airborne, where the dust
   // effect is expected to clear to 0.
   motor.gravityScale=0f;TeleportHelper.TeleportBody(Body,foot+Vector3.up*8f);motor.Motor.ForceUnground(.5f);motor.velocity=Vector3.zero;
   yield return new WaitForSeconds(.1f);e.airSuppressed=dust.Current==0;
   motor.gravityScale=gravity;TeleportHelper.TeleportBody(Body,foot+Vector3.up*.1f);
   // Waits up to 3 s for landing, so a body that never grounds still lets the check go on and fail
   // on the next fields instead of hanging.
   float deadline=Time.time+3f;while(!motor.isGrounded&&Time.time<deadline)yield return null;motor.velocity=Vector3.zero;yield return new WaitForSeconds(.15f);
   // A diagnostic string only, recording dust state just before the request, so a failed
   // post-landing check can be read from the JSON.
   e.landingBeforeRequest="requested="+dust.Requested+" contacts="+dust.GroundFrames+" effect="+dust.Current.ToString("X8")+" velocity="+motor.velocity;
   commands.Command(new uint[]{5,9});yield return new WaitForSeconds(.15f);
   // After landing, a fresh request must produce an effect with at least two ground-contact frames
   // counted.
   e.groundRequestAfterLanding=dust.Current!=0u&&dust.Requested&&dust.GroundFrames>=2;
   commands.Command(new uint[]{6,1});yield return null;
   // Only one frame passes after the stop command, so the request flag and the effect must both
   // clear within that frame.
   e.stopRequest=!dust.Requested&&dust.Current==0u;
   commands.Command(new uint[]{5,9});yield return new WaitForSeconds(.1f);commands.Command(new uint[]{6,256});yield return null;
   e.instantDelete=dust.Current==0u&&!dust.Requested;
   // Each of the five graphs is played at a point 8 units in front of the game camera, independent
   // of the character.
   e.allFiveGraphs=true;var camera=DraratixMissileEffectAssets.Camera();var center=camera.transform.position+camera.transform.forward*8f;
   foreach(uint key in new uint[]{1298601933u,1417422476u,3563996791u,3447027510u,2136044879u}){
    fixture=effects.Play(key,()=>Matrix4x4.TRS(center,Quaternion.identity,Vector3.one),.25f);yield return new WaitForSeconds(.2f);
    // A graph passes only if it was created, has no failure, built at least one leaf and was
    // visible for at least one frame.
    e.allFiveGraphs&=fixture!=null&&fixture.Failure==null&&fixture.Graph.MaximumLeaves>0&&fixture.VisibleFrames>0;
    if(fixture!=null){
      yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(EvidencePath("source_dust_graph_"+key.ToString("X8")+".png"));
      // Each fixture is stopped and the variable cleared before the next key, so the finally block
      // only stops one still in flight.
      yield return new WaitForEndOfFrame();fixture.Stop();fixture=null;}
    yield return new WaitForSeconds(.08f);}
   e.starts=dust.Starts;e.stops=dust.Stops;e.sourceMask=commands.UnsupportedMask;
  }finally{
   // Always remove mod-owned fixtures first.
   if(fixture!=null)fixture.Stop();if(dust!=null)dust.Command(new uint[]{6,256});
   // cleanup is true when no dust component exists or it no longer reports a request.
   motor.gravityScale=gravity;TeleportHelper.TeleportBody(Body,foot);motor.velocity=Vector3.zero;TargetLock.Enabled=oldLock;e.cleanup=dust==null||!dust.Requested;
  }
 }
 /// <summary>
 /// Computes a reference lighting value. The fixed axis is turned by angle in its xy components and
 /// its z is negated; then, for each of three fixed unit normals, the clamped facing of -light and
 /// of the turned axis are multiplied and summed. Example: with light (0,0,-1) every -light·normal
 /// is negative, so the sum is 0 and the result is 0·0.625 + 1·0.5 + 0.175 = 0.675.
 /// </summary>
 private static float LightingRotationExpected(Vector3 light,float angle){var axis=new Vector3(.8f,.4f,.2f).normalized;var rotated=new Vector3(axis.y*Mathf.Sin(angle)-axis.x*Mathf.Cos(angle),-axis.y*Mathf.Cos(angle)-axis.x*Mathf.Sin(angle),-axis.z);float value=0f;var normals=new[]{new Vector3(0,.816497f,-.57735f),new Vector3(.707107f,-.408248f,-.57735f),new Vector3(-.707107f,-.408248f,-.57735f)};foreach(var normal in normals)value+=Mathf.Clamp01(Vector3.Dot(-light,normal))*Mathf.Clamp01(Vector3.Dot(rotated,normal))*.31831f;return Mathf.Clamp01(value)*.625f+Mathf.Clamp01(-light.z)*.5f+.175f;}
 private Color LightingPixel(Material material,Mesh mesh,RenderTexture target,Texture2D pixels){
  var oldRT=RenderTexture.active;var oldSrgb=GL.sRGBWrite;
  // Throws if the material's first pass cannot be set up, rather than returning the cleared pixel
  // as if it were a lit result.
  try{Graphics.SetRenderTarget(target);GL.Clear(true,true,Color.clear);GL.sRGBWrite=false;if(!material.SetPass(0))throw new InvalidOperationException("Native lighting shader pass unavailable");
   Graphics.DrawMeshNow(mesh,Matrix4x4.identity);RenderTexture.active=target;pixels.ReadPixels(new Rect(0,0,16,16),0,0,false);pixels.Apply();return pixels.GetPixel(8,8);
  }finally{GL.sRGBWrite=oldSrgb;RenderTexture.active=oldRT;}
 }
 /// <summary>
 /// Renders only the given renderers with a private camera and returns the count of pixels with any
 /// nonzero RGB (alpha is ignored). Returns 0 for an empty array.
 /// </summary>
 private int LightingCloseup(Renderer[] renderers,string name){
  if(renderers.Length==0)return 0;var layers=new int[renderers.Length];GameObject camera=null;RenderTexture target=null;Texture2D pixels=null;var oldRT=RenderTexture.active;
  try{
   // Searches layers 31 down to 24 for one that no renderer in the scene uses, so the closeup
   // camera sees nothing else.
   int isolated=-1;for(int layer=31;layer>=24;layer--){bool used=false;foreach(var existing in FindObjectsOfType<Renderer>())if(existing.gameObject.layer==layer){used=true;break;}if(!used){isolated=layer;break;}}
   if(isolated<0)throw new InvalidOperationException("No isolated source lighting layer");
   // Original layers are saved per renderer before the move, and the finally block restores them,
   // skipping renderers destroyed in the meantime.
   var bounds=renderers[0].bounds;for(int i=0;i<renderers.Length;i++){layers[i]=renderers[i].gameObject.layer;renderers[i].gameObject.layer=isolated;bounds.Encapsulate(renderers[i].bounds);}
   camera=new GameObject("Owned source lighting closeup");var cam=camera.AddComponent<Camera>();cam.enabled=false;cam.clearFlags=CameraClearFlags.SolidColor;cam.backgroundColor=Color.black;cam.cullingMask=1<<isolated;cam.nearClipPlane=.0001f;cam.farClipPlane=10000f;cam.fieldOfView=40f;
   // The camera sits on +Z of the bounds centre at twice the bounds diagonal, with a minimum of
   // 0.03. Bounds of size (1,1,1) put it about 3.46 units away.
   camera.transform.position=bounds.center+Vector3.forward*Mathf.Max(.03f,bounds.size.magnitude*2f);camera.transform.LookAt(bounds.center,Vector3.up);
   // The camera is disabled and rendered once by hand, so it never draws during normal frames.
   target=new RenderTexture(256,256,24,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear);target.Create();cam.targetTexture=target;cam.Render();RenderTexture.active=target;
   pixels=new Texture2D(256,256,TextureFormat.RGBA32,false,true);pixels.ReadPixels(new Rect(0,0,256,256),0,0,false);pixels.Apply();int lit=0;foreach(var p in pixels.GetPixels32())if(p.r>0||p.g>0||p.b>0)lit++;File.WriteAllBytes(EvidencePath("lighting_actual_"+name+".png"),pixels.EncodeToPNG());return lit;
  }finally{for(int i=0;i<renderers.Length;i++)if(renderers[i]!=null)renderers[i].gameObject.layer=layers[i];RenderTexture.active=oldRT;if(target!=null){target.Release();Destroy(target);}if(pixels!=null)Destroy(pixels);if(camera!=null){camera.SetActive(false);Destroy(camera);}}
 }
 private IEnumerator LightingSmoke(){
  // With no checkpoint component the result carries only a failure message, and the JSON is still
  // written. The coroutine finishes without waiting any frames.
  var checkpoints=Body.GetComponent<DraratixSourceLightingCheckpoints>();var r=checkpoints==null?new LightingCheck{failure="No native GameObjectLighting"}:checkpoints.CaptureCheck();
  File.WriteAllText(EvidencePath("source_lighting_smoke.json"),JsonUtility.ToJson(r,true));Debug.Log("[EvsaVel.Playable] SOURCE_LIGHTING "+JsonUtility.ToJson(r));yield break;
 }
}
