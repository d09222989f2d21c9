/*
 * Replays a packed animation input through clock, pose-sampling, constraint and root-motion
 * helpers, and writes a binary trace for each step plus skinned body and shell files for each
 * scenario. ReplayUnifiedAnimation first reads and checks the whole input: the skeleton, 85 clips,
 * constraints, then body skin data via ReadContinuousBody and shell rigs via ReadContinuousParts.
 * For each scenario it then builds fresh helpers and, at each step, applies a clock event, samples
 * and blends the active layers, builds joint matrices, advances root motion and CPU-skins the
 * body. The readers fill fields that ApplyContinuousBody and ResetContinuousParts use later, so
 * reading must finish before the scenario loop starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class Preview : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine but does all its work before its only yield break, so it finishes in
        /// a single step. The catch at the end sends any exception to Fail, which skips the
        /// completion flags and SaveEvidence.
        /// </summary>
        private IEnumerator ReplayUnifiedAnimation() {
            try {
                // The whole file is loaded into memory, so the hash covers exactly the bytes that
                // are parsed and the final position check can compare against the full length.
                byte[] file = File.ReadAllBytes(Path.Combine(root, settings.portableUnifiedPath));
                using (var sha = System.Security.Cryptography.SHA256.Create()) {
                    // Stores the digest as lowercase hex with the dashes removed, which gives 64
                    // characters for a SHA-256 hash.
                    evidence.portableUnifiedInputSHA256 = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                }
                // The output trace file is created in outputDirectory, and both streams are closed
                // when this using block ends, including when a validation throw leaves it early.
                using (BinaryReader r = new BinaryReader(new MemoryStream(file)))
                using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory, "portable_unified_animation.bin")))) {
                    // The header is an 8-byte ASCII tag followed by two int32 values that must be
                    // 5 and 78. The 78 matches the joint count hardcoded throughout this method.
                    if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWUNI1" || r.ReadInt32() != 5 || r.ReadInt32() != 78) {
                        throw new InvalidDataException("Unified original animation input");
                    }
                    // These three float groups, of 4, 5 and 4 values, are read in this fixed
                    // order. sd and clockConstants are passed to the sampler and clock
                    // constructors below.
                    float[] sd = ReadFloats(r, 4), clockConstants = ReadFloats(r, 5), relativeConstants = ReadFloats(r, 4);
                    float negativeEpsilon = r.ReadSingle();
                    int[] parent = new int[78];
                    for (int i = 0; i < 78; ++i) parent[i] = r.ReadInt32();
                    float[] rest = ReadFloats(r, 780);
                    int clipCount = r.ReadInt32();
                    if (clipCount != 85) throw new InvalidDataException("Unified clip count");
                    OriginalPoseKeys[] clips = new OriginalPoseKeys[clipCount];
                    for (int c = 0; c < clipCount; ++c) {
                        OriginalPoseKeys clip = new OriginalPoseKeys();
                        clip.name = r.ReadString();
                        clip.frames = r.ReadInt32();
                        // Each clip must have between 2 and 10000 frames. This check runs before
                        // frames*780 is used as a read size.
                        if (clip.frames < 2 || clip.frames > 10000) throw new InvalidDataException("Unified source extent");
                        uint sr = r.ReadUInt32();
                        // Every clip carries a fixed uint32 marker and two uint16 values that must
                        // be 1 and 2. Because of short-circuiting, the later values are not read
                        // once an earlier one fails.
                        if (sr != 1095649613u || r.ReadUInt16() != 1 || r.ReadUInt16() != 2) throw new InvalidDataException("Unified source header");
                        float sourceValue = r.ReadSingle();
                        int rateKind = r.ReadInt16();
                        // Two bytes are read and discarded so the reader stays aligned with the
                        // next field.
                        r.ReadUInt16();
                        // A rateKind of 2 takes the value as seconds unchanged, and 1 divides it
                        // by 60, so 120 becomes 2 seconds. Any other kind gives a duration of 0.
                        clip.durationSeconds = rateKind == 2 ? sourceValue : rateKind == 1 ? sourceValue / 60f : 0f;
                        clip.missingFlags = new int[78];
                        for (int i = 0; i < 78; ++i) clip.missingFlags[i] = r.ReadInt32();
                        // Each frame holds the full 780-float pose, so a 30-frame clip reads 23400
                        // floats.
                        clip.keys = ReadFloats(r, clip.frames * 780);
                        int rootFrames = r.ReadInt32();
                        // There must be at least as many root frames as pose frames, and each root
                        // frame is 10 floats.
                        if (rootFrames < clip.frames || rootFrames > 10000) throw new InvalidDataException("Unified root extent");
                        clip.rootKeys = ReadFloats(r, rootFrames * 10);
                        clips[c] = clip;
                    }
                    // The sections after the clips follow a fixed order: constraints, body,
                    // shells, then scenarios. Reading them in any other order would misparse
                    // everything after that point.
                    OriginalOrientConstraint[] constraints = OriginalConstraints.Read(r);
                    ReadContinuousBody(r);
                    ReadContinuousParts(r);
                    int scenarios = r.ReadInt32();
                    // The output header is an ASCII tag, format number 3 and the scenario count,
                    // followed by one record per scenario.
                    w.Write(Encoding.ASCII.GetBytes("HWEWUNR1")); w.Write(3); w.Write(scenarios);
                    for (int s = 0; s < scenarios; ++s) {
                        int actor = r.ReadInt32();
                        int steps = r.ReadInt32();
                        // Every helper is rebuilt for each scenario, so no clock, root or
                        // root-motion state carries over from the previous one.
                        OriginalPoseSampler poseMath = new OriginalPoseSampler(78, sd[0], sd[1], sd[2], sd[3]);
                        OriginalUnifiedPoseSampler sampler = new OriginalUnifiedPoseSampler(poseMath, 78, sd, clockConstants[1], rest);
                        OriginalRelativeClockController clocks = new OriginalRelativeClockController(actor, clockConstants, relativeConstants);
                        OriginalClockRoots clockRoots = new OriginalClockRoots(actor, poseMath, clockConstants[1], negativeEpsilon, sd[0], sd[1], 1);
                        OriginalRootMotion rootMotion = new OriginalRootMotion();
                        OriginalConstraints constrainsEvaluator = new OriginalConstraints(constraints, parent, poseMath);
                        w.Write(s); w.Write(actor); w.Write(steps);
                        // Each scenario gets its own shell file and body file.
                        // ResetContinuousParts runs before any step, so every scenario starts with
                        // new shell controllers and with the shells hidden.
                        using (BinaryWriter p = OpenContinuousParts(s, steps)) {
                            ResetContinuousParts();
                            using (BinaryWriter b = OpenContinuousBody(s, steps)) {
                                for (int step = 0; step < steps; ++step) {
                                    // Each step record holds a clock event, a stop flag, an
                                    // optional four-value command, and then a list of shell
                                    // commands.
                                    ClockEvent ev = ReadClockEvent(r);
                                    bool stop = r.ReadBoolean();
                                    bool hasCommand = r.ReadBoolean();
                                    uint sourceModel = 0, sourceResource = 0, clipId = 0, transition = 0;
                                    if (hasCommand) {
                                        sourceModel = r.ReadUInt32(); sourceResource = r.ReadUInt32();
                                        clipId = r.ReadUInt32(); transition = r.ReadUInt32();
                                    }
                                    ContinuousPartCommand[] shellCommands = ReadContinuousPartCommands(r);
                                    int added = -1;
                                    // op 0 binds a clip and reports the added clock index, op 1
                                    // advances the clocks by delta, and any other op sets the rate
                                    // and blend rate. added stays -1 on every step that is not a
                                    // bind.
                                    if (ev.op == 0) added = clocks.Bind(ev.clip, clips[ev.clip], ev.frame, ev.blend, ev.kind, ev.loop, clockRoots);
                                    else if (ev.op == 1) clocks.Advance(ev.delta);
                                    else { clocks.Core.Rate = ev.rate; clocks.Core.BlendRate = ev.blendRate; }
                                    bool logicalBind = false;
                                    if (hasCommand) {
                                        // Command metadata is accepted only on a bind step. On any
                                        // other op it throws.
                                        if (ev.op != 0) throw new InvalidDataException("Post bind metadata without bind");
                                        logicalBind = rootMotion.OnSourcePoseBound(sourceModel, sourceResource, (int)clipId, (int)transition);
                                    }
                                    // For each step the output holds the step index, the bind
                                    // result, the stop flag and the logical-bind flag, then the
                                    // relative state before and after sampling.
                                    w.Write(step); w.Write(added); w.Write(stop); w.Write(logicalBind);
                                    WriteRelativeState(w, clocks, clockRoots);
                                    // The active count is written before the layer records, so a
                                    // reader knows how many index-plus-pose records follow.
                                    w.Write(clocks.Core.Pool.Active.Count);
                                    float[] pose = null;
                                    int layers = 0;
                                    float[] weights = clocks.Core.Pool.Weights();
                                    foreach (int i in clocks.Core.Pool.Active) {
                                        OriginalAnimationClock c = clocks.Core.Clocks[i];
                                        float[] layer = sampler.SampleTime(clips[c.Clip], c.Time);
                                        w.Write(i);
                                        foreach (float v in layer) w.Write(v);
                                        // The first active layer becomes the pose. Each later
                                        // layer is blended in with weights[layers - 1], so the
                                        // second layer uses weights[0] and the third uses
                                        // weights[1].
                                        pose = pose == null ? layer : poseMath.Blend(pose, layer, weights[layers - 1]);
                                        ++layers;
                                        // Root sampling and PoseEvaluated run once for each active
                                        // clock, after its layer is sampled, in pool order.
                                        clockRoots.Sample(i, clips[c.Clip], c.Time);
                                        clocks.PoseEvaluated(i);
                                        ++evidence.portableUnifiedClockPoseSamples;
                                    }
                                    WriteRelativeState(w, clocks, clockRoots);
                                    // A step with no active clock leaves pose null and is
                                    // rejected, because the matrix build below needs a composite
                                    // pose.
                                    if (pose == null) throw new InvalidDataException("Missing active original pose");
                                    foreach (float composite in pose) w.Write(composite);
                                    Matrix4x4[] active = new Matrix4x4[78];
                                    for (int j=0;j<78;++j) {
                                        Matrix4x4 local = OriginalBodyMatrixMath.TRS(V3(pose, j*10), Q(pose,j*10+3), V3(pose,j*10+7));
                                        // Matrices are built in index order, so each parent index
                                        // must be lower than its child's. If it were not,
                                        // active[parent[j]] would still be the zero default
                                        // matrix. A negative parent marks a root.
                                        active[j] = parent[j]<0?local:OriginalBodyMatrixMath.Multiply(active[parent[j]],local);
                                        WriteMatrix(w, active[j]);
                                    }
                                    // The constraints work on the global matrices, and their
                                    // result is what drives skinning.
                                    Matrix4x4[] finalMatrices = constrainsEvaluator.Apply(active);
                                    foreach (Matrix4x4 m in finalMatrices) WriteMatrix(w, m);
                                    // The terminal root matrix comes from the active clocks.
                                    // rootMotion folds it into World, Previous and Delta, taking
                                    // the stop flag into account.
                                    Matrix4x4 terminal = clockRoots.Active(clocks.Core);
                                    rootMotion.Advance(terminal, stop);
                                    WriteMatrix(w, terminal); WriteMatrix(w, rootMotion.World); WriteMatrix(w, rootMotion.Previous); WriteMatrix(w, rootMotion.Delta);
                                    ApplyContinuousBody(finalMatrices, rootMotion.World, step, b);
                                    // Shell controllers receive the event delta only on advance
                                    // steps. Every other step passes 0.
                                    ApplyContinuousParts(shellCommands, ev.op == 1 ? ev.delta : 0f, step, p);
                                    // Because && binds tighter than ||, this captures scenario 0
                                    // at steps 0, 6, 9, 13, 20 and 33, and scenario 6 at step 29.
                                    // The time passed is step/60, so step 33 gives 0.55 s.
                                    if (s == 0 && (step == 0 || step == 6 || step == 9 || step == 13 || step == 20 || step == 33) || s == 6 && step == 29) {
                                        Capture(new Clip { name = "Continuous original-key body and portable source shell controls" }, step / 60f, parts[3].go.activeSelf, "continuous_parts_" + s.ToString("00") + "_" + step.ToString("00"), step);
                                    }
                                    ++evidence.portableUnifiedSteps;
                                }
                            }
                        }
                        ++evidence.portableUnifiedScenarios;
                    }
                    // Trailing bytes count as a failure, so the whole input must be accounted for
                    // by the schema above.
                    if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unconsumed unified animation input");
                }
                // These flags are set only once every scenario has finished without throwing.
                evidence.portableUnifiedCompleted = true;
                evidence.renderReadbackCompleted = true;
                evidence.continuousPartsMeshCompleted = true;
                evidence.continuousPartsScope = "Computed native-key continuous body plus original static shell keys/SYS71 Z controls/SYS75 attachment callbacks. Explicit repeated diagnostic callback schedule; full original provider/MSC gameplay/physics and original appearance remain unverified.";
                SaveEvidence();
                Debug.Log("[EvsaVel.Stage3] PORTABLE_UNIFIED_ANIMATION_COMPLETE " + evidence.portableUnifiedSteps);
            } catch (Exception e) { Fail(e); }
            yield break;
        }

        private void ReadContinuousBody(BinaryReader r) {
            // The body section must start with its tag, 78 joints and 9190 vertices.
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWBOD1" || r.ReadInt32() != 78 || r.ReadInt32() != 9190) {
                throw new InvalidDataException("Original body stream schema");
            }
            Part body = parts[0]; Skin skin = skins[body.skin];
            // The stream has to match the loaded body part: parts[0] must have 9190 output
            // vertices and a skin with 78 joints.
            if (body.output.Length != 9190 || skin.joints.Length != 78) throw new InvalidDataException("Original body mapping");
            continuousBodyInverse = new Matrix4x4[78];
            for (int i=0;i<78;++i) continuousBodyInverse[i]=ReadMatrix(r);
            // 165420 floats means 9190 vertices with 18 floats each: a position at offset 0 and
            // five 3-vectors at offsets 3, 6, 9, 12 and 15.
            continuousBodyVertices=ReadFloats(r,165420);
            // 36760 is 9190 vertices times four influences, with vertex i using slots i*4 to
            // i*4+3.
            continuousBodyJoints=new int[36760];continuousBodyWeights=new float[36760];
            AttributeData j=body.attributes["JOINTS_0"], weights=body.attributes["WEIGHTS_0"];
            for (int i = 0; i < 9190; ++i) {
                for (int b=0;b<4;++b) {
                    int value=r.ReadUInt16();
                    if (value>=78) throw new InvalidDataException("Source body joint");
                    continuousBodyJoints[i*4+b]=value;
                    // Each source joint must exactly equal the mesh's JOINTS_0 value, indexed with
                    // that attribute's own width as the stride.
                    if (j.values[i*j.width+b]!=value) throw new InvalidDataException("GLB/source body joint mismatch");
                }
                for (int b=0;b<4;++b) {
                    float weight=r.ReadSingle();
                    continuousBodyWeights[i*4+b]=weight;
                    // Weights are compared for exact float equality with WEIGHTS_0, so any
                    // difference at all is rejected.
                    if (weights.values[i*weights.width+b]!=weight) throw new InvalidDataException("GLB/source body weight mismatch");
                }
            }
            // Only the body stays visible after loading. Shells are shown later through attach
            // commands.
            for (int p = 1; p < parts.Length; p++) parts[p].go.SetActive(false);
            body.go.SetActive(true);
        }

        private static Vector3 BodyUnit(Vector3 v) {
            float length2 = v.x * v.x + v.y * v.y + v.z * v.z;
            // Writing !(length2 > 0f) also rejects NaN and zero, so a zero vector throws instead
            // of dividing by zero.
            if (!(length2 > 0f) || float.IsInfinity(length2) || float.IsNaN(length2)) {
                throw new InvalidDataException("Degenerate source body direction");
            }
            return v * (1f / (float)Math.Sqrt(length2));
        }

        private BinaryWriter OpenContinuousBody(int scenario, int steps) {
            BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory, "body_" + scenario.ToString("00") + ".skin.bin")));
            // The body file header is a tag, format 1, then the scenario, step count, vertex count
            // 9190 and joint count 78. One step record per call to ApplyContinuousBody follows.
            w.Write(Encoding.ASCII.GetBytes("HWEWBDR1")); w.Write(1);
            w.Write(scenario); w.Write(steps); w.Write(9190); w.Write(78);
            return w;
        }

        private void ApplyContinuousBody(Matrix4x4[] current, Matrix4x4 actor, int step, BinaryWriter w) {
            // The actor matrix becomes the world matrix of nodes[0], and the step's body output is
            // expressed through it.
            Part body=parts[0]; Skin skin=skins[body.skin]; nodes[0].world=actor;
            Matrix4x4[] skinPose=new Matrix4x4[78], dqs=new Matrix4x4[78];
            for (int i=0;i<78;++i) {
                Matrix4x4 normalized=current[i];
                // Unity's Matrix4x4 indexer is [row, column]. This loop therefore scales each of
                // the first three columns to unit length across all four rows, so a column
                // (0,3,0,0) becomes (0,1,0,0). A zero or infinite column throws.
                for (int row=0;row<3;++row) {
                    float squared=0;
                    for (int column=0;column<4;++column) squared+=current[i][column,row]*current[i][column,row];
                    if (!(squared>0f) || float.IsInfinity(squared)) throw new InvalidDataException("Degenerate body palette");
                    float inv=1f/(float)Math.Sqrt(squared);
                    for (int column=0;column<4;++column) normalized[column,row]=current[i][column,row]*inv;
                }
                // skinPose, which is current times the inverse bind matrix, moves positions. dqs
                // uses the normalized matrix and only moves direction vectors.
                skinPose[i]=current[i]*continuousBodyInverse[i];
                dqs[i]=normalized*continuousBodyInverse[i];
                // Joint node world matrices are the actor matrix times the constrained joint
                // matrix.
                nodes[skin.joints[i]].world=actor*current[i];
            }
            for (int v=0;v<9190;++v) {
                Vector3 p=Vector3.zero;
                Vector3[] vectors=new Vector3[5];
                for (int b=0;b<4;++b) {
                    float weight=continuousBodyWeights[v*4+b];
                    // A zero-weight influence is skipped, so its joint slot is never dereferenced.
                    if (weight==0f) continue;
                    int joint=continuousBodyJoints[v*4+b];
                    // The position is a weighted linear blend of the four skinned positions. The
                    // five direction vectors are blended the same way using dqs.
                    p+=skinPose[joint].MultiplyPoint3x4(V3(continuousBodyVertices,v*18))*weight;
                    for (int j=0;j<5;++j) vectors[j]+=dqs[joint].MultiplyVector(V3(continuousBodyVertices,v*18+(j+1)*3))*weight;
                }
                // After the actor transform, z is negated for the mesh. Direction vectors get the
                // same flip below.
                p=actor.MultiplyPoint3x4(p); if(!Finite(p)) throw new InvalidDataException("Nonfinite body vertex");
                body.output[v]=new Vector3(p.x,p.y,-p.z);
                for (int j=0;j<5;++j) {
                    // Blended directions are normalized before the actor transform, so a vertex
                    // whose weighted vectors cancel to zero throws in BodyUnit.
                    Vector3 vector=actor.MultiplyVector(BodyUnit(vectors[j]));
                    if(!Finite(vector)) throw new InvalidDataException("Nonfinite body vector");
                    vectors[j]=new Vector3(vector.x,vector.y,-vector.z);
                }
                body.normals[v]=vectors[0];
                Vector3 tangent=V3(continuousBodyVertices,v*18+3),bitangent=V3(continuousBodyVertices,v*18+6),normal=V3(continuousBodyVertices,v*18+9);
                // The handedness sign comes from the rest-pose tangent at offset 3, normal at 9
                // and bitangent at 6. It is stored negated in the tangent's w.
                float sign=Vector3.Dot(Vector3.Cross(tangent,normal),bitangent)<0f?-1:1;
                body.tangents[v]=new Vector4(vectors[2].x,vectors[2].y,vectors[2].z,-sign);
                // Vectors 1, 3 and 4 go into the three UV direction channels. Vector 0 becomes the
                // normal and vector 2 the tangent.
                body.directionOutput[0][v]=vectors[1];body.directionOutput[1][v]=vectors[3];body.directionOutput[2][v]=vectors[4];
            }
            body.mesh.vertices=body.output;body.mesh.normals=body.normals;body.mesh.tangents=body.tangents;
            for (int uv=0;uv<3;++uv) body.mesh.SetUVs(DirectionChannels[uv],body.directionOutput[uv]);
            body.mesh.RecalculateBounds();
            // Positions, normals and tangents are read back through the Mesh getters, so the file
            // records what the mesh actually holds. The counts are checked against 9190.
            Vector3[] vertices=body.mesh.vertices,normals=body.mesh.normals;Vector4[] tangents=body.mesh.tangents;
            List<Vector3>[] vectorsOut=new List<Vector3>[3];
            for (int uv=0;uv<3;++uv) { vectorsOut[uv]=new List<Vector3>(); body.mesh.GetUVs(DirectionChannels[uv],vectorsOut[uv]); if(vectorsOut[uv].Count!=9190) throw new InvalidDataException("Body extra vector getter count"); }
            if(vertices.Length!=9190||normals.Length!=9190||tangents.Length!=9190) throw new InvalidDataException("Body Mesh getter count");
            // Each step record holds the step index, the actor matrix, the 78 skin matrices, then
            // the 78 direction matrices.
            w.Write(step);WriteMatrix(w,actor);foreach(Matrix4x4 m in skinPose)WriteMatrix(w,m);foreach(Matrix4x4 m in dqs)WriteMatrix(w,m);
            for(int v=0;v<9190;++v){
                // Each vertex writes six vectors: position, normal, channel 0, tangent xyz,
                // channel 1, channel 2. The tangent w values follow as one block after all
                // vertices.
                Vector3[] values={vertices[v],normals[v],vectorsOut[0][v],new Vector3(tangents[v].x,tangents[v].y,tangents[v].z),vectorsOut[1][v],vectorsOut[2][v]};
                foreach(Vector3 value in values){w.Write(value.x);w.Write(value.y);w.Write(value.z);}
            }
            for(int v=0;v<9190;++v) w.Write(tangents[v].w);
            for(int i=0;i<78;++i) WriteMatrix(w,nodes[skin.joints[i]].world);
            evidence.cpuSkinningFinite=true;
        }

        private void ReadContinuousParts(BinaryReader r) {
            // The shell section is a tag, four controller constants, a shell count that must be 3,
            // and then three rigs.
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "HWEWPRC1") throw new InvalidDataException("Continuous original shell schema");
            continuousPartConstants=ReadFloats(r,4);
            if (r.ReadInt32()!=3) throw new InvalidDataException("Original shell count");
            continuousParts=new ContinuousPartRig[3];
            for (int c=0;c<3;++c) {
                ContinuousPartRig rig=new ContinuousPartRig();
                rig.part=c+1;rig.key=r.ReadUInt32();rig.basis=r.ReadInt32();
                int bones=r.ReadInt32(),vertices=r.ReadInt32();
                Part p=parts[rig.part];
                // Shell c maps to parts[c+1]. Its bone and vertex counts must match that part's
                // skin and mesh, and its basis must be 64, 77 or 52 in order.
                if(bones!=skins[p.skin].joints.Length||vertices!=p.output.Length||rig.basis!=(new[]{64,77,52})[c]) throw new InvalidDataException("Continuous shell mapping");
                // Every parent index must be lower than the bone's own index, so negative roots
                // pass and bones can be processed in a single forward pass.
                rig.parents=new int[bones];for(int i=0;i<bones;++i){rig.parents[i]=r.ReadInt32();if(rig.parents[i]>=i)throw new InvalidDataException("Shell parent order");}
                rig.pose=ReadFloats(r,bones*10);rig.inverse=new Matrix4x4[bones];for(int i=0;i<bones;++i) rig.inverse[i]=ReadMatrix(r);
                // Shell vertices use the same 18-float layout as the body, with four joint and
                // weight slots each.
                rig.vertices=ReadFloats(r,vertices*18);rig.joints=new int[vertices*4];rig.weights=new float[vertices*4];
                AttributeData J=p.attributes["JOINTS_0"],W=p.attributes["WEIGHTS_0"];
                for(int i=0;i<vertices;++i){
                    for(int b=0;b<4;++b){rig.joints[i*4+b]=r.ReadUInt16();if(rig.joints[i*4+b]!=J.values[i*J.width+b]||rig.joints[i*4+b]>=bones) throw new InvalidDataException("Original shell joints mismatch");}
                    for(int b=0;b<4;++b){rig.weights[i*4+b]=r.ReadSingle();if(rig.weights[i*4+b]!=W.values[i*W.width+b]) throw new InvalidDataException("Original shell weights mismatch");}
                }
                // Every shell needs between 1 and 100 aliases. Each alias maps a control id to a
                // bone index within range.
                int aliases=r.ReadInt32();if(aliases<1||aliases>100)throw new InvalidDataException("Shell aliases");
                for(int i=0;i<aliases;++i){uint id=r.ReadUInt32();int bone=r.ReadInt32();if(bone<0||bone>=bones)throw new InvalidDataException("Shell alias index");rig.aliases.Add(id,bone);}
                continuousParts[c]=rig;
            }
        }
        private void ResetContinuousParts(){
            // Gives every shell a new controller built from the four constants, hides its part and
            // re-uploads its direction channels.
            foreach(ContinuousPartRig rig in continuousParts){rig.controller=new OriginalLinearZParts(continuousPartConstants[0],continuousPartConstants[1],continuousPartConstants[2],continuousPartConstants[3]);Part p=parts[rig.part];p.go.SetActive(false);for(int u=0;u<3;++u)p.mesh.SetUVs(DirectionChannels[u],p.directionOutput[u]);}
        }
        private static ContinuousPartCommand[] ReadContinuousPartCommands(BinaryReader r){
            // A step may carry 0 to 20 commands, each with a syscall number and 1 to 16 uint32
            // arguments.
            int count=r.ReadInt32();if(count<0||count>20)throw new InvalidDataException("Original shell command count");
            ContinuousPartCommand[] commands=new ContinuousPartCommand[count];
            for(int i=0;i<count;++i){ContinuousPartCommand c=new ContinuousPartCommand();c.syscall=r.ReadInt32();int argc=r.ReadInt32();if(argc<1||argc>16)throw new InvalidDataException("Original shell command argc");c.args=new uint[argc];for(int j=0;j<argc;++j)c.args[j]=r.ReadUInt32();commands[i]=c;}
            return commands;
        }
        private void ExecuteContinuousPartCommand(ContinuousPartCommand c){
            uint[] a=c.args;
            // For syscall 75, a single argument 3 hides all three shells. Otherwise it needs four
            // arguments starting with 2, a known shell key, and the resource and model values
            // expected for that part.
            if(c.syscall==75){
                if(a.Length==1&&a[0]==3){foreach(ContinuousPartRig shell in continuousParts)parts[shell.part].go.SetActive(false);return;}
                if(a.Length!=4||a[0]!=2)throw new InvalidDataException("Original shell attach opcode");
                var rig=Array.Find(continuousParts,g=>g.key==a[1]);if(rig==null)throw new InvalidDataException("Original shell model key");
                uint model=rig.part==1?668799779U:1083486452U,resource=rig.part==1?24U:rig.part==2?25U:1438670448U;
                if(a[2]!=resource||a[3]!=model)throw new InvalidDataException("Original shell attachment resource");
                parts[rig.part].go.SetActive(true);return;
            }
            // Only syscall 71 with seven arguments is accepted, with a[0] equal to 16 and a[3] and
            // a[4] zero. a[1] selects the shell, a[2] must be one of its aliases, and a[5] and
            // a[6] go to the controller.
            if(c.syscall!=71||a.Length!=7||a[0]!=16||a[3]!=0||a[4]!=0)throw new InvalidDataException("Unimplemented original shell command");
            var target=Array.Find(continuousParts,g=>g.key==a[1]);
            if(target==null||!target.aliases.ContainsKey(a[2]))throw new InvalidDataException("Original shell control alias");
            target.controller.Command(a[2],(int)a[5],(int)a[6]);
        }
        private BinaryWriter OpenContinuousParts(int scenario, int steps) {
            BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory, "parts_" + scenario.ToString("00") + ".skin.bin")));
            // The shell file header is a tag, format 1, the scenario and the step count. The
            // caller's using block owns the returned writer and closes it.
            w.Write(Encoding.ASCII.GetBytes("HWEWCPR1"));w.Write(1);w.Write(scenario);w.Write(steps);return w;
        }
    }
}
