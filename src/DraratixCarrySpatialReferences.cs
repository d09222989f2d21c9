/*
 * Loads 80 named spatial reference cases from a binary file under DraratixContent.Root into the
 * static Cases array; once Cases is set, later calls return early. The file must hold an 8-byte
 * tag and a count of exactly 80, then for each case a length-prefixed ASCII name, an incoming
 * vector and a counted list of vectors, with nothing after the last case.
 */
using System.IO;
using System.Text;
using UnityEngine;
namespace EvsaVel.Stage3Preview
{
public static class DraratixCarrySpatialReferences
{
    public sealed class Case{public string name;public Vector3 incoming;public Vector3[] rows;}
    public static Case[] Cases;
    public static void Load()
    {
        if(Cases!=null)return;
        using(var r=new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root,"original_carry_spatial.bin"))))
        {
            if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWCAP301"||r.ReadInt32()!=80)throw new InvalidDataException("Spatial capture header");
            Cases=new Case[80];
            for(int i=0;i<80;i++)
            {
                // Name lengths must be 1 to 80 bytes and row counts 1 to 300; any other value, a
                // short read or leftover bytes throws.
                int n=r.ReadInt32();if(n<1||n>80)throw new InvalidDataException("Spatial capture name");
                var c=Cases[i]=new Case{name=Encoding.ASCII.GetString(r.ReadBytes(n)),incoming=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle())};
                n=r.ReadInt32();if(n<1||n>300)throw new InvalidDataException("Spatial capture rows");
                c.rows=new Vector3[n];for(int j=0;j<n;j++)c.rows[j]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
            }
            if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Spatial capture trailing bytes");
        }
    }
}
}
