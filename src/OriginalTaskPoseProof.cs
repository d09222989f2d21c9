/*
 * Repeats the recorded task replay and adds two observers that rebuild animation results from the
 * clock state. OriginalTaskPoseDriver.Run follows the same replay loop and, from step 3 on, passes
 * the step index, clock and part channels to the static ObservePose hook right after the
 * interpreter step. OriginalTaskPoseProof.Run installs the pose observer's Observe in that hook
 * for one run and clears it afterwards, so the pose file gets one record per observed step. The
 * pose observer samples source clips, blends them per channel, mixes the two channels by the mask,
 * and deforms the body and each part. The root observer keeps per-channel root matrices that are
 * driven through BindWarm, OnAnimation, Source, AdvanceSlot and Select and serialised by Write.
 */
namespace EvsaVel.Stage3Preview {
public static class OriginalTaskPoseDriver {
    /// <summary>
    /// A single static hook shared by every run; it keeps its value until cleared, which
    /// OriginalTaskPoseProof.Run does in its finally block.
    /// </summary>
    public static System.Action<int,OriginalTaskAnimationClock,OriginalScenePartChannels> ObservePose;
    private static void VMState(System.IO.BinaryWriter w, OriginalMscTasks vm){foreach(int c in vm.Globals)w.Write(c);foreach(var e in vm.Lines){w.Write(e.State);w.Write(e.Permanent);w.Write(e.Rate);w.Write(e.Previous);w.Write(e.Time);w.Write(e.Frame.Bytes());}}
    private static void AnimationState(System.IO.BinaryWriter w,OriginalTaskAnimationClock scene){foreach(var c in scene.Channels){w.Write(c.Rate);w.Write(c.BlendRate);w.Write(c.LastDelta);w.Write(c.PreviousFrame);w.Write(c.BindingFlag);w.Write(c.Pool.Active.Count);foreach(var x in c.Pool.Active)w.Write(x);w.Write(c.Pool.Free.Count);foreach(var x in c.Pool.Free)w.Write(x);foreach(var s in c.Pool.States){foreach(float f in new[]{s.Start,s.End,s.Value,s.Elapsed,s.Duration,s.Progress})w.Write(f);w.Write(s.Kind);}foreach(var p in c.Clocks){w.Write(p.Time);w.Write(p.Duration);w.Write(p.Loop);}}w.Write(scene.Mask.CurrentMask);w.Write(scene.Mask.Fading);w.Write(scene.Mask.SuppressPublication);foreach(var s in scene.Mask.States){foreach(float f in new[]{s.Start,s.End,s.Value,s.Elapsed,s.Duration,s.Progress})w.Write(f);w.Write(s.Kind);}foreach(float f in scene.Mask.Published)w.Write(f);}
    public static int Run(string input,string output){using(var r=new System.IO.BinaryReader(System.IO.File.OpenRead(input)))
            using(var w=new System.IO.BinaryWriter(System.IO.File.Create(output))){
            // Uses the same input format and version check as the plain task replay.
            if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWLAC1"||r.ReadInt32()!=2)throw new System.IO.InvalidDataException("Live animation clock input");
            int bytes=r.ReadInt32();var p=new OriginalMscProgram(r.ReadBytes(bytes));
            var dependencies=new float[5];for(int i=0;i<5;i++)dependencies[i]=r.ReadSingle();int count=r.ReadInt32();var keys=new uint[count];var durations=new float[count];
            // Duration units follow the same rule: 2 is taken as is, 1 is divided by 60, and
            // anything else throws.
            for(int i=0;i<count;i++){keys[i]=r.ReadUInt32();if(r.ReadUInt32()!=0x414E494Du||r.ReadUInt16()!=1||r.ReadUInt16()!=2)throw new System.IO.InvalidDataException("Original MINA header");float value=r.ReadSingle();int unit=r.ReadInt16();r.ReadUInt16();durations[i]=unit==2?value:unit==1?value/60f:throw new System.IO.InvalidDataException("MINA duration unit");}
            var scene=new OriginalTaskAnimationClock(dependencies,keys,durations);var parts=new OriginalScenePartChannels(dependencies[0]);int warm=r.ReadInt32();scene.BindWarm(warm);
            int sceneSteps=r.ReadInt32();
            for(int i=0;i<sceneSteps;i++){if(r.ReadBoolean()){var a=new uint[7];for(int j=0;j<7;j++)a[j]=r.ReadUInt32();scene.Syscall(2,a);}var d=r.ReadSingle();scene.Advance(d);parts.Advance(d);}
            var vm=new OriginalMscTasks(p,9);count=r.ReadInt32();
            w.Write(System.Text.Encoding.ASCII.GetBytes("HWEWLPR1"));w.Write(1);w.Write(count);
            for(int step=0;step<count;step++){
                bool advance=r.ReadBoolean();float delta=r.ReadSingle();if(advance){scene.Advance(delta);parts.Advance(delta);}
                int binds=r.ReadInt32();for(int b=0;b<binds;b++){int slot=r.ReadInt32();uint key=r.ReadUInt32();int len=r.ReadInt32();var args=new uint[len];for(int j=0;j<len;j++)args[j]=r.ReadUInt32();vm.Bind(slot,key,args);}
                int returnCount=r.ReadInt32();var ids=new int[returnCount];for(int j=0;j<returnCount;j++)ids[j]=r.ReadInt32();
                int syscallCount=r.ReadInt32();var returns=new uint[syscallCount];for(int j=0;j<syscallCount;j++)returns[j]=r.ReadUInt32();
                int cursor=0;var callbacks=new System.Collections.Generic.List<uint[]>();
                // Routing order matters: part channels first, then the clock, then recorded
                // returns, which are consumed strictly in sequence.
                vm.WorldSyscall=(sid,a)=>{if(parts.Handles(sid,a))return parts.Syscall(a);if(scene.Handles(sid,a))return scene.Syscall(vm.CurrentTask,a);if(cursor>=returns.Length)throw new System.IO.InvalidDataException("World SYS exhausted step="+step+" sid="+sid);return returns[cursor++];};
                vm.ObserveSyscall=(sid,a,value)=>{var c=new uint[a.Length+3];c[0]=(uint)sid;c[1]=(uint)vm.CurrentTask;c[2]=value;System.Array.Copy(a,0,c,3,a.Length);callbacks.Add(c);};
                w.Write(step);VMState(w,vm);AnimationState(w,scene);parts.Write(w);
                vm.Step(ids);
                // The observer sees the clock after Step but before the unconsumed-return check,
                // so it still runs on a step that then fails; steps 0 to 2 are never observed.
                if(step>=3)ObservePose?.Invoke(step,scene,parts);
                if(cursor!=returns.Length)throw new System.IO.InvalidDataException("World SYS unconsumed step="+step);
                VMState(w,vm);AnimationState(w,scene);parts.Write(w);w.Write(vm.CurrentTask);
                w.Write(callbacks.Count);foreach(var e in callbacks){w.Write(e.Length);foreach(uint g in e)w.Write(g);}
                w.Write(vm.Trace.Count);foreach(uint id in vm.Trace)w.Write(id);
            }
            // Any bytes left after the last step reject the input.
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new System.IO.InvalidDataException("Live animation EOF");return count;}}
}

/// <summary>
/// Rebuilds poses from a clock snapshot and writes them to its own output file. Clip data, part
/// poses and alias maps come from an assets file that must be consumed exactly. Each Observe call
/// writes one record holding every intermediate pose under a fixed key and a name.
/// </summary>
public sealed class OriginalTaskPoseObserver:System.IDisposable{
    /// <summary>
    /// clips and keys are parallel arrays indexed by the clip number stored in a clock.
    /// </summary>
    private readonly System.IO.BinaryWriter output;private readonly OriginalPoseKeys[] clips;private readonly uint[] keys;private readonly OriginalPoseSampler sampler;
    /// <summary>
    /// Pose holds ten floats per entry, and Aliases is the per-part map handed to the deform step.
    /// </summary>
    private sealed class Part{public uint Key;public float[] Pose;public System.Collections.Generic.Dictionary<uint,int> Aliases=new();}
    private readonly Part[] parts;
    /// <summary>
    /// Called with each pose before it is written, so a subscriber sees every value even if a later
    /// float then fails the finite check.
    /// </summary>
    public System.Action<uint,string,float[]> OnComputedPose;
    private static float[] ReadFloats(System.IO.BinaryReader r,int n){float[] a=new float[n];for(int i=0;i<n;i++)a[i]=r.ReadSingle();return a;}
    private readonly System.Collections.Generic.Dictionary<uint,int> bodyAliases=new();
    public OriginalTaskPoseObserver(string assets,string target){
        using(var r=new System.IO.BinaryReader(System.IO.File.OpenRead(assets))){
            if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWTPS1"||r.ReadInt32()!=1)throw new System.IO.InvalidDataException("Task pose assets");
            var flat=ReadFloats(r,4);sampler=new OriginalPoseSampler(78,flat[0],flat[1],flat[2],flat[3]);
            int clipCount=r.ReadInt32();clips=new OriginalPoseKeys[clipCount];keys=new uint[clipCount];
            // Each clip stores frames*780 floats, which is 78 groups of ten per frame, so a
            // three-frame clip reads 2340 floats. Duration units use the same 2 or 1/60 rule as
            // the replay input.
            for(int i=0;i<clipCount;i++){keys[i]=r.ReadUInt32();var file=new OriginalPoseKeys();file.frames=r.ReadInt32();if(r.ReadUInt32()!=0x414E494Du||r.ReadUInt16()!=1||r.ReadUInt16()!=2)throw new System.IO.InvalidDataException("Task source MINA");float value=r.ReadSingle();int unit=r.ReadInt16();r.ReadUInt16();file.durationSeconds=unit==2?value:unit==1?value/60f:throw new System.IO.InvalidDataException("Task MINA time unit");file.keys=ReadFloats(r,file.frames*780);clips[i]=file;}
            int aliasCount=r.ReadInt32();for(int i=0;i<aliasCount;i++)bodyAliases.Add(r.ReadUInt32(),r.ReadInt32());
            int partCount=r.ReadInt32();parts=new Part[partCount];
            // The pose length is read as a group count and multiplied by ten, so 4 groups read 40
            // floats.
            for(int i=0;i<partCount;i++){var p=new Part();p.Key=r.ReadUInt32();p.Pose=ReadFloats(r,r.ReadInt32()*10);int n=r.ReadInt32();for(int j=0;j<n;j++)p.Aliases.Add(r.ReadUInt32(),r.ReadInt32());parts[i]=p;}
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new System.IO.InvalidDataException("Task pose assets EOF");
        }
        // The output file is created only after the assets have been read completely, so a bad
        // assets file leaves no pose file behind.
        output=new System.IO.BinaryWriter(System.IO.File.Create(target));
        output.Write(System.Text.Encoding.ASCII.GetBytes("HWEWTPR1"));output.Write(1);output.Write(119);
    }
    /// <summary>
    /// Each pose is written as key, name, group count and floats; 780 floats give a count of 78. A
    /// NaN or infinite value throws partway through the record.
    /// </summary>
    private void Pose(uint key,string name,float[] pose){OnComputedPose?.Invoke(key,name,pose);output.Write(key);output.Write(name);output.Write(pose.Length/10);foreach(float f in pose){if(float.IsNaN(f)||float.IsInfinity(f))throw new System.IO.InvalidDataException("Task pose nonfinite");output.Write(f);}}
    public void Observe(int index,OriginalTaskAnimationClock scene,OriginalScenePartChannels partsScene){
        // The record count 8 is two sources for each of the two channels (4), plus two aggregates,
        // the individual blend and the body deform. One more is added per part, so this count must
        // change if Observe writes more or fewer poses.
        output.Write(index);output.Write(8+parts.Length);
        float[][] aggregate=new float[2][];
        // Channel 0 is labelled BAS and channel 1 ACT in the pose names.
        for(int c=0;c<2;c++){var controller=scene.Channels[c];var source=new float[2][];string label=c==0?"BAS":"ACT";
            // Each source clock must be bound, and looking up the observer's key for that clip in
            // the clock's catalog must give back the same index, so both must list clips in the
            // same order.
            for(int i=0;i<2;i++){var clock=controller.Clocks[i];if(clock.Clip<0)throw new System.IO.InvalidDataException("Task pose unbound source slot");if(scene.Clips[keys[clock.Clip]]!=clock.Clip)throw new System.IO.InvalidDataException("Task pose catalog order");
                source[i]=sampler.SampleTime(clips[clock.Clip],clock.Time);Pose(3251580306u,label+"_Source"+i,source[i]);}
            int n=0;var weights=controller.Pool.Weights();
            // The first active slot is cloned and each later slot is blended in with weights[n-1].
            // For example, active [1,0] starts from source 1 and then blends source 0 at
            // weights[0], so Weights needs at least Active.Count-1 entries.
            foreach(int slot in controller.Pool.Active){aggregate[c]=n==0?(float[])source[slot].Clone():sampler.Blend(aggregate[c],source[slot],weights[n-1]);n++;}
            // A channel with no active slot leaves its aggregate null and is rejected.
            if(aggregate[c]==null)throw new System.IO.InvalidDataException("Task pose empty aggregate");
        }
        Pose(3251580306u,"BAS_Aggregate",aggregate[0]);Pose(3251580306u,"ACT_Aggregate",aggregate[1]);
        // Groups default to the BAS aggregate, and the mask then overrides them one group at a
        // time.
        var individual=(float[])aggregate[0].Clone();
        for(int i=0;i<78;i++){float alpha=scene.Mask.Published[i];
            // Alpha below 1e-6 keeps BAS, alpha above 0.999999 copies the ACT group, and anything
            // between takes that group's ten floats from a full blend of both aggregates computed
            // for that group alone.
            if(alpha<0.000001f)continue;if(alpha>0.999999f)System.Array.Copy(aggregate[1],i*10,individual,i*10,10);else System.Array.Copy(sampler.Blend(aggregate[0],aggregate[1],alpha),i*10,individual,i*10,10);}
        Pose(3251580306u,"IndividualBlend",individual);
        // The body deform uses the first part model together with the body alias map from the
        // assets.
        Pose(3251580306u,"Deform",OriginalPartDeform.Apply(partsScene.Models[0],individual,bodyAliases));
        foreach(var part in parts){
            // Each stored part is matched by key to the first scene model with that key.
            var channel=System.Array.Find(partsScene.Models,m=>m.Key==part.Key);
            Pose(part.Key,"Deform",OriginalPartDeform.Apply(channel,part.Pose,part.Aliases));
        }
    }
    public void Dispose(){output.Dispose();}
}

/// <summary>
/// Because the hook is a single static field, only one observer is attached at a time. The using
/// declaration disposes the observer after finally has cleared the hook, even when the replay
/// throws.
/// </summary>
public static class OriginalTaskPoseProof {
    public static int Run(string input,string taskOutput,string assets,string poseOutput){
        using var observer=new OriginalTaskPoseObserver(assets,poseOutput);
        OriginalTaskPoseDriver.ObservePose=observer.Observe;
        try{return OriginalTaskPoseDriver.Run(input,taskOutput);}
        finally{OriginalTaskPoseDriver.ObservePose=null;}
    }
}

/// <summary>
/// Keeps two root trackers, one per channel, and a root-motion accumulator that follows whichever
/// channel Selector names.
/// </summary>
public sealed class OriginalTaskRootObserver:System.IDisposable{
    private readonly OriginalPoseKeys[] clips;private readonly OriginalClockRoots[] roots;private readonly System.IO.BinaryWriter output;
    /// <summary>
    /// Selector picks the channel that feeds root motion; paused only records the last AdvanceSlot
    /// argument for Write.
    /// </summary>
    public int Selector;private bool paused;
    /// <summary>
    /// Returns the same value after a round trip through its four bytes, which forces a product to
    /// exact 32-bit float form before it is used.
    /// </summary>
    private static float F(float v){return System.BitConverter.ToSingle(System.BitConverter.GetBytes(v),0);}
    private static float[] Floats(System.IO.BinaryReader r,int n){float[] a=new float[n];for(int i=0;i<n;i++)a[i]=r.ReadSingle();return a;}
    public OriginalTaskRootObserver(string assets,string target){
        using(var r=new System.IO.BinaryReader(System.IO.File.OpenRead(assets))){
            if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWTRS1"||r.ReadInt32()!=1)throw new System.IO.InvalidDataException("Task root assets");
            var d=Floats(r,4);float secondsPerFrame=r.ReadSingle(),negativeEpsilon=r.ReadSingle();int n=r.ReadInt32();clips=new OriginalPoseKeys[n];
            // Clips here carry only the frame count, the duration and root keys of ten floats
            // each.
            for(int i=0;i<n;i++){var k=new OriginalPoseKeys{frames=r.ReadInt32(),durationSeconds=r.ReadSingle(),rootKeys=Floats(r,r.ReadInt32()*10)};clips[i]=k;}
            var sampler=new OriginalPoseSampler(1,d[0],d[1],d[2],d[3]);
            // Both channels use identical tracker parameters and share one sampler built for a
            // single group.
            roots=new[]{new OriginalClockRoots(2,sampler,secondsPerFrame,negativeEpsilon,d[0],d[1],1),new OriginalClockRoots(2,sampler,secondsPerFrame,negativeEpsilon,d[0],d[1],1)};
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new System.IO.InvalidDataException("Task root assets EOF");
        }
        output=new System.IO.BinaryWriter(System.IO.File.Create(target));output.Write(System.Text.Encoding.ASCII.GetBytes("HWEWTRR1"));output.Write(1);output.Write(122);
    }
    /// <summary>
    /// Binds the last active slot of each channel to clip index at start time 0, with speed
    /// Rate*LastDelta, then samples all sources. Each channel must already have an active slot, or
    /// indexing Count-1 fails.
    /// </summary>
    public void BindWarm(OriginalTaskAnimationClock scene,int index){for(int c=0;c<2;c++){var z=scene.Channels[c];int slot=z.Pool.Active[z.Pool.Active.Count-1];roots[c].Bind(slot,clips[index],0,F(z.Rate*z.LastDelta));}Source(scene);}
    private readonly OriginalRootMotion motion=new OriginalRootMotion();
    private UnityEngine.Matrix4x4 current=UnityEngine.Matrix4x4.identity;
    /// <summary>
    /// Only events whose first argument is 2 are handled. args[4] is read in hundredths, so 150
    /// binds at 1.5, and args[1] is then reported to the motion accumulator with the current
    /// Selector.
    /// </summary>
    public void OnAnimation(OriginalTaskAnimationClock scene,int tag,uint[] args){if(args[0]!=2)return;int c=OriginalTaskAnimationClock.Channel(tag);var z=scene.Channels[c];int slot=z.Pool.Active[z.Pool.Active.Count-1];roots[c].Bind(slot,clips[z.Clocks[slot].Clip],F((int)args[4]*.01f),F(z.Rate*z.LastDelta));motion.OnSourcePoseBound(args[1],3251580306u,tag,Selector);}
    /// <summary>
    /// Only bound clocks (Clip &gt;= 0) are sampled; unbound slots keep their previous state.
    /// </summary>
    public void Source(OriginalTaskAnimationClock scene){for(int c=0;c<2;c++)for(int s=0;s<2;s++){var z=scene.Channels[c].Clocks[s];if(z.Clip>=0)roots[c].Sample(s,clips[z.Clip],z.Time);}}
    /// <summary>
    /// Motion advances from the selected channel's active root, and current takes the accumulator's
    /// Previous afterwards.
    /// </summary>
    public void AdvanceSlot(OriginalTaskAnimationClock scene,bool pause){paused=pause;motion.Advance(roots[Selector].Active(scene.Channels[Selector]),pause);current=motion.Previous;}
    /// <summary>
    /// Requires exactly two arguments with the first equal to 9. Switching channel resets
    /// motion.Previous to the new channel's active root, so accumulation continues from that root,
    /// and the result is always 0.
    /// </summary>
    public uint Select(OriginalTaskAnimationClock scene,uint[] a){if(a.Length!=2||a[0]!=9)throw new System.IO.InvalidDataException("Root selector arguments");int s=OriginalTaskAnimationClock.Channel((int)a[1]);if(s!=Selector){Selector=s;motion.Previous=roots[s].Active(scene.Channels[s]);}return 0;}
    /// <summary>
    /// Writes the sixteen entries in row order, as m[row, column].
    /// </summary>
    private void Matrix(UnityEngine.Matrix4x4 m){for(int y=0;y<4;y++)for(int x=0;x<4;x++)output.Write(m[y,x]);}
    /// <summary>
    /// Each record holds the index and phase, then for every channel and source a bound flag, three
    /// matrices and seven offset floats (rotation xyzw, translation xyz). After that come the two
    /// active matrices, Selector, paused, and the previous, current and delta matrices.
    /// </summary>
    public void Write(int index,int phase,OriginalTaskAnimationClock scene){output.Write(index);output.Write(phase);for(int c=0;c<2;c++)for(int s=0;s<2;s++){output.Write(scene.Channels[c].Clocks[s].Clip>=0);var z=roots[c].States[s];Matrix(z.Current);Matrix(z.Previous);Matrix(z.Baseline);foreach(float f in new[]{z.OffsetRotation.x,z.OffsetRotation.y,z.OffsetRotation.z,z.OffsetRotation.w,z.OffsetTranslation.x,z.OffsetTranslation.y,z.OffsetTranslation.z})output.Write(f);}for(int c=0;c<2;c++)Matrix(roots[c].Active(scene.Channels[c]));output.Write(Selector);output.Write(paused);Matrix(motion.Previous);Matrix(current);Matrix(motion.Delta);}
    public void Dispose(){output.Dispose();}
}
}
