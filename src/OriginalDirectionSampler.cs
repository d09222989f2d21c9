/*
 * Samples four component poses of 78 bones at a given time, from the clips named by family entries
 * 1 to 4, into the 4×78×7 layout that Compose reads. The time is quantised through the frame rate
 * and frame length. The fractional frame then decides between holding one key and blending two
 * keys.
 */
using System; using System.IO; using UnityEngine;
namespace EvsaVel.Stage3Preview {
public sealed class OriginalDirectionSampler {
  readonly float low,high,framesPerSecond,secondsPerFrame;
  public OriginalDirectionSampler(float low,float high,float framesPerSecond,float secondsPerFrame){this.low=low;this.high=high;this.framesPerSecond=framesPerSecond;this.secondsPerFrame=secondsPerFrame;}
  static float F(float v){return BitConverter.ToSingle(BitConverter.GetBytes(v),0);}
  public float[] Components(OriginalPoseKeys[] clips,int[] family,float time){
    float[] pose=new float[4*78*7];
    // Unwritten rotations start as identity (w=1) and translations start at zero. Bone 0 and
    // negative times keep these values.
    for(int i=0;i<4;i++)for(int j=0;j<78;j++)pose[(i*78+j)*7+6]=1;
    float seconds=F(F(time*framesPerSecond)*secondsPerFrame);if(seconds<0)return pose;
    // A fraction inside [low, high] blends frame f with f+1; above high the sample jumps to f+1
    // without blending; below low it holds f. Example: with low 0.25, high 0.75 and raw 3.8, frame
    // 4 is read alone.
    float raw=F(seconds*framesPerSecond);int f=(int)raw;float frac=F(raw-f);bool interpolate=!(frac<low||frac>high);
    int next=frac>high?f+1:f;int third=f+1;
    for(int slot=0;slot<4;slot++){
      OriginalPoseKeys key=clips[family[slot+1]];
      if(next<0||next>=key.frames||(interpolate&&third>=key.frames))throw new InvalidDataException("Original direction key extent");
      for(int bone=1;bone<78;bone++){
        // Bit 1 of the bone's flags skips its translation and bit 2 skips its rotation, leaving
        // the defaults.
        int a=(next*78+bone)*10,b=(third*78+bone)*10,dst=(slot*78+bone)*7,flags=key.missingFlags[bone];
        if((flags&1)==0)for(int i=0;i<3;i++)pose[dst+i]=interpolate?F(key.keys[a+i]+F(F(key.keys[b+i]-key.keys[a+i])*frac)):key.keys[a+i];
        if((flags&2)==0){Quaternion q=new Quaternion();for(int n=0;n<4;n++)q[n]=interpolate?F(key.keys[a+n+3]+F(F(key.keys[b+n+3]-key.keys[a+n+3])*frac)):key.keys[a+n+3];
          // Component-wise blending shortens the quaternion, so it is renormalised unless its
          // length is exactly zero.
          if(interpolate){float m=(float)Math.Sqrt(F(F(F(q.x*q.x)+F(q.z*q.z))+F(F(q.y*q.y)+F(q.w*q.w))));if(m!=0)q=new Quaternion(F(q.x/m),F(q.y/m),F(q.z/m),F(q.w/m));}
          pose[dst+3]=q.x;pose[dst+4]=q.y;pose[dst+5]=q.z;pose[dst+6]=q.w;}
      }
    }
    return pose;
  }
}
}
