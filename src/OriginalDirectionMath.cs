/*
 * Blends a 78-bone pose from a base pose and four directional component poses, driven by a signed
 * side amount and a signed vertical amount. Compose picks one lateral and one vertical component
 * slot. It adds their translations scaled by the amounts, and scales their rotations through Log
 * and Exp before multiplying them onto the base rotation. Each arithmetic step passes through F,
 * so every intermediate is held at single precision.
 */
using System; using UnityEngine;
namespace EvsaVel.Stage3Preview {
public static class OriginalDirectionMath {
  static float F(float v){return BitConverter.ToSingle(BitConverter.GetBytes(v),0);}
  /// <summary>
  /// Evaluates a polynomial in |w| and multiplies it by sqrt(1-|w|). Negative inputs are reflected
  /// as π minus the positive result.
  /// </summary>
  static float Acos(float w){float a=Math.Abs(w),r=-0.0012624911f;foreach(float c in new[]{0.00667009f,-0.017088126f,0.03089188f,-0.050174303f,0.08897899f,-0.2145988f,1.5707963f}){r=F(F(r*a)+c);}r=F(r*(float)Math.Sqrt(Math.Max(0f,F(1-a))));return w>=0?r:F(3.1415927f-r);}
  static void SinCos(float value,out float sine,out float cosine){
    // Subtracts the nearest multiple of 2π, with ties rounding to even, which leaves t in [-π, π].
    float pass=(float)Math.Round((double)F(value*0.15915494f),MidpointRounding.ToEven),t=F(value-F(pass*6.2831855f)),sign=1f;
    // Beyond ±π/2, t is folded to ±π - t. This keeps the sine and flips the cosine through sign =
    // -1.
    if(Math.Abs(t)>1.5707964f){sign=t<0?-3.1415927f:3.1415927f;t=F(sign-t);sign=-1;}
    float u=F(t*t),s=-2.3889859e-08f;
    foreach(float c in new[]{2.7525562e-06f,-0.00019840874f,0.008333331f,-0.16666667f,1f}){s=F(F(s*u)+c);}
    sine=F(s*t);s=-2.6051615e-07f;
    foreach(float c in new[]{2.4760495e-05f,-0.0013888378f,0.041666638f,-0.5f,1f}){s=F(F(s*u)+c);}
    cosine=F(s*sign);
  }
  /// <summary>
  /// When w is outside ±0.99999, the vector part is returned unscaled, so near-identity rotations
  /// never divide by a sine near zero. Otherwise xyz is multiplied by acos(w)/sin(acos(w)), giving
  /// axis times half-angle. Exp reverses this by taking the sine and cosine of the vector's length.
  /// </summary>
  public static Vector3 Log(Quaternion q){Vector3 v=new Vector3(q.x,q.y,q.z);if(q.w>=-.99999f&&q.w<=.99999f){float a=Acos(q.w);SinCos(a,out float sine,out _);float r=F(a/sine);v=new Vector3(F(v.x*r),F(v.y*r),F(v.z*r));}return v;}
  public static Quaternion Exp(Vector3 v){float a=(float)Math.Sqrt(F(F(F(v.x*v.x)+F(v.z*v.z))+F(v.y*v.y)));SinCos(a,out float s,out float c);float r=a<=1e-6f?1f:F(s/a);return new Quaternion(F(v.x*r),F(v.y*r),F(v.z*r),c);}
  /// <summary>
  /// If both amounts are under 1e-6, an untouched copy is returned. Positive side reads component
  /// slot 0, otherwise slot 1; positive vertical reads slot 3, otherwise slot 2. The weights are
  /// the absolute values. Example: side=-0.5 and vertical=0.2 read slots 1 and 3 with weights 0.5
  /// and 0.2.
  /// </summary>
  public static float[] Compose(float[] basePose,float[] components,float side,float vertical){float[] dst=(float[])basePose.Clone();if(Math.Abs(side)<1e-6f&&Math.Abs(vertical)<1e-6f)return dst;int lateral=side>1e-6f?0:1,aggregate=vertical>1e-6f?3:2;float sideAmount=Math.Abs(side),verticalAmount=Math.Abs(vertical);
    // The base pose holds 10 floats per bone and the components hold 7 per bone per slot. Only the
    // first seven base floats are rewritten; the rest stay as cloned.
    for(int bone=0;bone<78;bone++){int pose=bone*10,l=(lateral*78+bone)*7,r=(aggregate*78+bone)*7;
      for(int i=0;i<3;i++)dst[pose+i]=F(F(basePose[pose+i]+F(components[l+i]*sideAmount))+F(components[r+i]*verticalAmount));
      Vector3 lv=Log(new Quaternion(components[l+3],components[l+4],components[l+5],components[l+6])),rv=Log(new Quaternion(components[r+3],components[r+4],components[r+5],components[r+6]));
      Quaternion lq=Exp(new Vector3(F(lv.x*sideAmount),F(lv.y*sideAmount),F(lv.z*sideAmount))),rq=Exp(new Vector3(F(rv.x*verticalAmount),F(rv.y*verticalAmount),F(rv.z*verticalAmount)));
      // In the product the vertical rotation comes before the lateral one, and the pair is then
      // multiplied onto the base rotation.
      Quaternion q=OriginalQuaternionInterpolation.Multiply(new Quaternion(basePose[pose+3],basePose[pose+4],basePose[pose+5],basePose[pose+6]),OriginalQuaternionInterpolation.Multiply(rq,lq));
      dst[pose+3]=q.x;dst[pose+4]=q.y;dst[pose+5]=q.z;dst[pose+6]=q.w;
    }
    return dst;
  }
}
}
