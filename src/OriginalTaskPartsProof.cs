/*
 * Replays a recorded binary session against a task interpreter and writes the interpreter and
 * clock state before and after every step. Run checks the input header, loads the program bytes,
 * five dependency floats and a list of clip keys with durations, then builds the animation clock
 * and part channels and warms them with recorded scene steps. During each replayed step, world
 * syscalls go first to the part channels, then to the clock, and any others are answered from that
 * step's recorded return values in order. VMState and AnimationState write fields in a fixed order
 * with few counts, so the reader of the output must follow the same layout.
 */
namespace EvsaVel.Stage3Preview {
public static class OriginalTaskPartsProof {
    /// <summary>
    /// Writes every global, then each line's fields and frame bytes; no counts are written, so the
    /// reader must already know how many globals and lines there are.
    /// </summary>
    private static void VMState(System.IO.BinaryWriter w, OriginalMscTasks vm){foreach(int c in vm.Globals)w.Write(c);foreach(var e in vm.Lines){w.Write(e.State);w.Write(e.Permanent);w.Write(e.Rate);w.Write(e.Previous);w.Write(e.Time);w.Write(e.Frame.Bytes());}}
    /// <summary>
    /// Only the pool's active and free lists get a count prefix; states, clocks, mask states and
    /// published values are written bare, so their lengths must match what the reader expects.
    /// </summary>
    private static void AnimationState(System.IO.BinaryWriter w,OriginalTaskAnimationClock scene){foreach(var c in scene.Channels){w.Write(c.Rate);w.Write(c.BlendRate);w.Write(c.LastDelta);w.Write(c.PreviousFrame);w.Write(c.BindingFlag);w.Write(c.Pool.Active.Count);foreach(var x in c.Pool.Active)w.Write(x);w.Write(c.Pool.Free.Count);foreach(var x in c.Pool.Free)w.Write(x);foreach(var s in c.Pool.States){foreach(float f in new[]{s.Start,s.End,s.Value,s.Elapsed,s.Duration,s.Progress})w.Write(f);w.Write(s.Kind);}foreach(var p in c.Clocks){w.Write(p.Time);w.Write(p.Duration);w.Write(p.Loop);}}w.Write(scene.Mask.CurrentMask);w.Write(scene.Mask.Fading);w.Write(scene.Mask.SuppressPublication);foreach(var s in scene.Mask.States){foreach(float f in new[]{s.Start,s.End,s.Value,s.Elapsed,s.Duration,s.Progress})w.Write(f);w.Write(s.Kind);}foreach(float f in scene.Mask.Published)w.Write(f);}
    public static int Run(string input,string output){using(var r=new System.IO.BinaryReader(System.IO.File.OpenRead(input)))
            using(var w=new System.IO.BinaryWriter(System.IO.File.Create(output))){
            // Input must start with the eight-byte ASCII tag and version 2, otherwise it is
            // rejected before any record is written.
            if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWLAC1"||r.ReadInt32()!=2)throw new System.IO.InvalidDataException("Live animation clock input");
            int bytes=r.ReadInt32();var p=new OriginalMscProgram(r.ReadBytes(bytes));
            var dependencies=new float[5];for(int i=0;i<5;i++)dependencies[i]=r.ReadSingle();int count=r.ReadInt32();var keys=new uint[count];var durations=new float[count];
            // Each clip entry must carry the MINA header with both fixed 16-bit values. Unit 2
            // keeps the duration as read, and unit 1 divides it by 60, so 30 becomes 0.5; any
            // other unit throws. The 16-bit field after the unit is read and discarded.
            for(int i=0;i<count;i++){keys[i]=r.ReadUInt32();if(r.ReadUInt32()!=0x414E494Du||r.ReadUInt16()!=1||r.ReadUInt16()!=2)throw new System.IO.InvalidDataException("Original MINA header");float value=r.ReadSingle();int unit=r.ReadInt16();r.ReadUInt16();durations[i]=unit==2?value:unit==1?value/60f:throw new System.IO.InvalidDataException("MINA duration unit");}
            var scene=new OriginalTaskAnimationClock(dependencies,keys,durations);var parts=new OriginalScenePartChannels(dependencies[0]);int warm=r.ReadInt32();scene.BindWarm(warm);
            int sceneSteps=r.ReadInt32();
            // A flagged warm-up step passes seven recorded words to the clock as a syscall for
            // task 2. Clock and part channels then advance by the same delta so they stay in step.
            for(int i=0;i<sceneSteps;i++){if(r.ReadBoolean()){var a=new uint[7];for(int j=0;j<7;j++)a[j]=r.ReadUInt32();scene.Syscall(2,a);}var d=r.ReadSingle();scene.Advance(d);parts.Advance(d);}
            // count is reused here for the number of replayed steps, which is also written into
            // the output header.
            var vm=new OriginalMscTasks(p,9);count=r.ReadInt32();
            w.Write(System.Text.Encoding.ASCII.GetBytes("HWEWLPR1"));w.Write(1);w.Write(count);
            for(int step=0;step<count;step++){
                bool advance=r.ReadBoolean();float delta=r.ReadSingle();if(advance){scene.Advance(delta);parts.Advance(delta);}
                int binds=r.ReadInt32();for(int b=0;b<binds;b++){int slot=r.ReadInt32();uint key=r.ReadUInt32();int len=r.ReadInt32();var args=new uint[len];for(int j=0;j<len;j++)args[j]=r.ReadUInt32();vm.Bind(slot,key,args);}
                int returnCount=r.ReadInt32();var ids=new int[returnCount];for(int j=0;j<returnCount;j++)ids[j]=r.ReadInt32();
                int syscallCount=r.ReadInt32();var returns=new uint[syscallCount];for(int j=0;j<syscallCount;j++)returns[j]=r.ReadUInt32();
                int cursor=0;var callbacks=new System.Collections.Generic.List<uint[]>();
                // The handler is rebuilt every step, so it captures only this step's returns and
                // cursor. Syscalls claimed by the parts or the clock never consume a recorded
                // return, and running past the recorded values throws with the step and sid.
                vm.WorldSyscall=(sid,a)=>{if(parts.Handles(sid,a))return parts.Syscall(a);if(scene.Handles(sid,a))return scene.Syscall(vm.CurrentTask,a);if(cursor>=returns.Length)throw new System.IO.InvalidDataException("World SYS exhausted step="+step+" sid="+sid);return returns[cursor++];};
                // Each observed call is stored as sid, current task and returned value, followed
                // by a copy of the arguments.
                vm.ObserveSyscall=(sid,a,value)=>{var c=new uint[a.Length+3];c[0]=(uint)sid;c[1]=(uint)vm.CurrentTask;c[2]=value;System.Array.Copy(a,0,c,3,a.Length);callbacks.Add(c);};
                w.Write(step);VMState(w,vm);AnimationState(w,scene);parts.Write(w);
                vm.Step(ids);
                // Every recorded return must be used, so a step that issued fewer unclaimed
                // syscalls than were recorded fails here.
                if(cursor!=returns.Length)throw new System.IO.InvalidDataException("World SYS unconsumed step="+step);
                VMState(w,vm);AnimationState(w,scene);parts.Write(w);w.Write(vm.CurrentTask);
                w.Write(callbacks.Count);foreach(var e in callbacks){w.Write(e.Length);foreach(uint g in e)w.Write(g);}
                w.Write(vm.Trace.Count);foreach(uint id in vm.Trace)w.Write(id);
            }
            // Trailing bytes after the last step make the whole input invalid.
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new System.IO.InvalidDataException("Live animation EOF");return count;}}
}
}
