/*
 * Replays a recorded direction input file through the body and part rigs and writes binary traces
 * of every intermediate pose and matrix. ReplayFullDirection checks the input header, then reads
 * clips, constraints, body and part sections, two direction families and part commands. For each
 * step it builds a directed pose and its joint hierarchy and applies the constraints. It then
 * drives ApplyContinuousBody and ApplyContinuousParts with the same step index.
 * ApplyContinuousParts skins each part mesh on the CPU and re-reads the mesh through its getters
 * before writing. The remaining helpers sample and blend two-layer scene channels and turn poses
 * into model and world matrices.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using R2 = RoR2;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class Preview
    {
        /// <summary>
        /// Runs the given commands first, then for each continuous rig advances its controller,
        /// poses its joints and, if the part's GameObject is active, skins the part mesh. Each
        /// rig's record is written to w. Inactive parts still write pose and matrices but skip the
        /// skinning block, so a reader must use the written active flag to know whether that block
        /// follows.
        /// </summary>
        void ApplyContinuousParts(ContinuousPartCommand[] commands, float delta, int step, BinaryWriter w)
        {
            foreach (var command in commands) ExecuteContinuousPartCommand(command);
            // Each step's record starts with the step index and the constant 3.
            w.Write(step); w.Write(3);
            foreach (var rig in continuousParts)
            {
                var part = parts[rig.part];
                var skin = skins[part.skin];
                bool active = part.go.activeSelf;
                // Controllers of inactive parts are not advanced, so their channels hold their
                // values until the part is shown again.
                if (active) rig.controller.Advance(delta);
                // The pose is cloned so the stored rest pose stays unchanged and channel rotations
                // never pile up across steps. Each joint takes 10 floats: position at 0,
                // quaternion at 3 to 6, scale at 7 to 9.
                var pose = (float[])rig.pose.Clone();
                foreach (var channel in rig.controller.Channels)
                {
                    int alias = rig.aliases[channel.Key];
                    // The channel value is applied as an angle about the local Z axis through an
                    // axis-angle quaternion. For example, a value of pi gives half = pi/2 and the
                    // quaternion (0, 0, 1, 0), a half turn, which is multiplied onto the joint's
                    // existing rotation.
                    float half = channel.Value.Value * 0.5f;
                    var rotation = OriginalQuaternionInterpolation.Multiply(Q(pose, alias * 10 + 3),
                        new Quaternion(0f, 0f, (float)Math.Sin(half), (float)Math.Cos(half)));
                    pose[alias * 10 + 3] = rotation.x; pose[alias * 10 + 4] = rotation.y;
                    pose[alias * 10 + 5] = rotation.z; pose[alias * 10 + 6] = rotation.w;
                }
                int jointCount = rig.parents.Length;
                var models = new Matrix4x4[jointCount];
                for (int j = 0; j < jointCount; j++)
                {
                    var local = OriginalBodyMatrixMath.TRS(V3(pose, j * 10), Q(pose, j * 10 + 3), V3(pose, j * 10 + 7));
                    // A parent must have a lower index than its child, because models[parents[j]]
                    // is read before it is filled. Roots are marked by a negative parent.
                    models[j] = rig.parents[j] < 0 ? local : OriginalBodyMatrixMath.Multiply(models[rig.parents[j]], local);
                }
                var b = nodes[rig.basis].world;
                w.Write(rig.key);
                w.Write(active);
                // The channel count is followed by seven values per channel, in the order alias,
                // elapsed, duration, factor, start, target, value.
                w.Write(rig.controller.Channels.Count);
                foreach (var channel in rig.controller.Channels)
                {
                    var value = channel.Value;
                    w.Write(value.Alias); w.Write(value.Elapsed); w.Write(value.Duration);
                    w.Write(value.Factor); w.Write(value.Start); w.Write(value.Target); w.Write(value.Value);
                }
                w.Write(jointCount);
                foreach (float value in pose) w.Write(value);
                foreach (var model in models) WriteMatrix(w, model);
                WriteMatrix(w, b);
                if (active)
                {
                    var skinningModels = new Matrix4x4[jointCount];
                    var skinningNormals = new Matrix4x4[jointCount];
                    for (int i = 0; i < jointCount; i++)
                    {
                        var model = models[i];
                        // Scales each of the first three columns to unit length, which removes
                        // scale from the copy used for directions. For example, column (2, 0, 0,
                        // 0) becomes (1, 0, 0, 0). A column of zero or NaN length throws instead
                        // of dividing.
                        for (int column = 0; column < 3; column++)
                        {
                            float squaredLength = 0f;
                            for (int row = 0; row < 4; row++)
                                squaredLength += models[i][row, column] * models[i][row, column];
                            if (!(squaredLength > 0f)) throw new InvalidDataException("Original shell zero column");
                            float inverseLength = 1f / (float)Math.Sqrt(squaredLength);
                            for (int row = 0; row < 4; row++) model[row, column] = models[i][row, column] * inverseLength;
                        }
                        // Skinning matrices map the rest-space vertices into the current pose by
                        // going through the rig's inverse bind matrices.
                        skinningModels[i] = models[i] * rig.inverse[i];
                        skinningNormals[i] = model * rig.inverse[i];
                        // Writes the posed world matrix back onto the scene node of each skin
                        // joint, so later readers of nodes see this step's pose.
                        nodes[skin.joints[i]].world = b * models[i];
                    }
                    // Each vertex takes 18 floats: a position at 0 and five direction vectors at
                    // 3, 6, 9, 12 and 15. Each vertex also has up to four joint influences, and
                    // zero weights are skipped.
                    for (int i = 0; i < part.output.Length; i++)
                    {
                        var p = Vector3.zero;
                        var normal = new Vector3[5];
                        for (int k = 0; k < 4; k++)
                        {
                            float w2 = rig.weights[i * 4 + k]; if (w2 == 0f) continue;
                            int joint = rig.joints[i * 4 + k];
                            p += skinningModels[joint].MultiplyPoint3x4(V3(rig.vertices, i * 18)) * w2;
                            for (int output = 0; output < 5; output++)
                                normal[output] += skinningNormals[joint].MultiplyVector(V3(rig.vertices, i * 18 + (output + 1) * 3)) * w2;
                        }
                        p = b.MultiplyPoint3x4(p);
                        // Z is negated after the basis transform, which turns the result into the
                        // left-handed space the mesh uses. Nonfinite results throw.
                        part.output[i] = new Vector3(p.x, p.y, -p.z);
                        if (!Finite(part.output[i])) throw new InvalidDataException("Shell nonfinite vertex");
                        for (int output = 0; output < 5; output++)
                        {
                            // Directions are normalized before the basis transform and get the
                            // same Z negation as positions.
                            var leftHanded = b.MultiplyVector(BodyUnit(normal[output]));
                            normal[output] = new Vector3(leftHanded.x, leftHanded.y, -leftHanded.z);
                            if (!Finite(normal[output])) throw new InvalidDataException("Shell nonfinite direction");
                        }
                        part.normals[i] = normal[0];
                        // The sign comes from the rest-space directions at offsets 3, 9 and 6. It
                        // is stored negated as the tangent's w, and normal[2] supplies the
                        // tangent's xyz.
                        float handedness = Vector3.Dot(Vector3.Cross(V3(rig.vertices, i * 18 + 3), V3(rig.vertices, i * 18 + 9)), V3(rig.vertices, i * 18 + 6)) < 0f ? -1f : 1f;
                        part.tangents[i] = new Vector4(normal[2].x, normal[2].y, normal[2].z, -handedness);
                        part.directionOutput[0][i] = normal[1];
                        part.directionOutput[1][i] = normal[3];
                        part.directionOutput[2][i] = normal[4];
                    }
                    // The three other directions go into extra UV channels listed in
                    // DirectionChannels, and bounds are recomputed after the vertices change.
                    part.mesh.vertices = part.output; part.mesh.normals = part.normals; part.mesh.tangents = part.tangents;
                    for (int channel = 0; channel < 3; channel++)
                        part.mesh.SetUVs(DirectionChannels[channel], part.directionOutput[channel]);
                    part.mesh.RecalculateBounds();
                    // The trace is written from values read back through the Mesh getters, not
                    // from the local arrays, so it records what the mesh actually holds. Every
                    // getter must return one entry per vertex, or the step throws.
                    var meshVertices = part.mesh.vertices;
                    var meshNormals = part.mesh.normals;
                    var meshTangents = part.mesh.tangents;
                    var getterDirections = new List<Vector3>[3];
                    for (int channel = 0; channel < 3; channel++)
                    {
                        getterDirections[channel] = new List<Vector3>();
                        part.mesh.GetUVs(DirectionChannels[channel], getterDirections[channel]);
                        if (getterDirections[channel].Count != meshVertices.Length) throw new InvalidDataException("Shell UV getter count");
                    }
                    if (meshVertices.Length != part.output.Length || meshNormals.Length != meshVertices.Length || meshTangents.Length != meshVertices.Length) throw new InvalidDataException("Shell Mesh getter count");
                    w.Write(meshVertices.Length);
                    foreach (var matrix in skinningModels) WriteMatrix(w, matrix);
                    foreach (var matrix in skinningNormals) WriteMatrix(w, matrix);
                    for (int i = 0; i < jointCount; i++) WriteMatrix(w, nodes[skin.joints[i]].world);
                    // Each vertex writes six triplets in this order: position, normal, first
                    // direction channel, tangent xyz, second channel, third channel.
                    for (int vertex = 0; vertex < meshVertices.Length; vertex++)
                    {
                        foreach (var value in new[]
                        {
                            meshVertices[vertex], meshNormals[vertex], getterDirections[0][vertex],
                            new Vector3(meshTangents[vertex].x, meshTangents[vertex].y, meshTangents[vertex].z),
                            getterDirections[1][vertex], getterDirections[2][vertex]
                        }) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }
                    }
                    // All tangent w signs are written after every vertex triplet, not interleaved
                    // with them.
                    for (int vertex = 0; vertex < meshVertices.Length; vertex++) w.Write(meshTangents[vertex].w);
                }
            }
        }

        /// <summary>
        /// Does all its work in one pass inside a coroutine and yields nothing. Any exception is
        /// passed to Fail, so completion flags and SaveEvidence run only when the whole file
        /// replays.
        /// </summary>
        System.Collections.IEnumerator ReplayFullDirection()
        {
            try
            {
                byte[] stream = File.ReadAllBytes(Path.Combine(root, settings.portableDirectionPath));
                // Records the lowercase hex SHA-256 of the raw input bytes before any parsing.
                using (var sha = SHA256.Create()) evidence.portableDirectionInputSHA256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                using (var input = new BinaryReader(new MemoryStream(stream)))
                using (var output = new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory, "full_direction_pose.bin"))))
                {
                    // Expects the ASCII tag, the value 6, and a joint count of 78. Every fixed
                    // size below, such as 780 = 78 × 10 pose floats, depends on that count.
                    if (Encoding.ASCII.GetString(input.ReadBytes(8)) != "HWEWUNI1" || input.ReadInt32() != 6 || input.ReadInt32() != 78) throw new InvalidDataException("Full original direction format");
                    // Four floats and one more single are read only to move the reader forward,
                    // and their values are dropped.
                    var positive = ReadFloats(input, 4); var clockConstants = ReadFloats(input, 5); ReadFloats(input, 4); input.ReadSingle();
                    var parents = new int[78]; for (int i = 0; i < 78; i++) parents[i] = input.ReadInt32();
                    var rest = ReadFloats(input, 780); int sourceCount = input.ReadInt32(); if (sourceCount != 85) throw new InvalidDataException("Full direction original source count");
                    var keySources = new OriginalPoseKeys[sourceCount]; for (int s = 0; s < sourceCount; s++)
                    { var c = new OriginalPoseKeys { name = input.ReadString(), frames = input.ReadInt32() }; uint signature = input.ReadUInt32(); ushort format = input.ReadUInt16(); ushort dataVersion = input.ReadUInt16(); float rate = input.ReadSingle(); short rateMode = input.ReadInt16(); input.ReadUInt16(); if (signature != 1095649613 || format != 1 || dataVersion != 2) throw new InvalidDataException("Full direction original header"); c.durationSeconds = rateMode == 2 ? rate : rateMode == 1 ? rate / 60f : 0f; c.missingFlags = new int[78]; for (int i = 0; i < 78; i++) c.missingFlags[i] = input.ReadInt32(); c.keys = ReadFloats(input, c.frames * 780); int rootKeys = input.ReadInt32(); c.rootKeys = ReadFloats(input, rootKeys * 10); keySources[s] = c; }
                    // These sections must be read in exactly this order because the reader has no
                    // section markers. The body and part readers consume their own data.
                    var constraints = OriginalConstraints.Read(input); ReadContinuousBody(input); ReadContinuousParts(input); if (input.ReadInt32() != 2) throw new InvalidDataException("Original direction family count");
                    // Each of the two families names five clip indices, each checked to be within
                    // the source count.
                    var directionFamilies = new int[2][]; for (int f = 0; f < 2; f++)
                    { directionFamilies[f] = new int[5]; for (int resource = 0; resource < 5; resource++) { int sourceIndex = input.ReadInt32(); if (sourceIndex < 0 || sourceIndex >= sourceCount) throw new InvalidDataException("Direction resource index"); directionFamilies[f][resource] = sourceIndex; } }
                    var partCommands = ReadContinuousPartCommands(input);
                    // The output header holds the tag, version 1 and the step count, followed by
                    // one record per step.
                    int directionSteps = input.ReadInt32(); output.Write(Encoding.ASCII.GetBytes("HWEWDFR1")); output.Write(1); output.Write(directionSteps);
                    var positiveSampler = new OriginalPoseSampler(78, positive[0], positive[1], positive[2], positive[3]);
                    var pose = new OriginalUnifiedPoseSampler(positiveSampler, 78, positive, clockConstants[1], rest);
                    var directions = new OriginalDirectionSampler(positive[0], positive[1], clockConstants[2], clockConstants[1]);
                    var originalConstraints = new OriginalConstraints(constraints, parents, positiveSampler);
                    ResetContinuousParts();
                    using (var continuousWriter = OpenContinuousBody(0, directionSteps)) using (var continuousPartWriter = OpenContinuousParts(0, directionSteps))
                    {
                        for (int step = 0; step < directionSteps; step++)
                        {
                            int family = input.ReadInt32(); float normal = input.ReadSingle(); float turn = input.ReadSingle(); float pitch = input.ReadSingle();
                            if (family < 0 || family >= 2) throw new InvalidDataException("Direction family");
                            // The clip pose comes from the family's first resource, while the
                            // direction components draw on all five resources at the same
                            // normalized time.
                            var clipPose = pose.SampleTime(keySources[directionFamilies[family][0]], normal); var direction = directions.Components(keySources, directionFamilies[family], normal);
                            var directed = OriginalDirectionMath.Compose(clipPose, direction, turn, pitch);
                            var models = new Matrix4x4[78]; output.Write(step); output.Write(family); output.Write(normal); output.Write(turn); output.Write(pitch);
                            // Each step record holds, in order, the inputs, the clip pose, the
                            // direction components, the directed pose, the raw hierarchy matrices
                            // and then the constrained matrices.
                            foreach (float value in clipPose) output.Write(value); foreach (float value in direction) output.Write(value); foreach (float value in directed) output.Write(value);
                            for (int i = 0; i < 78; i++)
                            {
                                var local = OriginalBodyMatrixMath.TRS(V3(directed, i * 10), Q(directed, i * 10 + 3), V3(directed, i * 10 + 7));
                                models[i] = parents[i] < 0 ? local : OriginalBodyMatrixMath.Multiply(models[parents[i]], local); WriteMatrix(output, models[i]);
                            }
                            var classicModels = originalConstraints.Apply(models); foreach (var model in classicModels) WriteMatrix(output, model);
                            ApplyContinuousBody(classicModels, Matrix4x4.identity, step, continuousWriter);
                            // Part commands run only on step 0, and delta is zero, so part
                            // controllers never move forward in time during this replay.
                            ApplyContinuousParts(step == 0 ? partCommands : new ContinuousPartCommand[0], 0f, step, continuousPartWriter);
                            // Render captures happen only at this fixed set of step indices, named
                            // by the zero-padded step number.
                            if (step == 0 || step == 51 || step == 102 || step == 186 || step == 187 || step == 289 || step == 373)
                                Capture(new Clip { name = keySources[directionFamilies[family][0]].name }, normal, parts[3].go.activeSelf, "direction_" + step.ToString("000"), -1f);
                            evidence.portableDirectionCases++;
                        }
                    }
                    // Any bytes left after the last step make the replay fail, which catches
                    // layout mismatches.
                    if (input.BaseStream.Position != input.BaseStream.Length) throw new InvalidDataException("Unconsumed direction input");
                }
                evidence.portableDirectionCompleted = true; evidence.renderReadbackCompleted = true; SaveEvidence(); Debug.Log("[EvsaVel.Stage3] FULL_DIRECTION_MESH_COMPLETE " + evidence.portableDirectionCases);
            }
            catch (Exception e) { Fail(e); }
            yield break;
        }

        /// <summary>
        /// Builds a two-layer channel with a relative clock controller and root tracking. LastDelta
        /// is set to zero so the first update starts from no previous delta.
        /// </summary>
        SceneAnimationChannel NewSceneChannel(OriginalPoseSampler positive, float[] sample, float[] clock, float[] relative, float epsilon)
        {
            var channel = new SceneAnimationChannel();
            channel.Controller = new OriginalRelativeClockController(2, clock, relative);
            channel.Roots = new OriginalClockRoots(2, positive, clock[1], epsilon, sample[0], sample[1], 1);
            channel.Controller.Core.LastDelta = 0f;
            return channel;
        }

        /// <summary>
        /// Samples both layers at their clock times, then blends the active layers into Aggregate.
        /// A layer with a negative family index skips direction composition. Both layers must be
        /// bound to a clip, or the call throws.
        /// </summary>
        void SampleSceneChannel(SceneAnimationChannel channel, OriginalPoseKeys[] clips, int[][] families,
            OriginalUnifiedPoseSampler sampler, OriginalDirectionSampler direction, OriginalPoseSampler positive)
        {
            for (int layer = 0; layer < 2; layer++)
            {
                var clock = channel.Controller.Core.Clocks[layer];
                if (clock.Clip < 0) throw new InvalidDataException("Unbound diagnostic scene slot");
                var pose = sampler.SampleTime(clips[clock.Clip], clock.Time);
                if (channel.Families[layer] >= 0)
                {
                    var components = direction.Components(clips, families[channel.Families[layer]], clock.Time);
                    pose = OriginalDirectionMath.Compose(pose, components, channel.Factors[layer][0], channel.Factors[layer][1]);
                }
                channel.Poses[layer] = pose;
                // Root sampling and PoseEvaluated run for every layer, including ones that are not
                // active in the pool.
                channel.Roots.Sample(layer, clips[clock.Clip], clock.Time);
                channel.Controller.PoseEvaluated(layer);
            }
            float[] aggregate = null;
            var weights = channel.Controller.Core.Pool.Weights();
            int used = 0;
            // The first active layer is cloned, and each later one is blended in with weights[used
            // - 1]. For example, with active layers 0 and 1, the aggregate is Blend(pose0, pose1,
            // weights[0]). No active layers throws.
            foreach (int layer in channel.Controller.Core.Pool.Active)
            {
                aggregate = aggregate == null ? (float[])channel.Poses[layer].Clone() : positive.Blend(aggregate, channel.Poses[layer], weights[used - 1]);
                used++;
            }
            if (aggregate == null) throw new InvalidDataException("Empty scene channel");
            channel.Aggregate = aggregate;
        }

        /// <summary>
        /// Builds model matrices for the fixed 78-joint hierarchy with the same parent-before-child
        /// rule as the other pose paths.
        /// </summary>
        Matrix4x4[] SceneModels(float[] pose, int[] parents)
        {
            var models = new Matrix4x4[78];
            for (int i = 0; i < 78; i++)
            {
                var local = OriginalBodyMatrixMath.TRS(V3(pose, i * 10), Q(pose, i * 10 + 3), V3(pose, i * 10 + 7));
                models[i] = parents[i] < 0 ? local : OriginalBodyMatrixMath.Multiply(models[parents[i]], local);
            }
            return models;
        }

        /// <summary>
        /// Writes the id, the start and current arrays, six blend values, the factors and the stop
        /// flag, in that order.
        /// </summary>
        static void WriteSceneAim(BinaryWriter w, OriginalWorldAim aim, int id)
        {
            w.Write(id);
            foreach (float value in aim.Start) w.Write(value);
            foreach (float value in aim.Current) w.Write(value);
            foreach (float value in new[] { aim.Blend.Start, aim.Blend.End, aim.Blend.Value, aim.Blend.Elapsed, aim.Blend.Duration, aim.Blend.Progress }) w.Write(value);
            foreach (float value in aim.Factors()) w.Write(value);
            w.Write(aim.Stop);
        }

        /// <summary>
        /// Returns the translation column of the origin joint's world matrix.
        /// </summary>
        static Vector3 SceneOrigin(Matrix4x4[] worlds, int origin)
        {
            return new Vector3(worlds[origin][0, 3], worlds[origin][1, 3], worlds[origin][2, 3]);
        }

        /// <summary>
        /// Puts the actor matrix in front of each model matrix, so it moves all 78 joints into
        /// world space.
        /// </summary>
        static Matrix4x4[] SceneWorlds(Matrix4x4[] models, Matrix4x4 actor)
        {
            var worlds = new Matrix4x4[78];
            for (int i = 0; i < 78; i++)
                worlds[i] = OriginalBodyMatrixMath.Multiply(actor, models[i]);
            return worlds;
        }
    }
}
