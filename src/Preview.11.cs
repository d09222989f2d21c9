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
        Node[] nodes;
        Skin[] skins;
        Clip[] clips;
        Part[] parts;
        Texture2D[] images;
        byte[][] imageBytes;
        Material[] materials;
        string root;
        Settings settings;
        int[] nativeBodyNodes;
        int nativeRootParent;
        const int PreviewLayer = 30;
        Transform displayRoot;
        Camera camera;
        Light keyLight;
        bool initialized;
        Vector3[][] nativeT, nativeS;
        Quaternion[][] nativeQ;
        Matrix4x4[] continuousBodyInverse;
        float[] continuousBodyVertices;
        float[] continuousBodyWeights;
        int[] continuousBodyJoints;
        ContinuousPartRig[] continuousParts;
        float[] continuousPartConstants;
        BinaryWriter taskBodyMeshOutput;
        int taskBodyMeshFrames;
        CharacterBody pilotBody;
        Transform pilotDisplay;
        public bool PilotReady;
        float pilotBaselineHeight;
        float pilotBottom;
        Vector3 pilotCenter;
        Vector3 pilotOriginalRoot;
        float pilotTime;
        float pilotPoseTime;
        bool pilotWasFiring;
        Vector3 cachedFoot;
        Vector3 cachedHeading;
        float cachedSourceTime;
        float cachedRootTime;
        bool cachedMask;
        bool cachedFiring;
        bool cachedLocomotionBlocked;
        Vector3 cachedMoveInput;
        string cachedPilotAction;
        int cachedAimSerial;
        int pilotIdle;
        int pilotRevision;
        Matrix4x4[][] pilotSkinMatrices;
        public int PoseEvaluations, PoseCacheHits;
        public double PoseMilliseconds;
        public bool LoadFailed;
        public string LoadFailure;
        OriginalClockController nativeSourceController;
        double nativeSourceAge;
        bool nativeSourceBound;
        string nativeSourceOwner;
        public int NativeSourceBinds, NativeSourceNonzeroBinds;
        public float NativeSourceLastBlend;
        DraratixCommonPoseSource nativeCommon;
        OriginalClockController nativeBase;
        OriginalBoneMaskController nativeBodyMask;
        Clip[] nativeCommonClips;
        double nativeCommonAt;
        float nativeCommonRemainder;
        int nativeCommonJumpSerial;
        float nativeCommonHeading;
        bool nativeCommonHadAction;
        bool nativeCommonBypass;
        Vector3[] nativeBaseT, nativeBaseS;
        Quaternion[] nativeBaseQ;
        public int NativeCommonBinds, NativeMaskCommands;
        bool nativeReactionActive;
        DraratixWeakReactionSource nativeWeakReaction;
        DraratixHardReactionSource nativeHardReaction;
        public int OriginalReactionRegistrations, OriginalReactionBinds;
        Vector3[] nativeAssistBaseT, nativeAssistBaseS;
        Quaternion[] nativeAssistBaseQ;
        public int AssistMaskPoseFrames;
        Clip[] deathClips;
        public bool DeathPlaybackActive;
        public DraratixDeathRecord DeathRecord;
        float deathStarted;
        Vector3 deathOrigin, deathRootFirst;
        Quaternion deathRotation;
        bool deathMask;
        int deathScene;
        CharacterMaster deathMaster;
        Vector3 deathLastOffset;
        bool assistMode;
        DraratixDeathscytheActor assistActor;
        float assistHeight, assistBottom, assistScale;
        Vector3 assistCenter, assistRestRoot;
        public int AssistVisibleFrames;
        public int AssistPoseFrames;
        DraratixAimResources aimResources;
        OriginalWorldAim liveAim;
        DraratixMainPoseClock mainPoseClock;
        Matrix4x4[] mainBindWorlds;
        bool aimLocalsApplied;
        public float AimSideFactor;
        public float AimVerticalFactor;
        public bool LocomotionMainOverlay;
        public int LocomotionMainPoseFrames;
        public float MainUpperLocalChange;
        Vector3[] cancelFromT, cancelFromS;
        Quaternion[] cancelFromQ;
        float cancelBlendAt;
        float cancelSourceTime;
        Clip cancelSourceClip;
        public int MainCancelTransitions;
        public float MainCancelOutgoingFrame;
        public float MainCancelOutgoingAngle;
        Dictionary<uint, Dictionary<uint, int>> weaponBoneIndices;
        public void Initialize(string path)
        {
            root = path;
            // Keeps frames advancing while the window is unfocused, so a replay does not stall.
            Application.runInBackground = true;
            initialized = true;
        }
        IEnumerator Start()
        {
            while (!initialized) yield return null;
            try {
                settings = DraratixPreviewRuntime.GetSettings(root);
                evidence = UnityEvidence(root, settings);
                GameObject fab = LoadAsset<GameObject>(MainAssetPath(root));
                nodes = Nodes(fab.transform);
                // The native root parent is the parent of the node whose path is "root". If no
                // such node exists it stays -1, and every later nodes[nativeRootParent] access
                // fails.
                nativeRootParent = -1; for (int i=0;i<nodes.Length;i++) if (nodes[i].path=="root") nativeRootParent=nodes[i].parent;
                SkinnedMeshRenderer[] rs = fab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                skins = new Skin[rs.Length];
                // The native body uses exactly 78 bones. The renderer's bones array and bindposes
                // must hold at least that many entries.
                nativeBodyNodes = new int[78];
                for (int i=0;i<rs.Length;i++) if (SkinName(rs[i].name)=="ka_1_1_g01_000.mdl") {
                        Transform[] b = rs[i].bones; Matrix4x4[] m = rs[i].sharedMesh.bindposes;
                        for (int j=0;j<78;j++) { nativeBodyNodes[j] = Array.IndexOf(nodes,b[j]);
                            // For the main body renderer, every one of the first 78 bones must
                            // resolve to a node whose stored inverse matches the mesh bindpose.
                            // When the renderer name ends in "0001_000.mdl", each bone must also
                            // sit at the same index in the node array. Any mismatch stops loading
                            // rather than posing against a shifted skeleton.
                            if (!Same(nodes[nativeBodyNodes[j]].inv, m[j]) || (rs[i].name.EndsWith("0001_000.mdl", StringComparison.Ordinal) && nativeBodyNodes[j] != j)) throw new InvalidDataException("Native body bind"); }
                    }
                // Each preview skin is built and hidden here. The body bones are checked again by
                // reference, so posing a node moves the same Transform the renderer skins with.
                for (int i=0;i<rs.Length;i++) { skins[i]=new Skin(rs[i],this); if(SkinName(rs[i].name)=="ka_1_1_g01_000.mdl") for (int j=0;j<78;j++) if (!ReferenceEquals(rs[i].bones[j], nodes[nativeBodyNodes[j]].t)) throw new InvalidDataException("Native body transform"); skins[i].go.SetActive(false); }
                continuousBodyInverse=new Matrix4x4[78];
                int bodyPreviewIndex=-1;
                for (int i=0;i<rs.Length;i++) if (SkinName(rs[i].name)=="ka_1_1_g01_000.mdl") {
                        bodyPreviewIndex=i;
                        Transform[] b=rs[i].bones; Matrix4x4[] m=rs[i].sharedMesh.bindposes;
                        // This keeps the mesh bindposes as the body inverse table. They must still
                        // equal the node inverses checked above.
                        for (int j=0;j<78;j++) { continuousBodyInverse[j]=m[j]; if(!Same(nodes[nativeBodyNodes[j]].inv,m[j])) throw new InvalidDataException("Native body inverse"); }
                        // With independent body output, the configured task bone is the reference
                        // frame. Otherwise bone 0 of the native body is used.
                        int targetBodyIndex=settings.taskBodyIndependentOutput ? settings.taskBodyIndex : nativeBodyNodes[0];
                        continuousBodyVertices=new float[skins[i].output.Length]; continuousBodyWeights=new float[skins[i].output.Length]; continuousBodyJoints=new int[skins[i].output.Length];
                        for (int j=0;j<skins[i].output.Length;j++) {
                            Vector3 s=skins[i].rest[j];
                            // Each rest vertex leaves bone 0's bind space through the inverse of
                            // its bindpose. It is placed by bone 0's current world matrix, then
                            // brought into that skin child's local space.
                            Vector3 world=skins[i].children[nativeBodyNodes[0]].inv.MultiplyPoint3x4(nodes[nativeBodyNodes[0]].world.MultiplyPoint3x4(continuousBodyInverse[0].inverse.MultiplyPoint3x4(s)));
                            // Only the z component relative to the target bone is kept per vertex.
                            continuousBodyVertices[j]=skins[i].children[targetBodyIndex].inv.MultiplyPoint3x4(world).z;
                            continuousBodyWeights[j]=skins[i].weight[j]; continuousBodyJoints[j]=targetBodyIndex;
                        }
                        // The loop does not stop here. If several renderers share the body name,
                        // the last one supplies the preview index and these buffers.
                        continue;
                    }
                if (bodyPreviewIndex<0) throw new InvalidDataException("Missing native body mesh");
                continuousParts=new ContinuousPartRig[parts.Length]; continuousPartConstants=new float[parts.Length];
                for (int i=0;i<parts.Length;i++) {
                    Part p=parts[i]; continuousParts[i].source=i; continuousParts[i].preview=bodyPreviewIndex; continuousPartConstants[i]=p.constant;
                    for (int j=0;j<p.rest.Length;j++) {
                        Vector3 s=skins[bodyPreviewIndex].rest[j];
                        // Part vertices go through the same bind-to-world-to-local chain, using
                        // the part's own inverse and constant bone.
                        Vector3 world=skins[bodyPreviewIndex].children[p.constBone].inv.MultiplyPoint3x4(nodes[p.constBone].world.MultiplyPoint3x4(p.inverse.inverse.MultiplyPoint3x4(s)));
                        p.output[j]=skins[bodyPreviewIndex].children[p.constBone].inv.MultiplyPoint3x4(world);
                        continuousParts[i].vertices.Add(world.z);
                    }
                    p.scalarMesh.vertices=p.output;
                }
                for (int i=0;i<skins.Length;i++) {
                    if (i==bodyPreviewIndex) continue; Skin s=skins[i];
                    int index=Array.IndexOf(parts, new Part { name=Path.GetFileNameWithoutExtension(s.name), constant=-1 });
                    if (index>=0) parts[index].mesh.vertices=s.output;
                }
                // Posing clip 3 at time zero gives every node a defined world matrix before
                // runtime resources are prepared.
                Pose(clips[3], 0f, false);
                materials=null;
                PrepareRuntimeResources();
                if (settings.mode=="continuous_runtime") StartCoroutine(ReplayControlledRoot());
                else if (settings.mode=="native_transitions") StartCoroutine(ReplayNativeFrames());
                else if (settings.mode=="native_assist_mask" || settings.mode=="mask_state") StartCoroutine(ReplayAssist());
                else if (settings.mode=="death_continuation") StartCoroutine(ReplayDeath());
                else Fail(new InvalidOperationException("Unknown evidence mode"));
            } catch (Exception ex) { Fail(ex); }
        }
        static void JsonString(StringBuilder b, string s) {
            b.Append('"');
            foreach (char c in s) { if (c=='"') b.Append("\\\""); else if (c=='\\') b.Append("\\\\"); else if (c=='\n') b.Append("\\n"); else if (c=='\r') b.Append("\\r"); else if (c=='\t') b.Append("\\t"); else if (c<32) b.Append("\\u"+((int)c).ToString("x4")); else b.Append(c); }
            b.Append('"');
        }
        static void WriteJson(StringBuilder b, object v) {
            if (v == null) { b.Append("null"); return; }
            if (v is string) { JsonString(b, (string)v); return; }
            if (v is bool) { b.Append(((bool)v)?"true":"false"); return; }
            // Invariant culture keeps decimal points stable, so 1.5 is written as 1.5 on machines
            // whose locale uses commas.
            Type t = v.GetType(); if (t.IsPrimitive || v is decimal) { b.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            // Strings are handled before this branch, so they never get enumerated as character
            // arrays.
            if (v is System.Collections.IEnumerable) { b.Append('['); bool first=true; foreach (object o in (System.Collections.IEnumerable)v) { if(!first)b.Append(','); first=false; WriteJson(b,o);} b.Append(']'); return; }
            b.Append('{'); bool firstField=true;
            // Objects are serialized through their public instance fields only. Properties and
            // private state never appear in the JSON.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance|BindingFlags.Public)) { if(!firstField)b.Append(','); firstField=false; JsonString(b,f.Name); b.Append(':'); WriteJson(b,f.GetValue(v)); }
            b.Append('}');
        }
        void SaveEvidence() {
            // Assist mode never writes evidence from here.
            if (assistMode) return;
            // The pilot path saves its own evidence. Failures there only log a warning and never
            // reach Fail.
            if (pilotBody != null || pilotDisplay != null) { try { SavePlayableEvidence(); } catch (Exception exception) { Debug.LogWarning("[EvsaVel] Optional diagnostics: " + exception.Message); } return; }
            if (settings != null && !string.IsNullOrEmpty(settings.outputDirectory)) {
                StringBuilder b=new StringBuilder(); WriteJson(b,evidence);
                File.WriteAllText(Path.Combine(settings.outputDirectory,"unity_runtime_evidence.json"),b.ToString());
            }
        }
        /// <summary>
        /// Errors while saving evidence are swallowed, so reporting one failure cannot throw a
        /// second time.
        /// </summary>
        void Fail(Exception ex) { LoadFailed=true; LoadFailure=ex.ToString(); evidence.error=ex.ToString(); Debug.LogError("[EvsaVel.Stage3] "+ex); try { SaveEvidence(); } catch { } }
        void WriteMeshReadback(BinaryWriter writer) {
            writer.Write(parts.Length);
            foreach (Part part in parts) {
                Vector3[] received = part.mesh.vertices;
                if (received.Length != part.output.Length) throw new InvalidDataException("Mesh vertex readback count");
                writer.Write(part.name); writer.Write(part.go.activeSelf); writer.Write(received.Length);
                foreach (Vector3 v in received) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
            }
            writer.Write(nodes.Length);
            // Matrices are written column by column, the same order as WriteMatrix and ReadMatrix.
            foreach (Node node in nodes) for (int column=0;column<4;column++) for (int row=0;row<4;row++) writer.Write(node.world[row,column]);
            evidence.meshVertexGetterReadbackUsed=true;
        }
        static void WriteMatrix(BinaryWriter writer, Matrix4x4 matrix) {
            for (int column=0;column<4;column++) for (int row=0;row<4;row++) writer.Write(matrix[row,column]);
        }
        static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z); }
        void WriteDirectionReadback(BinaryWriter writer) {
            // The header is the eight ASCII bytes "HWEWDIR1" followed by format version 1.
            writer.Write(Encoding.ASCII.GetBytes("HWEWDIR1")); writer.Write(1);
            writer.Write(parts.Length);
            foreach (Part part in parts) {
                writer.Write(part.name); writer.Write(DirectionChannels.Length);
                for (int channel=0; channel<DirectionChannels.Length; channel++) {
                    var received=new List<Vector3>(); part.mesh.GetUVs(DirectionChannels[channel], received);
                    // Every direction channel must return exactly one value per part output
                    // vertex.
                    if (received.Count != part.output.Length) throw new InvalidDataException("Original direction Mesh readback count");
                    writer.Write(DirectionAttributes[channel]); writer.Write(DirectionChannels[channel]); writer.Write(received.Count);
                    foreach (Vector3 v in received) { if(!Finite(v)) throw new InvalidDataException("Nonfinite direction readback"); writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
                }
            }
            evidence.extraDirectionMeshGetterReadbackUsed=true;
        }
        ControlSample[] LoadControlInputs() {
            byte[] bytes = File.ReadAllBytes(Path.Combine(root,settings.nativeControlPath));
            // The hash covers the raw file bytes before any parsing. It is stored as lowercase hex
            // without dashes.
            using (SHA256 sha=SHA256.Create()) evidence.controlledRootPayloadSHA256=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            using (BinaryReader reader=new BinaryReader(new MemoryStream(bytes), Encoding.UTF8)) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8))!="HWEWCTL1") throw new InvalidDataException("Control input format");
                // Versions 1 and 2 are both accepted. Version 2 adds per-sample binding fields. A
                // version 1 sample is 4+1+4 bytes plus 79 matrices of 64 bytes, which is 5065
                // bytes. Version 2 adds 17 bytes, for 5082.
                int version=reader.ReadInt32(); if(version!=1 && version!=2) throw new InvalidDataException("Control input version");
                ControlSample[] samples=new ControlSample[reader.ReadInt32()];
                for (int i=0;i<samples.Length;i++) {
                    ControlSample s = new ControlSample(); s.tick=reader.ReadInt32(); s.paused=reader.ReadBoolean(); s.animationDelta=reader.ReadSingle();
                    if (version==2) { s.hasBinding=reader.ReadBoolean(); s.boundModel=reader.ReadUInt32(); s.currentPrimaryModel=reader.ReadUInt32(); s.scriptTag=reader.ReadInt32(); s.rootSelector=reader.ReadInt32(); }
                    s.root=ReadMatrix(reader); s.body=new Matrix4x4[78];
                    for (int j=0;j<78;j++) s.body[j]=ReadMatrix(reader);
                    samples[i]=s;
                }
                // Trailing bytes after the declared sample count are rejected, so a wrong count or
                // a wrong version cannot pass silently.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unconsumed control input bytes");
                return samples;
            }
        }
        void ApplyControlledPose(Clip idle, ControlSample sample, Matrix4x4 actor) {
            // Posing the idle clip first gives every node not overwritten below its local TRS.
            Pose(idle,0f,false);
            nodes[nativeRootParent].world=actor;
            // The native root parent and the 78 body bones take their world matrices straight from
            // the sample. Every other node is rebuilt from its local transform in array order. A
            // parent must therefore appear before its children, or a child uses a stale parent
            // world.
            bool[] changed=new bool[nodes.Length]; changed[nativeRootParent]=true;
            for (int i=0;i<78;i++) { nodes[nativeBodyNodes[i]].world=actor*sample.body[i]; changed[nativeBodyNodes[i]]=true; }
            for (int i=0;i<nodes.Length;i++) if(!changed[i]) { Node n=nodes[i]; Matrix4x4 local=TRS(n.t,n.q,n.s); n.world=n.parent<0?local:nodes[n.parent].world*local; }
            SkinMeshes(false);
        }
        IEnumerator ReplayControlledRoot() {
            bool failed=false;
            ControlSample[] samples;
            BinaryWriter writer;
            try {
                samples=LoadControlInputs();
                evidence.controlledRootReadbackFile=Path.Combine(settings.outputDirectory,"controlled_root_mesh_readback.bin");
                writer=new BinaryWriter(File.Create(evidence.controlledRootReadbackFile),Encoding.UTF8);
                // The header is the ASCII "HWEWCTL2", version 2 and the sample count. Each tick
                // then holds tick, paused, reset, three matrices and a mesh readback.
                writer.Write(Encoding.ASCII.GetBytes("HWEWCTL2")); writer.Write(2); writer.Write(samples.Length);
            }
            catch (Exception ex) { Fail(ex); yield break; }
            OriginalRootMotion controller=new OriginalRootMotion();
            Clip idle=Array.Find(clips,c=>c.name.EndsWith("kamae_sht_gnd_fr",StringComparison.Ordinal));
            try {
                foreach (ControlSample sample in samples) {
                    bool reset=false;
                    try {
                        // A binding is applied only when the sample carries one. Its result says
                        // whether the root motion was reset.
                        if (sample.hasBinding) reset=controller.OnSourcePoseBound(sample.boundModel,sample.currentPrimaryModel,sample.scriptTag,sample.rootSelector);
                        controller.Advance(sample.root,sample.paused);
                        ApplyControlledPose(idle,sample,controller.World);
                    } catch (Exception ex) { Fail(ex); failed=true; break; }
                    // Readback waits for end of frame so the mesh and capture reflect the pose
                    // rendered this frame.
                    yield return new WaitForEndOfFrame();
                    try {
                        writer.Write(sample.tick); writer.Write(sample.paused); writer.Write(reset);
                        WriteMatrix(writer,controller.World); WriteMatrix(writer,controller.Previous); WriteMatrix(writer,controller.Delta);
                        WriteMeshReadback(writer);
                        Capture(idle,0f,false,"control_tick_"+sample.tick.ToString("000",CultureInfo.InvariantCulture),0f); evidence.controlledRootTicks++;
                    } catch (Exception ex) { Fail(ex); failed=true; break; }
                    yield return null;
                }
            }
            finally { if (writer!=null) writer.Dispose(); }
            // The replay counts as complete only when every sample produced a tick.
            if (!failed) { evidence.controlledRootReplayCompleted=evidence.controlledRootTicks==samples.Length; evidence.renderReadbackCompleted=true; SaveEvidence(); Debug.Log("[EvsaVel.Stage3] CONTROLLED_ROOT_REPLAY_COMPLETE "+evidence.controlledRootTicks); }
        }
        IEnumerator ReplayNativeFrames() {
            bool failed=false;
            bool renderLinear=QualitySettings.activeColorSpace==ColorSpace.Linear;
            evidence.nativeActualRenderFramesCapturedFile=Path.Combine(settings.outputDirectory,"native_actual_render_frames.bin");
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
            Vector3[] physicalPoint=new Vector3[10]; bool[] physicalValue=new bool[10];
            for (int i=settings.taskStartFrame;i<settings.taskEndExclusive;i++) {
                yield return new WaitForEndOfFrame();
                // Only the red channel of each pixel is recorded. In linear color space it is
                // converted to linear first.
                try { Color[] capturedFrame = backing.GetPixels(); foreach(Color actual in capturedFrame) { float tv=renderLinear?actual.linear.r:actual.r; actualFrameWriter.Write(tv); } }
                catch(Exception ex){ Fail(ex); failed=true; break; }
                try {
                    if (settings.taskWorldOcclusion) {
                        if (settings.taskBodyIndependentOutput) {
                            byte[] encodedBody; int bodyWidth, bodyHeight;
                            // Float render textures are preferred, with half precision as the
                            // fallback.
                            RenderTextureFormat bodyFormat=SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)?RenderTextureFormat.ARGBFloat:RenderTextureFormat.ARGBHalf;
                            encodedBody=taskGeometry.EncodeVertexState(nodes[nativeRootParent].world,RenderWidth,RenderHeight,bodyFormat,QualitySettings.antiAliasing,out bodyWidth,out bodyHeight);
                            bool nativeFormat=bodyFormat==RenderTextureFormat.ARGBFloat || bodyFormat==RenderTextureFormat.ARGBHalf;
                            // The body mesh file is opened on the first frame and gets its header
                            // only once.
                            if (taskBodyMeshOutput==null) { taskBodyMeshOutput=new BinaryWriter(File.Create(evidence.taskBodyMeshReadbackFile),Encoding.UTF8); taskBodyMeshOutput.Write(Encoding.ASCII.GetBytes(nativeFormat?"HWEWBODY2":"HWEWBODY1")); taskBodyMeshOutput.Write(nativeFormat?2:1); }
                            // skins[parts.Length] is taken as the body mesh. The per-frame vertex
                            // count comes from that skin.
                            taskBodyMeshOutput.Write(i); taskBodyMeshOutput.Write(settings.taskBodyIndex); taskBodyMeshOutput.Write(skins[parts.Length].output.Length); taskBodyMeshOutput.Write(bodyWidth); taskBodyMeshOutput.Write(bodyHeight);
                            if (settings.taskBodyNodes) {
                                for (int a=0;a<nodes.Length;a++) for (int c=0;c<4;c++) for (int r=0;r<4;r++) taskBodyMeshOutput.Write(nodes[a].world[r,c]);
                                // Each body bone writes its current world matrix times the inverse
                                // of its bindpose, in column-major order.
                                for (int a=0;a<78;a++) { Matrix4x4 message=nodes[nativeBodyNodes[a]].world*continuousBodyInverse[a].inverse; for (int c=0;c<4;c++) for (int r=0;r<4;r++) taskBodyMeshOutput.Write(message[r,c]); }
                                for (int v=0;v<skins[parts.Length].output.Length;v++) taskBodyMeshOutput.Write(continuousBodyVertices[v]);
                                evidence.taskBodyNodeStateIncluded=true;
                            }
                            evidence.taskBodyMeshHalfReadback=!nativeFormat; evidence.taskBodyMeshCompleteReadback=true;
                            taskBodyMeshOutput.Write(encodedBody); taskBodyMeshFrames++;
                        }
                        var physicalFrame=taskGeometry.CaptureFrame(i,backing.GetPixels(),renderLinear,physicalPoint,physicalValue);
                        physicalFrame.BodyBackedSelection=new bool[skins[parts.Length].output.Length];
                        // Without independent body output every vertex is selected. Otherwise a
                        // vertex is selected only when the captured point and value give the same
                        // combined score as the frame's own data.
                        for (int v=0;v<physicalFrame.BodyBackedSelection.Length;v++) physicalFrame.BodyBackedSelection[v]=!settings.taskBodyIndependentOutput || (physicalPoint[v].x+2f*physicalValue[v].GetHashCode()+3f*TaskWorldGeometry.Fingerprint(physicalPoint[v])*1000f)==(physicalFrame.Point[v].x+2f*physicalFrame.Value[v].GetHashCode()+3f*TaskWorldGeometry.Fingerprint(physicalFrame.Point[v])*1000f);
                        taskGeometry.WriteFrame(physicalFrame); evidence.taskSpace=physicalFrame.Space; evidence.taskTargetSpace="Unity source-rest target vertex supported by body after root, continuous native body, own pivot";
                    }
                    Matrix4x4 root; Vector3 move, velocity; bool jumping, hovering, falling, canSteer; float airSpeed;
                    LoadNativeSample(i,out root,out move,out jumping,out hovering,out falling,out velocity,out canSteer,out airSpeed);
                    ApplyNativeSample(i,root,move,jumping,hovering,falling,velocity,canSteer,airSpeed);
                    Capture(clips[3],0f,false,"authentic native frame "+i,0f); evidence.nativeFramesCaptured++;
                    if (i==settings.visualParityFrame) evidence.viewportFrameCaptured=true;
                } catch (Exception ex) { Fail(ex); failed=true; break; }
                yield return null;
            }
            // The writers are closed after the loop, whether it ended normally or broke on a
            // failure.
            actualFrameWriter.Dispose();
            if (taskBodyMeshOutput!=null) taskBodyMeshOutput.Dispose();
            OptionalDiagnostics(clips[3], settings.taskStartFrame);
            if (!failed) SaveEvidence();
            if (!failed) { evidence.renderReadbackCompleted=true; Debug.Log("[EvsaVel.Stage3] NATIVE_REPLAY_COMPLETE "+evidence.nativeFramesCaptured+" task_body_meshes="+taskBodyMeshFrames); }
        }
        static Vector3 ReadV3(BinaryReader r){ return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); }
        static Quaternion ReadQ(BinaryReader r){ return new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); }
        static float[] ReadFloats(BinaryReader r,int n){
            // Counts outside 0 to 10,000,000 are rejected before allocation, so a corrupt count
            // cannot request a huge array.
            if(n<0 || n>10000000) throw new InvalidDataException("Bad array count");
            float[] a=new float[n]; for(int i=0;i<n;i++) a[i]=r.ReadSingle(); return a;
        }
        /// <summary>
        /// Reads in column-major order, matching WriteMatrix.
        /// </summary>
        static Matrix4x4 ReadMatrix(BinaryReader r) { Matrix4x4 m=new Matrix4x4(); for (int c=0;c<4;c++) for (int r2=0;r2<4;r2++) m[r2,c]=r.ReadSingle(); return m; }
    }
}
