/*
 * Plays pooled particle effects that follow characters. Each Play or PlayGroup call rents a
 * simulation graph and, for effects with a nonzero render limit, a prebuilt render resource of
 * meshes, renderers and lights, then wraps both in a Handle. Start prewarms a fixed list of
 * effects once the source component is ready, and Ready stays false until that finishes. Each
 * LateUpdate steps every handle inside one GPU readback batch and completes the batch. It then has
 * each handle rebuild its dynamic meshes and lights from the read-back data, and disposes the
 * handles that report they are no longer alive. Disposal returns graphs and render resources to
 * pools keyed by effect and copy count, or destroys them once the component itself is being
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using System.Threading.Tasks;
using Rect=UnityEngine.Rect;
using Debug=UnityEngine.Debug;
namespace EvsaVel.Stage3Preview {
[DefaultExecutionOrder(10552)]
public sealed partial class DraratixCharacterEffects:MonoBehaviour {
 /// <summary>
 /// Seed for Graph.Spawn when a handle runs on a pooled render resource. It is pre-incremented on
 /// each use, so consecutive handles get distinct seeds. A freshly built resource seeds from its
 /// root's instance ID instead.
 /// </summary>
 static uint trailHandleSeed=2040865841U;
 /// <summary>
 /// A reusable set of scene objects for one effect and copy count: a root GameObject, batches keyed
 /// by BuildBatch's packed node/pass/slot key, and a stack of disabled free lights. InPool blocks a
 /// second return of the same resource, and Destroyed turns later clears and destroys into no-ops.
 /// </summary>
 internal sealed class RenderResource { internal uint Effect; internal GameObject Root; internal bool InPool,Destroyed; internal int Copies=1; internal readonly Stack<Light> FreeLights=new Stack<Light>(); internal readonly Dictionary<long,Handle.Batch> Batches=new Dictionary<long,Handle.Batch>(); }
 /// <summary>
 /// Keyed by RenderKey. Each stack is capped at RenderLimit for its key when resources are
 /// returned.
 /// </summary>
 readonly Dictionary<ulong,Stack<RenderResource>> renderPool=new Dictionary<ulong,Stack<RenderResource>>();
 /// <summary>
 /// Allocations count new objects, reuses count pops from a pool, returns count pushes, and
 /// disposals count resources destroyed because their pool was full or the component was being
 /// destroyed.
 /// </summary>
 public int GraphPoolAllocations,GraphPoolReuses,RenderPoolAllocations,RenderPoolReuses,RenderPoolReturns,RenderPoolDisposals;
 /// <summary>
 /// Failure holds the text of the most recent exception caught anywhere in this component or copied
 /// from a handle.
 /// </summary>
 public double LastUpdateMilliseconds,MaximumUpdateMilliseconds;public int Starts,Ends,VisibleFrames,NativeSteps;public string Failure;
 /// <summary>
 /// LateUpdate zeroes these Last* figures every frame and then sums them over all handles.
 /// </summary>
 public double LastPrepareMilliseconds,LastReadbackMilliseconds,LastDrawMilliseconds,LastDrawModelMs,LastDrawQuadMs,LastDrawUploadMs,LastDrawAuxiliaryMs;
 public int LastDrawBatches,LastDrawUploadedBatches,LastDrawVertices,LastDrawModelVertices,LastDrawQuadInputs;
 /// <summary>
 /// Keyed the same way as renderPool, with copies in the high 32 bits, but capped by PoolLimit
 /// rather than RenderLimit.
 /// </summary>
 readonly Dictionary<ulong,Stack<OriginalEffects.CharacterGraph>> graphPool=new Dictionary<ulong,Stack<OriginalEffects.CharacterGraph>>();
 /// <summary>
 /// Built lazily per effect by Definition and disposed only in OnDestroy.
 /// </summary>
 readonly Dictionary<uint,OriginalEffects.ParticleDefinition> definitions=new Dictionary<uint,OriginalEffects.ParticleDefinition>();
 /// <summary>
 /// LateUpdate walks this list backwards, so removing a finished handle does not shift the indices
 /// still to be visited.
 /// </summary>
 readonly List<Handle> handles=new List<Handle>();
 /// <summary>
 /// warmed is set at the end of Start. destroying is set first in OnDestroy so that every later
 /// return destroys instead of pooling.
 /// </summary>
 bool warmed,destroying;DraratixOriginalParticleEffects source;
 /// <summary>
 /// Returns how many render resources may be pooled for a key. Zero means RentRender hands out
 /// none: the Handle then builds a bare resource of its own and destroys it on Dispose. For
 /// example, the first two effects give 32 at one copy but 0 at four copies.
 /// </summary>
 static int RenderLimit(uint effect,int copies=1){ if(copies==1&&(effect==579373926U||effect==999537191U))return 32; if(copies==4&&(effect==1495108135U||effect==3227995333U))return 2; if(copies==1&&(effect==319100175U||effect==1108078217U||effect==1527832520U||effect==729426759U))return 2; return 0; }
 /// <summary>
 /// Caps each graph pool: 32 for two effects at one copy, and 8 for every other effect or copy
 /// count.
 /// </summary>
 static int PoolLimit(uint effect,int copies){return copies==1&&(effect==579373926U||effect==999537191U)?32:8;}
 /// <summary>
 /// Example: copies 4 and effect E give (4 &lt;&lt; 32) | E. Rent and Return build the same packing
 /// inline for graphs.
 /// </summary>
 static ulong RenderKey(uint effect,int copies)=>((ulong)(uint)copies<<32)|effect;
 /// <summary>
 /// Reuses a free light when one exists, otherwise creates a shadowless point light under the
 /// resource root. It always returns the light disabled, so the caller decides when to enable it;
 /// node only feeds the object name.
 /// </summary>
 static Light RentLight(RenderResource resource,int node){ Light light; if(resource.FreeLights.Count>0)light=resource.FreeLights.Pop(); else{ var o=new GameObject("OriginalLight_"+node); o.transform.SetParent(resource.Root.transform,false); light=o.AddComponent<Light>(); light.type=LightType.Point; light.shadows=LightShadows.None; } light.enabled=false; return light; }
 /// <summary>
 /// The Unity null check skips lights whose objects were destroyed. Returned lights are disabled
 /// before being stacked.
 /// </summary>
 static void ReturnLight(RenderResource resource,Light light){ if(light==null)return; light.enabled=false; resource.FreeLights.Push(light); }
  /// <summary>
  /// Get-or-create for the batch of one node, pass and slot. A new batch gets a dynamic mesh with
  /// 32-bit indices on its own child object, with the element's material, no shadows and the
  /// renderer disabled until CompleteDraw uploads vertices.
  /// </summary>
  static Handle.Batch BuildBatch(RenderResource resource,OriginalEffects.ParticleDefinition definition,int node,int pass,int slot,bool addressed){
   // Node goes above bit 33, pass at bit 32, and slot+1 in the low 32 bits, so the unslotted value
   // -1 packs as 0. Example: node 2, pass 1, slot -1 gives (2 << 33) | (1 << 32).
   var key=((long)node<<33)|((long)pass<<32)|(uint)(slot+1);if(resource.Batches.TryGetValue(key,out var r))return r;
   // Returns null for a second pass when the element has no material for it.
   var e=definition.Source.Elements[node];if(e.Material(pass)<0&&pass>0)return null;r=new Handle.Batch{Node=node,Pass=pass,Kind=e.Kind,Mesh=new Mesh{name="OriginalCombined_"+resource.Effect.ToString("X8")+"_"+node+"_"+pass+"_"+slot,indexFormat=IndexFormat.UInt32}};
   // Marked dynamic because every frame clears the mesh and refills it.
   r.Mesh.MarkDynamic();var o=new GameObject(r.Mesh.name);o.transform.SetParent(resource.Root.transform,false);o.AddComponent<MeshFilter>().sharedMesh=r.Mesh;r.Renderer=o.AddComponent<MeshRenderer>();
   // addressed picks the addressed material variant. The Handle uses the same three-effect test
   // for its UV addressing, so the two must stay in step.
   r.Material=addressed?DraratixNativeMainMaterial.CreateAddressedSource(definition.Source,e,pass):DraratixNativeMainMaterial.CreateSource(definition.Source,e,pass);o.AddComponent<DraratixNativeMainView>();r.Renderer.sharedMaterial=r.Material;r.Renderer.shadowCastingMode=ShadowCastingMode.Off;r.Renderer.receiveShadows=false;r.Renderer.enabled=false;
   resource.Batches.Add(key,r);return r;
  }
 /// <summary>
 /// Hides the root, empties every CPU list and mesh, and disables renderers. Objects, materials and
 /// list capacity are all kept for reuse. Lights are left alone here; ReturnLight has already
 /// disabled them.
 /// </summary>
 static void ClearRender(RenderResource resource){ if(resource==null||resource.Destroyed)return; resource.Root.SetActive(false); foreach(var b in resource.Batches.Values){b.Vertices.Clear();b.Normals.Clear();b.Tangents.Clear();b.Binormals.Clear();b.SourcePositions.Clear();b.UV.Clear();b.OffsetUV.Clear();b.Colors.Clear();b.Indices.Clear();b.Renderer.enabled=false;b.Mesh.Clear(true);} }
 /// <summary>
 /// Sets Destroyed first so a repeated call does nothing. Meshes and materials are destroyed
 /// explicitly because they are separate objects; destroying the root then removes the child
 /// renderers and lights.
 /// </summary>
 static void DestroyRender(RenderResource resource){ if(resource==null||resource.Destroyed)return; resource.Destroyed=true; foreach(var b in resource.Batches.Values){if(b.Mesh!=null)UnityEngine.Object.Destroy(b.Mesh);if(b.Material!=null)UnityEngine.Object.Destroy(b.Material);} resource.Batches.Clear(); if(resource.Root!=null)UnityEngine.Object.Destroy(resource.Root); }
 public int PooledGraphs=>graphPool.Values.Sum(v=>v.Count);
 public int PooledRenderResources=>renderPool.Values.Sum(stack=>stack.Count);
 /// <summary>
 /// Builds a render resource and warms it before pooling. Lights are pre-created for light
 /// elements, and batches plus list capacity for model, kind 5 and unlit kind 1 elements. The root
 /// stays inactive throughout, and any exception destroys the partial resource before rethrowing.
 /// </summary>
 RenderResource NewRender(uint effect,int copies=1){var resource=new RenderResource{Effect=effect,Copies=copies,Root=new GameObject("OriginalCharacterEffect_"+effect.ToString("X8"))};
  // For kind 8, all copies' lights are rented before any is returned, which forces copies distinct
  // lights into the free stack. Lit kind 1 elements are skipped because their batches are per slot
  // and get created lazily while drawing.
  try{resource.Root.SetActive(false);var definition=Definition(effect);bool addressed=effect==1891651688U||effect==1495108135U||effect==3227995333U;for(int node=0;node<definition.Source.Elements.Length;node++){var element=definition.Source.Elements[node];if(element.Kind==8){var warmedLights=new Light[copies];for(int instance=0;instance<copies;instance++)warmedLights[instance]=RentLight(resource,node);foreach(var warmedLight in warmedLights)ReturnLight(resource,warmedLight);}else if(element.Kind==3||element.Kind==5||(element.Kind==1&&element.U(452)==0)){
   // A second pass exists only when the element has its own second material. DrawPass.Enabled and
   // the original drawers use the same rule.
   for(int pass=0;pass<2;pass++)if(pass<=0||(element.Material(1)>=0&&element.Material(1)!=element.Material(0))){
    var batch=BuildBatch(resource,definition,node,pass,-1,addressed);
    // Estimate of vertex capacity: sixteen instances of the mesh for models, 2048 for kind 5 and
    // 256 otherwise. A 100-vertex mesh reserves 1600.
    int vertices=element.Kind==3?DraratixCombatAssets.Meshes[element.MeshHash].positions.Length*16:element.Kind==5?2048:256;
    batch.Vertices.Capacity=vertices;batch.UV.Capacity=vertices;batch.OffsetUV.Capacity=vertices;batch.Colors.Capacity=vertices;
    // Quads need six indices per four vertices, so 256 vertices reserve 384 indices.
    batch.Indices.Capacity=element.Kind==3?DraratixCombatAssets.Meshes[element.MeshHash].indices.Length*16:(vertices/4)*6;
    // Lit elements also stage source positions, and lit models additionally stage normals,
    // tangents and binormals.
    if(element.U(452)!=0){batch.SourcePositions.Capacity=vertices;if(element.Kind==3){batch.Normals.Capacity=vertices;batch.Tangents.Capacity=vertices;batch.Binormals.Capacity=vertices;}}
   }
 }}
  // Four-copy effects also warm the shared model job pool and index blocks for their meshes.
  if(copies==4)Handle.PrewarmModelStorage(definition);
  // Leaves the resource inactive and empty, ready for the pool.
  ClearRender(resource);RenderPoolAllocations++;return resource;}
  catch{DestroyRender(resource);throw;}}
 /// <summary>
 /// Returns null when the key has a render limit of zero. Otherwise it pops a pooled resource if
 /// there is one and builds a new one if not.
 /// </summary>
 RenderResource RentRender(uint effect,int copies=1){if(RenderLimit(effect,copies)==0)return null;var key=RenderKey(effect,copies);if(renderPool.TryGetValue(key,out var pool)&&pool.Count>0){var resource=pool.Pop();resource.InPool=false;RenderPoolReuses++;return resource;}return NewRender(effect,copies);}
 /// <summary>
 /// Null, already-pooled and destroyed resources are ignored. Every resource is cleared first so
 /// nothing stays visible. It is then destroyed if the component is being destroyed or the pool
 /// already holds RenderLimit entries; a limit of zero therefore always destroys.
 /// </summary>
 void ReturnRender(RenderResource resource){if(resource==null||resource.InPool||resource.Destroyed)return;ClearRender(resource);if(destroying){RenderPoolDisposals++;DestroyRender(resource);return;}ulong key=RenderKey(resource.Effect,resource.Copies);if(!renderPool.TryGetValue(key,out var pool)){pool=new Stack<RenderResource>();renderPool.Add(key,pool);}if(pool.Count>=RenderLimit(resource.Effect,resource.Copies)){RenderPoolDisposals++;DestroyRender(resource);return;}resource.InPool=true;pool.Push(resource);RenderPoolReturns++;}
 public int ActiveCount=>handles.Count;
 /// <summary>
 /// Play and PlayGroup refuse to start anything until this is true.
 /// </summary>
 public bool Ready=>warmed && !destroying && source!=null&&source.enabled&&source.Ready&&source.SourcePrograms!=null;
 /// <summary>
 /// The source may be absent; Start then exits at once and Ready never becomes true.
 /// </summary>
 void Awake(){source=GetComponent<DraratixOriginalParticleEffects>();}
 /// <summary>
 /// Per-copy particle capacity handed to CharacterGraph and multiplied by the copy count. Any
 /// effect not listed gets 256.
 /// </summary>
 static int GraphCapacity(uint key){ if(key==4204361643U)return 2048; if(key==1495108135U||key==3227995333U||key==2444247445U)return 64; if(key==984113249U||key==2773815095U||key==579373926U||key==999537191U)return 16; if(key==69796778U||key==1891651688U)return 128; return 256; }
 /// <summary>
 /// Cached per effect. An effect missing from the Files dictionary makes the indexer throw
 /// KeyNotFoundException.
 /// </summary>
 OriginalEffects.ParticleDefinition Definition(uint effect){if(definitions.TryGetValue(effect,out var found))return found;found=new OriginalEffects.ParticleDefinition(source.SourcePrograms,DraratixExtraEffectResources.GetOriginal(DraratixCharacterEffectFiles.Files[effect]),true,true,true);definitions.Add(effect,found);return found;} 
 /// <summary>
 /// Pops a pooled graph for this effect and copy count, or allocates one sized GraphCapacity times
 /// copies.
 /// </summary>
 OriginalEffects.CharacterGraph Rent(uint effect,int copies=1){ ulong key=((ulong)(uint)copies<<32)|effect; if(graphPool.TryGetValue(key,out var stack)&&stack.Count>0){GraphPoolReuses++;return stack.Pop();} GraphPoolAllocations++; return new OriginalEffects.CharacterGraph(source.SourcePrograms,Definition(effect),GraphCapacity(effect)*copies,copies); }
 /// <summary>
 /// The key comes from the graph's own CopyCount. Graphs are disposed instead of pooled while
 /// destroying or when the stack has reached PoolLimit.
 /// </summary>
 void Return(uint effect,OriginalEffects.CharacterGraph graph){if(destroying){graph.Dispose();return;}ulong key=((ulong)(uint)graph.CopyCount<<32)|effect;if(!graphPool.TryGetValue(key,out var stack)){stack=new Stack<OriginalEffects.CharacterGraph>();graphPool.Add(key,stack);}if(stack.Count>=PoolLimit(effect,graph.CopyCount))graph.Dispose();else stack.Push(graph);} 
 /// <summary>
 /// Waits each frame until the source is ready or has failed. For each listed effect it then builds
 /// at least one graph, or RenderLimit graphs if higher, one per frame. Each graph is spawned,
 /// ticked once, deleted and given up to eight more ticks to prove it drains before being pooled,
 /// and a render resource is also built and pooled when the limit is nonzero. The 19-float array
 /// follows Camera()'s layout: a column-major identity rotation followed by a camera position. Any
 /// failure records Failure and stops without setting warmed.
 /// </summary>
 System.Collections.IEnumerator Start(){while(source!=null&&!source.Ready&&source.Failure==null)yield return null;if(source==null||!source.Ready)yield break;foreach(uint key in new[]{1495108135U,3227995333U,984113249U,2773815095U,579373926U,999537191U,69796778U,1891651688U,319100175U,2444247445U,1108078217U,1527832520U,3256454770U,3038691044U,729426759U}){int c=key==1495108135U||key==3227995333U?4:1;int prewarm=Math.Max(1,RenderLimit(key,c));for(int instance=0;instance<prewarm;instance++){OriginalEffects.CharacterGraph graph=null;try{int copies=key==1495108135U||key==3227995333U?4:1;graph=new OriginalEffects.CharacterGraph(source.SourcePrograms,Definition(key),GraphCapacity(key)*copies,copies);GraphPoolAllocations++;graph.Spawn(123);var i=new float[]{1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1,0,0,-20};graph.Tick(i,null,true);graph.Delete();int guard=0;while(graph.Alive&&guard++<8)graph.Tick(i,null,true);if(graph.Alive)throw new InvalidOperationException("Source prewarm delete did not drain");Return(key,graph);if(RenderLimit(key,copies)>0)ReturnRender(NewRender(key,copies));}catch(Exception ex){Failure=ex.ToString();Debug.LogError("[EvsaVel] Original character prewarm failed: "+ex);yield break;}yield return null;}}warmed=true;}
 /// <summary>
 /// Runs one graph with one copy per provider. The first provider becomes the main anchor and there
 /// is no timed finish. Every failure, including an unknown effect, returns whatever was already
 /// rented and yields null.
 /// </summary>
 public Handle PlayGroup(uint effect,Func<Matrix4x4>[] providers){ if(!Ready||providers==null||providers.Length==0)return null; OriginalEffects.CharacterGraph graph=null; RenderResource render=null; try{graph=Rent(effect,providers.Length); render=RentRender(effect,providers.Length); var handle=new Handle(effect,source.SourcePrograms,Definition(effect),providers[0],-1,graph,g=>Return(effect,g),providers,render,render==null?null:new Action<RenderResource>(ReturnRender)); handles.Add(handle); Starts++; return handle;}catch(Exception exception){if(graph!=null)Return(effect,graph);if(render!=null)ReturnRender(render);Failure=exception.ToString();Debug.LogError("[EvsaVel] Source grouped effect failed: "+exception);return null;} }
 /// <summary>
 /// A negative seconds value never finishes on its own; a non-negative value requests a graceful
 /// stop after that much Time.time has passed.
 /// </summary>
 public Handle Play(uint effect,Func<Matrix4x4> anchor,float seconds=-1){
  if(!Ready||!DraratixCharacterEffectFiles.Files.ContainsKey(effect))return null;OriginalEffects.CharacterGraph graph=null;RenderResource render=null;
  // The graph is rented before the render resource, and the catch block returns whichever of the
  // two had been obtained.
  try{var definition=Definition(effect);graph=Rent(effect);render=RentRender(effect);var handle=new Handle(effect,source.SourcePrograms,definition,anchor,seconds,graph,g=>Return(effect,g), null,render,render==null?null:new Action<RenderResource>(ReturnRender));handles.Add(handle);Starts++;return handle;}
  catch(Exception exception){if(graph!=null)Return(effect,graph);if(render!=null)ReturnRender(render);Failure=exception.ToString();Debug.LogError("[EvsaVel] Cannot start original character effect "+effect.ToString("X8")+": "+exception);return null;}
 }
 /// <summary>
 /// Converts Stopwatch ticks elapsed since began into milliseconds. At 10,000,000 ticks per second,
 /// 25,000 ticks give 2.5 ms.
 /// </summary>
 static double ProfileMs(long began)=>(Stopwatch.GetTimestamp()-began)*1000.0/Stopwatch.Frequency;
 /// <summary>
 /// Runs in two phases, so that every handle's last readback of the frame can share a single GPU
 /// batch before any handle draws.
 /// </summary>
 void LateUpdate(){
  LastPrepareMilliseconds=LastReadbackMilliseconds=LastDrawMilliseconds=LastDrawModelMs=LastDrawQuadMs=LastDrawUploadMs=LastDrawAuxiliaryMs=0;
  LastDrawBatches=LastDrawUploadedBatches=LastDrawVertices=LastDrawModelVertices=LastDrawQuadInputs=0;
  DraratixEffectCamera.Ensure(DraratixMissileEffectAssets.Camera());
  var update=Stopwatch.StartNew();
  var gpu=source==null||source.SourcePrograms==null?null:source.SourcePrograms.GPU;
  bool batch=false;long began=Stopwatch.GetTimestamp();
  // The batch opens before PrepareUpdate(true), so each handle's final tick queues its readback
  // into it. The finally block completes the batch once for all handles, even if one prepare
  // threw.
  try{if(gpu!=null){gpu.BeginReadbackBatch();batch=true;}
   for(int i=handles.Count-1;i>=0;i--)handles[i].PrepareUpdate(true);
  }
  catch(Exception exception){Failure=exception.ToString();Debug.LogError("[EvsaVel] Character source batch prepare failed: "+exception);}
  finally{LastPrepareMilliseconds=ProfileMs(began);long flushBegan=Stopwatch.GetTimestamp();if(batch){try{gpu.CompleteReadbackBatch();}catch(Exception exception){Failure=exception.ToString();Debug.LogError("[EvsaVel] Character source batch readback failed: "+exception);}}LastReadbackMilliseconds=ProfileMs(flushBegan);}
  long draw=Stopwatch.GetTimestamp();
  // A false result from CompleteDraw means the handle is dead, failed or was never prepared, so it
  // is disposed and removed. Live handles add the steps and visible frames gained since their
  // PrepareUpdate snapshot. Per-handle timings are summed in both cases.
  for(int i=handles.Count-1;i>=0;i--){var handle=handles[i];if(!handle.CompleteDraw()){if(handle.Failure!=null)Failure=handle.Failure;try{handle.Dispose();}catch(Exception exception){Failure=exception.ToString();Debug.LogError("[EvsaVel] Character source batch cleanup failed: "+exception);}handles.RemoveAt(i);Ends++;}else{NativeSteps+=handle.Graph.Steps-handle.StepsBefore;VisibleFrames+=handle.VisibleFrames-handle.VisibleBefore;}LastDrawModelMs+=handle.LastModelDrawMilliseconds;LastDrawQuadMs+=handle.LastQuadDrawMilliseconds;LastDrawUploadMs+=handle.LastUploadMilliseconds;LastDrawAuxiliaryMs+=handle.LastAuxiliaryMilliseconds;LastDrawBatches+=handle.LastBatchCount;LastDrawUploadedBatches+=handle.LastUploadedBatches;LastDrawVertices+=handle.LastVertexCount;LastDrawModelVertices+=handle.LastModelVertices;LastDrawQuadInputs+=handle.LastQuadInputs;}
  // MaximumUpdateMilliseconds keeps the worst frame since the component started.
  LastDrawMilliseconds=ProfileMs(draw);update.Stop();LastUpdateMilliseconds=update.Elapsed.TotalMilliseconds;MaximumUpdateMilliseconds=Math.Max(MaximumUpdateMilliseconds,LastUpdateMilliseconds);
 }
 /// <summary>
 /// Diagnostic check that pooled resources really are hidden. It returns false if any pooled root
 /// is active or any free light is enabled.
 /// </summary>
 public bool PooledRenderResourcesInactive(){foreach(var stack in renderPool.Values)foreach(var resource in stack){if(resource.Root.activeSelf)return false;foreach(var light in resource.FreeLights)if(light!=null&&light.enabled)return false;}return true;}
 public int PooledRenderCount(uint effect,int copies=1){return renderPool.TryGetValue(RenderKey(effect,copies),out var stack)?stack.Count:0;}
 /// <summary>
 /// Runs the parity comparison on every handle that has not been disposed.
 /// </summary>
 public Handle.DrawParityResult[] CheckActiveDrawParity(){var results=new List<Handle.DrawParityResult>();foreach(var handle in handles)if(!handle.Disposed)results.Add(handle.VerifyDrawBuffers());return results.ToArray();}
 /// <summary>
 /// Disposing hands each graph and render resource back to its pool, or destroys them when
 /// destroying is set.
 /// </summary>
 public void Clear(){foreach(var h in handles)h.Dispose();handles.Clear();}
 /// <summary>
 /// Only live handles are dropped; the pools survive so the component can be enabled again.
 /// </summary>
 void OnDisable(){Clear();}
 /// <summary>
 /// destroying is set before Clear so that handle disposals destroy instead of pooling. The pooled
 /// graphs, render resources and cached definitions are then released.
 /// </summary>
 void OnDestroy(){destroying=true;Clear();foreach(var pool in graphPool.Values)foreach(var graph in pool)graph.Dispose();graphPool.Clear();foreach(var pool in renderPool.Values)foreach(var resource in pool){RenderPoolDisposals++;DestroyRender(resource);}renderPool.Clear();foreach(var definition in definitions.Values)definition.Dispose();definitions.Clear();}
 public sealed partial class Handle:IDisposable {
  /// <summary>
  /// Negates Z. Writing z*m*z converts a matrix between the source data's Z-negated frame and
  /// Unity's.
  /// </summary>
  static readonly Matrix4x4 z=Matrix4x4.Scale(new Vector3(1,1,-1));
  /// <summary>
  /// Uses at most four workers and one fewer than the cores, but never fewer than one. On two cores
  /// this gives one worker, and DrawModelsFast then skips Parallel.For.
  /// </summary>
  static readonly ParallelOptions ModelWorkers=new ParallelOptions{MaxDegreeOfParallelism=Math.Max(1,Math.Min(4,Environment.ProcessorCount-1))};
  /// <summary>
  /// Shared by all handles. Each mesh has two stacks, unlit at index 0 and lit at index 1.
  /// </summary>
  static readonly Dictionary<DraratixCombatAssets.Geometry,Stack<ModelJob>[]> modelJobPool=new Dictionary<DraratixCombatAssets.Geometry,Stack<ModelJob>[]>();
  /// <summary>
  /// Per mesh, block k holds the mesh indices shifted by k times its vertex count, so the model in
  /// slot k references its own vertices inside a shared batch.
  /// </summary>
  static readonly Dictionary<DraratixCombatAssets.Geometry,List<int[]>> modelIndexBlocks=new Dictionary<DraratixCombatAssets.Geometry,List<int[]>>();
  /// <summary>
  /// Source units are multiplied by this to get Unity world units; Camera and Parent divide by it
  /// on the way back.
  /// </summary>
  const float NativeWorldScale=DraratixProjectileRules.WorldScale;
  /// <summary>
  /// anchors holds one provider per copy, and parents caches their matrices, sampled in
  /// PrepareUpdate. ticks counts graph ticks since started, and a negative duration means no timed
  /// finish.
  /// </summary>
  public readonly uint Effect;public readonly OriginalEffects.CharacterGraph Graph;public readonly OriginalEffects.ParticleDefinition Definition;readonly Func<Matrix4x4>[] anchors;readonly Matrix4x4[] parents;readonly Action<OriginalEffects.CharacterGraph> release;readonly GameObject root;readonly RenderResource render;readonly Action<RenderResource> releaseRender;readonly Func<Matrix4x4>anchor;readonly float duration;readonly float started;Matrix4x4 last;int ticks;public bool Disposed,Stopped;public int Frames,VisibleFrames,ModelVisibleFrames,BillboardVisibleFrames,AtlasFrames,LastAtlasCell,MaximumInstances,LightFrames,PostRequests;public bool AtlasValid=true;public float MaximumDiameter,PostShapeRadiusWorld=-1f;public int NonfiniteSourceQuads;public string Failure;
  /// <summary>
  /// prepared and preparedPaused carry PrepareUpdate's outcome to CompleteDraw. StepsBefore and
  /// VisibleBefore are the snapshots LateUpdate subtracts from.
  /// </summary>
  readonly bool sourceAddressed;DrawNode[] drawNodes;public int ParallelModelJobs,ParallelModelVertices;public double LastModelDrawMilliseconds,LastQuadDrawMilliseconds,LastUploadMilliseconds,LastAuxiliaryMilliseconds;public int LastBatchCount,LastUploadedBatches,LastModelVertices,LastQuadInputs,LastVertexCount;bool prepared,preparedPaused;internal int StepsBefore,VisibleBefore;
  /// <summary>
  /// batches is the render resource's own dictionary, so batches persist with the resource across
  /// handles. lights maps each light auxiliary to its rented light, and posts records which post
  /// auxiliaries have already been counted.
  /// </summary>
  readonly Dictionary<long,Batch> batches=new Dictionary<long,Batch>();readonly Dictionary<OriginalEffects.CharacterGraph.Auxiliary,Light>lights=new Dictionary<OriginalEffects.CharacterGraph.Auxiliary,Light>();readonly HashSet<OriginalEffects.CharacterGraph.Auxiliary>posts=new HashSet<OriginalEffects.CharacterGraph.Auxiliary>();public bool UseFastDraw=true,UseParallelDraw=true;
  readonly List<ModelJob> modelJobs=new List<ModelJob>();
  /// <summary>
  /// Uses the recycled render resource, or else a bare one whose batches are created lazily by
  /// BuildBatch. It spawns the graph and samples every anchor at once, so the providers must
  /// already be callable, and it activates the root last.
  /// </summary>
  internal Handle(uint key,OriginalEffects.ParticlePrograms programs,OriginalEffects.ParticleDefinition definition,Func<Matrix4x4> provider,float seconds,OriginalEffects.CharacterGraph recycled=null,Action<OriginalEffects.CharacterGraph> returnGraph=null,Func<Matrix4x4>[] groupAnchors=null,RenderResource recycledRender=null,Action<RenderResource> returnRender=null){
   // The three-effect test must match the addressed set in NewRender, which builds the matching
   // materials.
   Effect=key;Definition=definition;sourceAddressed=key==1891651688U||key==1495108135U||key==3227995333U;anchor=provider;duration=seconds;started=Time.time; render=recycledRender??new RenderResource{Effect=key,Root=new GameObject("OriginalCharacterEffect_"+key.ToString("X8"))};releaseRender=returnRender;root=render.Root;batches=render.Batches;
   anchors=groupAnchors??new[]{provider};parents=new Matrix4x4[anchors.Length];release=returnGraph;
   Graph=recycled??new OriginalEffects.CharacterGraph(programs,definition,GraphCapacity(key)*anchors.Length,anchors.Length);
   Graph.CaptureParticleState=false;
   // A fresh resource seeds from its root's instance ID; a pooled one takes the next
   // trailHandleSeed.
   Graph.Spawn(recycledRender==null?unchecked((uint)root.GetInstanceID()):++trailHandleSeed);last=anchor();for(int i=0;i<parents.Length;i++)parents[i]=anchors[i]();root.SetActive(true);
  }
  /// <summary>
  /// Reads a float at byte offset p in BitConverter's platform byte order.
  /// </summary>
  static float F(byte[] b,int p)=>BitConverter.ToSingle(b,p);
  /// <summary>
  /// Only addressed effects whose texture uses AddressMode 3 and has a nonzero hash get a bordered
  /// address sized to that texture. Every other case returns a default Address, whose Apply leaves
  /// UVs unchanged.
  /// </summary>
  Address CacheAddress(OriginalEffects.Element e,int pass,bool offset){int index=offset?e.UVMaterial(pass):e.Material(pass);if(!sourceAddressed||index<0)return default;var p=Definition.Source.Textures[index];if(p.AddressMode!=3||p.TextureHash==0)return default;var t=DraratixCombatAssets.Textures[p.TextureHash];return new Address{Border=true,Width=t.width,Height=t.height};}
  /// <summary>
  /// Built once per node for the handle's lifetime: the lit flag, the mesh for kind 3, and both
  /// pass descriptors with precomputed addresses. The per-pass job lists also live here.
  /// </summary>
  DrawNode CachedNode(int node){if(drawNodes==null)drawNodes=new DrawNode[Definition.Source.Elements.Length];var found=drawNodes[node];if(found!=null)return found;var e=Definition.Source.Elements[node];found=new DrawNode{Element=e,Lit=e.U(452)!=0,Geometry=e.Kind==3?DraratixCombatAssets.Meshes[e.MeshHash]:null};for(int p=0;p<2;p++)found.Passes[p]=new DrawPass{Enabled=p==0||(e.Material(1)>=0&&e.Material(1)!=e.Material(0)),Material=e.Material(p),ColorAddress=CacheAddress(e,p,false),OffsetAddress=CacheAddress(e,p,true)};drawNodes[node]=found;return found;}
  bool SourceAddressing=>sourceAddressed;
  /// <summary>
  /// Used only by the original drawers. The fast drawers use the cached Address.Apply instead, and
  /// VerifyDrawBuffers checks that the two agree exactly.
  /// </summary>
  Vector2 AddressUV(OriginalEffects.Element e,int pass,bool offset,Vector2 uv)=>SourceAddressing?DraratixNativeMainMaterial.SourceUV(Definition.Source,e,pass,offset,uv):uv;
  Batch Get(int node,int pass,int slot=-1){return DraratixCharacterEffects.BuildBatch(render,Definition,node,pass,slot,SourceAddressing);}
  /// <summary>
  /// Reads a UV rect of U, V, width and height; a negative width or height flips that axis.
  /// Example: U 0.5, V 0, width 0.25, height 0.5 with input (0.2, 0.4) gives u = 0.55 and v = 1 -
  /// 0.5 * 0.6 = 0.7.
  /// </summary>
  static Vector2 ModelUV(byte[] bytes,int at,Vector2 input){float u=F(bytes,at+8),v=F(bytes,at+12);return new Vector2(F(bytes,at)+Mathf.Abs(u)*(u<0?1-input.x:input.x),1-(F(bytes,at+4)+Mathf.Abs(v)*(v<0?input.y:1-input.y)));}
   /// <summary>
   /// The listed effects are recoloured by DraratixMainColor; all others only have alpha clamped
   /// to [0,1].
   /// </summary>
   Color Tint(Color c){if(Effect==3852450612U)return DraratixMainColor.Muzzle(c,true);if(Effect==3286945446U||Effect==3807902873U||Effect==2080288035U)return DraratixMainColor.Display(c);c.a=Mathf.Clamp01(c.a);return c;}
  void DrawModels(){ if(UseFastDraw){DrawModelsFast();return;} DrawModelsOriginal(); }
  /// <summary>
  /// Reference model path that appends straight into the batches. Each instance has a 64-byte info
  /// record with the node at byte 60 and a 144-byte instance record holding colour at 0, a
  /// column-major matrix at 16, and per-pass UV and offset UV rects at 80 and 96 plus pass times
  /// 32.
  /// </summary>
  void DrawModelsOriginal(){var m=Graph.Model;for(int i=0;i<m.Count;i++){
   // The inverse transpose keeps normals perpendicular under non-uniform scale. It is computed
   // only for lit elements.
   int node=BitConverter.ToInt32(m.InfoBytes,i*64+60);int o=i*144;var e=Definition.Source.Elements[node];var g=DraratixCombatAssets.Meshes[e.MeshHash];var matrix=Matrix4x4.identity;for(int c=0;c<4;c++)for(int r=0;r<4;r++)matrix[r,c]=F(m.InstanceBytes,o+16+c*16+r*4);matrix=z*matrix*z;bool native=e.U(452)!=0;var normalMatrix=native?matrix.inverse.transpose:Matrix4x4.identity;var normals=g.normals;
   var c0=Tint(new Color(F(m.InstanceBytes,o),F(m.InstanceBytes,o+4),F(m.InstanceBytes,o+8),F(m.InstanceBytes,o+12)));
   for(int pass=0;pass<2;pass++)if(pass<=0||(e.Material(1)>=0&&e.Material(1)!=e.Material(0))){var model=Get(node,pass);int first=model.Vertices.Count;
    // Vertices are scaled to world units while SourcePositions keep source units. A mesh without a
    // full normal array falls back to (0,0,1).
    for(int vertex=0;vertex<g.positions.Length;vertex++){var source=matrix.MultiplyPoint3x4(g.positions[vertex]);model.Vertices.Add(source*NativeWorldScale);if(native){model.SourcePositions.Add(new Vector4(source.x,source.y,source.z,1));model.Normals.Add(normals.Length==g.positions.Length?normalMatrix.MultiplyVector(normals[vertex]).normalized:new Vector3(0,0,1));var tangent=normalMatrix.MultiplyVector(g.tangents[vertex]).normalized;model.Tangents.Add(new Vector4(tangent.x,tangent.y,tangent.z,1));model.Binormals.Add(normalMatrix.MultiplyVector(g.binormals[vertex]).normalized);}model.UV.Add(AddressUV(e,pass,false,ModelUV(m.InstanceBytes,o+80+pass*32,g.uv[vertex])));model.OffsetUV.Add(AddressUV(e,pass,true,ModelUV(m.InstanceBytes,o+96+pass*32,g.uv[vertex])));model.Colors.Add((g.colors==null?Color.white:g.colors[vertex])*c0);}
    // Indices are offset by first because several instances share one batch.
    foreach(var index in g.indices)model.Indices.Add(first+index);}}}
  /// <summary>
  /// For each distinct model mesh it builds index blocks 0 to 31 and rents 32 jobs. It evaluates
  /// them through the worker pool and returns them, leaving 32 ready jobs pooled per mesh.
  /// </summary>
  internal static void PrewarmModelStorage(OriginalEffects.ParticleDefinition definition){var seen=new HashSet<DraratixCombatAssets.Geometry>();foreach(var element in definition.Source.Elements)if(element.Kind==3){var g=DraratixCombatAssets.Meshes[element.MeshHash];if(!seen.Add(g))continue;bool lit=element.U(452)!=0;ModelIndices(g,31);var jobs=new ModelJob[32];for(int i=0;i<jobs.Length;i++){var job=RentModelJob(g,lit);job.Source=g;job.Lit=lit;job.Matrix=job.NormalMatrix=Matrix4x4.identity;job.WorldScale=1;job.Tint=Color.white;job.ColorRect=job.OffsetRect=new UVRect();job.OffsetAddress=job.ColorAddress=new Address();jobs[i]=job;}
   Parallel.For(0,jobs.Length,ModelWorkers,i=>jobs[i].Evaluate());foreach(var job in jobs)ReturnModelJob(job);}}
  /// <summary>
  /// Every job held by the cached passes goes back to the static pool.
  /// </summary>
  void ReleaseModelJobs(){if(drawNodes!=null)foreach(var node in drawNodes)if(node!=null)foreach(var pass in node.Passes){foreach(var job in pass.Jobs)ReturnModelJob(job);pass.Jobs.Clear();pass.Used=0;}modelJobs.Clear();}
  /// <summary>
  /// One stack per mesh for unlit (0) and lit (1) jobs, since only lit jobs carry the lighting
  /// arrays. Rent and return run on the main thread only (workers just Evaluate), so no lock.
  /// </summary>
  static ModelJob RentModelJob(DraratixCombatAssets.Geometry g,bool lit){if(!modelJobPool.TryGetValue(g,out var pools))modelJobPool.Add(g,pools=new[]{new Stack<ModelJob>(),new Stack<ModelJob>()});var pool=pools[lit?1:0];return pool.Count>0?pool.Pop():new ModelJob(g.positions.Length,lit);}
  /// <summary>
  /// Whether the job is lit is read from its allocated Normals. Target is cleared so a pooled job
  /// does not keep a batch alive.
  /// </summary>
  static void ReturnModelJob(ModelJob job){job.Target=null;modelJobPool[job.Source][job.Normals!=null?1:0].Push(job);}
  /// <summary>
  /// Blocks grow lazily up to the requested instance, and checked arithmetic throws on overflow.
  /// Example: a 24-vertex mesh gets its indices shifted by 48 in block 2.
  /// </summary>
  static int[] ModelIndices(DraratixCombatAssets.Geometry geometry,int instance){ if(!modelIndexBlocks.TryGetValue(geometry,out var blocks))modelIndexBlocks.Add(geometry,blocks=new List<int[]>()); while(blocks.Count<=instance){ int offset=checked(blocks.Count*geometry.positions.Length); var indices=new int[geometry.indices.Length]; for(int i=0;i<indices.Length;i++)indices[i]=checked(geometry.indices[i]+offset); blocks.Add(indices); } return blocks[instance]; }
  /// <summary>
  /// Resets every pass's Used count, then gives each instance the next slot job of its node and
  /// pass. The slot also picks the index block, which stays correct because batches start empty and
  /// jobs append in slot order.
  /// </summary>
  void DrawModelsFast(){if(!UseParallelDraw){DrawModelsScalarFast();return;}modelJobs.Clear();if(drawNodes!=null)foreach(var cached in drawNodes)if(cached!=null)foreach(var pass in cached.Passes)pass.Used=0;var m=Graph.Model;ParallelModelVertices=0;for(int i=0;i<m.Count;i++){int node=BitConverter.ToInt32(m.InfoBytes,i*64+60);int o=i*144;var cached=CachedNode(node);var g=cached.Geometry;var matrix=Matrix4x4.identity;for(int c=0;c<4;c++)for(int r=0;r<4;r++)matrix[r,c]=F(m.InstanceBytes,o+16+c*16+r*4);matrix=z*matrix*z;var normalMatrix=!cached.Lit?Matrix4x4.identity:matrix.inverse.transpose;var tint=Tint(new Color(F(m.InstanceBytes,o),F(m.InstanceBytes,o+4),F(m.InstanceBytes,o+8),F(m.InstanceBytes,o+12)));
   // Reaching slot == Jobs.Count means this frame needs more jobs than before, so one more is
   // rented. All instances of a node and pass share the unslotted batch.
   for(int pass=0;pass<2;pass++){var cachedPass=cached.Passes[pass];if(!cachedPass.Enabled)continue;int slot=cachedPass.Used++;if(slot==cachedPass.Jobs.Count)cachedPass.Jobs.Add(RentModelJob(g,cached.Lit));var job=cachedPass.Jobs[slot];job.Source=g;job.Matrix=matrix;job.NormalMatrix=normalMatrix;job.ColorRect=new UVRect(m.InstanceBytes,o+80+pass*32);job.OffsetRect=new UVRect(m.InstanceBytes,o+96+pass*32);job.ColorAddress=cachedPass.ColorAddress;job.OffsetAddress=cachedPass.OffsetAddress;job.Tint=tint;job.Lit=cached.Lit;job.WorldScale=NativeWorldScale;job.Target=Get(node,pass);job.Indices=ModelIndices(g,slot);modelJobs.Add(job);ParallelModelVertices+=g.positions.Length;}}
  ParallelModelJobs=modelJobs.Count;
  // Runs in parallel only for at least four jobs and 4096 vertices with more than one worker.
  // Evaluate writes only to job-owned arrays, while Append stays sequential on this thread because
  // the batch lists are shared and their order fixes the index offsets.
  if(modelJobs.Count>=4&&ParallelModelVertices>=4096&&ModelWorkers.MaxDegreeOfParallelism>1)Parallel.For(0,modelJobs.Count,ModelWorkers,i=>modelJobs[i].Evaluate());else foreach(var job in modelJobs)job.Evaluate();foreach(var job in modelJobs)job.Append();
 }
 /// <summary>
 /// Produces the same output as the job path but writes directly into the batches, using the cached
 /// node data, UVRect and Address.
 /// </summary>
 void DrawModelsScalarFast(){var m=Graph.Model;for(int i=0;i<m.Count;i++){int node=BitConverter.ToInt32(m.InfoBytes,i*64+60);int o=i*144;var cached=CachedNode(node);var e=cached.Element;var g=cached.Geometry;var matrix=Matrix4x4.identity;for(int c=0;c<4;c++)for(int r=0;r<4;r++)matrix[r,c]=F(m.InstanceBytes,o+16+c*16+r*4);matrix=z*matrix*z;bool native=cached.Lit;var normalMatrix=native?matrix.inverse.transpose:Matrix4x4.identity;var normals=g.normals;var c0=Tint(new Color(F(m.InstanceBytes,o),F(m.InstanceBytes,o+4),F(m.InstanceBytes,o+8),F(m.InstanceBytes,o+12)));for(int pass=0;pass<2;pass++){var cachedPass=cached.Passes[pass];if(!cachedPass.Enabled)continue;var rect=new UVRect(m.InstanceBytes,o+80+pass*32);var offsetRect=new UVRect(m.InstanceBytes,o+96+pass*32);var model=Get(node,pass);int first=model.Vertices.Count;for(int vertex=0;vertex<g.positions.Length;vertex++){var source=matrix.MultiplyPoint3x4(g.positions[vertex]);model.Vertices.Add(source*NativeWorldScale);if(native){model.SourcePositions.Add(new Vector4(source.x,source.y,source.z,1));model.Normals.Add(normals.Length==g.positions.Length?normalMatrix.MultiplyVector(normals[vertex]).normalized:new Vector3(0,0,1));var tangent=normalMatrix.MultiplyVector(g.tangents[vertex]).normalized;model.Tangents.Add(new Vector4(tangent.x,tangent.y,tangent.z,1));model.Binormals.Add(normalMatrix.MultiplyVector(g.binormals[vertex]).normalized);}model.UV.Add(cachedPass.ColorAddress.Apply(rect.Apply(g.uv[vertex])));model.OffsetUV.Add(cachedPass.OffsetAddress.Apply(offsetRect.Apply(g.uv[vertex])));model.Colors.Add((g.colors==null?Color.white:g.colors[vertex])*c0);}foreach(var index in g.indices)model.Indices.Add(first+index);}}}
  static bool Finite(float x)=>!float.IsNaN(x)&&!float.IsInfinity(x);
  void DrawQuads(byte[]info,byte[]vertices,int count,int infoStride,int nodeOffset,bool strip){ if(UseFastDraw){DrawQuadsFast(info,vertices,count,infoStride,nodeOffset,strip);return;} DrawQuadsOriginal(info,vertices,count,infoStride,nodeOffset,strip); }
  /// <summary>
  /// Each quad is 192 bytes: four 48-byte vertices with position at 0, w at 12, colour at 16, the
  /// pass UV at 32 plus pass times 8, and offset UV at 40.
  /// </summary>
  void DrawQuadsOriginal(byte[]info,byte[]vertices,int count,int infoStride,int nodeOffset,bool strip){
   // Bit v marks vertex v as finite. A quad is kept only if vertices 0-1-2 (mask 7) or 0-2-3 (mask
   // 13) survive. Example: a NaN in vertex 3 gives 7 and one triangle is kept, while a NaN in
   // vertex 0 gives 14 and the quad is dropped.
   for(int i=0;i<count;i++){int valid=15;for(int v=0;v<4;v++){int p=i*192+v*48;if(!Finite(F(vertices,p))||!Finite(F(vertices,p+4))||!Finite(F(vertices,p+8)))valid&=~(1<<v);}if(valid!=15){NonfiniteSourceQuads++;if((valid&7)!=7&&(valid&13)!=13)continue;}
    int node=BitConverter.ToInt32(info,i*infoStride+nodeOffset);var e=Definition.Source.Elements[node];
    for(int pass=0;pass<2;pass++)if(pass<=0||(e.Material(1)>=0&&e.Material(1)!=e.Material(0))){
     // Lit billboards take a slot from info byte 248, which gives each slot its own batch; strips
     // and unlit billboards share slot -1. Only finite vertices are appended, with Z negated.
     int slot=e.U(452)!=0&&!strip?BitConverter.ToInt32(info,i*infoStride+248):-1;var b=Get(node,pass,slot);int first=b.Vertices.Count;for(int v=0;v<4;v++)if((valid&(1<<v))!=0){int p=i*192+v*48;var source=new Vector3(F(vertices,p),F(vertices,p+4),-F(vertices,p+8))*NativeWorldScale;b.Vertices.Add(source);b.SourcePositions.Add(new Vector4(source.x,source.y,source.z,F(vertices,p+12)));b.UV.Add(AddressUV(e,pass,false,new Vector2(F(vertices,p+32+pass*8),1-F(vertices,p+36+pass*8))));b.OffsetUV.Add(AddressUV(e,pass,true,new Vector2(F(vertices,p+40),1-F(vertices,p+44))));b.Colors.Add(Tint(new Color(F(vertices,p+16),F(vertices,p+20),F(vertices,p+24),F(vertices,p+28))));}
     int material=e.Material(pass);
     // Diagnostic only, for full non-strip quads on a multi-frame pattern texture. It checks that
     // the UV extent fits one atlas cell and records the cell index. Example: cellU 0.25, cellV
     // 0.25, minU 0.5, minV 0.25 and four cells per line give cell 2 + 1*4 = 6.
     if(valid==15&&!strip&&material>=0){var t=Definition.Source.Textures[material];if(t.PatternType==2&&t.FrameCount>1&&t.Width>0&&t.Height>0){float minU=float.PositiveInfinity,minV=minU,maxU=float.NegativeInfinity,maxV=maxU;for(int v=0;v<4;v++){var uv=b.UV[first+v];minU=Mathf.Min(minU,uv.x);minV=Mathf.Min(minV,uv.y);maxU=Mathf.Max(maxU,uv.x);maxV=Mathf.Max(maxV,uv.y);}float cellU=(float)t.FrameWidth/t.Width,cellV=(float)t.FrameHeight/t.Height;AtlasValid&=maxU-minU<=cellU+0.0001f&&maxV-minV<=cellV+0.0001f;LastAtlasCell=(int)(minU/Mathf.Max(0.00001f,cellU))+(int)(minV/Mathf.Max(0.00001f,cellV))*(int)t.CellsPerLine;AtlasFrames++;}}
     // A partial quad has exactly three appended vertices, so only the first triangle is emitted.
     b.Indices.Add(first);b.Indices.Add(first+1);b.Indices.Add(first+2);if(valid==15){b.Indices.Add(first);b.Indices.Add(first+2);b.Indices.Add(first+3);}
    }}}
  /// <summary>
  /// Same output as DrawQuadsOriginal, but node and pass data come from CachedNode.
  /// </summary>
  void DrawQuadsFast(byte[]info,byte[]vertices,int count,int infoStride,int nodeOffset,bool strip){
   for(int i=0;i<count;i++){int valid=15;for(int v=0;v<4;v++){int p=i*192+v*48;if(!Finite(F(vertices,p))||!Finite(F(vertices,p+4))||!Finite(F(vertices,p+8)))valid&=~(1<<v);}if(valid!=15){NonfiniteSourceQuads++;if((valid&7)!=7&&(valid&13)!=13)continue;}
    int node=BitConverter.ToInt32(info,i*infoStride+nodeOffset);var cached=CachedNode(node);
    for(int pass=0;pass<2;pass++){var cachedPass=cached.Passes[pass];if(!cachedPass.Enabled)continue;
     int slot=cached.Lit&&!strip?BitConverter.ToInt32(info,i*infoStride+248):-1;var b=Get(node,pass,slot);int first=b.Vertices.Count;for(int v=0;v<4;v++)if((valid&(1<<v))!=0){int p=i*192+v*48;var source=new Vector3(F(vertices,p),F(vertices,p+4),-F(vertices,p+8))*NativeWorldScale;b.Vertices.Add(source);b.SourcePositions.Add(new Vector4(source.x,source.y,source.z,F(vertices,p+12)));b.UV.Add(cachedPass.ColorAddress.Apply(new Vector2(F(vertices,p+32+pass*8),1-F(vertices,p+36+pass*8))));b.OffsetUV.Add(cachedPass.OffsetAddress.Apply(new Vector2(F(vertices,p+40),1-F(vertices,p+44))));b.Colors.Add(Tint(new Color(F(vertices,p+16),F(vertices,p+20),F(vertices,p+24),F(vertices,p+28))));}
     int material=cachedPass.Material;
     if(valid==15&&!strip&&material>=0){var t=Definition.Source.Textures[material];if(t.PatternType==2&&t.FrameCount>1&&t.Width>0&&t.Height>0){float minU=float.PositiveInfinity,minV=minU,maxU=float.NegativeInfinity,maxV=maxU;for(int v=0;v<4;v++){var uv=b.UV[first+v];minU=Mathf.Min(minU,uv.x);minV=Mathf.Min(minV,uv.y);maxU=Mathf.Max(maxU,uv.x);maxV=Mathf.Max(maxV,uv.y);}float cellU=(float)t.FrameWidth/t.Width,cellV=(float)t.FrameHeight/t.Height;AtlasValid&=maxU-minU<=cellU+0.0001f&&maxV-minV<=cellV+0.0001f;LastAtlasCell=(int)(minU/Mathf.Max(0.00001f,cellU))+(int)(minV/Mathf.Max(0.00001f,cellV))*(int)t.CellsPerLine;AtlasFrames++;}}
     b.Indices.Add(first);b.Indices.Add(first+1);b.Indices.Add(first+2);if(valid==15){b.Indices.Add(first);b.Indices.Add(first+2);b.Indices.Add(first+3);}
    }}}
  /// <summary>
  /// Indices below 4096 select one of this handle's anchor copies. Higher ones read a 96-byte
  /// record from ParentBytes whose first 64 bytes are a column-major matrix; it is converted to
  /// Unity's frame with its translation scaled. Example: index 4098 reads at byte 192.
  /// </summary>
  Matrix4x4 ParentMatrix(int index){
   if(index<4096)return parents[index];
   int at=(index-4096)*96;Matrix4x4 m=Matrix4x4.identity;
   for(int c=0;c<4;c++)for(int r=0;r<4;r++)m[r,c]=F(Graph.ParentBytes,at+(c*4+r)*4);
   m=z*m*z;m.m03*=NativeWorldScale;m.m13*=NativeWorldScale;m.m23*=NativeWorldScale;return m;
  }
  /// <summary>
  /// Post effects (kind 10) are published every frame; every other auxiliary drives a point light.
  /// </summary>
  void DrawAuxiliary(){foreach(var aux in Graph.Auxiliaries){
   var e=Definition.Source.Elements[aux.Node];
   // PostRequests counts each auxiliary once, the first time it is seen active.
   if(e.Kind==10){if(aux.Active&&posts.Add(aux))PostRequests++;var matrix=ParentMatrix(aux.Parent);var o=e.PositionOffset;DraratixEffectPostScene.Publish(this,aux,e,Graph.Steps-aux.Started,aux.Active,matrix.MultiplyPoint3x4(new Vector3(o.X,o.Y,-o.Z)*NativeWorldScale),matrix.MultiplyVector(Vector3.right).magnitude,PostShapeRadiusWorld);continue;}
   // A light is rented once per auxiliary and kept until Dispose; while the auxiliary is inactive
   // it is only disabled.
   if(!lights.TryGetValue(aux,out var light)){light=DraratixCharacterEffects.RentLight(render,aux.Node);lights.Add(aux,light);} light.enabled=aux.Active;if(!aux.Active)continue;
   var matrix2=ParentMatrix(aux.Parent);var p=e.PositionOffset;light.transform.position=matrix2.MultiplyPoint3x4(new Vector3(p.X,p.Y,-p.Z)*NativeWorldScale);
   // Normalised life t is the steps since the auxiliary started divided by LifeBase, clamped, or 0
   // when LifeBase is not positive. Example: LifeBase 60 and 30 steps give 0.5. Curves 12-14 give
   // colour and 15 gives intensity.
   float t=e.LifeBase<=0?0:Mathf.Clamp01((Graph.Steps-aux.Started)/e.LifeBase);light.color=new Color(e.Curves[12].SampleCPU(t),e.Curves[13].SampleCPU(t),e.Curves[14].SampleCPU(t));
   // Range follows the parent's X scale and never drops below 0.001. Intensity is multiplied by
   // the square of the world scale.
   float scale=matrix2.MultiplyVector(Vector3.right).magnitude;light.range=Mathf.Max(0.001F,e.LightRadius*scale*NativeWorldScale);light.intensity=Mathf.Max(0,e.Curves[15].SampleCPU(t))*NativeWorldScale*NativeWorldScale;LightFrames++;}}
  /// <summary>
  /// Builds 19 floats: the camera rotation as a column-major matrix in the source frame, then the
  /// camera position in source units with Z negated. Without a camera it sends the identity and a
  /// zero position.
  /// </summary>
  float[]Camera(){var camera=DraratixMissileEffectAssets.Camera();float[]ainv=new float[19];var source=z*Matrix4x4.Rotate(camera==null?Quaternion.identity:camera.transform.rotation)*z;for(int c=0;c<4;c++)for(int r=0;r<4;r++)ainv[c*4+r]=source[r,c];if(camera!=null){var cameraPosition=camera.transform.position/NativeWorldScale;ainv[16]=cameraPosition.x;ainv[17]=cameraPosition.y;ainv[18]=-cameraPosition.z;}return ainv;} 
  /// <summary>
  /// One 16-float column-major matrix per copy, converted to the source frame, with the translation
  /// divided back into source units.
  /// </summary>
  float[]Parent(){float[] pm=new float[parents.Length*16];for(int p=0;p<parents.Length;p++){Matrix4x4 source=z*parents[p]*z;source.m03/=NativeWorldScale;source.m13/=NativeWorldScale;source.m23/=NativeWorldScale;for(int c=0;c<4;c++)for(int r=0;r<4;r++)pm[p*16+c*4+r]=source[r,c];}return pm;}
  /// <summary>
  /// Returns false so callers can return its result directly as a failed update.
  /// </summary>
  bool Fail(Exception ex){Failure=ex.ToString();Debug.LogError("[EvsaVel] Character source effect failed "+ Effect.ToString("X8")+": "+ex);return false;} 
  /// <summary>
  /// Drives a single handle without the shared readback batch.
  /// </summary>
  public bool Update(){if(!PrepareUpdate())return false;return CompleteDraw();}
  /// <summary>
  /// A disposed handle returns false. When Time.timeScale is not positive, nothing ticks and
  /// CompleteDraw returns true without rebuilding, so the previous meshes stay on screen.
  /// </summary>
  internal bool PrepareUpdate(bool queueReadback=false){prepared=false;preparedPaused=false;StepsBefore=Graph.Steps;VisibleBefore=VisibleFrames;if(Disposed)return false;prepared=true;if(Time.timeScale<=0){preparedPaused=true;return true;}try{
    // Anchors are sampled only while the handle is running. A destroyed anchor object throws
    // MissingReferenceException, which deletes the graph through Stop.
    if(!Stopped){try{last=anchor();for(int i=0;i<parents.Length;i++)parents[i]=anchors[i]();}catch(MissingReferenceException){Stop();}}
    // Once the timed duration passes, Finish requests a graceful stop instead of a deletion.
    if(duration>=0&&Time.time-started>=duration)Finish();
   // The simulation runs at a fixed 60 Hz: after 0.1 s the target is 7 ticks, and a slow frame
   // catches up with several. Readback is forced on every tick only for graphs that cannot defer
   // it, and otherwise on the frame's last tick, which is also the only one queued into the batch.
   int target=1+(int)((Time.time-started)*60);if(Graph.Alive&&ticks<target){var ainv=Camera();var parent=Parent();while(Graph.Alive&&ticks<target){bool last=ticks+1>=target; Graph.Tick(ainv,parent,!Graph.CanDeferReadback|last,queueReadback&last);ticks++;}}
   return true;}catch(Exception ex){prepared=false;return Fail(ex);}}
  /// <summary>
  /// Needs a matching PrepareUpdate and fails on a pending or failed readback. Its result is
  /// Graph.Alive, and false makes the owner dispose the handle.
  /// </summary>
  internal bool CompleteDraw(){if(!prepared||Disposed)return false;if(preparedPaused)return true;try{
   if(Graph.PendingReadback)throw new InvalidOperationException("Source character batch did not publish");
   if(Graph.ReadbackFailure!=null)throw new InvalidOperationException("Source character readback failed",Graph.ReadbackFailure);
   foreach(var b in batches.Values){b.Vertices.Clear();b.Normals.Clear();b.Tangents.Clear();b.Binormals.Clear();b.SourcePositions.Clear();b.UV.Clear();b.OffsetUV.Clear();b.Colors.Clear();b.Indices.Clear();}
   long drawBegan;
   // LastModelVertices counts only model (kind 3) batches.
   drawBegan=Stopwatch.GetTimestamp();DrawModels();LastModelDrawMilliseconds=ProfileMs(drawBegan);LastModelVertices=0;foreach(var model in batches.Values)if(model.Kind==3)LastModelVertices+=model.Vertices.Count;
   drawBegan=Stopwatch.GetTimestamp();
   // Billboard info records are 256 bytes with the node at byte 228; strip records are 128 bytes
   // with the node at byte 116.
   DrawQuads(Graph.Billboard.InfoBytes,Graph.Billboard.VertexBytes,Graph.Billboard.Count,256,228,false);
   DrawQuads(Graph.Strip.InfoBytes,Graph.Strip.VertexBytes,Graph.Strip.Count,128,116,true);LastQuadDrawMilliseconds=ProfileMs(drawBegan);LastQuadInputs=Graph.Billboard.Count+Graph.Strip.Count;
    LastBatchCount=batches.Count;LastUploadedBatches=LastVertexCount=0;drawBegan=Stopwatch.GetTimestamp();
    // Each mesh is cleared, and batches left without vertices get their renderer disabled. Source
    // positions and lighting channels are uploaded only for native-lit materials. Bounds are
    // recalculated once after the triangles are set, and VisibleFrames rises by one per visible
    // batch.
    foreach(var b in batches.Values){b.Mesh.Clear(true);if(b.Vertices.Count>0){LastUploadedBatches++;LastVertexCount+=b.Vertices.Count;b.Mesh.SetVertices(b.Vertices);if(DraratixNativeLighting.IsNative(b.Material)){b.Mesh.SetUVs(2,b.SourcePositions);if(b.Kind==3){b.Mesh.SetNormals(b.Normals);b.Mesh.SetTangents(b.Tangents);b.Mesh.SetUVs(3,b.Binormals);}}b.Mesh.SetUVs(0,b.UV);b.Mesh.SetUVs(1,b.OffsetUV);b.Mesh.SetColors(b.Colors);b.Mesh.SetTriangles(b.Indices,0,false);b.Mesh.RecalculateBounds();MaximumDiameter=Mathf.Max(MaximumDiameter,b.Mesh.bounds.size.magnitude);}b.Renderer.enabled=b.Vertices.Count>0;if(b.Renderer.enabled&&b.Renderer.isVisible){VisibleFrames++;if(b.Kind==3)ModelVisibleFrames++;else if(b.Kind==1)BillboardVisibleFrames++;}}
    LastUploadMilliseconds=ProfileMs(drawBegan);drawBegan=Stopwatch.GetTimestamp();DrawAuxiliary();LastAuxiliaryMilliseconds=ProfileMs(drawBegan);
   // MaximumInstances keeps the highest leaf count seen.
   Frames++;MaximumInstances=Mathf.Max(MaximumInstances,Graph.LeafCount);
   return Graph.Alive;}catch(Exception ex){return Fail(ex);}}
  [Serializable]public sealed class DrawParityResult { public bool passed; public int batches,vertices,indices,attributes; public string failure; }
  /// <summary>
  /// Array copies of one batch's reference output, kept for comparison.
  /// </summary>
  sealed class DrawSnapshot { public Vector3[] Vertices,Normals,Binormals; public Vector4[] Tangents,Positions; public Vector2[] UV,OffsetUV; public Color[] Colors; public int[] Indices; }
  static void ClearCpu(Batch b){ b.Vertices.Clear();b.Normals.Clear();b.Binormals.Clear();b.Tangents.Clear();b.SourcePositions.Clear();b.UV.Clear();b.OffsetUV.Clear();b.Colors.Clear();b.Indices.Clear(); }
  /// <summary>
  /// Uses exact equality and throws on the first length or element mismatch. attributes adds the
  /// number of elements compared.
  /// </summary>
  static void CompareAttribute<T>(T[] expected,List<T> actual,string name,DrawParityResult result){if(expected.Length!=actual.Count)throw new InvalidOperationException(name+" length "+expected.Length+" != "+actual.Count);for(int i=0;i<expected.Length;i++)if(!EqualityComparer<T>.Default.Equals(expected[i],actual[i]))throw new InvalidOperationException(name+" differs at "+i);result.attributes+=expected.Length;}
  // Runs the scalar and fast drawers against the same readback and compares
  // every attribute; draw-quality counters are restored afterwards.
  public DrawParityResult VerifyDrawBuffers(){var result=new DrawParityResult();int invalidBefore=NonfiniteSourceQuads;int atlasFramesBefore=AtlasFrames,atlasCellBefore=LastAtlasCell;bool atlasValidBefore=AtlasValid;try{
    if(Disposed)throw new InvalidOperationException("Draw parity requires active Handle");
    if(Graph.PendingReadback)throw new InvalidOperationException("Draw parity requires completed source publication");
    foreach(var batch in batches.Values)ClearCpu(batch);
    DrawModelsOriginal();
    DrawQuadsOriginal(Graph.Billboard.InfoBytes,Graph.Billboard.VertexBytes,Graph.Billboard.Count,256,228,false);
    DrawQuadsOriginal(Graph.Strip.InfoBytes,Graph.Strip.VertexBytes,Graph.Strip.Count,128,116,true);
    var oracle=new Dictionary<long,DrawSnapshot>();foreach(var pair in batches){var b=pair.Value;oracle.Add(pair.Key,new DrawSnapshot{Vertices=b.Vertices.ToArray(),Normals=b.Normals.ToArray(),Binormals=b.Binormals.ToArray(),Tangents=b.Tangents.ToArray(),Positions=b.SourcePositions.ToArray(),UV=b.UV.ToArray(),OffsetUV=b.OffsetUV.ToArray(),Colors=b.Colors.ToArray(),Indices=b.Indices.ToArray()});ClearCpu(b);}
    DrawModelsFast();
    DrawQuadsFast(Graph.Billboard.InfoBytes,Graph.Billboard.VertexBytes,Graph.Billboard.Count,256,228,false);
    DrawQuadsFast(Graph.Strip.InfoBytes,Graph.Strip.VertexBytes,Graph.Strip.Count,128,116,true);
    // A differing key set shows up either in this count or as a KeyNotFoundException below, and
    // either is recorded as a failure.
    if(oracle.Count!=batches.Count)throw new InvalidOperationException("Draw batch topology differs");
    foreach(var pair in batches){var b=pair.Value;var o=oracle[pair.Key];string context=Effect.ToString("X8")+" batch "+pair.Key;CompareAttribute(o.Vertices,b.Vertices,context+" vertices",result);CompareAttribute(o.Normals,b.Normals,context+" normals",result);CompareAttribute(o.Binormals,b.Binormals,context+" binormals",result);CompareAttribute(o.Tangents,b.Tangents,context+" tangents",result);CompareAttribute(o.Positions,b.SourcePositions,context+" positions",result);CompareAttribute(o.UV,b.UV,context+" UV",result);CompareAttribute(o.OffsetUV,b.OffsetUV,context+" offsetUV",result);CompareAttribute(o.Colors,b.Colors,context+" colors",result);CompareAttribute(o.Indices,b.Indices,context+" indices",result);result.batches++;result.vertices+=b.Vertices.Count;result.indices+=b.Indices.Count;}
    result.passed=true;}catch(Exception ex){result.failure=ex.ToString();}finally{NonfiniteSourceQuads=invalidBefore;AtlasFrames=atlasFramesBefore;LastAtlasCell=atlasCellBefore;AtlasValid=atlasValidBefore;}return result;}
  [Serializable]public sealed class RenderLeaseSnapshot { public int root,batches,activeLights,pooledLights; public int[] meshIds,materialIds; }
  /// <summary>
  /// Instance IDs are sorted so snapshots from handles sharing one pooled resource can be compared
  /// directly.
  /// </summary>
  public RenderLeaseSnapshot CheckRenderLease(){var meshes=new List<int>();var materials=new List<int>();foreach(var batch in batches.Values){meshes.Add(batch.Mesh.GetInstanceID());materials.Add(batch.Material.GetInstanceID());}meshes.Sort();materials.Sort();int active=0;foreach(var light in lights.Values)if(light!=null&&light.enabled)active++;return new RenderLeaseSnapshot{root=root.GetInstanceID(),batches=batches.Count,activeLights=active,pooledLights=render.FreeLights.Count,meshIds=meshes.ToArray(),materialIds=materials.ToArray()};}
  /// <summary>
  /// A disposed handle reports no renderers, and batches without uploaded vertices are skipped.
  /// </summary>
  public Renderer[]ActiveRenderers(){if(Disposed)return new Renderer[0];var result=new List<Renderer>();foreach(var batch in batches.Values)if(batch.Renderer!=null&&batch.Renderer.enabled&&batch.Mesh!=null&&batch.Mesh.vertexCount>0)result.Add(batch.Renderer);return result.ToArray();}
  /// <summary>
  /// The graph keeps running until its particles die; Stopped also stops anchor sampling.
  /// </summary>
  public void Finish(){if(Disposed||Stopped)return;Stopped=true;Graph.RequestStop();}
  /// <summary>
  /// Deletes the graph at once. A graph that is already deleted is left alone.
  /// </summary>
  public void Stop(){if(Disposed||Graph.Deleted)return;Stopped=true;Graph.Delete();}
  /// <summary>
  /// Jobs, lights and post registration are released first. The graph is pooled only when no
  /// readback is pending or failed, otherwise it is disposed. The render resource is released in
  /// finally, so it comes back even if releasing the graph throws.
  /// </summary>
  public void Dispose(){if(Disposed)return;Disposed=true;ReleaseModelJobs();foreach(var l in lights.Values)DraratixCharacterEffects.ReturnLight(render,l);lights.Clear();posts.Clear();DraratixEffectPostScene.Remove(this);try{if(release!=null&&!Graph.PendingReadback&&Graph.ReadbackFailure==null)release(Graph);else Graph.Dispose();}finally{if(releaseRender!=null)releaseRender(render);else DraratixCharacterEffects.DestroyRender(render);}}
  /// <summary>
  /// CPU staging lists that are cleared and refilled every frame and then uploaded to Mesh. Kind
  /// copies the element kind.
  /// </summary>
  internal sealed class Batch { public int Node,Pass,Kind;public Mesh Mesh; public Renderer Renderer; public Material Material; public readonly List<Vector3> Vertices=new List<Vector3>(),Normals=new List<Vector3>(),Binormals=new List<Vector3>();
   public readonly List<Vector4> Tangents=new List<Vector4>();
   public readonly List<Vector4> SourcePositions=new List<Vector4>();
   public readonly List<Vector2> UV=new List<Vector2>();
   public readonly List<Vector2> OffsetUV=new List<Vector2>();public readonly List<Color> Colors=new List<Color>();public readonly List<int> Indices=new List<int>();}
  /// <summary>
  /// Maps 0..1 onto the inner Width texels of a Width+2 span. Example: with Width 64, u 0 becomes
  /// 1/66 and u 1 becomes 65/66.
  /// </summary>
  struct Address { public bool Border; public int Width,Height; public Vector2 Apply(Vector2 uv)=>Border?new Vector2((uv.x*Width+1)/(Width+2),(uv.y*Height+1)/(Height+2)):uv;}
  /// <summary>
  /// Decodes the same rect layout as ModelUV, storing the sign of each size as a flip flag.
  /// </summary>
  struct UVRect { public float U,V,Width,Height;public bool FlipU,FlipV; public UVRect(byte[]bytes,int at){U=Handle.F(bytes,at);V=Handle.F(bytes,at+4);float u=Handle.F(bytes,at+8),v=Handle.F(bytes,at+12);Width=Mathf.Abs(u);Height=Mathf.Abs(v);FlipU=u<0;FlipV=v<0;}
   public Vector2 Apply(Vector2 input)=>new Vector2(U+Width*(FlipU?1-input.x:input.x),1-(V+Height*(FlipV?input.y:1-input.y)));}
  /// <summary>
  /// Used counts the jobs taken this frame; Jobs persists across frames so the rented jobs are
  /// reused.
  /// </summary>
  sealed class DrawPass { public int Used;public bool Enabled;public int Material;public Address ColorAddress,OffsetAddress;public readonly List<ModelJob> Jobs=new List<ModelJob>();}
  sealed class DrawNode { public OriginalEffects.Element Element;public bool Lit;public DraratixCombatAssets.Geometry Geometry;public DrawPass[] Passes=new DrawPass[2];}
  /// <summary>
  /// Per-vertex output arrays sized to the mesh, with lighting arrays allocated only when lit.
  /// Evaluate reads the shared mesh and writes only these arrays, which is why jobs can run on
  /// worker threads.
  /// </summary>
  sealed class ModelJob { public readonly Vector3[] Vertices;public readonly Vector3[] Normals,Binormals;public readonly Vector4[] Tangents,Positions;public readonly Vector2[] UV,OffsetUV;public readonly Color[] Colors;public DraratixCombatAssets.Geometry Source;public Matrix4x4 Matrix,NormalMatrix;public UVRect ColorRect,OffsetRect;public Address ColorAddress,OffsetAddress;public Color Tint;public bool Lit;public float WorldScale;public Handle.Batch Target;public int[] Indices;
   public ModelJob(int count,bool lit){Vertices=new Vector3[count];UV=new Vector2[count];OffsetUV=new Vector2[count];Colors=new Color[count];if(lit){Normals=new Vector3[count];Binormals=new Vector3[count];Tangents=new Vector4[count];Positions=new Vector4[count];}}
   /// <summary>
   /// Computes the same values as DrawModelsScalarFast for one instance, into the job's own arrays.
   /// </summary>
   public void Evaluate(){var g=Source;var matrix=Matrix;var normalMatrix=NormalMatrix;var normals=g.normals;for(int i=0;i<Vertices.Length;i++){var source=matrix.MultiplyPoint3x4(g.positions[i]);Vertices[i]=source*WorldScale;if(Lit){Positions[i]=new Vector4(source.x,source.y,source.z,1);Normals[i]=normals.Length==g.positions.Length?normalMatrix.MultiplyVector(normals[i]).normalized:new Vector3(0,0,1);var tangent=normalMatrix.MultiplyVector(g.tangents[i]).normalized;Tangents[i]=new Vector4(tangent.x,tangent.y,tangent.z,1);Binormals[i]=normalMatrix.MultiplyVector(g.binormals[i]).normalized;}UV[i]=ColorAddress.Apply(ColorRect.Apply(g.uv[i]));OffsetUV[i]=OffsetAddress.Apply(OffsetRect.Apply(g.uv[i]));Colors[i]=(g.colors==null?Color.white:g.colors[i])*Tint;}
   }
   /// <summary>
   /// Must run on the main thread in slot order, since Indices is the prebuilt block for this job's
   /// slot.
   /// </summary>
   public void Append(){var b=Target;b.Vertices.AddRange(Vertices);if(Lit){b.SourcePositions.AddRange(Positions);b.Normals.AddRange(Normals);b.Tangents.AddRange(Tangents);b.Binormals.AddRange(Binormals);}b.UV.AddRange(UV);b.OffsetUV.AddRange(OffsetUV);b.Colors.AddRange(Colors);b.Indices.AddRange(Indices);}
  }
 }
}}
