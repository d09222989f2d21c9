/*
 * Reads 36 per-frame speed values once from a tagged binary file. Capture and Retention must be 95
 * and 94. SpeedIntegral sums those speeds over a time window sampled at 60 Hz.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview {
public static class DraratixNeutralIMotionRules{
 public static int[] Speeds; public static int Capture,Retention;
 public static void Load(){ if(Speeds!=null)return; using(var r=new BinaryReader(File.OpenRead(Path.Combine(DraratixContent.Root,"original_neutral_I_motion.bin")))){ if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWNIM001") throw new InvalidDataException("NI motion magic"); int n=r.ReadInt32(); Capture=r.ReadInt32(); Retention=r.ReadInt32(); if(n!=36||Capture!=95||Retention!=94) throw new InvalidDataException("NI source parameters"); Speeds=new int[n]; for(int i=0;i<n;i++)Speeds[i]=r.ReadInt32(); if(r.BaseStream.Position!=r.BaseStream.Length) throw new InvalidDataException("NI source trailing data"); } }
 /// <summary>
 /// Each frame adds its speed times 0.01, weighted by its overlap with the window. Frames past the
 /// table reuse the last entry. For example, 0 to 1/40 s covers frames 0 to 1.5: Speeds[0]*0.01
 /// plus Speeds[1]*0.005. If end is before start, the sum is zero.
 /// </summary>
 public static float SpeedIntegral(float start,float end){ Load(); float sum=0; start=Mathf.Max(0,start*60f); end=Mathf.Max(start,end*60f); for(int f=Mathf.FloorToInt(start);f<end;f++){ float clipped=Mathf.Max(0,Mathf.Min(end,f+1)-Mathf.Max(start,f)); sum+=Speeds[Mathf.Min(f,Speeds.Length-1)]*.01f*clipped; } return sum; }
}
}
