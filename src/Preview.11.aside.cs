/*
 * Builds the preview pilot from the main asset once initialization is done, and checks that the
 * body mesh ka_1_1_g01_000.mdl binds its first 78 bones to the scene nodes with matching bind
 * poses. It then precomputes one depth value per vertex for the body and for each part. Start
 * poses clip 3 at time 0, prepares runtime resources and launches one replay coroutine chosen by
 * the settings mode string. ReplayNativeFrames steps through the task frame range and writes the
 * red channel of each rendered frame, plus optional occlusion and body mesh records. For each
 * frame it applies the native sample before capturing. Every exception goes to Fail, and evidence
 * is saved only when no frame failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class Preview : MonoBehaviour
    {
        IEnumerator Start()
        {
            while (!initialized) yield return null;
            try {
                settings = DraratixPreviewRuntime.GetSettings(root);
                evidence = UnityEvidence(root, settings);
                GameObject fab = LoadAsset<GameObject>(MainAssetPath(root));
                nodes = Nodes(fab.transform);
                // Keeps the parent of the node whose path is root, taking the last one if there
                // are several. It stays -1 when there is none, yet ReplayNativeFrames indexes
                // nodes with it when body output is independent.
                nativeRootParent = -1; for (int i=0;i<nodes.Length;i++) if (nodes[i].path=="root") nativeRootParent=nodes[i].parent;
                SkinnedMeshRenderer[] rs = fab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                skins = new Skin[rs.Length];
                // The 78 slots assume the body renderer has at least 78 bones and bind poses. With
                // fewer, b[j] or m[j] throws inside the try, which ends in Fail.
                nativeBodyNodes = new int[78];
                for (int i=0;i<rs.Length;i++) if (SkinName(rs[i].name)=="ka_1_1_g01_000.mdl") {
                        Transform[] b = rs[i].bones; Matrix4x4[] m = rs[i].sharedMesh.bindposes;
                        for (int j=0;j<78;j++) { nativeBodyNodes[j] = Array.IndexOf(nodes,b[j]);
                            // Each of the 78 bones must map to a node whose stored inverse equals
                            // the mesh bind pose. A renderer whose name ends in 0001_000.mdl must
                            // also map bone j to node j, so its bones lie in node order.
                            if (!Same(nodes[nativeBodyNodes[j]].inv, m[j]) || (rs[i].name.EndsWith("0001_000.mdl", StringComparison.Ordinal) && nativeBodyNodes[j] != j)) throw new InvalidDataException("Native body bind"); }
                    }
                // This second pass builds a Skin for every renderer. It then requires the body's
                // bones to be the very Transform objects mapped above, not merely equal ones.
                // Every preview mesh starts hidden.
                for (int i=0;i<rs.Length;i++) { skins[i]=new Skin(rs[i],this); if(SkinName(rs[i].name)=="ka_1_1_g01_000.mdl") for (int j=0;j<78;j++) if (!ReferenceEquals(rs[i].bones[j], nodes[nativeBodyNodes[j]].t)) throw new InvalidDataException("Native body transform"); skins[i].go.SetActive(false); }
                continuousBodyInverse=new Matrix4x4[78];
                int bodyPreviewIndex=-1;
                // A third pass over the same renderers. If several carry the body name,
                // bodyPreviewIndex and the body arrays end up from the last one.
                for (int i=0;i<rs.Length;i++) if (SkinName(rs[i].name)=="ka_1_1_g01_000.mdl") {
                        bodyPreviewIndex=i;
                        Transform[] b=rs[i].bones; Matrix4x4[] m=rs[i].sharedMesh.bindposes;
                        for (int j=0;j<78;j++) { continuousBodyInverse[j]=m[j]; if(!Same(nodes[nativeBodyNodes[j]].inv,m[j])) throw new InvalidDataException("Native body inverse"); }
                        // With independent output, vertices are expressed in the configured task
                        // bone, otherwise in the body's first bone. Either way,
                        // continuousBodyJoints holds that one index for every vertex.
                        int targetBodyIndex=settings.taskBodyIndependentOutput ? settings.taskBodyIndex : nativeBodyNodes[0];
                        continuousBodyVertices=new float[skins[i].output.Length]; continuousBodyWeights=new float[skins[i].output.Length]; continuousBodyJoints=new int[skins[i].output.Length];
                        for (int j=0;j<skins[i].output.Length;j++) {
                            Vector3 s=skins[i].rest[j];
                            // Takes the rest vertex out of the first bone's bind space, moves it
                            // to world with that node's world matrix, then into the skin's local
                            // frame of that bone through its stored inverse.
                            Vector3 world=skins[i].children[nativeBodyNodes[0]].inv.MultiplyPoint3x4(nodes[nativeBodyNodes[0]].world.MultiplyPoint3x4(continuousBodyInverse[0].inverse.MultiplyPoint3x4(s)));
                            // Only the z component of the vertex in the target bone's frame is
                            // kept.
                            continuousBodyVertices[j]=skins[i].children[targetBodyIndex].inv.MultiplyPoint3x4(world).z;
                            continuousBodyWeights[j]=skins[i].weight[j]; continuousBodyJoints[j]=targetBodyIndex;
                        }
                        continue;
                    }
                if (bodyPreviewIndex<0) throw new InvalidDataException("Missing native body mesh");
                continuousParts=new ContinuousPartRig[parts.Length]; continuousPartConstants=new float[parts.Length];
                for (int i=0;i<parts.Length;i++) {
                    // Every part is previewed through the body skin, so body rest vertices are
                    // read by the part's vertex index. A part with more vertices than the body
                    // throws here.
                    Part p=parts[i]; continuousParts[i].source=i; continuousParts[i].preview=bodyPreviewIndex; continuousPartConstants[i]=p.constant;
                    for (int j=0;j<p.rest.Length;j++) {
                        Vector3 s=skins[bodyPreviewIndex].rest[j];
                        Vector3 world=skins[bodyPreviewIndex].children[p.constBone].inv.MultiplyPoint3x4(nodes[p.constBone].world.MultiplyPoint3x4(p.inverse.inverse.MultiplyPoint3x4(s)));
                        // p.output gets the vertex mapped once more by the same bone inverse,
                        // while the rig keeps only the z of the first mapping.
                        p.output[j]=skins[bodyPreviewIndex].children[p.constBone].inv.MultiplyPoint3x4(world);
                        continuousParts[i].vertices.Add(world.z);
                    }
                    // Assigning to Mesh.vertices copies the array into the mesh, so later edits to
                    // p.output need another assignment.
                    p.scalarMesh.vertices=p.output;
                }
                for (int i=0;i<skins.Length;i++) {
                    if (i==bodyPreviewIndex) continue; Skin s=skins[i];
                    // Looks the skin up among the parts with a probe carrying only the file name
                    // without extension and constant -1. Whether it matches depends on how Part
                    // compares, and -1 leaves every part mesh unchanged.
                    int index=Array.IndexOf(parts, new Part { name=Path.GetFileNameWithoutExtension(s.name), constant=-1 });
                    if (index>=0) parts[index].mesh.vertices=s.output;
                }
                // Poses clip 3 at time 0 before any replay starts; the native replay also captures
                // clip 3 at time 0.
                Pose(clips[3], 0f, false);
                materials=null;
                PrepareRuntimeResources();
                // Each mode string selects exactly one replay coroutine. An unknown mode fails
                // rather than doing nothing, and Start ends after the launch.
                if (settings.mode=="continuous_runtime") StartCoroutine(ReplayControlledRoot());
                else if (settings.mode=="native_transitions") StartCoroutine(ReplayNativeFrames());
                else if (settings.mode=="native_assist_mask" || settings.mode=="mask_state") StartCoroutine(ReplayAssist());
                else if (settings.mode=="death_continuation") StartCoroutine(ReplayDeath());
                else Fail(new InvalidOperationException("Unknown evidence mode"));
            } catch (Exception ex) { Fail(ex); }
        }
        IEnumerator ReplayNativeFrames() {
            bool failed=false;
            // Read once. In a linear color space each captured red value is converted to linear
            // before writing, so the file holds linear values.
            bool renderLinear=QualitySettings.activeColorSpace==ColorSpace.Linear;
            evidence.nativeActualRenderFramesCapturedFile=Path.Combine(settings.outputDirectory,"native_actual_render_frames.bin");
            // The writer is disposed after the loop, after a failure too, because failures break
            // out of the loop rather than throw.
            BinaryWriter actualFrameWriter=new BinaryWriter(File.Create(evidence.nativeActualRenderFramesCapturedFile),Encoding.UTF8);
            TaskWorldGeometry taskGeometry=null;
            if (settings.taskWorldOcclusion) {
                taskGeometry=new TaskWorldGeometry(this,renderLinear);
                evidence.taskVisibleColorFile=Path.Combine(settings.outputDirectory,"task_visible_color.bin");
                evidence.taskVisibilityMaskFile=Path.Combine(settings.outputDirectory,"task_visibility_mask.bin");
                evidence.taskBlockedMaskFile=Path.Combine(settings.outputDirectory,"task_blocked_mask.bin");
                evidence.taskBodyMeshReadbackFile=Path.Combine(settings.outputDirectory,"task_body_mesh_readback.bin");
            }
            evidence.nativeCoordinateDumpCarriedForward=true; evidence.taskPreviousFrameLinearInput=true;
            // Buffers of 10 entries, reused for every frame, passed to CaptureFrame and read per
            // body vertex below.
            Vector3[] physicalPoint=new Vector3[10]; bool[] physicalValue=new bool[10];
            for (int i=settings.taskStartFrame;i<settings.taskEndExclusive;i++) {
                // Waiting for end of frame lets the read of backing see this frame's rendering.
                // The yield null at the bottom of the loop pushes the next read to a later frame.
                yield return new WaitForEndOfFrame();
                // Writes one float per pixel, red channel only, in GetPixels order. A 640x360
                // target gives 230400 floats per frame.
                try { Color[] capturedFrame = backing.GetPixels(); foreach(Color actual in capturedFrame) { float tv=renderLinear?actual.linear.r:actual.r; actualFrameWriter.Write(tv); } }
                catch(Exception ex){ Fail(ex); failed=true; break; }
                try {
                    if (settings.taskWorldOcclusion) {
                        if (settings.taskBodyIndependentOutput) {
                            byte[] encodedBody; int bodyWidth, bodyHeight;
                            // Prefers full-float render textures and falls back to half precision
                            // where ARGBFloat is unsupported.
                            RenderTextureFormat bodyFormat=SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)?RenderTextureFormat.ARGBFloat:RenderTextureFormat.ARGBHalf;
                            encodedBody=taskGeometry.EncodeVertexState(nodes[nativeRootParent].world,RenderWidth,RenderHeight,bodyFormat,QualitySettings.antiAliasing,out bodyWidth,out bodyHeight);
                            bool nativeFormat=bodyFormat==RenderTextureFormat.ARGBFloat || bodyFormat==RenderTextureFormat.ARGBHalf;
                            // The header is written lazily on the first body frame: an ASCII tag
                            // and an int version, both chosen from nativeFormat.
                            if (taskBodyMeshOutput==null) { taskBodyMeshOutput=new BinaryWriter(File.Create(evidence.taskBodyMeshReadbackFile),Encoding.UTF8); taskBodyMeshOutput.Write(Encoding.ASCII.GetBytes(nativeFormat?"HWEWBODY2":"HWEWBODY1")); taskBodyMeshOutput.Write(nativeFormat?2:1); }
                            // Each frame record starts with the frame index, the task body index,
                            // the body vertex count taken from skins at index parts.Length, and
                            // the encoded width and height.
                            taskBodyMeshOutput.Write(i); taskBodyMeshOutput.Write(settings.taskBodyIndex); taskBodyMeshOutput.Write(skins[parts.Length].output.Length); taskBodyMeshOutput.Write(bodyWidth); taskBodyMeshOutput.Write(bodyHeight);
                            if (settings.taskBodyNodes) {
                                // Matrices are written column by column, c outer and r inner, 16
                                // floats each. First come all node world matrices, then 78
                                // skinning matrices (node world times the inverse of the stored
                                // bind pose), then one z value per body vertex.
                                for (int a=0;a<nodes.Length;a++) for (int c=0;c<4;c++) for (int r=0;r<4;r++) taskBodyMeshOutput.Write(nodes[a].world[r,c]);
                                for (int a=0;a<78;a++) { Matrix4x4 message=nodes[nativeBodyNodes[a]].world*continuousBodyInverse[a].inverse; for (int c=0;c<4;c++) for (int r=0;r<4;r++) taskBodyMeshOutput.Write(message[r,c]); }
                                for (int v=0;v<skins[parts.Length].output.Length;v++) taskBodyMeshOutput.Write(continuousBodyVertices[v]);
                                evidence.taskBodyNodeStateIncluded=true;
                            }
                            evidence.taskBodyMeshHalfReadback=!nativeFormat; evidence.taskBodyMeshCompleteReadback=true;
                            taskBodyMeshOutput.Write(encodedBody); taskBodyMeshFrames++;
                        }
                        var physicalFrame=taskGeometry.CaptureFrame(i,backing.GetPixels(),renderLinear,physicalPoint,physicalValue);
                        physicalFrame.BodyBackedSelection=new bool[skins[parts.Length].output.Length];
                        // Without independent output every vertex is selected. With it, a vertex
                        // is selected when a scalar built from x, the bool's hash (1 for true, 0
                        // for false) and the fingerprint times 3000 is the same in the buffers and
                        // in the frame. For x 0.5, true and fingerprint 0 the scalar is 0.5+2+0 =
                        // 2.5.
                        for (int v=0;v<physicalFrame.BodyBackedSelection.Length;v++) physicalFrame.BodyBackedSelection[v]=!settings.taskBodyIndependentOutput || (physicalPoint[v].x+2f*physicalValue[v].GetHashCode()+3f*TaskWorldGeometry.Fingerprint(physicalPoint[v])*1000f)==(physicalFrame.Point[v].x+2f*physicalFrame.Value[v].GetHashCode()+3f*TaskWorldGeometry.Fingerprint(physicalFrame.Point[v])*1000f);
                        taskGeometry.WriteFrame(physicalFrame); evidence.taskSpace=physicalFrame.Space; evidence.taskTargetSpace="Unity source-rest target vertex supported by body after root, continuous native body, own pivot";
                    }
                    Matrix4x4 root; Vector3 move, velocity; bool jumping, hovering, falling, canSteer; float airSpeed;
                    // The sample for frame i is loaded and applied before Capture, so the captured
                    // pose carries that frame's root and movement state.
                    LoadNativeSample(i,out root,out move,out jumping,out hovering,out falling,out velocity,out canSteer,out airSpeed);
                    ApplyNativeSample(i,root,move,jumping,hovering,falling,velocity,canSteer,airSpeed);
                    // The counter counts only frames that reach this point without an exception.
                    Capture(clips[3],0f,false,"authentic native frame "+i,0f); evidence.nativeFramesCaptured++;
                    if (i==settings.visualParityFrame) evidence.viewportFrameCaptured=true;
                } catch (Exception ex) { Fail(ex); failed=true; break; }
                yield return null;
            }
            actualFrameWriter.Dispose();
            if (taskBodyMeshOutput!=null) taskBodyMeshOutput.Dispose();
            // Diagnostics run even after a failure, starting from the first task frame.
            OptionalDiagnostics(clips[3], settings.taskStartFrame);
            // Evidence is saved only when every frame succeeded. After a failure, Fail has already
            // received the exception.
            if (!failed) SaveEvidence();
            if (!failed) { evidence.renderReadbackCompleted=true; Debug.Log("[EvsaVel.Stage3] NATIVE_REPLAY_COMPLETE "+evidence.nativeFramesCaptured+" task_body_meshes="+taskBodyMeshFrames); }
        }
    }
}
