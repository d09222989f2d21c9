/*
 * Runs a fixed four-element particle effect on the GPU: one root "null" particle emits children,
 * which become sprite and model leaf particles, each kind held in its own 16-slot pool. Spawn
 * resets every pool and list and runs the root spawn shader once. Each Tick then advances the
 * root, spawns leaves on the first step only, advances both leaf pools, builds draw data through
 * BillboardGeometry and ModelGeometry, and reads it all back in one packed copy. A shared 32-byte
 * counters buffer carries list sizes between passes and back to the CPU. Until Spawn sets the root
 * count, Alive is false and Tick does nothing.
 */
namespace EvsaVel.OriginalEffects {
 using System;
 public sealed class FlightGraph : IDisposable {
  public const int Capacity=16;readonly ParticlePrograms programs;readonly ParticleDefinition definition;readonly NativeCompute g;readonly NativeCompute.Scope scope;
  /// <summary>
  /// The counters buffer is laid out by byte offset: 0 holds the init batch size, 4 the live input
  /// count, 8, 12 and 16 the null, sprite and model survivors, 20 the children, and 24 and 28 the
  /// sprite and model spawns.
  /// </summary>
  readonly Pool nulls,sprites,models;readonly NativeCompute.Storage cpu,empty,childCounter,children,parents,parentFree,groupFree,groupUsed,groups,initialize,counters,cpuParent;
  readonly IntPtr info,shared,system,environment,field,packedStage;
  public readonly ModelGeometry ModelGeometry;public readonly BillboardGeometry Geometry;public int Steps,GeneratedChildren,SpawnedParticles;public bool CaptureParentQA,Disposed;
  /// <summary>
  /// Kind is 1 for the sprite pool and 3 for the model pool. Particles and Matrices are overwritten
  /// by each Tick's readback, and Slots lists which of the 16 slots are live.
  /// </summary>
  public sealed class View{public int Kind;public byte[] Particles,Matrices;public int[] Slots=new int[0];}
  /// <summary>
  /// A and B are the two used lists that trade places each tick: Used is read, and Next receives
  /// the survivors. Indices receives the readback of Next as 16 uints.
  /// </summary>
  sealed class Pool{public NativeCompute.Storage Free,A,B,Used,Next,Objects,Matrix;public View View;public int Count;public byte[] Indices=new byte[64];}
  public View Sprites{get{return sprites.View;}}public View Models{get{return models.View;}}public bool Alive{get{return nulls.Count+sprites.Count+models.Count>0;}}public int LeafCount{get{return sprites.Count+models.Count;}}
  /// <summary>
  /// Builds the 16-entry list start, start+1, …; for example, start 4096 gives 4096..4111.
  /// </summary>
  static byte[] Indices(uint start=0){byte[] v=new byte[64];for(int i=0;i<Capacity;i++)NativeCompute.Put(v,i*4,start+(uint)i);return v;}
  /// <summary>
  /// Sets 1.0 at bytes 0, 20, 40 and 60, which are floats 0, 5, 10 and 15, the diagonal of a 4x4
  /// matrix, plus 1.0 at byte 68.
  /// </summary>
  static byte[] Parent(){byte[] v=new byte[96];for(int i=0;i<4;i++)NativeCompute.PutFloat(v,i*20,1f);NativeCompute.PutFloat(v,68,1f);return v;}
  /// <summary>
  /// Matrices holds 1024 bytes, which is 16 matrices of 64 bytes each. The free list starts as
  /// 0..15, Used starts as A and Next as B.
  /// </summary>
  Pool Create(int stride,int kind){var p=new Pool{View=new View{Kind=kind,Particles=new byte[Capacity*stride],Matrices=new byte[1024]}};p.Free=g.Structured(scope,Indices(0),4,true,true);p.A=g.Structured(scope,new byte[64],4,true,true);p.B=g.Structured(scope,new byte[64],4,true,true);p.Used=p.A;p.Next=p.B;p.Objects=g.Structured(scope,p.View.Particles,stride,true,false);p.Matrix=g.Structured(scope,p.View.Matrices,64,true,false);return p;}
  readonly byte[] counterBytes=new byte[32];public byte[] ParentBytes=new byte[1536];
  public FlightGraph(ParticlePrograms p,ParticleDefinition d){
   // Accepts only this exact shape: four elements, where the root has kind 6, no parent and three
   // children, element 1 has kind 3 and that mesh hash, and elements 2 and 3 have kind 1.
   programs=p;definition=d;g=p.GPU;var e=d.Source.Elements;if(e.Length!=4||e[0].Kind!=6||e[0].Parent!=-1||e[0].Children.Length!=3||e[1].Kind!=3||e[1].MeshHash!=3422290885||e[2].Kind!=1||e[3].Kind!=1)throw new ArgumentException("Original flight graph topology");
   // Because && binds tighter than ||, the emit-delay check applies to the root as well, while
   // only non-root elements must have element 0 as their parent.
   for(int i=0;i<4;i++)if((e[i].ActionFlags&1)==0||(i>0&&e[i].Parent!=0||e[i].EmitDelay!=0))throw new ArgumentException("Original persistent flight flags");
   // If any step fails, Dispose releases whatever was already built, which is why Dispose tests
   // its fields for null.
   scope=g.NewScope();try{nulls=Create(368,6);sprites=Create(640,1);models=Create(640,3);Geometry=new BillboardGeometry(p,d,Capacity);ModelGeometry=new ModelGeometry(p,d,Capacity);
   byte[] a=new byte[64];NativeCompute.Put(a,16,1);NativeCompute.Put(a,20,0);NativeCompute.Put(a,32,6);NativeCompute.Put(a,36,uint.MaxValue);NativeCompute.Put(a,44,12345);NativeCompute.Put(a,48,uint.MaxValue);cpu=g.Structured(scope,a,64,false,false);
   // parentFree is filled with 4096..4111, while the other free lists start at 0.
   empty=g.UInts(scope,new byte[32]);childCounter=g.UInts(scope,new byte[32]);children=g.Structured(scope,new byte[1024],64,true,true);parents=g.Structured(scope,new byte[1536],96,true,false);parentFree=g.Structured(scope,Indices(4096),4,true,true);groupFree=g.Structured(scope,Indices(0),4,true,true);groupUsed=g.Structured(scope,new byte[64],4,true,true);groups=g.Structured(scope,new byte[1536],96,true,false);initialize=g.Structured(scope,new byte[64],4,true,true);counters=g.UInts(scope,new byte[32]);cpuParent=g.Structured(scope,Parent(),96,false,false);
   // The 34784 bytes of packedStage are the sum of every array Tick reads back with parent capture
   // on: 32 + 10240 + 1024 + 64 for the counters and sprites, the same 21328 again for models, 32
   // + 4096 + 3072 for billboards, 32 + 1024 + 2304 for models, and 1536 for parents.
   info=g.Buffer(scope,new byte[16],4,0,0,0);shared=g.Buffer(scope,new byte[16],4,0,0,0);system=g.Buffer(scope,NativeCompute.Words(1,1,1,0,345,0,0,0),4,0,0,0);environment=g.Buffer(scope,new byte[272],4,0,0,0);field=g.Buffer(scope,new byte[368],4,0,0,0);packedStage=g.Buffer(scope,new byte[34784],0,3,131072,0);
   }catch{Dispose();throw;}}
  /// <summary>
  /// Binds the resources that every pass reads at slots 12 and up, sampler 7 and constants 11; each
  /// pass binds its own slots from 0 first.
  /// </summary>
  void Common(){g.SRV(12,definition.Elements.SRV,definition.Curves,cpuParent.SRV,definition.Textures.SRV,definition.MeshEmitter.SRV);g.Sampler(7,programs.Sampler);g.Constants(11,shared,system);}
  /// <summary>
  /// Refills the free list with 0..15, zeroes the particle storage and points Used back to A.
  /// </summary>
  void Reset(Pool p){g.Update(p.Free.Buffer,Indices(0));g.Update(p.Objects.Buffer,new byte[p.View.Particles.Length]);p.Count=0;p.Used=p.A;p.Next=p.B;p.View.Slots=new int[0];}
  public void Spawn(uint seed){
   if(Disposed)throw new ObjectDisposedException("Source flight graph");g.Clear();Reset(nulls);Reset(sprites);Reset(models);g.Update(parentFree.Buffer,Indices(4096));g.Update(groupFree.Buffer,Indices(0));g.Update(parents.Buffer,new byte[1536]);g.Update(groups.Buffer,new byte[1536]);g.Update(cpuParent.Buffer,Parent());g.Update(counters.Buffer,new byte[32]);g.Update(childCounter.Buffer,new byte[32]);g.Update(shared,NativeCompute.Words(seed,1065353216u,0,1065353216u));g.Update(info,NativeCompute.Words(1,6,0,0));
   // SpawnNull runs as one group with the free and parentFree counters seeded to 16 and the used
   // counter to 0. The root count is set to 1 directly, not read back.
   g.SRV(0,cpu.SRV,children.SRV,empty.SRV);Common();g.Constants(0,info);g.Outputs(new[]{nulls.Free.UAV,nulls.Used.UAV,nulls.Objects.UAV,parentFree.UAV,IntPtr.Zero,IntPtr.Zero,parents.UAV},new[]{16u,0u,0u,16u,0u,0u,0u});g.Execute(programs.SpawnNull,1);g.Clear();nulls.Count=1;Steps=GeneratedChildren=SpawnedParticles=0;
  }
  void SpawnLeaves(Pool p,int kind,uint initCountOffset,bool first){
   g.Update(info,NativeCompute.Words(0,(uint)kind,0,0));g.SRV(0,empty.SRV,cpu.SRV,cpu.SRV,children.SRV,childCounter.SRV);Common();g.Constants(0,info);
   // Only on step 0 are the pool's free and used counters seeded, to Capacity and 0, and the
   // shared group lists are seeded only for the first pool, so both leaf pools draw from one group
   // free list. On later steps those counters get 0xffffffff.
   g.Outputs(new[]{p.Free.UAV,p.Used.UAV,p.Objects.UAV,groupFree.UAV,groupUsed.UAV,groups.UAV,parents.UAV,initialize.UAV},new[]{Steps==0?(uint)Capacity:0xffffffffu,Steps==0?0x00000000u:0xffffffffu,0xffffffffu,Steps==0&&first?(uint)Capacity:0xffffffffu,Steps==0&&first?0x00000000u:0xffffffffu,0xffffffffu,0xffffffffu,0x00000000u});g.Execute(programs.Spawn,Capacity);g.Clear();
   // The initialize count is copied to byte 0, which the three init programs read, and to
   // initCountOffset, 24 or 28, for the SpawnedParticles total. Init1 to Init3 run in that order
   // on the same objects.
   g.Count(counters.Buffer,0,initialize.UAV);g.Count(counters.Buffer,initCountOffset,initialize.UAV);g.SRV(0,counters.SRV,initialize.SRV);Common();g.Outputs(new[]{p.Objects.UAV},new[]{0xffffffffu});g.Execute(programs.Init1,Capacity);g.Execute(programs.Init2,Capacity);g.Execute(programs.Init3,Capacity);g.Clear();
  }
  void Kinetic(Pool p,IntPtr shader,uint offset){
   // Stores the live count at byte 4 for the shader, appends survivors to Next from a zero
   // counter, and then records the size of Next at offset.
   g.Count(counters.Buffer,4,p.Used.UAV);g.SRV(0,p.Used.SRV,counters.SRV);Common();g.Constants(0,environment);g.Constants(13,field);g.Outputs(new[]{p.Objects.UAV,p.Matrix.UAV,p.Free.UAV,p.Next.UAV,groups.UAV,IntPtr.Zero,parents.UAV},new uint[]{0xffffffffu,0xffffffffu,0xffffffffu,0,0xffffffffu,0,0xffffffffu});g.Execute(shader,Capacity);g.Clear();g.Count(counters.Buffer,offset,p.Next.UAV);
  }
  /// <summary>
  /// Throws on any read-back count outside 0..16.
  /// </summary>
  int Count(int offset){int v=BitConverter.ToInt32(counterBytes,offset);if(v<0||v>Capacity)throw new InvalidOperationException("Source flight counter overflow");return v;}
  /// <summary>
  /// The list just written becomes Used for the next tick, and the old Used becomes Next, which is
  /// refilled from zero.
  /// </summary>
  void Swap(Pool p,int count){p.Count=count;var t=p.Used;p.Used=p.Next;p.Next=t;}
  void Read(Pool p){if(p.Count==0){p.View.Slots=new int[0];return;}p.View.Slots=new int[p.Count];for(int i=0;i<p.Count;i++){int j=BitConverter.ToInt32(p.Indices,i*4);if(j<0||j>=Capacity)throw new InvalidOperationException("Source flight index overflow");p.View.Slots[i]=j;}}
  public void Tick(float[] camera){
   // camera holds a 64-byte matrix, optionally followed by three extra floats.
   if(!Alive)return;if(camera.Length!=16&&camera.Length!=19)throw new ArgumentException("Source flight camera");g.Clear();byte[] e=new byte[272];Buffer.BlockCopy(camera,0,e,0,64);
   // Writes an identity matrix at bytes 64 and 128; the steps of 20 bytes reach floats 0, 5, 10
   // and 15.
   for(int offset=64;offset<=128;offset+=64)for(int i=0;i<4;i++)NativeCompute.PutFloat(e,offset+i*20,1f);
   // Sets four 1.0 values at bytes 208..220. A 19-float camera also fills bytes 192..200.
   // KineticNull appends emitted children into children, starting its counter at 0.
   for(int i=0;i<4;i++)NativeCompute.PutFloat(e,208+i*4,1f);if(camera.Length==19)for(int i=0;i<3;i++)NativeCompute.PutFloat(e,192+i*4,camera[16+i]);g.Update(environment,e);g.Count(counters.Buffer,4,nulls.Used.UAV);g.SRV(0,nulls.Used.SRV,counters.SRV);Common();g.Constants(0,environment);g.Constants(13,field);g.Outputs(new[]{nulls.Objects.UAV,nulls.Matrix.UAV,children.UAV,nulls.Free.UAV,nulls.Next.UAV,IntPtr.Zero,parents.UAV},new uint[]{0xffffffff,0xffffffff,0x00000000,0xffffffff,0x00000000,0x00000000,0xffffffff});g.Execute(programs.KineticNull,Capacity);g.Clear();
   // The children count goes to childCounter, which the leaf spawns read, and to byte 20 of
   // counters for GeneratedChildren.
   g.Count(counters.Buffer,8,nulls.Next.UAV);g.Count(childCounter.Buffer,0,children.UAV);g.Count(counters.Buffer,20,children.UAV);
   // After the first step, bytes 24 and 28 are filled from the children count instead of from a
   // leaf spawn.
   if(Steps==0){SpawnLeaves(sprites,1,24,true);SpawnLeaves(models,3,28,false);}else{g.Count(counters.Buffer,24,children.UAV);g.Count(counters.Buffer,28,children.UAV);}
   // Geometry reads the Next lists, which become Used only after the readback below.
   Kinetic(sprites,programs.Billboard,12);Kinetic(models,programs.Model,16);Geometry.Tick(sprites.Next,sprites.Objects,sprites.Matrix,environment);ModelGeometry.Tick(models.Next,models.Objects,models.Matrix,environment);
   // Buffer i is copied into array i. The parents buffer is added at the end only when
   // CaptureParentQA is set.
   g.ReadPacked(packedStage,CaptureParentQA?new[]{counters.Buffer,sprites.Objects.Buffer,sprites.Matrix.Buffer,sprites.Next.Buffer,models.Objects.Buffer,models.Matrix.Buffer,models.Next.Buffer,Geometry.Counts.Buffer,Geometry.Info.Buffer,Geometry.Vertices.Buffer,ModelGeometry.Counts.Buffer,ModelGeometry.Info.Buffer,ModelGeometry.Instances.Buffer,parents.Buffer}:new[]{counters.Buffer,sprites.Objects.Buffer,sprites.Matrix.Buffer,sprites.Next.Buffer,models.Objects.Buffer,models.Matrix.Buffer,models.Next.Buffer,Geometry.Counts.Buffer,Geometry.Info.Buffer,Geometry.Vertices.Buffer,ModelGeometry.Counts.Buffer,ModelGeometry.Info.Buffer,ModelGeometry.Instances.Buffer},CaptureParentQA?new[]{counterBytes,sprites.View.Particles,sprites.View.Matrices,sprites.Indices,models.View.Particles,models.View.Matrices,models.Indices,Geometry.CountBytes,Geometry.InfoBytes,Geometry.VertexBytes,ModelGeometry.CountBytes,ModelGeometry.InfoBytes,ModelGeometry.InstanceBytes,ParentBytes}:new[]{counterBytes,sprites.View.Particles,sprites.View.Matrices,sprites.Indices,models.View.Particles,models.View.Matrices,models.Indices,Geometry.CountBytes,Geometry.InfoBytes,Geometry.VertexBytes,ModelGeometry.CountBytes,ModelGeometry.InfoBytes,ModelGeometry.InstanceBytes});
   // Counts are read only after the readback has filled counterBytes. Each Swap takes its pool's
   // survivor count, and Read then uses that count.
   Geometry.ReadComplete();ModelGeometry.ReadComplete();Swap(nulls,Count(8));Swap(sprites,Count(12));Swap(models,Count(16));GeneratedChildren+=Count(20);SpawnedParticles+=Count(24)+Count(28);Read(sprites);Read(models);Steps++;
  }
  /// <summary>
  /// Sets the word at byte 84 of the CPU parent record to 1; the change reaches every later pass
  /// that binds cpuParent.
  /// </summary>
  public void Delete(){g.Clear();byte[] v=Parent();NativeCompute.Put(v,84,1);g.Update(cpuParent.Buffer,v);}
  /// <summary>
  /// Repeated calls do nothing. The null checks cover disposal from a constructor that failed
  /// partway.
  /// </summary>
  public void Dispose(){if(Disposed)return;Disposed=true;if(g!=null)g.Clear();if(Geometry!=null)Geometry.Dispose();if(ModelGeometry!=null)ModelGeometry.Dispose();if(scope!=null)scope.Dispose();}
 }
}
