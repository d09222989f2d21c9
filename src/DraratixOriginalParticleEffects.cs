/*
 * Drives pooled GPU particle effects for six effect kinds and turns their simulated output into
 * Unity meshes each frame. Start loads shader programs and six particle definitions, then builds a
 * fixed pool of hidden Pulse objects, each with its own mesh layers. Play claims a pulse, spawns
 * its simulation and ticks it once. LateUpdate keeps every active pulse at 60 ticks per second of
 * elapsed time and redraws it. Drawing reads float records from the simulation's byte buffers into
 * each layer's vertex, UV and colour arrays, then pushes them to the mesh and renderer. Any
 * exception in setup, play or update calls Fail, which disposes the whole pool and leaves Ready
 * false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using EvsaVel.OriginalEffects;
using UnityEngine;
namespace EvsaVel.Stage3Preview
{
/// <summary>
/// Unity runs this component's LateUpdate after scripts with a lower execution order, including the
/// default of 0.
/// </summary>
[DefaultExecutionOrder(10549)]
public sealed class DraratixOriginalParticleEffects : MonoBehaviour
{
    /// <summary>
    /// One renderable leaf of a pulse: a dynamic mesh, its renderer, and the source arrays
    /// (Original*) plus per-frame scratch arrays (Draw*, Vertices, UV) that are rewritten and
    /// assigned to the mesh on each draw. Kind is 1 for billboard quads and 3 for model meshes.
    /// DrawSerial records the last draw pass that claimed the layer, so a layer serves at most one
    /// particle per pass.
    /// </summary>
    private sealed class Layer
    {
        public Mesh Mesh;
        public Renderer Renderer;
        /// <summary>
        /// Each layer keeps its own property block so its colour can be set without creating
        /// material instances.
        /// </summary>
        public MaterialPropertyBlock Block = new MaterialPropertyBlock();
        public Vector3[] Original, Vertices;
        public Vector3[] OriginalNormals,DrawNormals,OriginalBinormals,DrawBinormals;
        public Vector4[] OriginalTangents,DrawTangents;
        public Vector4[] SourcePositions;
        public Vector2[] OriginalUV, UV, OffsetUV;
        public Color[] SourceColors, DrawColors;
        public bool NativeMain;
        /// <summary>
        /// DrawSlot is the simulation slot the layer last drew, which the QA checks use to find its
        /// matrix again.
        /// </summary>
        public int Kind, Node, DrawSerial, DrawSlot;
    }
    /// <summary>
    /// A reusable effect instance. At most one of Flight (kind 4) and Graph (kind 3) is set, and
    /// for the other kinds Sprite and/or Model batches drive it. Active marks it in use; Ticks
    /// counts simulation steps since Started and is compared against elapsed time in LateUpdate.
    /// </summary>
    private sealed class Pulse
    {
        public int Kind;
        public ParticleBatch Sprite, Model;
        public ImpactGraph Graph;
        public FlightGraph Flight;
        /// <summary>
        /// Lease is nonzero only for a flight pulse handed out by StartFlight, and ReleaseFlight
        /// sets it back to 0.
        /// </summary>
        public int Lease;
        public Layer[] Layers;
        public GameObject Root;
        public Transform Attachment;
        public Vector3 Origin;
        /// <summary>
        /// AttachmentBasis is the attachment's rotation at play time, so later rotation of the
        /// attachment can be applied relative to it in Basis.
        /// </summary>
        public Quaternion Basis, AttachmentBasis;
        public float Started;
        public bool Active;
        public int Ticks;
        public int DrawSerial;
    }
    /// <summary>
    /// Each kind value indexes both the definitions array and the pulse kinds in the pool. Play,
    /// Create and the drawing code compare against these same numbers as literals.
    /// </summary>
    public const int Main=0,Close=1,MissileLaunch=2,MissileImpact=3,MissileFlight=4,MainHit=5;
    private readonly List<Pulse>pool=new List<Pulse>();
    /// <summary>
    /// Materials are cached per definition and element pair, so all pulses of a kind share one
    /// material per element.
    /// </summary>
    private readonly Dictionary<uint,Material>materials=new Dictionary<uint,Material>();
    private ParticlePrograms programs;
    private ParticleDefinition[]definitions;
    private DraratixPilot pilot;
    /// <summary>
    /// Each spawn pre-increments this seed, so successive spawns get distinct seeds starting at
    /// 1978.
    /// </summary>
    private uint seed=1977;
    public bool Ready{get;private set;}
    public string Failure;
    /// <summary>
    /// Public diagnostic counters. They are only ever incremented or maxed and are never reset
    /// here.
    /// </summary>
    public int Launches,MainLaunches,CloseLaunches,MissileLaunches,NativeSteps,Spawned,VisibleFrames,MeshFrames,Dropped,ReuseCount,NativeExpired,ClearCount;
    public float MaximumStepMilliseconds,MaximumAttachmentError,MaximumLayerExtent,MaximumMainExtent;
    public int LastMainParticles,LastCloseParticles,LastMissileParticles,ImpactLaunches,LastImpactParticles,ImpactLeafMask;
    public bool CaptureImpactParents;
    public float MaximumImpactExtent,LastSourceAge;
    public bool CaptureFlightParents;
    public int MainHitLaunches,FlightNativeGeometryFrames,FlightStarts,FlightNativeSteps,FlightVisibleFrames,FlightDeletes;
    public float MaximumFlightAttachmentError;
    private int flightLeaseSerial;
    /// <summary>
    /// Counts by scanning the whole pool, which costs one pass per read.
    /// </summary>
    public int ActiveCount{get{int n=0;foreach(Pulse p in pool)if(p.Active)++n;return n;}}
    public int ResourcePulseCount{get{return pool.Count;}}
    public ParticlePrograms SourcePrograms{get{return programs;}}
    private void Awake(){pilot=GetComponent<DraratixPilot>();}
    /// <summary>
    /// The shader bytecode and all six definitions must load before any pulse is created, because
    /// every Create call reads definitions and programs.
    /// </summary>
    private void Start()
    {
        try
        {
            DraratixCombatAssets.Load();
            // A missing embedded resource throws here, so the catch below routes it through Fail.
            Stream bc=typeof(DraratixOriginalParticleEffects).Assembly.GetManifestResourceStream("EvsaVel.original_effect_shaders.gz");if(bc==null)throw new InvalidDataException("Embedded original effect bytecode unavailable");
            programs=new ParticlePrograms(bc);
            definitions=new ParticleDefinition[6];
            // Kinds 0 to 3 come from four files that share one prefix and differ only in this
            // suffix. Only index 3 passes true as the first flag.
            string[]chain=new[]{"1091","1034","1090","1007"};
            for(int i=0;i<4;i++)
                definitions[i]=new ParticleDefinition(programs,File.ReadAllBytes(Path.Combine(DraratixContent.Root,"original_effects/0x1587139A_"+chain[i]+".bin")),i==3,false,false);
            definitions[4]=new ParticleDefinition(programs,File.ReadAllBytes(Path.Combine(DraratixContent.Root,"original_effects/0x59C6F00B_7.bin")),true,true,false);
            definitions[5]=new ParticleDefinition(programs,File.ReadAllBytes(Path.Combine(DraratixContent.Root,"original_effects/0x1587139A_1004.bin")),false,false,false);
            // Pool sizes per kind: 0→8, 1→4, 2→16, 5→64, and both 3 and 4 get 32, for 156 pulses
            // in total. When every pulse of a kind is active, Play drops the request.
            for(int i=0;i<6;i++)
                for(int j=0;j<(i==5?64:i==2?16:i==1?4:i==0?8:32);j++)
                    pool.Add(Create(i));
            Ready=true;
            UnityEngine.Debug.Log("[EvsaVel] ORIGINAL_PARTICLE_GPU_READY finite root emitters; source spawn/init1/2/3/kinetic, Unity draw adapter");
        }catch(Exception ex){Fail(ex);}
    }
    /// <summary>
    /// The cache key XORs the element's index with the definition's index times 104729. For
    /// example, element 2 of definition 3 gives 2 XOR 314187 = 314185. The element must be in
    /// d.Source.Elements and d must be in definitions, or IndexOf contributes -1.
    /// </summary>
    private Material MaterialFor(ParticleDefinition d,Element element,int effectKind=-1)
    {
        uint key=(uint)Array.IndexOf(d.Source.Elements,element)^((uint)Array.IndexOf(definitions,d)*104729);
        Material m;if(materials.TryGetValue(key,out m))return m;
        m=DraratixNativeMainMaterial.CreateSource(d.Source,element,0);
        materials.Add(key,m);return m;
    }
    /// <summary>
    /// Marks the layer for the full draw path and allocates every per-vertex scratch array at the
    /// vertex count. Normals, tangents, source colours and the bitangents stored in UV channel 3
    /// are read once from the mesh. Quad meshes built in code have none, which leaves those arrays
    /// empty, and the draw code then falls back to defaults. The layer's Vertices array must
    /// already be sized before this is called.
    /// </summary>
    private void ConfigureSourceLayer(Layer layer,GameObject go)
    {
        layer.NativeMain=true;
        layer.OriginalNormals=layer.Mesh.normals;
        layer.OriginalTangents=layer.Mesh.tangents;
        List<Vector3>bitangents=new List<Vector3>();
        layer.Mesh.GetUVs(3,bitangents);
        layer.OriginalBinormals=bitangents.ToArray();
        layer.DrawTangents=new Vector4[layer.Vertices.Length];
        layer.DrawBinormals=new Vector3[layer.Vertices.Length];
        layer.DrawNormals=new Vector3[layer.Vertices.Length];
        layer.SourcePositions=new Vector4[layer.Vertices.Length];
        layer.OffsetUV=new Vector2[layer.Vertices.Length];
        layer.SourceColors=layer.Mesh.colors;
        layer.DrawColors=new Color[layer.Vertices.Length];
        // uv2 is filled with zeros at the vertex count so the mesh has a second UV channel before
        // the first draw writes OffsetUV into it.
        layer.Mesh.uv2=new Vector2[layer.Vertices.Length];
        go.AddComponent<DraratixNativeMainView>();
    }
    /// <summary>
    /// Flight and impact kinds have their own builders. Every other kind gets one layer per node of
    /// its sprite batch and model batch: a 4-vertex quad for sprites, or a copy of the combat asset
    /// mesh for models. The pulse root is left inactive until Play.
    /// </summary>
    private Pulse Create(int kind)
    {
        if(kind==4)return CreateFlight();
        if(kind==3)return CreateImpact();
        ParticleDefinition d=definitions[kind];
        Pulse p=new Pulse{Kind=kind,Root=new GameObject("OriginalGPUFinite_"+kind)};
        p.Root.transform.SetParent(transform,false);
        try
        {
            // The second argument selects the batch kind, 1 for sprites and 3 for models, and
            // matches the Layer.Kind values that DrawLayer later looks up.
            p.Sprite=d.SpriteNodes.Length!=0?new ParticleBatch(programs,d,1):null;
            p.Model=d.ModelNodes.Length!=0?new ParticleBatch(programs,d,3):null;
            List<Layer>layers=new List<Layer>();
            foreach(ParticleBatch batch in new[]{p.Sprite,p.Model})
            {
                if(batch==null)continue;
                foreach(int node in batch.NodeIndices)
                {
                    Element element=d.Source.Elements[node];
                    GameObject go=new GameObject("OriginalGPULeaf_"+node);
                    go.transform.SetParent(p.Root.transform,false);
                    Layer layer=new Layer{Kind=batch.Kind,Node=node};
                    if(batch.Kind==1)
                    {
                        layer.Mesh=new Mesh();
                        layer.Original=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)};
                        layer.OriginalUV=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one};
                        layer.Mesh.vertices=layer.Original;layer.Mesh.triangles=new[]{0,1,2,1,3,2};
                    }
                    else
                    {
                        DraratixCombatAssets.Geometry geometry=DraratixCombatAssets.Meshes[element.MeshHash];
                        // The shared asset mesh is instantiated so each layer can overwrite its
                        // own vertices without touching the asset.
                        layer.Mesh=UnityEngine.Object.Instantiate(geometry.mesh);
                        layer.Original=geometry.positions;
                        layer.OriginalUV=geometry.uv;
                    }
                    layer.Mesh.name="SourceGPUInstance_"+kind+"_"+node;layer.Mesh.MarkDynamic();
                    layer.Vertices=new Vector3[layer.Original.Length];layer.UV=new Vector2[layer.OriginalUV.Length];
                    MeshFilter filter=go.AddComponent<MeshFilter>();filter.sharedMesh=layer.Mesh;
                    MeshRenderer meshRenderer=go.AddComponent<MeshRenderer>();layer.Renderer=meshRenderer;
                    meshRenderer.sharedMaterial=MaterialFor(d,element,kind);
                    ConfigureSourceLayer(layer,go);
                    meshRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;meshRenderer.receiveShadows=false;
                    layers.Add(layer);
                }
            }
            p.Layers=layers.ToArray();p.Root.SetActive(false);return p;
        }
        catch{if(p.Sprite!=null)p.Sprite.Dispose();if(p.Model!=null)p.Model.Dispose();UnityEngine.Object.Destroy(p.Root);throw;}
    }
    /// <summary>
    /// Returns false when not ready, disabled, inactive, out of free pulses or on a failure. For
    /// kinds other than 2, a pulse already active on the same attachment is restarted instead of
    /// taking a new one, so one attachment holds at most one pulse of that kind. The pulse is
    /// ticked once before returning so it draws on the same frame.
    /// </summary>
    public bool Play(int kind,Vector3 origin,Vector3 direction,Transform attachment,Quaternion?explicitBasis=null)
    {
        if(!Ready||!enabled||!gameObject.activeInHierarchy)return false;
        Pulse p=null;
        if(kind!=2&&attachment!=null)
            foreach(Pulse x in pool)
                if(x.Kind==kind&&x.Active&&x.Attachment==attachment){p=x;break;}
        if(p==null)
            foreach(Pulse x in pool)
                if(x.Kind==kind&&!x.Active){p=x;break;}
        if(p==null){++Dropped;return false;}
        try
        {
            // An explicit basis wins over direction. A direction shorter than about 0.001 falls
            // back to forward so the look rotation is defined.
            p.Origin=origin;p.Basis=explicitBasis??RoR2.Util.QuaternionSafeLookRotation(direction.sqrMagnitude>1e-6f?direction:Vector3.forward);
            p.Attachment=attachment;p.AttachmentBasis=attachment==null?Quaternion.identity:attachment.rotation;p.Started=Time.time;p.Ticks=0;p.Active=true;p.Root.SetActive(true);
            if(p.Flight!=null){p.Flight.CaptureParentQA=CaptureFlightParents;p.Flight.Spawn(++seed);}
            if(p.Graph!=null){p.Graph.CaptureParentQA=CaptureImpactParents;p.Graph.Spawn(++seed);}
            if(p.Sprite!=null)p.Sprite.Spawn(++seed);
            if(p.Model!=null)p.Model.Spawn(++seed);
            // Flight pulses always report 3 particles and impact pulses report their sprite node
            // count. Other kinds add up what their batches report alive after spawning.
            int particles=p.Flight!=null?3:p.Graph!=null?definitions[kind].SpriteNodes.Length:(p.Sprite==null?0:p.Sprite.AliveCount)+(p.Model==null?0:p.Model.AliveCount);Spawned+=particles;
            if(kind==0){++MainLaunches;LastMainParticles=particles;}else if(kind==1){++CloseLaunches;LastCloseParticles=particles;}else if(kind==2){++MissileLaunches;LastMissileParticles=particles;}else if(kind==3){++ImpactLaunches;LastImpactParticles=particles;}else if(kind==5)++MainHitLaunches;else ++FlightStarts;
            ++Launches;++ReuseCount;Advance(p);
            return true;
        }
        catch(Exception ex){Fail(ex);return false;}
    }
    /// <summary>
    /// Builds the 19-float camera block passed to every simulation tick. The first 16 values are
    /// the camera's rotation relative to the effect basis, mirrored in z on both sides and stored
    /// transposed. Values 16 to 18 hold the camera position relative to the effect origin in basis
    /// space, divided by the same .13168553 factor used for drawing, with z negated. With no camera
    /// the rotation is identity and the position entries stay 0.
    /// </summary>
    private float[]Camera(Pulse p,Quaternion basis)
    {
        Camera cam=Stage3Preview.DraratixMissileEffectAssets.Camera();
        Quaternion delta=cam==null?Quaternion.identity:(Quaternion.Inverse(basis)*cam.transform.rotation);
        Matrix4x4 view=Matrix4x4.Scale(new Vector3(1,1,-1))*Matrix4x4.Rotate(delta)*Matrix4x4.Scale(new Vector3(1,1,-1));
        float[]value=new float[19];
        for(int r=0;r<4;++r)for(int c=0;c<4;++c)value[r*4+c]=view[c,r];
        if(value.Length==19&&cam!=null){Vector3 source;Quaternion sourceBasis;Basis(p,out source,out sourceBasis);Vector3 s=Quaternion.Inverse(basis)*(cam.transform.position-source)/.13168553f;value[16]=s.x;value[17]=s.y;value[18]=-s.z;}
        return value;
    }
    /// <summary>
    /// Without an attachment, the stored origin and basis are used. With one, the attachment's
    /// rotation change since Play is applied on top of the stored basis, so the effect turns with
    /// it.
    /// </summary>
    private void Basis(Pulse p,out Vector3 origin,out Quaternion basis)
    {origin=p.Attachment==null?p.Origin:p.Attachment.position;basis=p.Attachment==null?p.Basis:p.Attachment.rotation*Quaternion.Inverse(p.AttachmentBasis)*p.Basis;}
    /// <summary>
    /// Runs one simulation step for each system on the pulse, draws the result, and deactivates the
    /// pulse once nothing is alive. Flight and impact graphs report Alive, and batch pulses expire
    /// when the sum of their alive counts reaches 0.
    /// </summary>
    private void Advance(Pulse p)
    {
        Stopwatch clock=Stopwatch.StartNew();
        Vector3 origin;Quaternion basis;Basis(p,out origin,out basis);float[]camera=Camera(p,basis);
        if(p.Flight!=null){p.Flight.Tick(camera);++FlightNativeSteps;}
        if(p.Graph!=null)p.Graph.Tick(camera);
        if(p.Sprite!=null)p.Sprite.Tick(camera);
        if(p.Model!=null)p.Model.Tick(camera);
        ++p.Ticks;++NativeSteps;Draw(p,origin,basis);
        if((p.Flight!=null?(p.Flight.Alive?1:0):p.Graph!=null?(p.Graph.Alive?1:0):(p.Sprite==null?0:p.Sprite.AliveCount)+(p.Model==null?0:p.Model.AliveCount))==0){p.Active=false;p.Root.SetActive(false);++NativeExpired;}
        clock.Stop();MaximumStepMilliseconds=Mathf.Max(MaximumStepMilliseconds,(float)clock.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// Reads a row-major 4×4 float matrix from a 64-byte record at slot*64. Mirroring z on both
    /// sides negates the z row and z column, leaving the zz entry as it was.
    /// </summary>
    private static Matrix4x4 SourceMatrix(byte[]bytes,int slot)
    {
        Matrix4x4 raw=Matrix4x4.identity;
        for(int r=0;r<4;++r)
            for(int c=0;c<4;++c)
                raw[r,c]=F(bytes,slot*64+(r*4+c)*4);
        Matrix4x4 view=Matrix4x4.Scale(new Vector3(1,1,-1));
        return view*raw*view;
    }
    private static float F(byte[]b,int at){return BitConverter.ToSingle(b,at);}
    /// <summary>
    /// Bilinear blend of four floats at at, at+4, at+8 and at+12: x blends the first with the
    /// fourth and the second with the third, then y blends those two results. At x=0, y=0 it
    /// returns the first float, and at x=1, y=1 the third.
    /// </summary>
    private static float Mix4(byte[]b,int at,float x,float y){return Mathf.LerpUnclamped(Mathf.LerpUnclamped(F(b,at),F(b,at+12),x),Mathf.LerpUnclamped(F(b,at+4),F(b,at+8),x),y);}
    private void Draw(Pulse p,Vector3 origin,Quaternion basis){DrawConstructed(p,origin,basis);}
    /// <summary>
    /// Claims the first layer of the given kind and node that this draw serial has not used yet, so
    /// several live particles of one node need as many layers. When none is left it throws, which
    /// reaches a caller's catch and disables the backend.
    /// </summary>
    private Layer DrawLayer(Pulse pulse,int kind,int node,int serial)
    {
        foreach(Layer layer in pulse.Layers)
            if(layer.Kind==kind&&layer.Node==node&&layer.DrawSerial!=serial)
            {
                layer.DrawSerial=serial;layer.Renderer.enabled=true;return layer;
            }
        throw new InvalidOperationException("Original constructed geometry instance mapping");
    }
    /// <summary>
    /// Pushes a layer's filled arrays to its mesh, records size statistics, applies the
    /// kind-specific colour rule, and sets the colour on both shader properties.
    /// </summary>
    private void FinishLayer(Pulse p,Layer l,Color color)
    {
        l.Mesh.vertices=l.Vertices;l.Mesh.uv=l.UV;l.Mesh.uv2=l.OffsetUV;
        // Source positions, and for models the normals, tangents and bitangents, are uploaded only
        // for materials that DraratixNativeLighting reports as native.
        if(DraratixNativeLighting.IsNative(l.Renderer.sharedMaterial))
        {
            l.Mesh.SetUVs(2,l.SourcePositions);
            if(l.Kind==3)
            {
                l.Mesh.normals=l.DrawNormals;l.Mesh.tangents=l.DrawTangents;l.Mesh.SetUVs(3,l.DrawBinormals);
            }
        }
        l.Mesh.RecalculateBounds();Vector3 extents=l.Mesh.bounds.size;float extent=Mathf.Max(extents.x,Mathf.Max(extents.y,extents.z));
        MaximumLayerExtent=Mathf.Max(MaximumLayerExtent,extent);
        if(p.Kind==0)MaximumMainExtent=Mathf.Max(MaximumMainExtent,extent);
        if(p.Kind==3)MaximumImpactExtent=Mathf.Max(MaximumImpactExtent,extent);
        // Kind 0 and kind 5 colours go through DraratixMainColor. Every other kind only has alpha
        // clamped to 0..1.
        if(p.Kind==0)color=DraratixMainColor.Muzzle(color,l.Kind==3);
        else if(p.Kind==5)color=DraratixMainColor.Display(color);
        else color.a=Mathf.Clamp01(color.a);
        if(l.NativeMain)
        {
            // Each vertex colour is the mesh's source colour times the tint. When the source
            // colour count differs from the vertex count, for example an empty array on a
            // code-built quad, white is used instead.
            for(int i=0;i<l.DrawColors.Length;++i)l.DrawColors[i]=(l.SourceColors.Length==l.DrawColors.Length?l.SourceColors[i]:Color.white)*color;
            l.Mesh.colors=l.DrawColors;
        }
        l.Block.SetColor("_Color",color);l.Block.SetColor("_TintColor",color);
        l.Renderer.SetPropertyBlock(l.Block);++MeshFrames;
        if(l.Renderer.isVisible)
        {
            ++VisibleFrames;
            if(p.Kind==4)++FlightVisibleFrames;
        }
    }
    /// <summary>
    /// Each billboard has a 256-byte info record (node at offset 228, slot at 248) and a 192-byte
    /// vertex record holding four 48-byte vertices. Positions have z negated and are scaled by
    /// world, v coordinates are flipped as 1-v, and the colour comes from offset 16 of the first
    /// vertex.
    /// </summary>
    private void DrawBillboards(Pulse p,BillboardGeometry geometry,int serial,float world)
    {
        for(int n=0;n<geometry.Count;++n)
        {
            int node=BitConverter.ToInt32(geometry.InfoBytes,n*256+228);
            Layer l=DrawLayer(p,1,node,serial);
            l.DrawSlot=BitConverter.ToInt32(geometry.InfoBytes,n*256+248);
            for(int v=0;v<4;++v)
            {
                int s=n*192+v*48;
                l.Vertices[v]=new Vector3(F(geometry.VertexBytes,s),F(geometry.VertexBytes,s+4),-F(geometry.VertexBytes,s+8))*world;
                l.SourcePositions[v]=new Vector4(l.Vertices[v].x,l.Vertices[v].y,l.Vertices[v].z,F(geometry.VertexBytes,s+12));
                l.UV[v]=new Vector2(F(geometry.VertexBytes,s+32),1-F(geometry.VertexBytes,s+36));
                l.OffsetUV[v]=new Vector2(F(geometry.VertexBytes,s+40),1-F(geometry.VertexBytes,s+44));
            }
            // The triangle list is reassigned every draw after the vertices change, using the
            // 0,1,2,0,2,3 order over the four vertices.
            l.Mesh.triangles=new[]{0,1,2,0,2,3};
            int it=n*192+16;
            FinishLayer(p,l,new Color(F(geometry.VertexBytes,it),F(geometry.VertexBytes,it+4),F(geometry.VertexBytes,it+8),F(geometry.VertexBytes,it+12)));
            if(p.Kind==4)++FlightNativeGeometryFrames;
            // Records which impact nodes have drawn, one bit per node index.
            if(p.Kind==3)ImpactLeafMask|=1<<node;
        }
    }
    /// <summary>
    /// Each model instance uses a 64-byte info record (slot at 52, node at 60) and a 144-byte
    /// parameter record. The parameter record holds the colour at 0, a column-major matrix at 16,
    /// UV offset and scale at 80 and 88, and a second UV offset and scale at 96 and 104.
    /// </summary>
    private void DrawModels(Pulse p,ModelGeometry geometry,int serial,float world)
    {
        for(int n=0;n<geometry.Count;++n)
        {
            int node=BitConverter.ToInt32(geometry.InfoBytes,n*64+60);
            Layer layer=DrawLayer(p,3,node,serial);
            layer.DrawSlot=BitConverter.ToInt32(geometry.InfoBytes,n*64+52);
            int parameter=n*144;
            Matrix4x4 matrix=Matrix4x4.identity;
            for(int r=0;r<4;++r)for(int c=0;c<4;++c)matrix[r,c]=F(geometry.InstanceBytes,parameter+16+(c*4+r)*4);
            Matrix4x4 cam=Matrix4x4.Scale(new Vector3(1,1,-1));matrix=cam*matrix*cam;
            bool native=DraratixNativeLighting.IsNative(layer.Renderer.sharedMaterial);
            // Normals and tangents need the inverse-transpose so non-uniform scale in the instance
            // matrix does not skew them. It is only computed for native materials, which are the
            // only ones that use it.
            Matrix4x4 normalMatrix=native?matrix.inverse.transpose:Matrix4x4.identity;
            for(int v=0;v<layer.Vertices.Length;++v)
            {
                Vector3 source=matrix.MultiplyPoint3x4(layer.Original[v]);
                layer.Vertices[v]=source*world;
                if(native)
                {
                    layer.SourcePositions[v]=new Vector4(source.x,source.y,source.z,1);
                    // When an original array's length does not match the vertex count, fixed
                    // fallbacks are written: forward for normals, zero for tangents and
                    // bitangents.
                    layer.DrawNormals[v]=layer.OriginalNormals.Length==layer.Original.Length?normalMatrix.MultiplyVector(layer.OriginalNormals[v]).normalized:Vector3.forward;
                    Vector3 tangent=layer.OriginalTangents.Length==layer.Original.Length?normalMatrix.MultiplyVector(layer.OriginalTangents[v]).normalized:Vector3.zero;
                    layer.DrawTangents[v]=new Vector4(tangent.x,tangent.y,tangent.z,1);
                    layer.DrawBinormals[v]=layer.OriginalBinormals.Length==layer.Original.Length?normalMatrix.MultiplyVector(layer.OriginalBinormals[v]).normalized:Vector3.zero;
                }
                Vector2 uv=layer.OriginalUV[v];
                float u=F(geometry.InstanceBytes,parameter+88),vv=F(geometry.InstanceBytes,parameter+92);
                // A negative scale flips the axis. With offset .25 and |scale| .125, uv.x=1 maps
                // to .375 when the scale is positive and to .25 when it is negative. V is mirrored
                // the other way round and then flipped as 1-v.
                layer.UV[v]=new Vector2(F(geometry.InstanceBytes,parameter+80)+Mathf.Abs(u)*(u<0?1-uv.x:uv.x),1-(F(geometry.InstanceBytes,parameter+84)+Mathf.Abs(vv)*(vv<0?uv.y:1-uv.y)));
                uv=layer.OriginalUV[v];u=F(geometry.InstanceBytes,parameter+104);vv=F(geometry.InstanceBytes,parameter+108);
                layer.OffsetUV[v]=new Vector2(F(geometry.InstanceBytes,parameter+96)+Mathf.Abs(u)*(u<0?1-uv.x:uv.x),1-(F(geometry.InstanceBytes,parameter+100)+Mathf.Abs(vv)*(vv<0?uv.y:1-uv.y)));
            }
            FinishLayer(p,layer,new Color(F(geometry.InstanceBytes,parameter),F(geometry.InstanceBytes,parameter+4),F(geometry.InstanceBytes,parameter+8),F(geometry.InstanceBytes,parameter+12)));
        }
    }
    /// <summary>
    /// Positions the pulse root at the resolved origin and basis, draws every live particle into
    /// claimed layers, then hides any layer not claimed this pass. The draw serial must be fresh
    /// for each call so DrawLayer can reuse every layer.
    /// </summary>
    private void DrawConstructed(Pulse p,Vector3 origin,Quaternion basis)
    {
        p.Root.transform.SetPositionAndRotation(origin,basis);
        // Dividing by the parent's x lossy scale cancels the owner's scale. A parent scale of 2
        // gives a local scale of .5, and the 1e-6 floor prevents division by zero.
        p.Root.transform.localScale=Vector3.one/Mathf.Max(.000001f,transform.lossyScale.x);
        float attachmentError=p.Attachment==null?0:Vector3.Distance(p.Root.transform.position,p.Attachment.position);
        MaximumAttachmentError=Mathf.Max(MaximumAttachmentError,attachmentError);
        if(p.Kind==4)
            MaximumFlightAttachmentError=Mathf.Max(MaximumFlightAttachmentError,attachmentError);
        // Kind 0 geometry is drawn at one tenth of the .13168553 factor used for every other kind.
        int serial=++p.DrawSerial;float world=.13168553f*(p.Kind==0?.10f:1);
        if(p.Flight!=null)
        {
            DrawModels(p,p.Flight.ModelGeometry,serial,world);
            DrawBillboards(p,p.Flight.Geometry,serial,world);
        }
        else if(p.Graph!=null)DrawBillboards(p,p.Graph.Geometry,serial,world);
        else foreach(ParticleBatch batch in new[]{p.Sprite,p.Model})
            {
                if(batch==null)continue;
                if(batch.SpriteGeometry!=null)DrawBillboards(p,batch.SpriteGeometry,serial,world);
                if(batch.ModelGeometry!=null)DrawModels(p,batch.ModelGeometry,serial,world);
                // Records a float at offset 24 of the first alive particle's 640-byte record.
                if(batch.AliveSlots.Length>0)LastSourceAge=F(batch.ParticleBytes,batch.AliveSlots[0]*640+24);
            }
        foreach(Layer layer in p.Layers)if(layer.DrawSerial!=serial)layer.Renderer.enabled=false;
    }
    /// <summary>
    /// Builds the flight pulse from nodes 1, 2 and 3 of definition 4, choosing a model mesh or a
    /// quad per node from the element's own kind. Layers are added to the list before their meshes
    /// exist, so the failure path can destroy whatever meshes were already created.
    /// </summary>
    private Pulse CreateFlight()
    {
        ParticleDefinition d=definitions[4];
        Pulse p=new Pulse{Kind=4,Root=new GameObject("OriginalGPUFlight_CBFC03C5")};
        p.Root.transform.SetParent(transform,false);
        List<Layer>layers=new List<Layer>();
        try
        {
            p.Flight=new FlightGraph(programs,d);
            foreach(int node in new[]{1,2,3})
            {
                Element element=d.Source.Elements[node];
                Layer l=new Layer{Kind=element.Kind,Node=node};
                layers.Add(l);
                if(element.Kind==3)
                {
                    DraratixCombatAssets.Geometry g=DraratixCombatAssets.Meshes[element.MeshHash];
                    l.Mesh=UnityEngine.Object.Instantiate(g.mesh);l.Original=g.positions;l.OriginalUV=g.uv;
                }
                else
                {
                    l.Mesh=new Mesh();
                    l.Original=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)};
                    l.OriginalUV=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one};
                    l.Mesh.vertices=l.Original;l.Mesh.triangles=new[]{0,1,2,1,3,2};
                }
                l.Vertices=new Vector3[l.Original.Length];l.UV=new Vector2[l.OriginalUV.Length];
                l.Mesh.name="OriginalGPUFlightMesh_"+node;l.Mesh.MarkDynamic();
                GameObject go=new GameObject("OriginalGPUFlightLeaf_"+node);
                go.transform.SetParent(p.Root.transform,false);
                go.AddComponent<MeshFilter>().sharedMesh=l.Mesh;
                l.Renderer=go.AddComponent<MeshRenderer>();l.Renderer.sharedMaterial=MaterialFor(d,element);ConfigureSourceLayer(l,go);
                l.Renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.Renderer.receiveShadows=false;
            }
            p.Layers=layers.ToArray();p.Root.SetActive(false);return p;
        }
        catch
        {
            if(p.Flight!=null)p.Flight.Dispose();
            foreach(Layer l in layers)if(l.Mesh!=null)UnityEngine.Object.Destroy(l.Mesh);
            UnityEngine.Object.Destroy(p.Root);throw;
        }
    }
    /// <summary>
    /// Plays a flight effect on the projectile with a basis turned 180 degrees about Y from the
    /// projectile's rotation. It returns a new lease number, or 0 if the play failed. When Play
    /// restarts a pulse already on this projectile, the new lease overwrites the old one, so the
    /// old lease stops matching.
    /// </summary>
    public int StartFlight(Transform projectile)
    {
        if(projectile==null||!Play(4,projectile.position,-projectile.forward,projectile,
            projectile.rotation*Quaternion.Euler(0,180,0)))return 0;
        foreach(Pulse pulse in pool)
            if(pulse.Kind==4&&pulse.Active&&pulse.Attachment==projectile)
                return pulse.Lease=++flightLeaseSerial;
        return 0;
    }
    /// <summary>
    /// A lease counts as active only while its flight pulse is active. Leases of 0 or less, or any
    /// lease while not ready, report false.
    /// </summary>
    public bool FlightLeaseActive(int lease)
    {
        if(!Ready||lease<=0)return false;
        foreach(Pulse pulse in pool)
            if(pulse.Lease==lease&&pulse.Kind==4)return pulse.Active;
        return false;
    }
    /// <summary>
    /// True when any enabled layer of the lease's active flight pulse was visible to a camera in
    /// Unity's last render.
    /// </summary>
    public bool FlightLeaseVisible(int lease)
    {
        foreach(Pulse pulse in pool)
            if(pulse.Lease==lease&&pulse.Kind==4&&pulse.Active)
                foreach(Layer layer in pulse.Layers)
                    if(layer.Renderer.enabled&&layer.Renderer.isVisible)return true;
        return false;
    }
    /// <summary>
    /// Releases at most one matching active flight pulse. Leases of 0 or less are ignored, since 0
    /// marks pulses without a lease.
    /// </summary>
    public void StopFlight(int lease)
    {
        if(lease<=0)return;
        foreach(Pulse pulse in pool)
            if(pulse.Kind==4&&pulse.Lease==lease&&pulse.Active)
            {
                ReleaseFlight(pulse);return;
            }
    }
    /// <summary>
    /// Deleting and then ticking once lets the flight graph process the deletion before the pulse
    /// is hidden. Clearing the lease makes later lease queries return false.
    /// </summary>
    private void ReleaseFlight(Pulse p)
    {
        if(p.Flight!=null&&p.Flight.Alive)
        {
            p.Flight.Delete();
            p.Flight.Tick(Camera(p,p.Basis));
            ++FlightDeletes;
        }
        p.Active=false;p.Lease=0;p.Root.SetActive(false);
    }
    private void DrawFlight(Pulse p,Vector3 origin,Quaternion basis)
    {
        p.Root.transform.SetPositionAndRotation(origin,basis);
        p.Root.transform.localScale=Vector3.one/Mathf.Max(.000001f,transform.lossyScale.x);
        MaximumFlightAttachmentError=Mathf.Max(MaximumFlightAttachmentError,
            p.Attachment==null?0:Vector3.Distance(p.Root.transform.position,p.Attachment.position));
        int serial=++p.DrawSerial;
        foreach(FlightGraph.View view in new[]{p.Flight.Models})
            foreach(int slot in view.Slots)
            {
                byte[]bytes=view.Particles;int at=slot*640;
                int node=BitConverter.ToInt32(bytes,at);
                Layer l=null;
                foreach(Layer candidate in p.Layers)
                    if(candidate.Node==node&&candidate.DrawSerial!=serial){l=candidate;break;}
                if(l==null)throw new InvalidOperationException("Source flight draw mapping");
                l.DrawSerial=serial;l.DrawSlot=slot;l.Renderer.enabled=true;
                Matrix4x4 m=SourceMatrix(view.Matrices,slot);
                for(int v=0;v<l.Vertices.Length;++v)
                    l.Vertices[v]=m.MultiplyPoint3x4(l.Original[v])*.13168553f;
                for(int v=0;v<l.UV.Length;++v)
                {
                    Vector2 uv=l.OriginalUV[v];
                    l.UV[v]=new Vector2(Mix4(bytes,at+448,uv.x,1-uv.y),
                        1-Mix4(bytes,at+512,uv.x,1-uv.y));
                }
                l.Mesh.vertices=l.Vertices;l.Mesh.uv=l.UV;l.Mesh.RecalculateBounds();
                Color c=new Color(F(bytes,at+208),F(bytes,at+212),F(bytes,at+216),
                    Mathf.Clamp01(F(bytes,at+220)));
                l.Block.SetColor("_Color",c);l.Block.SetColor("_TintColor",c);
                l.Renderer.SetPropertyBlock(l.Block);++MeshFrames;
                if(l.Renderer.isVisible){++VisibleFrames;++FlightVisibleFrames;}
            }
        BillboardGeometry geometry=p.Flight.Geometry;
        for(int n=0;n<geometry.Count;++n)
        {
            int node=BitConverter.ToInt32(geometry.InfoBytes,n*256+228);
            Layer l=null;
            foreach(Layer candidate in p.Layers)
                if(candidate.Kind==1
                    &&candidate.Node==node)
                {
                    l=candidate;break;
                }
            if(l==null)throw new InvalidOperationException("Source constructed flight billboard mapping");
            l.DrawSerial=serial;l.DrawSlot=BitConverter.ToInt32(geometry.InfoBytes,n*256+248);
            l.Renderer.enabled=true;
            for(int v=0;v<4;++v)
            {
                int s=n*192+v*48;
                l.Vertices[v]=new Vector3(F(geometry.VertexBytes,s),F(geometry.VertexBytes,s+4),
                    -F(geometry.VertexBytes,s+8))*.13168553f;
                l.UV[v]=new Vector2(F(geometry.VertexBytes,s+32),1-F(geometry.VertexBytes,s+36));
            }
            l.Mesh.vertices=l.Vertices;l.Mesh.uv=l.UV;
            l.Mesh.triangles=new[]{0,1,2,0,2,3};
            l.Mesh.RecalculateBounds();
            int it=n*192+16;
            Color c=new Color(F(geometry.VertexBytes,it),F(geometry.VertexBytes,it+4),
                F(geometry.VertexBytes,it+8),Mathf.Clamp01(F(geometry.VertexBytes,it+12)));
            l.Block.SetColor("_Color",c);l.Block.SetColor("_TintColor",c);
            l.Renderer.SetPropertyBlock(l.Block);++FlightNativeGeometryFrames;++MeshFrames;
            if(l.Renderer.isVisible){++VisibleFrames;++FlightVisibleFrames;}
        }
        foreach(Layer l in p.Layers)if(l.DrawSerial!=serial)l.Renderer.enabled=false;
    }
    /// <summary>
    /// The QA methods below inspect live pulse state and report whether it matches expected shapes
    /// and values.
    /// </summary>
    public int ActiveFlightCountQA()
    {int n=0;foreach(Pulse p in pool)if(p.Kind==4&&p.Active)++n;return n;}
    /// <summary>
    /// Every active flight pulse must report 3 generated children, 3 spawned particles and 3
    /// leaves. The result is false when no flight pulse is active.
    /// </summary>
    public bool FlightNativeTopologyQA()
    {
        int active=0;
        foreach(Pulse p in pool)
        if(p.Flight!=null&&p.Active)
        {
            if(p.Flight.GeneratedChildren!=3||p.Flight.SpawnedParticles!=3||p.Flight.LeafCount!=3)
                return false;
            ++active;
        }
        return active>0;
    }
    /// <summary>
    /// Model layers of active flights must have 202 vertices. At least three layers in total must
    /// pass the checks.
    /// </summary>
    public bool FlightMeshAndUVQA()
    {
        int active=0;
        foreach(Pulse p in pool)
        if(p.Flight!=null&&p.Active)
        {
            foreach(Layer l in p.Layers)
            {
                if(l.Kind==3
                    &&l.Mesh.vertexCount!=202)return false;
                for(int i=0;i<l.Vertices.Length;++i)
                    if(float.IsNaN(l.Vertices[i].x)||float.IsInfinity(l.Vertices[i].y))
                        return false;
                foreach(Vector2 uv in l.UV)if(float.IsNaN(uv.x)||float.IsNaN(uv.y))return false;
                ++active;
            }
        }
        return active>=3;
    }
    /// <summary>
    /// Every active flight must have exactly 2 billboards. The floats at 232 and 236 must be 3 and
    /// 3 for node 2, or 1.5 and 5 for any other node. Because each pulse adds 2, active==2 holds
    /// only when exactly one flight pulse is active, and at least one flight billboard frame must
    /// also have been drawn.
    /// </summary>
    public bool FlightBillboardGeometryQA()
    {
        int active=0;
        foreach(Pulse p in pool)
        if(p.Flight!=null&&p.Active)
        {
            BillboardGeometry g=p.Flight.Geometry;
            if(g.Count!=2)return false;
            for(int n=0;n<g.Count;++n,++active)
            {
                int at=n*256;
                int node=BitConverter.ToInt32(g.InfoBytes,at+228);
                float three=F(g.InfoBytes,at+232),five=F(g.InfoBytes,at+236);
                if(Mathf.Abs(three-(node==2?3:1.5f))>.0001f||
                    Mathf.Abs(five-(node==2?3:5))>.0001f)return false;
            }
        }
        return active==2&&FlightNativeGeometryFrames>0;
    }
    /// <summary>
    /// Looks only at flights that have stepped with parent capture on. Each must no longer be alive
    /// and must have a zero int at offset 1512 of its parent bytes.
    /// </summary>
    public bool FlightParentsReleasedQA()
    {
        int n=0;
        foreach(Pulse p in pool)
        if(p.Flight!=null&&p.Flight.Steps>0&&p.Flight.CaptureParentQA)
        {
            if(p.Flight.Alive||
                BitConverter.ToInt32(p.Flight.ParentBytes,1512)!=0)return false;
            ++n;
        }
        return n>0;
    }
    public bool FlightModelVisibleQA()
    {
        foreach(Pulse pulse in pool)
            if(pulse.Flight!=null&&pulse.Active)
                foreach(Layer l in pulse.Layers)
                    if(l.Kind==3&&l.Renderer.enabled&&l.Renderer.isVisible)return true;
        return false;
    }
    /// <summary>
    /// Each billboard's vertex mean, moved into world space by the root, must sit behind the
    /// projectile by 1.1 (node 2) or 1.7 (other nodes) times .13168553 along its forward axis. The
    /// first mismatch appends a trace line to playable_evidence/flight_offset_trace.txt under the
    /// content root and returns false.
    /// </summary>
    public bool FlightOffsetsQA()
    {
        int n=0;
        foreach(Pulse p in pool)
        if(p.Flight!=null&&p.Active)
        {
            Vector3 source;Quaternion basis;Basis(p,out source,out basis);
            foreach(Layer l in p.Layers)
            if(l.Kind==1)
            {
                Vector3 mean=Vector3.zero;
                foreach(Vector3 v in l.Vertices)mean+=v/l.Vertices.Length;
                Vector3 expected=p.Attachment.position-p.Attachment.forward*(l.Node==2?1.1f:1.7f)*.13168553f;
                Vector3 actual=p.Root.transform.TransformPoint(mean);
                if(Vector3.Distance(actual,expected)>.0001f)
                {
                    File.AppendAllText(Path.Combine(DraratixContent.Root,"playable_evidence/flight_offset_trace.txt"),"node="+l.Node+" actual="+actual.ToString("F6")+" expected="+expected.ToString("F6")+" mean="+mean.ToString("F6")+" root="+p.Root.transform.position.ToString("F6")+" scale="+p.Root.transform.lossyScale.ToString()+" forward="+p.Attachment.forward.ToString()+"\n");
                    return false;
                }
                ++n;
            }
        }
        return n>=2;
    }
    /// <summary>
    /// Rebuilds each drawn vertex of enabled layers from the 64-byte matrix record of the layer's
    /// DrawSlot, with z signs flipped and the same world factor, and requires a match within 1e-5.
    /// Flight billboards and layers whose slot is no longer alive are skipped.
    /// </summary>
    public bool AllCurrentMatrixVerticesQA()
    {
        int n=0;
        foreach(Pulse p in pool)
        if(p.Active)
            foreach(Layer l in p.Layers)
            {
                if(p.Flight!=null&&l.Kind==1)continue;
                byte[]matrices=null;int slot=l.DrawSlot;
                if(p.Flight!=null)
                {
                    foreach(FlightGraph.View view in new[]{p.Flight.Models,p.Flight.Sprites})
                        foreach(int s in view.Slots)
                            if(s==l.DrawSlot&&view.Kind==l.Kind){matrices=view.Matrices;slot=s;}
                }
                else if(p.Graph!=null)
                {
                    foreach(int s in p.Graph.AliveSlots)
                        if(s==l.DrawSlot){matrices=p.Graph.MatrixBytes;slot=s;}
                }
                else foreach(ParticleBatch batch in new[]{p.Sprite,p.Model})
                {
                    if(batch==null)continue;
                    foreach(int s in batch.AliveSlots)
                        if(s==l.DrawSlot&&batch.Kind==l.Kind){matrices=batch.MatrixBytes;slot=s;}
                }
                if(matrices==null||!l.Renderer.enabled)continue;
                float world=.13168553f*(p.Kind==0?.10f:1);
                for(int v=0;v<l.Original.Length;++v)
                {
                    Vector3 o=l.Original[v];int at=slot*64;
                    Vector3 expected=new Vector3(F(matrices,at)*o.x+F(matrices,at+4)*o.y-F(matrices,at+8)*o.z+F(matrices,at+12),
                        F(matrices,at+16)*o.x+F(matrices,at+20)*o.y-F(matrices,at+24)*o.z+F(matrices,at+28),
                        -F(matrices,at+32)*o.x-F(matrices,at+36)*o.y+F(matrices,at+40)*o.z-F(matrices,at+44))*world;
                    if(Vector3.Distance(expected,l.Vertices[v])>.00001f)return false;
                    ++n;
                }
            }
        return n>0;
    }
    /// <summary>
    /// Builds the impact pulse with one quad layer per sprite node of definition 3. On failure the
    /// graph, any created meshes and the root are released before rethrowing.
    /// </summary>
    private Pulse CreateImpact()
    {
        ParticleDefinition d=definitions[3];
        Pulse p=new Pulse{Kind=3,Root=new GameObject("OriginalGPUImpact_DAF1FFE7")};
        p.Root.transform.SetParent(transform,false);
        List<Layer>layers=new List<Layer>();
        try
        {
            p.Graph=new ImpactGraph(programs,d);
            foreach(int node in d.SpriteNodes)
            {
                Element element=d.Source.Elements[node];
                GameObject go=new GameObject("OriginalGPUImpactLeaf_"+node);
                go.transform.SetParent(p.Root.transform,false);
                Layer l=new Layer
                {
                    Kind=1,Node=node,Mesh=new Mesh(),
                    Original=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),
                        new Vector3(-.5f,.5f,0),new Vector3(.5f,.5f,0)},
                    OriginalUV=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one},
                    Vertices=new Vector3[4],UV=new Vector2[4]
                };
                layers.Add(l);
                l.Mesh.name="OriginalGPUImpactQuad_"+node;l.Mesh.MarkDynamic();
                l.Mesh.vertices=l.Original;l.Mesh.triangles=new[]{0,1,2,1,3,2};
                go.AddComponent<MeshFilter>().sharedMesh=l.Mesh;
                l.Renderer=go.AddComponent<MeshRenderer>();
                l.Renderer.sharedMaterial=MaterialFor(d,element);ConfigureSourceLayer(l,go);
                l.Renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                l.Renderer.receiveShadows=false;
            }
            p.Layers=layers.ToArray();p.Root.SetActive(false);return p;
        }
        catch
        {
            if(p.Graph!=null)p.Graph.Dispose();
            foreach(Layer l in layers)if(l.Mesh!=null)UnityEngine.Object.Destroy(l.Mesh);
            UnityEngine.Object.Destroy(p.Root);throw;
        }
    }
    private void DrawImpact(Pulse p,Vector3 origin,Quaternion basis)
    {
        p.Root.transform.SetPositionAndRotation(origin,basis);
        p.Root.transform.localScale=Vector3.one/Mathf.Max(.000001f,transform.lossyScale.x);
        int serial=++p.DrawSerial;
        ImpactGraph graph=p.Graph;
        byte[]bytes=graph.ParticleBytes;
        foreach(int slot in graph.AliveSlots)
        {
            int at=slot*640;
            int node=BitConverter.ToInt32(bytes,at);
            Layer l=null;
            foreach(Layer candidate in p.Layers)
                if(candidate.Node==node&&candidate.DrawSerial!=serial)
                {
                    l=candidate;break;
                }
            if(l==null)throw new InvalidOperationException("Source impact leaf draw mapping");
            l.DrawSerial=serial;l.DrawSlot=slot;l.Renderer.enabled=true;
            Matrix4x4 m=SourceMatrix(graph.MatrixBytes,slot);
            for(int i=0;i<4;++i)
            {
                l.Vertices[i]=m.MultiplyPoint3x4(l.Original[i])*.13168553f;
                Vector2 uv=l.OriginalUV[i];
                l.UV[i]=new Vector2(Mix4(bytes,at+448,uv.x,1-uv.y),
                    1-Mix4(bytes,at+512,uv.x,1-uv.y));
            }
            l.Mesh.vertices=l.Vertices;l.Mesh.uv=l.UV;l.Mesh.RecalculateBounds();
            Vector3 extents=l.Mesh.bounds.size;
            MaximumImpactExtent=Mathf.Max(MaximumImpactExtent,
                Mathf.Max(extents.x,Mathf.Max(extents.y,extents.z)));
            Color color=new Color(F(bytes,at+208),F(bytes,at+212),F(bytes,at+216),
                Mathf.Clamp01(F(bytes,at+220)));
            l.Block.SetColor("_Color",color);l.Block.SetColor("_TintColor",color);
            l.Renderer.SetPropertyBlock(l.Block);
            ImpactLeafMask|=1<<node;++MeshFrames;
            if(l.Renderer.isVisible)++VisibleFrames;
        }
        foreach(Layer l in p.Layers)if(l.DrawSerial!=serial)l.Renderer.enabled=false;
    }
    /// <summary>
    /// Sums the leaf counts reported by every active impact graph.
    /// </summary>
    public int ImpactLiveLeavesQA()
    {int n=0;foreach(Pulse p in pool)if(p.Graph!=null&&p.Active)n+=p.Graph.LeafCount;return n;}
    /// <summary>
    /// Every impact graph that has stepped must report 3 generated children, 2 generated particles
    /// and a maximum of 3 leaves.
    /// </summary>
    public bool ImpactGraphSourceQA()
    {
        int active=0;
        foreach(Pulse p in pool)
        {
            ImpactGraph g=p.Graph;
            if(g==null||g.Steps==0)continue;
            if(g.GeneratedChildren!=3||g.GeneratedParticles!=2||g.MaximumLeafCount!=3)
                return false;
            ++active;
        }
        return active>0;
    }
    /// <summary>
    /// Every float in a stepped impact graph's matrix buffer must be finite, and every layer UV
    /// must be a number within 0..1, allowing a 1e-4 tolerance.
    /// </summary>
    public bool ImpactUVAndMatricesQA()
    {
        int active=0;
        foreach(Pulse p in pool)
        {
            ImpactGraph g=p.Graph;
            if(g==null||g.Steps==0)continue;
            for(int i=0;i<g.MatrixBytes.Length;i+=4)
            {
                float f=F(g.MatrixBytes,i);
                if(float.IsNaN(f)||float.IsInfinity(f))return false;
            }
            foreach(Layer l in p.Layers)
                for(int v=0;v<l.UV.Length;++v)
                {
                    if(float.IsNaN(l.UV[v].x)||float.IsNaN(l.UV[v].y)||
                        l.UV[v].x<-.0001f||l.UV[v].x>1.0001f||
                        l.UV[v].y<-.0001f||l.UV[v].y>1.0001f)return false;
                }
            ++active;
        }
        return active>0;
    }
    public bool ImpactParentReleasedQA()
    {
        int active=0;
        foreach(Pulse p in pool)
        {
            ImpactGraph g=p.Graph;
            if(g==null||g.Steps==0||!g.CaptureParentQA)continue;
            if(g.Alive||BitConverter.ToInt32(g.ParentBytes,1512)!=0)return false;
            ++active;
        }
        return active>0;
    }
    /// <summary>
    /// Returns the float at offset 1440 of the first active capturing impact graph's parent bytes,
    /// or 0 when there is none.
    /// </summary>
    public float ImpactParentScaleQA()
    {
        foreach(Pulse p in pool)
            if(p.Graph!=null&&p.Active&&p.Graph.CaptureParentQA)
                return F(p.Graph.ParentBytes,1440);
        return 0;
    }
    /// <summary>
    /// Enabled layers for nodes 2 and 4 must span exactly .125 in both U and V, within 1e-5. At
    /// least two such layers must be checked.
    /// </summary>
    public bool ImpactAtlasCellsQA()
    {
        int checks=0;
        foreach(Pulse p in pool)
        {
            if(p.Graph==null||!p.Active)continue;
            foreach(Layer l in p.Layers)
            {
                if(l.Node!=2&&l.Node!=4)continue;
                if(!l.Renderer.enabled)continue;
                float minU=10,minV=10,maxU=-10,maxV=-10;
                foreach(Vector2 uv in l.UV)
                {minU=Mathf.Min(minU,uv.x);maxU=Mathf.Max(maxU,uv.x);minV=Mathf.Min(minV,uv.y);maxV=Mathf.Max(maxV,uv.y);}
                if(Mathf.Abs((maxU-minU)-.125f)>.00001f||
                    Mathf.Abs((maxV-minV)-.125f)>.00001f)return false;
                ++checks;
            }
        }
        return checks>=2;
    }
    /// <summary>
    /// Scans the first 16 640-byte particle records of each stepped batch and skips records whose
    /// float at offset 16 is 0 or less. For the rest, four U values at 448 and four V values at 512
    /// must lie within 0..1. At least 18 particles must pass.
    /// </summary>
    public bool NativeUVValidQA()
    {
        int n=0;
        foreach(Pulse p in pool)
            foreach(ParticleBatch b in new[]{p.Sprite,p.Model})
            {
                if(b==null||b.Steps==0)continue;
                for(int i=0;i<16;++i)
                {
                    int at=i*640;if(F(b.ParticleBytes,at+16)<=0)continue;
                    for(int c=0;c<4;++c)
                    {
                        float u=F(b.ParticleBytes,at+448+c*4),v=F(b.ParticleBytes,at+512+c*4);
                        if(float.IsNaN(u)||float.IsNaN(v)||u<-.0001f||u>1.0001f||v<-.0001f||v>1.0001f)return false;
                    }
                    ++n;
                }
            }
        return n>=18;
    }
    public bool NativeFiniteQA()
    {
        int n=0;
        foreach(Pulse p in pool)foreach(ParticleBatch b in new[]{p.Sprite,p.Model})
            {
                if(b==null||b.Steps<=0)continue;
                for(int i=0;i<b.MatrixBytes.Length;i+=4)
                {
                    float f=F(b.MatrixBytes,i);
                    if(float.IsNaN(f)||float.IsInfinity(f))return false;
                    ++n;
                }
            }
        return n>0;
    }
    /// <summary>
    /// True as soon as two live particles of a model batch with two or more nodes have positions at
    /// offset 144 that differ by more than 1e-4.
    /// </summary>
    public bool NativeSpreadQA()
    {
        foreach(Pulse p in pool)
        {
            ParticleBatch b=p.Model;if(b==null||b.Steps==0||b.NodeIndices.Length<2)continue;
            Vector3?first=null;
            for(int i=0;i<16;++i)
            {
                int at=i*640;if(F(b.ParticleBytes,at+16)<=0)continue;
                Vector3 v=new Vector3(F(b.ParticleBytes,at+144),F(b.ParticleBytes,at+148),F(b.ParticleBytes,at+152));
                if(first.HasValue&&Vector3.Distance(first.Value,v)>.0001f)return true;
                first=v;
            }
        }
        return false;
    }
    /// <summary>
    /// Stores the exception text, turns Ready off so Play and LateUpdate stop, and releases every
    /// pool resource.
    /// </summary>
    private void Fail(Exception ex)
    {
        Failure=ex.ToString();Ready=false;UnityEngine.Debug.LogError("[EvsaVel] Original finite particle backend disabled; preserving accepted presentation: "+ex);Dispose();
    }
    private void LateUpdate()
    {
        if(!Ready)return;
        // A missing pilot, body or health component counts the same as a dead pilot. The pool is
        // cleared on every such frame, which also bumps ClearCount each frame.
        if((pilot!=null&&pilot.Body!=null&&pilot.Body.healthComponent!=null&&pilot.Body.healthComponent.alive)==false)
        {Clear();return;}
        // While time is paused, no pulse ticks or redraws.
        if(Time.timeScale<=0||Time.deltaTime<=0)return;
        try
        {
            foreach(Pulse p in pool)
                if(p.Active)
                {
                    // A flight whose projectile has been destroyed is released instead of
                    // advanced.
                    if(p.Kind==4&&p.Attachment==null){ReleaseFlight(p);continue;}
                    // Keeps each pulse at 60 ticks per second since Started, counting the tick
                    // that Play runs immediately. For example, .5 s after Play the target is 31;
                    // with Ticks at 1, thirty catch-up steps run and the pulse redraws after each
                    // one.
                    int target=1+(int)((Time.time-p.Started)*60);
                    while(p.Active&&p.Ticks<target)Advance(p);
                    // Redraws with the latest attachment pose even when no tick was due this
                    // frame.
                    if(p.Active){Vector3 o;Quaternion b;Basis(p,out o,out b);Draw(p,o,b);}
                }
        }
        catch(Exception ex){Fail(ex);}
    }
    /// <summary>
    /// Collects the enabled renderers of every active kind 0 pulse.
    /// </summary>
    public Renderer[]ActiveMainRenderers()
    {
        List<Renderer>renderers=new List<Renderer>();
        foreach(Pulse p in pool)
            if(p.Kind==0&&p.Active)
                foreach(Layer layer in p.Layers)
                    if(layer.Renderer.enabled)renderers.Add(layer.Renderer);
        return renderers.ToArray();
    }
    /// <summary>
    /// A negative kind clears every pulse. Active flights are released through their lease path,
    /// and live impact graphs get a delete and one tick before being hidden. Batch pulses are only
    /// hidden, so their next Play starts over by spawning.
    /// </summary>
    public void Clear(int kind=-1)
    {
        foreach(Pulse p in pool)
            if(kind<0||p.Kind==kind)
            {
                if(p.Flight!=null&&p.Active)ReleaseFlight(p);
                else
                {
                    if(p.Graph!=null&&p.Active&&p.Graph.Alive)
                    {p.Graph.Delete();p.Graph.Tick(Camera(p,p.Basis));}
                    p.Active=false;p.Root.SetActive(false);
                }
            }
        ++ClearCount;
    }
    private void OnDisable(){Clear();}
    private void OnDestroy(){Dispose();}
    /// <summary>
    /// Resources are released in dependency order: pulse simulations, meshes and roots first, then
    /// the shared materials and definitions, and the programs last, after everything constructed
    /// from them. Ready is cleared first, so the component stays inert even though Dispose can run
    /// from both Fail and OnDestroy.
    /// </summary>
    private void Dispose()
    {
        Ready=false;
        foreach(Pulse p in pool)
        {
            p.Active=false;
            if(p.Flight!=null)p.Flight.Dispose();
            if(p.Graph!=null)p.Graph.Dispose();
            if(p.Sprite!=null)p.Sprite.Dispose();
            if(p.Model!=null)p.Model.Dispose();
            if(p.Layers!=null)foreach(Layer l in p.Layers)if(l.Mesh!=null)UnityEngine.Object.Destroy(l.Mesh);
            if(p.Root!=null)UnityEngine.Object.Destroy(p.Root);
        }
        pool.Clear();
        foreach(Material m in materials.Values)if(m!=null)UnityEngine.Object.Destroy(m);
        materials.Clear();
        if(definitions!=null)foreach(ParticleDefinition d in definitions)if(d!=null)d.Dispose();
        if(programs!=null)programs.Dispose();
    }
}
}
