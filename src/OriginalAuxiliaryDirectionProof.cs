/*
 * Replays a binary file of direction cases through OriginalAuxiliaryDirection.Build and writes
 * each result's four floats after a matching header. The input must carry the expected eight-byte
 * tag and version 1, and it must end exactly after the last case.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public static class OriginalAuxiliaryDirectionProof
    {
        private static Matrix4x4 Matrix(BinaryReader r)
        {
            var m=new Matrix4x4();for(int i=0;i<4;i++)for(int j=0;j<4;j++)m[i,j]=r.ReadSingle();return m;
        }
        public static void Run(string input,string output)
        {
            using(var r=new BinaryReader(File.OpenRead(input)))using(var w=new BinaryWriter(File.Create(output)))
            {
                if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWADX1"||r.ReadInt32()!=1)throw new InvalidDataException("Auxiliary direction input");
                int count=r.ReadInt32();w.Write(Encoding.ASCII.GetBytes("HWEWADR1"));w.Write(1);w.Write(count);
                for(int i=0;i<count;i++)
                {
                    // Per case: an int mode, then root, bone and priority matrices read row by
                    // row, then a four-float target; a mode other than 1 or 2 makes Build throw.
                    int mode=r.ReadInt32();var root=Matrix(r);var bone=Matrix(r);var priority=Matrix(r);
                    var target=new Vector4(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                    var result=OriginalAuxiliaryDirection.Build(mode,root,bone,priority,target);
                    for(int j=0;j<4;j++)w.Write(result[j]);
                }
                if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Auxiliary direction EOF");
            }
        }
    }
}
