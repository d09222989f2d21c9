/*
 * Applies aim corrections over a skeleton. OriginalAuxiliaryWorld keeps per-slot state between
 * Apply calls and walks bones depth-first, parent before child. Each slot bound to a bone computes
 * a correction from the already-corrected worlds, and every bone passes its accumulated correction
 * on to its children. OriginalAuxiliaryWorldProof replays binary cases through one such object.
 * OriginalTaskWorldObserver builds worlds from a stored pose, constraints and per-slot aim data,
 * runs the same pass and writes the results; because state carries over, calls must come in their
 * recorded order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace EvsaVel.Stage3Preview
{
    public sealed class OriginalAuxiliaryWorld
    {
        /// <summary>
        /// Per-slot records of 52 floats. Indices 30, 31, 36 and 37 persist across Apply calls;
        /// every other index is overwritten from the controls each time.
        /// </summary>
        private readonly float[][] state;
        /// <summary>
        /// Holds uint.MaxValue until the first Apply, so that call resets the temporal values
        /// unless field 27 holds exactly those bits.
        /// </summary>
        private readonly uint[] boundBones;
        /// <summary>
        /// Not cleared by Apply, so a slot skipped in a later call keeps its older matrix, and a
        /// slot never evaluated holds the all-zero matrix.
        /// </summary>
        private readonly Matrix4x4[] entryCorrection;
        private Matrix4x4[] worlds,corrections;
        /// <summary>
        /// visited marks finished bones; visiting marks bones on the current recursion path, which
        /// is how cycles are detected.
        /// </summary>
        private bool[] visited,visiting;
        private int[] parents;
        private float[][] controls;
        public int EvaluatedEntries;
        public OriginalAuxiliaryWorld(int capacity)
        {
            state=new float[capacity][];boundBones=new uint[capacity];
            entryCorrection=new Matrix4x4[capacity];
            for(int i=0;i<capacity;i++){state[i]=new float[52];boundBones[i]=uint.MaxValue;entryCorrection[i]=new Matrix4x4();}
        }
        private static float F(float v){return BitConverter.ToSingle(BitConverter.GetBytes(v),0);}
        private static uint Bits(float v){return BitConverter.ToUInt32(BitConverter.GetBytes(v),0);}
        /// <summary>
        /// Skips the slot when its weight in field 22 is below 1e-6 or when its priority bone is
        /// already finished. Otherwise it builds reference and direction as
        /// OriginalAuxiliaryAimChain does and updates the four temporal values in place from what
        /// the state held. It then right-multiplies local by the new correction, so several slots
        /// on one bone compound in slot order.
        /// </summary>
        private void Entry(int slot,int bone,ref Matrix4x4 local,Matrix4x4 inherited)
        {
            // Fields 27 to 29 hold integers stored bit for bit in floats, read back with Bits.
            var e=state[slot];uint priorityBone=Bits(e[28]);
            if(e[22]<1e-6f)return;
            if(priorityBone>=worlds.Length)throw new InvalidDataException("Auxiliary priority bone");
            if(visited[(int)priorityBone])return;
            uint mode=Bits(e[29]);
            if(mode!=1)throw new InvalidDataException("Recursive auxiliary mode not ported");
            var reference=OriginalAuxiliaryReference.Build((int)mode,local,inherited,worlds[1]);
            var target=new Vector4(e[16],e[17],e[18],e[19]);
            var direction=OriginalAuxiliaryDirection.Build((int)mode,worlds[1],worlds[bone],worlds[(int)priorityBone],target);
            var local2=new Vector4();
            for(int row=0;row<3;row++)local2[row]=F(F(F(reference[1,row]*direction.y)+F(reference[0,row]*direction.x))+F(reference[2,row]*direction.z));
            var controls=OriginalAuxiliaryAngles.Update(e,local2,e[22]);foreach(int index in new[]{30,31,36,37})e[index]=controls[index];
            var bonePosition=new Vector4(worlds[bone][0,3],worlds[bone][1,3],worlds[bone][2,3],worlds[bone][3,3]);
            var correction=OriginalAuxiliaryCorrection.Build(e[30],e[36],reference,bonePosition);
            entryCorrection[slot]=correction;local=OriginalBodyMatrixMath.Multiply(local,correction);EvaluatedEntries++;
        }
        /// <summary>
        /// Finishes the parent first through parents[], pre-multiplies the parent's accumulated
        /// correction onto this bone's world, then runs this bone's own slots. It stores
        /// local*inherited for its children. A finished bone returns at once, and meeting a bone
        /// still on the path throws.
        /// </summary>
        private void Bone(int bone,int parent)
        {
            if(bone<0||bone>=worlds.Length)throw new InvalidDataException("Auxiliary recursive bone");
            if(visited[bone])return;if(visiting[bone])throw new InvalidDataException("Auxiliary cyclic skeleton");
            visiting[bone]=true;var inherited=Matrix4x4.identity;
            // Parent -1 marks a bone without a parent; inherited then stays identity.
            if(parent!=-1)
            {
                if(parent<0||parent>=worlds.Length)throw new InvalidDataException("Auxiliary recursive parent");
                Bone(parent,parents[parent]);inherited=corrections[parent];worlds[bone]=OriginalBodyMatrixMath.Multiply(inherited,worlds[bone]);
            }
            var local=Matrix4x4.identity;
            for(int slot=0;slot<state.Length;slot++)
                if((int)Bits(state[slot][27])==bone)Entry(slot,bone,ref local,inherited);
            worlds[bone]=OriginalBodyMatrixMath.Multiply(local,worlds[bone]);
            corrections[bone]=OriginalBodyMatrixMath.Multiply(local,inherited);
            visited[bone]=true;visiting[bone]=false;
        }
        /// <summary>
        /// Copies the initial worlds and refreshes slot state, then walks each pair with column 0
        /// passed as parent and column 1 as bone. Bones reached by no pair stay unvisited and keep
        /// their initial world. Returns a copy; the internal arrays are kept for Write.
        /// </summary>
        public Matrix4x4[] Apply(Matrix4x4[] initialWorlds,int[] boneParents,int[,] pairs,float[][] control)
        {
            if(initialWorlds.Length!=boneParents.Length||control.Length!=state.Length)
                throw new InvalidDataException("Auxiliary world dimensions");
            worlds=(Matrix4x4[])initialWorlds.Clone();parents=boneParents;controls=control;
            corrections=new Matrix4x4[worlds.Length];visited=new bool[worlds.Length];visiting=new bool[worlds.Length];
            EvaluatedEntries=0;
            for(int slot=0;slot<state.Length;slot++)
            {
                var fields=control[slot];if(fields.Length!=52)throw new InvalidDataException("Auxiliary entry length");
                uint bone=Bits(fields[27]);
                // A binding change zeroes the temporal angles.
                if(boundBones[slot]!=bone)
                {
                    foreach(int index in new[]{30,31,36,37})state[slot][index]=0.0f;
                    boundBones[slot]=bone;
                }
                // Temporal fields are left alone, so Entry starts from the previous call's values,
                // or from zero after a rebind.
                for(int index=0;index<52;index++)
                    if(index!=30&&index!=31&&index!=36&&index!=37)
                        state[slot][index]=fields[index];
            }
            for(int pair=0;pair<pairs.GetLength(0);pair++)Bone(pairs[pair,1],pairs[pair,0]);
            return (Matrix4x4[])worlds.Clone();
        }
        /// <summary>
        /// Must follow Apply. Writes entry and bone counts, then for each bone its visited flag,
        /// its world, its correction only when visited, and its world relative to actor. It then
        /// writes each slot's four temporal values and last correction.
        /// </summary>
        public void Write(BinaryWriter w,Matrix4x4 actor)
        {
            var inverse=OriginalMatrixInverse.Invert(actor);w.Write(EvaluatedEntries);w.Write(worlds.Length);
            for(int i=0;i<worlds.Length;i++)
            {
                w.Write(visited[i]);WriteMatrix(w,worlds[i]);
                if(visited[i])WriteMatrix(w,corrections[i]);
                WriteMatrix(w,OriginalBodyMatrixMath.Multiply(inverse,worlds[i]));
            }
            w.Write(state.Length);
            for(int i=0;i<state.Length;i++)
            {
                foreach(int index in new[]{30,31,36,37})w.Write(state[i][index]);
                WriteMatrix(w,entryCorrection[i]);
            }
        }
        private static void WriteMatrix(BinaryWriter w,Matrix4x4 m)
        {
            for(int i=0;i<4;i++)for(int j=0;j<4;j++)w.Write(m[i,j]);
        }
    }
    public static class OriginalAuxiliaryWorldProof
    {
        private static Matrix4x4 Matrix(BinaryReader r)
        {
            var m=new Matrix4x4();for(int i=0;i<4;i++)for(int j=0;j<4;j++)m[i,j]=r.ReadSingle();return m;
        }
        /// <summary>
        /// One world object serves every case, so slot state and entry corrections carry from case
        /// to case. capacity fixes the slot count, and each case must supply that many 52-float
        /// records.
        /// </summary>
        public static void Run(string input,string output)
        {
            using(var r=new BinaryReader(File.OpenRead(input)))using(var w=new BinaryWriter(File.Create(output)))
            {
                if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWAWX1"||r.ReadInt32()!=1)throw new InvalidDataException("Auxiliary world input");
                int cases=r.ReadInt32(),capacity=r.ReadInt32();w.Write(Encoding.ASCII.GetBytes("HWEWAWR1"));w.Write(1);w.Write(cases);
                var observer=new OriginalAuxiliaryWorld(capacity);
                for(int item=0;item<cases;item++)
                {
                    // Per case: bone count, actor matrix, parents, pair count and pairs, initial
                    // worlds, then capacity records of 52 floats.
                    int boneCount=r.ReadInt32();var actor=Matrix(r);var parents=new int[boneCount];for(int i=0;i<boneCount;i++)parents[i]=r.ReadInt32();
                    int pairCount=r.ReadInt32();var pairs=new int[pairCount,2];for(int i=0;i<pairCount;i++)for(int j=0;j<2;j++)pairs[i,j]=r.ReadInt32();
                    var initial=new Matrix4x4[boneCount];for(int i=0;i<boneCount;i++)initial[i]=Matrix(r);
                    var controls=new float[capacity][];for(int i=0;i<capacity;i++){controls[i]=new float[52];for(int j=0;j<52;j++)controls[i][j]=r.ReadSingle();}
                    observer.Apply(initial,parents,pairs,controls);observer.Write(w,actor);
                }
                if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Auxiliary world EOF");
            }
        }
    }
    /// <summary>
    /// Pose must have stored a Deform pose under the key Observe reads before Observe runs. Each
    /// Observe consumes eight four-float targets, and Dispose checks that the target stream was
    /// used up.
    /// </summary>
    public sealed class OriginalTaskWorldObserver:IDisposable
    {
        private readonly int[] parents;
        private readonly int[,] pairs;
        private readonly OriginalConstraints constraints;
        private readonly BinaryWriter output;
        private readonly BinaryReader targets;
        private readonly OriginalAuxiliaryWorld aiming=new OriginalAuxiliaryWorld(8);
        private readonly Dictionary<uint,float[]> poses=new Dictionary<uint,float[]>();
        public Action<int,Matrix4x4[],Matrix4x4,Dictionary<uint,float[]>> Present;
        private static float[] Floats(BinaryReader r,int n){var v=new float[n];for(int i=0;i<n;i++)v[i]=r.ReadSingle();return v;}
        /// <summary>
        /// Reverses Bits in OriginalAuxiliaryWorld by placing a uint's exact bits in a float field.
        /// </summary>
        private static float Bits(uint value){return BitConverter.ToSingle(BitConverter.GetBytes(value),0);}
        /// <summary>
        /// Reads four sampler floats, 78 bone parents, constraint data and bone pairs from assets,
        /// which must end exactly there. The target file must open with its tag and the values 1,
        /// 119 and 8, and it stays open until Dispose.
        /// </summary>
        public OriginalTaskWorldObserver(string assets,string targetEnvironment,string result)
        {
            using(var r=new BinaryReader(File.OpenRead(assets)))
            {
                if(Encoding.ASCII.GetString(r.ReadBytes(8))!="HWEWTWS1"||r.ReadInt32()!=1)throw new InvalidDataException("Task world assets");
                var w=Floats(r,4);parents=new int[78];for(int i=0;i<78;i++)parents[i]=r.ReadInt32();
                constraints=new OriginalConstraints(OriginalConstraints.Read(r),parents,new OriginalPoseSampler(78,w[0],w[1],w[2],w[3]));
                int count=r.ReadInt32();pairs=new int[count,2];for(int i=0;i<count;i++)for(int j=0;j<2;j++)pairs[i,j]=r.ReadInt32();
                if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Task world assets EOF");
            }
            targets=new BinaryReader(File.OpenRead(targetEnvironment));
            if(Encoding.ASCII.GetString(targets.ReadBytes(8))!="HWEWTWT1"||targets.ReadInt32()!=1||targets.ReadInt32()!=119||targets.ReadInt32()!=8)
                throw new InvalidDataException("Task world targets");
            output=new BinaryWriter(File.Create(result));output.Write(Encoding.ASCII.GetBytes("HWEWTWR1"));output.Write(1);output.Write(119);
        }
        /// <summary>
        /// Only poses named Deform are kept, as copies, and a later pose with the same key replaces
        /// the earlier one.
        /// </summary>
        public void Pose(uint key,string name,float[] pose){if(name=="Deform")poses[key]=(float[])pose.Clone();}
        private static void Matrix(BinaryWriter w,Matrix4x4 m){for(int i=0;i<4;i++)for(int j=0;j<4;j++)w.Write(m[i,j]);}
        public void Observe(int index,Matrix4x4 actor,OriginalAuxiliaryAimPool pool)
        {
            // The dictionary indexer throws KeyNotFoundException if no Deform pose was stored
            // under this key.
            var hand=poses[0xc1cf2d92u];var local=new Matrix4x4[78];
            for(int bone=0;bone<78;bone++)
            {
                int p=bone*10;
                var l=OriginalBodyMatrixMath.TRS(new Vector3(hand[p],hand[p+1],hand[p+2]),new Quaternion(hand[p+3],hand[p+4],hand[p+5],hand[p+6]),new Vector3(hand[p+7],hand[p+8],hand[p+9]));
                // Bones are filled in index order, so a parent needs a lower index than its child
                // for its chained matrix to be ready.
                local[bone]=parents[bone]<0?l:OriginalBodyMatrixMath.Multiply(local[parents[bone]],l);
            }
            local=constraints.Apply(local);var initialWorlds=new Matrix4x4[78];for(int i=0;i<78;i++)initialWorlds[i]=OriginalBodyMatrixMath.Multiply(actor,local[i]);
            var records=new float[8][];
            for(int slot=0;slot<8;slot++)
            {
                var source=pool.Slots[slot];var fields=new float[52];
                for(int i=0;i<4;i++)fields[16+i]=targets.ReadSingle();
                fields[22]=source.Ease.Value;fields[27]=Bits(source.Bone);fields[28]=Bits(source.Priority);fields[29]=Bits((uint)source.Mode);
                for(int i=0;i<4;i++){fields[32+i]=source.Ranges[i];fields[38+i]=source.Ranges[4+i];}
                // Three flags packed into one integer at bits 0, 8 and 16.
                fields[42]=Bits((uint)((source.FreezeA?1:0)|(source.FreezeB?256:0)|(source.Removing?0x10000:0)));
                fields[47]=source.Secondary.Value;fields[48]=source.Secondary.Elapsed;fields[49]=source.Secondary.Duration;records[slot]=fields;
            }
            // Output per observation: index, actor and the 78 pre-aim worlds, followed by the aim
            // pass's own record.
            var worlds=aiming.Apply(initialWorlds,parents,pairs,records);output.Write(index);Matrix(output,actor);
            for(int i=0;i<78;i++)Matrix(output,initialWorlds[i]);aiming.Write(output,actor);
            var inverse=OriginalMatrixInverse.Invert(actor);var local2=new Matrix4x4[78];
            for(int bone=0;bone<78;bone++)local2[bone]=OriginalBodyMatrixMath.Multiply(inverse,worlds[bone]);
            // Present receives the corrected worlds relative to actor, together with the shared
            // pose table.
            if(Present!=null)Present(index,local2,actor,poses);
        }
        public void Dispose()
        {
            // Throws before closing either stream if target values remain unread.
            if(targets.BaseStream.Position!=targets.BaseStream.Length)throw new InvalidDataException("Task world targets unused");
            targets.Dispose();output.Dispose();
        }
    }
}
