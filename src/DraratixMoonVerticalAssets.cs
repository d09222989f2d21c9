/*
 * Loads one binary file holding a small keyed table, 48 recorded vertical-motion cases of 120 rows
 * each and 24 gravity boundary records, all read once into static fields. Gravity, Minimum,
 * Maximum and RootScale are looked up in the table by field key for the single row named by
 * rowKey, and each must lie in (0, 10]. AdvanceGravity applies those limits to a velocity held by
 * OriginalSceneVelocity.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
namespace EvsaVel.Stage3Preview
{
public static class DraratixMoonVerticalAssets
{
    public sealed class Row{public float clock,rate,yaw;public Vector3 root,delta,position,gravity;public Vector3[] slots;}
    public sealed class Case{public int bits;public bool air,drop;public Vector3 incoming;public Row[] rows;}
    public sealed class Bound{public bool grounded;public float before,gravity,minimum,maximum,after;}
    public static Bound[] Bounds;public static Case[] Cases;
    public static float Gravity,Minimum,Maximum,RootScale;
    static byte[] table;static uint rowKey;
    static uint U32(int i)=>BitConverter.ToUInt32(table,i);
    /// <summary>
    /// Table layout as read here: attribute count at 16, property count at 20, row stride at 24,
    /// then property keys from 32, property descriptors (an 8-byte offset plus a 4-byte type) from
    /// 32+properties*4, attribute keys from 32+properties*16, then the row data. With duplicate
    /// keys the last match wins, because the loops do not stop early.
    /// </summary>
    static float Field(uint key)
    {
        int attributes=(int)U32(16),properties=(int)U32(20),stride=(int)U32(24),f=-1,r=-1;
        for(int i=0;i<properties;i++)if(U32(32+i*4)==key)f=i;
        for(int i=0;i<attributes;i++)if(U32(32+properties*16+i*4)==rowKey)r=i;
        if(f<0||r<0)throw new InvalidDataException("Moon VGT missing field/row");
        int property=32+properties*4+f*12;
        // Only type 5 is accepted, and the 4-byte value must fit inside one row.
        ulong offset=BitConverter.ToUInt64(table,property);if(U32(property+8)!=5||offset+4>(ulong)stride)throw new InvalidDataException("Moon VGT float type/offset");
        // checked turns an out-of-range offset into an OverflowException instead of a wrapped
        // index.
        int pool=checked(32+properties*16+attributes*4),row=checked(pool+r*stride+(int)offset);
        return BitConverter.ToSingle(table,row);
    }
    static Vector3 V(BinaryReader r)=>new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
    public static void Load()
    {
        if(table!=null)return;
        using(var r=new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root,"original_moon_vertical.bin"))))
        {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWMVRT01")throw new InvalidDataException("Moon vertical magic");
            int size=r.ReadInt32();if(size<32||size>1000000)throw new InvalidDataException("Moon VGT extent");
            table=r.ReadBytes(size);rowKey=r.ReadUInt32();
            // The header must report exactly one attribute and at least one property, and the keys
            // plus one row must fit within size.
            if(table.Length!=size||U32(0)!=0xCDABB8A9||U32(16)!=1||U32(20)<1||(long)32u+U32(20)*16+4+U32(24)>table.Length)throw new InvalidDataException("Moon original VGT");
            Gravity=Field(0x1113F30E);Minimum=Field(0xC6E2AD28);Maximum=Field(0x2698D841);RootScale=Field(0xFEADD5BE);
            foreach(float value in new[]{Gravity,Minimum,Maximum,RootScale})if(float.IsNaN(value)||float.IsInfinity(value)||value<=0||value>10)throw new InvalidDataException("Moon parameter range");
            if(r.ReadInt32()!=48)throw new InvalidDataException("Moon vertical case count");
            Cases=new Case[48];
            for(int i=0;i<48;i++)
            {
                var c=Cases[i]=new Case{bits=r.ReadInt32(),air=r.ReadInt32()!=0,drop=r.ReadInt32()!=0,incoming=V(r)};
                if(r.ReadInt32()!=120)throw new InvalidDataException("Moon vertical rows");c.rows=new Row[120];
                // Each row is 27 floats: clock, rate, yaw, root, four slot vectors, then delta,
                // position and gravity.
                for(int j=0;j<120;j++){var row=c.rows[j]=new Row{clock=r.ReadSingle(),rate=r.ReadSingle(),yaw=r.ReadSingle(),root=V(r),slots=new Vector3[4]};for(int s=0;s<4;s++)row.slots[s]=V(r);row.delta=V(r);row.position=V(r);row.gravity=V(r);}
            }
            if(r.ReadInt32()!=24)throw new InvalidDataException("Moon gravity boundaries");Bounds=new Bound[24];
            for(int i=0;i<24;i++)Bounds[i]=new Bound{grounded=r.ReadInt32()!=0,before=r.ReadSingle(),gravity=r.ReadSingle(),minimum=r.ReadSingle(),maximum=r.ReadSingle(),after=r.ReadSingle()};
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Moon vertical trailing data");
        }
    }
    /// <summary>
    /// Lowers component 1 of vector 4 by Gravity times a fixed factor, only when not grounded, then
    /// clamps it between -6 times Minimum and 5 times Maximum; with Minimum 1 and Maximum 2 the
    /// range is -6 to 10.
    /// </summary>
    public static void AdvanceGravity(OriginalSceneVelocity s,bool grounded)
    {
        var v=s.Vectors[4];if(!grounded)v[1]-=s.Gravity*0.0817484259f;
        v[1]=Mathf.Clamp(v[1],s.Minimum*-6,s.Maximum*5);
    }
}
}
