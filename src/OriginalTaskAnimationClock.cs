/*
 * Serves body-animation syscalls for two task channels and a 78-bone mask, and replays a script
 * task machine against them in a proof runner. Syscalls from task 2 act on channel 0 and from task
 * 3 on channel 1. They bind clips, change rate, select or fade the mask, and answer finished,
 * frame-gate and time queries from the channel's newest active clock. Advance steps the mask
 * before both channels. The runner warms the scene with pre-roll binds and advances, then routes
 * animation syscalls to the scene and all others to scripted return values, writing state before
 * and after each step.
 */
using System;using System.Collections.Generic;using System.IO;using System.Text;
namespace EvsaVel.Stage3Preview{
 public sealed class OriginalTaskAnimationClock{
  public readonly OriginalClockController[] Channels;public readonly Dictionary<uint,int> Clips=new Dictionary<uint,int>();
  public readonly OriginalBoneMaskController Mask;public readonly float[] Durations;
  static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
  /// <summary>
  /// Gives int.MinValue for NaN or for values outside the int range instead of relying on an
  /// unchecked cast.
  /// </summary>
  static int Truncate(float v){return float.IsNaN(v)||v>=2147483648f||v<-2147483648f?int.MinValue:(int)v;}
  public OriginalTaskAnimationClock(float[] constants,uint[] keys,float[] durations){Durations=durations;
   for(int i=0;i<keys.Length;i++)Clips.Add(keys[i],i);
   Channels=new[]{new OriginalClockController(2,constants),new OriginalClockController(2,constants)};
   foreach(OriginalClockController c in Channels)c.LastDelta=0;
   // Mask key 1 covers every bone and is the only key registered, so any other key passed to
   // Select throws.
   Mask=new OriginalBoneMaskController(78,constants[0]);int[] all=new int[78];for(int i=0;i<78;i++)all[i]=i;Mask.Register(1,all);
  }
  /// <summary>
  /// Binds both channels to the same clip and selects the full mask with zero frames.
  /// </summary>
  public void BindWarm(int index){foreach(OriginalClockController c in Channels)c.Bind(index,Durations[index],0,0,0,false);Mask.Select(1,0);}
  public void Advance(float frames){Mask.Advance(frames);foreach(OriginalClockController c in Channels)c.Advance(frames);}
  public bool Handles(int sid,uint[] a){return sid==71&&a.Length!=0&&(a[0]==0||a[0]==1||a[0]==2||a[0]==3||a[0]==4||a[0]==5||a[0]==7||a[0]==15);}
  public static int Channel(int tag){if(tag==2)return 0;if(tag==3)return 1;throw new InvalidDataException("Unported animation task tag "+tag);}
  public uint Syscall(int tag,uint[] a){
   // Opcode 5 may also target key 0; every other call must name the one supported body key.
   if(a.Length<2||(a[1]!=3251580306&&!(a[0]==5&&a[1]==0)))throw new InvalidDataException("Unported body animation target");
   // The owner is the clock of the last entry in the active list; with none active, the queries
   // fall back to zeros.
   OriginalClockController c=Channels[Channel(tag)];bool active=c.Pool.Active.Count>0;OriginalAnimationClock owner=active?c.Clocks[c.Pool.Active[c.Pool.Active.Count-1]]:null;
   switch(a[0]){
    // a[3] is the rate in signed hundredths, so 100 gives 1.0; a[4] is also scaled by 0.01 before
    // Bind. An unknown clip key throws KeyNotFoundException.
    case 2:if(a.Length!=7||a[6]!=0)throw new InvalidDataException("Unported ordinary fields");int clip=Clips[a[2]];float rate=F(((int)a[3])*0.01f);c.Rate=c.BlendRate=rate;c.Bind(clip,Durations[clip],F(((int)a[4])*0.01f),(int)a[5],0,false);return 0;
    case 3:if(a.Length!=4)throw new InvalidDataException("Mask arguments");Mask.Select(a[3],(int)a[2]);return 0;
    case 4:if(a.Length!=3)throw new InvalidDataException("Mask fade arguments");Mask.Fade((int)a[2]);return 0;
    case 5:if(a.Length!=3)throw new InvalidDataException("Rate arguments");c.Rate=c.BlendRate=F(((int)a[2])*0.01f);return 0;
    case 7:if(a.Length!=2)throw new InvalidDataException("Finished selector");return OriginalSceneClockQueries.Finished(active?owner.Duration:0,active?owner.Time:0,active);
    case 15:if(a.Length!=3)throw new InvalidDataException("Frame gate selector");return OriginalSceneClockQueries.FrameGate(c.PreviousFrame,active?owner.Time:0,c.BindingFlag,(int)a[2],active);
    case 0:case 1:if(a.Length!=2)throw new InvalidDataException("Time query selector");
     // Converts seconds to frames at 60 per second, with length padded by one frame: duration 1
     // and time 0.5 give length 61 and position 30.
     float length=active?F(F(owner.Duration+(1f/60))*60):0,position=active?F(owner.Time*60):0;
     // Opcode 1 returns length, and opcode 0 returns position capped at length-1, both times 100
     // and rounded away from zero: 6100 and 3000 in that example. With no active clock, position
     // becomes -1 and is returned as the unsigned form of -100.
     return (uint)Truncate(F((float)Math.Round(F(((a[0]==1?length:Math.Min(position,F(length-1)))*100)),MidpointRounding.AwayFromZero)));
    default:throw new InvalidDataException("Unknown body animation syscall");}
  }
 }
 public static class OriginalTaskAnimationProof{
  static void VMState(BinaryWriter w,OriginalMscTasks vm){foreach(int g in vm.Globals)w.Write(g);foreach(OriginalMscTaskLine l in vm.Lines){w.Write(l.State);w.Write(l.Permanent);w.Write(l.Rate);w.Write(l.Previous);w.Write(l.Time);w.Write(l.Frame.Bytes());}}
  static void AnimationState(BinaryWriter w,OriginalTaskAnimationClock scene){foreach(OriginalClockController c in scene.Channels){
   w.Write(c.Rate);w.Write(c.BlendRate);w.Write(c.LastDelta);w.Write(c.PreviousFrame);w.Write(c.BindingFlag);
   w.Write(c.Pool.Active.Count);foreach(int i in c.Pool.Active)w.Write(i);w.Write(c.Pool.Free.Count);foreach(int i in c.Pool.Free)w.Write(i);
   foreach(OriginalEaseState s in c.Pool.States){foreach(float v in new[]{s.Start,s.End,s.Value,s.Elapsed,s.Duration,s.Progress})w.Write(v);w.Write(s.Kind);}
   foreach(OriginalAnimationClock a in c.Clocks){w.Write(a.Time);w.Write(a.Duration);w.Write(a.Loop);}}w.Write(scene.Mask.CurrentMask);w.Write(scene.Mask.Fading);w.Write(scene.Mask.SuppressPublication);foreach(OriginalEaseState s in scene.Mask.States){foreach(float v in new[]{s.Start,s.End,s.Value,s.Elapsed,s.Duration,s.Progress})w.Write(v);w.Write(s.Kind);}foreach(float v in scene.Mask.Published)w.Write(v);}
  public static int Run(string input,string output){using(BinaryReader r=new BinaryReader(File.OpenRead(input)))using(BinaryWriter w=new BinaryWriter(File.Create(output))){
   if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWLAC1"||r.ReadInt32()!=2)throw new InvalidDataException("Live animation clock input");
   OriginalMscProgram program=new OriginalMscProgram(r.ReadBytes(r.ReadInt32()));float[] constants=new float[5];for(int i=0;i<5;i++)constants[i]=r.ReadSingle();
   int keyCount=r.ReadInt32();uint[] keys=new uint[keyCount];float[] durations=new float[keyCount];
   // Each clip entry must carry the expected header words. Unit 2 keeps the stored duration, unit
   // 1 divides it by 60, and any other unit throws.
   for(int i=0;i<keyCount;i++){keys[i]=r.ReadUInt32();if(r.ReadUInt32()!=0x414E494Du||r.ReadUInt16()!=1||r.ReadUInt16()!=2)throw new InvalidDataException("Original MINA header");float value=r.ReadSingle();short unit=r.ReadInt16();r.ReadUInt16();durations[i]=unit==2?value:unit==1?value/60:throw new InvalidDataException("MINA duration unit");}
   OriginalTaskAnimationClock scene=new OriginalTaskAnimationClock(constants,keys,durations);int warm=r.ReadInt32();scene.BindWarm(warm);
   // Each pre-roll entry may bind a clip on task 2 with seven argument words, then always
   // advances.
   for(int n=r.ReadInt32(),i=0;i<n;i++){if(r.ReadBoolean()){uint[] args=new uint[7];for(int j=0;j<7;j++)args[j]=r.ReadUInt32();scene.Syscall(2,args);}scene.Advance(r.ReadSingle());}
   OriginalMscTasks vm=new OriginalMscTasks(program,9);int steps=r.ReadInt32();w.Write(Encoding.ASCII.GetBytes("HWEWLAR1"));w.Write(1);w.Write(steps);
   for(int step=0;step<steps;step++){bool advance=r.ReadBoolean();float delta=r.ReadSingle();if(advance)scene.Advance(delta);
    int count=r.ReadInt32();for(int j=0;j<count;j++){int task=r.ReadInt32();uint address=r.ReadUInt32();int wordCount=r.ReadInt32();uint[] words=new uint[wordCount];for(int k=0;k<wordCount;k++)words[k]=r.ReadUInt32();vm.Bind(task,address,words);}
    count=r.ReadInt32();int[] indexes=new int[count];for(int j=0;j<count;j++)indexes[j]=r.ReadInt32();count=r.ReadInt32();uint[] returns=new uint[count];for(int j=0;j<count;j++)returns[j]=r.ReadUInt32();int cursor=0;List<uint[]> callbacks=new List<uint[]>();
    // Animation syscalls go to the scene with the running task as the channel tag. Every other
    // syscall consumes the next scripted return, and running out throws.
    vm.WorldSyscall=(sid,a)=>{if(scene.Handles(sid,a))return scene.Syscall(vm.CurrentTask,a);if(cursor>=returns.Length)throw new InvalidDataException("World SYS exhausted step="+step+" sid="+sid);return returns[cursor++];};
    vm.ObserveSyscall=(sid,a,value)=>{uint[] entry=new uint[a.Length+3];entry[0]=(uint)sid;entry[1]=(uint)vm.CurrentTask;entry[2]=value;Array.Copy(a,0,entry,3,a.Length);callbacks.Add(entry);};
    // State is written before and after each step, and every scripted return must be consumed by
    // the end of the step.
    w.Write(step);VMState(w,vm);AnimationState(w,scene);vm.Step(indexes);if(cursor!=returns.Length)throw new InvalidDataException("World SYS unconsumed step="+step);VMState(w,vm);AnimationState(w,scene);
    // Each callback entry holds the syscall id, task, returned value and arguments; the VM's trace
    // words follow.
    w.Write(vm.CurrentTask);w.Write(callbacks.Count);foreach(uint[] e in callbacks){w.Write(e.Length);foreach(uint v in e)w.Write(v);}w.Write(vm.Trace.Count);foreach(uint h in vm.Trace)w.Write(h);}
   // Trailing input bytes throw; the step count is returned.
   if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Live animation EOF");return steps;}}
 }
}
