/*
 * Runs in-game smoke checks on the pilot's combat visuals and saves what they find as evidence
 * files. The main-material check draws a tinted quad offscreen with an older and a newer material
 * and reads back the centre pixel. It then fires the main weapon from a hover and counts bullets,
 * muzzle effects and pool drops. The character-effects check plays each listed effect in front of
 * the camera, tests that a time scale of zero freezes a graph, and then chains into further smoke
 * coroutines. The coroutines that change position, items, aim, lock, gravity or time scale put
 * them back in finally blocks, and the two smoke coroutines also write their JSON there, so
 * results are saved even when a step throws.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using System.Reflection;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
    public sealed partial class DraratixPilot:MonoBehaviour {
IEnumerator MainMaterialSmoke() {
            var e=new MainMaterialCheck();
            var native=GetComponent<DraratixOriginalParticleEffects>();
            var bullets=GetComponent<DraratixBallistics>();
            // Waits on real time, not game time, so a paused or slowed game cannot stretch the 25
            // second limit; once it passes, the check at the top of the try throws instead of
            // running on a backend that isn't ready.
            float until=Time.realtimeSinceStartup+25f;
            while((!native.Ready||!bullets.Ready)&&Time.realtimeSinceStartup<until) {yield return null;}
            Material previous=null,current=null;Mesh quad=null;RenderTexture target=null;Texture2D pixels=null;
            RenderTexture oldTarget=RenderTexture.active;
            // Captures everything the firing phase changes, so the finally block can restore it
            // whether the run completes or throws.
            Vector3 foot=Body.footPosition;float gravity=Body.characterMotor.gravityScale;
            bool oldAim=qaAimEnabled,oldLock=TargetLock.Enabled;Vector3 aim=qaAimPoint;CharacterBody lockTarget=TargetLock.Target;
            var item=DLC4Content.Items.IgnoreMapZonesUntilRemoval;int oldItems=Body.inventory.GetItemCountPermanent(item);bool given=false;
            try {
                if(!native.Ready||!bullets.Ready) {throw new InvalidOperationException("Main backend not ready");}
                previous=DraratixMainEffectsAssets.Additive(2902944246u);
                current=DraratixNativeMainMaterial.Create(Texture2D.whiteTexture,2u);
                DraratixNativeMainMaterial.FixtureMatrices(current);
                previous.mainTexture=current.mainTexture=Texture2D.whiteTexture;
                quad=new Mesh();
                quad.vertices=new[]{new Vector3(0,0,0),new Vector3(0,1,0),new Vector3(1,1,0),new Vector3(1,0,0)};
                quad.uv=quad.uv2=new[]{Vector2.zero,Vector2.up,Vector2.one,Vector2.right};
                // The vertex colour is what the pixel checks below are derived from: RGB
                // (.25,.5,.75) weighted by an alpha of .2.
                var white=new Color(0.25f,0.5f,0.75f,0.2f);quad.colors=new[]{white,white,white,white};
                quad.triangles=new[]{0,1,2,0,2,3};quad.RecalculateBounds();
                // A float, linear target with read-back in linear space keeps the small expected
                // values such as 0.0125 from being rounded or gamma-shifted before they are
                // compared at 0.0002.
                target=new RenderTexture(16,16,0,RenderTextureFormat.ARGBFloat,RenderTextureReadWrite.Linear);target.Create();
                pixels=new Texture2D(16,16,TextureFormat.RGBAFloat,false,true);
                // Mode 0 draws with the older material, mode 1 with the newer one, and mode 2 with
                // the newer one after its destination blend is switched to OneMinusSrcAlpha.
                for(int mode=0;mode<3;mode++) {
                    if(mode==2) {current.SetFloat("_MainDstBlend",(float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);}
                    // Modes 0 and 1 clear to transparent black, so the pixel holds only what the
                    // draw added; mode 2 clears to a known colour so the blend has a destination
                    // to mix with.
                    Graphics.SetRenderTarget(target);GL.Clear(true,true,mode==2?new Color(.2f,.3f,.4f,.5f):Color.clear);
                    GL.PushMatrix();var oldSRGB=GL.sRGBWrite;
                    try {
                        // LoadOrtho maps the 0..1 quad across the whole target, so pixel (8,8)
                        // always lies inside it; the finally block restores sRGB writing and the
                        // matrix even when SetPass fails.
                        GL.sRGBWrite=false;GL.LoadOrtho();
                        if(!(mode==0?previous:current).SetPass(0)) {throw new InvalidOperationException("Main material pass unavailable");}
                        Graphics.DrawMeshNow(quad,Matrix4x4.identity);
                    } finally {GL.sRGBWrite=oldSRGB;GL.PopMatrix();}
                    // The draw is read back only after end of frame, and ReadPixels reads from
                    // RenderTexture.active, which is why the target is made active first.
                    yield return new WaitForEndOfFrame();RenderTexture.active=target;
                    pixels.ReadPixels(new Rect(0,0,16,16),0,0);pixels.Apply();
                    var pixel=pixels.GetPixel(8,8);
                    if(mode==0) {e.oldPixel=pixel;} else if(mode==1) {e.newPixel=pixel;} else {e.alphaBlendPixel=pixel;}
                }
                // The older material is expected to square each channel and then apply alpha:
                // .25*.25*.2=.0125, .5*.5*.2=.05, .75*.75*.2=.1125.
                e.legacyMaterialSquaresVertexRGB=Mathf.Abs(e.oldPixel.r-0.0125f)<0.0002f&&Mathf.Abs(e.oldPixel.g-0.05f)<0.0002f&&Mathf.Abs(e.oldPixel.b-0.1125f)<0.0002f;
                // The newer material is expected to scale the vertex RGB by its alpha: .25*.2=.05,
                // .5*.2=.1, .75*.2=.15; pixelError is the largest channel deviation from that.
                e.pixelError=Mathf.Max(Mathf.Abs(e.newPixel.r-.05f),Mathf.Abs(e.newPixel.g-.1f),Mathf.Abs(e.newPixel.b-.15f));
                e.newMaterialUsesVertexColor=e.pixelError<0.0002f;
                // A blue value near .15, rather than .75, shows that the vertex alpha of .2 was
                // applied.
                e.newMaterialUsesVertexAlpha=e.newPixel.b<0.16f&&e.newPixel.b>0.14f;
                // With the destination blend set to OneMinusSrcAlpha, the destination is scaled by
                // .8: .05+.2*.8=.21, .1+.3*.8=.34, .15+.4*.8=.47; alpha .44 is .5*.8 plus a source
                // alpha of .04.
                e.nativeAlphaBlendPixels=Mathf.Abs(e.alphaBlendPixel.r-.21f)<0.0002f&&Mathf.Abs(e.alphaBlendPixel.g-.34f)<0.0002f&&Mathf.Abs(e.alphaBlendPixel.b-.47f)<0.0002f&&Mathf.Abs(e.alphaBlendPixel.a-.44f)<0.0002f;
                e.actualBulletMaterialEnabled=bullets.VertexColorEnabled;
                e.sourceAlphaLayerSeparated=bullets.OriginalAlphaLayerEnabled;
                // Restores the active target before gameplay resumes, because the firing loop
                // yields across many frames.
                RenderTexture.active=oldTarget;
                StopWeaponAction();OriginalMotion.Stop();ActionUntil=LandingUntil=0f;
                Body.inventory.GiveItemPermanent(item,1);given=true;
                // With the item given, zero gravity and a lift of 60 units, the body hovers above
                // its start point while firing.
                Body.characterMotor.gravityScale=0f;TeleportHelper.TeleportBody(Body,foot+Vector3.up*60f);
                Body.characterMotor.Motor.ForceUnground(10f);Body.characterMotor.velocity=Vector3.zero;
                // Turns off target lock and fixes the aim point 150 units ahead along the heading,
                // so shots go the same way on every run.
                TargetLock.Enabled=false;TargetLock.Target=null;qaAimEnabled=true;qaAimPoint=Body.corePosition+BodyHeading*150f;
                mainAmmo=150;mainReload=0;mainWasHeld=mainBurst=Firing=false;qaFire=false;ClearQueuedInputs();
                bullets.Clear();GetComponent<DraratixMainEffects>().Clear();
                // Baselines the launch and drop counters, so the results below count only launches
                // and drops within this window.
                int begin=bullets.Launched;int muzzle=native.MainLaunches;int dropped=bullets.Dropped+native.Dropped;
                // Holds fire for 0.55 seconds of game time; initialVisible lets the screenshot
                // below wait for a muzzle frame that is actually shown.
                qaFire=true;float firingUntil=Time.time+0.55f;int initialVisible=native.VisibleFrames;
                while(Time.time<firingUntil) {
                    yield return new WaitForEndOfFrame();
                    if(bullets.ActiveRounds>0) {
                        // Reads the private mesh field by reflection; the |= keeps the flag true
                        // once any frame has shown two submeshes, each with indices.
                        var mesh=(Mesh)typeof(DraratixBallistics).GetField("mesh",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(bullets);
                        e.actualAlphaSubmeshPresent|=mesh.subMeshCount==2&&mesh.GetIndexCount(0)>0&&mesh.GetIndexCount(1)!=0;
                    }
                    // The close-up capture runs only until lit pixels are first seen, and only
                    // after at least one new muzzle launch with active renderers.
                    if(!e.nativeMuzzlePixelsVisible&&native.MainLaunches>muzzle) {
                        var renderers=native.ActiveMainRenderers();
                        if(renderers.Length>0) {
                            CaptureActualMainCloseup(renderers,out int litPixels,out bool observed);
                            e.closeupLitPixels=Mathf.Max(e.closeupLitPixels,litPixels);
                            e.nativeMuzzlePixelsVisible=litPixels>0;e.sourceCameraBindingsObserved|=observed;
                        }
                    }
                    // Takes a single screenshot, the first time a new muzzle launch coincides with
                    // a rise in visible frames; the temporary texture is destroyed after encoding.
                    if(!e.earlyMuzzleCapture&&native.MainLaunches>muzzle&&native.VisibleFrames>initialVisible) {
                        var shot=ScreenCapture.CaptureScreenshotAsTexture();
                        if(shot!=null) {File.WriteAllBytes(EvidencePath("main_vertex_material_actual.png"),shot.EncodeToPNG());UnityEngine.Object.Destroy(shot);e.earlyMuzzleCapture=true;}
                    }
                }
                e.bullets=bullets.Launched-begin;e.muzzles=native.MainLaunches-muzzle;
                e.actualMainLaunched=e.bullets>0&&bullets.NativeBulletDrawFrames>0;
                // Every shot is expected to add exactly one muzzle launch, so the two deltas must
                // match.
                e.sourceMuzzlesMatchedShots=e.muzzles==e.bullets;
                e.gunAttachmentPreserved=native.MaximumAttachmentError<0.0001f;
                e.sourceTexturesPreserved=DraratixMainEffectsAssets.BulletMaterial.mainTexture==DraratixCombatAssets.Textures[2902944246u];
                // The pool counts as not overflowed when the combined drop count equals its value
                // before firing.
                e.noPoolOverflow=bullets.Dropped+native.Dropped==dropped;
            } finally {
                // Stops firing and clears both effect pools before teleporting back, so no rounds
                // are still live at the old position.
                qaFire=mainBurst=Firing=false;StopWeaponAction();OriginalMotion.Stop();bullets.Clear();GetComponent<DraratixMainEffects>().Clear();
                qaAimEnabled=oldAim;qaAimPoint=aim;TargetLock.Enabled=oldLock;TargetLock.Target=lockTarget;
                Body.characterMotor.gravityScale=gravity;TeleportHelper.TeleportBody(Body,foot);Body.characterMotor.velocity=Vector3.zero;
                // The item is removed only if this run gave it, and itemRestored then checks the
                // permanent count against the value taken before.
                if(given) {Body.inventory.RemoveItemPermanent(item,1);}
                e.itemRestored=Body.inventory.GetItemCountPermanent(item)==oldItems;RenderTexture.active=oldTarget;
                if(target!=null){target.Release();UnityEngine.Object.Destroy(target);}if(pixels!=null){UnityEngine.Object.Destroy(pixels);} if(quad!=null){UnityEngine.Object.Destroy(quad);}
                if(previous!=null){UnityEngine.Object.Destroy(previous);}if(current!=null){UnityEngine.Object.Destroy(current);}
                // cleanup is set when the finally block runs, and the JSON is written before any
                // exception from the try moves on to the coroutine runner.
                e.cleanup=true;File.WriteAllText(EvidencePath("main_material_smoke.json"),JsonUtility.ToJson(e,true));Debug.Log("[EvsaVel.Playable] MAIN_MATERIAL "+JsonUtility.ToJson(e));
            }
        }
        internal void ObserveOriginalEffect(int sid,uint[] a,uint result) {
            // Only effect id 74 is forwarded, and only to a DraratixSourceEffectCommands component
            // on the same object if one exists; other ids are ignored.
            if(sid!=74) {return;}
            var commands=GetComponent<DraratixSourceEffectCommands>();
            if(commands!=null) {commands.Command(a);}
        }
        /// <summary>
        /// With routesOnly set, the per-file effect loop and the blast and assist smokes are
        /// skipped, but the pause check and the route smoke still run.
        /// </summary>
        IEnumerator CharacterEffectsSmoke(bool routesOnly=false) {
            var e=new CharacterEffectsCheck();var fx=GetComponent<DraratixCharacterEffects>();
            var motor=Body.characterMotor;Vector3 oldFoot=Body.footPosition;var item=DLC4Content.Items.IgnoreMapZonesUntilRemoval;
            int oldItems=Body.inventory.GetItemCountPermanent(item);float gravity=motor.gravityScale,timeScale=Time.timeScale;
            bool oldLock=TargetLock.Enabled;CharacterBody oldTarget=TargetLock.Target;var rows=new List<CharacterEffectRow>();
            bool given=false;GameObject ownedFloor=null;Camera camera;int parents;
            try {
                float end=Time.realtimeSinceStartup+25f;while(!fx.Ready&&Time.realtimeSinceStartup<end) {yield return null;}
                e.ready=fx.Ready;if(!e.ready) {throw new InvalidOperationException("Character graph backend not ready");}
                StopWeaponAction();OriginalMotion.Stop();qaFire=mainBurst=Firing=false;ClearQueuedInputs();
                TargetLock.Enabled=false;TargetLock.Target=null;
                Body.inventory.GiveItemPermanent(item,1);given=true;motor.gravityScale=0f;
                ownedFloor=new GameObject("Owned character effect QA floor");ownedFloor.layer=LayerIndex.world.intVal;
                // A 1 unit thick box placed here has its top face 50 units above the start, 10
                // units below where the body is teleported.
                ownedFloor.transform.position=oldFoot+Vector3.up*49.5f;
                ownedFloor.AddComponent<BoxCollider>().size=new Vector3(2000f,1f,2000f);
                // Syncs transforms so the new collider takes effect before the teleport that
                // follows.
                Physics.SyncTransforms();
                TeleportHelper.TeleportBody(Body,oldFoot+Vector3.up*60f);motor.velocity=Vector3.zero;motor.Motor.ForceUnground(15f);
                yield return new WaitForEndOfFrame();
                // A default centre used by the pause check when routesOnly leaves the loop empty;
                // otherwise the last camera-relative centre is used.
                Vector3 center=Body.corePosition+Vector3.forward*5f;
                // The keys are copied into an array before the loop, so the dictionary is not
                // enumerated across the yields inside it.
                foreach(uint key in routesOnly?new uint[0]:new List<uint>(DraratixCharacterEffectFiles.Files.Keys).ToArray()) {
                    var row=new CharacterEffectRow{key=key.ToString("X8")};rows.Add(row);
                    camera=DraratixMissileEffectAssets.Camera();center=camera.transform.position+camera.transform.forward*8f;
                    float born=Time.time;
                    // The lambda reads center when called, so each effect follows the centre set
                    // for its own iteration; it sways ±0.5 units along x at 3 rad/s and turns 30
                    // degrees per second.
                    var handle=fx.Play(key,()=>Matrix4x4.TRS(center+Vector3.right*Mathf.Sin((Time.time-born)*3f)*.5f,Quaternion.Euler(0,(Time.time-born)*30f,0),Vector3.one),0.5f);
                    row.started=handle!=null;
                    if(handle!=null) {
                        // Lets the effect run about 0.18 seconds before the graph's stats are
                        // sampled.
                        yield return new WaitForSeconds(0.18f);yield return new WaitForEndOfFrame();
                        row.nativeGeometry=handle.Graph.MaximumLeaves>0||handle.Graph.Auxiliaries.Count>0;
                        row.drawn=handle.VisibleFrames>0||handle.LightFrames>0;
                        row.maximumParticles=handle.Graph.MaximumLeaves;row.visibleFrames=handle.VisibleFrames;
                        row.lightFrames=handle.LightFrames;row.postRequests=handle.PostRequests;row.maximumDiameter=handle.MaximumDiameter;
                        row.failure=handle.Failure;
                        // Screenshots are taken for these four keys only.
                        if(key==0xC0674CC5u||key==0x054F1FEEu||key==0xFA9977ABu||key==0xD1D067EEu) {ScreenCapture.CaptureScreenshot(EvidencePath("character_effect_"+row.key+"_actual.png"));}
                        yield return new WaitForEndOfFrame();yield return new WaitForEndOfFrame();
                        // The short wait after Stop gives the graph time to shut down before Alive
                        // and the parent counts are read.
                        handle.Stop();yield return new WaitForSeconds(0.08f);
                        // The parent count sums the Int32 at byte 72 of each 0x60-byte record; a
                        // 192-byte buffer gives offsets 0 and 96, so it reads bytes 72 and 168,
                        // and a total of zero marks the parents as released.
                        row.deleted=!handle.Graph.Alive;parents=0;foreach(int offset in CharacterParentOffsets(handle.Graph.ParentBytes.Length)) {
                            parents+=BitConverter.ToInt32(handle.Graph.ParentBytes,offset+72);}
                        row.parentsReleased=parents==0;fx.Clear();
                    }
                }
                var pause=fx.Play(0xA6D75778u,()=>Matrix4x4.TRS(center,Quaternion.identity,Vector3.one),-1f);
                // Waits one frame so the effect starts stepping, then sets time scale to zero and
                // records the step count.
                yield return null;Time.timeScale=0f;int before=pause.Graph.Steps;
                // WaitForSecondsRealtime still finishes at a time scale of zero, unlike
                // WaitForSeconds; the graph passes if its step count did not change during the
                // wait.
                yield return new WaitForSecondsRealtime(0.15f);e.pauseFrozen=pause.Graph.Steps==before;Time.timeScale=timeScale;fx.Clear();
                // The nested coroutines run inside this try, so the floor, item and gravity are
                // restored only after they finish.
                yield return CharacterRoutesSmoke();
                if(!routesOnly) {yield return SphericalBlastSmoke();yield return AssistSmoke();}
            } finally {
                Time.timeScale=timeScale;fx.Clear();if(ownedFloor!=null){ownedFloor.SetActive(false);UnityEngine.Object.Destroy(ownedFloor);}if(given){Body.inventory.RemoveItemPermanent(item,1);}
                e.itemRestored=Body.inventory.GetItemCountPermanent(item)==oldItems;TargetLock.Enabled=oldLock;TargetLock.Target=oldTarget;
                motor.gravityScale=gravity;TeleportHelper.TeleportBody(Body,oldFoot);motor.velocity=Vector3.zero;
                // cleanup here is true only if no effects are still active after the Clear above.
                e.cleanup=fx.ActiveCount==0;e.failure=fx.Failure;e.effects=rows.ToArray();
                var json=JsonUtility.ToJson(e,true);var rowsJson=new List<string>();
                foreach(var row in rows) {rowsJson.Add(JsonUtility.ToJson(row));}
                // Removes the closing brace of the pretty-printed object and splices in an
                // effect_rows array holding each row's own JSON, then closes the object again.
                json=json.TrimEnd();json=json.Substring(0,json.Length-1)+",\n\"effect_rows\":["+string.Join(",",rowsJson.ToArray())+"]}";
                File.WriteAllText(EvidencePath("character_effects_smoke.json"),json);
                Debug.Log("[EvsaVel.Playable] CHARACTER_EFFECTS "+JsonUtility.ToJson(e));
            }
        }
        /// <summary>
        /// Yields 0, 0x60, 0x120 and so on for each offset below the byte count.
        /// </summary>
        static IEnumerable<int> CharacterParentOffsets(int bytes) {for(int offset=0;offset<bytes;offset+=0x60) {yield return offset;}}
        /// <summary>
        /// Runs in one frame with no yields; it samples a material built from effect data at chosen
        /// UVs and throws if any pixel check fails.
        /// </summary>
        void BDMaterialSamplingSmoke() {
            var e=new BDSamplerPixels();
            Material clamp=null,transparent=null;Mesh quad=null;RenderTexture target=null;Texture2D pixels=null;
            var oldTarget=RenderTexture.active;var oldSRGB=GL.sRGBWrite;
            try {
                var raw=EvsaVel.OriginalEffects.EffectData.Read(DraratixExtraEffectResources.GetOriginal("0x1587139A_911.bin"));
                // Takes element 30's first material slot and resolves its texture hash to the
                // loaded texture, whose RGBA hash is compared before and after to show that the
                // source image is left unchanged.
                var producer=raw.Elements[30];int material=producer.Material(0);uint mainHash=raw.Textures[material].TextureHash;
                var main=DraratixCombatAssets.Textures[mainHash];
                var before=DraratixNativeLighting.RGBAHash(main);
                clamp=DraratixNativeMainMaterial.CreateAddressedSource(raw,producer,0);
                quad=new Mesh();
                // The fourth vertex is (1,1,0), since forward is subtracted from Vector3.one.
                quad.vertices=new[]{Vector3.zero,Vector3.up,Vector3.one-Vector3.forward,Vector3.right};
                quad.colors=new[]{Color.white,Color.white,Color.white,Color.white};
                quad.triangles=new[]{0,1,2,0,2,3};
                target=new RenderTexture(16,16,0,RenderTextureFormat.ARGBFloat,RenderTextureReadWrite.Linear);target.Create();
                pixels=new Texture2D(16,16,TextureFormat.RGBAFloat,false,true);
                Func<Material,Vector2,Color> sample=(Material m,Vector2 uv)=>{
                    DraratixNativeMainMaterial.FixtureMatrices(m);
                    // BitConverter carries the bits of the uint into the float component
                    // unchanged.
                    m.SetVector("_MainDraw0",new Vector4(0,0,BitConverter.ToSingle(BitConverter.GetBytes(262144u),0),0));
                    // Every vertex gets the same UV, so the whole quad samples one texture
                    // coordinate and pixel (8,8) shows the sampler's result at that UV.
                    quad.uv=quad.uv2=new[]{uv,uv,uv,uv};
                    Graphics.SetRenderTarget(target);GL.Clear(true,true,Color.clear);GL.sRGBWrite=false;
                    if(!m.SetPass(0)) {throw new InvalidOperationException("BD sampler shader unavailable");}
                    Graphics.DrawMeshNow(quad,Matrix4x4.identity);RenderTexture.active=target;
                    pixels.ReadPixels(new Rect(0,0,16,16),0,0);pixels.Apply();return pixels.GetPixel(8,8);
                };
                // Samples the same material at (.5,.5) and at (1.5,1.5).
                e.inside=sample(clamp,new Vector2(.5f,.5f));e.mirrored=sample(clamp,new Vector2(1.5f,1.5f));
                Func<Color,Color,float> colorError=(Color a,Color b)=>Mathf.Max(Mathf.Abs(a.r-b.r),Mathf.Abs(a.g-b.g),Mathf.Abs(a.b-b.b),Mathf.Abs(a.a-b.a));
                e.mirrorError=colorError(e.inside,e.mirrored);
                // The two samples must match within 0.0002, and the inside sample must not be near
                // black, so a blank texture cannot pass.
                e.mirrorSampler=e.mirrorError<0.0002f&&e.inside.r+e.inside.g+e.inside.b>0.001f;
                var shifted=new Texture2D(2,2,TextureFormat.RGBA32,false);
                try {
                    shifted.wrapMode=TextureWrapMode.Clamp;shifted.SetPixels(new[]{Color.white,Color.white,Color.white,Color.white});shifted.Apply();
                    // Binds a plain white clamped texture as _MainScreenTex and samples again; a
                    // matching result shows the output does not depend on that binding.
                    clamp.SetTexture("_MainScreenTex",shifted);
                    e.screenError=colorError(e.inside,sample(clamp,new Vector2(1.5f,1.5f)));
                    e.screenBindingIndependent=e.screenError<0.0002f;
                } finally {UnityEngine.Object.Destroy(shifted);}
                // The raw parameter bytes are cloned before the 4 bytes at offset 8 are
                // overwritten with 3, so the changed copy goes only into this effect data's new
                // TextureParameter.
                var bytes=(byte[])raw.Textures[material].Raw.Clone();Array.Copy(BitConverter.GetBytes(3u),0,bytes,8,4);
                raw.Textures[material]=new EvsaVel.OriginalEffects.TextureParameter(bytes);
                transparent=DraratixNativeMainMaterial.CreateAddressedSource(raw,producer,0);
                // Maps a UV left of the texture through the source's addressing; the sample there
                // is expected to be transparent black within 0.0002.
                Vector2 outside=DraratixNativeMainMaterial.SourceUV(raw,producer,0,false,new Vector2(-.2f,.5f));
                e.outside=sample(transparent,outside);e.borderError=colorError(Color.clear,e.outside);
                e.transparentBorder=e.borderError<0.0002f;
                var after=DraratixNativeLighting.RGBAHash(main);
                e.sourceImageUnmodified=before==after;
                // The JSON is written before the failure check, so the evidence exists even when
                // the method throws.
                File.WriteAllText(EvidencePath("bd_sampler_pixels.json"),JsonUtility.ToJson(e,true));
                if(!e.mirrorSampler||!e.transparentBorder||!e.screenBindingIndependent||!e.sourceImageUnmodified) {
                    throw new InvalidOperationException("BD sampler pixel regression: "+JsonUtility.ToJson(e));
                }
            } finally {GL.sRGBWrite=oldSRGB;RenderTexture.active=oldTarget;
                if(clamp!=null){UnityEngine.Object.Destroy(clamp);}if(transparent!=null){UnityEngine.Object.Destroy(transparent);}
                if(quad!=null){UnityEngine.Object.Destroy(quad);}if(target!=null){target.Release();UnityEngine.Object.Destroy(target);}if(pixels!=null){UnityEngine.Object.Destroy(pixels);}
            }
        }
        /// <summary>
        /// Freezes time, lists renderers near the body, and then screenshots the scene twice, each
        /// time with one named group of renderers hidden.
        /// </summary>
        IEnumerator BDIsolateVisual() {
            float t=Time.timeScale;
            Renderer[] all=UnityEngine.Object.FindObjectsOfType<Renderer>();
            var ownerLines=new List<string>();var hidden=new List<Renderer>();
            try {
                Time.timeScale=0f;
                foreach(Renderer r in all) {
                    // Skips disabled or inactive renderers and any whose bounds centre is more
                    // than 30 units from the body core.
                    if(!r.enabled||!r.gameObject.activeInHierarchy||Vector3.Distance(r.bounds.center,Body.corePosition)>30f) {continue;}
                    Material m=r.sharedMaterial;
                    ownerLines.Add(r.GetType().Name+" | "+r.name+" | delta="+(r.bounds.center-Body.corePosition)+" | size="+
                        r.bounds.size+" | "+(m==null?"null":m.name+" / "+m.shader.name+" / "+(m.mainTexture==null?"null":m.mainTexture.name)));
                }
                File.WriteAllLines(EvidencePath("bd_nearby_renderers.txt"), ownerLines.ToArray());
                foreach(string mode in new[] {"source","legacy"}) {
                    foreach(Renderer r in all) {
                        // Source mode hides renderers prefixed OriginalCombined_; legacy mode
                        // hides the OriginalVernier_ renderers and the center trail.
                        bool matches = mode=="source"?r.name.StartsWith("OriginalCombined_"):
                            (r.name.StartsWith("OriginalVernier_")||r.name=="DraratixOriginalCenterTrail");
                        // Only renderers hidden here are recorded, so any that were already forced
                        // off stay that way when the list is restored.
                        if(matches&&!r.forceRenderingOff) {r.forceRenderingOff=true;hidden.Add(r);}
                    }
                    yield return new WaitForEndOfFrame();
                    // CaptureScreenshot records at the end of the frame, so a second end-of-frame
                    // wait follows before the renderers are shown again.
                    ScreenCapture.CaptureScreenshot(EvidencePath("bd_hidden_"+mode+".png"));
                    yield return new WaitForEndOfFrame();
                    // The null check skips renderers destroyed since the start, since Unity treats
                    // destroyed objects as equal to null.
                    foreach(Renderer r in hidden) {if(r!=null) {r.forceRenderingOff=false;}}
                    hidden.Clear();
                }
                yield return new WaitForEndOfFrame();
            } finally {
                // If the coroutine stops or throws partway through a mode, this restores any
                // renderers still hidden, along with the time scale.
                foreach(Renderer r in hidden) {if(r!=null) {r.forceRenderingOff=false;}}
                Time.timeScale=t;
            }
        }
    }
}
