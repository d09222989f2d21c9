/*
 * Drives a fixed four-element particle effect on the GPU. A single null parent's step produces
 * children, which spawn sprite and model leaves; per-pool kinetic passes follow, then two geometry
 * stages turn the live leaves into billboard vertices and model instances. FlightGraph owns
 * ping-pong index lists per pool and a shared counters buffer whose slots carry per-pass counts
 * between dispatches, and each published step is read back through one packed staging buffer
 * before counts are checked and swapped in. Spawn must come before Tick, and a queued readback
 * must complete before the next Tick, Spawn or Delete. For one specific effect source, Tick can
 * skip simulation and re-run only the billboard build for a new camera.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EvsaVel.OriginalEffects
{
    /// <summary>
    /// Turns the model leaves of one step into draw data in two dispatches: ExtractModel fills Info
    /// from the live index list, then ConstructModel expands Info into 144-byte Instances. Tick
    /// only queues GPU work; Count is meaningful only after a readback has filled CountBytes and
    /// ReadComplete has run.
    /// </summary>
    public sealed class ModelGeometry : IDisposable
    {
        readonly ParticlePrograms p;
        readonly ParticleDefinition d;
        readonly NativeCompute g;
        readonly NativeCompute.Scope scope;
        /// <summary>
        /// Read-only 8-byte records whose second uint holds the record's own index (0, 1, 2, ...),
        /// bound beside Info for the construct pass.
        /// </summary>
        readonly NativeCompute.Storage sort;
        readonly int capacity;
        public readonly NativeCompute.Storage Info;
        public readonly NativeCompute.Storage Instances;
        public readonly byte[] InfoBytes;
        public readonly byte[] InstanceBytes;
        /// <summary>
        /// Backed by CountBytes; Tick copies the index-list counter into byte 12 and the Info
        /// counter into byte 16.
        /// </summary>
        public readonly NativeCompute.Storage Counts;
        public readonly byte[] CountBytes=new byte[32];
        public int Count;
        public bool Disposed;
        /// <summary>
        /// Every GPU storage is created inside scope, so disposing scope releases them together; if
        /// any allocation throws, Dispose runs on the partly built object before the exception is
        /// rethrown. With the default count of 16, InfoBytes is 1024 bytes and InstanceBytes 2304.
        /// </summary>
        public ModelGeometry(ParticlePrograms programs,ParticleDefinition definition,int count=16)
        {
            p=programs;d=definition;g=p.GPU;capacity=count;InfoBytes=new byte[count*64];
            InstanceBytes=new byte[count*144];scope=g.NewScope();
            try
            {
                Info=g.Structured(scope,InfoBytes,64,true,true);
                Instances=g.Structured(scope,InstanceBytes,144,true,false);
                Counts=g.UInts(scope,CountBytes);byte[] s=new byte[count*8];
                // For i = 3 this writes 3 at byte 28, leaving the first uint of each record zero.
                for(int i=0;i<count;i++)NativeCompute.Put(s,i*8+4,(uint)i);
                sort=g.Structured(scope,s,8,false,false);
            }
            catch{Dispose();throw;}
        }
        /// <summary>
        /// Clear runs before, between and after the two passes so no binding carries from one pass
        /// into the next, where Info changes from output to input; both passes dispatch capacity
        /// groups with the same environment constants.
        /// </summary>
        public void Tick(NativeCompute.Storage indices,NativeCompute.Storage objects,NativeCompute.Storage matrices,IntPtr environment)
        {
            g.Clear();g.Count(Counts.Buffer,12,indices.UAV);
            g.SRV(0,new[]{indices.SRV,Counts.SRV});g.SRV(3,new[]{objects.SRV,matrices.SRV});
            g.SRV(12,new[]{d.Elements.SRV});g.Constants(0,new[]{environment});
            // Info's counter starts at 0, so the Info count reflects only what ExtractModel
            // appends in this step.
            g.Outputs(new[]{Info.UAV},new uint[1]);g.Execute(p.ExtractModel,capacity);g.Clear();
            // The Info count lands at byte 16, the slot ReadComplete reads after readback.
            g.Count(Counts.Buffer,16,Info.UAV);g.SRV(0,new[]{Info.SRV,Counts.SRV,sort.SRV,
                objects.SRV,matrices.SRV});g.SRV(12,new[]{d.Elements.SRV});
            g.Constants(0,new[]{environment});
            g.Outputs(new[]{Instances.UAV},new[]{uint.MaxValue});g.Execute(p.ConstructModel,capacity);
            g.Clear();
        }
        /// <summary>
        /// Reads the Info count that Tick copied into byte 16; a value outside 0..capacity, for
        /// example 17 with the default 16, throws instead of becoming a draw count.
        /// </summary>
        public void ReadComplete()
        {
            Count=BitConverter.ToInt32(CountBytes,16);
            if(Count<0||Count>capacity)throw new InvalidOperationException(
                "Source model draw count overflow");
        }
        /// <summary>
        /// Returns at once on a second call; otherwise clears the current bindings and disposes
        /// scope, which owns every storage made in the constructor.
        /// </summary>
        public void Dispose()
        {
            if(Disposed)return;Disposed=true;if(g!=null)g.Clear();
            if(scope!=null)scope.Dispose();
        }
    }
    /// <summary>
    /// Same two-pass shape as ModelGeometry but for sprite leaves: ExtractBillboard fills 256-byte
    /// Info records and ConstructBillboard writes 192 bytes of vertex data per entry into a raw
    /// output buffer.
    /// </summary>
    public sealed class BillboardGeometry:IDisposable
    {
        readonly ParticlePrograms p;readonly ParticleDefinition d;readonly NativeCompute g;
        readonly NativeCompute.Scope scope;
        public readonly NativeCompute.Storage Info,Vertices,Counts;
        readonly NativeCompute.Storage sort;
        readonly int capacity;
        public readonly byte[] InfoBytes,VertexBytes;
        public readonly byte[] CountBytes=new byte[32];
        public int Count;public bool Disposed;
        public BillboardGeometry(ParticlePrograms programs,ParticleDefinition definition,
            int count=16)
        {
            // At the default capacity of 16 this gives 4096 bytes of Info and 3072 of vertex data,
            // the sizes FlightGraph reads back into InfoBytes and VertexBytes.
            capacity=count;InfoBytes=new byte[count*256];VertexBytes=new byte[count*192];
	        p=programs;d=definition;g=p.GPU;scope=g.NewScope();
	        try{Info=g.Structured(scope,InfoBytes,256,true,true);
                // Vertices is sized from VertexBytes but not seeded from it; VertexBytes serves as
                // the readback destination.
                Vertices=g.RawOutput(scope,VertexBytes.Length);
                Counts=g.UInts(scope,CountBytes);byte[] s=new byte[capacity*8];
                for(int i=0;i<capacity;i++)NativeCompute.Put(s,i*8+4,(uint)i);
                sort=g.Structured(scope,s,8,false,false);}
            catch{Dispose();throw;}
        }
        /// <summary>
        /// Mirrors ModelGeometry.Tick: index-list count to byte 12, ExtractBillboard into Info from
        /// a zero counter, Info count to byte 16, then ConstructBillboard into Vertices.
        /// </summary>
        public void Tick(NativeCompute.Storage indices,NativeCompute.Storage objects,
            NativeCompute.Storage matrices,IntPtr environment)
        {
	        g.Clear();g.Count(Counts.Buffer,12,indices.UAV);
	        g.SRV(0,new[]{indices.SRV,Counts.SRV});g.SRV(3,new[]{objects.SRV,matrices.SRV});
	        g.SRV(12,new[]{d.Elements.SRV});g.Constants(0,new[]{environment});
	        g.Outputs(new[]{Info.UAV},new uint[1]);g.Execute(p.ExtractBillboard,capacity);
	        g.Clear();
	        g.Count(Counts.Buffer,16,Info.UAV);
	        // Unlike the model construct pass, this one binds only Info, Counts and the sort
	        // records, not the objects or matrices.
	        g.SRV(0,new[]{Info.SRV,Counts.SRV,sort.SRV});g.SRV(12,new[]{d.Elements.SRV});
	        g.Constants(0,new[]{environment});
	        g.Outputs(new[]{Vertices.UAV},new[]{uint.MaxValue});
	        g.Execute(p.ConstructBillboard,capacity);g.Clear();
        }
        /// <summary>
        /// Same range check as ModelGeometry.ReadComplete on the Info count at byte 16;
        /// FlightGraph's cached path later reuses this Info and Counts.
        /// </summary>
        public void ReadComplete()
        {
            Count=BitConverter.ToInt32(CountBytes,16);
            if(Count<0||Count>capacity)throw new InvalidOperationException(
                "Source billboard vertex count overflow");
        }
        public void Dispose()
        {
            if(Disposed)return;Disposed=true;if(g!=null)g.Clear();
            if(scope!=null)scope.Dispose();
        }
    }
    /// <summary>
    /// Simulates the four-element effect with three pools of up to 16 slots and publishes leaf data
    /// through View objects whose arrays double as readback destinations. Steps counts every tick,
    /// NativeTicks only ticks actually simulated; the cached path advances Steps alone, and
    /// CatchUpNative replays the missing native ticks without readback.
    /// </summary>
    public sealed class FlightGraph : IDisposable
    {
        public sealed class View
        {
            public int Kind;
            /// <summary>
            /// Slot indices of live particles from the last publication, each in 0..15; replaced by
            /// a new array on each publication, Reset or Read.
            /// </summary>
            public int[] Slots=new int[0];
            public byte[] Particles;
            public byte[] Matrices;
        }
        /// <summary>
        /// Per-element GPU state: Free holds available slot indices, Used and Next alternate
        /// between A and B as input and output live lists of a kinetic pass, and Objects and Matrix
        /// are seeded from the View arrays.
        /// </summary>
        sealed class Pool
        {
            public NativeCompute.Storage Free,A,B,Used,Next,Objects,Matrix;
            public View View;
            public int Count;
            /// <summary>
            /// Readback destination of the Next list: 16 uints, of which the first Count are used.
            /// </summary>
            public byte[] Indices=new byte[64];
        }
        public const int Capacity=16;
        readonly ParticlePrograms programs;
        readonly ParticleDefinition definition;
	        readonly NativeCompute g;
	        readonly NativeCompute.Scope scope;
	        readonly Pool nulls,sprites,models;
        readonly NativeCompute.Storage cpu,empty,childCounter,children,parents,parentFree;
        readonly NativeCompute.Storage groupFree,groupUsed,groups,initialize,counters;
        readonly NativeCompute.Storage cpuParent;
        readonly IntPtr info,shared,system,environment,field,packedStage;
        public readonly BillboardGeometry Geometry;
        public readonly ModelGeometry ModelGeometry;
        /// <summary>
        /// Serializes each element's Raw bytes, each key's Time then Value, and each texture's Raw
        /// bytes, hashes them with SHA-256 and compares the lowercase hex digest with a fixed
        /// value; only an exact match enables the cached tick path.
        /// </summary>
        static bool StaticVisualSource(EffectData source)
        {
            const string DraratixBufferProgramHash=
                "270799a0117254b12ea005509cbc70f4b58d010475127069fe285d120d12cf30";
            using(MemoryStream stream=new MemoryStream())
            {
                // leaveOpen keeps the stream readable after the writer is disposed, and disposing
                // the writer flushes it before ToArray.
                using(BinaryWriter writer=new BinaryWriter(stream,Encoding.UTF8,true))
                {
                    foreach(Element element in source.Elements)writer.Write(element.Raw);
                    foreach(FloatKey key in source.Keys){writer.Write(key.Time);
                        writer.Write(key.Value);}
                    foreach(TextureParameter texture in source.Textures)writer.Write(texture.Raw);
                }
                // BitConverter.ToString yields dash-separated pairs, which are stripped and
                // lowercased to match the constant's form.
                using(SHA256 sha256=SHA256.Create())
                    return BitConverter.ToString(sha256.ComputeHash(stream.ToArray()))
                        .Replace("-","").ToLowerInvariant()==DraratixBufferProgramHash;
            }
        }
        public readonly bool VisualCacheSource;
        public int Steps,GeneratedChildren,SpawnedParticles;
        /// <summary>
        /// Statistics reset by Spawn: PublishedSteps counts ticks whose outputs reached the host
        /// arrays, DeferredSteps ticks without publication, CachedTicks ticks on the cached path,
        /// of which CachedConstructs rebuilt vertices and CachedCameraHits reused them.
        /// </summary>
        public int PublishedSteps,DeferredSteps,CachedTicks,CachedConstructs,CachedCameraHits;
        public int NativeTicks;
        bool deleteRequested;
        public bool EnableVisualCache=true;
	        public bool CaptureParentQA;readonly byte[] cachedEnvironment=new byte[272];
		        /// <summary>
		        /// Holds 384 bytes, the vertex data of two 192-byte entries from the cached build,
		        /// which is dispatched with 2.
		        /// </summary>
		        readonly byte[] cachedVertices=new byte[384];readonly Action completeCached;
		        int previousCameraLength;readonly float[] previousCamera=new float[19];
		        /// <summary>
		        /// cachedSort has the same shape as the geometry sort records; cachedBuffers and
		        /// cachedDestination pair Geometry.Vertices with cachedVertices for the cached
		        /// readback.
		        /// </summary>
		        NativeCompute.Storage cachedSort;IntPtr[] cachedBuffers;byte[][] cachedDestination;
        /// <summary>
        /// Stores the length as well as the values, so a 16-float camera never matches a stored
        /// 19-float one.
        /// </summary>
        void RememberCamera(float[] camera)
        {
            previousCameraLength=camera.Length;
            Array.Copy(camera,previousCamera,camera.Length);
        }
	        /// <summary>
	        /// Reinterprets the float's bits through the overlapping fields of FloatBits.
	        /// </summary>
	        static uint Bits(float value)
	        {
	            FloatBits converted=default(FloatBits);
	            converted.Value=value;
	            return converted.Bits;
	        }
	        /// <summary>
	        /// Compares bit patterns, not float values: NaN matches an identical NaN while 0.0 and
	        /// -0.0 differ. A stored length of 0, set by Spawn, makes any valid camera mismatch.
	        /// </summary>
	        bool SameCamera(float[] camera)
	        {
	            if(previousCameraLength!=camera.Length)return false;
	            for(int i=0;i<camera.Length;i++)
	                if(Bits(camera[i])!=Bits(previousCamera[i]))return false;
	            return true;
	        }
	        /// <summary>
	        /// Completion for the cached path: copies the rebuilt vertex prefix over the start of
	        /// Geometry.VertexBytes and advances Steps but not NativeTicks; the rest of the vertex
	        /// bytes and all counts stay from the last native publication.
	        /// </summary>
	        void CompleteCachedPublication()
	        {
	            PendingReadback=false;
	            Buffer.BlockCopy(cachedVertices,0,Geometry.VertexBytes,0,cachedVertices.Length);
	            PublishedSteps++;Steps++;
	        }
	        /// <summary>
	        /// Replays native ticks with publication off until NativeTicks reaches the current
	        /// Steps. Steps is rewound to NativeTicks first because TickNative reads Steps to
	        /// decide spawning and forced publication, and each replayed tick raises both by one;
	        /// Steps 5 and NativeTicks 2 give three deferred ticks ending at 5 and 5.
	        /// </summary>
	        void CatchUpNative(float[] camera)
	        {
	            int target=Steps;
	            if(NativeTicks>=target)return;
	            // Capture would force publication in TickNative, so it is suspended during replay
	            // and restored even if a tick throws.
	            bool capture=CaptureParentQA;CaptureParentQA=false;
	            Steps=NativeTicks;
	            try
	            {
	                while(NativeTicks<target)TickNative(camera,false,false);
	            }
	            finally{CaptureParentQA=capture;}
	            // Throws if the replay left Steps anywhere but the target.
	            if(Steps!=target)throw new InvalidOperationException(
	                "Source flight native catch-up mismatch");
	        }
        /// <summary>
        /// Public entry for one step. The native path runs when caching is off or not allowed for
        /// this source, capture is on, nothing has been simulated yet, or Delete was called;
        /// otherwise the step is answered from the last native geometry. A pending readback must be
        /// completed first, and a graph with no live particles is left unchanged.
        /// </summary>
        public void Tick(float[] camera,bool publish=true,bool queueReadback=false)
        {
            if(PendingReadback)throw new InvalidOperationException("Original flight publication pending");
	            if(!Alive)return;
	            if(camera.Length!=16&&camera.Length!=19)
	                throw new ArgumentException("Source flight camera");
		            if(!EnableVisualCache||!VisualCacheSource||CaptureParentQA||
		                Steps==0||deleteRequested)
		            {
		                // After Delete the missed native ticks are not replayed; only the current
		                // tick runs natively.
		                if(!deleteRequested)CatchUpNative(camera);
		                TickNative(camera,publish,queueReadback);
		                // A queued readback leaves the stored camera untouched, so the next cached
		                // tick compares against the last camera whose result was complete.
		                if(!PendingReadback)RememberCamera(camera);return;
		            }
	            CachedTicks++;
	            // Unpublished cached ticks do no GPU work; they only advance Steps and are
	            // replayed later by CatchUpNative if the native path is taken.
	            if(!publish){DeferredSteps++;Steps++;return;}
	            // An identical camera leaves the previously built vertices in place, so only the
	            // counters move.
	            if(SameCamera(camera))
	            {
	                CachedCameraHits++;PublishedSteps++;Steps++;return;
	            }
	            // Builds the same environment layout as TickNative in the reused
	            // cachedEnvironment: camera matrix at bytes 0-63, identity blocks at 64 and 128
	            // (1.0 at every 20th byte), three extra camera floats at 192 and four 1.0 values
	            // at 208.
	            g.Clear();Buffer.BlockCopy(camera,0,cachedEnvironment,0,64);
	            for(int plane=64;plane<=128;plane+=64)for(int i=0;i<4;i++)
	                NativeCompute.PutFloat(cachedEnvironment,plane+i*20,1f);
	            for(int i=0;i<4;i++)NativeCompute.PutFloat(cachedEnvironment,208+i*4,1f);
	            // Zeros are written explicitly for a 16-float camera because cachedEnvironment is
	            // reused and could still hold values from an earlier 19-float camera.
	            for(int i=0;i<3;i++)NativeCompute.PutFloat(cachedEnvironment,192+i*4,
	                camera.Length==19?camera[16+i]:0f);
	            g.Update(environment,cachedEnvironment);
	            g.SRV(0,new[]{Geometry.Info.SRV,Geometry.Counts.SRV,cachedSort.SRV});
	            g.SRV(12,new[]{definition.Elements.SRV});g.Constants(0,new[]{environment});
	            g.Outputs(new[]{Geometry.Vertices.UAV},new[]{uint.MaxValue});
	            // Rebuilds billboard vertices from the Info and Counts of the last native
	            // publication, with cachedSort in place of the geometry's own sort records.
	            g.Execute(programs.ConstructBillboard,2);g.Clear();CachedConstructs++;
	            RememberCamera(camera);
	            // When queued, completeCached runs once the batch completes; until then
	            // PendingReadback blocks further ticks.
	            if(queueReadback)
	            {
	                PendingReadback=true;
	                g.ReadPackedQueued(packedStage,cachedBuffers,cachedDestination,
	                    completeCached);return;
	            }
	            g.ReadPacked(packedStage,cachedBuffers,cachedDestination);
	            CompleteCachedPublication();
        }
        public View Sprites{get{return sprites.View;}}
        public View Models{get{return models.View;}}
        /// <summary>
        /// Alive while any pool reports a live particle; these counts change only through Swap,
        /// Reset and Spawn.
        /// </summary>
        public bool Alive{get{return nulls.Count+sprites.Count+models.Count>0;}}
        public int LeafCount{get{return sprites.Count+models.Count;}}
        /// <summary>
        /// Sixteen consecutive uints from start; Indices(4096) holds 4096 through 4111.
        /// </summary>
        static byte[] Indices(uint start)
        {
            byte[] a=new byte[64];
            for(int i=0;i<Capacity;i++)NativeCompute.Put(a,i*4,start+(uint)i);
            return a;
        }
        /// <summary>
        /// A 96-byte parent record: the first 64 bytes form a 4x4 identity (1.0 at float indices 0,
        /// 5, 10 and 15) and float 17, at byte 68, is also 1.0; Delete additionally sets the uint
        /// at byte 84.
        /// </summary>
        static byte[] Parent()
        {
            byte[] a=new byte[96];
            for(int i=0;i<4;i++)NativeCompute.PutFloat(a,i*20,1);
	            NativeCompute.PutFloat(a,68,1);return a;
	        }
	        /// <summary>
	        /// Readback destination for the parents buffer, 16 records of 96 bytes, filled only on
	        /// ticks with CaptureParentQA set.
	        /// </summary>
	        public byte[] ParentBytes=new byte[1536];
        /// <summary>
        /// Creates one pool: the free list starts with all slots 0..15, both live lists start
        /// zeroed, and Objects and Matrix are seeded from the new View arrays; kind is stored only
        /// on the View.
        /// </summary>
        Pool Create(int stride,int kind)
        {
            Pool pool=new Pool{View=new View{Kind=kind,Particles=new byte[Capacity*stride],
                Matrices=new byte[Capacity*64]}};
            pool.Free=g.Structured(scope,Indices(0),4,true,true);
            pool.A=g.Structured(scope,new byte[64],4,true,true);
            pool.B=g.Structured(scope,new byte[64],4,true,true);
            pool.Used=pool.A;pool.Next=pool.B;
            pool.Objects=g.Structured(scope,pool.View.Particles,stride,true,false);
            pool.Matrix=g.Structured(scope,pool.View.Matrices,64,true,false);
            return pool;
        }
        /// <summary>
        /// Accepts only the one topology this code drives and allocates all GPU state in scope. The
        /// checks run before scope exists, so a rejected definition allocates nothing; an
        /// allocation failure disposes whatever was built and rethrows.
        /// </summary>
        public FlightGraph(ParticlePrograms p,ParticleDefinition d)
        {
            programs=p;definition=d;g=p.GPU;completeReadback=CompletePublication;
            completeCached=CompleteCachedPublication;
            VisualCacheSource=StaticVisualSource(d.Source);
            Element[] e=d.Source.Elements;
            // Element 0 must be a root of kind 6 with three children, element 1 kind 3 with one
            // specific mesh hash, elements 2 and 3 kind 1.
            if(e.Length!=4||e[0].Kind!=6||e[0].Parent!=-1||e[0].Children.Length!=3||
                e[1].Kind!=3||e[1].MeshHash!=3422290885u||e[2].Kind!=1||e[3].Kind!=1)
                throw new ArgumentException("Original flight graph topology");
            // By operator precedence this throws if bit 0 of ActionFlags is clear, if a non-root
            // element's Parent is not 0, or if any element, the root included, has a nonzero
            // EmitDelay.
            for(int i=0;i<4;i++)if((e[i].ActionFlags&1)==0||(i>0&&e[i].Parent!=0||e[i].EmitDelay!=0))
                throw new ArgumentException("Original persistent flight flags");
            scope=g.NewScope();
	        try
	        {
	            byte[] sequence=new byte[128];
	            for(int i=0;i<Capacity;i++)NativeCompute.Put(sequence,i*8+4,(uint)i);
	            cachedSort=g.Structured(scope,sequence,8,false,false);
	            // Pool strides: 368-byte records for nulls and 640-byte records for sprites and
	            // models.
	            nulls=Create(368,6);sprites=Create(640,1);models=Create(640,3);
            Geometry=new BillboardGeometry(p,d,Capacity);
            ModelGeometry=new ModelGeometry(p,d,Capacity);
            // The cached path reads back only Geometry.Vertices, into cachedVertices.
            cachedBuffers=new[]{Geometry.Vertices.Buffer};
            cachedDestination=new[]{cachedVertices};
            byte[] init=new byte[64];
            NativeCompute.Put(init,16,1);
            NativeCompute.Put(init,20,0);NativeCompute.Put(init,32,6);
            NativeCompute.Put(init,36,uint.MaxValue);NativeCompute.Put(init,44,12345);
            NativeCompute.Put(init,48,uint.MaxValue);
	            cpu=g.Structured(scope,init,64,false,false);
	            empty=g.UInts(scope,new byte[32]);childCounter=g.UInts(scope,new byte[32]);
	            children=g.Structured(scope,new byte[Capacity*64],64,true,true);
	            parents=g.Structured(scope,new byte[Capacity*96],96,true,false);
	            parentFree=g.Structured(scope,Indices(4096),4,true,true);
	            groupFree=g.Structured(scope,Indices(0),4,true,true);
	            groupUsed=g.Structured(scope,new byte[64],4,true,true);
	            groups=g.Structured(scope,new byte[Capacity*96],96,true,false);
	            initialize=g.Structured(scope,new byte[64],4,true,true);
	            counters=g.UInts(scope,new byte[32]);cpuParent=g.Structured(scope,Parent(),96,false,false);
	            info=g.Buffer(scope,new byte[16],4,0,0,0);
	            shared=g.Buffer(scope,new byte[16],4,0,0,0);
	            system=g.Buffer(scope,NativeCompute.Words(1,1,1,0,345,0,0,0),4,0,0,0);
	            environment=g.Buffer(scope,new byte[272],4,0,0,0);
	            field=g.Buffer(scope,new byte[368],4,0,0,0);
	            // The staging size equals the sum of every readback destination in capture mode:
	            // 32 counter bytes, 2 x (10240 + 1024 + 64) for the leaf pools, 32 + 4096 + 3072
	            // for billboards, 32 + 1024 + 2304 for models and 1536 parent bytes, 34784 in all.
	            packedStage=g.Buffer(scope,new byte[34784],0,3,131072,0);
	        }
	        catch{Dispose();throw;}
	        }
        /// <summary>
        /// Bindings shared by every dispatch: definition data from slot 12 (cpuParent lands at 14),
        /// the sampler at 7, and the shared and system constants at 11 and 12.
        /// </summary>
        void Common()
        {
            g.SRV(12,new[]{definition.Elements.SRV,definition.Curves,cpuParent.SRV,
                definition.Textures.SRV,definition.MeshEmitter.SRV});
            g.Sampler(7,new[]{programs.Sampler});g.Constants(11,new[]{shared,system});
        }
        /// <summary>
        /// Refills the free list with 0..15, zeroes Objects, and sets Count to 0 with Used back to
        /// A and Next to B; the Matrix buffer and the A and B contents are not rewritten.
        /// </summary>
        void Reset(Pool p)
        {
            g.Update(p.Free.Buffer,Indices(0));
            g.Update(p.Objects.Buffer,new byte[p.View.Particles.Length]);
            p.Count=0;p.Used=p.A;p.Next=p.B;p.View.Slots=new int[0];
        }
        /// <summary>
        /// True from a queued publication until its completion callback runs; Tick, Spawn, Delete
        /// and Dispose wait or throw while it is set.
        /// </summary>
        public bool PendingReadback{get;private set;}
        readonly Action completeReadback;readonly byte[] counterBytes=new byte[32];
	        /// <summary>
	        /// Forces the queued batch to complete; if the callback did not clear PendingReadback,
	        /// the publication counts as failed.
	        /// </summary>
	        void EnsurePublished()
	        {
	            if(!PendingReadback)return;g.CompleteReadbackBatch();
	            if(PendingReadback)throw new InvalidOperationException(
	                "Original flight publication failed");
	        }
        /// <summary>
        /// Applies a finished native readback. Each count from counterBytes is checked to 0..16;
        /// Swap must precede Read because Read uses the new Count to decide how many entries of
        /// Indices to take.
        /// </summary>
        void CompletePublication()
        {
            PendingReadback=false;
            Geometry.ReadComplete();ModelGeometry.ReadComplete();
            // Counter slots: 8 nulls, 12 sprites and 16 models from the kinetic passes, 20
            // generated children, 24 and 28 the leaf spawn counts.
            Swap(nulls,Count(8));Swap(sprites,Count(12));Swap(models,Count(16));
            GeneratedChildren+=Count(20);SpawnedParticles+=Count(24)+Count(28);
            Read(sprites);Read(models);PublishedSteps++;Steps++;NativeTicks++;
        }
        /// <summary>
        /// buffers and destination are paired by position; the synchronous path applies the result
        /// at once, the queued one through completeReadback.
        /// </summary>
        void Publish(bool queued,IntPtr[] buffers,byte[][] destination)
        {
            if(queued)
            {
                PendingReadback=true;
                g.ReadPackedQueued(packedStage,buffers,destination,completeReadback);
                return;
            }
            g.ReadPacked(packedStage,buffers,destination);CompletePublication();
        }
        /// <summary>
        /// Restarts the effect from one null particle: waits for any queued publication, resets all
        /// pools and shared lists, seeds the shared constants with seed and runs SpawnNull with one
        /// group. nulls.Count is set to 1 directly, not read back, and Steps and all statistics
        /// return to 0 so the next Tick runs natively and spawns leaves.
        /// </summary>
        public void Spawn(uint seed)
        {
            EnsurePublished();
            if(Disposed)throw new ObjectDisposedException("Source flight graph");
            g.Clear();Reset(nulls);Reset(sprites);Reset(models);
            g.Update(parentFree.Buffer,Indices(4096));g.Update(groupFree.Buffer,Indices(0));
            g.Update(parents.Buffer,new byte[Capacity*96]);g.Update(groups.Buffer,
                new byte[Capacity*96]);
            g.Update(cpuParent.Buffer,Parent());
            g.Update(counters.Buffer,new byte[32]);g.Update(childCounter.Buffer,
                new byte[32]);
            g.Update(shared,NativeCompute.Words(seed,1065353216,0,1065353216));
            g.Update(info,NativeCompute.Words(1,6,0,0));
            g.SRV(0,new[]{cpu.SRV,children.SRV,empty.SRV});Common();
            g.Constants(0,new[]{info});
            // The free-list counters start at 16 (0x10) and nulls.Used at 0.
            g.Outputs(new[]{nulls.Free.UAV,nulls.Used.UAV,nulls.Objects.UAV,parentFree.UAV,
                IntPtr.Zero,IntPtr.Zero,parents.UAV},
                new uint[]{0x10,0,0,0x10,0,0,0});
            g.Execute(programs.SpawnNull,1);g.Clear();
            nulls.Count=1;
            Steps=GeneratedChildren=SpawnedParticles=PublishedSteps=DeferredSteps=CachedTicks=
                CachedConstructs=CachedCameraHits=NativeTicks=0;
	            deleteRequested=false;
	            // Clearing the stored camera forces the first cached tick after a respawn to
	            // rebuild vertices.
	            previousCameraLength=0;
	        }
        /// <summary>
        /// Spawns and initializes one leaf pool; its only call is on step 0, so Free and Used start
        /// at 16 and 0, and the group lists are reset only for the first pool, so the models pass
        /// continues the sprite pass's group lists. Init1 to Init3 then run in order over Objects.
        /// </summary>
        void SpawnLeaves(Pool p,int kind,uint initCountOffset,bool first)
        {
            g.Update(info,NativeCompute.Words(0,(uint)kind,0,0));
            g.SRV(0,new[]{empty.SRV,cpu.SRV,cpu.SRV,children.SRV,childCounter.SRV});Common();
            g.Constants(0,new[]{info});
            g.Outputs(new[]{p.Free.UAV,p.Used.UAV,p.Objects.UAV,groupFree.UAV,groupUsed.UAV,
                groups.UAV,parents.UAV,initialize.UAV},
                new uint[]{Steps==0?(uint)Capacity:uint.MaxValue,Steps==0?0u:uint.MaxValue,
                    uint.MaxValue,Steps==0&&first?(uint)Capacity:uint.MaxValue,
                    Steps==0&&first?0u:uint.MaxValue,uint.MaxValue,uint.MaxValue,0});
            g.Execute(programs.Spawn,Capacity);g.Clear();
            // Counter slot 0 and the pool's own slot (24 or 28) both receive the initialize count,
            // which the Init passes read.
            g.Count(counters.Buffer,0,initialize.UAV);
            g.Count(counters.Buffer,initCountOffset,initialize.UAV);
            g.SRV(0,new[]{counters.SRV,initialize.SRV});Common();
            g.Outputs(new[]{p.Objects.UAV},new[]{uint.MaxValue});
            g.Execute(programs.Init1,Capacity);g.Execute(programs.Init2,Capacity);
            g.Execute(programs.Init3,Capacity);g.Clear();
        }
        /// <summary>
        /// Advances one leaf pool: copies its live count into slot 4 as the pass's input size, runs
        /// shader from Used into Next with Next's counter at 0, then stores the new live count at
        /// offset (12 sprites, 16 models).
        /// </summary>
        void Kinetic(Pool p,IntPtr shader,uint offset)
        {
            g.Count(counters.Buffer,4,p.Used.UAV);
            g.SRV(0,new[]{p.Used.SRV,counters.SRV});Common();
            g.Constants(0,new[]{environment});g.Constants(13,new[]{field});
            g.Outputs(new[]{p.Objects.UAV,p.Matrix.UAV,p.Free.UAV,p.Next.UAV,groups.UAV,IntPtr.Zero,parents.UAV},
                new uint[]{uint.MaxValue,uint.MaxValue,uint.MaxValue,0,uint.MaxValue,0,uint.MaxValue});
            g.Execute(shader,Capacity);g.Clear();g.Count(counters.Buffer,offset,p.Next.UAV);
        }
        /// <summary>
        /// Reads one int from the last readback; offset 12, for example, yields the sprite count.
        /// Values outside 0..16 throw.
        /// </summary>
        int Count(int offset)
        {
            int c=BitConverter.ToInt32(counterBytes,offset);
            if(c<0||c>Capacity)throw new InvalidOperationException("Source flight counter overflow");
            return c;
        }
        /// <summary>
        /// Makes the freshly written list current and the old one the next output target.
        /// </summary>
        void Swap(Pool p,int count)
        {
            p.Count=count;NativeCompute.Storage old=p.Used;p.Used=p.Next;p.Next=old;
        }
        /// <summary>
        /// Copies the first Count uints of the pool's readback Indices into Slots, checking each is
        /// a slot in 0..15.
        /// </summary>
        void Read(Pool p)
        {
            if(p.Count==0){p.View.Slots=new int[0];return;}
            p.View.Slots=new int[p.Count];
            for(int i=0;i<p.Count;i++)
            {
                int index=BitConverter.ToInt32(p.Indices,i*4);
                if(index<0||index>=Capacity)throw new InvalidOperationException("Source flight index overflow");
                p.View.Slots[i]=index;
            }
        }
	        /// <summary>
	        /// Runs one simulated step: the null pass writes children, leaf pools spawn on step 0,
	        /// both leaf kinetic passes run, and when publishing both geometry stages build and
	        /// everything is read back. Step 0 and capture ticks are published and not queued.
	        /// </summary>
	        void TickNative(float[] camera,bool publish=true,bool queueReadback=false)
	        {
	            if(PendingReadback)throw new InvalidOperationException(
	                "Original flight publication pending");
	            if(!Alive)return;
	            queueReadback=queueReadback&&Steps>0&&!CaptureParentQA;
	            publish=publish||Steps==0||CaptureParentQA;
	            if(camera.Length!=16&&camera.Length!=19)throw new ArgumentException("Source flight camera");
	            g.Clear();
	            // A new 272-byte block each tick, so for a 16-float camera bytes 192-203 stay
	            // zero.
	            byte[] env=new byte[272];Buffer.BlockCopy(camera,0,env,0,64);
	            for(int plane=64;plane<=128;plane+=64)for(int i=0;i<4;i++)
	                NativeCompute.PutFloat(env,plane+i*20,1);
	            for(int i=0;i<4;i++)NativeCompute.PutFloat(env,208+i*4,1);
	            if(camera.Length==19)for(int i=0;i<3;i++)NativeCompute.PutFloat(env,192+i*4,camera[16+i]);
	            // Slot 4 carries the nulls' live count as the input size of KineticNull.
	            g.Update(environment,env);g.Count(counters.Buffer,4,nulls.Used.UAV);
	            g.SRV(0,new[]{nulls.Used.SRV,counters.SRV});Common();
	            g.Constants(0,new[]{environment});g.Constants(13,new[]{field});
	            g.Outputs(new[]{nulls.Objects.UAV,nulls.Matrix.UAV,children.UAV,nulls.Free.UAV,nulls.Next.UAV,IntPtr.Zero,parents.UAV},
	                new uint[]{uint.MaxValue,uint.MaxValue,0,uint.MaxValue,0,0,uint.MaxValue});
	            g.Execute(programs.KineticNull,Capacity);g.Clear();
            g.Count(counters.Buffer,8,nulls.Next.UAV);
            // The children count goes to childCounter for SpawnLeaves and to slot 20 for
            // GeneratedChildren.
            g.Count(childCounter.Buffer,0,children.UAV);g.Count(counters.Buffer,20,children.UAV);
            // Leaves spawn only on step 0; later steps copy the children count into slots 24 and
            // 28 instead, so it is added twice to SpawnedParticles.
            if(Steps==0){SpawnLeaves(sprites,1,24,true);SpawnLeaves(models,3,28,false);}
            else{g.Count(counters.Buffer,24,children.UAV);g.Count(counters.Buffer,28,children.UAV);}
            Kinetic(sprites,programs.Billboard,12);Kinetic(models,programs.Model,16);
            if(publish)
            {
                // The geometry stages read the pools' Next lists, this step's kinetic output,
                // before the completion's Swap makes them current.
                Geometry.Tick(sprites.Next,sprites.Objects,sprites.Matrix,environment);
                ModelGeometry.Tick(models.Next,models.Objects,models.Matrix,environment);
                // Capture mode adds the parents buffer and ParentBytes as a fourteenth pair; the
                // two arrays must stay in the same order.
                Publish(queueReadback,
                    CaptureParentQA?new[]{counters.Buffer,sprites.Objects.Buffer,sprites.Matrix.Buffer,
                        sprites.Next.Buffer,models.Objects.Buffer,models.Matrix.Buffer,
                        models.Next.Buffer,Geometry.Counts.Buffer,Geometry.Info.Buffer,
                        Geometry.Vertices.Buffer,ModelGeometry.Counts.Buffer,
                        ModelGeometry.Info.Buffer,ModelGeometry.Instances.Buffer,
                        parents.Buffer}:
                    new[]{counters.Buffer,sprites.Objects.Buffer,sprites.Matrix.Buffer,
                        sprites.Next.Buffer,models.Objects.Buffer,models.Matrix.Buffer,
                        models.Next.Buffer,Geometry.Counts.Buffer,Geometry.Info.Buffer,
                        Geometry.Vertices.Buffer,ModelGeometry.Counts.Buffer,
                        ModelGeometry.Info.Buffer,ModelGeometry.Instances.Buffer},
                    CaptureParentQA?new[]{counterBytes,sprites.View.Particles,
                        sprites.View.Matrices,sprites.Indices,models.View.Particles,
                        models.View.Matrices,models.Indices,Geometry.CountBytes,
                        Geometry.InfoBytes,Geometry.VertexBytes,ModelGeometry.CountBytes,
                        ModelGeometry.InfoBytes,ModelGeometry.InstanceBytes,
                        ParentBytes}:
                    new[]{counterBytes,sprites.View.Particles,sprites.View.Matrices,
                        sprites.Indices,models.View.Particles,models.View.Matrices,
                        models.Indices,Geometry.CountBytes,Geometry.InfoBytes,
                        Geometry.VertexBytes,ModelGeometry.CountBytes,ModelGeometry.InfoBytes,
                        ModelGeometry.InstanceBytes});
            }
            else {Swap(nulls,nulls.Count);Swap(sprites,sprites.Count);
                // Without publication the lists are still swapped so the next step consumes this
                // step's output, while counts and slots keep their last published values.
                Swap(models,models.Count);DeferredSteps++;Steps++;NativeTicks++;}
        }
	        /// <summary>
	        /// Marks the graph for deletion by setting the uint at byte 84 of the parent record
	        /// every dispatch sees through Common; later ticks run natively without replaying
	        /// deferred steps.
	        /// </summary>
	        public void Delete()
	        {
	            EnsurePublished();deleteRequested=true;
	            g.Clear();byte[] p=Parent();NativeCompute.Put(p,84,1);g.Update(cpuParent.Buffer,p);
	        }
        /// <summary>
        /// Overlapping float and uint at offset 0 give the raw bits SameCamera compares.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct FloatBits{[FieldOffset(0)]public float Value;[FieldOffset(0)]public uint Bits;}
        public bool Disposed;
        /// <summary>
        /// Waits for a pending publication but releases resources in finally even if that wait
        /// throws; the geometry stages are disposed before scope.
        /// </summary>
        public void Dispose()
        {
            if(Disposed)return;try{EnsurePublished();}finally{Disposed=true;PendingReadback=false;
            if(g!=null)g.Clear();if(Geometry!=null)Geometry.Dispose();
            if(ModelGeometry!=null)ModelGeometry.Dispose();
                if(scope!=null)scope.Dispose();}
        }
    }
}
