/*
 * Turns a leaf pool's live index list into draw data on the GPU in two passes per tick. An extract
 * pass appends one record per live particle to Info, then a construct pass reads those records
 * together with a fixed order table and writes model instances or billboard vertices. Counts gets
 * the index count at byte 12 and the record count at byte 16. Its CPU copy is filled by the
 * caller's readback, after which ReadComplete takes the draw count.
 */
namespace EvsaVel.OriginalEffects {
 using System;
 public sealed class ModelGeometry : IDisposable {
  readonly ParticlePrograms p;readonly ParticleDefinition d;readonly NativeCompute g;readonly NativeCompute.Scope scope;readonly NativeCompute.Storage sort;readonly int capacity;
  public readonly NativeCompute.Storage Info,Instances,Counts;public readonly byte[] InfoBytes,InstanceBytes,CountBytes=new byte[32];public int Count;public bool Disposed;
  /// <summary>
  /// Each slot takes 64 info bytes and 144 instance bytes. The order table has one 8-byte entry per
  /// slot, with its second word set to the slot number, 0..15 by default.
  /// </summary>
  public ModelGeometry(ParticlePrograms programs,ParticleDefinition definition,int count=16){capacity=count;InfoBytes=new byte[count*64];InstanceBytes=new byte[count*144];p=programs;d=definition;g=p.GPU;scope=g.NewScope();try{Info=g.Structured(scope,InfoBytes,64,true,true);Instances=g.Structured(scope,InstanceBytes,144,true,false);Counts=g.UInts(scope,CountBytes);byte[] o=new byte[count*8];for(int i=0;i<count;i++)NativeCompute.Put(o,i*8+4,(uint)i);sort=g.Structured(scope,o,8,false,false);}catch{Dispose();throw;}}
  public void Tick(NativeCompute.Storage indices,NativeCompute.Storage objects,NativeCompute.Storage matrices,IntPtr environment){
   // The Info counter starts at 0, so each tick appends a fresh list.
   g.Clear();g.Count(Counts.Buffer,12,indices.UAV);g.SRV(0,indices.SRV,Counts.SRV);g.SRV(3,objects.SRV,matrices.SRV);g.SRV(12,d.Elements.SRV);g.Constants(0,environment);g.Outputs(new[]{Info.UAV},new uint[]{0});g.Execute(p.ExtractModel,capacity);g.Clear();
   // The construct pass reads the record count from byte 16, which was copied just before it.
   g.Count(Counts.Buffer,16,Info.UAV);g.SRV(0,Info.SRV,Counts.SRV,sort.SRV,objects.SRV,matrices.SRV);g.SRV(12,d.Elements.SRV);g.Constants(0,environment);g.Outputs(new[]{Instances.UAV},new[]{0xffffffffu});g.Execute(p.ConstructModel,capacity);g.Clear();}
  /// <summary>
  /// Valid only after CountBytes has been filled by a readback; throws if the count lies outside
  /// 0..capacity.
  /// </summary>
  public void ReadComplete(){Count=BitConverter.ToInt32(CountBytes,16);if(Count<0||Count>capacity)throw new InvalidOperationException("Source model draw count overflow");}
  /// <summary>
  /// Repeated calls do nothing. The null checks cover disposal from a constructor that failed
  /// partway.
  /// </summary>
  public void Dispose(){if(Disposed)return;Disposed=true;if(g!=null)g.Clear();if(scope!=null)scope.Dispose();}
 }
 public sealed class BillboardGeometry : IDisposable {
  readonly ParticlePrograms p;readonly ParticleDefinition d;readonly NativeCompute g;readonly NativeCompute.Scope scope;public readonly NativeCompute.Storage Info,Vertices,Counts;readonly NativeCompute.Storage sort;
  readonly int capacity;public readonly byte[] InfoBytes;public readonly byte[] VertexBytes;public int Count;public bool Disposed;public readonly byte[] CountBytes=new byte[32];
  public BillboardGeometry(ParticlePrograms programs,ParticleDefinition definition,int count=16){
   // Each slot takes 256 info bytes and 192 vertex bytes. Vertices is a raw output buffer, and the
   // order table has the same layout as the model one.
   capacity=count;InfoBytes=new byte[capacity*256];VertexBytes=new byte[capacity*192];p=programs;d=definition;g=p.GPU;scope=g.NewScope();try{Info=g.Structured(scope,InfoBytes,256,true,true);Vertices=g.RawOutput(scope,VertexBytes.Length);Counts=g.UInts(scope,CountBytes);byte[] o=new byte[capacity*8];for(int i=0;i<capacity;i++)NativeCompute.Put(o,i*8+4,(uint)i);sort=g.Structured(scope,o,8,false,false);}catch{Dispose();throw;}}
  public void Tick(NativeCompute.Storage indices,NativeCompute.Storage objects,NativeCompute.Storage matrices,IntPtr environment){
   g.Clear();g.Count(Counts.Buffer,12,indices.UAV);g.SRV(0,indices.SRV,Counts.SRV);g.SRV(3,objects.SRV,matrices.SRV);g.SRV(12,d.Elements.SRV);g.Constants(0,environment);g.Outputs(new[]{Info.UAV},new uint[]{0});g.Execute(p.ExtractBillboard,capacity);g.Clear();
   // The billboard construct pass binds only the order table after the records, not the objects or
   // matrices.
   g.Count(Counts.Buffer,16,Info.UAV);g.SRV(0,Info.SRV,Counts.SRV,sort.SRV);g.SRV(12,d.Elements.SRV);g.Constants(0,environment);g.Outputs(new[]{Vertices.UAV},new[]{0xffffffffu});g.Execute(p.ConstructBillboard,capacity);g.Clear();}
  /// <summary>
  /// Reads the record count at byte 16, which the caller's readback must have filled first.
  /// </summary>
  public void ReadComplete(){Count=BitConverter.ToInt32(CountBytes,16);if(Count<0||Count>capacity)throw new InvalidOperationException("Source billboard vertex count overflow");}
  public void Dispose(){if(Disposed)return;Disposed=true;if(g!=null)g.Clear();if(scope!=null)scope.Dispose();}
 }
}
