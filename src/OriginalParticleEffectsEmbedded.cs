/*
 * Runs a fixed pool of GPU-simulated particle effects of six kinds, steps them at 60 Hz and turns
 * their readback bytes into Unity meshes. Start builds the programs, the definitions and the pool.
 * Each Pulse owns a sprite/model ParticleBatch pair, an ImpactGraph or a FlightGraph, plus one
 * Layer (mesh and renderer) per node. Start then prewarms every kind before setting Ready. Play
 * spawns a free pulse and advances it once. LateUpdate catches active pulses up inside one
 * readback batch, then either draws them or only moves their roots. Any exception reaches Fail,
 * which disposes the whole pool.
 */
using UnityEngine;
using System.Collections.Generic;
using EvsaVel.OriginalEffects;
namespace EvsaVel.Stage3Preview{[DefaultExecutionOrder(10549)]public sealed class DraratixOriginalParticleEffects:MonoBehaviour{
/// <summary>
/// Kind ids index definitions and are stored in Pulse.Kind. Create, the pool sizes in Start and the
/// color handling in FinishLayer all branch on them.
/// </summary>
public const int Main=0,Close=1,MissileLaunch=2,MissileImpact=3,MissileFlight=4,MainHit=5;
/// <summary>
/// MainScale converts source units to world units for drawn vertices, and Main pulses are further
/// multiplied by SmokeScale. A Main vertex at source x=2 therefore lands at 0.2*MainScale.
/// FixedHertz sets how many simulation ticks per second of pulse age LateUpdate demands.
/// </summary>
const float MainScale=DraratixProjectileRules.WorldScale,SmokeScale=.1f,FixedHertz=60f;
/// <summary>
/// programs and definitions are built once in Start and shared by every pulse. pilot is the sibling
/// component whose core position places prewarming and whose health gates LateUpdate.
/// </summary>
ParticlePrograms programs;ParticleDefinition[] definitions;DraratixPilot pilot;
/// <summary>
/// One renderer per source node of a pulse. Original and OriginalUV hold the unit quad or the asset
/// mesh in source space, while Vertices, UV and the Draw arrays are rewritten and uploaded on each
/// draw. DrawSerial marks the draw that last claimed the layer, and DrawSlot the particle slot that
/// fed it.
/// </summary>
sealed class Layer{public Mesh Mesh;public Renderer Renderer;public Vector3[] Original,Vertices;public Vector3[] OriginalNormals,DrawNormals,OriginalBinormals,DrawBinormals;public Vector4[] OriginalTangents,DrawTangents,SourcePositions;public Vector2[] OriginalUV,UV,OffsetUV;public Color[] SourceColors,DrawColors;public bool NativeMain;public int Kind,Node,DrawSerial,DrawSlot;public MaterialPropertyBlock Block=new MaterialPropertyBlock();}
/// <summary>
/// One pooled effect instance. Origin, Basis and AttachmentBasis are captured at launch so Basis()
/// can follow a moving attachment. Ticks counts steps since Started, and GeometryDirty is set by
/// each step and cleared by Draw. Lease is nonzero only after StartFlight hands one out.
/// </summary>
sealed class Pulse{public int Kind;public ParticleBatch Sprite,Model;public ImpactGraph Graph;public FlightGraph Flight;public int Lease;public Layer[] Layers;public GameObject Root;public Transform Attachment;public Vector3 Origin;public Quaternion Basis,AttachmentBasis;public float Started;public bool Active,GeometryDirty;public int Ticks,DrawSerial;}
/// <summary>
/// seed is incremented before each Spawn, so every spawned simulation gets a distinct value;
/// WarmNativePulses restores it afterwards.
/// </summary>
readonly List<Pulse> pool=new List<Pulse>();readonly Dictionary<uint,Material> materials=new Dictionary<uint,Material>();uint seed=1977u;
public string Failure;public int Launches,MainLaunches,CloseLaunches,MissileLaunches,NativeSteps,Spawned,VisibleFrames,MeshFrames,Dropped,ReuseCount,NativeExpired,ClearCount;
public ParticlePrograms SourcePrograms{get{return programs;}}
/// <summary>
/// The Maximum fields only ever grow here; nothing in this class resets them.
/// </summary>
public float MaximumStepMilliseconds;public float MaximumAttachmentError;public float MaximumLayerExtent,MaximumMainExtent;
/// <summary>
/// Last*Particles hold the spawn count of the latest launch of that kind. ImpactLeafMask
/// accumulates one bit per impact node id drawn.
/// </summary>
public int LastMainParticles,LastCloseParticles,LastMissileParticles,ImpactLaunches,LastImpactParticles,ImpactLeafMask;
/// <summary>
/// The capture flags are copied into each graph at launch, so changing them affects only later
/// launches.
/// </summary>
public bool CaptureImpactParents;public float MaximumImpactExtent,LastSourceAge;
public bool CaptureFlightParents;public int MainHitLaunches,FlightNativeGeometryFrames,FlightStarts,FlightNativeSteps,FlightVisibleFrames,FlightDeletes;
/// <summary>
/// flightLeaseSerial only increases, so leases are unique and 0 means no lease.
/// </summary>
public float MaximumFlightAttachmentError;int flightLeaseSerial;
public bool Ready{get;private set;}
/// <summary>
/// Scans the whole pool, so the cost follows the pool size (212 pulses after Start).
/// </summary>
public int ActiveCount{get{int c=0;foreach(Pulse p in pool)if(p.Active)c++;return c;}}
public int ResourcePulseCount{get{return pool.Count;}}
/// <summary>
/// DrawCalls counts mesh rebuilds per pulse; AttachmentOnlyUpdates counts the frames in which a
/// pulse only moved its root.
/// </summary>
public int DrawCalls,AttachmentOnlyUpdates;public double LastUpdateMilliseconds,MaximumUpdateMilliseconds;
public double PerfUpdateMilliseconds;
/// <summary>
/// Returns the first layer of the given kind and node not yet claimed in this draw serial, claiming
/// it and enabling its renderer. Each node gets one layer at creation, so a second instance of the
/// same node in one draw throws, and that exception ends in Fail.
/// </summary>
Layer DrawLayer(Pulse pulse,int kind,int node,int serial){foreach(Layer c in pulse.Layers)if(c.Kind==kind&&c.Node==node&&c.DrawSerial!=serial){c.DrawSerial=serial;c.Renderer.enabled=true;return c;}throw new System.InvalidOperationException("Original constructed geometry instance mapping");}
/// <summary>
/// Uploads a layer's arrays, updates the extent statistics, then applies the per-kind color as
/// vertex colors and as _Color/_TintColor in the property block, leaving the shared material
/// untouched.
/// </summary>
void FinishLayer(Pulse p,Layer l,Color color){l.Mesh.vertices=l.Vertices;l.Mesh.uv=l.UV;l.Mesh.uv2=l.OffsetUV;
 // Native-lighting materials read the unscaled source position from UV channel 2. Only model
 // layers (kind 3) also get normals, tangents and binormals, the binormals in channel 3.
 if(DraratixNativeLighting.IsNative(l.Renderer.sharedMaterial)){l.Mesh.SetUVs(2,l.SourcePositions);if(l.Kind==3){l.Mesh.normals=l.DrawNormals;l.Mesh.tangents=l.DrawTangents;l.Mesh.SetUVs(3,l.DrawBinormals);}}
 // Extent is the largest bounds axis; a quad of 0.4 by 0.1 by 0 records 0.4.
 l.Mesh.RecalculateBounds();Vector3 s=l.Mesh.bounds.size;float extent=Mathf.Max(s.x,Mathf.Max(s.y,s.z));MaximumLayerExtent=Mathf.Max(MaximumLayerExtent,extent);
 if(p.Kind==Main)MaximumMainExtent=Mathf.Max(MaximumMainExtent,extent);
  if(p.Kind==MissileImpact)MaximumImpactExtent=Mathf.Max(MaximumImpactExtent,extent);
  // Main colors go through Muzzle, with a flag for model layers, and MainHit colors go through
  // Display. Other kinds only clamp alpha to 0..1 and keep RGB as given.
  if(p.Kind==Main)color=DraratixMainColor.Muzzle(color,l.Kind==3);else if(p.Kind==MainHit)color=DraratixMainColor.Display(color);else color.a=Mathf.Clamp01(color.a);
  // Vertex color is the source mesh color times the tint. A fresh quad mesh has no colors, so the
  // length check falls back to white and each vertex gets the tint alone.
  if(l.NativeMain){for(int i=0;i<l.DrawColors.Length;i++)l.DrawColors[i]=(l.SourceColors.Length==l.DrawColors.Length?l.SourceColors[i]:Color.white)*color;l.Mesh.colors=l.DrawColors;}
  l.Block.SetColor("_Color",color);l.Block.SetColor("_TintColor",color);l.Renderer.SetPropertyBlock(l.Block);
 // MeshFrames counts layer uploads, so one draw of a three-layer pulse adds three.
 MeshFrames++;if(l.Renderer.isVisible){VisibleFrames++;if(p.Kind==MissileFlight)FlightVisibleFrames++;}}
 /// <summary>
 /// Each billboard entry has 256 info bytes (node id at +228, particle slot at +248) and 192 vertex
 /// bytes, 48 per corner. Each corner holds position at 0..8, an extra float at 12, color at
 /// 16..28, UV at 32..36 and offset UV at 40..44.
 /// </summary>
 void DrawBillboards(Pulse p,BillboardGeometry geometry,int serial,float world){
 for(int p0=0;p0<geometry.Count;p0++){int node=System.BitConverter.ToInt32(geometry.InfoBytes,p0*256+228);
  Layer l=DrawLayer(p,1,node,serial);l.DrawSlot=System.BitConverter.ToInt32(geometry.InfoBytes,p0*256+248);
  for(int i=0;i<4;i++){int v=p0*192+i*48;
   // Negating z matches the z-mirroring applied to matrices in DrawModels and SourceMatrix. For
   // entry 2, corner 1, the position starts at byte 2*192+48=432.
   l.Vertices[i]=new Vector3(F(geometry.VertexBytes,v),F(geometry.VertexBytes,v+4),-F(geometry.VertexBytes,v+8))*world;
   // The w component carries the float at +12 beside the world-scaled position for native-lighting
   // shaders.
   l.SourcePositions[i]=new Vector4(l.Vertices[i].x,l.Vertices[i].y,l.Vertices[i].z,F(geometry.VertexBytes,v+12));
   // Both UV sets have v flipped to 1-v.
   l.UV[i]=new Vector2(F(geometry.VertexBytes,v+32),1f-F(geometry.VertexBytes,v+36));l.OffsetUV[i]=new Vector2(F(geometry.VertexBytes,v+40),1f-F(geometry.VertexBytes,v+44));}
  // The fan 0,1,2 / 0,2,3 expects the four corners in perimeter order, unlike the 0,1,2 / 1,3,2
  // quads written at creation.
  l.Mesh.triangles=OriginalQuadTriangles;
  // Only corner 0's color is read, and it tints the whole layer.
  int c=p0*192+16;FinishLayer(p,l,new Color(F(geometry.VertexBytes,c),F(geometry.VertexBytes,c+4),F(geometry.VertexBytes,c+8),F(geometry.VertexBytes,c+12)));
  if(p.Kind==MissileFlight)FlightNativeGeometryFrames++;
  // Each node id sets its own bit; node 4 sets bit value 16.
  if(p.Kind==MissileImpact)ImpactLeafMask|=1<<node;}}
 /// <summary>
 /// Each model entry has 64 info bytes (slot at +52, node at +60) and 144 instance bytes. These
 /// hold color at 0..12, a 4x4 matrix at 16..76, then two UV rectangles at 80..92 and 96..108, each
 /// as offset u, offset v, width and height.
 /// </summary>
 void DrawModels(Pulse p,ModelGeometry geometry,int serial,float world){
 for(int p0=0;p0<geometry.Count;p0++){int node=System.BitConverter.ToInt32(geometry.InfoBytes,p0*64+60);Layer l=DrawLayer(p,3,node,serial);l.DrawSlot=System.BitConverter.ToInt32(geometry.InfoBytes,p0*64+52);int v=p0*144;Matrix4x4 m=Matrix4x4.identity;
  // Index (c*4+r) makes consecutive floats run down a column, whereas SourceMatrix reads them row
  // by row.
  for(int r=0;r<4;r++)for(int c=0;c<4;c++)m[r,c]=F(geometry.InstanceBytes,v+16+(c*4+r)*4);
  // Conjugating by the z-mirror moves the matrix into the mirrored space. The inverse transpose
  // for normals is computed only when the native-lighting shader will consume them.
  Matrix4x4 z=Matrix4x4.Scale(new Vector3(1,1,-1));m=z*m*z;bool native=DraratixNativeLighting.IsNative(l.Renderer.sharedMaterial);Matrix4x4 normal=native?m.inverse.transpose:Matrix4x4.identity;
  // Positions are scaled to world after the matrix, while SourcePositions keep the unscaled point.
  // Normal, tangent or binormal arrays whose length differs from the positions fall back to
  // forward or zero.
  for(int i=0;i<l.Vertices.Length;i++){Vector3 q=m.MultiplyPoint3x4(l.Original[i]);l.Vertices[i]=q*world;if(native){l.SourcePositions[i]=new Vector4(q.x,q.y,q.z,1);l.DrawNormals[i]=l.OriginalNormals.Length==l.Original.Length?normal.MultiplyVector(l.OriginalNormals[i]).normalized:Vector3.forward;Vector3 tang=l.OriginalTangents.Length==l.Original.Length?normal.MultiplyVector(l.OriginalTangents[i]).normalized:Vector3.zero;l.DrawTangents[i]=new Vector4(tang.x,tang.y,tang.z,1);l.DrawBinormals[i]=l.OriginalBinormals.Length==l.Original.Length?normal.MultiplyVector(l.OriginalBinormals[i]).normalized:Vector3.zero;}
   Vector2 t=l.OriginalUV[i];
   // A negative width mirrors the cell. With offset u 0.25 and width 0.125, t.x=1 gives 0.375,
   // while width -0.125 gives 0.25. V is measured from the top and flipped: offset 0.5, height
   // 0.25 and t.y=0 give 1-(0.5+0.25)=0.25.
   l.UV[i]=new Vector2(F(geometry.InstanceBytes,v+80)+Mathf.Abs(F(geometry.InstanceBytes,v+88))*(F(geometry.InstanceBytes,v+88)<0?1-t.x:t.x),1-(F(geometry.InstanceBytes,v+84)+Mathf.Abs(F(geometry.InstanceBytes,v+92))*(F(geometry.InstanceBytes,v+92)<0?t.y:1-t.y)));
   Vector2 u=l.OriginalUV[i];
   // Same mapping for the second rectangle, which ends up in uv2.
   l.OffsetUV[i]=new Vector2(F(geometry.InstanceBytes,v+96)+Mathf.Abs(F(geometry.InstanceBytes,v+104))*(F(geometry.InstanceBytes,v+104)<0?1-u.x:u.x),1-(F(geometry.InstanceBytes,v+100)+Mathf.Abs(F(geometry.InstanceBytes,v+108))*(F(geometry.InstanceBytes,v+108)<0?u.y:1-u.y)));}
  FinishLayer(p,l,new Color(F(geometry.InstanceBytes,v),F(geometry.InstanceBytes,v+4),F(geometry.InstanceBytes,v+8),F(geometry.InstanceBytes,v+12)));}}
/// <summary>
/// Places the root at the current origin and basis and divides out this transform's x scale, so
/// leaf geometry already multiplied by world is not scaled again by the parent. A parent scale of 2
/// gives a root local scale of 0.5.
/// </summary>
void DrawConstructed(Pulse p,Vector3 origin,Quaternion basis){p.Root.transform.SetPositionAndRotation(origin,basis);p.Root.transform.localScale=Vector3.one/Mathf.Max(1e-6f,transform.lossyScale.x);
 // The attachment error is the distance between the placed root and the attachment position.
 float attachmentError=p.Attachment==null?0:Vector3.Distance(p.Root.transform.position,p.Attachment.position);MaximumAttachmentError=Mathf.Max(MaximumAttachmentError,attachmentError);if(p.Kind==MissileFlight)MaximumFlightAttachmentError=Mathf.Max(MaximumFlightAttachmentError,attachmentError);
 // The serial is bumped per draw. Layers whose DrawSerial differs from it at the end are disabled.
 int serial=++p.DrawSerial;float world=MainScale*(p.Kind==Main?SmokeScale:1f);
 if(p.Flight!=null){
  // When the flight reports a usable visual cache, model layers keep the mesh from their last draw
  // and are only re-enabled. Capturing parents forces a full model rebuild.
  if(p.Flight.VisualCacheSource&&p.Flight.EnableVisualCache&&!p.Flight.CaptureParentQA&&p.Flight.CachedTicks>0){
   foreach(Layer model in p.Layers){if(model.Kind==3){model.DrawSerial=serial;model.Renderer.enabled=true;}}
  }else DrawModels(p,p.Flight.ModelGeometry,serial,world);
  // Flight billboards are rebuilt on every draw, whether or not models come from the cache.
  DrawBillboards(p,p.Flight.Geometry,serial,world);
 }else if(p.Graph!=null)DrawBillboards(p,p.Graph.Geometry,serial,world);
 else foreach(ParticleBatch batch in new[]{p.Sprite,p.Model}){if(batch==null)continue;
 // Pulses without a graph draw the sprite batch before the model batch, each through whichever
 // geometry it exposes.
 if(batch.SpriteGeometry!=null)DrawBillboards(p,batch.SpriteGeometry,serial,world);
 if(batch.ModelGeometry!=null)DrawModels(p,batch.ModelGeometry,serial,world);
 // LastSourceAge samples the float at +24 of the first alive particle's 640-byte record.
 if(batch.AliveSlots.Length>0)LastSourceAge=F(batch.ParticleBytes,batch.AliveSlots[0]*640+24);}
 // Nodes without an instance in this draw are hidden rather than left showing stale meshes.
 foreach(Layer l in p.Layers)if(l.DrawSerial!=serial)l.Renderer.enabled=false;}
/// <summary>
/// Builds a flight pulse: a FlightGraph for definitions[4] and layers for nodes 1, 2 and 3. Model
/// nodes use an instantiated copy of the asset mesh and the others a unit quad. On any failure the
/// graph, meshes and root built so far are released and the exception is rethrown.
/// </summary>
Pulse CreateFlight(){
 ParticleDefinition d=definitions[4];Pulse p=new Pulse{Kind=4,Root=new GameObject("OriginalGPUFlight_CBFC03C5")};p.Root.transform.SetParent(transform,false);
 List<Layer> layers=new List<Layer>();
 try{
  p.Flight=new FlightGraph(programs,d);
  foreach(int n in new[]{1,2,3}){Element e=d.Source.Elements[n];var l=new Layer{Kind=e.Kind,Node=n};layers.Add(l);
   if(e.Kind==3){var m=DraratixCombatAssets.Meshes[e.MeshHash];l.Mesh=Object.Instantiate(m.mesh);l.Original=m.positions;l.OriginalUV=m.uv;}
   else{l.Mesh=new Mesh();l.Original=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)};l.OriginalUV=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one};l.Mesh.vertices=l.Original;l.Mesh.triangles=new[]{0,1,2,1,3,2};}
   // Vertices must be allocated before ConfigureSourceLayer, which sizes its draw arrays from
   // them.
   l.Vertices=new Vector3[l.Original.Length];l.UV=new Vector2[l.OriginalUV.Length];l.Mesh.name="OriginalGPUFlightMesh_"+n;l.Mesh.MarkDynamic();
   var go=new GameObject("OriginalGPUFlightLeaf_"+n);go.transform.SetParent(p.Root.transform,false);go.AddComponent<MeshFilter>().sharedMesh=l.Mesh;l.Renderer=go.AddComponent<MeshRenderer>();
   l.Renderer.sharedMaterial=MaterialFor(d,e);ConfigureSourceLayer(l,go);l.Renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.Renderer.receiveShadows=false;}
  p.Layers=layers.ToArray();p.Root.SetActive(false);return p;
 }catch{if(p.Flight!=null)p.Flight.Dispose();foreach(Layer l in layers)if(l.Mesh!=null)Object.Destroy(l.Mesh);Object.Destroy(p.Root);throw;}}
/// <summary>
/// Launches a flight behind the projectile (direction -forward, basis turned 180 degrees about Y)
/// and issues a fresh lease to the attached pulse. Play reuses a flight already attached to the
/// same projectile, so a second call respawns it and replaces its lease, making the first lease
/// report inactive. Returns 0 on a null projectile or a failed launch.
/// </summary>
public int StartFlight(Transform projectile){if(projectile==null||!Play(MissileFlight,projectile.position,-projectile.forward,projectile,projectile.rotation*Quaternion.Euler(0,180,0)))return 0;foreach(Pulse p in pool)if(p.Kind==MissileFlight&&p.Active&&p.Attachment==projectile){p.Lease=++flightLeaseSerial;return p.Lease;}return 0;}
/// <summary>
/// Returns the Active flag of the flight holding the lease, so an expired flight reports false.
/// ReleaseFlight zeroes Lease, so a released lease matches nothing.
/// </summary>
public bool FlightLeaseActive(int lease){if(!Ready||lease<=0)return false;foreach(Pulse p in pool)if(p.Lease==lease&&p.Kind==MissileFlight)return p.Active;return false;}
/// <summary>
/// True if any enabled renderer of the leased active flight is visible to some camera.
/// </summary>
public bool FlightLeaseVisible(int lease){foreach(Pulse p in pool)if(p.Lease==lease&&p.Kind==MissileFlight&&p.Active)foreach(Layer l in p.Layers)if(l.Renderer.enabled&&l.Renderer.isVisible)return true;return false;}
public void StopFlight(int lease){if(lease<=0)return;foreach(Pulse p in pool)if(p.Kind==MissileFlight&&p.Lease==lease&&p.Active){ReleaseFlight(p);return;}}
/// <summary>
/// A live flight is told to delete, then ticked once more with publish on and queueing off. The
/// camera for that tick uses the launch basis, not the attachment's current one. The pulse is then
/// hidden and its lease cleared.
/// </summary>
void ReleaseFlight(Pulse p){if(p.Flight!=null&&p.Flight.Alive){p.Flight.Delete();p.Flight.Tick(Camera(p,p.Basis),true,false);FlightDeletes++;}p.Active=false;p.Lease=0;p.Root.SetActive(false);}
/// <summary>
/// Rebuilds flight geometry straight from the graph. Model slots use 640-byte particle records
/// (node at 0, color at 208..220, UV corners at 448 and 512) with row-major matrices from
/// SourceMatrix. Billboards use the DrawBillboards layout but skip offset UVs, vertex colors and
/// SmokeScale.
/// </summary>
void DrawFlight(Pulse p,Vector3 origin,Quaternion basis){
 p.Root.transform.SetPositionAndRotation(origin,basis);p.Root.transform.localScale=Vector3.one/Mathf.Max(1e-6f,transform.lossyScale.x);
 MaximumFlightAttachmentError=Mathf.Max(MaximumFlightAttachmentError,p.Attachment==null?0:Vector3.Distance(p.Root.transform.position,p.Attachment.position));
 int serial=++p.DrawSerial;
 foreach(var view in new[]{p.Flight.Models}){foreach(int slot in view.Slots){byte[] b=view.Particles;int o=slot*640;int node=System.BitConverter.ToInt32(b,o);
 Layer l=null;foreach(Layer c in p.Layers)if(c.Node==node&&c.DrawSerial!=serial){l=c;break;}
 if(l==null)throw new System.InvalidOperationException("Source flight draw mapping");
 l.DrawSerial=serial;l.DrawSlot=slot;l.Renderer.enabled=true;Matrix4x4 local=SourceMatrix(view.Matrices,slot);
 for(int i=0;i<l.Vertices.Length;i++)l.Vertices[i]=local.MultiplyPoint3x4(l.Original[i])*MainScale;
 for(int i=0;i<l.UV.Length;i++){Vector2 s=l.OriginalUV[i];l.UV[i]=new Vector2(Mix4(b,o+448,s.x,1-s.y),1-Mix4(b,o+512,s.x,1-s.y));}
 l.Mesh.vertices=l.Vertices;l.Mesh.uv=l.UV;l.Mesh.RecalculateBounds();
 Color color=new Color(F(b,o+208),F(b,o+212),F(b,o+216),Mathf.Clamp01(F(b,o+220)));l.Block.SetColor("_Color",color);l.Block.SetColor("_TintColor",color);l.Renderer.SetPropertyBlock(l.Block);
 MeshFrames++;if(l.Renderer.isVisible){VisibleFrames++;FlightVisibleFrames++;}}}
 BillboardGeometry geometry=p.Flight.Geometry;
 // Billboard layers are matched by node alone here, so a second entry for the same node overwrites
 // the first within this draw.
 for(int data=0;data<geometry.Count;data++){int node=System.BitConverter.ToInt32(geometry.InfoBytes,data*256+228);Layer l=null;foreach(Layer c in p.Layers)if(c.Kind==1&&c.Node==node){l=c;break;}
 if(l==null)throw new System.InvalidOperationException("Source constructed flight billboard mapping");l.DrawSerial=serial;l.DrawSlot=System.BitConverter.ToInt32(geometry.InfoBytes,data*256+248);l.Renderer.enabled=true;
 for(int i=0;i<4;i++){int o=data*192+i*48;l.Vertices[i]=new Vector3(F(geometry.VertexBytes,o),F(geometry.VertexBytes,o+4),-F(geometry.VertexBytes,o+8))*MainScale;l.UV[i]=new Vector2(F(geometry.VertexBytes,o+32),1-F(geometry.VertexBytes,o+36));}
 // Triangles are reassigned on every draw using the perimeter-order fan.
 l.Mesh.vertices=l.Vertices;l.Mesh.uv=l.UV;l.Mesh.triangles=new[]{0,1,2,0,2,3};l.Mesh.RecalculateBounds();int j=data*192+16;Color color=new Color(F(geometry.VertexBytes,j),F(geometry.VertexBytes,j+4),F(geometry.VertexBytes,j+8),Mathf.Clamp01(F(geometry.VertexBytes,j+12)));
 l.Block.SetColor("_Color",color);l.Block.SetColor("_TintColor",color);l.Renderer.SetPropertyBlock(l.Block);FlightNativeGeometryFrames++;MeshFrames++;if(l.Renderer.isVisible){VisibleFrames++;FlightVisibleFrames++;}}
 foreach(Layer model in p.Layers)if(model.DrawSerial!=serial)model.Renderer.enabled=false;}
public int ActiveFlightCountQA(){int c=0;foreach(Pulse p in pool)if(p.Kind==MissileFlight&&p.Active)c++;return c;}
/// <summary>
/// True only if at least one flight is active and every active flight reports three generated
/// children, three spawned particles and three leaves.
/// </summary>
public bool FlightNativeTopologyQA(){int c=0;foreach(Pulse p in pool)if(p.Flight!=null&&p.Active){if(p.Flight.GeneratedChildren!=3||p.Flight.SpawnedParticles!=3||p.Flight.LeafCount!=3)return false;c++;}return c>0;}
/// <summary>
/// Needs at least three layers checked across active flights. Model layers must have 202 vertices.
/// Vertices fail on a NaN x or an infinite y, and UVs fail on NaN in either component.
/// </summary>
public bool FlightMeshAndUVQA(){int c=0;foreach(Pulse p in pool)if(p.Flight!=null&&p.Active){foreach(Layer l in p.Layers){if(l.Kind==3&&l.Mesh.vertexCount!=202)return false;for(int i=0;i<l.Vertices.Length;i++)if(float.IsNaN(l.Vertices[i].x)||float.IsInfinity(l.Vertices[i].y))return false;foreach(Vector2 uv in l.UV)if(float.IsNaN(uv.x)||float.IsNaN(uv.y))return false;c++;}}return c>=3;}
/// <summary>
/// Every active flight must hold exactly two billboard entries whose size floats at +232/+236 are 3
/// by 3 for node 2 and 1.5 by 5 otherwise. The count must end at exactly 2, so two active flights
/// (count 4) fail. At least one native billboard frame must also have been drawn.
/// </summary>
public bool FlightBillboardGeometryQA(){int c=0;foreach(Pulse p in pool)if(p.Flight!=null&&p.Active){BillboardGeometry g=p.Flight.Geometry;if(g.Count!=2)return false;for(int i=0;i<g.Count;i++,c++){int o=i*256,node=System.BitConverter.ToInt32(g.InfoBytes,o+228);float w=F(g.InfoBytes,o+232),h=F(g.InfoBytes,o+236);if(Mathf.Abs(w-(node==2?3:1.5f))>1e-4f||Mathf.Abs(h-(node==2?3:5))>1e-4f)return false;}}return c==2&&FlightNativeGeometryFrames>0;}
/// <summary>
/// For stepped flights that capture parents, the graph must be dead and the int at ParentBytes
/// offset 1512 must be zero.
/// </summary>
public bool FlightParentsReleasedQA(){int c=0;foreach(Pulse p in pool)if(p.Flight!=null&&p.Flight.Steps>0&&p.Flight.CaptureParentQA){if(p.Flight.Alive||System.BitConverter.ToInt32(p.Flight.ParentBytes,1512)!=0)return false;c++;}return c>0;}
public bool FlightModelVisibleQA(){foreach(Pulse p in pool)if(p.Flight!=null&&p.Active)foreach(Layer l in p.Layers)if(l.Kind==3&&l.Renderer.enabled&&l.Renderer.isVisible)return true;return false;}
/// <summary>
/// Each billboard layer's vertex mean, taken through the root transform, must sit behind the
/// attachment by 1.1 (node 2) or 1.7 (other nodes) times MainScale, within 1e-4. The first mismatch
/// is appended to a trace file under DraratixContent.Root before returning false. At least two
/// layers must pass.
/// </summary>
public bool FlightOffsetsQA(){int c=0;foreach(Pulse p in pool)if(p.Flight!=null&&p.Active){Vector3 z;Quaternion q;Basis(p,out z,out q);foreach(Layer l in p.Layers)if(l.Kind==1){Vector3 local=Vector3.zero;foreach(Vector3 v in l.Vertices)local+=v/l.Vertices.Length;Vector3 expected=p.Attachment.position-p.Attachment.forward*(l.Node==2?1.1f:1.7f)*MainScale;Vector3 actual=p.Root.transform.TransformPoint(local);if(Vector3.Distance(actual,expected)>1e-4f){System.IO.File.AppendAllText(System.IO.Path.Combine(DraratixContent.Root,"playable_evidence/flight_offset_trace.txt"),"node="+l.Node+" actual="+actual.ToString("F6")+" expected="+expected.ToString("F6")+" mean="+local.ToString("F6")+" root="+p.Root.transform.position.ToString("F6")+" scale="+p.Root.transform.lossyScale+" forward="+p.Attachment.forward+"\n");return false;}c++;}}return c>=2;}
/// <summary>
/// Recomputes each drawn vertex from the matrix bytes of the slot its layer last drew and compares
/// within 1e-5. Flight billboard layers are skipped, and at least one vertex must be checked.
/// </summary>
public bool AllCurrentMatrixVerticesQA(){int c=0;foreach(Pulse p in pool)if(p.Active)foreach(Layer l in p.Layers)if(p.Flight==null||l.Kind!=1){byte[] m=null;int slot=l.DrawSlot;if(p.Flight!=null){foreach(var view in new[]{p.Flight.Models,p.Flight.Sprites})foreach(int s in view.Slots)if(s==l.DrawSlot&&view.Kind==l.Kind){m=view.Matrices;slot=s;}}
 else if(p.Graph!=null){foreach(int s in p.Graph.AliveSlots)if(s==l.DrawSlot){m=p.Graph.MatrixBytes;slot=s;}}
 else foreach(ParticleBatch b in new[]{p.Sprite,p.Model}){if(b!=null)foreach(int s in b.AliveSlots)if(s==l.DrawSlot&&b.Kind==l.Kind){m=b.MatrixBytes;slot=s;}}
 // The inline sums apply the row-major matrix with the z-mirror written as sign flips, equal to
 // SourceMatrix's z*M*z, times the same world scale DrawConstructed uses.
 if(m!=null&&l.Renderer.enabled){float world=MainScale*(p.Kind==Main?SmokeScale:1);for(int i=0;i<l.Original.Length;i++){Vector3 source=l.Original[i];int o=slot*64;Vector3 expected=new Vector3(F(m,o)*source.x+F(m,o+4)*source.y-F(m,o+8)*source.z+F(m,o+12),F(m,o+16)*source.x+F(m,o+20)*source.y-F(m,o+24)*source.z+F(m,o+28),-F(m,o+32)*source.x-F(m,o+36)*source.y+F(m,o+40)*source.z-F(m,o+44))*world;if(Vector3.Distance(expected,l.Vertices[i])>1e-5f)return false;c++;}}}
return c>0;}
/// <summary>
/// One quad layer per sprite node of definitions[3] over an ImpactGraph, with the same
/// release-and-rethrow handling as CreateFlight.
/// </summary>
Pulse CreateImpact(){
 ParticleDefinition d=definitions[3];Pulse p=new Pulse{Kind=MissileImpact,Root=new GameObject("OriginalGPUImpact_DAF1FFE7")};p.Root.transform.SetParent(transform,false);List<Layer> layers=new List<Layer>();
 try{
  p.Graph=new ImpactGraph(programs,d);
  foreach(int node in d.SpriteNodes){Element e=d.Source.Elements[node];var go=new GameObject("OriginalGPUImpactLeaf_"+node);go.transform.SetParent(p.Root.transform,false);var l=new Layer{Kind=1,Node=node,Mesh=new Mesh(),Original=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)},OriginalUV=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one},Vertices=new Vector3[4],UV=new Vector2[4]};
   layers.Add(l);l.Mesh.name="OriginalGPUImpactQuad_"+node;l.Mesh.MarkDynamic();l.Mesh.vertices=l.Original;l.Mesh.triangles=new[]{0,1,2,1,3,2};go.AddComponent<MeshFilter>().sharedMesh=l.Mesh;l.Renderer=go.AddComponent<MeshRenderer>();
   l.Renderer.sharedMaterial=MaterialFor(d,e);ConfigureSourceLayer(l,go);l.Renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.Renderer.receiveShadows=false;}
  p.Layers=layers.ToArray();p.Root.SetActive(false);return p;
 }catch{if(p.Graph!=null)p.Graph.Dispose();foreach(Layer l in layers)if(l.Mesh!=null)Object.Destroy(l.Mesh);Object.Destroy(p.Root);throw;}}
/// <summary>
/// Same per-slot scheme as the flight model path, applied to impact quads; it also tracks the
/// impact extent and leaf mask.
/// </summary>
void DrawImpact(Pulse p,Vector3 origin,Quaternion basis){
 p.Root.transform.SetPositionAndRotation(origin,basis);p.Root.transform.localScale=Vector3.one/Mathf.Max(1e-6f,transform.lossyScale.x);
 int serial=++p.DrawSerial;ImpactGraph g=p.Graph;byte[] b=g.ParticleBytes;int[] slots=g.AliveSlots;
 for(int n=0;n<slots.Length;n++){int slot=slots[n],o=slot*640,node=System.BitConverter.ToInt32(b,o);Layer l=null;
  foreach(Layer c in p.Layers)if(c.Node==node&&c.DrawSerial!=serial){l=c;break;}
  if(l==null)throw new System.InvalidOperationException("Source impact leaf draw mapping");
  l.DrawSerial=serial;l.DrawSlot=slot;l.Renderer.enabled=true;Matrix4x4 m=SourceMatrix(g.MatrixBytes,slot);
  // For a unit-quad corner, Mix4 with (s.x, 1-s.y) picks one float of each group: UV (0,1) reads
  // +0, (0,0) reads +4, (1,0) reads +8 and (1,1) reads +12.
  for(int i=0;i<4;i++){l.Vertices[i]=m.MultiplyPoint3x4(l.Original[i])*MainScale;Vector2 s=l.OriginalUV[i];l.UV[i]=new Vector2(Mix4(b,o+448,s.x,1-s.y),1-Mix4(b,o+512,s.x,1-s.y));}
  l.Mesh.vertices=l.Vertices;l.Mesh.uv=l.UV;l.Mesh.RecalculateBounds();
  Vector3 size=l.Mesh.bounds.size;MaximumImpactExtent=Mathf.Max(MaximumImpactExtent,Mathf.Max(size.x,Mathf.Max(size.y,size.z)));
  Color color=new Color(F(b,o+208),F(b,o+212),F(b,o+216),Mathf.Clamp01(F(b,o+220)));l.Block.SetColor("_Color",color);l.Block.SetColor("_TintColor",color);l.Renderer.SetPropertyBlock(l.Block);
  ImpactLeafMask|=1<<node;MeshFrames++;if(l.Renderer.isVisible)VisibleFrames++;}
 foreach(Layer l in p.Layers)if(l.DrawSerial!=serial)l.Renderer.enabled=false;}
public int ImpactLiveLeavesQA(){int c=0;foreach(Pulse p in pool)if(p.Graph!=null&&p.Active)c+=p.Graph.LeafCount;return c;}
/// <summary>
/// Every stepped impact graph must report 3 generated children, 2 generated particles and a leaf
/// maximum of 3, and at least one such graph must exist.
/// </summary>
public bool ImpactGraphSourceQA(){int c=0;foreach(Pulse p in pool){ImpactGraph g=p.Graph;if(g!=null&&g.Steps!=0){if(g.GeneratedChildren!=3||g.GeneratedParticles!=2||g.MaximumLeafCount!=3)return false;c++;}}return c>0;}
/// <summary>
/// Matrix floats must be finite, and every layer UV must lie within 0..1 give or take 1e-4.
/// </summary>
public bool ImpactUVAndMatricesQA(){int c=0;foreach(Pulse p in pool){ImpactGraph g=p.Graph;if(g!=null&&g.Steps!=0){for(int i=0;i<g.MatrixBytes.Length;i+=4){float v=F(g.MatrixBytes,i);if(float.IsNaN(v)||float.IsInfinity(v))return false;}foreach(Layer l in p.Layers)for(int i=0;i<l.UV.Length;i++)if(float.IsNaN(l.UV[i].x)||float.IsNaN(l.UV[i].y)||l.UV[i].x<-1e-4f||l.UV[i].x>1.0001f||l.UV[i].y<-1e-4f||l.UV[i].y>1.0001f)return false;c++;}}return c>0;}
public bool ImpactParentReleasedQA(){int c=0;foreach(Pulse p in pool){ImpactGraph g=p.Graph;if(g!=null&&g.Steps!=0&&g.CaptureParentQA){if(g.Alive||System.BitConverter.ToInt32(g.ParentBytes,1512)!=0)return false;c++;}}return c>0;}
/// <summary>
/// Returns the float at ParentBytes offset 1440 of the first active capturing impact, or 0 when
/// there is none.
/// </summary>
public float ImpactParentScaleQA(){foreach(Pulse p in pool)if(p.Graph!=null&&p.Active&&p.Graph.CaptureParentQA)return F(p.Graph.ParentBytes,1440);return 0;}
/// <summary>
/// Enabled layers of nodes 2 and 4 must span exactly 0.125 in both u and v, an eighth of the
/// texture per axis. At least two such layers are required.
/// </summary>
public bool ImpactAtlasCellsQA(){int c=0;foreach(Pulse p in pool)if(p.Graph!=null&&p.Active)foreach(Layer l in p.Layers)if(l.Node==2||l.Node==4){if(l.Renderer.enabled){float minX=10,minY=10,maxX=-10,maxY=-10;foreach(Vector2 uv in l.UV){minX=Mathf.Min(minX,uv.x);maxX=Mathf.Max(maxX,uv.x);minY=Mathf.Min(minY,uv.y);maxY=Mathf.Max(maxY,uv.y);}if(Mathf.Abs(maxX-minX-.125f)>1e-5f||Mathf.Abs(maxY-minY-.125f)>1e-5f)return false;c++;}}return c>=2;}
/// <summary>
/// Scans the first 16 slots of each stepped batch, treating a slot as live when its float at +16 is
/// positive. For each live slot, the first four floats at +448 and at +512 must lie in 0..1. At
/// least 18 live slots are required across the pool.
/// </summary>
public bool NativeUVValidQA(){int c=0;foreach(Pulse p in pool)foreach(ParticleBatch b in new[]{p.Sprite,p.Model})if(b!=null&&b.Steps!=0)for(int s=0;s<16;s++){int o=s*640;if(F(b.ParticleBytes,o+16)<=0)continue;for(int i=0;i<4;i++){float u=F(b.ParticleBytes,o+448+i*4),v=F(b.ParticleBytes,o+512+i*4);if(float.IsNaN(u)||float.IsNaN(v)||u<-1e-4f||u>1.0001f||v<-1e-4f||v>1.0001f)return false;}c++;}return c>=18;}
/// <summary>
/// All matrix floats of stepped batches must be finite; the check passes once at least one was
/// read.
/// </summary>
public bool NativeFiniteQA(){int c=0;foreach(Pulse p in pool)foreach(ParticleBatch b in new[]{p.Sprite,p.Model})if(b!=null&&b.Steps>0)for(int i=0;i<b.MatrixBytes.Length;i+=4){float v=F(b.MatrixBytes,i);if(float.IsNaN(v)||float.IsInfinity(v))return false;c++;}return c>0;}
/// <summary>
/// True as soon as two successive live slots in a multi-node model batch have positions (floats at
/// +144..+152) more than 1e-4 apart.
/// </summary>
public bool NativeSpreadQA(){foreach(Pulse p in pool){ParticleBatch b=p.Model;if(b!=null&&b.Steps!=0&&b.NodeIndices.Length>=2){Vector3? first=null;for(int s=0;s<16;s++){int o=s*640;if(F(b.ParticleBytes,o+16)<=0)continue;Vector3 current=new Vector3(F(b.ParticleBytes,o+144),F(b.ParticleBytes,o+148),F(b.ParticleBytes,o+152));if(first.HasValue&&Vector3.Distance(first.Value,current)>1e-4f)return true;first=current;}}}return false;}
/// <summary>
/// Runs every kind once before Ready is set, which is why it calls PlayPreparedPulse directly.
/// The seed and ClearCount are restored so warming does not shift the random sequence or that
/// counter; the launch counters are not restored.
/// </summary>
void WarmNativePulses(){long start=System.Diagnostics.Stopwatch.GetTimestamp();uint savedSeed=seed;int saved=ClearCount;GameObject attachment=null;
 try{
  attachment=new GameObject("Owned native source pulse prewarm attachment059");attachment.SetActive(false);
  // The flight prewarm follows an inactive attachment object at the pilot's core position, or at
  // this transform without a pilot body, turned like StartFlight's basis.
  Vector3 origin=pilot!=null&&pilot.Body!=null?pilot.Body.corePosition:transform.position;attachment.transform.SetPositionAndRotation(origin,Quaternion.identity);
  // A false return aborts with the current Failure text, which PlayPreparedPulse sets when it
  // caught an exception.
  for(int kind=0;kind<6;kind++){bool flight=kind==MissileFlight;if(!PlayPreparedPulse(kind,origin,flight?-Vector3.forward:Vector3.forward,flight?attachment.transform:null,flight?attachment.transform.rotation*Quaternion.Euler(0,180,0):(Quaternion?)null))throw new System.InvalidOperationException("Native pulse prewarm failed kind "+kind+": "+Failure);NativePulsePrewarmKinds++;}
 }finally{
  // The readback batch is completed before Clear. Cleanup counts as done only if nothing is active
  // and every root is inactive. Links to the temporary attachment are cut so no pulse keeps it
  // after it is destroyed.
  try{if(programs!=null)programs.GPU.CompleteReadbackBatch();Clear();NativePulsePrewarmCleanup=ActiveCount==0;foreach(Pulse p in pool){if(p.Root!=null&&p.Root.activeSelf)NativePulsePrewarmCleanup=false;if(attachment!=null&&p.Attachment==attachment.transform)p.Attachment=null;}}
  finally{seed=savedSeed;ClearCount=saved;if(attachment!=null){attachment.SetActive(false);Object.Destroy(attachment);}NativePulsePrewarmMilliseconds=(System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency;}
 }
 // Start's catch turns this exception into Fail, so Ready is never set.
 if(!NativePulsePrewarmCleanup||NativePulsePrewarmKinds!=6)throw new System.InvalidOperationException("Native pulse prewarm cleanup incomplete");NativePulsePrewarmComplete=true;}
public bool NativePulsePrewarmComplete;public bool NativePulsePrewarmCleanup;public int NativePulsePrewarmKinds;public double NativePulsePrewarmMilliseconds;
/// <summary>
/// The pilot is cached here so Start and prewarming can read its body.
/// </summary>
void Awake(){pilot=GetComponent<DraratixPilot>();}
/// <summary>
/// Order matters: combat meshes load before pulses instantiate them, programs come before
/// definitions, definitions before Create, and prewarming before Ready. Until then Play rejects
/// launches.
/// </summary>
void Start(){try{DraratixCombatAssets.Load();var stream=typeof(DraratixOriginalParticleEffects).Assembly.GetManifestResourceStream("EvsaVel.original_effect_shaders.gz");if(stream==null)throw new System.IO.InvalidDataException("Embedded original effect bytecode unavailable");programs=new ParticlePrograms(stream);definitions=new ParticleDefinition[6];string[] names={"1091","1034","1090","1007"};
// Among the first four definitions, only MissileImpact passes true for the first flag.
for(int i=0;i<4;i++)definitions[i]=new ParticleDefinition(programs,System.IO.File.ReadAllBytes(System.IO.Path.Combine(DraratixContent.Root,"original_effects/0x1587139A_"+names[i]+".bin")),i==MissileImpact,false,false);
definitions[MissileFlight]=new ParticleDefinition(programs,System.IO.File.ReadAllBytes(System.IO.Path.Combine(DraratixContent.Root,"original_effects/0x59C6F00B_7.bin")),true,true,false);
definitions[MainHit]=new ParticleDefinition(programs,System.IO.File.ReadAllBytes(System.IO.Path.Combine(DraratixContent.Root,"original_effects/0x1587139A_1004.bin")),false,false,false);
// Pool sizes per kind are Main 16, Close 4, MissileLaunch 32 (the fallback), MissileImpact 32,
// MissileFlight 64 and MainHit 64, for 212 pulses. These are hard caps; launches beyond them are
// counted in Dropped.
for(int kind=0;kind<6;kind++){int target=kind==Main?16:kind==MissileImpact?32:kind==Close?4:kind==MissileFlight?64:kind==MainHit?64:32;for(int i=0;i<target;i++)pool.Add(Create(kind));}
WarmNativePulses();
Ready=true;Debug.Log("[EvsaVel] ORIGINAL_PARTICLE_GPU_READY finite root emitters; source spawn/init1/2/3/kinetic, Unity draw adapter");
}catch(System.Exception ex){Fail(ex);}}
/// <summary>
/// The key mixes the element index with the definition index times 104729, so definition 2, element
/// 5 gives 5 XOR 209458 = 209463. Pulses of one definition thus share one material per element.
/// effectKind affects neither the key nor the material.
/// </summary>
Material MaterialFor(ParticleDefinition d,Element element,int effectKind=-1){uint key=(uint)System.Array.IndexOf(d.Source.Elements,element)^(uint)(System.Array.IndexOf(definitions,d)*104729);Material material;
 if(materials.TryGetValue(key,out material))return material;
 material=DraratixNativeMainMaterial.CreateSource(d.Source,element,0);materials.Add(key,material);return material;}
/// <summary>
/// Snapshots normals, tangents, UV3 binormals and colors from the layer's mesh before any draw
/// overwrites them, and sizes all draw arrays from Vertices. Marking NativeMain makes FinishLayer
/// write vertex colors.
/// </summary>
void ConfigureSourceLayer(Layer layer,GameObject go){layer.NativeMain=true;
 layer.OriginalNormals=layer.Mesh.normals;layer.OriginalTangents=layer.Mesh.tangents;List<Vector3> bitangents=new List<Vector3>();layer.Mesh.GetUVs(3,bitangents);layer.OriginalBinormals=bitangents.ToArray();
 layer.DrawTangents=new Vector4[layer.Vertices.Length];layer.DrawBinormals=new Vector3[layer.Vertices.Length];layer.DrawNormals=new Vector3[layer.Vertices.Length];layer.SourcePositions=new Vector4[layer.Vertices.Length];
 layer.OffsetUV=new Vector2[layer.Vertices.Length];layer.SourceColors=layer.Mesh.colors;layer.DrawColors=new Color[layer.Vertices.Length];layer.Mesh.uv2=new Vector2[layer.Vertices.Length];go.AddComponent<DraratixNativeMainView>();}
/// <summary>
/// Other kinds get a sprite batch if the definition has sprite nodes and a model batch if it has
/// model nodes, each with one layer per node index, sprites first.
/// </summary>
Pulse Create(int kind){
 if(kind==MissileFlight)return CreateFlight();
 if(kind==MissileImpact)return CreateImpact();
 ParticleDefinition d=definitions[kind];var p=new Pulse{Kind=kind,Root=new GameObject("OriginalGPUFinite_"+kind)};p.Root.transform.SetParent(transform,false);
 try{
 p.Sprite=d.SpriteNodes.Length>0?new ParticleBatch(programs,d,1):null;p.Model=d.ModelNodes.Length>0?new ParticleBatch(programs,d,3):null;List<Layer> layers=new List<Layer>();
 foreach(ParticleBatch b in new[]{p.Sprite,p.Model})if(b!=null)foreach(int nodeIndex in b.NodeIndices){Element e=d.Source.Elements[nodeIndex];var go=new GameObject("OriginalGPULeaf_"+nodeIndex);go.transform.SetParent(p.Root.transform,false);
  var l=new Layer{Kind=b.Kind,Node=nodeIndex};
  if(b.Kind==1){l.Mesh=new Mesh();l.Original=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)};l.OriginalUV=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one};l.Mesh.vertices=l.Original;l.Mesh.triangles=new[]{0,1,2,1,3,2};}
  else{var m=DraratixCombatAssets.Meshes[e.MeshHash];l.Mesh=Object.Instantiate(m.mesh);l.Original=m.positions;l.OriginalUV=m.uv;}
  l.Mesh.name="SourceGPUInstance_"+kind+"_"+nodeIndex;l.Mesh.MarkDynamic();l.Vertices=new Vector3[l.Original.Length];l.UV=new Vector2[l.OriginalUV.Length];go.AddComponent<MeshFilter>().sharedMesh=l.Mesh;l.Renderer=go.AddComponent<MeshRenderer>();l.Renderer.sharedMaterial=MaterialFor(d,e,kind);ConfigureSourceLayer(l,go);
  l.Renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.Renderer.receiveShadows=false;layers.Add(l);}
 p.Layers=layers.ToArray();p.Root.SetActive(false);return p;
 }catch{if(p.Sprite!=null)p.Sprite.Dispose();if(p.Model!=null)p.Model.Dispose();Object.Destroy(p.Root);throw;}}
/// <summary>
/// Public entry; it returns false until Start finishes prewarming and again after Fail.
/// </summary>
public bool Play(int kind,Vector3 origin,Vector3 direction,Transform attachment=null,Quaternion? explicitBasis=null){
 if(!Ready)return false;
 return PlayPreparedPulse(kind,origin,direction,attachment,explicitBasis);
}
bool PlayPreparedPulse(int kind,Vector3 origin,Vector3 direction,Transform attachment,Quaternion? explicitBasis){
 if(!enabled||!gameObject.activeInHierarchy)return false;
 Pulse pulse=null;
 // Except for MissileLaunch, relaunching on the same attachment restarts the pulse already
 // following it instead of taking a second one.
 if(kind!=MissileLaunch&&attachment!=null){foreach(Pulse p in pool)if(p.Kind==kind&&p.Active&&p.Attachment==attachment){pulse=p;break;}}
 if(pulse==null)foreach(Pulse p in pool)if(p.Kind==kind&&!p.Active){pulse=p;break;}
 // Dropped counts launches lost because every pulse of the kind was busy.
 if(pulse==null){Dropped++;return false;}
 try{
  // A direction with squared length at or below 1e-6 falls back to forward. AttachmentBasis
  // records the attachment's rotation at launch so later frames apply only its change.
  pulse.Origin=origin;pulse.Basis=explicitBasis??RoR2.Util.QuaternionSafeLookRotation(direction.sqrMagnitude>.000001f?direction:Vector3.forward);pulse.Attachment=attachment;pulse.AttachmentBasis=attachment==null?Quaternion.identity:attachment.rotation;pulse.Started=Time.time;pulse.Ticks=0;pulse.GeometryDirty=false;pulse.Active=true;pulse.Root.SetActive(true);
  if(pulse.Flight!=null){pulse.Flight.CaptureParentQA=CaptureFlightParents;long start=DraratixColdShot.Clock();pulse.Flight.Spawn(++seed);DraratixColdShot.Add(13,start);}
  if(pulse.Graph!=null){pulse.Graph.CaptureParentQA=CaptureImpactParents;pulse.Graph.Spawn(++seed);}
  if(pulse.Sprite!=null)pulse.Sprite.Spawn(++seed);if(pulse.Model!=null)pulse.Model.Spawn(++seed);
  // Spawned counts 3 per flight, the sprite-node count per impact and the alive particles
  // otherwise. The unqueued Advance draws at once, so the launch frame already has geometry.
  int count=pulse.Flight!=null?3:pulse.Graph!=null?definitions[kind].SpriteNodes.Length:(pulse.Sprite==null?0:pulse.Sprite.AliveCount)+(pulse.Model==null?0:pulse.Model.AliveCount);Spawned+=count;if(kind==Main){MainLaunches++;LastMainParticles=count;}else if(kind==Close){CloseLaunches++;LastCloseParticles=count;}else if(kind==MissileLaunch){MissileLaunches++;LastMissileParticles=count;}else if(kind==MissileImpact){ImpactLaunches++;LastImpactParticles=count;}else if(kind==MainHit){MainHitLaunches++;}else FlightStarts++;Launches++;ReuseCount++;long clock=DraratixColdShot.Clock();Advance(pulse,true);DraratixColdShot.Add(14,clock);return true;
 }catch(System.Exception ex){Fail(ex);return false;}}
/// <summary>
/// Packs 19 floats for the simulation. Slots 0..15 hold the camera rotation relative to basis,
/// z-mirrored and stored column-major. Slots 16..18 hold the camera position relative to the
/// current origin, in source units with z negated. Without a camera the rotation is identity and
/// the position stays zero.
/// </summary>
float[] Camera(Pulse p,Quaternion basis){Camera c=DraratixMissileEffectAssets.Camera();Quaternion rel=c==null?Quaternion.identity:Quaternion.Inverse(basis)*c.transform.rotation;
 Matrix4x4 m=Matrix4x4.Scale(new Vector3(1,1,-1))*Matrix4x4.Rotate(rel)*Matrix4x4.Scale(new Vector3(1,1,-1));float[] b=new float[19];for(int i=0;i<4;i++)for(int j=0;j<4;j++)b[i*4+j]=m[j,i];
 if(b.Length==19&&c!=null){Vector3 q;Quaternion currentBasis;Basis(p,out q,out currentBasis);Vector3 sourceCamera=Quaternion.Inverse(basis)*(c.transform.position-q)/MainScale;b[16]=sourceCamera.x;b[17]=sourceCamera.y;b[18]=-sourceCamera.z;}return b;}
/// <summary>
/// An attached pulse rotates its launch basis by however far the attachment has turned since
/// launch, so a 90 degree yaw of the attachment yaws the effect 90 degrees. Unattached pulses stay
/// where they launched.
/// </summary>
void Basis(Pulse p,out Vector3 origin,out Quaternion basis){origin=p.Attachment==null?p.Origin:p.Attachment.position;basis=p.Attachment==null?p.Basis:p.Attachment.rotation*Quaternion.Inverse(p.AttachmentBasis)*p.Basis;}
/// <summary>
/// One simulation step, with publish and queueReadback passed to each simulation. When queueing,
/// drawing and the alive check are left to LateUpdate's second pass after the batch completes.
/// </summary>
void Advance(Pulse p,bool publish=false,bool queueReadback=false){long start=System.Diagnostics.Stopwatch.GetTimestamp();Vector3 o;Quaternion b;Basis(p,out o,out b);float[] camera=Camera(p,b);
 // The impact graph receives publish only when queueReadback is also set. GeometryDirty is set on
 // every step.
 if(p.Flight!=null){p.Flight.Tick(camera,publish,queueReadback);FlightNativeSteps++;}if(p.Graph!=null)p.Graph.Tick(camera,queueReadback&&publish);if(p.Sprite!=null)p.Sprite.Tick(camera,publish,queueReadback);if(p.Model!=null)p.Model.Tick(camera,publish,queueReadback);p.Ticks++;NativeSteps++;p.GeometryDirty=true;
 if(publish&&!queueReadback)Draw(p,o,b);
  if(!queueReadback)FinishPulse(p);
 float units=(float)((System.Diagnostics.Stopwatch.GetTimestamp()-start)*TimestampMilliseconds);MaximumStepMilliseconds=Mathf.Max(MaximumStepMilliseconds,units);}
/// <summary>
/// Flights and impacts end when their graph stops being alive; batch pulses end when neither batch
/// has live particles. Expiry hides the root but leaves Lease as it was.
/// </summary>
void FinishPulse(Pulse p){
  int alive=p.Flight!=null?(p.Flight.Alive?1:0):p.Graph!=null?(p.Graph.Alive?1:0):(p.Sprite==null?0:p.Sprite.AliveCount)+(p.Model==null?0:p.Model.AliveCount);if(alive==0){p.Active=false;p.Root.SetActive(false);NativeExpired++;}}
/// <summary>
/// Reads one row-major 64-byte matrix per slot and conjugates it by the z-mirror.
/// </summary>
static Matrix4x4 SourceMatrix(byte[] bytes,int slot){Matrix4x4 m=Matrix4x4.identity;for(int r=0;r<4;r++)for(int c=0;c<4;c++)m[r,c]=F(bytes,slot*64+(r*4+c)*4);
 Matrix4x4 z=Matrix4x4.Scale(new Vector3(1,1,-1));return z*m*z;}
static float F(byte[] b,int at){return System.BitConverter.ToSingle(b,at);}
/// <summary>
/// Bilinear blend of four floats at +0, +4, +8 and +12. x blends +0 toward +12 and +4 toward +8,
/// then y blends the first result toward the second; (0.5,0.5) gives the average of all four.
/// </summary>
static float Mix4(byte[] b,int at,float x,float y){return Mathf.LerpUnclamped(Mathf.LerpUnclamped(F(b,at),F(b,at+12),x),Mathf.LerpUnclamped(F(b,at+4),F(b,at+8),x),y);}
void Draw(Pulse p,Vector3 origin,Quaternion basis){
 // Clearing GeometryDirty makes frames without a new tick only move the root.
 DrawConstructed(p,origin,basis);p.GeometryDirty=false;DrawCalls++;}
/// <summary>
/// Runs when no tick happened this frame, as happens when frames come faster than 60 Hz. Existing
/// meshes are kept, and only the root follows the attachment.
/// </summary>
void UpdateAttachment(Pulse p,Vector3 origin,Quaternion basis){p.Root.transform.SetPositionAndRotation(origin,basis);p.Root.transform.localScale=Vector3.one/Mathf.Max(1e-6f,transform.lossyScale.x);float attachmentError=p.Attachment==null?0:Vector3.Distance(p.Root.transform.position,p.Attachment.position);MaximumAttachmentError=Mathf.Max(MaximumAttachmentError,attachmentError);if(p.Kind==MissileFlight)MaximumFlightAttachmentError=Mathf.Max(MaximumFlightAttachmentError,attachmentError);AttachmentOnlyUpdates++;}
/// <summary>
/// The timing is recorded even when PerfLateUpdate returns early or throws.
/// </summary>
void LateUpdate(){long start=System.Diagnostics.Stopwatch.GetTimestamp();try{PerfLateUpdate();}finally{PerfUpdateMilliseconds=(System.Diagnostics.Stopwatch.GetTimestamp()-start)*1000.0/System.Diagnostics.Stopwatch.Frequency;}}
/// <summary>
/// A missing or dead pilot body clears every effect on each frame it persists.
/// </summary>
void PerfLateUpdate(){LastUpdateMilliseconds=0;if(!Ready)return;if(!(pilot!=null&&pilot.Body!=null&&pilot.Body.healthComponent!=null&&pilot.Body.healthComponent.alive)){Clear();return;}
 // Paused time skips stepping. due is 1 plus the whole ticks elapsed at 60 Hz, so a pulse started
 // 0.05 s ago is due 1+3=4 ticks. With one tick done, three steps run and only the last publishes.
 // A flight whose attachment was destroyed is released first, and the batch is completed even if a
 // step throws.
 if(Time.timeScale<=0||Time.deltaTime<=0)return;long start=System.Diagnostics.Stopwatch.GetTimestamp();try{programs.GPU.BeginReadbackBatch();try{foreach(Pulse p in pool)if(p.Active){if(p.Kind==MissileFlight&&p.Attachment==null){ReleaseFlight(p);continue;}int due=1+(int)((Time.time-p.Started)*FixedHertz);while(p.Active&&p.Ticks<due)Advance(p,p.Ticks+1>=due,true);}}finally{programs.GPU.CompleteReadbackBatch();}
  // This second pass runs after all readbacks: expiry is checked first, then dirty pulses rebuild
  // their meshes and the rest only follow their attachment. Any exception goes to Fail.
  foreach(Pulse p in pool)if(p.Active){FinishPulse(p);if(!p.Active)continue;Vector3 o;Quaternion b;Basis(p,out o,out b);if(p.GeometryDirty)Draw(p,o,b);else UpdateAttachment(p,o,b);}}
 catch(System.Exception ex){Fail(ex);}finally{LastUpdateMilliseconds=(System.Diagnostics.Stopwatch.GetTimestamp()-start)*TimestampMilliseconds;MaximumUpdateMilliseconds=System.Math.Max(MaximumUpdateMilliseconds,LastUpdateMilliseconds);}}
static readonly int[] OriginalQuadTriangles=new[]{0,1,2,0,2,3};
/// <summary>
/// Milliseconds per Stopwatch tick.
/// </summary>
static readonly double TimestampMilliseconds=1000.0/System.Diagnostics.Stopwatch.Frequency;
public Renderer[] ActiveMainRenderers(){List<Renderer> r=new List<Renderer>();foreach(Pulse p in pool)if(p.Kind==Main&&p.Active)foreach(Layer l in p.Layers)if(l.Renderer.enabled)r.Add(l.Renderer);return r.ToArray();}
/// <summary>
/// Stops the pulses of one kind, or of every kind when kind is negative. Active flights go through
/// ReleaseFlight, and a live impact graph is deleted and ticked once unpublished. Batch pulses are
/// just hidden and deactivated. ClearCount rises on every call, even when nothing was active.
/// </summary>
public void Clear(int kind=-1){foreach(Pulse p in pool)if(kind<0||p.Kind==kind){if(p.Flight!=null&&p.Active)ReleaseFlight(p);else{
 if(p.Graph!=null&&p.Active&&p.Graph.Alive){p.Graph.Delete();p.Graph.Tick(Camera(p,p.Basis),false);}p.Active=false;p.Root.SetActive(false);}}ClearCount++;}
/// <summary>
/// Records the text, drops Ready and disposes everything, so later Play calls return false and the
/// pool is empty.
/// </summary>
void Fail(System.Exception ex){Failure=ex.ToString();Ready=false;Debug.LogError("[EvsaVel] Original finite particle backend disabled; preserving accepted presentation: "+ex);Dispose();}
/// <summary>
/// Disabling only stops effects; destruction releases their GPU objects and meshes.
/// </summary>
void OnDisable(){Clear();}void OnDestroy(){Dispose();}
/// <summary>
/// Releases pulse simulations, meshes, roots and cached materials, then definitions and programs
/// last, since pulses were built from them. The null checks let it run on a pool Start only partly
/// built.
/// </summary>
void Dispose(){Ready=false;foreach(Pulse p in pool){p.Active=false;if(p.Flight!=null)p.Flight.Dispose();if(p.Graph!=null)p.Graph.Dispose();if(p.Sprite!=null)p.Sprite.Dispose();if(p.Model!=null)p.Model.Dispose();if(p.Layers!=null)foreach(Layer l in p.Layers)if(l.Mesh!=null)Object.Destroy(l.Mesh);if(p.Root!=null)Object.Destroy(p.Root);}pool.Clear();foreach(Material material in materials.Values)if(material!=null)Object.Destroy(material);materials.Clear();if(definitions!=null)foreach(ParticleDefinition d in definitions)if(d!=null)d.Dispose();if(programs!=null)programs.Dispose();}
}}
