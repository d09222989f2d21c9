/*
 * Drives additive translation, multiplicative scale and rotation offsets for bones, grouped per
 * model into three fixed-size slot pools, and applies them to a copy of upstream bone transforms.
 * Part syscalls carry an opcode, model key, alias, three values in hundredths and an optional
 * duration and curve. The model routes each syscall to the pool for its opcode, where Command
 * claims or retargets a slot. Advance steps every live slot's ease and frees slots that have eased
 * back to neutral, shrinking HighWater. OriginalPartDeform.Apply then reads the blended values,
 * and the proof runner checks that applying twice gives the same output.
 */
using System;using System.Collections.Generic;using System.IO;using System.Text;
namespace EvsaVel.Stage3Preview{
 public sealed class OriginalPartChannel{
  public readonly OriginalEaseState Ease=new OriginalEaseState();public readonly float[] Start=new float[3],Target=new float[3],Neutral=new float[4];
  /// <summary>
  /// Alias uint.MaxValue marks a free slot; every scan in the pool tests for it.
  /// </summary>
  public uint Alias=uint.MaxValue,Priority=uint.MaxValue;public bool RemoveAtEnd;public int RotationMode;
  static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
  /// <summary>
  /// Blends linearly from Start to Target by the ease value: Start 0, Target 2 and an ease value of
  /// 0.25 give 0.5.
  /// </summary>
  public float Value(int axis){return F(F(Target[axis]*Ease.Value)+F(Start[axis]*F(1-Ease.Value)));}
  /// <summary>
  /// Returns the slot to free, with Start at the neutral value; only the first three Neutral
  /// entries are used.
  /// </summary>
  public void Reset(float epsilon){Ease.Start=0;Ease.End=1;Ease.Elapsed=0;Ease.Duration=1;Ease.Kind=0;Ease.Evaluate(epsilon);for(int i=0;i<3;i++){Start[i]=Neutral[i];Target[i]=0;}Alias=Priority=uint.MaxValue;RemoveAtEnd=true;RotationMode=0;}
 }
 public sealed class OriginalPartPool{
  public readonly OriginalPartChannel[] Slots;public readonly int Opcode;public int HighWater;readonly float epsilon;
  public OriginalPartPool(int opcode,int capacity,float epsilon){Opcode=opcode;this.epsilon=epsilon;Slots=new OriginalPartChannel[capacity];
   // Pool opcode 18 feeds scale, which Apply multiplies, so its neutral is 1; the other pools keep
   // 0.
   for(int i=0;i<capacity;i++){OriginalPartChannel c=new OriginalPartChannel();if(opcode==18)for(int j=0;j<4;j++)c.Neutral[j]=1;c.Reset(epsilon);Slots[i]=c;}}
  public bool Command(uint alias,float[] target,float duration,int kind,uint priority=uint.MaxValue,int rotationMode=0){
   if(target.Length!=3||kind<0||kind>8||rotationMode!=0)throw new InvalidDataException("Unported part mode");
   // Below HighWater, reuse the slot already holding this alias (for opcode 16 the priority must
   // match too), and remember the first free slot seen before any match.
   int empty=Slots.Length,match=Slots.Length;for(int i=0;i<HighWater;i++){OriginalPartChannel s=Slots[i];if(s.Alias==alias&&(Opcode!=16||s.Priority==priority)){match=i;break;}if(empty==Slots.Length&&s.Alias==uint.MaxValue)empty=i;}
   // Slots are tried in order: the matching slot, the first free slot under HighWater, then any
   // free slot in the pool. A full pool returns false and the command is dropped.
   if(match==Slots.Length)match=empty;if(match==Slots.Length)for(int i=0;i<Slots.Length;i++)if(Slots[i].Alias==uint.MaxValue){match=i;break;}
   if(match==Slots.Length)return false;OriginalPartChannel c=Slots[match];
   // Start is captured from the current blended value before the ease restarts, so retargeting a
   // moving slot continues from where it is instead of jumping.
   for(int i=0;i<3;i++)c.Start[i]=c.Value(i);c.Ease.Start=0;c.Ease.End=1;c.Ease.Elapsed=0;c.Ease.Duration=duration;c.Ease.Kind=kind;c.Ease.Evaluate(epsilon);
   // RemoveAtEnd stays true only when all three targets equal neutral, so a command back to
   // neutral frees its slot once the ease finishes.
   c.RemoveAtEnd=true;for(int i=0;i<3;i++){c.Target[i]=target[i];c.RemoveAtEnd&=target[i]==c.Neutral[i];}c.Alias=alias;c.Priority=priority;c.RotationMode=rotationMode;HighWater=Math.Max(HighWater,match+1);return true;
  }
  /// <summary>
  /// A finished ease is pinned to End, with Progress 0 for kinds 3 to 5 and 1 otherwise; a running
  /// ease gets Elapsed clamped to [0, Duration]. HighWater becomes one past the last slot still in
  /// use, so freed trailing slots drop out of later scans.
  /// </summary>
  public void Advance(float delta){int high=0;for(int i=0;i<HighWater;i++){OriginalPartChannel c=Slots[i];if(c.Alias==uint.MaxValue)continue;OriginalEaseState s=c.Ease;if(s.Duration-s.Elapsed<epsilon){s.Progress=s.Kind>=3&&s.Kind<=5?0:1;s.Value=s.End;}else{float time=s.Elapsed+delta;s.Elapsed=time<0?0:Math.Min(s.Duration,time);s.Evaluate(epsilon);}if(c.RemoveAtEnd&&s.Duration-s.Elapsed<epsilon)c.Reset(epsilon);else high=i+1;}HighWater=high;}
 }
 public sealed class OriginalModelPartChannels{
  public readonly uint Key;private readonly float hundredths=0.01f,pi=(float)Math.PI,degrees=180;public readonly OriginalPartPool[] Pools;
  static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
  /// <summary>
  /// Pool order matters: Apply and Syscall index 0 as opcode 17 translation (36 slots), 1 as opcode
  /// 18 scale (100 slots) and 2 as opcode 16 rotation (64 slots).
  /// </summary>
  public OriginalModelPartChannels(uint key,float epsilon){Key=key;Pools=new[]{new OriginalPartPool(17,36,epsilon),new OriginalPartPool(18,100,epsilon),new OriginalPartPool(16,64,epsilon)};}
  public void Advance(float delta){foreach(OriginalPartPool p in Pools)p.Advance(delta);}
  public uint Syscall(uint[] a){
   if(a.Length<6||a.Length>8||a[1]!=Key||a[0]<16||a[0]>18)throw new InvalidDataException("Original part command arguments");
   // Words are read as signed hundredths, so 0xFFFFFF9C becomes -1. Opcode 16 values are degrees
   // turned into radians: 9000 becomes 90, then about 1.5708.
   float[] target=new float[3];for(int i=0;i<3;i++){target[i]=F(((int)a[3+i])*hundredths);if(a[0]==16)target[i]=F(F(target[i]*pi)/degrees);}
   // Duration and kind default to 0, and kind words other than 0 and 1 all map to 2. Command's
   // result is discarded, and the syscall always returns 0.
   float duration=a.Length>=7?F(((int)a[6])*hundredths):0;int kind=a.Length>=8?(a[7]==0?0:a[7]==1?1:2):0;Pools[a[0]==17?0:a[0]==18?1:2].Command(a[2],target,duration,kind);return 0;
  }
 }
 public sealed class OriginalScenePartChannels{
  public readonly OriginalModelPartChannels[] Models;
  public OriginalScenePartChannels(float epsilon){Models=new[]{new OriginalModelPartChannels(0xC1CF2D92,epsilon),new OriginalModelPartChannels(0x6542A981,epsilon),new OriginalModelPartChannels(0xFC4BF83B,epsilon),new OriginalModelPartChannels(0xBF031191,epsilon)};}
  /// <summary>
  /// Only opcodes 16 to 18 of syscall 71 belong here; Syscall then routes by the model key in a[1].
  /// </summary>
  public bool Handles(int sid,uint[] a){return sid==71&&a.Length!=0&&a[0]>=16&&a[0]<=18;}
  public uint Syscall(uint[] a){foreach(OriginalModelPartChannels m in Models)if(m.Key==a[1])return m.Syscall(a);throw new InvalidDataException("Unknown original part model");}
  public void Advance(float delta){foreach(OriginalModelPartChannels m in Models)m.Advance(delta);}
  /// <summary>
  /// Serializes every slot, free ones included, in a fixed field order.
  /// </summary>
  public void Write(BinaryWriter w){w.Write(Models.Length);foreach(OriginalModelPartChannels m in Models){w.Write(m.Key);foreach(OriginalPartPool p in m.Pools){w.Write(p.Opcode);w.Write(p.Slots.Length);w.Write(p.HighWater);
   foreach(OriginalPartChannel c in p.Slots){w.Write(c.Alias);w.Write(c.Priority);foreach(float v in new[]{c.Ease.Start,c.Ease.End,c.Ease.Value,c.Ease.Elapsed,c.Ease.Duration,c.Ease.Progress})w.Write(v);w.Write(c.Ease.Kind);foreach(float v in c.Target)w.Write(v);foreach(float v in c.Start)w.Write(v);foreach(float v in c.Neutral)w.Write(v);w.Write(c.RemoveAtEnd);w.Write(c.RotationMode);}}}}
 }
 public static class OriginalPartDeform{
  static float F(float f)=>BitConverter.ToSingle(BitConverter.GetBytes(f),0);
  /// <summary>
  /// Builds a rotation quaternion from three half-angles with the scalar part last; zero angles
  /// give {0,0,0,1}.
  /// </summary>
  static float[] Quaternion(float x,float y,float z){x=F(x*0.5f);y=F(y*0.5f);z=F(z*0.5f);float a=(float)Math.Sin(x),b=(float)Math.Cos(x),c=(float)Math.Sin(y),d=(float)Math.Cos(y),e=(float)Math.Sin(z),f=(float)Math.Cos(z);return new[]{F(F(F(a*d)*f)-F(F(b*c)*e)),F(F(F(b*c)*f)+F(F(a*d)*e)),F(F(F(b*d)*e)-F(F(a*c)*f)),F(F(F(b*d)*f)+F(F(a*c)*e))};}
  /// <summary>
  /// Hamilton product a*b for quaternions laid out as x, y, z, w.
  /// </summary>
  static float[] Mul(float[] a,float[] b){return new[]{F(F(F(-a[2]*b[1])+F(a[1]*b[2]))+F(F(a[3]*b[0])+F(a[0]*b[3]))),F(F(F(a[2]*b[0])+F(a[1]*b[3]))+F(F(a[3]*b[1])+F(-a[0]*b[2]))),F(F(F(a[2]*b[3])+F(-a[1]*b[0]))+F(F(a[3]*b[2])+F(a[0]*b[1]))),F(F(F(-a[2]*b[2])+F(-a[1]*b[1]))+F(F(a[3]*b[3])+F(-a[0]*b[0])))};}
  public static float[] Apply(OriginalModelPartChannels model,float[] upstream,Dictionary<uint,int> aliases){
   // Each bone is ten floats: translation at 0..2, rotation quaternion at 3..6 and scale at 7..9.
   // Working on a clone leaves upstream untouched, which lets repeated calls give identical
   // output.
   if(upstream.Length%10!=0)throw new InvalidDataException("Part upstream TQS");float[] o=(float[])upstream.Clone();HashSet<uint> rotated=new HashSet<uint>();
   // Each alias may carry only one rotation slot, and the upstream rotation is multiplied by the
   // part rotation on the right. An alias missing from the map throws KeyNotFoundException.
   foreach(OriginalPartChannel c in model.Pools[2].Slots){if(c.Alias==uint.MaxValue)continue;if(c.RotationMode!=0||!rotated.Add(c.Alias))throw new InvalidDataException("Multiple rotation priorities require original matrix publication");int r=aliases[c.Alias]*10;float[] q=Quaternion(c.Value(0),c.Value(1),c.Value(2));q=Mul(new[]{o[r+3],o[r+4],o[r+5],o[r+6]},q);for(int i=0;i<4;i++)o[r+3+i]=q[i];}
   foreach(OriginalPartChannel c in model.Pools[0].Slots){if(c.Alias==uint.MaxValue)continue;int r=aliases[c.Alias]*10;for(int i=0;i<3;i++)o[r+i]=F(o[r+i]+c.Value(i));}
   // Scale is multiplied per axis and floored at 0.001, so a zero target never collapses a bone
   // completely.
   foreach(OriginalPartChannel c in model.Pools[1].Slots){if(c.Alias==uint.MaxValue)continue;int r=aliases[c.Alias]*10+7;for(int i=0;i<3;i++)o[r+i]=Math.Max(0.001f,F(o[r+i]*c.Value(i)));}
   return o;
  }
 }
 public static class OriginalPartDeformProof{
  public static void Run(string input,string output){using(BinaryReader r=new BinaryReader(File.OpenRead(input)))using(BinaryWriter w=new BinaryWriter(File.Create(output))){
   if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWPDG1"||r.ReadInt32()!=1)throw new InvalidDataException("Part graph input");float epsilon=r.ReadSingle();int skeletons=r.ReadInt32();w.Write(skeletons);
   for(int s=0;s<skeletons;s++){uint key=r.ReadUInt32();float[] upstream=new float[r.ReadInt32()*10];for(int i=0;i<upstream.Length;i++)upstream[i]=r.ReadSingle();int aliasCount=r.ReadInt32();Dictionary<uint,int> aliases=new Dictionary<uint,int>();for(int i=0;i<aliasCount;i++)aliases.Add(r.ReadUInt32(),r.ReadInt32());
    OriginalModelPartChannels model=new OriginalModelPartChannels(key,epsilon);int operations=r.ReadInt32();w.Write(operations);
    // Each operation runs a batch of syscalls, one Advance, then Apply twice; a mismatch between
    // the two results throws.
    for(int op=0;op<operations;op++){int count=r.ReadInt32();for(int i=0;i<count;i++){int wordCount=r.ReadInt32();uint[] words=new uint[wordCount];for(int j=0;j<wordCount;j++)words[j]=r.ReadUInt32();model.Syscall(words);}model.Advance(r.ReadSingle());float[] first=OriginalPartDeform.Apply(model,upstream,aliases);foreach(float v in first)w.Write(v);float[] repeated=OriginalPartDeform.Apply(model,upstream,aliases);for(int i=0;i<first.Length;i++)if(first[i]!=repeated[i])throw new InvalidDataException("Part repeated publication accumulated");}}
   if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Part graph EOF");}}
 }
}
