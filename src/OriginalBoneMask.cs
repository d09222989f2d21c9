/*
 * Keeps one eased weight per bone and moves the whole set toward registered membership masks; a
 * proof runner replays a binary script against it and dumps each state. Register stores each
 * mask's sorted bone list. Select retargets every weight to 1 for members and 0 for the rest, Fade
 * sends all weights to 0, and Advance steps the eases and then publishes. CurrentMask of 0 means
 * no mask is in effect. Advance returns to 0 once every weight has finished near zero, and Select
 * then starts the next blend from 0 instead of from the current values.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text;
namespace EvsaVel.Stage3Preview {
 public sealed class OriginalBoneMaskController{
  public readonly OriginalEaseState[] States; public readonly Dictionary<uint,int[]> Masks=new Dictionary<uint,int[]>();
  public readonly float[] Published; public uint CurrentMask; public bool Fading,SuppressPublication; readonly float epsilon;
  /// <summary>
  /// Copies a float through its four bytes, so each intermediate is held as a 32-bit single; the
  /// same helper recurs in the other classes.
  /// </summary>
  static float F(float v)=>BitConverter.ToSingle(BitConverter.GetBytes(v),0);
  public OriginalBoneMaskController(int count,float epsilon){this.epsilon=epsilon;States=new OriginalEaseState[count];Published=new float[count];
   for(int i=0;i<count;i++)States[i]=new OriginalEaseState{End=0,Duration=0,Progress=1};}
  /// <summary>
  /// Indices must rise strictly and lie within the state count: {0,2,5} passes, while {2,2} or
  /// {3,1} throws. The array is cloned so later caller edits don't change the mask, and a repeated
  /// key throws from Dictionary.Add.
  /// </summary>
  public void Register(uint key,int[] indices){int previous=-1;foreach(int i in indices){if(i<=previous||i<0||i>=States.Length)throw new InvalidDataException("Original mask ordered membership");previous=i;}Masks.Add(key,(int[])indices.Clone());}
  void Configure(OriginalEaseState s,float start,float end,float duration){s.Start=start;s.End=end;s.Duration=duration;s.Elapsed=0;s.Progress=0;s.Kind=0;s.Evaluate(epsilon);}
  /// <summary>
  /// Because masks are sorted, the cursor c walks the mask alongside i: for mask {1,3} over four
  /// states, states 1 and 3 ease to 1 and the others ease to 0.
  /// </summary>
  public void Select(uint key,float frames){int[] m;if(!Masks.TryGetValue(key,out m))throw new InvalidDataException("Unregistered original bone mask");int c=0;for(int i=0;i<States.Length;i++){bool selected=c<m.Length&&m[c]==i;Configure(States[i],CurrentMask==0?0:States[i].Value,selected?1:0,frames);if(selected)c++;}CurrentMask=key;}
  public void Fade(float frames){if(CurrentMask==0)return;for(int i=0;i<States.Length;i++)Configure(States[i],States[i].Value,0,frames);Fading=true;}
  public void Publish(){for(int i=0;i<States.Length;i++)Published[i]=SuppressPublication?0:States[i].Value;}
  /// <summary>
  /// A state whose remaining time is under epsilon is not re-evaluated; it counts as inactive only
  /// if its value is also under epsilon.
  /// </summary>
  public void Advance(float frames){int inactive=0;foreach(OriginalEaseState s in States){if(F(s.Duration-s.Elapsed)<epsilon){if(s.Value<epsilon)inactive++;}else{s.Elapsed=Math.Max(0,Math.Min(s.Duration,F(s.Elapsed+frames)));s.Evaluate(epsilon);}}
   // Suppression blanks only the publication that follows it, because the flag is cleared right
   // after Publish.
   Publish();SuppressPublication=false;if(inactive>=States.Length)CurrentMask=0;}
 }
 public static class OriginalBoneMaskProof{
  public static void Run(string input,string output){using(BinaryReader r=new BinaryReader(File.OpenRead(input)))using(BinaryWriter w=new BinaryWriter(File.Create(output))){
   if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWBMS1"||r.ReadInt32()!=1)throw new InvalidDataException("Bone mask input");
   // Header order after the tag and version is state count, epsilon, then mask count.
   OriginalBoneMaskController c=new OriginalBoneMaskController(r.ReadInt32(),r.ReadSingle());int n=r.ReadInt32();
   for(int i=0;i<n;i++){uint key=r.ReadUInt32();int m=r.ReadInt32();int[] indices=new int[m];for(int j=0;j<m;j++)indices[j]=r.ReadInt32();c.Register(key,indices);}
   n=r.ReadInt32();w.Write(n);
   // Op 0 selects a mask over some frames, 1 advances, 2 fades, and 3 sets suppression and
   // republishes; a full controller snapshot follows each op.
   for(int i=0;i<n;i++){int op=r.ReadInt32();if(op==0)c.Select(r.ReadUInt32(),r.ReadSingle());else if(op==1)c.Advance(r.ReadSingle());else if(op==2)c.Fade(r.ReadSingle());else if(op==3){c.SuppressPublication=r.ReadBoolean();c.Publish();}else throw new InvalidDataException("Bone mask operation");
    w.Write(c.CurrentMask);w.Write(c.Fading);w.Write(c.SuppressPublication);foreach(OriginalEaseState s in c.States){foreach(float v in new[]{s.Start,s.End,s.Value,s.Elapsed,s.Duration,s.Progress})w.Write(v);w.Write(s.Kind);}foreach(float v in c.Published)w.Write(v);}
   // Trailing input bytes throw, so the script must be consumed exactly.
   if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Bone mask EOF");}}
 }
}
