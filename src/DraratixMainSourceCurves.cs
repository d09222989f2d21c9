/*
 * Reads effect node records from fixed-layout binary files and turns each node's 16 keyframe
 * channels into piecewise-linear curves. Load reads two files once: the first gives the two Muzzle
 * nodes, an emitter count that must be 5 and a spread value; the second gives the Bullet nodes.
 * MuzzleDuration is the longest muzzle life in seconds, and Keys adds up the key counts of every
 * counted read.
 */
using System;
using System.IO;
using UnityEngine;
namespace EvsaVel.Stage3Preview
{
public static class DraratixMainSourceCurves
{
    public sealed class Node
    {
        public int kind,count;public uint mesh,texture;public float life;
        public Vector3 scale,position,rotation;
        public Vector2[][] keys;
        /// <summary>
        /// Each channel holds (percent, value) keys in ascending percent. Values clamp to the first
        /// and last key and are linearly interpolated between keys, so keys (0,0) and (100,1) give
        /// 0.5 at percent 50. An empty channel yields 1 for channels 9 and up, which are used for
        /// scale and colour, and 0 otherwise.
        /// </summary>
        public float Sample(int channel,float percent)
        {
            var k=keys[channel];if(k.Length==0)return channel>=9?1:0;
            if(percent<=k[0].x)return k[0].y;
            // The tiny minimum width avoids dividing by zero when two keys share a percent.
            for(int i=1;i<k.Length;i++) if(percent<=k[i].x)return Mathf.LerpUnclamped(k[i-1].y,k[i].y,(percent-k[i-1].x)/Mathf.Max(.000001f,k[i].x-k[i-1].x));
            return k[k.Length-1].y;
        }
        public Vector3 Scale(float percent)=>Vector3.Scale(scale,new Vector3(Sample(9,percent),Sample(10,percent),Sample(11,percent)));
        public Color Color(float percent)=>new Color(Sample(12,percent),Sample(13,percent),Sample(14,percent),Sample(15,percent));
    }
    public static Node[] Muzzle,Bullet;public static int MeshEmissions;public static float MeshSpread;public static int Keys;public static float MuzzleDuration;
    static int I(byte[] b,int p)=>BitConverter.ToInt32(b,p);static float F(byte[] b,int p)=>BitConverter.ToSingle(b,p);static Vector3 V(byte[] b,int p)=>new Vector3(F(b,p),F(b,p+4),F(b,p+8));
    public static Node[] Read(string name,int count,int keys,bool countKeys=true)
    {
        byte[] data=File.ReadAllBytes(Path.Combine(DraratixContent.Root,"original_effects/"+name));
        if(I(data,0)!=0x42584645||I(data,12)!=count||I(data,16)!=keys)throw new InvalidDataException("Main source EFXB layout");
        // Node records are 880 bytes each from offset 64, and the key pool of 8-byte float pairs
        // starts at curves.
        int curves=24+880*count;var nodes=new Node[count];
        for(int n=0;n<count;n++)
        {
            int o=64+n*880;nodes[n]=new Node{kind=I(data,o),count=I(data,o+20),life=F(data,o+4),position=V(data,o+184),scale=V(data,o+200),rotation=V(data,o+248),keys=new Vector2[16][]};
            var node=nodes[n];
            for(int c=0;c<16;c++)
            {
                // For each channel, the first int is used as the number of keys and the second as
                // the index of the first key in the pool. Both must be non-negative, and the run
                // must end within keys.
                int start=I(data,o+48+c*8),count2=I(data,o+52+c*8);if(start<0||count2<0||count2+start>keys)throw new InvalidDataException("Main source curve bounds");
                node.keys[c]=new Vector2[start]; for(int i=0;i<start;i++)node.keys[c][i]=new Vector2(F(data,curves+(count2+i)*8),F(data,curves+(count2+i)*8+4));
            }
        }
        int pool=curves+keys*8;
        // Textures come from 184-byte entries after the key pool; an index outside the count
        // stored at offset 20 leaves texture at 0.
        for(int n=0;n<count;n++){int o=64+n*880;nodes[n].mesh=BitConverter.ToUInt32(data,o+280);int texture=I(data,o+296);if(texture>=0&&texture<I(data,20))nodes[n].texture=BitConverter.ToUInt32(data,pool+texture*184+4);}
        if(countKeys)Keys+=keys;return nodes;
    }
    public static void Load()
    {
        if(Muzzle!=null)return;
        var fire=Read("0x1587139A_1091.bin",5,97);Muzzle=new[]{fire[1],fire[3]};MeshEmissions=fire[2].count;MeshSpread=fire[2].Sample(0,0);
        if(MeshEmissions!=5)throw new InvalidDataException("Main root emitter count");
        Bullet=Read("0x1587139A_919.bin",3,54);foreach(var n in Muzzle)MuzzleDuration=Mathf.Max(MuzzleDuration,n.life/60f);
        if(MuzzleDuration<=0)throw new InvalidDataException("Main source duration");
    }
}
}
