/*
 * Inverts a 4×4 matrix by replaying a sequence of four-lane packed float operations on Vector4
 * values. The small helpers perform lane-wise add, subtract, multiply and divide, plus a lane
 * shuffle. Invert chains these to build cofactor vectors, sums one set of products into a
 * determinant, and scales the cofactors by its reciprocal. No determinant check is made, so a zero
 * determinant gives infinities or NaN in the result rather than an exception.
 */
using UnityEngine;
namespace EvsaVel.Stage3Preview {
public static class OriginalMatrixInverse {
  static Vector4 addps(Vector4 a,Vector4 b){return new Vector4(a.x+b.x,a.y+b.y,a.z+b.z,a.w+b.w);}
  static Vector4 subps(Vector4 a,Vector4 b){return new Vector4(a.x-b.x,a.y-b.y,a.z-b.z,a.w-b.w);}
  static Vector4 mulps(Vector4 a,Vector4 b){return new Vector4(a.x*b.x,a.y*b.y,a.z*b.z,a.w*b.w);}
  static Vector4 divps(Vector4 a,Vector4 b){return new Vector4(a.x/b.x,a.y/b.y,a.z/b.z,a.w/b.w);}
  /// <summary>
  /// The mask holds four 2-bit lane indices: the low two choose lanes of a for x and y, and the
  /// high two choose lanes of b for z and w. Example: 0x44 gives (a[0], a[1], b[0], b[1]) and 0xee
  /// gives (a[2], a[3], b[2], b[3]).
  /// </summary>
  static Vector4 Shuffle(Vector4 a,Vector4 b,int mask){return new Vector4(a[mask&3],a[(mask>>2)&3],b[(mask>>4)&3],b[(mask>>6)&3]);}
  public static Matrix4x4 Invert(Matrix4x4 m){
    Vector4 t0=m.GetColumn(0),t1=m.GetColumn(1),t2=m.GetColumn(2),t3=m.GetColumn(3);
    Vector4 v0=Vector4.zero,v1=Vector4.zero,v2=Vector4.zero,v3=Vector4.zero,v4=Vector4.zero,v5=Vector4.zero,v6=Vector4.zero,v7=Vector4.zero,v8=Vector4.zero,v9=Vector4.zero,v10=Vector4.zero;
    // The 0x44/0xee shuffles split the columns into halves. The 0x88 (lanes 0,2) and 0xdd (lanes
    // 1,3) shuffles then regroup even and odd lanes for the cofactor products that follow.
    v9=t0;v7=t0;v7=Shuffle(v7,t1,0x44);v9=Shuffle(v9,t1,0xee);v10=v7;t1=t2;v8=v9;t1=Shuffle(t1,t3,0x44);v7=Shuffle(v7,t1,0xdd);v10=Shuffle(v10,t1,0x88);v5=v7;t2=Shuffle(t2,t3,0xee);v1=v7;v8=Shuffle(v8,t2,0x88);v2=v10;v9=Shuffle(v9,t2,0xdd);
    // From here each mulps/subps pair forms a difference of two products, the 2×2 minors behind
    // the cofactors. Statement order matters because t0 and t1 are reused as scratch.
    t1=v8;t1=Shuffle(t1,v8,0xee);t0=v9;t0=Shuffle(t0,v9,0x50);v6=v9;t1=mulps(t1,t0);v0=v9;v6=Shuffle(v6,v9,0xee);t0=v8;t0=Shuffle(t0,v8,0x50);v4=v8;v6=mulps(v6,t0);v3=v9;v5=Shuffle(v5,v7,0xee);t0=v7;t0=Shuffle(t0,v7,0x50);v0=Shuffle(v0,v7,0xdd);v6=subps(v6,t1);v1=Shuffle(v1,v7,0x49);
    t1=v10;v4=Shuffle(v4,v8,0x12);t1=Shuffle(t1,v10,0xee);t1=mulps(t1,t0);t0=v10;t0=Shuffle(t0,v10,0x50);v5=mulps(v5,t0);t0=v9;t0=Shuffle(t0,v7,0x88);v2=Shuffle(v2,v10,0x12);v3=Shuffle(v3,v9,0x49);v5=subps(v5,t1);t1=v8;t1=Shuffle(t1,v10,0xdd);t1=mulps(t1,t0);t0=v8;t0=Shuffle(t0,v10,0x88);v0=mulps(v0,t0);
    t2=v5;t3=v5;v0=subps(v0,t1);t1=v6;t1=Shuffle(t1,v0,0x5d);t0=t1;t2=Shuffle(t2,v0,0xfd);t0=Shuffle(t0,v6,0x32);v1=mulps(v1,t0);t0=t2;t1=Shuffle(t1,v6,0x99);v2=mulps(v2,t1);t1=v7;t0=Shuffle(t0,v5,0x32);t2=Shuffle(t2,v5,0x99);v3=mulps(v3,t0);t0=v6;t1=Shuffle(t1,v7,0x9e);v4=mulps(v4,t2);
    t2=v6;t2=Shuffle(t2,v0,4);t0=Shuffle(t0,t2,0x93);t1=mulps(t1,t0);t0=v6;t3=Shuffle(t3,v0,0xa4);v1=subps(v1,t1);t1=v10;t1=Shuffle(t1,v10,0x7b);t0=Shuffle(t0,t2,0x26);t1=mulps(t1,t0);t0=v5;t0=Shuffle(t0,t3,0x93);v7=Shuffle(v7,v7,0x33);v2=subps(v2,t1);
    t1=v9;t1=Shuffle(t1,v9,0x9e);t1=mulps(t1,t0);t0=v5;t0=Shuffle(t0,t3,0x26);v9=Shuffle(v9,v9,0x33);t2=v2;v3=subps(v3,t1);t1=v8;t1=Shuffle(t1,v8,0x7b);t1=mulps(t1,t0);t0=v6;t0=Shuffle(t0,v0,0x4a);t0=Shuffle(t0,t0,0x2c);v7=mulps(v7,t0);t0=v10;t0=Shuffle(t0,v10,0x8d);v4=subps(v4,t1);
    v6=Shuffle(v6,v0,0x4c);t1=v5;t1=Shuffle(t1,v0,0xea);t1=Shuffle(t1,t1,0x2c);v9=mulps(v9,t1);t1=v1;v5=Shuffle(v5,v0,0xec);v1=subps(v1,v7);v6=Shuffle(v6,v6,0x93);t1=addps(t1,v7);t0=mulps(t0,v6);v0=v3;v8=Shuffle(v8,v8,0x8d);v0=addps(v0,v9);v5=Shuffle(v5,v5,0x93);v3=subps(v3,v9);
    t1=Shuffle(t1,v1,0xd8);v1=v4;v8=mulps(v8,v5);t2=subps(t2,t0);t1=Shuffle(t1,t1,0xd8);v2=addps(v2,t0);v0=Shuffle(v0,v3,0xd8);t0=v10;t0=mulps(t0,t1);v0=Shuffle(v0,v0,0xd8);v1=subps(v1,v8);t2=Shuffle(t2,v2,0xd8);v4=addps(v4,v8);t2=Shuffle(t2,t2,0xd8);
    // The lane products of v10 and t1 are summed by two shuffle-add steps. Mask 0xaa (lane 2 of
    // both inputs) then broadcasts that sum, the determinant, to all four lanes.
    v10=Shuffle(v10,t0,0x40);v10=addps(v10,t0);v1=Shuffle(v1,v4,0xd8);v1=Shuffle(v1,v1,0xd8);t0=Shuffle(t0,v10,0x30);t0=addps(t0,v10);t0=Shuffle(t0,t0,0xaa);
    // One reciprocal of the determinant scales all four cofactor vectors, which become the columns
    // of the returned matrix.
    t3=new Vector4(1,1,1,1);t3=divps(t3,t0);t0=t3;t0=mulps(t0,t1);t1=t3;t1=mulps(t1,t2);t2=t3;t2=mulps(t2,v0);t3=mulps(t3,v1);return new Matrix4x4(t0,t1,t2,t3);
  }
}
}
