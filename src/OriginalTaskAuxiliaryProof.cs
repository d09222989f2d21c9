/*
 * Replays binary record files through task-VM, animation and aim math, and writes binary results
 * that can be compared value by value. Every Run method checks an eight-byte ASCII tag and a
 * version. It then writes its own tag, version 1 and record count, and throws if input bytes
 * remain after the last record. The aim helpers pass each intermediate through F so it is stored
 * as a 32-bit float, and the correction and reference builders reuse SinCos and
 * OriginalBodyMatrixMath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
/// <summary>
/// Drives the full replay: a warm-up phase on the animation clock, then per-step VM execution whose
/// world calls are routed to the aim scene, part channels, root observer, clock or recorded values.
/// </summary>
public static class OriginalTaskAuxiliaryProof {
    /// <summary>
    /// Writes the globals, then each line's fields and frame bytes, all without counts, so a reader
    /// must already know how many globals and lines there are.
    /// </summary>
    private static void VMState(BinaryWriter w, OriginalMscTasks vm) {
        foreach(int c in vm.Globals)w.Write(c);
        foreach(OriginalMscTaskLine e in vm.Lines){w.Write(e.State);w.Write(e.Permanent);w.Write(e.Rate);w.Write(e.Previous);w.Write(e.Time);w.Write(e.Frame.Bytes());}
    }
    private static void AnimationState(BinaryWriter w, OriginalTaskAnimationClock scene) {
        // Per channel, the active and free index lists carry a count prefix but the pool states
        // and clocks do not, so their lengths must be fixed on the reading side. Each ease state
        // is six floats followed by its kind.
        foreach(OriginalClockController c in scene.Channels) { w.Write(c.Rate); w.Write(c.BlendRate); w.Write(c.LastDelta); w.Write(c.PreviousFrame); w.Write(c.BindingFlag); w.Write(c.Pool.Active.Count); foreach(int i in c.Pool.Active)w.Write(i); w.Write(c.Pool.Free.Count); foreach(int i in c.Pool.Free)w.Write(i); foreach(OriginalEaseState e in c.Pool.States) { foreach(float f in new[]{e.Start,e.End,e.Value,e.Elapsed,e.Duration,e.Progress})w.Write(f); w.Write(e.Kind);} foreach(OriginalAnimationClock k in c.Clocks) { w.Write(k.Time); w.Write(k.Duration); w.Write(k.Loop); } }
        // Mask state comes after all channels, and its states and published values are likewise
        // written without counts.
        w.Write(scene.Mask.CurrentMask); w.Write(scene.Mask.Fading); w.Write(scene.Mask.SuppressPublication); foreach(OriginalEaseState e in scene.Mask.States){foreach(float f in new[]{e.Start,e.End,e.Value,e.Elapsed,e.Duration,e.Progress})w.Write(f);w.Write(e.Kind);} foreach(float f in scene.Mask.Published)w.Write(f);
    }
    /// <summary>
    /// Returns the number of replay steps written; the observers, aim scene and streams are
    /// disposed even when a format check throws.
    /// </summary>
    public static int Run(string input, string output, string assets, string rootOutput, string poseAssets, string poseOutput) {
        // The aim scene reads auxiliary_assets.bin next to assets and writes
        // auxiliary_readback.bin next to rootOutput, with tolerance 1e-06.
        using(OriginalTaskVelocityObserver rootObserver = new OriginalTaskVelocityObserver(assets, rootOutput))
        using(OriginalSceneAuxiliaryAim auxiliary = new OriginalSceneAuxiliaryAim(Path.Combine(Path.GetDirectoryName(assets), "auxiliary_assets.bin"), Path.Combine(Path.GetDirectoryName(rootOutput), "auxiliary_readback.bin"), 1e-06f))
        using(OriginalTaskPoseObserver poseObserver = new OriginalTaskPoseObserver(poseAssets, poseOutput))
        using(BinaryReader r = new BinaryReader(File.OpenRead(input))) using(BinaryWriter w = new BinaryWriter(File.Create(output))) {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWLAC1"||r.ReadInt32()!=2)throw new InvalidDataException("Live animation clock input");
            int n=r.ReadInt32(); OriginalMscProgram p=new OriginalMscProgram(r.ReadBytes(n));
            float[] t=new float[5]; for(int i=0;i<5;i++)t[i]=r.ReadSingle();
            int m=r.ReadInt32(); uint[] sids=new uint[m]; float[] dur=new float[m];
            // Each animation entry must carry the fixed header word and versions 1 and 2. Unit 2
            // keeps the duration, unit 1 divides it by 60 (30 becomes 0.5), and any other unit
            // throws; the unsigned short after the unit is read and dropped.
            for(int i=0;i<m;i++){ sids[i]=r.ReadUInt32(); if(r.ReadUInt32()!=0x414E494D || r.ReadUInt16()!=1 || r.ReadUInt16()!=2)throw new InvalidDataException("Original MINA header"); float d=r.ReadSingle(); short u=r.ReadInt16(); r.ReadUInt16(); dur[i]=u==2?d:u==1?d/60f:throw new InvalidDataException("MINA duration unit"); }
            OriginalTaskAnimationClock clock=new OriginalTaskAnimationClock(t,sids,dur);
            OriginalScenePartChannels parts=new OriginalScenePartChannels(t[0]);
            int upper=r.ReadInt32();
            clock.BindWarm(upper);
            rootObserver.BindWarm(clock,upper);
            int q=r.ReadInt32();
            // Warm-up frames: an optional seven-word call issued as task 2, then a time step for
            // clock and parts; the observer re-reads the clock, advances its slot with the flag
            // set only on frames 5 and 6, and writes one warm record.
            for(int i=0;i<q;i++) {
                if(r.ReadBoolean()) { uint[] a=new uint[7]; for(int j=0;j<7;j++)a[j]=r.ReadUInt32(); clock.Syscall(2,a); rootObserver.OnAnimation(clock,2,a); }
                float d=r.ReadSingle();
                clock.Advance(d);
                parts.Advance(d);
                rootObserver.Source(clock);
                rootObserver.AdvanceSlot(clock,i==5 || i==6);
                rootObserver.WriteWarm(i);
            }
            // The VM exists only after warm-up, so warm-up calls reach the clock directly and
            // never pass through the VM.
            OriginalMscTasks vm=new OriginalMscTasks(p,9);
            int count=r.ReadInt32(); w.Write(Encoding.ASCII.GetBytes("HWEWLPR1")); w.Write(1); w.Write(count);
            for(int step=0;step<count;step++) {
                bool advance=r.ReadBoolean(); float wall=r.ReadSingle();
                // The wall time is read even when advance is false, because the second aim advance
                // below uses it.
                if(advance) { clock.Advance(wall); parts.Advance(wall); auxiliary.Advance(wall); }
                // Binding records are three ints and a counted argument list, all applied before
                // this step's VM run.
                for(int c=r.ReadInt32();c-->0;) { int above=r.ReadInt32(), a=r.ReadInt32(), argCount=r.ReadInt32(); uint[] arg=new uint[argCount]; for(int i=0;i<argCount;i++)arg[i]=r.ReadUInt32(); vm.Bind(above,(uint)a,arg); }
                int codeCount=r.ReadInt32(); int[] codes=new int[codeCount]; for(int i=0;i<codeCount;i++)codes[i]=r.ReadInt32();
                // Recorded return values for world calls that no handler claims, consumed in order
                // through cursor.
                int returns=r.ReadInt32(); uint[] items=new uint[returns]; for(int i=0;i<returns;i++)items[i]=r.ReadUInt32();
                int cursor=0; List<uint[]> callbacks=new List<uint[]>();
                // The dispatch order decides ownership: the aim scene, then parts, then call 70
                // with first argument 9 to Select, then call 70 with 0, 3, 4 or 14 to
                // VelocityCommand, then the clock (which also notifies the observer with the
                // current task), and only then a recorded value. Running out of recorded values
                // throws with the step and the call id.
                vm.WorldSyscall=(sid,arg) => { if(auxiliary.Handles(sid,arg)) return auxiliary.Syscall(arg); if(parts.Handles(sid,arg)) return parts.Syscall(arg); if(sid==70 && arg.Length!=0 && arg[0]==9u) return rootObserver.Select(clock,arg); if(sid==70 && arg.Length!=0 && (arg[0]==0u || arg[0]==3u || arg[0]==4u || arg[0]==14u)) return rootObserver.VelocityCommand(arg); if(clock.Handles(sid,arg)) { uint value=clock.Syscall(vm.CurrentTask,arg); rootObserver.OnAnimation(clock,vm.CurrentTask,arg); return value; } if(cursor>=items.Length) throw new InvalidDataException("World SYS exhausted step=" + step + " sid=" + sid); return items[cursor++]; };
                // Each observed call is logged as call id, current task, returned value and then
                // its arguments, so a two-argument call gives five words.
                vm.ObserveSyscall=(sys,args,value) => { uint[] x=new uint[args.Length+3]; x[0]=(uint)sys;x[1]=(uint)vm.CurrentTask;x[2]=value;Array.Copy(args,0,x,3,args.Length);callbacks.Add(x); };
                // Phase 0 snapshots and the full state written next are taken before vm.Step;
                // phase 1 is taken after it.
                rootObserver.Write(step,0,clock);
                auxiliary.Write(step,0);
                w.Write(step); VMState(w,vm); AnimationState(w,clock); parts.Write(w);
                vm.Step(codes);
                rootObserver.Write(step,1,clock);
                auxiliary.Write(step,1);
                // From step 3 on, the aim scene advances by wall a second time whether or not
                // advance was set, and phases 2 and 3 plus the pose observation surround one more
                // slot advance.
                if(step>=3) {
                    auxiliary.Advance(wall);
                    rootObserver.Source(clock);
                    rootObserver.Write(step,2,clock);
                    auxiliary.Write(step,2);
                    poseObserver.Observe(step,clock,parts);
                    rootObserver.AdvanceSlot(clock,false);
                    rootObserver.Write(step,3,clock);
                    auxiliary.Write(step,3);
                }
                // Every recorded value must be used within its own step; leftovers make the replay
                // fail.
                if(cursor!=items.Length) throw new InvalidDataException("World SYS unconsumed step="+step);
                // The post-step state is followed by the current task and the callback log, with
                // each entry length-prefixed.
                VMState(w,vm); AnimationState(w,clock); parts.Write(w); w.Write(vm.CurrentTask); w.Write(callbacks.Count); foreach(uint[] x in callbacks) { w.Write(x.Length); foreach(uint z in x)w.Write(z); }
                w.Write(vm.Trace.Count); foreach(uint z in vm.Trace)w.Write(z);
            }
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Live animation EOF");
            return count;
        }
    }
}

/// <summary>
/// For each case, builds a pool from an int and the shared epsilon and applies bind (0), advance
/// (1), fade (2) or freeze (3). After every operation it writes the result (1 or 0 for bind, -1
/// otherwise) and the pool state.
/// </summary>
public static class OriginalAuxiliaryBoundaryProof {
    public static void Run(string input,string output){
        using(BinaryReader r=new BinaryReader(File.OpenRead(input))) using(BinaryWriter w=new BinaryWriter(File.Create(output))) {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWABX1"||r.ReadInt32()!=1)throw new InvalidDataException("Auxiliary boundaries");
            float epsilon=r.ReadSingle(); int count=r.ReadInt32(); w.Write(Encoding.ASCII.GetBytes("HWEWABR1")); w.Write(1); w.Write(count);
            for(int i=0;i<count;i++){
                OriginalAuxiliaryAimPool p=new OriginalAuxiliaryAimPool(r.ReadInt32(),epsilon);
                int ops=r.ReadInt32(); w.Write(ops);
                for(int op=0;op<ops;op++){
                    int kind=r.ReadInt32(), result=-1;
                    switch(kind){
                        // Fields are read in argument order because C# evaluates call arguments
                        // left to right.
                        case 0: result=p.Bind(r.ReadUInt32(),r.ReadUInt32(),r.ReadSingle(),r.ReadInt32(),r.ReadSingle(),r.ReadInt32())?1:0; break;
                        case 1: p.Advance(r.ReadSingle()); break;
                        case 2: p.Fade(r.ReadUInt32(),r.ReadUInt32(),r.ReadSingle(),r.ReadInt32(),r.ReadUInt32(),r.ReadBoolean()); break;
                        case 3: p.Freeze(r.ReadUInt32(),r.ReadUInt32(),r.ReadUInt32(),r.ReadBoolean(),r.ReadBoolean()); break;
                        default: throw new InvalidDataException("Auxiliary boundary operation");
                    }
                    w.Write(result); p.Write(w);
                }
            }
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Auxiliary boundary EOF");
        }
    }
}

/// <summary>
/// Passes counted argument arrays straight to the aim scene's Syscall with no readback path,
/// writing each return value followed by the pool state.
/// </summary>
public static class OriginalAuxiliarySyscallProof {
    public static void Run(string input,string asset,string output){
        using(OriginalSceneAuxiliaryAim scene=new OriginalSceneAuxiliaryAim(asset,null,1e-06f)) using(BinaryReader r=new BinaryReader(File.OpenRead(input))) using(BinaryWriter w=new BinaryWriter(File.Create(output))) {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWASX1"||r.ReadInt32()!=1)throw new InvalidDataException("Auxiliary syscall boundaries");
            int count=r.ReadInt32(); w.Write(Encoding.ASCII.GetBytes("HWEWASR1")); w.Write(1); w.Write(count);
            for(int i=0;i<count;i++){uint[] a=new uint[r.ReadInt32()];for(int j=0;j<a.Length;j++)a[j]=r.ReadUInt32();w.Write(scene.Syscall(a));scene.Pool.Write(w);} if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Auxiliary syscall boundary EOF");
        }
    }
}

public static class OriginalAuxiliaryAngles {
    private const float Pi=3.14159265f, TwoPi=6.28318548f, HalfPi=1.57079637f;
    /// <summary>
    /// Round-trips the value through its four raw bytes so it is held as a stored 32-bit float;
    /// every intermediate passes through this, so dropping a call can change the last bits.
    /// </summary>
    private static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
    public static void SinCos(float angle,out float sine,out float cosine) {
        // Rounds angle/2π to the nearest whole turn, with halves going away from zero, because the
        // int cast truncates: 7 gives 1.614 → 1, and -3 gives -0.977 → 0.
        int quotient=(int)F(F(angle*0.15915494f)+(angle>=0f?0.5f:-0.5f));
        float a=F(angle-F(quotient*TwoPi)); float sa=1f;
        // Folds a into [-π/2, π/2]. Since sin(π−a) equals sin a, only the cosine's sign flips
        // through sa; for -3, a becomes -0.1416 and the cosine comes out negative.
        if(a>HalfPi){a=F(Pi-a);sa=-1f;} else if(a<-HalfPi){a=F(-Pi-a);sa=-1f;}
        float q=F(a*a);
        // Both are polynomials in a², evaluated by Horner steps: the sine chain is multiplied by a
        // at the end, and the cosine chain by sa.
        float cc=F(q*2.6051615E-07f);
        float s=F(2.7525562E-06f-F(q*2.3889859E-08f));
        s=F(F(s*q)-0.00019840874f); s=F(F(s*q)+0.008333331f); s=F(F(s*q)-0.16666667f); s=F(F(s*q)+1f); sine=F(s*a);
        cc=F(2.4760495E-05f-cc);
        cc=F(F(cc*q)-0.0013888378f); cc=F(F(cc*q)+0.041666638f); cc=F(F(cc*q)-0.5f); cc=F(F(cc*q)+1f); cosine=F(cc*sa);
    }
    /// <summary>
    /// C#'s % keeps the dividend's sign, so the remainder lies in (−2π, 2π) and shifting by ±π
    /// lands it in [−π, π): 4 maps to −2.283 and −4 to 2.283.
    /// </summary>
    private static float Wrap(float angle){float a=F(F(angle+Pi)%TwoPi); return F(a+(a<0?Pi:-Pi));}
    private static float Clamp(float value,float low,float high){return value<low?low:Math.Min(high,value);}
    /// <summary>
    /// Returns an updated copy of the 52-float record and leaves the input array unchanged.
    /// </summary>
    public static float[] Update(float[] before,Vector4 direction,float weight) {
        if(before.Length!=52)throw new InvalidDataException("Auxiliary angle record"); var r=(float[])before.Clone();
        // The two flags are the first two bytes of slot 42's bit pattern, not its numeric value; a
        // nonzero flag leaves the matching angle unchanged.
        float p=r[31],v=r[37]; byte[] b=BitConverter.GetBytes(r[42]); bool sp=b[0]!=0, sv=b[1]!=0;
        // SinCos of the negated heading puts the sine in c and the cosine in s, so d is the
        // direction's horizontal length along the heading. Slot 31 moves toward the target
        // atan2(−y, d) by the difference times slot 35, limited to ±slot 34.
        if(!sp) { SinCos(-F((float)Math.Atan2(direction.x,direction.z)),out float c,out float s); float d=F(F(F(-c*direction.x)+0f)+F(s*direction.z)); float a=F(F(Wrap(F((float)Math.Atan2(-direction.y,d)))-p)*r[35]); r[31]=F(p+Clamp(a,-r[34],r[34])); }
        // If the wrapped heading is π or more away from v, the step is zero. For example, v=0,
        // a=0.5, slot 41 = 0.5 and slot 40 = 0.1 give a step of 0.1, while v=−3, a=3 gives 0.
        if(!sv) { float a=Wrap(F((float)Math.Atan2(direction.x,direction.z))); float delta=F(F((Math.Abs(F(a-v))<Pi?a:v)-v)*r[41]); r[37]=F(v+Clamp(delta,-r[40],r[40])); }
        // Slot 30 is the weighted slot 31 clamped to [slot 33, slot 32]; slot 36 is the weighted
        // slot 37 clamped to [slot 39, slot 38].
        r[30]=Clamp(F(weight*r[31]),r[33],r[32]); r[36]=Clamp(F(weight*r[37]),r[39],r[38]);
        // When slot 49 exceeds slot 48 by at least 1e-06, the outputs blend toward slots 43 and
        // 44, with slot 47 as the share kept: 0.4 with share 0.25 and target 0.8 gives 0.7.
        if(F(r[49]-r[48])>=1e-06f) { float f=r[47],i=F(1f-f); r[30]=F(F(r[30]*f)+F(i*r[43])); r[36]=F(F(r[36]*f)+F(i*r[44])); }
        return r;
    }
}

/// <summary>
/// With carry set, each record after the first takes slots 30, 31, 36 and 37 from the previous
/// output, so those angles evolve across records. Each record is 52 floats, a four-float direction
/// and a weight; the output is the 52 updated floats.
/// </summary>
public static class OriginalAuxiliaryAngleProof {
    public static void Run(string input,string output){
        using(BinaryReader r=new BinaryReader(File.OpenRead(input))) using(BinaryWriter w=new BinaryWriter(File.Create(output))) {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWAAX1"||r.ReadInt32()!=1)throw new InvalidDataException("Auxiliary angle input");
            int count=r.ReadInt32(); bool carry=r.ReadBoolean(); float[] previous=null; w.Write(Encoding.ASCII.GetBytes("HWEWAAR1")); w.Write(1); w.Write(count);
            for(int i=0;i<count;i++){var x=new float[52];for(int j=0;j<52;j++)x[j]=r.ReadSingle();if(carry&&previous!=null)foreach(int j in new[]{30,31,36,37})x[j]=previous[j];var d=new Vector4(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());var o=OriginalAuxiliaryAngles.Update(x,d,r.ReadSingle());foreach(float f in previous=o)w.Write(f);}
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Auxiliary angle EOF");
        }
    }
}

public static class OriginalAuxiliaryCorrection {
    private static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
    /// <summary>
    /// Transposes the 3×3 block and sets the translation to −Rᵀt, summing y, x, then z. The result
    /// is an inverse only when that block is orthonormal.
    /// </summary>
    private static Matrix4x4 BasisTranspose(Matrix4x4 m) {
        Matrix4x4 r=Matrix4x4.identity;
        for(int row=0;row<3;row++)for(int col=0;col<3;col++)r[row,col]=m[col,row];
        for(int row=0;row<3;row++)r[row,3]=-F(F(F(r[row,1]*m[1,3])+F(r[row,0]*m[0,3]))+F(r[row,2]*m[2,3]));
        return r;
    }
    public static Matrix4x4 Build(float pitch,float yaw,Matrix4x4 reference,Vector4 pivot) {
        OriginalAuxiliaryAngles.SinCos(F(pitch*0.5f),out float sx,out float cx);
        OriginalAuxiliaryAngles.SinCos(F(yaw*0.5f),out float sy,out float cy);
        // The half angles form the yaw quaternion about Y times the pitch quaternion about X, so
        // pitch is applied to a vector first.
        var q=new Quaternion(F(sx*cy),F(cx*sy),F(-sx*sy),F(cx*cy));
        Matrix4x4 rot=OriginalBodyMatrixMath.TRS(Vector3.zero,q,Vector3.one);
        Matrix4x4 pre=Matrix4x4.identity; pre[0,3]=pivot.x; pre[1,3]=pivot.y; pre[2,3]=pivot.z;
        // pre·reference·rot·inverse(reference) expresses the rotation in the reference's axes and
        // then applies the pivot translation.
        Matrix4x4 m=OriginalBodyMatrixMath.Multiply(pre,reference); m=OriginalBodyMatrixMath.Multiply(m,rot); m=OriginalBodyMatrixMath.Multiply(m,BasisTranspose(reference));
        // Subtracting the 3×3 block times the pivot is the same as right-multiplying by a
        // translation of −pivot, so the pivot point stays fixed; pivot.w is unused.
        for(int row=0;row<3;row++) m[row,3]=F(m[row,3]-F(F(F(m[row,1]*pivot.y)+F(m[row,0]*pivot.x))+F(m[row,2]*pivot.z)));
        return m;
    }
}

/// <summary>
/// Per record, reads pitch, yaw, a row-major reference, a four-float pivot and a world matrix, and
/// writes the local correction and world × local, both row-major.
/// </summary>
public static class OriginalAuxiliaryCorrectionProof {
    private static Matrix4x4 Matrix(BinaryReader r){Matrix4x4 m=new Matrix4x4();for(int row=0;row<4;row++)for(int col=0;col<4;col++)m[row,col]=r.ReadSingle();return m;}
    private static void Write(BinaryWriter w,Matrix4x4 m){for(int row=0;row<4;row++)for(int col=0;col<4;col++)w.Write(m[row,col]);}
    public static void Run(string input,string output){
        using(BinaryReader r=new BinaryReader(File.OpenRead(input))) using(BinaryWriter w=new BinaryWriter(File.Create(output))) {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWAMX1"||r.ReadInt32()!=1)throw new InvalidDataException("Auxiliary matrix input");
            int count=r.ReadInt32(); w.Write(Encoding.ASCII.GetBytes("HWEWAMR1")); w.Write(1); w.Write(count);
            for(int i=0;i<count;i++){float pitch=r.ReadSingle(),yaw=r.ReadSingle();Matrix4x4 reference=Matrix(r);Vector4 pivot=new Vector4(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());Matrix4x4 world=Matrix(r);Matrix4x4 local=OriginalAuxiliaryCorrection.Build(pitch,yaw,reference,pivot);Write(w,local);Write(w,OriginalBodyMatrixMath.Multiply(world,local));}
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Auxiliary matrix EOF");
        }
    }
}

/// <summary>
/// Combines the rotation parts of parentCorrection × boneWorld and rootWorld, then removes the
/// scale from each column.
/// </summary>
public static class OriginalAuxiliaryReference {
    private static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
    /// <summary>
    /// Matrix4x4 is a struct, so zeroing the translation and the bottom row here does not alter the
    /// caller's matrix.
    /// </summary>
    private static Matrix4x4 Rotation(Matrix4x4 m){for(int i=0;i<3;i++){m[i,3]=0f;m[3,i]=0f;}m[3,3]=1f;return m;}
    public static Matrix4x4 Build(int mode,Matrix4x4 parentCorrection,Matrix4x4 boneWorld,Matrix4x4 rootWorld) {
        if(mode!=1)throw new InvalidDataException("Auxiliary reference mode not ported");
        Matrix4x4 m=OriginalBodyMatrixMath.Multiply(Rotation(OriginalBodyMatrixMath.Multiply(parentCorrection,boneWorld)),Rotation(rootWorld));
        float[] scale=new float[3];
        // Column lengths are summed as (x²+z²)+(y²+w²), and the w term is zero because both
        // factors end in the row 0,0,0,1. A column (0,3,4) has length 5 and becomes (0,0.6,0.8).
        for(int c=0;c<3;c++){float n=F(F(F(m[0,c]*m[0,c])+F(m[2,c]*m[2,c]))+F(F(m[1,c]*m[1,c])+F(m[3,c]*m[3,c])));scale[c]=(float)Math.Sqrt(n);}
        // If the product of the three scales is nearly zero, identity is returned instead of
        // dividing.
        if(Math.Abs(F(F(scale[0]*scale[1])*scale[2]))<1e-06f)return Matrix4x4.identity;
        for(int c=0;c<3;c++)if(scale[c]!=0f)for(int row=0;row<3;row++)m[row,c]=F(m[row,c]/scale[c]);
        return m;
    }
}

/// <summary>
/// Reads three row-major matrices per record, builds the mode 1 reference and writes it row-major.
/// </summary>
public static class OriginalAuxiliaryReferenceProof {
    private static Matrix4x4 Matrix(BinaryReader r){Matrix4x4 m=new Matrix4x4();for(int y=0;y<4;y++)for(int x=0;x<4;x++)m[y,x]=r.ReadSingle();return m;}
    public static void Run(string input,string output){
        using(BinaryReader r=new BinaryReader(File.OpenRead(input))) using(BinaryWriter w=new BinaryWriter(File.Create(output))) {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWARX1"||r.ReadInt32()!=1)throw new InvalidDataException("Auxiliary reference input");
            int count=r.ReadInt32(); w.Write(Encoding.ASCII.GetBytes("HWEWARR1")); w.Write(1); w.Write(count);
            for(int i=0;i<count;i++){Matrix4x4 a=Matrix(r),b=Matrix(r),c=Matrix(r);Matrix4x4 x=OriginalAuxiliaryReference.Build(1,a,b,c);for(int y=0;y<4;y++)for(int col=0;col<4;col++)w.Write(x[y,col]);}
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Auxiliary reference EOF");
        }
    }
}
}
