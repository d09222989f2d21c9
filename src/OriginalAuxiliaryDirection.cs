/*
 * Computes an aim direction for a bone in the frame of a normalized root matrix. Build first moves
 * the target and the bone and priority positions into that frame. It then measures the horizontal
 * offset from the bone to the line through the priority position along the mode's axis, and turns
 * about y to allow for it. The result is target minus an adjusted point, rotated back as a
 * direction. Each arithmetic step goes through F, which round-trips the float through its
 * four-byte form, and sums keep a fixed order because reordering can change the last bits.
 */
using System;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public static class OriginalAuxiliaryDirection
    {
        private static readonly float Epsilon=1e-6f;
        private static float F(float v){return BitConverter.ToSingle(BitConverter.GetBytes(v),0);}
        private static Vector4 V(float x,float y,float z){return new Vector4(x,y,z,0f);}
        private static Vector4 Add(Vector4 a,Vector4 b)
        {
            return V(F(a.x+b.x),F(a.y+b.y),F(a.z+b.z));
        }
        private static Vector4 Sub(Vector4 a,Vector4 b)
        {
            return V(F(a.x-b.x),F(a.y-b.y),F(a.z-b.z));
        }
        private static Vector4 Mul(Vector4 a,float s)
        {
            return V(F(a.x*s),F(a.y*s),F(a.z*s));
        }
        private static Vector4 XZ(Vector4 a)
        {
            return V(a.x,0.0f,a.z);
        }
        private static float Dot(Vector4 a,Vector4 b)
        {
            return F(F(F(a.x*b.x)+F(a.y*b.y))+F(a.z*b.z));
        }
        private static float Length(Vector4 a)
        {
            return (float)Math.Sqrt(F(F(F(a.x*a.x)+F(a.z*a.z))+F(a.y*a.y)));
        }
        private static float Asin(float v)
        {
            // Clamps to [-1, 1] first, so a ratio rounded just past 1 gives pi/2 instead of NaN.
            return F((float)Math.Asin(v<-1.0f?-1.0f:Math.Min(1.0f,v)));
        }
        private static Vector4 Translation(Matrix4x4 a)
        {
            return V(a[0,3],a[1,3],a[2,3]);
        }
        private static Vector4 Transform(Matrix4x4 a,Vector4 v,bool point)
        {
            var r=V(0.0f,0.0f,0.0f);
            for(int row=0;row<3;row++)
            {
                r[row]=F(F(F(F(a[row,0]*v.x)+F(a[row,1]*v.y))+F(a[row,2]*v.z))+(point?a[row,3]:0.0f));
            }
            return r;
        }
        /// <summary>
        /// Divides each of the first three columns by its length taken over all four rows; a zero
        /// column is left as is. If the product of the three lengths is below Epsilon, identity is
        /// returned instead. The translation column is kept.
        /// </summary>
        private static Matrix4x4 Reference(Matrix4x4 root)
        {
            var scale=new float[3];
            for(int index=0;index<3;index++)
            {
                scale[index]=(float)Math.Sqrt(F(F(F(root[0,index]*root[0,index])+F(root[2,index]*root[2,index]))+F(F(root[1,index]*root[1,index])+F(root[3,index]*root[3,index]))));
            }
            var uniform=F(F(scale[0]*scale[1])*scale[2]);
            if(Math.Abs(uniform)<Epsilon)return Matrix4x4.identity;
            for(int column=0;column<3;column++)
            {
                if(scale[column]!=0.0f)
                {
                    for(int row=0;row<3;row++)root[row,column]=F(root[row,column]/scale[column]);
                }
            }
            return root;
        }
        /// <summary>
        /// Inverts a rigid transform: the 3x3 is transposed and the translation becomes minus the
        /// transposed basis times the old translation. This is a true inverse only when the basis
        /// is orthonormal.
        /// </summary>
        private static Matrix4x4 BasisTranspose(Matrix4x4 m)
        {
            var r=Matrix4x4.identity;
            for(int row=0;row<3;row++)
            {
                for(int column=0;column<3;column++)r[row,column]=m[column,row];
            }
            for(int row=0;row<3;row++)
            {
                r[row,3]=-F(F(F(r[row,1]*m[1,3])+F(r[row,0]*m[0,3]))+F(r[row,2]*m[2,3]));
            }
            return r;
        }
        private static Matrix4x4 Turn(float angle)
        {
            OriginalAuxiliaryAngles.SinCos(angle,out float sin,out float cos);
            var result=Matrix4x4.identity;
            result[0,0]=cos;result[0,2]=sin;result[2,0]=-sin;result[2,2]=cos;
            return result;
        }
        /// <summary>
        /// Projects point onto the line through origin along axis, with coefficient dot(axis, point
        /// - origin) / length squared. Example: origin 0, axis (0,0,2) and point (1,0,3) give 3/2 =
        /// 1.5, so the result is (0,0,3). A near-zero axis returns origin.
        /// </summary>
        private static Vector4 Project(Vector4 origin,Vector4 axis,Vector4 point)
        {
            float length=Length(axis);
            float coefficient=0.0f;
            if(length>Epsilon)coefficient=F(Dot(Mul(axis,F(1.0f/length)),Sub(point,origin))/length);
            return Add(origin,Mul(axis,coefficient));
        }
        /// <summary>
        /// Turns the axis, the bone-to-priority vector and the offset about the bone. It returns
        /// the vector from the turned offset to its projection on the turned priority line.
        /// </summary>
        private static Vector4 Residual(Vector4 bone,Vector4 priority,Vector4 axis,Matrix4x4 turn,Vector4 offset)
        {
            var transformed=Transform(turn,axis,true);
            var transformedPoint=Add(Transform(turn,Sub(priority,bone),true),bone);
            var transformedOffset=Add(Transform(turn,offset,true),bone);
            return Sub(Project(transformedPoint,transformed,transformedOffset),transformedOffset);
        }
        /// <summary>
        /// Lays a vector of length sqrt(length^2 - limit^2) back from target, tilted by pitch plus
        /// asin(limit/length) and pointed opposite the horizontal part of delta. With a zero
        /// residual it returns origin: delta (0,0,5) gives pitch 0, root 5, horizontal 5, vertical
        /// 0, unit xz (0,0,1), so target + (0,0,-5).
        /// </summary>
        private static Vector4 AdjustedPoint(Vector4 target,Vector4 bone,Vector4 axis,Matrix4x4 turn,Vector4 offset,Vector4 residual)
        {
            var transformed=Transform(turn,axis,true);
            var origin=Add(Transform(turn,offset,true),bone);
            var delta=Sub(target,origin);
            float limit=Length(residual),deltaLength=Length(delta),length=Math.Max(deltaLength,limit);
            var cross=V(F(F(transformed.z*residual.y)-F(transformed.y*residual.z)),0.0f,
                        F(F(transformed.y*residual.x)-F(transformed.x*residual.y)));
            // The sign of the turned cross product's z decides on which side the asin angle is
            // added.
            float side=Transform(Turn(-F((float)Math.Atan2(transformed.z,-transformed.x))),cross,false).z;
            float extra=Asin(F(limit/length));
            if(side<0.0f)extra=-extra;
            float pitch=F((float)Math.Atan2(-delta.y,Length(XZ(delta))));
            float squared=F(F(length*length)-F(limit*limit));
            float root=squared>Epsilon?(float)Math.Sqrt(squared):0.0f;
            float angle=F(pitch+extra);
            float horizontal=F(F((float)Math.Cos(angle))*root),vertical=F(F((float)Math.Sin(angle))*root);
            var xz=XZ(delta);
            float xzDot=Dot(xz,xz);
            if(Math.Abs(xzDot)>=Epsilon)
            {
                float xzLength=(float)Math.Sqrt(xzDot);
                xz=V(F(xz.x/xzLength),0.0f,F(xz.z/xzLength));
            }
            return Add(target,V(F(-horizontal*xz.x),vertical,F(-horizontal*xz.z)));
        }
        /// <summary>
        /// Mode 1 aims along +z in the root frame and mode 2 along -z; any other mode throws.
        /// </summary>
        public static Vector4 Build(int mode,Matrix4x4 rootWorld,Matrix4x4 boneWorld,
                                    Matrix4x4 priorityWorld,Vector4 target)
        {
            if(mode!=1&&mode!=2)throw new System.IO.InvalidDataException("Auxiliary direction mode not ported");
            var reference=Reference(rootWorld);
            var inverse=BasisTranspose(reference);
            var local=Transform(inverse,target,true);
            var bone=Transform(inverse,Translation(boneWorld),true);
            var priority=Transform(inverse,Translation(priorityWorld),true);
            var axis=V(0.0f,0.0f,mode==1?1:-1);
            // Horizontal offset from the bone to the line through the priority position along
            // axis.
            var residualDelta=Sub(Project(XZ(priority),axis,XZ(bone)),XZ(bone));
            var primaryDelta=XZ(Sub(local,bone));
            var length=Math.Max(Length(primaryDelta),Length(residualDelta));
            float bias=0.0f;
            // heading is the signed xz angle from axis to primaryDelta, and bias is
            // asin(|residualDelta|/length) minus heading. Example: axis (0,0,1), primaryDelta
            // (0,0,5) and a zero residual give atan2(0,5) = 0, so bias is 0. When both deltas are
            // near zero, bias stays 0.
            if(Math.Abs(length)>=Epsilon)
            {
                float crossFirst=F(F(axis.x*primaryDelta.z)-F(axis.z*primaryDelta.x));
                float crossSecond=F(F(axis.x*primaryDelta.x)+F(axis.z*primaryDelta.z));
                float heading=F((float)Math.Atan2(crossFirst,crossSecond));
                bias=F(Asin(F(Length(residualDelta)/length))-heading);
            }
            var turn=Turn(bias);
            var residual=Residual(bone,priority,axis,turn,residualDelta);
            var adjusted=AdjustedPoint(local,bone,axis,turn,residualDelta,residual);
            // Rotated by reference without translation, so the result is a direction and its w is
            // 0.
            return Transform(reference,Sub(local,adjusted),false);
        }
    }
}
