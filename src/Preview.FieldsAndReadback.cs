/*
 * Holds the runtime state of a Unity preview component, plus the helpers that turn that state into
 * evidence files. A reflection-based JSON writer serializes the evidence object. Binary writers
 * dump skinned mesh vertices, node world matrices and extra UV direction channels read back from
 * each part's Mesh. ReplayControlledRoot loads a recorded control file and feeds each sample
 * through OriginalRootMotion. It then poses the nodes via ApplyControlledPose and, after the frame
 * renders, writes per-tick matrices and mesh readback. Initialize must set root before any control
 * file is read, and settings, clips, nodes and parts must already be loaded before a replay
 * starts.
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
        Node[] nodes;
        Skin[] skins;
        Clip[] clips;
        Part[] parts;
        Texture2D[] images;
        byte[][] imageBytes;
        Material[] materials;
        string root;
        Settings settings;
        /// <summary>
        /// Node indices that receive the 78 body matrices of each control sample, in sample order.
        /// </summary>
        int[] nativeBodyNodes;
        /// <summary>
        /// Node index that receives the actor matrix directly in ApplyControlledPose.
        /// </summary>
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
        /// <summary>
        /// The stored path is the base that LoadControlInputs combines with
        /// settings.nativeControlPath. runInBackground keeps Unity updating frames while the window
        /// is unfocused, which the frame-driven replay depends on.
        /// </summary>
        public void Initialize(string path)
        {
            root = path;
            Application.runInBackground = true;
            initialized = true;
        }
        /// <summary>
        /// Unity runs a Start that returns IEnumerator as a coroutine, so the work is handed to
        /// StartRoutine starting at state 0 with a back-reference to this component.
        /// </summary>
        IEnumerator Start() { return new StartRoutine(0) { preview = this }; }
        static void JsonString(StringBuilder b, string s) {
            b.Append('"');
            foreach (char c in s) { if (c=='"') b.Append("\\\""); else if (c=='\\') b.Append("\\\\"); else if (c=='\n') b.Append("\\n"); else if (c=='\r') b.Append("\\r"); else if (c=='\t') b.Append("\\t"); else if (c<32) b.Append("\\u"+((int)c).ToString("x4")); else b.Append(c); }
            b.Append('"');
        }
        /// <summary>
        /// The order of checks matters. String is tested before IEnumerable because a string also
        /// enumerates its chars, and bool comes before the primitive branch so it prints lowercase
        /// true/false instead of Convert's True/False.
        /// </summary>
        static void WriteJson(StringBuilder b, object v) {
            if (v == null) { b.Append("null"); return; }
            if (v is string) { JsonString(b, (string)v); return; }
            if (v is bool) { b.Append(((bool)v)?"true":"false"); return; }
            // Invariant culture keeps decimals as 1.5 rather than a locale form such as 1,5.
            Type t = v.GetType(); if (t.IsPrimitive || v is decimal) { b.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (v is System.Collections.IEnumerable) { b.Append('['); bool first=true; foreach (object o in (System.Collections.IEnumerable)v) { if(!first)b.Append(','); first=false; WriteJson(b,o);} b.Append(']'); return; }
            b.Append('{'); bool firstField=true;
            // Objects become JSON objects built only from public instance fields; properties and
            // non-public fields are not written.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance|BindingFlags.Public)) { if(!firstField)b.Append(','); firstField=false; JsonString(b,f.Name); b.Append(':'); WriteJson(b,f.GetValue(v)); }
            b.Append('}');
        }
        /// <summary>
        /// In assist mode nothing is written. When a pilot body or display exists, only
        /// SavePlayableEvidence runs and any exception becomes a warning, so the JSON file is never
        /// written in that case.
        /// </summary>
        void SaveEvidence() {
            if (assistMode) return;
            if (pilotBody != null || pilotDisplay != null) { try { SavePlayableEvidence(); } catch (Exception exception) { Debug.LogWarning("[EvsaVel] Optional diagnostics: " + exception.Message); } return; }
            if (settings != null && !string.IsNullOrEmpty(settings.outputDirectory)) {
                StringBuilder b=new StringBuilder(); WriteJson(b,evidence);
                File.WriteAllText(Path.Combine(settings.outputDirectory,"unity_runtime_evidence.json"),b.ToString());
            }
        }
        /// <summary>
        /// Records the failure in the public flags and in the evidence, then tries to save it. Save
        /// errors are swallowed so Fail never throws from inside the replay's catch blocks.
        /// </summary>
        void Fail(Exception ex) { LoadFailed=true; LoadFailure=ex.ToString(); evidence.error=ex.ToString(); Debug.LogError("[EvsaVel.Stage3] "+ex); try { SaveEvidence(); } catch { } }
        /// <summary>
        /// Layout: part count, then per part its name, active flag, vertex count and xyz floats.
        /// That is followed by node count and 16 floats per node world matrix, column by column.
        /// Vertices come from the Mesh getter, and a count differing from part.output aborts the
        /// write.
        /// </summary>
        void WriteMeshReadback(BinaryWriter writer) {
            writer.Write(parts.Length);
            foreach (Part part in parts) {
                Vector3[] received = part.mesh.vertices;
                if (received.Length != part.output.Length) throw new InvalidDataException("Mesh vertex readback count");
                writer.Write(part.name); writer.Write(part.go.activeSelf); writer.Write(received.Length);
                foreach (Vector3 v in received) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
            }
            writer.Write(nodes.Length);
            foreach (Node node in nodes) for (int column=0;column<4;column++) for (int row=0;row<4;row++) writer.Write(node.world[row,column]);
            evidence.meshVertexGetterReadbackUsed=true;
        }
        /// <summary>
        /// Uses the same column-major order as ReadMatrix, so a matrix written here reads back
        /// unchanged.
        /// </summary>
        static void WriteMatrix(BinaryWriter writer, Matrix4x4 matrix) {
            for (int column=0;column<4;column++) for (int row=0;row<4;row++) writer.Write(matrix[row,column]);
        }
        static bool Finite(Vector3 v) { return !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z); }
        /// <summary>
        /// Header is the 8 ASCII magic bytes plus int version 1. Per part it writes the name and
        /// channel count, then for each DirectionChannels entry the matching DirectionAttributes
        /// value, the channel, the count and xyz triples. A count mismatch or any NaN/infinite
        /// component throws.
        /// </summary>
        void WriteDirectionReadback(BinaryWriter writer) {
            writer.Write(Encoding.ASCII.GetBytes("HWEWDIR1")); writer.Write(1);
            writer.Write(parts.Length);
            foreach (Part part in parts) {
                writer.Write(part.name); writer.Write(DirectionChannels.Length);
                for (int channel=0; channel<DirectionChannels.Length; channel++) {
                    var received=new List<Vector3>(); part.mesh.GetUVs(DirectionChannels[channel], received);
                    if (received.Count != part.output.Length) throw new InvalidDataException("Original direction Mesh readback count");
                    writer.Write(DirectionAttributes[channel]); writer.Write(DirectionChannels[channel]); writer.Write(received.Count);
                    foreach (Vector3 v in received) { if(!Finite(v)) throw new InvalidDataException("Nonfinite direction readback"); writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
                }
            }
            evidence.extraDirectionMeshGetterReadbackUsed=true;
        }
        ControlSample[] LoadControlInputs() {
            byte[] bytes = File.ReadAllBytes(Path.Combine(root,settings.nativeControlPath));
            // The lowercase hex SHA-256 of the whole file is recorded before parsing, so the
            // evidence identifies the payload even if parsing then fails.
            using (SHA256 sha=SHA256.Create()) evidence.controlledRootPayloadSHA256=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            using (BinaryReader reader=new BinaryReader(new MemoryStream(bytes), Encoding.UTF8)) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8))!="HWEWCTL1") throw new InvalidDataException("Control input format");
                // Only versions 1 and 2 are accepted. A negative sample count makes the array
                // allocation throw.
                int version=reader.ReadInt32(); if(version!=1 && version!=2) throw new InvalidDataException("Control input version");
                ControlSample[] samples=new ControlSample[reader.ReadInt32()];
                for (int i=0;i<samples.Length;i++) {
                    // A version 1 sample is 4+1+4 bytes plus 79 matrices of 64 bytes, 5065 bytes
                    // in all. Version 2 adds 17 binding bytes, making 5082.
                    ControlSample s = new ControlSample(); s.tick=reader.ReadInt32(); s.paused=reader.ReadBoolean(); s.animationDelta=reader.ReadSingle();
                    if (version==2) { s.hasBinding=reader.ReadBoolean(); s.boundModel=reader.ReadUInt32(); s.currentPrimaryModel=reader.ReadUInt32(); s.scriptTag=reader.ReadInt32(); s.rootSelector=reader.ReadInt32(); }
                    s.root=ReadMatrix(reader); s.body=new Matrix4x4[78];
                    for (int j=0;j<78;j++) s.body[j]=ReadMatrix(reader);
                    samples[i]=s;
                }
                // Trailing bytes are rejected so a file with a wrong count or layout cannot pass
                // as valid.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Unconsumed control input bytes");
                return samples;
            }
        }
        /// <summary>
        /// Posing idle at time zero first leaves t/q/s set on nodes that the sample does not drive.
        /// The root parent then takes the actor matrix and the 78 body nodes take actor times their
        /// sample matrix. Undriven nodes are rebuilt from their parent's world in index order,
        /// which only gives correct results when every parent index is lower than its children's.
        /// </summary>
        void ApplyControlledPose(Clip idle, ControlSample sample, Matrix4x4 actor) {
            Pose(idle,0f,false);
            nodes[nativeRootParent].world=actor;
            bool[] changed=new bool[nodes.Length]; changed[nativeRootParent]=true;
            for (int i=0;i<78;i++) { nodes[nativeBodyNodes[i]].world=actor*sample.body[i]; changed[nativeBodyNodes[i]]=true; }
            for (int i=0;i<nodes.Length;i++) if(!changed[i]) { Node n=nodes[i]; Matrix4x4 local=TRS(n.t,n.q,n.s); n.world=n.parent<0?local:nodes[n.parent].world*local; }
            SkinMeshes(false);
        }
        /// <summary>
        /// C# forbids yield inside a try that has a catch, so each fallible step sits in its own
        /// try/catch with the yields between them. The outer try/finally, where yield is allowed,
        /// disposes the writer.
        /// </summary>
        IEnumerator ReplayControlledRoot() {
            bool failed=false;
            ControlSample[] samples;
            BinaryWriter writer;
            try {
                samples=LoadControlInputs();
                evidence.controlledRootReadbackFile=Path.Combine(settings.outputDirectory,"controlled_root_mesh_readback.bin");
                writer=new BinaryWriter(File.Create(evidence.controlledRootReadbackFile),Encoding.UTF8);
                // Output header: magic, version 2 and sample count. Each tick then adds tick,
                // paused, reset, the World, Previous and Delta matrices, and a mesh readback
                // block.
                writer.Write(Encoding.ASCII.GetBytes("HWEWCTL2")); writer.Write(2); writer.Write(samples.Length);
            }
            catch (Exception ex) { Fail(ex); yield break; }
            OriginalRootMotion controller=new OriginalRootMotion();
            // Takes the first clip whose name ends with this suffix, matched ordinally.
            Clip idle=Array.Find(clips,c=>c.name.EndsWith("kamae_sht_gnd_fr",StringComparison.Ordinal));
            try {
                foreach (ControlSample sample in samples) {
                    bool reset=false;
                    try {
                        // reset is only ever true when the sample carries binding data and
                        // OnSourcePoseBound reports it.
                        if (sample.hasBinding) reset=controller.OnSourcePoseBound(sample.boundModel,sample.currentPrimaryModel,sample.scriptTag,sample.rootSelector);
                        controller.Advance(sample.root,sample.paused);
                        ApplyControlledPose(idle,sample,controller.World);
                    } catch (Exception ex) { Fail(ex); failed=true; break; }
                    // Waiting for end of frame lets the applied pose render before the mesh is
                    // read back and captured.
                    yield return new WaitForEndOfFrame();
                    try {
                        writer.Write(sample.tick); writer.Write(sample.paused); writer.Write(reset);
                        WriteMatrix(writer,controller.World); WriteMatrix(writer,controller.Previous); WriteMatrix(writer,controller.Delta);
                        WriteMeshReadback(writer);
                        // The capture name pads the tick to three digits, e.g. tick 7 gives
                        // control_tick_007.
                        Capture(idle,0f,false,"control_tick_"+sample.tick.ToString("000",CultureInfo.InvariantCulture),0f); evidence.controlledRootTicks++;
                    } catch (Exception ex) { Fail(ex); failed=true; break; }
                    yield return null;
                }
            }
            finally { if (writer!=null) writer.Dispose(); }
            // Completion is flagged only when the number of written ticks equals the sample count.
            // On any failure this is skipped, since Fail has already saved the evidence.
            if (!failed) { evidence.controlledRootReplayCompleted=evidence.controlledRootTicks==samples.Length; evidence.renderReadbackCompleted=true; SaveEvidence(); Debug.Log("[EvsaVel.Stage3] CONTROLLED_ROOT_REPLAY_COMPLETE "+evidence.controlledRootTicks); }
        }
        static Vector3 ReadV3(BinaryReader r){ return new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); }
        static Quaternion ReadQ(BinaryReader r){ return new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); }
        static float[] ReadFloats(BinaryReader r,int n){
            // The 10,000,000 bound stops a corrupt count from allocating a huge array before the
            // read fails.
            if(n<0 || n>10000000) throw new InvalidDataException("Bad array count");
            float[] a=new float[n]; for(int i=0;i<n;i++) a[i]=r.ReadSingle(); return a;
        }
        /// <summary>
        /// Fills column by column, the order WriteMatrix and WriteMeshReadback emit.
        /// </summary>
        static Matrix4x4 ReadMatrix(BinaryReader r) { Matrix4x4 m=new Matrix4x4(); for (int c=0;c<4;c++) for (int r2=0;r2<4;r2++) m[r2,c]=r.ReadSingle(); return m; }
    }
}
