/*
 * Adds QA measurement and capture routines to the partial Preview MonoBehaviour. The gun-muzzle
 * and missile-cover checks read the current transforms of parts and the pose state held in nodes.
 * The pod displacement check poses the pilot twice, first with SourceParts cleared and then
 * restored, and compares the skinned vertices driven by the given bones. CaptureMuzzleView and the
 * CaptureClips coroutine render offscreen and write PNG or binary readback files. CaptureClips
 * replays each clip that has native matrix samples, one frame at a time, waits for end of frame
 * before each readback, records progress in the shared evidence object, and finishes with a mask
 * reference pair.
 */
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class Preview : MonoBehaviour
    {
        /// <summary>
        /// Picks the part by bone prefix: "Gatling_L/" uses parts[1] and "Gatling_R/" uses
        /// parts[2]; any other bone returns -1. The result is the smallest world distance from
        /// origin to any output point, or positive infinity if the part has no outputs.
        /// </summary>
        public float GunMuzzleSurfaceDistance(DraratixSourceWeapons.Shot shot, Vector3 origin)
        {
            int part = shot.bone.StartsWith("Gatling_L/")?1:shot.bone.StartsWith("Gatling_R/")?2:-1; if (part < 0) return -1;
            float distance = float.PositiveInfinity;
            foreach (Vector3 output in parts[part].output)
                distance = Mathf.Min(distance, Vector3.Distance(parts[part].go.transform.TransformPoint(output), origin));
            return distance;
        }
        public void CaptureMuzzleView(string path)
        {
            GameObject previewCameraObject = new GameObject("Draratix muzzle QA camera");
			Camera previewCamera = previewCameraObject.AddComponent<Camera>();
			// Copies the main camera's settings first, so the near plane, position and field of
			// view set below override them.
			previewCamera.CopyFrom(UnityEngine.Camera.main);
			// The camera stays disabled so it renders only through the explicit Render call below.
			previewCamera.enabled = false;
			previewCamera.nearClipPlane = 0.01f;
            Vector3 center = parts[0].go.GetComponent<Renderer>().bounds.center;
            // The offset (4,1,5) is given in displayRoot's local axes, so the viewpoint turns with
            // the preview.
            previewCamera.transform.position = center + displayRoot.TransformDirection(new Vector3(4,1,5));
            previewCamera.transform.LookAt(center);
            previewCamera.fieldOfView = 32;
            // The active render texture is saved here so the finally block can restore it.
            RenderTexture target = RenderTexture.GetTemporary(1280,960,24), previous = RenderTexture.active;
            Texture2D image = new Texture2D(1280,960,TextureFormat.RGB24,false);
            // ReadPixels reads from RenderTexture.active, so the target must be rendered and made
            // active before the read, and Apply must follow before encoding.
            try{ previewCamera.targetTexture=target; previewCamera.Render(); RenderTexture.active=target; image.ReadPixels(new Rect(0,0,1280,960),0,0); image.Apply(); File.WriteAllBytes(path,image.EncodeToPNG());}
            finally{ previewCamera.targetTexture=null; RenderTexture.active=previous; RenderTexture.ReleaseTemporary(target); UnityEngine.Object.Destroy(image);UnityEngine.Object.Destroy(previewCameraObject);}
        }
        public Bounds PilotWorldBounds { get { return parts[0].go.GetComponent<Renderer>().bounds; } }
        /// <summary>
        /// Prefix matches are used for ASL, ASR, KAL and KAR, and exact matches for KOL and KOR.
        /// CENTER_RT returns the twelve ASL, ASR, KAL and KAR aliases but not the KOL or KOR ones.
        /// Unknown bones get an empty array.
        /// </summary>
        public static uint[] MissileCoverAliases(string bone)
        {
            if(bone.StartsWith("ATH_SHOT_ASL")) return new uint[]{3403232658u,1406166056u,618091710u,3132342557u};
            if(bone.StartsWith("ATH_SHOT_ASR")) return new uint[]{513280589u,2274450423u,4036389729u,1861418690u};
            if(bone.StartsWith("ATH_SHOT_KAL")) return new uint[]{1845255005u,1787928388u};
            if(bone.StartsWith("ATH_SHOT_KAR")) return new uint[]{3116196994u,3201343643u};
            if(bone=="ATH_SHOT_KOL") return new uint[]{1918216051u};
            if(bone=="ATH_SHOT_KOR") return new uint[]{2287639056u};
            if(bone=="CENTER_RT") return new uint[]{1845255005u,1787928388u,3116196994u,3201343643u,3403232658u,1406166056u,618091710u,3132342557u,513280589u,2274450423u,4036389729u,1861418690u};
            return new uint[0];
        }
        /// <summary>
        /// angle is the smallest rest-to-current rotation among the cover bones. It returns false
        /// for a bone with no aliases, or as soon as a bone name is not found in nodes; angle then
        /// keeps the minimum reached so far.
        /// </summary>
        public bool MissileCoverAngle(string bone, out float angle)
        {
            angle = float.PositiveInfinity; uint[] aliases = MissileCoverAliases(bone); if(aliases.Length==0) return false;
            // Each alias becomes a bone name through the ModelBones table under one fixed model
            // key, and the node is then found by name.
            foreach(uint alias in aliases){ string name = DraratixSourceWeapons.ModelBones[3251580306u][alias]; int index=Array.FindIndex(nodes,n=>n.name==name); if(index<0) return false; angle=Mathf.Min(angle,Quaternion.Angle(nodes[index].restQ,nodes[index].q)); }
            return true;
        }
        /// <summary>
        /// Uses the same lookup but measures translation from the rest position. It returns 0 both
        /// for unknown bones and for missing nodes, so 0 does not prove there was no slide.
        /// </summary>
        public float MissileCoverSlide(string bone)
        {
            uint[] aliases = MissileCoverAliases(bone); if(aliases.Length==0) return 0f; float distance=float.PositiveInfinity;
            foreach(uint alias in aliases){ string name = DraratixSourceWeapons.ModelBones[3251580306u][alias]; int index=Array.FindIndex(nodes,n=>n.name==name); if(index<0) return 0; distance=Mathf.Min(distance,Vector3.Distance(nodes[index].restT,nodes[index].t));}
            return distance;
        }
        public float PodMeshDisplacement(uint[] aliases, out float maxBoneAngle, out int movingVertices)
        {
            // Clearing SourceParts before the refresh gives the baseline pose. The original value
            // is kept so it can be restored.
            DraratixPilot pilot=pilotBody.GetComponent<DraratixPilot>(); var original=pilot.SourceParts; pilot.SourceParts=null; RefreshPilotPose(true);
            // Takes a snapshot of the baseline vertices, because the mesh is read again after the
            // second refresh.
            Vector3[] before=(Vector3[])parts[0].mesh.vertices.Clone(); Quaternion[] restore=new Quaternion[aliases.Length]; bool[] chain=new bool[nodes.Length];
            // Stores each alias bone's baseline rotation and marks that node as a chain root.
            for(int i=0;i<aliases.Length;i++){string name=DraratixSourceWeapons.ModelBones[3251580306u][aliases[i]]; int index=Array.FindIndex(nodes,n=>n.name==name); restore[i]=nodes[index].q; chain[index]=true;}
            // One forward pass extends the mark to descendants. This only reaches every descendant
            // if parents come before their children in nodes.
            for(int i=0;i<nodes.Length;i++) if(nodes[i].parent>=0 && chain[nodes[i].parent]) chain[i]=true;
            // After SourceParts is restored and the pose refreshed, maxBoneAngle is the largest
            // rotation change of any alias bone between the two poses.
            pilot.SourceParts=original; RefreshPilotPose(true); maxBoneAngle=0; for(int i=0;i<aliases.Length;i++){int index=Array.FindIndex(nodes,n=>n.name==DraratixSourceWeapons.ModelBones[3251580306u][aliases[i]]); maxBoneAngle=Mathf.Max(maxBoneAngle,Quaternion.Angle(restore[i],nodes[index].q));}
            // JOINTS_0 values index skin.joints, which yields node indices, and WEIGHTS_0 gives
            // the matching weights. width is the per-vertex stride of each attribute.
            Skin skin=skins[parts[0].skin]; AttributeData js=parts[0].attributes["JOINTS_0"], ws=parts[0].attributes["WEIGHTS_0"]; Vector3[] after=parts[0].mesh.vertices; float maximum=0;movingVertices=0;
            // A vertex counts if any of its four influences has a positive weight on a marked
            // node. With weights (0.9,0.1,0,0) and only the second joint marked, the vertex still
            // counts. It is counted as moving when it shifts more than 0.001.
            for(int vertex=0;vertex<before.Length;vertex++){bool chained=false;for(int j=0;j<4;j++) chained|=ws.values[vertex*ws.width+j]>0 && chain[skin.joints[(int)js.values[vertex*js.width+j]]]; if(!chained) continue; float distance=Vector3.Distance(after[vertex],before[vertex]); maximum=Mathf.Max(maximum,distance); if(distance>0.001f) movingVertices++;}
            return maximum;
        }

        /// <summary>
        /// Collects results that SaveEvidence writes out during and after the capture.
        /// </summary>
        private RuntimeEvidence evidence = new RuntimeEvidence();
        private Dictionary<int, Texture2D> linearImages = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Each attribute name pairs with the channel number at the same index in
        /// DirectionChannels.
        /// </summary>
        private static readonly string[] DirectionAttributes = {"_SOURCE_USAGE_2_0", "_SOURCE_USAGE_2_1", "_SOURCE_USAGE_3_1"};
        private static readonly int[] DirectionChannels = {4, 5, 6};
        /// <summary>
        /// Keyed by clip name. CaptureClips replays only clips that have an entry, and uses the
        /// sample count as the frame count.
        /// </summary>
        private Dictionary<string, MatrixSample[]> nativeMatrixClips = new Dictionary<string, MatrixSample[]>();
        private int pilotClip=-1, pilotPublishedFrame=-1, pilotPublishedRevision=-1;
        public bool CachePilotPose = true;
        private int nativeCommonState=-999;
        public string NativeCommonQAHistory = "";
        private readonly Dictionary<uint, int> reactionClips = new Dictionary<uint, int>();
        public int CommonMoveIntentQA = -1;
        public bool FastPilotSkinning = true;
        private int aimSerial=-1, aimFrame=-1; public int AimFamily=-1; private readonly OriginalEaseState cancelEase=new OriginalEaseState();
        public float MainCancelBlendWeight=1f;
        private readonly Dictionary<uint, Transform> weaponMuzzleTransforms=new Dictionary<uint, Transform>();
        private sealed class SceneAnimationChannel
        {
            public OriginalRelativeClockController Controller;
            public OriginalClockRoots Roots;
            /// <summary>
            /// Families, Factors and Poses each hold two slots; Families starts at -1 in both
            /// slots.
            /// </summary>
            public int[] Families = {-1, -1};
            public float[][] Factors = {new float[2], new float[2]};
            public float[][] Poses = new float[2][];
            public float[] Aggregate;
        }
        [Serializable] private class PilotVisualDiagnostics {public Vector3 worldCenter,worldSize,lossyScale,anchor,cameraPosition,sourceCenter; public float sourceHeight,sourceBottom; public string clip; public bool noPod;}
        [Serializable] public sealed class BDReferenceCheck {public bool passed=true; public bool finite=true; public int cases; public int bindings; public string error;}
        [Serializable] public sealed class HardTimelineCheck {public bool passed=true; public bool finite=true; public int cases; public int frames; public int values; public int bindings; public int poseSamples; public string error; public string mismatch;}
        [Serializable] public sealed class WeakTimelineCheck {public bool passed=true; public int cases; public int frames; public int values; public int bindings; public string error; public string mismatch;}
        [Serializable] public class ReactionBankCheck {public bool passed=true,allFinite=true;public int registrations,uniquePoses,bindings,samples;public string error, mismatch;public float maxRateError;}
        [Serializable] public class CommonReferenceCheck {public bool passed=true; public bool finite=true; public int cases; public int bindings; public string error;}
        [Serializable] public sealed class NativeBindingCheck {public bool matched=true,orderedPool=true;public int bindings,nonzero;public float maxTimeError,maxWeightError;}

        private IEnumerator CaptureClips()
        {
            // The first loop totals the frames of all replayable clips, because both file headers
            // record that total before any frame is written.
            BinaryWriter sequenceFile=null,imageFile=null; RenderTexture imageTarget=null; Texture2D imageReadback=null; bool sequentialFailed=false;int sequentialFrames=0;
            foreach(var clip in clips)
            {
                MatrixSample[] clear;
                if(nativeMatrixClips.TryGetValue(clip.name,out clear)) sequentialFrames+=clear.Length;
            }
            try
            {
                evidence.sequentialReadbackFile=Path.Combine(settings.outputDirectory,"native_sequence_mesh_readback.bin");
                sequenceFile=new BinaryWriter(File.Create(evidence.sequentialReadbackFile),new System.Text.UTF8Encoding(false));
                // Writes the header: the 8-byte ASCII magic, then int32 version 1, then int32
                // frame count.
                sequenceFile.Write(System.Text.Encoding.ASCII.GetBytes("HWEWSEQ1")); sequenceFile.Write(1); sequenceFile.Write(sequentialFrames);
                evidence.sequentialGPUImageSize=128; evidence.sequentialGPUReadbackFile=Path.Combine(settings.outputDirectory,"native_sequence_GPU_readback.bin");
                imageFile=new BinaryWriter(File.Create(evidence.sequentialGPUReadbackFile),new System.Text.UTF8Encoding(false));
                // The GPU file header also stores the square image size of 128.
                imageFile.Write(System.Text.Encoding.ASCII.GetBytes("HWEWGPU1")); imageFile.Write(1); imageFile.Write(sequentialFrames); imageFile.Write(128);
                imageTarget=new RenderTexture(128,128,24,RenderTextureFormat.ARGB32); imageTarget.Create(); imageReadback=new Texture2D(128,128,TextureFormat.RGB24,false);
            }
            catch(Exception exception){Fail(exception);yield break;}
            try
            {
                foreach(var clip in clips)
                {
                    MatrixSample[] clear; if(!nativeMatrixClips.TryGetValue(clip.name,out clear)) continue;
                    for(int frame=0; frame<clear.Length; frame++)
                    {
                        // Sample frames are converted at 60 per second, so frame 30 gives 0.5
                        // seconds.
                        float time=clear[frame].frame; float animationTime=time/60f;
                        // C# does not allow yield return inside a try block that has a catch, so
                        // posing and the per-frame writes sit in separate try blocks around the
                        // yield.
                        try{Pose(clip,animationTime,false);}catch(Exception exception){Fail(exception);sequentialFailed=true;break;}
                        // Waiting for end of frame lets the new pose render before the mesh and
                        // image are read back.
                        yield return new WaitForEndOfFrame();
                        try
                        {
                            // Each record holds the length-prefixed clip name, the sample time,
                            // the time in seconds, Unity's frame count and the real time as a
                            // double.
                            sequenceFile.Write(clip.name);sequenceFile.Write(time);sequenceFile.Write(animationTime);sequenceFile.Write(Time.frameCount);sequenceFile.Write((double)Time.realtimeSinceStartup);

                            int vertices;
                            FrameCamera(out vertices);
                            ReadRenderedImage(imageReadback,imageTarget);
                            byte[] rgba=imageReadback.GetRawTextureData();
                            // A 128x128 RGB24 image must be exactly 49152 bytes.
                            if(rgba.Length!=128*128*3) throw new InvalidDataException("Sequential GPU image size");
                            // Each image is tagged with the frame count before it is incremented,
                            // so indices start at 0.
                            imageFile.Write(evidence.sequentialNativeFrameCount);imageFile.Write(rgba.Length);imageFile.Write(rgba);
                            WriteMeshReadback(sequenceFile);
                            evidence.sequentialNativeFrameCount++;
                            // Captures the first, middle and last frames. With 61 samples these
                            // are 0, 30 and 60; a single-sample clip is captured once.
                            if(frame==0||frame==(clear.Length-1)/2||frame==clear.Length-1)
                            {
                                // Clip names shorter than the fixed prefix make Substring throw,
                                // and the catch below reports that through Fail.
                                string suffix=clip.name.Substring("001hito_016gundmw_002hvarms_001_".Length);
                                Capture(clip,animationTime,false,suffix+"_seq_"+time.ToString("0",CultureInfo.InvariantCulture),time);
                            }
                        }catch(Exception exception){Fail(exception);sequentialFailed=true;break;}
                    }
                    // One failed frame stops all remaining clips; the finally block still closes
                    // the files.
                    if(sequentialFailed) break;
                    // Flushing and saving after each completed clip keeps that clip's output even
                    // if a later one fails.
                    sequenceFile.Flush();imageFile.Flush();SaveEvidence();
                    Debug.Log("[EvsaVel.Stage3] SEQUENTIAL_CLIP_COMPLETE "+clip.name+" frames="+clear.Length);
                }
            }
            finally
            {
                // This cleanup also runs when the coroutine breaks out early or is stopped.
                if(sequenceFile!=null)sequenceFile.Dispose();
                if(imageFile!=null)imageFile.Dispose();
                if(imageTarget!=null){imageTarget.Release();UnityEngine.Object.Destroy(imageTarget);}
                if(imageReadback!=null) UnityEngine.Object.Destroy(imageReadback);
            }
            if(sequentialFailed) yield break;
            Clip mask=Array.Find(clips,c=>c.name.EndsWith("kamae_sht_gnd_fr",StringComparison.Ordinal));
            try{Pose(mask,0f,false);}catch(Exception exception){Fail(exception);yield break;}
            yield return new WaitForEndOfFrame();
            // Takes the unmasked reference first, then poses with the mask on. The next frame wait
            // lets the masked capture follow directly.
            try{Capture(mask,0,false,"kamae_mask_reference",0);evidence.maskReferenceAdjacent=true;Pose(mask,0,true);}catch(Exception exception){Fail(exception);yield break;}
            yield return new WaitForEndOfFrame();
            try
            {
                Capture(mask,0,true,"kamae_mask_enabled",0);
                // The replay is marked complete only if every frame counted in the headers was
                // written.
                evidence.sequentialNativeFrameReplayCompleted=evidence.sequentialNativeFrameCount==sequentialFrames;
                evidence.renderReadbackCompleted=true;SaveEvidence();
                Debug.Log("[EvsaVel.Stage3] SEQUENTIAL_REPLAY_COMPLETE "+evidence.sequentialNativeFrameCount);
                Debug.Log("[EvsaVel.Stage3] RUNTIME_CAPTURE_COMPLETE "+evidence.captures.Count);
            }
            catch(Exception exception){Fail(exception);}
        }
    }
}
