/*
 * Reads effect element records and texture parameter records straight from byte arrays at fixed
 * offsets, and turns key lists into curves. A Curve checks its keys once, then bakes them into a
 * 16-entry raster that Sample interpolates, while SampleCPU evaluates the keys directly. Both map
 * a 0–1 life ratio onto key times on a 0–100 scale. Element decodes only its header in the
 * constructor; every other property rereads Raw on each access, so a change to the array shows up
 * on the next read.
 */
using System;

namespace EvsaVel.OriginalEffects {
public struct Float4{public float X,Y,Z,W;public Float4(float x,float y,float z,float w){X=x;Y=y;Z=z;W=w;}}
public struct FloatKey{public float Time,Value;public FloatKey(float t,float v){Time=t;Value=v;}}
public sealed class Curve{ public readonly FloatKey[] Keys; public readonly float[] Raster;
 /// <summary>
 /// Rejects any NaN or infinite time or value, and any time smaller than the one before it; equal
 /// times pass. The raster is built only after every key has passed these checks.
 /// </summary>
 public Curve(FloatKey[] keys){Keys=keys;for(int i=0;i<keys.Length;i++)if(float.IsNaN(keys[i].Time)||float.IsInfinity(keys[i].Time)||float.IsNaN(keys[i].Value)||float.IsInfinity(keys[i].Value)||i>0&&keys[i].Time<keys[i-1].Time)throw new System.IO.InvalidDataException("Original effect ordered finite keys");Raster=BuildRaster(keys);}
 /// <summary>
 /// Samples the piecewise-linear key curve at 16 evenly spaced times from 0 to 100, with index 15
 /// landing on 100. Before the first key it holds the first value and past the last key the last
 /// value; in between it walks back from the second-to-last key to find the segment. Example: keys
 /// (0,0),(100,10) at index 3 give time 20, l=0.2 and value 2.
 /// </summary>
 public static float[] BuildRaster(FloatKey[] keys){float[] r=new float[16];for(int index=0;index<16;index++){float time=index/15f;time*=100f;if(keys.Length==0)r[index]=0;else if(keys.Length==1||time<=keys[0].Time)r[index]=keys[0].Value;else{int end=keys.Length-1;if(time>=keys[end].Time)r[index]=keys[end].Value;else{int indice=end-1;while(time<keys[indice].Time)indice--;float l=time-keys[indice].Time;l/=keys[indice+1].Time-keys[indice].Time;float v=keys[indice+1].Value-keys[indice].Value;v*=l;v+=keys[indice].Value;r[index]=v;}}}return r;}
 /// <summary>
 /// Clamps the ratio to 0..1, scales it to 0..15 and interpolates between neighbouring raster
 /// entries; at ratio 1, both i and n are 15, so Raster[15] comes back. Example: ratio 0.5 gives
 /// v=7.5, halfway between Raster[7] and Raster[8].
 /// </summary>
 public float Sample(float lifeRatio){float v=Math.Max(0,Math.Min(1,lifeRatio))*15f;int i=(int)v,n=Math.Min(15,i+1);return Raster[i]+(Raster[n]-Raster[i])*(v-i);}
 /// <summary>
 /// Evaluates the same curve exactly at lifeRatio*100, with no grid and no clamping; ratios outside
 /// 0..1 fall into the first-key or last-key checks. Between grid points it can differ from Sample
 /// when keys do not sit on the 16-point grid.
 /// </summary>
 public float SampleCPU(float lifeRatio){int count=Keys.Length;if(count==0)return 0;if(count==1)return Keys[0].Value;float time=lifeRatio*100f;if(time<=Keys[0].Time)return Keys[0].Value;if(time>=Keys[count-1].Time)return Keys[count-1].Value;int i=count-2;while(time<Keys[i].Time)i--;float l=time-Keys[i].Time;l/=Keys[i+1].Time-Keys[i].Time;return (Keys[i+1].Value-Keys[i].Value)*l+Keys[i].Value;} }
public sealed class Element{
 /// <summary>
 /// Parent starts as -1, which counts as a root, and nothing in this class sets Parent or Curves.
 /// </summary>
 public readonly byte[] Raw; public int Kind,Level,Parent=-1; public int[] Children; public Curve[] Curves;
 public Curve Gravity,DirectionAcceleration;
 /// <summary>
 /// Header layout: Level at 0, child count at 4, child indices from 8 in 4-byte steps, and Kind at
 /// 40. Capping the count at 8 keeps the child reads within bytes 8..39, ahead of Kind.
 /// </summary>
 public Element(byte[] raw){Raw=raw;Kind=(int)U(40);Level=(int)U(0);int count=(int)U(4);if(count<0||count>8)throw new System.IO.InvalidDataException("Original EFXB children");Children=new int[count];for(int i=0;i<count;i++)Children[i]=(int)U(8+4*i);}
 public uint U(int offset){return BitConverter.ToUInt32(Raw,offset);}
 public float F(int offset){return BitConverter.ToSingle(Raw,offset);}
 public Float4 V(int offset){return new Float4(F(offset),F(offset+4),F(offset+8),F(offset+12));}
 public uint ActionFlags{get{return U(64);}}
 /// <summary>
 /// Bit 0x10 of the action flags switches size handling to a single X component.
 /// </summary>
 public bool UniformScale{get{return (ActionFlags&0x10)!=0;}}
 public float LifeBase{get{return F(44);}}public float LifeRandom{get{return F(48);}}public float IntervalBase{get{return F(52);}}public float IntervalRandom{get{return F(56);}}public uint EmitCount{get{return U(60);}}
 public Float4 SpeedRandom{get{return V(224);}}public Float4 SizeBase{get{return V(240);}}public Float4 SizeRandom{get{return V(256);}}public Float4 RotationBase{get{return V(272);}}public Float4 RotationRandom{get{return V(288);}}public Float4 RotationSpeed{get{return V(304);}}
 public uint MeshHash{get{return U(320);}}public uint TextureHash{get{return U(324);}}
 public int Material(int pass){return BitConverter.ToInt32(Raw,336+pass*4);}public int UVMaterial(int pass){return BitConverter.ToInt32(Raw,344+pass*4);}
 public uint BlendState{get{return U(380);}}public uint CullType{get{return U(368);}}public uint ZWrite{get{return U(372);}}public uint ZTest{get{return U(376);}}
 /// <summary>
 /// A nonzero word at 396 forces 0. Otherwise a nonzero BlendState passes ZWrite through, and
 /// BlendState 0 forces 1.
 /// </summary>
 public uint PublishedZWrite{get{return U(396)!=0?0u:BlendState!=0?ZWrite:1u;}}
 public Float4 PositionOffset{get{return V(400);}}
 public float EmitDelay{get{return F(416);}}
 public uint LightType{get{return U(568);}}
 public float LightRadius{get{return F(572);}}
 public uint PostEffectType{get{return U(596);}}
 public float PostEffectRate{get{return F(600);}}
 /// <summary>
 /// When UniformScale is set, X is copied into Y and Z; W is kept as stored.
 /// </summary>
 public Float4 NominalBaseSize(){Float4 base1=SizeBase;return UniformScale ? new Float4(base1.X,base1.X,base1.X,base1.W) : base1;}
 /// <summary>
 /// Curves 9, 10 and 11 drive X, Y and Z; uniform mode uses curve 9 for all three. W is always 1.
 /// The call needs at least 12 curves, or 10 in uniform mode.
 /// </summary>
 public Float4 CurveScale(float ratio){float x=Curves[9].Sample(ratio);return UniformScale?new Float4(x,x,x,1):new Float4(x,Curves[10].Sample(ratio),Curves[11].Sample(ratio),1);}
}
/// <summary>
/// Uses the same fixed-offset access as Element over a texture record; no length is checked, so a
/// short array throws from BitConverter when a property is read.
/// </summary>
public sealed class TextureParameter{
 public readonly byte[] Raw; public TextureParameter(byte[] raw){Raw=raw;}
 public uint U(int offset){return BitConverter.ToUInt32(Raw,offset);} public float F(int offset){return BitConverter.ToSingle(Raw,offset);}
 public uint TextureHash{get{return U(4);}} public uint AddressMode{get{return U(8);}} public uint ReverseU{get{return U(12);}} public uint ReverseV{get{return U(16);}}
 public uint Width{get{return U(20);}} public uint Height{get{return U(24);}} public uint PatternType{get{return U(28);}}
 public uint FrameCount{get{return U(80);}} public uint FrameWidth{get{return U(84);}} public uint FrameHeight{get{return U(88);}} public uint CellsPerLine{get{return U(92);}} public uint FrameTime{get{return U(96);}} public uint StartFrame{get{return U(124);}}
}
}
