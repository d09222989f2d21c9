/*
 * Holds two fixed tables as static arrays. The first is a scripted sequence of operations, each
 * paired with a count and a result. The second is a set of direction cases, each pairing a state,
 * air flag and heading with an argument list bound at tick 0. Case and Bind come from
 * DraratixCommonReference.
 */
namespace EvsaVel.Stage3Preview {
/// <summary>
/// The readonly fields fix only the array references; array elements and each Query's public fields
/// stay writable.
/// </summary>
public static class DraratixRunStopReference {
 /// <summary>
 /// One scripted step: op names the action, delta is set only on advance steps, and count and
 /// result are the values paired with that step.
 /// </summary>
 public sealed class Query
 {
  public string op;
  public float delta;
  public int count;
  public uint result;
 }
 /// <summary>
 /// In array order, run raises count to 2, a 3-unit advance precedes stop, six 1-unit advances keep
 /// count 2 and result 0u, and the seventh drops count to 1 with result 1u, which the last five
 /// repeat.
 /// </summary>
 public static readonly Query[] Queries = { new Query(){op="empty",delta=0,count=0,result=1u}, new Query(){op="seed",delta=0,count=1,result=1u}, new Query(){op="run",delta=0,count=2,result=0u}, new Query(){op="advance",delta=3f,count=2,result=0u}, new Query(){op="stop",delta=0,count=2,result=0u}, new Query(){op="advance",delta=1f,count=2,result=0u}, new Query(){op="advance",delta=1f,count=2,result=0u}, new Query(){op="advance",delta=1f,count=2,result=0u}, new Query(){op="advance",delta=1f,count=2,result=0u}, new Query(){op="advance",delta=1f,count=2,result=0u}, new Query(){op="advance",delta=1f,count=2,result=0u}, new Query(){op="advance",delta=1f,count=1,result=1u}, new Query(){op="advance",delta=1f,count=1,result=1u}, new Query(){op="advance",delta=1f,count=1,result=1u}, new Query(){op="advance",delta=1f,count=1,result=1u}, new Query(){op="advance",delta=1f,count=1,result=1u}, new Query(){op="advance",delta=1f,count=1,result=1u} };
 /// <summary>
 /// State 4 cases match with air false or true. In state 2 the third argument changes with heading
 /// at -70 and 70, and the -70/-69.99 and 69.99/70 pairs mark which side each edge falls on.
 /// </summary>
 public static readonly DraratixCommonReference.Case[] Directions = { new DraratixCommonReference.Case{state=4,air=false,heading=0f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,4214144737u,100u,0u,10u,0u}}}},new DraratixCommonReference.Case{state=4,air=true,heading=0f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,4214144737u,100u,0u,10u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=-180f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,3629458617u,100u,0u,4u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=-90f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,3629458617u,100u,0u,4u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=-70f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,3629458617u,100u,0u,4u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=-69.99f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,530077401u,100u,0u,4u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=0f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,530077401u,100u,0u,4u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=69.99f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,530077401u,100u,0u,4u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=70f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,4289554990u,100u,0u,4u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=90f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,4289554990u,100u,0u,4u,0u}}}},new DraratixCommonReference.Case{state=2,air=false,heading=180f,binds=new[]{new DraratixCommonReference.Bind{tick=0,args=new uint[]{2u,3251580306u,4289554990u,100u,0u,4u,0u}}}} }; }
}
