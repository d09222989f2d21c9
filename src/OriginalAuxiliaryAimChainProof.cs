/*
 * Replays a binary file of aim-chain inputs through a single OriginalAuxiliaryAimChain and writes
 * each step's intermediate and final values. Because one chain serves every item, the temporal
 * values carried between items are part of the output. The input must open with the eight-byte
 * ASCII tag and version 1, and it must end exactly after the last item.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview;

public static class OriginalAuxiliaryAimChainProof
{
    /// <summary>
    /// Reads sixteen floats in row-major order, with [i,j] being row i, column j, the same order
    /// Write uses.
    /// </summary>
    private static Matrix4x4 Matrix(BinaryReader r)
    {
        var m=new Matrix4x4();for(int i=0;i<4;i++)for(int j=0;j<4;j++)m[i,j]=r.ReadSingle();return m;
    }
    private static void Write(BinaryWriter w,Matrix4x4 m)
    {
        for(int i=0;i<4;i++)for(int j=0;j<4;j++)w.Write(m[i,j]);
    }
    public static void Run(string input,string output)
    {
        using(var r=new BinaryReader(File.OpenRead(input)))
        using(var w=new BinaryWriter(File.Create(output)))
        {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWAJX1"||r.ReadInt32()!=1)
                throw new InvalidDataException("Auxiliary aim chain input");
            int count=r.ReadInt32();
            w.Write(Encoding.ASCII.GetBytes("HWEWAJR1"));w.Write(1);w.Write(count);
            var chain=new OriginalAuxiliaryAimChain();
            for(int item=0;item<count;item++)
            {
                // Per item: five matrices, a four-float target, 52 control floats and a weight, in
                // that order.
                var a=Matrix(r);var b=Matrix(r);var root=Matrix(r);var bone=Matrix(r);var priority=Matrix(r);
                var target=new Vector4(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                var controls=new float[52];for(int i=0;i<52;i++)controls[i]=r.ReadSingle();
                float weight=r.ReadSingle();
                // Output order per item: reference matrix, direction, local direction, the four
                // temporal values of the returned copy, then the correction.
                var temporal=chain.Update(a,b,root,bone,priority,target,controls,weight);
                Write(w,chain.ReferenceMatrix);
                for(int i=0;i<4;i++)w.Write(chain.Direction[i]);
                for(int i=0;i<4;i++)w.Write(chain.LocalDirection[i]);
                foreach(int index in new[]{30,31,36,37})w.Write(temporal[index]);
                Write(w,chain.Correction);
            }
            if(r.BaseStream.Position!=r.BaseStream.Length)
                throw new InvalidDataException("Auxiliary aim chain EOF");
        }
    }
}
