/*
 * Tracks aiming angles for two channels, four floats each in Start and Current, eased from the
 * pose captured at bind time toward directions to target points. Bind records each bone's starting
 * angles relative to the actor yaw and restarts Blend. Advance moves Blend's elapsed time, and
 * Update blends Start with clamped target angles by Blend.Value. Factors scales channel 0. Once
 * Stop is set, Update leaves Current unchanged until the next Bind.
 */
using System; using System.IO; using UnityEngine;
namespace EvsaVel.Stage3Preview {
public sealed class OriginalWorldAim {
  const float Pi=3.1415927f,Tau=6.2831855f,HalfPi=1.5707964f,Epsilon=1e-6f;
  public bool Stop,JustBound;
  public readonly float[] Start=new float[8],Current=new float[8];
  float[] minimum,maximum;public readonly OriginalEaseState Blend=new OriginalEaseState();
  static float F(float v){return BitConverter.ToSingle(BitConverter.GetBytes(v),0);}
  public static void SinCos(float angle,out float sine,out float cosine){
    // Rounds angle/2π half away from zero by truncating t±0.5, unlike the ties-to-even rounding in
    // OriginalDirectionMath. It then folds beyond ±π/2 before applying the two polynomials.
    float t=F(angle*0.15915494f);t=angle>=0?F(t+.5f):F(t-.5f);t=F(angle-F((float)Math.Truncate((double)t)*Tau));float sign=1;
    if(t>HalfPi){t=F(Pi-t);sign=-1;}else if(t<-HalfPi){t=F(-Pi-t);sign=-1;}
    float u=F(t*t),s=F(2.7525562e-06f-F(u*2.3889859e-08f));s=F(F(s*u)-0.00019840874f);s=F(F(s*u)+0.008333331f);s=F(F(s*u)-0.16666667f);s=F(F(s*u)+1f);sine=F(s*t);
    s=F(2.4760495e-05f-F(u*2.6051615e-07f));s=F(F(s*u)-0.0013888378f);s=F(F(s*u)+0.041666638f);s=F(F(s*u)-0.5f);s=F(F(s*u)+1f);cosine=F(s*sign);
  }
  static float[] Angles(Vector3 direction){
    // Index 1 is atan2(x, z), the heading about the vertical axis. Rotating by its negative turns
    // x into the horizontal length, so index 0 is atan2(-y, horizontal length). Example: (0.7071,
    // 0, 0.7071) gives index 1 = π/4 and index 0 = 0.
    float pitch=(float)Math.Atan2(direction.x,direction.z);SinCos(-pitch,out float s,out float c);
    float x=F(F(F(-s*direction.x)+F(0*direction.y))+F(c*direction.z));
    float y=F(F(F(0*direction.x)+F(F(F(1-c)+c)*direction.y))+F(0*direction.z));
    return new[]{(float)Math.Atan2(-y,x),pitch,0f,0f};
  }
  public void Bind(Matrix4x4[] worlds,int[] bones,float actorYaw,float[] lower,float[] upper,float duration){
    if(bones.Length!=2||lower.Length!=4||upper.Length!=4)throw new InvalidDataException("Original aim ranges");
    minimum=(float[])lower.Clone();maximum=(float[])upper.Clone();
    // A negative bone index gives all-zero angles; otherwise the first column of the bone's matrix
    // is used as the direction.
    for(int i=0;i<2;i++){float[] a=bones[i]<0?new float[4]:Angles(new Vector3(worlds[bones[i]][0,0],worlds[bones[i]][1,0],worlds[bones[i]][2,0]));
      // Wraps index 1 minus the actor yaw into [-π, π). C# % keeps the dividend's sign, hence the
      // two offsets. Example: a difference of 3.5 becomes 0.3584 after the shift and remainder,
      // then 0.3584-π ≈ -2.783.
      if(bones[i]>=0){float wrapped=F(F(a[1]-actorYaw)-(-Pi));wrapped=F(wrapped%Tau);a[1]=F(wrapped+(wrapped<0?Pi:-Pi));}
      Array.Copy(a,0,Start,i*4,4);Array.Copy(a,0,Current,i*4,4);
    }
    // Blend restarts from 0 toward 1, and JustBound stays true until the next Advance.
    Stop=false;JustBound=true;Blend.Start=0;Blend.End=1;Blend.Value=0;Blend.Elapsed=0;Blend.Duration=duration;Blend.Progress=0;Blend.Kind=2;Blend.Evaluate(Epsilon);
  }
  public void Advance(float delta){
    JustBound=false;
    // When the remaining time is under Epsilon, Blend is forced to its end value and no time is
    // added.
    if(F(Blend.Duration-Blend.Elapsed)<Epsilon){Blend.Progress=1;Blend.Value=Blend.End;return;}
    float elapsed=F(Blend.Elapsed+delta);Blend.Elapsed=elapsed<0?0:Math.Min(Blend.Duration,elapsed);Blend.Evaluate(Epsilon);
  }
  static float[] Target(Vector3 target,Vector3 origin,Matrix4x4 inverse){
    float dx=F(target.x-origin.x),dy=F(target.y-origin.y),dz=F(target.z-origin.z);
    float len=(float)Math.Sqrt(F(F(F(dx*dx)+F(dz*dz))+F(dy*dy)));
    // A zero-length offset falls back to (0,0,1), which gives zero angles.
    if(len>Epsilon){float r=F(1f/len);dx=F(dx*r);dy=F(dy*r);dz=F(dz*r);}else{dx=0;dy=0;dz=1;}
    // Only the upper 3×3 of the inverse is used, so the direction is rotated into actor space
    // without translation.
    return Angles(new Vector3(
      F(F(F(F(inverse[0,1]*dy)+F(inverse[0,0]*dx))+F(inverse[0,2]*dz))+0f),
      F(F(F(F(inverse[1,0]*dx)+F(inverse[1,1]*dy))+F(inverse[1,2]*dz))+0f),
      F(F(F(F(inverse[2,0]*dx)+F(inverse[2,1]*dy))+F(inverse[2,2]*dz))+0f)));
  }
  public void Update(Matrix4x4 actor,Vector3 origin,Vector3[] targets){
    Matrix4x4 inverse=OriginalMatrixInverse.Invert(actor);
    float w=Blend.Value,rest=F(1f-w);
    // Stop is checked for each channel, so setting it on channel 0 also skips channel 1 in the
    // same call.
    for(int i=0;i<2;i++)if(!Stop){float[] a=Target(targets[i],origin,inverse);int o=i*4;
      float pitch=F(F(Start[o]*rest)+F(Math.Max(minimum[0],Math.Min(maximum[0],a[0]))*w));
      float yaw=F(F(Start[o+1]*rest)+F(a[1]*w));
      // The distance uses the unclamped blended yaw. Under π the clamped value is used; otherwise
      // Current is held, and a distance under 4.712389 also sets Stop.
      float distance=Math.Abs(F(yaw-Current[o+1]));
      if(distance<Pi){yaw=F(F(Start[o+1]*rest)+F(Math.Max(minimum[1],Math.Min(maximum[1],a[1]))*w));}
      else{yaw=Current[o+1];if(distance<4.712389f)Stop=true;}
      Current[o]=pitch;Current[o+1]=yaw;Current[o+2]=Current[o+3]=0;
    }
  }
  /// <summary>
  /// Both factors read channel 0 only: index 1 divided by π/2, and index 0 divided by 1.3962635.
  /// </summary>
  public float[] Factors(){return new[]{F(Current[1]/HalfPi),F(Current[0]/1.3962635f)};}
}
}
