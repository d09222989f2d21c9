/*
 * Replays a binary scene file and writes what it computes to readback files. ReplayFullScene
 * checks the file's header, then loads rest poses, clips, constraints, mesh assets and lookup
 * tables. For each scenario it builds fresh samplers, two animation channels, root motion and an
 * aim solver, then runs the recorded steps: it applies mutation commands, advances and samples the
 * channels, mixes them per bone, and writes poses, matrices and aim state. In version-9 files, a
 * bytecode machine produces the commands, and its syscalls are answered from recorded values.
 * ReplayMscTaskProof instead runs a fixed series of proof runners, with BeginTaskWorldMesh and
 * EndTaskWorldMesh around the task-world run and PresentTaskWorldMesh called once per frame.
 */
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EvsaVel.Stage3Preview
{
    public sealed partial class Preview : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that does all of its work synchronously before its single yield break, so the
        /// whole replay runs within one frame; progress counters go into evidence as it runs.
        /// </summary>
        IEnumerator ReplayFullScene()
        {
            // Any exception from parsing, replaying or writing goes to Fail, so the completion
            // flags after the using blocks are only set when the whole input was read with nothing
            // left over.
            try
            {
                // The whole file is loaded once so the same bytes can be hashed and then parsed
                // from memory.
                byte[] bytes = File.ReadAllBytes(Path.Combine(root, settings.portableFullScenePath));
                // The digest becomes lowercase hex without separators, so the 32-byte SHA-256
                // digest gives 64 characters.
                using (SHA256 hash = SHA256.Create())
                    evidence.portableFullSceneInputSHA256 = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                // File.Create truncates or creates both output files before the header is checked,
                // so a rejected input still leaves empty or partial readback files.
                using (BinaryReader input = new BinaryReader(new MemoryStream(bytes)))
                using (BinaryWriter output = new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory, "full_scene_readback.bin"))))
                using (BinaryWriter mscOutput = new BinaryWriter(File.Create(Path.Combine(settings.outputDirectory, "msc_scene_readback.bin"))))
                {
                    // The eight ASCII bytes must match the signature exactly; a short file gives
                    // fewer bytes, fails the comparison and throws.
                    if (Encoding.ASCII.GetString(input.ReadBytes(8)) != "HWEWUNI1") throw new InvalidDataException("Original scene signature");
                    int sceneVersion = input.ReadInt32();
                    // Version 9 turns on the bytecode path and version 8 is the plain path; any
                    // other version, or a bone count other than 78, is rejected.
                    bool mscScene = sceneVersion == 9;
                    if ((sceneVersion != 8 && !mscScene) || input.ReadInt32() != 78)
                        throw new InvalidDataException("Original scene input");
                    // These arrays are read by position, so their order and lengths (4, 5, 4, then
                    // one float) must match the writer; core[0..3] and two dynamics entries feed
                    // the samplers built per scenario.
                    float[] core = ReadFloats(input, 4), dynamicsInputs = ReadFloats(input, 5), directionInputs = ReadFloats(input, 4);
                    float syncDelta = input.ReadSingle();
                    int[] sharedMap = new int[78];
                    // One shared-map entry is read per bone (78 in all); SceneModels and
                    // OriginalConstraints use it to turn pose floats into model matrices.
                    for (int i = 0; i < 78; i++) sharedMap[i] = input.ReadInt32();
                    // 780 floats are 78 bones times 10 floats per bone, the same stride the
                    // per-bone mixing loop uses.
                    float[] rest = ReadFloats(input, 780);
                    // The clip count is fixed at 85; any other count stops the replay.
                    if (input.ReadInt32() != 85) throw new InvalidDataException("Scene source count");
                    var clips = new OriginalPoseKeys[85];
                    for (int i = 0; i < 85; i++)
                    {
                        // Each clip record starts with a name and frame count, then a header whose
                        // magic value and two 16-bit fields (1, then 2) must match.
                        OriginalPoseKeys key = new OriginalPoseKeys(); key.name = input.ReadString(); key.frames = input.ReadInt32();
                        // The || short-circuits, so after a bad magic value the two 16-bit fields
                        // are not read, but the exception ends the replay anyway.
                        if (input.ReadUInt32() != 0x414E494Du || input.ReadUInt16() != 1 || input.ReadUInt16() != 2) throw new InvalidDataException("Scene source header");
                        // The trailing 16-bit field is read and thrown away only to keep the
                        // stream aligned for the missing flags.
                        float durationValue = input.ReadSingle(); int timeMode = input.ReadInt16(); input.ReadUInt16();
                        // Time mode 2 stores seconds as they are, and mode 1 stores a count
                        // divided by 60 (90 becomes 1.5 s); any other mode gives a duration of 0.
                        key.durationSeconds = timeMode == 2 ? durationValue : timeMode == 1 ? durationValue / 60f : 0f;
                        key.missingFlags = new int[78];
                        for (int bone = 0; bone < 78; bone++) key.missingFlags[bone] = input.ReadInt32();
                        // Key data is frames times 780 floats; for example, 30 frames read 23400
                        // floats, and 0 frames read an empty array.
                        key.keys = ReadFloats(input, key.frames * 780);
                        // Root keys carry their own count prefix and use 10 floats per key,
                        // separate from the pose frame count.
                        key.rootKeys = ReadFloats(input, input.ReadInt32() * 10); clips[i] = key;
                    }
                    // Constraints, continuous body assets and continuous part assets share this
                    // stream, so their readers must consume exactly their own sections in this
                    // order.
                    OriginalOrientConstraint[] constraints = OriginalConstraints.Read(input);
                    ReadContinuousBody(input);
                    ReadContinuousParts(input);
                    int[][] families = new int[2][];
                    // Two families of five clip indices each; the aim command below binds only
                    // element 0 of the chosen family.
                    for (int g = 0; g < 2; g++) { families[g] = new int[5]; for (int r = 0; r < 5; r++) families[g][r] = input.ReadInt32(); }
                    // initialClip indexes clips directly, and body is the bone index that
                    // SceneOrigin uses to find the aim origin.
                    int initialClip = input.ReadInt32(), body = input.ReadInt32(), aliasCount = input.ReadInt32();
                    Dictionary<uint, int> boneAliases = new Dictionary<uint, int>();
                    // Dictionary.Add throws on a repeated key, so a duplicate alias stops the
                    // replay instead of overwriting the earlier one.
                    for (int i = 0; i < aliasCount; i++) boneAliases.Add(input.ReadUInt32(), input.ReadInt32());
                    int poseAliasCount = input.ReadInt32();
                    Dictionary<uint, int> poseCatalog = new Dictionary<uint, int>();
                    // poseCatalog maps a pose key to a clip index; the base command looks keys up
                    // here.
                    for (int i = 0; i < poseAliasCount; i++) poseCatalog.Add(input.ReadUInt32(), input.ReadInt32());
                    OriginalMscProgram mscProgram = null;
                    if (mscScene)
                    {
                        // The bytecode is length-prefixed; ReadBytes returns fewer bytes at end of
                        // stream rather than throwing, so the length is checked by hand.
                        int byteCount = input.ReadInt32();
                        byte[] bytecode = input.ReadBytes(byteCount);
                        if (bytecode.Length != byteCount) throw new EndOfStreamException();
                        mscProgram = new OriginalMscProgram(bytecode);
                        evidence.portableSceneMscSHA256 = mscProgram.SHA256;
                    }
                    int scenarios = input.ReadInt32();
                    // Both outputs get a header of signature, format 1 and scenario count, even
                    // for version-8 input, where the bytecode log then holds only headers and
                    // per-scenario counts.
                    output.Write(Encoding.ASCII.GetBytes("HWEWSCR1")); output.Write(1); output.Write(scenarios);
                    mscOutput.Write(Encoding.ASCII.GetBytes("HWEWMSL1")); mscOutput.Write(1); mscOutput.Write(scenarios);
                    for (int scenario = 0; scenario < scenarios; scenario++)
                    {
                        // On the plain path, actor and the two idle replies stay 0 and machine
                        // stays null; machine is only used inside the mscScene branches.
                        int actor = 0; uint mscIdle90000 = 0, mscIdle6000D = 0; OriginalMscMachine machine = null;
                        if (mscScene)
                        {
                            // Each scenario supplies its own actor and the two values returned for
                            // the idle queries in the syscall handler below.
                            actor = input.ReadInt32(); mscIdle90000 = input.ReadUInt32(); mscIdle6000D = input.ReadUInt32();
                            // A new machine per scenario keeps globals from carrying over; the
                            // seeds at 21 and 715–718 are set before step environment writes,
                            // which may overwrite them.
                            machine = new OriginalMscMachine(mscProgram);
                            machine.Globals[21] = unchecked((int)0xC1CF2D92u); machine.Globals[715] = actor;
                            machine.Globals[716] = machine.Globals[717] = machine.Globals[718] = -1;
                        }
                        int steps = input.ReadInt32();
                        // Samplers, constraints, channels, motion and aim are all rebuilt per
                        // scenario, so no pose, clock or aim state passes from one scenario to the
                        // next.
                        var updatePoses = new OriginalPoseSampler(78, core[0], core[1], core[2], core[3]);
                        var syncPoses = new OriginalUnifiedPoseSampler(updatePoses, 78, core, dynamicsInputs[1], rest);
                        var facing = new OriginalDirectionSampler(core[0], core[1], dynamicsInputs[2], dynamicsInputs[1]);
                        var postConstraints = new OriginalConstraints(constraints, sharedMap, updatePoses);
                        // Channel 0 is driven by the base command (selector 2) and channel 1 by
                        // the aim command (selector 11); both share the same update sampler.
                        SceneAnimationChannel[] channels = new[] { NewSceneChannel(updatePoses, core, dynamicsInputs, directionInputs, syncDelta), NewSceneChannel(updatePoses, core, dynamicsInputs, directionInputs, syncDelta) };
                        var motion = new OriginalRootMotion();
                        var aim = new OriginalWorldAim();
                        // -1 means no aim slot is bound yet; each step throws if no aim command
                        // has bound one by the time it is reached.
                        int aimId = -1;
                        // A mask of 0 keeps channel 0 for a bone, 1 takes channel 1, and values in
                        // between blend; it starts at all zeros.
                        float[] hiddenMask = new float[78];
                        // Both channels start on the initial clip at time 0, so sampling has a
                        // clip bound before any command arrives.
                        foreach (var c in channels) c.Controller.Bind(initialClip, clips[initialClip], 0f, 0f, 0, false, c.Roots);
                        float[] initial = syncPoses.SampleTime(clips[initialClip], 0f);
                        // The initial pose is turned into a world pose so the first aim bind and
                        // the first aim update have a previous world to use.
                        Matrix4x4[] previousWorld = SceneWorlds(postConstraints.Apply(SceneModels(initial, sharedMap)), motion.World);
                        // Part state is reset before this scenario's part output is opened, so
                        // part motion starts again per scenario.
                        ResetContinuousParts();
                        // Each scenario record in both outputs starts with its index and step
                        // count.
                        output.Write(scenario); output.Write(steps); mscOutput.Write(scenario); mscOutput.Write(steps);
                        using (BinaryWriter bodyOutput = OpenContinuousBody(scenario, steps))
                        using (BinaryWriter partOutput = OpenContinuousParts(scenario, steps))
                        {
                            for (int step = 0; step < steps; step++)
                            {
                                // Part commands are gathered over the step and handed to
                                // ApplyContinuousParts only after the pose for that step is
                                // finished.
                                List<ContinuousPartCommand> partCommands = new List<ContinuousPartCommand>();
                                // Sorts commands: syscall 75 (any arguments) and 71 with selector
                                // 16 are deferred to the part list; 71 with selector 3, 2 or 11
                                // changes the channels now; everything else throws.
                                Action<ContinuousPartCommand> mutate = delegate (ContinuousPartCommand cmd)
                                {
                                    uint[] args = cmd.args;
                                    if (cmd.syscall == 75 || (cmd.syscall == 71 && args[0] == 16))
                                        partCommands.Add(cmd);
                                    else if (cmd.syscall != 71)
                                        throw new InvalidDataException("Scene mutation syscall");
                                    else if (cmd.syscall == 71 && args[0] == 3)
                                    {
                                        // Only the transition with arguments 0 and 1 is accepted,
                                        // and it sets the whole mask to 1 at once, so channel 1
                                        // takes over every bone from this step on.
                                        if (args.Length != 4 || args[2] != 0 || args[3] != 1) throw new InvalidDataException("Unimplemented original mask transition");
                                        for (int i = 0; i < 78; i++) hiddenMask[i] = 1f;
                                    }
                                    else if (cmd.syscall == 71 && args[0] == 2)
                                    {
                                        if (args.Length != 7 || args[6] != 0) throw new InvalidDataException("Original base command");
                                        SceneAnimationChannel channel = channels[0];
                                        // Arguments are treated as signed and scaled by 0.01: 150
                                        // gives 1.5, and a raw 0xFFFFFF9C is -100, giving -1.0.
                                        float rate = (int)args[3] * .01f;
                                        channel.Controller.Core.Rate = channel.Controller.Core.BlendRate = rate;
                                        // The dictionary indexer throws KeyNotFoundException for a
                                        // pose key not in the catalog.
                                        int poseAsset = poseCatalog[args[2]];
                                        int slot = channel.Controller.Bind(poseAsset, clips[poseAsset], (int)args[4] * .01f, (int)args[5] * .01f, 0, false, channel.Roots);
                                        // Family -1 marks the slot as a base pose that belongs to
                                        // no aim family.
                                        channel.Families[slot] = -1;
                                        // Tells root motion that a source pose was bound, using
                                        // the same constant the machine seeds into global 21.
                                        motion.OnSourcePoseBound(0xC1CF2D92u, 0xC1CF2D92u, 2, 0);
                                    }
                                    else if (cmd.syscall == 71 && args[0] == 11)
                                    {
                                        if (args.Length != 13 || args[5] != 0 || args[6] != 0 || args[8] != 2 || args[10] != 0 || args[11] != 0 || args[12] != 0)
                                            throw new InvalidDataException("Unimplemented source aim command fields");
                                        // The resource key picks aim family 0 or 1; any other key
                                        // is rejected.
                                        int family = args[2] == 0x8806BB41u ? 0 : args[2] == 0xC7CDB2A2u ? 1 : -1;
                                        if (family < 0) throw new InvalidDataException("Original aim resource key");
                                        SceneAnimationChannel channel = channels[1];
                                        // The blend value also sets the bind start as max(0, blend
                                        // − 1): a blend of 1.25 starts at 0.25, and 0.8 starts at
                                        // 0.
                                        float blend = (int)args[4] * .01f;
                                        int slot = channel.Controller.Bind
                                            (families[family][0], clips[families[family][0]], (int)args[7] * .01f,
                                             Math.Max(0f, blend - 1f), 0, false, channel.Roots);
                                        channel.Families[slot] = family;
                                        // The aim binds to the previous step's world pose, one
                                        // aliased bone, and a heading from atan2 of the actor
                                        // matrix's forward x and z. The first two limits are ±π
                                        // and the last two are 0.
                                        aim.Bind(previousWorld, new[] { boneAliases[args[9]], -1 },
                                            (float)Math.Atan2(motion.World.m02, motion.World.m22),
                                            new[] { -Mathf.PI, -Mathf.PI, 0f, 0f },
                                            new[] { Mathf.PI, Mathf.PI, 0f, 0f }, blend);
                                        // The bound slot is kept so each step writes the solver's
                                        // factors into that slot of channel 1.
                                        aimId = slot;
                                        channel.Controller.Core.Rate = (int)args[3] * .01f;
                                        // The clock rate comes from the command, but blend rate is
                                        // fixed at 1, unlike the base command, which uses one rate
                                        // for both.
                                        channel.Controller.Core.BlendRate = 1f;
                                    }
                                    else throw new InvalidDataException("Unhandled original scene mutation");
                                };
                                if (mscScene)
                                {
                                    // The environment writes are bounded at 2048 in count, and
                                    // each index must fall in 0–2047 before it is stored into the
                                    // machine globals.
                                    int environmentWriteCount = input.ReadInt32();
                                    if (environmentWriteCount < 0 || environmentWriteCount > 2048)
                                        throw new InvalidDataException("MSC environment write count");
                                    for (int i = 0; i < environmentWriteCount; i++)
                                    {
                                        int index = input.ReadInt32();
                                        int value = input.ReadInt32();
                                        if (index < 0 || index >= 2048)
                                            throw new InvalidDataException("MSC environment write");
                                        machine.Globals[index] = value;
                                    }
                                    // At most 32 entry runs per step; the step number and entry
                                    // count are logged before any of them run.
                                    int entryCount = input.ReadInt32();
                                    if (entryCount < 0 || entryCount > 32)
                                        throw new InvalidDataException("MSC entry count");
                                    mscOutput.Write(step); mscOutput.Write(entryCount);
                                    for (int e = 0; e < entryCount; e++)
                                    {
                                        int entryId = input.ReadInt32();
                                        int argumentCount = input.ReadInt32();
                                        if (argumentCount < 0 || argumentCount > 1024)
                                            throw new InvalidDataException("MSC entry arguments");
                                        // The argument count is capped at 1024 so a corrupt count
                                        // cannot force a huge allocation.
                                        var entryArgs = new uint[argumentCount];
                                        for (int i = 0; i < argumentCount; i++) entryArgs[i] = input.ReadUInt32();
                                        var replaySyscalls = new List<uint[]>();
                                        // The handler is replaced for each entry so it captures
                                        // that entry's own log list; each accepted syscall is
                                        // answered and recorded.
                                        machine.Syscall = delegate (int sid, uint[] a)
                                        {
                                            if (a.Length == 0) throw new InvalidDataException("Empty scene SYS arguments");
                                            uint result;
                                            // Mutation selectors go to mutate and return 0, so
                                            // channel and mask changes happen during the machine
                                            // run, before the step's timing data is read.
                                            if ((sid == 75 && (a[0] == 2 || a[0] == 3))
                                                || (sid == 71 && (a[0] == 2 || a[0] == 3 || a[0] == 11 || a[0] == 16)))
                                            {
                                                mutate(new ContinuousPartCommand { syscall = sid, args = a });
                                                result = 0;
                                            }
                                            else if (sid == 75 && a.Length == 1 && a[0] == 1)
                                                result = 0xC1CF2D92u;
                                            else if (sid == 71 && a.Length >= 2 && a[1] == 0xC1CF2D92u
                                                     && (a[0] == 7 || a[0] == 15))
                                            {
                                                // Clock queries look at channel 1's most recently
                                                // activated clock; with no active clock they pass
                                                // zero time and duration and a false flag.
                                                OriginalClockController clockController = channels[1].Controller.Core;
                                                bool activeClock = clockController.Pool.Active.Count > 0;
                                                OriginalAnimationClock clock = activeClock
                                                    ? clockController.Clocks[clockController.Pool.Active[clockController.Pool.Active.Count - 1]]
                                                    : null;
                                                // Selector 7 with two arguments asks Finished;
                                                // selector 15 with three arguments asks FrameGate
                                                // using a[2] as the frame value; other shapes throw.
                                                if (a[0] == 7 && a.Length == 2)
                                                    result = OriginalSceneClockQueries.Finished(activeClock ? clock.Duration : 0f,
                                                        activeClock ? clock.Time : 0f, activeClock);
                                                else if (a[0] == 15 && a.Length == 3)
                                                    result = OriginalSceneClockQueries.FrameGate(clockController.PreviousFrame,
                                                        activeClock ? clock.Time : 0f, clockController.BindingFlag, (int)a[2], activeClock);
                                                else throw new InvalidDataException("Unported source query selector");
                                            }
                                            else if (sid == 0 && a.Length == 3 && a[0] == 0x90000u
                                                     && a[1] == 0 && a[2] == 0)
                                                result = mscIdle90000;
                                            else if (sid == 0 && a.Length == 1 && a[0] == 0x6000Du)
                                                result = mscIdle6000D;
                                            else if (sid == 72 && a.Length == 1 && a[0] == 5)
                                                result = 0;
                                            else throw new InvalidDataException("Unported live scene SYS " + sid + " args=" + string.Join(",", a.Select(v => v.ToString()).ToArray()));
                                            // Each log record is syscall id, result, then the
                                            // arguments, so three arguments make a five-word
                                            // record.
                                            uint[] logged = new uint[a.Length + 2];
                                            logged[0] = (uint)sid; logged[1] = result;
                                            Array.Copy(a, 0, logged, 2, a.Length);
                                            replaySyscalls.Add(logged);
                                            return result;
                                        };
                                        // Running the entry can call the handler many times; any
                                        // exception thrown inside it ends the whole replay.
                                        machine.Run(entryId, entryArgs);
                                        // After each run, this entry's log holds: its id, the
                                        // syscall records (each prefixed by its length), the full
                                        // globals table, and the trace with its count.
                                        mscOutput.Write(entryId); mscOutput.Write(replaySyscalls.Count);
                                        foreach (uint[] replaySyscall in replaySyscalls)
                                        {
                                            mscOutput.Write(replaySyscall.Length);
                                            foreach (uint value in replaySyscall) mscOutput.Write(value);
                                        }
                                        foreach (int value in machine.Globals) mscOutput.Write(value);
                                        mscOutput.Write(machine.Trace.Count);
                                        foreach (uint value in machine.Trace) mscOutput.Write(value);
                                        evidence.portableSceneMscCalls++;
                                    }
                                }
                                else
                                {
                                    // On the plain path, the recorded commands go through the same
                                    // mutate handler the bytecode path uses.
                                    foreach (ContinuousPartCommand original in ReadContinuousPartCommands(input)) mutate(original);
                                }
                                // After the commands, the step supplies dt, two previous
                                // positions, aim and center source indices, and an optional
                                // override position.
                                float dt = input.ReadSingle();
                                Vector3[] previousPositions = new Vector3[2];
                                for (int i = 0; i < 2; i++) previousPositions[i] = new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
                                int aimSourceIndex = input.ReadInt32(), centerSourceIndex = input.ReadInt32();
                                bool noAimWrite = input.ReadBoolean();
                                Vector3 noAimPosition = noAimWrite
                                    ? new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle())
                                    : Vector3.zero;
                                Vector3[] targetPositions = new Vector3[2];
                                // With the override flag set, index 0 takes the override position
                                // instead of previous position 0; an index other than 0 or 1 goes
                                // past the two-element array and throws.
                                targetPositions[0] = noAimWrite && aimSourceIndex == 0 ? noAimPosition : previousPositions[aimSourceIndex];
                                targetPositions[1] = noAimWrite && centerSourceIndex == 0 ? noAimPosition : previousPositions[centerSourceIndex];
                                // Sampling needs a bound aim slot, so a step reached before any
                                // aim command is treated as bad input.
                                if (aimId < 0) throw new InvalidDataException("Unbound scene aim");
                                // Channels advance first, then the aim is solved against the
                                // previous world's origin, and its factors go into channel 1
                                // before sampling so they shape this step's pose.
                                foreach (var c in channels) c.Controller.Advance(dt);
                                aim.Advance(dt); aim.Update(motion.World, SceneOrigin(previousWorld, body), targetPositions);
                                channels[1].Factors[aimId] = aim.Factors();
                                // Each step writes two aim records: this one, solved against the
                                // previous world, and a second one after the new world pose is
                                // built.
                                output.Write(step); WriteSceneAim(output, aim, aimId);
                                foreach (SceneAnimationChannel c in channels) SampleSceneChannel(c, clips, families, syncPoses, facing, updatePoses);
                                // Channel 0's aggregate is cloned so per-bone mixing does not
                                // change the channel's own buffer.
                                float[] aggregate = (float[])channels[0].Aggregate.Clone();
                                for (int bone = 0; bone < 78; bone++)
                                {
                                    float opacity = hiddenMask[bone];
                                    // Opacity at or above 0.999999 copies channel 1's 10 floats
                                    // for the bone; above 1e-6, the bone's slice of a full blend
                                    // is copied; otherwise channel 0 stays.
                                    if (opacity >= .999999f) Array.Copy(channels[1].Aggregate, bone * 10, aggregate, bone * 10, 10);
                                    else if (opacity > 1e-6f) Array.Copy(updatePoses.Blend(channels[0].Aggregate, channels[1].Aggregate, opacity), bone * 10, aggregate, bone * 10, 10);
                                }
                                // Write order per step: both slot poses of each channel, each
                                // channel's aggregate, then the mixed aggregate.
                                foreach (SceneAnimationChannel c in channels)
                                    for (int slot = 0; slot < 2; slot++)
                                        foreach (float v in c.Poses[slot]) output.Write(v);
                                foreach (SceneAnimationChannel c in channels) foreach (float v in c.Aggregate) output.Write(v);
                                foreach (float v in aggregate) output.Write(v);
                                // The mixed pose becomes model matrices through the shared map,
                                // then constraints are applied, then channel 0's active root
                                // advances root motion to give the actor world matrix.
                                Matrix4x4[] updateModel = SceneModels(aggregate, sharedMap);
                                Matrix4x4[] postModel = postConstraints.Apply(updateModel);
                                Matrix4x4 rootLocal = channels[0].Roots.Active(channels[0].Controller.Core);
                                motion.Advance(rootLocal, false);
                                Matrix4x4[] postWorld = SceneWorlds(postModel, motion.World);
                                // The aim is solved again against the new world pose, and its
                                // factors are stored for the next step's sampling.
                                aim.Update(motion.World, SceneOrigin(postWorld, body), targetPositions);
                                channels[1].Factors[aimId] = aim.Factors();
                                WriteSceneAim(output, aim, aimId);
                                foreach (Matrix4x4 m in updateModel) WriteMatrix(output, m);
                                foreach (Matrix4x4 m in postModel) WriteMatrix(output, m);
                                // Then come root local, actor world and the post-constraint world
                                // matrices, completing the step's fixed record layout.
                                WriteMatrix(output, rootLocal); WriteMatrix(output, motion.World);
                                foreach (Matrix4x4 m in postWorld) WriteMatrix(output, m);
                                // This step's world pose becomes the origin source for the next
                                // step's first aim update and for any aim bind during the next
                                // step's commands.
                                previousWorld = postWorld;
                                // Body and part outputs are written after the pose is final, with
                                // the part commands gathered during this step.
                                ApplyContinuousBody(postModel, motion.World, step, bodyOutput);
                                ApplyContinuousParts(partCommands.ToArray(), dt, step, partOutput);
                                // && binds tighter than ||, so captures happen at steps 0, 3, 7
                                // and 11 of scenario 0 and steps 3, 7 and 11 of scenario 3, at
                                // time step / 60.
                                if (scenario == 0 && (step == 0 || step == 3 || step == 7 || step == 11)
                                    || scenario == 3 && (step == 3 || step == 7 || step == 11))
                                    Capture(new Clip { name = "Original BAS/ACT scene channel flow" }, step / 60f,
                                        parts[3].go.activeSelf, "scene_" + scenario.ToString("00") + "_" + step.ToString("00"), step);
                                evidence.portableFullSceneSteps++;
                            }
                        }
                        evidence.portableFullSceneScenarios++;
                    }
                    // Leftover bytes after the last scenario are treated as a layout mismatch and
                    // rejected.
                    if (input.BaseStream.Position != input.BaseStream.Length) throw new InvalidDataException("Unconsumed original scene input");
                }
                evidence.portableFullSceneCompleted = true;
                // The bytecode flag is true only if at least one entry ran, so a version-8 input
                // leaves it false.
                evidence.portableSceneMscCompleted = evidence.portableSceneMscCalls > 0;
                evidence.renderReadbackCompleted = true; SaveEvidence();
                UnityEngine.Debug.Log("[EvsaVel.Stage3] FULL_SCENE_MESH_COMPLETE " + evidence.portableFullSceneSteps);
            }
            catch (Exception e) { Fail(e); }
            yield break;
        }

        /// <summary>
        /// Hashes the same input file, then runs the task-world proof between the mesh begin and
        /// end calls, then a fixed series of auxiliary proof runners, each reading one file under
        /// root and writing one readback file. Evidence counts one scenario with the driven step
        /// count, and the render readback flag is left false. Any exception goes to Fail.
        /// </summary>
        IEnumerator ReplayMscTaskProof()
        {
            try
            {
                string inputPath = Path.Combine(root, settings.portableFullScenePath);
                using (SHA256 hash = SHA256.Create())
                    evidence.portableFullSceneInputSHA256 = BitConverter.ToString(
                        hash.ComputeHash(File.ReadAllBytes(inputPath))).Replace("-", "").ToLowerInvariant();
                // Begin must come before Run because it installs the per-frame callback and opens
                // the body output; End must follow, and it throws unless exactly 119 frames were
                // presented.
                BeginTaskWorldMesh();
                int drivenSteps = OriginalTaskWorldProof.Run(inputPath,
                    Path.Combine(settings.outputDirectory, "live_task_parts_readback.bin"),
                    Path.Combine(root, "task_root_assets.bin"),
                    Path.Combine(settings.outputDirectory, "live_task_velocity_readback.bin"),
                    Path.Combine(root, "task_pose_assets.bin"),
                    Path.Combine(settings.outputDirectory, "live_task_pose_readback.bin"));
                EndTaskWorldMesh();
                // Each runner is called once in this order, so an exception in any of them skips
                // the rest and the completion flags.
                OriginalAuxiliaryCorrectionProof.Run(Path.Combine(root, "auxiliary_matrix_boundaries.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_matrix_readback.bin"));
                OriginalAuxiliaryAngleProof.Run(Path.Combine(root, "auxiliary_angle_boundaries.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_angle_boundaries_readback.bin"));
                OriginalAuxiliaryAngleProof.Run(Path.Combine(root, "auxiliary_angle_scene.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_angle_scene_readback.bin"));
                OriginalAuxiliaryReferenceProof.Run(Path.Combine(root, "auxiliary_reference_boundaries.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_reference_boundaries_readback.bin"));
                OriginalAuxiliaryReferenceProof.Run(Path.Combine(root, "auxiliary_reference_scene.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_reference_scene_readback.bin"));
                OriginalAuxiliaryAimChainProof.Run(Path.Combine(root, "auxiliary_aim_chain.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_aim_chain_readback.bin"));
                OriginalAuxiliaryDirectionProof.Run(Path.Combine(root, "auxiliary_direction_boundaries.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_direction_boundaries_readback.bin"));
                OriginalAuxiliaryDirectionProof.Run(Path.Combine(root, "auxiliary_direction_scene.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_direction_scene_readback.bin"));
                OriginalAuxiliaryWorldProof.Run(Path.Combine(root, "auxiliary_world.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_world_readback.bin"));
                OriginalAuxiliarySyscallProof.Run(Path.Combine(root, "auxiliary_syscall_boundaries.bin"),
                    Path.Combine(root, "auxiliary_assets.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_syscall_readback.bin"));
                OriginalAuxiliaryBoundaryProof.Run(Path.Combine(root, "auxiliary_boundaries.bin"),
                    Path.Combine(settings.outputDirectory, "auxiliary_boundary_readback.bin"));
                OriginalVelocityBoundaryProof.Run(Path.Combine(root, "velocity_boundaries.bin"),
                    Path.Combine(settings.outputDirectory, "velocity_boundary_readback.bin"));
                OriginalPartDeformProof.Run(Path.Combine(root, "part_deform.bin"),
                    Path.Combine(settings.outputDirectory, "part_deform_readback.bin"));
                // The completion flags and counters are set only after every runner has returned.
                evidence.portableMscTasksCompleted = true;
                evidence.portableMscTaskDriverSteps = drivenSteps;
                evidence.portableFullSceneSteps = drivenSteps;
                evidence.portableFullSceneScenarios = 1;
                evidence.portableFullSceneCompleted = true;
                evidence.renderReadbackCompleted = false; SaveEvidence();
                UnityEngine.Debug.Log("[EvsaVel.Stage3] MSC_TASK_FRAME_COMPLETE " + drivenSteps);
            }
            catch (Exception e) { Fail(e); }
            yield break;
        }

        /// <summary>
        /// Loads the body and part mesh assets from their own file, which must be read to the exact
        /// end, then resets parts, shows parts 1 and 2, hides part 3, opens the body output as
        /// record 9 with 119 steps, zeroes the frame counter and installs PresentTaskWorldMesh as
        /// the task proof's callback.
        /// </summary>
        void BeginTaskWorldMesh()
        {
            using (BinaryReader input = new BinaryReader(File.OpenRead(Path.Combine(root, "task_mesh_assets.bin"))))
            {
                ReadContinuousBody(input);
                ReadContinuousParts(input);
                if (input.BaseStream.Position != input.BaseStream.Length) throw new InvalidDataException("Task Mesh assets EOF");
            }
            ResetContinuousParts();
            parts[1].go.SetActive(true); parts[2].go.SetActive(true); parts[3].go.SetActive(false);
            taskBodyMeshOutput = OpenContinuousBody(9, 119);
            taskBodyMeshFrames = 0;
            OriginalTaskWorldProof.Present = PresentTaskWorldMesh;
        }

        /// <summary>
        /// Removes the callback, disposes the body output, then requires exactly 119 presented
        /// frames before writing the scope JSON. Its values are fixed literals, not measurements.
        /// </summary>
        void EndTaskWorldMesh()
        {
            OriginalTaskWorldProof.Present = null;
            if (taskBodyMeshOutput != null) { taskBodyMeshOutput.Dispose(); taskBodyMeshOutput = null; }
            if (taskBodyMeshFrames != 119) throw new InvalidDataException("Incomplete task-driven body Mesh");
            File.WriteAllText(Path.Combine(settings.outputDirectory, "task_world_mesh_scope.json"),
                "{\"task_body_mesh_frames\":119,\"body_vertices_per_frame\":9190,\"task_animation_parts_movement_and_auxiliary_world_computed\":true,"
                + "\"guns_use_live_task_part_poses_and_original_hand_mounts\":true,\"guns_visible_mask_hidden_is_explicit_preview_setup\":true,"
                + "\"source_mesh_vertex_comparison_pending\":true,\"original_shader_appearance_verified\":false,\"stage3_complete\":false}");
        }

        /// <summary>
        /// Per-frame callback: the frame index is shifted by 3, so index 3 becomes step 0. Each
        /// call writes one body mesh frame, draws the guns from the live poses, captures at six
        /// fixed steps (time step / 60), and counts the frame for EndTaskWorldMesh's check.
        /// </summary>
        void PresentTaskWorldMesh(int index, Matrix4x4[] model, Matrix4x4 actor, Dictionary<uint, float[]> poses)
        {
            int step = index - 3;
            ApplyContinuousBody(model, actor, step, taskBodyMeshOutput);
            DrawTaskWorldGuns(poses);
            if (step == 0 || step == 8 || step == 24 || step == 48 || step == 84 || step == 118)
                Capture(new Clip { name = "Original task-driven barrage / live auxiliary world" }, step / 60f, false,
                    "task_world_" + step.ToString("000"), step);
            taskBodyMeshFrames++;
        }
    }
}
