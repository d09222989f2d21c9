/*
 * Runs one aim step per call. It builds a reference matrix and an aim direction, re-expresses the
 * direction in the reference basis, updates the angles and builds a correction from them. The last
 * angle array is kept for the next call.
 */
using System;
using UnityEngine;

namespace EvsaVel.Stage3Preview;

public sealed class OriginalAuxiliaryAimChain
{
    private float[] previous;
    public Vector4 Direction,LocalDirection;
    public Matrix4x4 ReferenceMatrix,Correction;

    private static float F(float v){return BitConverter.ToSingle(BitConverter.GetBytes(v),0);}
    public float[] Update(Matrix4x4 referenceAccumulator,Matrix4x4 referenceParent,
                          Matrix4x4 root,Matrix4x4 bone,Matrix4x4 priority,Vector4 target,
                          float[] controls,float weight)
    {
        ReferenceMatrix=OriginalAuxiliaryReference.Build(1,referenceAccumulator,referenceParent,root);
        Direction=OriginalAuxiliaryDirection.Build(1,root,bone,priority,target);
        LocalDirection=new Vector4();
        // Multiplies by the transposed 3x3 of ReferenceMatrix: component row is the dot of column
        // row with Direction, summed y, x, z in that order; w stays 0.
        for(int row=0;row<3;row++)
            LocalDirection[row]=F(F(F(ReferenceMatrix[1,row]*Direction.y)+
                                   F(ReferenceMatrix[0,row]*Direction.x))+
                                   F(ReferenceMatrix[2,row]*Direction.z));
        float[] current=(float[])controls.Clone();
        // On the first call the caller's own values at 30, 31, 36 and 37 are used; after that
        // those four come from the previous result.
        if(previous!=null)
            foreach(int index in new[]{30,31,36,37})current[index]=previous[index];
        previous=OriginalAuxiliaryAngles.Update(current,LocalDirection,weight);
        Correction=OriginalAuxiliaryCorrection.Build(previous[30],previous[36],
            ReferenceMatrix,new Vector4(bone[0,3],bone[1,3],bone[2,3],bone[3,3]));
        return (float[])previous.Clone();
    }
}
