/*
 * Runs rendering smoke checks for the effects pipeline and writes each result set as JSON
 * evidence. The main coroutine waits for the character effects component to be ready and builds
 * every source material to count them. It then renders small fixtures into 16x16 half-float
 * targets and compares read-back pixels with fixed values, plays a live effect in front of the
 * scene camera and compares post and capture counters before and after. The post check renders a
 * CPU-built gradient through the post material in four modes and compares sample pixels with a CPU
 * model of each mode. The close-up capture moves the given renderers to a free layer, renders them
 * with a private camera and counts non-black pixels. Every routine releases what it created and
 * restores the active render texture in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class DraratixPilot : MonoBehaviour
    {
        /// <summary>
        /// When changedOnly is true the coroutine stops after the post-stop check and skips the
        /// three nested smokes. The finally block still writes the evidence, including when an
        /// earlier step throws.
        /// </summary>
        private IEnumerator EffectsFinalSmoke(bool changedOnly = false)
        {
            var evidence = new EffectsFinalCheck();
            var fx = GetComponent<DraratixCharacterEffects>();
            var camera = DraratixMissileEffectAssets.Camera();
            // Every disposable is declared before the try so that the finally block can destroy
            // whichever ones were actually created.
            Material test = null; Mesh quad = null; RenderTexture rt = null; RenderTexture post = null; Texture2D pixels = null; Texture2D gradient = null;
            var old = RenderTexture.active;
            DraratixCharacterEffects.Handle death = null;
            try
            {
                // Polls once per frame for up to 30 seconds of real time, so a zero timeScale
                // cannot stall the timeout.
                var end = Time.realtimeSinceStartup + 30f;
                while (!fx.Ready && Time.realtimeSinceStartup < end) yield return null;
                if (!fx.Ready) throw new InvalidOperationException("Source graph service not ready");

                foreach (var file in DraratixCharacterEffectFiles.Files)
                {
                    var data = EvsaVel.OriginalEffects.EffectData.Read(DraratixExtraEffectResources.GetOriginal(file.Value));
                    foreach (var element in data.Elements)
                        if (element.Kind == 1 || element.Kind == 3 || element.Kind == 5)
                        {
                            var material = DraratixNativeMainMaterial.CreateSource(data, element, 0);
                            if (!material.shader.isSupported) throw new InvalidOperationException("Source material unsupported");
                            UnityEngine.Object.Destroy(material);
                            evidence.sourceMaterialCount++;
                        }
                }
                // Passes only when more than 100 materials were built across all effect files
                // together.
                evidence.sourceMaterialsCreated = evidence.sourceMaterialCount > 100;

                test = DraratixNativeMainMaterial.Create(Texture2D.whiteTexture, 2);
                DraratixNativeMainMaterial.FixtureMatrices(test);
                test.SetTexture("_MainDepthTex", Texture2D.whiteTexture);
                // BitConverter reinterprets the bits of the uint as a float, so the shader
                // receives that exact bit pattern in z rather than the number 262145.0.
                test.SetVector("_MainDraw0", new Vector4(0, 0, BitConverter.ToSingle(BitConverter.GetBytes(262145u), 0), 2));
                test.SetVector("_MainCamera0", Vector4.zero); test.SetVector("_MainCamera1", new Vector4(2, 0, 0, 0));
                // A unit quad from (0,0) to (1,1), made of triangles 0-1-2 and 0-2-3, all white,
                // with the same coordinates in both UV sets.
                quad = new Mesh();
                quad.vertices = new[] { new Vector3(0,0,0), new Vector3(0,1,0), new Vector3(1,1,0), new Vector3(1,0,0) };
                quad.uv = quad.uv2 = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
                quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                // Linear ARGBHalf targets keep read-back values unclamped and free of sRGB
                // conversion, so a tolerance of 0.0002 is meaningful.
                rt = new RenderTexture(16, 16, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear); rt.Create();
                post = new RenderTexture(16, 16, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear); post.Create();
                pixels = new Texture2D(16, 16, TextureFormat.RGBAHalf, false, true);
                // Colour and depth are cleared to transparent black, so any pixel the pass does
                // not cover reads as zero.
                Graphics.SetRenderTarget(rt); GL.Clear(true, true, Color.clear);
                var sRGB = GL.sRGBWrite;
                // sRGB writes are switched off only for this draw so that output stays linear; the
                // inner finally restores the previous flag even if SetPass fails and the method
                // throws.
                try { GL.sRGBWrite = false; if (!test.SetPass(0)) throw new InvalidOperationException("Source soft material pass unavailable"); Graphics.DrawMeshNow(quad, Matrix4x4.identity); }
                finally { GL.sRGBWrite = sRGB; }
                RenderTexture.active = rt;
                pixels.ReadPixels(new Rect(0, 0, 16, 16), 0, 0, false); pixels.Apply();
                var softCenter = pixels.GetPixel(8, 8);
                // The error is the larger deviation of red from 0.5 and alpha from 0.25 at the
                // centre texel. For example, r 0.5001 and a 0.2499 give 0.0001, which passes the
                // 0.0002 limit.
                evidence.softDepthError = Mathf.Max(Mathf.Abs(softCenter.r - 0.5f), Mathf.Abs(softCenter.a - 0.25f));
                evidence.softDepthPixels = evidence.softDepthError < 0.0002f;

                // Point filtering makes each texel sample return its stored value exactly.
                gradient = new Texture2D(16, 16, TextureFormat.RGBAHalf, false, true) { filterMode = FilterMode.Point };
                var gradientPixels = new Color[256];
                for (var y = 0; y < 16; y++) for (var x = 0; x < 16; x++)
                {
                    // The ramp uses (x+1)/17, so red runs from 1/17≈0.059 at x=0 to 16/17≈0.941 at
                    // x=15, staying strictly inside (0,1); blue stays at 0.3.
                    gradientPixels[y * 16 + x] = new Color((x + 1f) / 17f, (y + 1f) / 17f, 0.3f, 1f);
                }
                gradient.SetPixels(gradientPixels); gradient.Apply();
                // The post material is rendered with sixteen zero constants; the resulting centre
                // pixel is recorded for evidence but not tested.
                DraratixOriginalPostMaterial.Render(gradient, post, new Vector4[16]);
                RenderTexture.active = post; pixels.ReadPixels(new Rect(0, 0, 16, 16), 0, 0, false); pixels.Apply();
                evidence.nativeCenter = pixels.GetPixel(8, 8);
                // rt is reused as the decode target, so the soft-depth result it held is
                // overwritten here.
                DraratixEffectCamera.Decode(post, rt);
                RenderTexture.active = rt; pixels.ReadPixels(new Rect(0, 0, 16, 16), 0, 0, false); pixels.Apply();
                // The maximum RGB difference is taken over all 256 texels at the same index with
                // no vertical flip; alpha is not compared.
                for (var y = 0; y < 16; y++) for (var x = 0; x < 16; x++)
                {
                    var actual = pixels.GetPixel(x, y); var expected = gradientPixels[y * 16 + x];
                    evidence.bridgeError = Mathf.Max(evidence.bridgeError, Mathf.Abs(actual.r - expected.r), Mathf.Abs(actual.g - expected.g), Mathf.Abs(actual.b - expected.b));
                }
                evidence.decodedCenter = pixels.GetPixel(8, 8);
                evidence.postBridgeIdentityPixels = evidence.bridgeError < 0.0002f;

                // The previous active target is restored before the live camera test so that the
                // scene renders as usual.
                RenderTexture.active = old;
                var scene = DraratixEffectCamera.Ensure(camera);
                // Counter snapshots let the later checks measure only what this effect caused.
                var before = scene.PostFrames; var depthBefore = scene.CapturedFrames; var requests = DraratixEffectPostScene.Publishes;
                var center = camera.transform.position + camera.transform.forward * 1f;
                // The matrix callback places the effect one unit along the camera's forward axis;
                // the handle is kept so that it can be stopped here or in the finally block.
                death = fx.Play(4204361643u, () => Matrix4x4.TRS(center, Quaternion.identity, Vector3.one), -1f);
                yield return new WaitForSeconds(0.22f);
                // Waiting for the end of the frame lets that frame's post and capture work run
                // before the counters are read.
                yield return new WaitForEndOfFrame();
                // Requires at least three publishes since the snapshot.
                evidence.actualDeathPostRequests = DraratixEffectPostScene.Publishes >= requests + 3;
                evidence.actualCameraPostRendered = scene.PostFrames > before;
                evidence.depthAndScreenCaptured = scene.CapturedFrames > depthBefore && scene.Depth != null && scene.Screen != null;
                var depth = new Texture2D(16, 16, TextureFormat.RGBAHalf, false, true);
                var oldDepthTarget = RenderTexture.active;
                try
                {
                    RenderTexture.active = scene.Depth;
                    // Selects a 16x16 window centred on the captured depth. A 1920x1080 target
                    // gives an origin of (952, 532).
                    var capturedDepthX = Mathf.Max(0, scene.Depth.width / 2 - 8);
                    var capturedDepthY = Mathf.Max(0, scene.Depth.height / 2 - 8);
                    depth.ReadPixels(new Rect(capturedDepthX, capturedDepthY, 16, 16), 0, 0, false); depth.Apply();
                    // Starting from opposite infinities lets the first pixel set both bounds.
                    evidence.capturedDepthMin = float.PositiveInfinity; evidence.capturedDepthMax = float.NegativeInfinity;
                    foreach (var pixel in depth.GetPixels())
                    {
                        evidence.capturedDepthMin = Mathf.Min(evidence.capturedDepthMin, pixel.r);
                        evidence.capturedDepthMax = Mathf.Max(evidence.capturedDepthMax, pixel.r);
                    }
                    // Valid when every red value lies in [0,1] and at least one is above zero,
                    // which rules out an all-zero capture.
                    evidence.capturedDepthPixelsValid = evidence.capturedDepthMin >= 0f && evidence.capturedDepthMax <= 1f && evidence.capturedDepthMax > 0f;
                }
                finally { RenderTexture.active = oldDepthTarget; UnityEngine.Object.Destroy(depth); }
                evidence.postFrames = scene.PostFrames - before; evidence.depthFrames = scene.CapturedFrames - depthBefore;
                ScreenCapture.CaptureScreenshot(EvidencePath("source_post_actual.png"));
                if (death != null) death.Stop();
                // After the stop and a 0.85 second wait, a failed TryBuild means the camera no
                // longer gets a post pass.
                yield return new WaitForSeconds(0.85f);
                evidence.postStopped = !DraratixEffectPostScene.TryBuild(camera, out _);
                fx.Clear();
                if (changedOnly) yield break;

                // Yielding each IEnumerator runs that smoke as a nested coroutine, so they run one
                // after another.
                yield return MainMaterialSmoke();
                yield return RainbowStepSmoke();
                evidence.rainbowOriginalGraph = GetComponent<DraratixRainbowStep>().Pulses > 0;
                yield return CharacterEffectsSmoke(false);
            }
            finally
            {
                // Stops the effect if an exception skipped the normal stop.
                if (death != null && !death.Disposed) death.Stop();
                fx.Clear(); RenderTexture.active = old;
                if (test != null) UnityEngine.Object.Destroy(test); if (quad != null) UnityEngine.Object.Destroy(quad);
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                if (post != null) { post.Release(); UnityEngine.Object.Destroy(post); }
                if (pixels != null) UnityEngine.Object.Destroy(pixels); if (gradient != null) UnityEngine.Object.Destroy(gradient);
                // Cleanup counts as successful only if no effect is active after Clear.
                evidence.cleanup = fx.ActiveCount == 0;
                System.IO.File.WriteAllText(EvidencePath("effects_final_smoke.json"), JsonUtility.ToJson(evidence, true));
                Debug.Log("[EvsaVel.Playable] EFFECTS_FINAL " + JsonUtility.ToJson(evidence));
            }
        }

        /// <summary>
        /// This is a linear ramp with uv clamped to [1/32, 31/32], the centres of the edge texels
        /// of a 16-texel texture. It therefore matches clamped bilinear sampling of the fixture. At
        /// uv.x=0, red is 0.1+0.6·0.03125=0.11875.
        /// </summary>
        private static Color PostFixtureSample(Vector2 uv)
        {
            return new Color(0.1f + 0.6f * Mathf.Clamp(uv.x, 0.03125f, 0.96875f),
                0.15f + 0.55f * Mathf.Clamp(uv.y, 0.03125f, 0.96875f), 0.3f, 1f);
        }

        /// <summary>
        /// This CPU model gives the expected post output for each mode; mode 0 only applies gamma.
        /// Mode 1 adds a squared falloff around (0.35,0.3) that reaches zero at a distance of
        /// 1/2.020305≈0.495. At the centre it adds (0.28,0.14,0.07). Mode 2 adds a constant
        /// (0.06,0.12,0.24).
        /// </summary>
        private static Color PostFixtureExpected(Vector2 uv, int mode)
        {
            var color = PostFixtureSample(uv);
            var center = new Vector2(0.35f, 0.3f);
            if (mode == 1)
            {
                var highlight = Mathf.Pow(Mathf.Max(0f, 1f - Vector2.Distance(uv, center) * 2.020305f), 2f) * 0.7f;
                color += new Color(0.4f, 0.2f, 0.1f, 0f) * highlight;
            }
            if (mode == 2) color += new Color(0.2f, 0.4f, 0.8f, 0f) * 0.3f;
            if (mode == 3)
            {
                // Mode 3 takes nine samples stepping toward the centre with weights 0.2, then
                // 0.2222−0.0222·i for i=2..9 (0.1778 down to 0.0222), which sum to 1.
                var delta = (center - uv) * 0.4f / 9f; var accumulated = PostFixtureSample(uv + delta) * 0.2f;
                for (var index = 2; index < 10; index++)
                    accumulated += PostFixtureSample(uv + delta * index) * (0.22222222f - index * 0.022222223f);
                // The factors 0.4, 1.5 and 0.8 match those placed in constants[0] for mode 3.
                var blend = Mathf.Clamp01(1f - Vector2.Distance(uv, center) * 1.5f * 2.020305f) * 0.8f;
                color = Color.LerpUnclamped(color, accumulated, blend);
            }
            // A 1/2.2 gamma is applied to RGB and alpha is forced to 1, the value the read-back
            // alpha is compared with.
            return new Color(Mathf.Pow(color.r, 1f / 2.2f), Mathf.Pow(color.g, 1f / 2.2f), Mathf.Pow(color.b, 1f / 2.2f), 1f);
        }

        private System.Collections.IEnumerator OriginalPostRenderSmoke()
        {
            var evidence = new OriginalPostRenderCheck { colorSpace = QualitySettings.activeColorSpace.ToString(), graphicsDevice = SystemInfo.graphicsDeviceType.ToString() };
            Texture2D source = null, readback = null; RenderTexture target = null;
            var old = RenderTexture.active;
            try
            {
                var material = DraratixOriginalPostMaterial.Get();
                evidence.bundleLoaded = material != null; evidence.shaderSupported = material.shader.isSupported;
                // Bilinear filtering with clamp reproduces the linear ramp between texel centres
                // and holds the edge value beyond them, which is what PostFixtureSample's clamp
                // models.
                source = new Texture2D(16, 16, TextureFormat.RGBAHalf, false, true) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                var sourcePixels = new Color[256];
                for (var y = 0; y < 16; y++) for (var x = 0; x < 16; x++) sourcePixels[y * 16 + x] = PostFixtureSample(new Vector2((x + 0.5f) / 16f, (y + 0.5f) / 16f));
                source.SetPixels(sourcePixels); source.Apply();
                target = new RenderTexture(16, 16, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear); target.Create();
                readback = new Texture2D(16, 16, TextureFormat.RGBAHalf, false, true);
                var constants = new Vector4[16];
                for (var mode = 0; mode < 4; mode++)
                {
                    // The constants are cleared on every pass, so each mode sees only its own
                    // nonzero entries.
                    Array.Clear(constants, 0, constants.Length);
                    if (mode == 1) { constants[2] = new Vector4(0.4f, 0.2f, 0.1f, 0.7f); constants[3] = new Vector4(1f, 2f, 0.35f, 0.7f); }
                    if (mode == 2) { constants[4] = new Vector4(0.2f, 0.4f, 0.8f, 0.3f); constants[5].x = 1f; }
                    if (mode == 3) { constants[0] = new Vector4(1f, 0.4f, 1.5f, 0.8f); constants[1] = new Vector4(0.35f, 0.7f, 0f, 0f); }
                    DraratixOriginalPostMaterial.Render(source, target, constants);
                    yield return new WaitForEndOfFrame();
                    RenderTexture.active = target; readback.ReadPixels(new Rect(0, 0, 16, 16), 0, 0, false); readback.Apply();
                    var error = 0f;
                    // A 3x3 grid of sample points covers both edges and the centre.
                    int[] yCoordinates = { 2, 8, 13 }; int[] xCoordinates = { 2, 8, 13 };
                    foreach (var y in yCoordinates) foreach (var x in xCoordinates)
                    {
                        var actual = readback.GetPixel(x, y);
                        // The uv v is flipped, so texel y=2 is compared with v = 1−2.5/16 =
                        // 0.84375. All four channels, including alpha, are compared.
                        var expected = PostFixtureExpected(new Vector2((x + 0.5f) / 16f, 1f - (y + 0.5f) / 16f), mode);
                        error = Mathf.Max(error, Mathf.Abs(actual.r - expected.r), Mathf.Abs(actual.g - expected.g), Mathf.Abs(actual.b - expected.b), Mathf.Abs(actual.a - expected.a));
                    }
                    // Keeps the worst error across all modes, while each mode gets its own pass
                    // flag.
                    evidence.maximumError = Mathf.Max(evidence.maximumError, error);
                    var passed = error < 0.0002f;
                    if (mode == 0) evidence.nativeNoEffectPixels = passed;
                    if (mode == 1) evidence.nativeAddPixels = passed;
                    if (mode == 2) evidence.nativeFilterPixels = passed;
                    if (mode == 3) evidence.nativeRadialPixels = passed;
                    Debug.Log("[EvsaVel] ORIGINAL_POST_CASE " + mode + " error=" + error);
                }
            }
            finally
            {
                RenderTexture.active = old;
                if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
                if (source != null) UnityEngine.Object.Destroy(source); if (readback != null) UnityEngine.Object.Destroy(readback);
                evidence.cleanup = true;
                System.IO.File.WriteAllText(EvidencePath("original_post_render_smoke.json"), JsonUtility.ToJson(evidence, true));
                Debug.Log("[EvsaVel.Playable] ORIGINAL_POST_RENDER " + JsonUtility.ToJson(evidence));
            }
        }

        /// <summary>
        /// Precondition: renderers must be non-empty, because element 0 seeds the bounds. If an
        /// exception is thrown, the out values keep 0 and false.
        /// </summary>
        private void CaptureActualMainCloseup(Renderer[] renderers, out int litPixels, out bool bindings)
        {
            litPixels = 0; bindings = false;
            var originalLayers = new int[renderers.Length];
            for (var i = 0; i < renderers.Length; i++) originalLayers[i] = renderers[i].gameObject.layer;
            var old = RenderTexture.active;
            GameObject cameraObject = null; RenderTexture target = null; Texture2D read = null;
            try
            {
                var isolatedLayer = -1;
                // Searches layers 31 down to 24 and picks the highest layer that no renderer in
                // the scene uses. It throws if all eight are taken.
                for (var attempt = 31; attempt >= 24; attempt--)
                {
                    var occupied = false;
                    foreach (var candidate in FindObjectsOfType<Renderer>())
                        if (candidate.gameObject.layer == attempt) { occupied = true; break; }
                    if (!occupied) { isolatedLayer = attempt; break; }
                }
                if (isolatedLayer < 0) throw new InvalidOperationException("No isolated close-up layer");
                // Render the emitted source objects themselves. Copied mesh proxies would produce a plausible
                // image even if the material, coordinates, texture bindings or bone matrices were disconnected.
                var bounds = renderers[0].bounds;
                for (var i = 0; i < renderers.Length; i++)
                {
                    originalLayers[i] = renderers[i].gameObject.layer;
                    renderers[i].gameObject.layer = isolatedLayer;
                    bounds.Encapsulate(renderers[i].bounds);
                }
                cameraObject = new GameObject("Owned actual main source close-up camera");
                var camera = cameraObject.AddComponent<Camera>();
                // The camera is disabled so that it renders only on the explicit Render call
                // below.
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.black;
                camera.cullingMask = 1 << isolatedLayer;
                camera.nearClipPlane = 0.0001f; camera.farClipPlane = 100f; camera.fieldOfView = 40f;
                // The camera distance is twice the bounds diagonal, at least 0.03; a diagonal of
                // 0.5 puts the camera 1.0 unit along +Z, looking back at the centre.
                var size = Mathf.Max(0.03f, bounds.size.magnitude * 2f);
                cameraObject.transform.position = bounds.center + Vector3.forward * size;
                cameraObject.transform.LookAt(bounds.center, Vector3.up);
                target = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                target.Create(); camera.targetTexture = target;
                var before = DraratixNativeMainView.CameraBindings;
                camera.Render();
                // Bindings is true only if the view's camera binding counter rose during this
                // single render.
                bindings = DraratixNativeMainView.CameraBindings > before;
                // ReadPixels reads from the active render texture, so the owned target is made active.
                RenderTexture.active = target;
                read = new Texture2D(256, 256, TextureFormat.RGB24, false, true);
                read.ReadPixels(new Rect(0, 0, 256, 256), 0, 0, false); read.Apply();
                // Against the black clear colour, any nonzero RGB counts as lit, up to 65536
                // pixels.
                foreach (var pixel in read.GetPixels32()) if (pixel.r > 0 || pixel.g > 0 || pixel.b > 0) litPixels++;
                System.IO.File.WriteAllBytes(EvidencePath("main_actual_source_closeup.png"), read.EncodeToPNG());
            }
            finally
            {
                // Original layers are restored even after a failure, skipping renderers that have
                // since been destroyed.
                for (var i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].gameObject.layer = originalLayers[i];
                RenderTexture.active = old;
                if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
                if (read != null) UnityEngine.Object.Destroy(read);
                // The camera is deactivated first because Destroy takes effect only later in the
                // frame.
                if (cameraObject != null) { cameraObject.SetActive(false); UnityEngine.Object.Destroy(cameraObject); }
            }
        }
    }
}
