/*
 * Runs a three-level particle hierarchy on the GPU through NativeCompute: one kind-6 root, kind-9
 * emitters under it and kind-1 billboard leaves under those. Each level lives in a Pool of up to
 * 16 slots. The constructor validates the source graph and allocates every buffer in one scope.
 * Spawn resets that state and launches the root. Each Tick then runs KineticNull, SpawnEmitter,
 * KineticEmitter, Spawn, Init1–3 and Billboard in that order, builds geometry and reads results
 * back in one packed copy, whose counters drive pool swaps and statistics.
 */
using System;

namespace EvsaVel.OriginalEffects {
    public sealed class ImpactGraph : IDisposable {
        public const int Capacity=16;
        /// <summary>
        /// Free holds free slot indices. A and B alternate as the live-slot lists: a pass reads
        /// Used and writes survivors to Next, and Swap then exchanges them. ObjectBytes and
        /// MatrixBytes are the CPU-side copies that readback fills.
        /// </summary>
        private sealed class Pool { public NativeCompute.Storage Free,A,B,Objects,Matrices,Used,Next; public IntPtr ObjectStage,MatrixStage; public byte[] ObjectBytes,MatrixBytes; public int Count,Stride; }
        private readonly ParticlePrograms programs; private readonly ParticleDefinition definition; private readonly NativeCompute g;
        private readonly NativeCompute.Scope scope; private readonly Pool nulls,emitters,leaves;
        /// <summary>
        /// counters holds eight uints whose byte offsets are used by Tick: 0 generated/initialize,
        /// 4 the list being processed, 8/12/16 next null/emitter/leaf counts, 20 children, 24
        /// generated particles, 28 leaves in use.
        /// </summary>
        private readonly NativeCompute.Storage cpu,zero,children,generated,parentFree,parents,groupFree,groupUsed,groups,initialize,counters,cpuParent;
        private readonly IntPtr info,shared,system,environment,field,countStage,indexStage,parentStage,packedStage;
        private readonly int root; public readonly BillboardGeometry Geometry;
        /// <summary>
        /// Spawn zeroes these statistics, and each Tick adds to them.
        /// </summary>
        public int Steps,GeneratedChildren,GeneratedParticles,MaximumLeafCount,NativeParentWrites; public bool CaptureParentQA; public bool Disposed { get; private set; }
        /// <summary>
        /// counterBytes mirrors the eight counters, and indexBytes mirrors the 16 slot indices of
        /// the leaves' Next list. ParentBytes is refreshed only while CaptureParentQA is set.
        /// </summary>
        private readonly byte[] counterBytes=new byte[32],indexBytes=new byte[64]; public int[] AliveSlots=new int[0]; public byte[] ParentBytes=new byte[1536];
        public int NullCount{get{return nulls.Count;}}
        public int EmitterCount{get{return emitters.Count;}}
        public int LeafCount{get{return leaves.Count;}}
        /// <summary>
        /// False until Spawn succeeds, which makes Tick return without doing anything.
        /// </summary>
        public bool Alive{get{return nulls.Count+emitters.Count+leaves.Count>0;}}
        public byte[] ParticleBytes{get{return leaves.ObjectBytes;}}
        public byte[] MatrixBytes{get{return leaves.MatrixBytes;}}
        /// <summary>
        /// Sixteen consecutive uints starting at offset; Indices(4096) yields 4096..4111.
        /// </summary>
        private static byte[] Indices(uint offset=0){byte[] b=new byte[64];for(int i=0;i<Capacity;i++)NativeCompute.Put(b,i*4,offset+(uint)i);return b;}
        /// <summary>
        /// Writes 1.0 at floats 0, 5, 10 and 15 (the diagonal of a row-major 4×4 block in the first
        /// 64 bytes) and at byte 68.
        /// </summary>
        private static byte[] Parent(){byte[] b=new byte[96];for(int i=0;i<4;i++)NativeCompute.PutFloat(b,i*20,1);NativeCompute.PutFloat(b,68,1);return b;}
        /// <summary>
        /// Free starts as the full list 0..15 and both live lists start zeroed. MatrixBytes is 1024
        /// bytes, one 64-byte matrix per slot.
        /// </summary>
        private Pool Create(int stride){var p=new Pool{Stride=stride,ObjectBytes=new byte[Capacity*stride],MatrixBytes=new byte[1024]};p.Free=g.Structured(scope,Indices(),4,true,true);p.A=g.Structured(scope,new byte[64],4,true,true);p.B=g.Structured(scope,new byte[64],4,true,true);p.Objects=g.Structured(scope,p.ObjectBytes,stride,true,false);p.Matrices=g.Structured(scope,p.MatrixBytes,64,true,false);p.ObjectStage=g.Buffer(scope,p.ObjectBytes,0,3,0x20000,0);p.MatrixStage=g.Buffer(scope,p.MatrixBytes,0,3,0x20000,0);p.Used=p.A;p.Next=p.B;return p;}
        /// <summary>
        /// Exactly one parentless element is allowed, and it must be kind 6. Any kind-6 element
        /// must be that root. A kind-9 element needs a kind-6 parent and exactly one kind-1 child.
        /// Every other element must be kind 1 with no children.
        /// </summary>
        public ImpactGraph(ParticlePrograms p,ParticleDefinition d){programs=p;definition=d;g=p.GPU;root=-1;int roots=0;foreach(Element e in d.Source.Elements)if(e.Parent<0){roots++;if(e.Kind!=6)throw new ArgumentException("Impact graph requires one finite null root");}for(int i=0;i<d.Source.Elements.Length;i++){var e=d.Source.Elements[i];if(e.Kind==6){if(e.Parent>=0)throw new ArgumentException("Nested null tasks not integrated");root=i;}else if(e.Kind==9){if(e.Parent<0||d.Source.Elements[e.Parent].Kind!=6||e.Children.Length!=1||d.Source.Elements[e.Children[0]].Kind!=1)throw new ArgumentException("Impact source emitter graph");}else if(e.Kind!=1||e.Children.Length!=0)throw new ArgumentException("Impact graph currently billboard leaves only");}if(roots!=1||root<0)throw new ArgumentException("Impact source root");
            // Every allocation goes into one scope inside try, so a failure part-way disposes
            // whatever exists before rethrowing. cpu holds a single fixed 64-byte record that
            // carries the root element index at byte 20.
            scope=g.NewScope();try{nulls=Create(368);emitters=Create(64);leaves=Create(640);Geometry=new BillboardGeometry(p,d,Capacity);byte[] ib=new byte[64];NativeCompute.Put(ib,Capacity,1u);NativeCompute.Put(ib,20,(uint)root);NativeCompute.Put(ib,32,6u);NativeCompute.Put(ib,36,uint.MaxValue);NativeCompute.Put(ib,44,12345u);NativeCompute.Put(ib,48,uint.MaxValue);cpu=g.Structured(scope,ib,64,false,false);zero=g.UInts(scope,new byte[32]);children=g.Structured(scope,new byte[1024],64,true,true);generated=g.Structured(scope,new byte[1024],64,true,true);parentFree=g.Structured(scope,Indices(4096),4,true,true);parents=g.Structured(scope,new byte[1536],96,true,false);groupFree=g.Structured(scope,Indices(),4,true,true);groupUsed=g.Structured(scope,new byte[64],4,true,true);groups=g.Structured(scope,new byte[1536],96,true,false);initialize=g.Structured(scope,new byte[64],4,true,true);counters=g.UInts(scope,new byte[32]);cpuParent=g.Structured(scope,Parent(),96,false,false);info=g.Buffer(scope,new byte[Capacity],4,0,0,0);shared=g.Buffer(scope,new byte[Capacity],4,0,0,0);system=g.Buffer(scope,NativeCompute.Words(1,1,1,0,345,0,0,0),4,0,0,0);environment=g.Buffer(scope,new byte[272],4,0,0,0);field=g.Buffer(scope,new byte[368],4,0,0,0);countStage=g.Buffer(scope,new byte[32],0,3,0x20000,0);indexStage=g.Buffer(scope,new byte[64],0,3,0x20000,0);parentStage=g.Buffer(scope,new byte[1536],0,3,0x20000,0);packedStage=g.Buffer(scope,new byte[20096],0,3,0x20000,0);}catch{Dispose();throw;}}
        /// <summary>
        /// Binds the inputs shared by every pass. Each pass calls this after binding its own slot-0
        /// inputs.
        /// </summary>
        private void Common(){g.SRV(12,definition.Elements.SRV,definition.Curves,cpuParent.SRV,definition.Textures.SRV,definition.MeshEmitter.SRV);g.Sampler(7,programs.Sampler);g.Constants(11,shared,system);}
        /// <summary>
        /// Copies the source list's counter into counters at offset and reads it back
        /// synchronously. Values outside 0..16 throw.
        /// </summary>
        private int Count(NativeCompute.Storage source,int offset){g.Count(counters.Buffer,(uint)offset,source.UAV);g.Read(counters.Buffer,countStage,counterBytes);int count=BitConverter.ToInt32(counterBytes,offset);if(count<0||count>Capacity)throw new InvalidOperationException("Native impact graph capacity");return count;}
        private void ResetPool(Pool p){g.Update(p.Free.Buffer,Indices());g.Update(p.Objects.Buffer,new byte[p.ObjectBytes.Length]);p.Count=0;p.Used=p.A;p.Next=p.B;}
        /// <summary>
        /// Clears all pools and shared buffers, writes the seed into shared and runs SpawnNull
        /// once. Exactly one live root must result, or an exception is thrown.
        /// </summary>
        public void Spawn(uint seed){if(Disposed)throw new ObjectDisposedException("Native impact graph");g.Clear();ResetPool(nulls);ResetPool(emitters);ResetPool(leaves);g.Update(parentFree.Buffer,Indices(4096));g.Update(groupFree.Buffer,Indices());g.Update(parents.Buffer,new byte[1536]);g.Update(groups.Buffer,new byte[1536]);g.Update(cpuParent.Buffer,Parent());g.Update(counters.Buffer,new byte[32]);g.Update(zero.Buffer,new byte[32]);g.Update(shared,NativeCompute.Words(seed,1065353216u,0,1065353216u));g.Update(info,NativeCompute.Words(1,6,0,0));g.SRV(0,cpu.SRV,children.SRV,zero.SRV);Common();g.Constants(0,info);g.Outputs(new[]{nulls.Free.UAV,nulls.Used.UAV,nulls.Objects.UAV,parentFree.UAV,IntPtr.Zero,IntPtr.Zero,parents.UAV},new uint[]{Capacity,0,0,Capacity,0,0,0});g.Execute(programs.SpawnNull,1);g.Clear();nulls.Count=Count(nulls.Used,4);if(nulls.Count!=1)throw new InvalidOperationException("Source null spawn missing");Steps=GeneratedChildren=GeneratedParticles=MaximumLeafCount=NativeParentWrites=0;}
        private void Swap(Pool p,int count){p.Count=count;NativeCompute.Storage old=p.Used;p.Used=p.Next;p.Next=old;}
        /// <summary>
        /// Reads from counterBytes as last filled by ReadPacked, so it needs no GPU round trip.
        /// </summary>
        private int Bounded(int offset){int count=BitConverter.ToInt32(counterBytes,offset);if(count<0||count>Capacity)throw new InvalidOperationException("Native impact graph counter capacity");return count;}
        /// <summary>
        /// camera must hold 16 or 19 floats. The first 16 go to env bytes 0–63, and the optional
        /// extra three go to bytes 192–203. Each pass counts its input list into counters, binds
        /// inputs and outputs, then runs. On the first step, SpawnEmitter and Spawn receive
        /// Capacity/0 for the free/used lists, and later steps receive uint.MaxValue. After the
        /// packed readback, pools swap using counters 8, 12 and 16. Counters 20 and 24 accumulate,
        /// and 28 tracks the peak. AliveSlots lists the leaves' live slots, each checked to lie in
        /// 0..15.
        /// </summary>
        public void Tick(float[] camera){if(!Alive)return;if(camera.Length!=Capacity&&camera.Length!=19)throw new ArgumentException("Source camera matrix");g.Clear();byte[] env=new byte[272];Buffer.BlockCopy(camera,0,env,0,64);for(int half=64;half<=128;half+=64)for(int i=0;i<4;i++)NativeCompute.PutFloat(env,half+i*20,1);for(int i=0;i<4;i++)NativeCompute.PutFloat(env,208+i*4,1);if(camera.Length==19)for(int i=0;i<3;i++)NativeCompute.PutFloat(env,192+i*4,camera[16+i]);g.Update(environment,env);g.Count(counters.Buffer,4,nulls.Used.UAV);g.SRV(0,nulls.Used.SRV,counters.SRV);Common();g.Constants(0,environment);g.Constants(13,field);g.Outputs(new[]{nulls.Objects.UAV,nulls.Matrices.UAV,children.UAV,nulls.Free.UAV,nulls.Next.UAV,IntPtr.Zero,parents.UAV},new uint[]{uint.MaxValue,uint.MaxValue,0,uint.MaxValue,0,0,uint.MaxValue});g.Execute(programs.KineticNull,Capacity);g.Clear();g.Count(counters.Buffer,8,nulls.Next.UAV);g.Count(zero.Buffer,0,children.UAV);g.Update(info,NativeCompute.Words(0,0,0,0));g.SRV(0,cpu.SRV,children.SRV,zero.SRV);Common();g.Constants(0,info);g.Outputs(new[]{emitters.Free.UAV,emitters.Used.UAV,emitters.Objects.UAV,groupFree.UAV,groupUsed.UAV,groups.UAV,parents.UAV},new uint[]{(uint)(Steps==0?Capacity:-1),(uint)(Steps==0?0:-1),uint.MaxValue,(uint)(Steps==0?Capacity:-1),(uint)(Steps==0?0:-1),uint.MaxValue,uint.MaxValue});g.Execute(programs.SpawnEmitter,Capacity);g.Clear();g.Count(counters.Buffer,4,emitters.Used.UAV);g.SRV(0,emitters.Used.SRV,counters.SRV);Common();g.Constants(0,environment);g.Outputs(new[]{generated.UAV,IntPtr.Zero,emitters.Objects.UAV,emitters.Free.UAV,emitters.Next.UAV,groups.UAV,parents.UAV},new uint[]{0,0,uint.MaxValue,uint.MaxValue,0,uint.MaxValue,uint.MaxValue});g.Execute(programs.KineticEmitter,Capacity);g.Clear();g.Count(counters.Buffer,12,emitters.Next.UAV);g.Count(counters.Buffer,0,generated.UAV);g.Update(info,NativeCompute.Words(0,1,0,0));g.SRV(0,counters.SRV,generated.SRV,cpu.SRV,children.SRV,zero.SRV);Common();g.Constants(0,info);g.Outputs(new[]{leaves.Free.UAV,leaves.Used.UAV,leaves.Objects.UAV,groupFree.UAV,groupUsed.UAV,groups.UAV,parents.UAV,initialize.UAV},new uint[]{(uint)(Steps==0?Capacity:-1),(uint)(Steps==0?0:-1),uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,uint.MaxValue,0});g.Execute(programs.Spawn,Capacity);g.Clear();g.Count(counters.Buffer,24,generated.UAV);g.Count(counters.Buffer,0,initialize.UAV);g.SRV(0,counters.SRV,initialize.SRV);Common();g.Outputs(new[]{leaves.Objects.UAV},new uint[]{uint.MaxValue});g.Execute(programs.Init1,Capacity);g.Execute(programs.Init2,Capacity);g.Execute(programs.Init3,Capacity);g.Clear();g.Count(counters.Buffer,4,leaves.Used.UAV);g.Count(counters.Buffer,28,leaves.Used.UAV);g.SRV(0,leaves.Used.SRV,counters.SRV);Common();g.Constants(0,environment);g.Constants(13,field);g.Outputs(new[]{leaves.Objects.UAV,leaves.Matrices.UAV,leaves.Free.UAV,leaves.Next.UAV,groups.UAV,IntPtr.Zero,parents.UAV},new uint[]{uint.MaxValue,uint.MaxValue,uint.MaxValue,0,uint.MaxValue,0,uint.MaxValue});g.Execute(programs.Billboard,Capacity);g.Clear();g.Count(counters.Buffer,16,leaves.Next.UAV);g.Count(counters.Buffer,20,children.UAV);Geometry.Tick(leaves.Next,leaves.Objects,leaves.Matrices,environment);if(CaptureParentQA)g.ReadPacked(packedStage,new[]{counters.Buffer,leaves.Objects.Buffer,leaves.Matrices.Buffer,leaves.Next.Buffer,Geometry.Counts.Buffer,Geometry.Info.Buffer,Geometry.Vertices.Buffer,parents.Buffer},new[]{counterBytes,leaves.ObjectBytes,leaves.MatrixBytes,indexBytes,Geometry.CountBytes,Geometry.InfoBytes,Geometry.VertexBytes,ParentBytes});else g.ReadPacked(packedStage,new[]{counters.Buffer,leaves.Objects.Buffer,leaves.Matrices.Buffer,leaves.Next.Buffer,Geometry.Counts.Buffer,Geometry.Info.Buffer,Geometry.Vertices.Buffer},new[]{counterBytes,leaves.ObjectBytes,leaves.MatrixBytes,indexBytes,Geometry.CountBytes,Geometry.InfoBytes,Geometry.VertexBytes});Geometry.ReadComplete();Swap(nulls,Bounded(8));Swap(emitters,Bounded(12));Swap(leaves,Bounded(Capacity));GeneratedChildren+=Bounded(20);GeneratedParticles+=Bounded(24);MaximumLeafCount=Math.Max(MaximumLeafCount,Bounded(28));if(nulls.Count>0)NativeParentWrites++;AliveSlots=new int[leaves.Count];if(leaves.Count>0)for(int i=0;i<leaves.Count;i++){int slot=BitConverter.ToInt32(indexBytes,i*4);if(slot<0||slot>=Capacity)throw new InvalidOperationException("Native graph leaf bounds");AliveSlots[i]=slot;}Steps++;}
        /// <summary>
        /// Replaces cpuParent with the Parent() pattern plus uint 1 at byte 84. Later passes see it
        /// because Common binds cpuParent.
        /// </summary>
        public void Delete(){byte[] b=Parent();NativeCompute.Put(b,84,1);g.Clear();g.Update(cpuParent.Buffer,b);}
        /// <summary>
        /// Repeat calls do nothing. The null checks let the constructor's failure path call this
        /// with partial state.
        /// </summary>
        public void Dispose(){if(Disposed)return;Disposed=true;if(g!=null)g.Clear();if(Geometry!=null)Geometry.Dispose();if(scope!=null)scope.Dispose();}
    }
}
