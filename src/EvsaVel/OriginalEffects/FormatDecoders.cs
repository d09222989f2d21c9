/*
 * Decodes a version-2 binary effect blob into elements, texture parameters and a shared table of
 * time/value keys. EffectData.Read checks the header and the exact total length, then reads the
 * key table. It then copies each 880-byte element record and builds that element's curves by
 * slicing ranges of the key table. After that it links each child element to its parent and copies
 * the 184-byte texture records. Element and TextureParameter keep their own raw bytes and decode
 * each field on demand from a fixed offset.
 */
using System;
using System.IO;
using System.IO.Compression;
using RoR2;
using UnityEngine;

namespace EvsaVel.OriginalEffects {
    public struct Float4 {
        public float X,Y,Z,W;
        public Float4(float x,float y,float z,float w){X=x;Y=y;Z=z;W=w;}
    }

    /// <summary>
    /// Curve compares Time against a life ratio multiplied by 100, so key times are on a 0–100
    /// scale.
    /// </summary>
    public struct FloatKey {
        public float Time,Value;
        public FloatKey(float t,float v){Time=t;Value=v;}
    }

    /// <summary>
    /// Piecewise-linear curve over ordered keys, with Raster holding 16 evenly spaced precomputed
    /// samples of it.
    /// </summary>
    public sealed class Curve {
        public readonly FloatKey[] Keys; public readonly float[] Raster;
        /// <summary>
        /// Rejects NaN or infinite times and values, and any time lower than the one before it.
        /// Equal neighbouring times and an empty key array are accepted.
        /// </summary>
        public Curve(FloatKey[] keys){Keys=keys;for(int i=0;i<keys.Length;i++)if(float.IsNaN(keys[i].Time)||float.IsInfinity(keys[i].Time)||float.IsNaN(keys[i].Value)||float.IsInfinity(keys[i].Value)||(i>0&&keys[i].Time<keys[i-1].Time))throw new InvalidDataException("Original effect ordered finite keys");Raster=BuildRaster(keys);}
        /// <summary>
        /// Sample i is taken at time i/15·100 and clamped to the first or last key value outside
        /// the key range. Inside the range, the search walks back from the second-to-last key to
        /// the segment holding the time and interpolates linearly. For keys (0,0) and (100,10),
        /// index 3 gives time 20 and value 2. With no keys every entry is 0.
        /// </summary>
        public static float[] BuildRaster(FloatKey[] keys){float[] raster=new float[16];for(int index=0;index<16;index++){float time=index/15f;time*=100f;if(keys.Length==0)raster[index]=0;else if(keys.Length==1||time<=keys[0].Time)raster[index]=keys[0].Value;else{int last=keys.Length-1;if(time>=keys[last].Time)raster[index]=keys[last].Value;else{int first=last-1;while(time<keys[first].Time)first--;float f=time-keys[first].Time;f/=keys[first+1].Time-keys[first].Time;float v=keys[first+1].Value-keys[first].Value;v*=f;v+=keys[first].Value;raster[index]=v;}}}return raster;}
        /// <summary>
        /// Clamps the ratio to [0,1], scales it to 0..15 and interpolates between the two nearest
        /// raster entries. A ratio of 0.5 gives 7.5, halfway between Raster[7] and Raster[8]. A
        /// ratio of 1 uses Raster[15] twice.
        /// </summary>
        public float Sample(float lifeRatio){float value=Math.Max(0,Math.Min(1,lifeRatio))*15;int first=(int)value,second=Math.Min(15,first+1);return Raster[first]+(Raster[second]-Raster[first])*(value-first);}
        /// <summary>
        /// Interpolates directly on Keys instead of the raster. It does not clamp the ratio, but
        /// times outside the key range return the first or last value.
        /// </summary>
        public float SampleCPU(float lifeRatio){int last=Keys.Length;if(last==0)return 0;if(last==1)return Keys[0].Value;float time=lifeRatio*100;if(time<=Keys[0].Time)return Keys[0].Value;if(time>=Keys[last-1].Time)return Keys[last-1].Value;int first=last-2;while(time<Keys[first].Time)first--;float f=time-Keys[first].Time;f/=Keys[first+1].Time-Keys[first].Time;return (Keys[first+1].Value-Keys[first].Value)*f+Keys[first].Value;}
    }

    public sealed class Element {
        public readonly byte[] Raw;public int Kind,Level,Parent=-1;public int[] Children;public Curve[] Curves;public Curve Gravity,DirectionAcceleration;
        /// <summary>
        /// Child count comes from offset 4 and child indices from offset 8 onward. A count above
        /// int.MaxValue turns negative on the cast and is rejected like any count outside 0..8.
        /// Curves, Gravity and DirectionAcceleration are filled in afterward by EffectData.Read.
        /// </summary>
        public Element(byte[] raw){Raw=raw;Kind=(int)U(40);Level=(int)U(0);int count=(int)U(4);if(count<0||count>8)throw new InvalidDataException("Original EFXB children");Children=new int[count];for(int i=0;i<count;i++)Children[i]=(int)U(8+4*i);}
        public uint U(int offset){return BitConverter.ToUInt32(Raw,offset);}public float F(int offset){return BitConverter.ToSingle(Raw,offset);}public Float4 V(int offset){return new Float4(F(offset),F(offset+4),F(offset+8),F(offset+12));}
        /// <summary>
        /// PublishedZWrite is 0 whenever the word at 396 is nonzero. Otherwise it is 1 when
        /// BlendState is 0 and the ZWrite word in every other case.
        /// </summary>
        public uint ActionFlags{get{return U(64);}}public bool UniformScale{get{return (ActionFlags&0x10u)!=0;}}public float LifeBase{get{return F(44);}}public float LifeRandom{get{return F(48);}}public float IntervalBase{get{return F(52);}}public float IntervalRandom{get{return F(56);}}public uint EmitCount{get{return U(60);}}public Float4 SpeedRandom{get{return V(224);}}public Float4 SizeBase{get{return V(240);}}public Float4 SizeRandom{get{return V(256);}}public Float4 RotationBase{get{return V(272);}}public Float4 RotationRandom{get{return V(288);}}public Float4 RotationSpeed{get{return V(304);}}public uint MeshHash{get{return U(320);}}public uint TextureHash{get{return U(324);}}public int Material(int pass){return BitConverter.ToInt32(Raw,336+pass*4);}public int UVMaterial(int pass){return BitConverter.ToInt32(Raw,344+pass*4);}public uint BlendState{get{return U(380);}}public uint CullType{get{return U(368);}}public uint ZWrite{get{return U(372);}}public uint PublishedZWrite{get{return U(396)==0?(BlendState==0?1u:ZWrite):0u;}}public uint ZTest{get{return U(376);}}public Float4 PositionOffset{get{return V(400);}}public float EmitDelay{get{return F(416);}}public uint LightType{get{return U(568);}}public float LightRadius{get{return F(572);}}public uint PostEffectType{get{return U(596);}}public float PostEffectRate{get{return F(600);}}
        /// <summary>
        /// With the uniform-scale flag (0x10 in ActionFlags), Y and Z are replaced by X and W is
        /// kept.
        /// </summary>
        public Float4 NominalBaseSize(){Float4 size=SizeBase;if(!UniformScale)return size;return new Float4(size.X,size.X,size.X,size.W);}
        /// <summary>
        /// Curve 9 drives X, and curves 10 and 11 drive Y and Z unless scale is uniform; W is
        /// always 1. Curves must already have been assigned by EffectData.Read.
        /// </summary>
        public Float4 CurveScale(float ratio){float uniform=Curves[9].Sample(ratio);if(!UniformScale)return new Float4(uniform,Curves[10].Sample(ratio),Curves[11].Sample(ratio),1);return new Float4(uniform,uniform,uniform,1);}
    }

    public sealed class TextureParameter {
        public readonly byte[] Raw; public TextureParameter(byte[] raw){Raw=raw;}
        public uint U(int offset){return BitConverter.ToUInt32(Raw,offset);}public float F(int offset){return BitConverter.ToSingle(Raw,offset);}public uint TextureHash{get{return U(4);}}public uint AddressMode{get{return U(8);}}public uint ReverseU{get{return U(12);}}public uint ReverseV{get{return U(16);}}public uint Width{get{return U(20);}}public uint Height{get{return U(24);}}public uint PatternType{get{return U(28);}}public uint FrameCount{get{return U(80);}}public uint FrameWidth{get{return U(84);}}public uint FrameHeight{get{return U(88);}}public uint CellsPerLine{get{return U(92);}}public uint FrameTime{get{return U(96);}}public uint StartFrame{get{return U(124);}}
    }

    public sealed class EffectData {
        public Element[] Elements;public TextureParameter[] Textures;public FloatKey[] Keys;
        private static int I(byte[] b,int o){return BitConverter.ToInt32(b,o);}
        /// <summary>
        /// Each descriptor is two ints: key count, then start index. Testing start &gt;
        /// keys.Length-length avoids overflowing start+length. For example, length 3 and start 10
        /// with 12 keys is rejected because 10 &gt; 9. The slice is copied so the Curve constructor
        /// validates only that curve's own keys.
        /// </summary>
        private static Curve CurveAt(byte[] b,int offset,FloatKey[] keys){int length=I(b,offset),start=I(b,offset+4);if(length<0||start<0||start>keys.Length-length)throw new InvalidDataException("Original EFXB curve range");var own=new FloatKey[length];Array.Copy(keys,start,own,0,length);return new Curve(own);}
        /// <summary>
        /// Header ints at 0 and 4 must match the expected tag and version 2, and the counts are
        /// read from 12, 16 and 20. The size is computed in long and must equal the array length
        /// exactly. For example, 2 elements, 10 keys and 1 texture need 24+1760+80+184 = 2048
        /// bytes. Keys start right after the element records, and textures start after the keys.
        /// </summary>
        public static EffectData Read(byte[] bytes){if(bytes==null||bytes.Length<24||I(bytes,0)!=0x42584645||I(bytes,4)!=2)throw new InvalidDataException("Original EFXB2 magic/version");int elementCount=I(bytes,12),keyCount=I(bytes,16),textureCount=I(bytes,20);if(elementCount<0||elementCount>4096||keyCount<0||keyCount>1048576||textureCount<0||textureCount>4096||24L+880L*elementCount+8L*keyCount+184L*textureCount!=bytes.Length)throw new InvalidDataException("Original EFXB extents");var data=new EffectData{Elements=new Element[elementCount],Textures=new TextureParameter[textureCount],Keys=new FloatKey[keyCount]};int keyOffset=24+880*elementCount,textureOffset=keyOffset+8*keyCount;
            for(int k=0;k<keyCount;k++)data.Keys[k]=new FloatKey(BitConverter.ToSingle(bytes,keyOffset+8*k),BitConverter.ToSingle(bytes,keyOffset+8*k+4));
            // Keys are already decoded here, so each curve can slice them. The 16 curve
            // descriptors sit at 88+8i, Gravity at 460 and DirectionAcceleration at 468.
            for(int e=0;e<elementCount;e++){byte[] own=new byte[880];Array.Copy(bytes,24+880*e,own,0,880);var element=new Element(own);element.Curves=new Curve[16];for(int i=0;i<16;i++)element.Curves[i]=CurveAt(own,88+8*i,data.Keys);element.Gravity=CurveAt(own,460,data.Keys);element.DirectionAcceleration=CurveAt(own,468,data.Keys);data.Elements[e]=element;}
            // A child must have a higher index than its parent, lie in range and not yet have a
            // parent. So each element has at most one parent, a child listed twice is rejected,
            // and cycles cannot form.
            for(int e=0;e<elementCount;e++)foreach(int c in data.Elements[e].Children){if(c<=e||c>=elementCount||data.Elements[c].Parent!=-1)throw new InvalidDataException("Original EFXB tree");data.Elements[c].Parent=e;}
            for(int t=0;t<textureCount;t++){byte[] own=new byte[184];Array.Copy(bytes,textureOffset+184*t,own,0,184);data.Textures[t]=new TextureParameter(own);}return data;}
    }
}
