/*
 * Creates a Direct3D 11 device and immediate context through d3d11.dll and calls their COM methods
 * by reading function pointers from vtable slots, then uses them to build GPU buffers, views,
 * textures, samplers and compute shaders for particle effects. NativeCompute owns the device, and
 * each Scope records the native handles created through it and releases them together.
 * ParticlePrograms unpacks a compressed shader registry and compiles a fixed set of kernels up
 * front, compiling others on request. ParticleDefinition turns parsed effect data into 880-byte
 * element records, a shared curve texture and lookup tables in its own scope. Scopes must be
 * disposed before the device that created them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EvsaVel.OriginalEffects
{
    public sealed class NativeCompute : IDisposable
    {
        /// <summary>
        /// Counts devices that finished construction and are not yet disposed, across all
        /// instances; only instances with counted set change it.
        /// </summary>
        public static int LiveDevices;

        /// <summary>
        /// Managed signatures for native methods; each one is bound to a function pointer read from
        /// a vtable, and the first argument is always the interface pointer itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void VoidFn(IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseFn(IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ShaderFn(IntPtr p, IntPtr bytes, UIntPtr size, IntPtr linkage, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void BindFn(
            IntPtr p, uint start, uint count,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr[] views);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OutFn(
            IntPtr p, uint start, uint count,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] IntPtr[] views,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] uint[] counts);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void SetShaderFn(IntPtr p, IntPtr shader, IntPtr classes, uint count);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void DispatchFn(IntPtr p, uint x, uint y, uint z);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CopyFn(IntPtr p, IntPtr to, IntPtr from);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CopyCountFn(IntPtr p, IntPtr to, uint offset, IntPtr from);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CopyRegionFn(
            IntPtr p, IntPtr to, uint sub, uint x, uint y, uint z,
            IntPtr from, uint sourceSub, IntPtr box);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int MapFn(IntPtr p, IntPtr resource, uint sub, uint type, uint flags, out Mapped data);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void UnmapFn(IntPtr p, IntPtr resource, uint sub);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void UpdateFn(IntPtr p, IntPtr resource, uint sub, IntPtr box, IntPtr data, uint row, uint depth);
        /// <summary>
        /// Receives the mapped pointer and pitches from a map call; Read and ReadPacked use only
        /// Data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Mapped
        {
            public IntPtr Data;
            public uint Pitch;
            public uint Depth;
        }
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int BufferFn(IntPtr p, ref BufferDesc d, ref InitialData data, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ViewFn(IntPtr p, IntPtr resource, IntPtr desc, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int TextureFn(IntPtr p, IntPtr desc, ref InitialData data, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DescFn(IntPtr p, IntPtr desc, out IntPtr result);

        /// <summary>
        /// Called only by the constructor, which asks for a single feature level and then checks
        /// the level that comes back.
        /// </summary>
        [DllImport("d3d11.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int D3D11CreateDevice(
            IntPtr adapter,
            uint driver,
            IntPtr software,
            uint flags,
            uint[] levels,
            uint count,
            uint sdk,
            out IntPtr device,
            out uint actual,
            out IntPtr context);

        private IntPtr device;
        private IntPtr context;
        /// <summary>
        /// Caches context-method delegates under the delegate type name plus the slot, so each
        /// context entry is read from the vtable once; device calls are not cached.
        /// </summary>
        private readonly Dictionary<string, Delegate> calls = new Dictionary<string, Delegate>();
        /// <summary>
        /// Set only after the device passes every check, so Dispose decrements LiveDevices just for
        /// devices that were counted.
        /// </summary>
        private bool counted;

        public bool Disposed { get; private set; }
        public uint FeatureLevel { get; private set; }

        public NativeCompute()
        {
            uint level;
            var hr = D3D11CreateDevice(
                IntPtr.Zero, 1u, IntPtr.Zero, 0u, new uint[] { 0xb000u },
                1u, 7u, out device, out level, out context);
            // Dispose releases any device or context already returned before Check throws, so a
            // failed create leaves no native references behind.
            if (hr < 0) { Dispose(); Check(hr, "Private D3D11CreateDevice"); }
            FeatureLevel = level;
            // Any level other than the one requested is rejected, and the device is released
            // before the exception is thrown.
            if (level != 0xb000u)
            {
                Dispose();
                throw new InvalidOperationException("Original effect shaders require D3D11 feature11");
            }
            counted = true;
            LiveDevices++;
        }

        /// <summary>
        /// Reads the vtable pointer stored at the start of the object, then the entry at slot times
        /// the pointer size; for example, slot 2 on a 64-bit process reads offset 16. Slot 2 is
        /// Release in the IUnknown layout.
        /// </summary>
        private static T Fn<T>(IntPtr p, int slot) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(p), slot * IntPtr.Size), typeof(T)) as T;
        }

        private T Call<T>(int slot) where T : class
        {
            // The type name is part of the key so that one slot index used with two different
            // delegate types gets two separate cache entries.
            var key = typeof(T).Name + slot;
            Delegate found;
            if (!calls.TryGetValue(key, out found))
            {
                found = Fn<T>(context, slot) as Delegate;
                calls.Add(key, found);
            }
            return found as T;
        }

        /// <summary>
        /// A negative HRESULT signals failure; the message shows it as eight hex digits, so -1
        /// appears as FFFFFFFF.
        /// </summary>
        private static void Check(int hr, string op)
        {
            if (hr < 0) throw new InvalidOperationException(op + " HRESULT=0x" + hr.ToString("X8"));
        }

        public Scope NewScope()
        {
            if (Disposed) throw new ObjectDisposedException("Original effect device");
            return new Scope(this);
        }

        /// <summary>
        /// Groups native handles so they can be released together; it adjusts the host's LiveScopes
        /// and LiveHandles counters, which go back down on Dispose.
        /// </summary>
        public sealed class Scope : IDisposable
        {
            internal NativeCompute Host;
            private readonly List<IntPtr> owned = new List<IntPtr>();
            public bool Disposed { get; private set; }

            internal Scope(NativeCompute h)
            {
                Host = h;
                Host.LiveScopes++;
            }

            /// <summary>
            /// A zero pointer throws before anything is recorded, so the counters only count real
            /// handles.
            /// </summary>
            internal IntPtr Own(IntPtr p)
            {
                if (p == IntPtr.Zero) throw new InvalidOperationException("Null original effect resource");
                owned.Add(p);
                Host.LiveHandles++;
                return p;
            }

            public void Dispose()
            {
                if (Disposed) return;
                Disposed = true;
                // Releases handles in reverse order, so views are released before the buffers or
                // textures they were created from, and the Dispose flag makes a second call do
                // nothing.
                for (var i = owned.Count - 1; i >= 0; i--)
                    Fn<ReleaseFn>(owned[i], 2)(owned[i]);
                Host.LiveHandles -= owned.Count;
                Host.LiveScopes--;
                owned.Clear();
            }
        }
        public int LiveScopes;
        public int LiveHandles;

        /// <summary>
        /// The caller must free the returned handle; every caller in this class frees it in a
        /// finally block.
        /// </summary>
        private static IntPtr Pin(byte[] bytes, out GCHandle h)
        {
            h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            return h.AddrOfPinnedObject();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BufferDesc
        {
            public uint Size, Usage, Bind, CPU, Misc, Stride;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct InitialData
        {
            public IntPtr Data;
            public uint Pitch;
            public uint Slice;
        }

        /// <summary>
        /// Creates a buffer filled from bytes and hands it to the scope. A nonzero stride also sets
        /// Misc flag 0x40 and records the stride.
        /// </summary>
        public IntPtr Buffer(Scope s, byte[] bytes, uint bind = 0, uint usage = 0, uint cpu = 0, uint stride = 0)
        {
            // Rejects empty arrays and lengths that are not a multiple of 4; for example, 6 bytes
            // throws while 8 bytes is accepted.
            if (bytes.Length == 0 || bytes.Length % 4 != 0) throw new ArgumentException("D3D buffer alignment");
            var d = new BufferDesc {
                Size = (uint)bytes.Length, Usage = usage, Bind = bind, CPU = cpu,
                Misc = stride > 0 ? 0x40u : 0u, Stride = stride };
            GCHandle h;
            // The array stays pinned only while the create call runs; the finally block unpins it
            // whether the call succeeds or throws.
            var data = new InitialData { Data = Pin(bytes, out h) };
            try
            {
                IntPtr r;
                Check(Fn<BufferFn>(device, 3)(device, ref d, ref data, out r), "CreateBuffer");
                return s.Own(r);
            }
            finally { h.Free(); }
        }

        /// <summary>
        /// A null description passes a zero pointer to the create call, and only a non-null
        /// description is pinned, which is why the finally block checks IsAllocated.
        /// </summary>
        private IntPtr View(Scope s, IntPtr buffer, byte[] desc, int slot)
        {
            GCHandle h = default(GCHandle);
            try
            {
                var p = desc == null ? IntPtr.Zero : Pin(desc, out h);
                IntPtr r;
                Check(Fn<ViewFn>(device, slot)(device, buffer, p, out r), "Create effect view");
                return s.Own(r);
            }
            finally { if (h.IsAllocated) h.Free(); }
        }

        public sealed class Storage
        {
            public IntPtr Buffer, SRV, UAV;
            public int Bytes, Stride;
        }

        /// <summary>
        /// The SRV is always created with no description. The UAV description sets its element
        /// count to bytes.Length / stride, so 2640 bytes with an 880-byte stride gives 3 elements,
        /// and its last word is 2 when append is set and 0 otherwise.
        /// </summary>
        public Storage Structured(Scope s, byte[] bytes, int stride, bool uav = false, bool append = false)
        {
            const uint raw = 8, unordered = 0x80;
            var b = Buffer(s, bytes, raw | (uav ? unordered : 0u), 0u, 0u, (uint)stride);
            return new Storage {
                Buffer = b, SRV = View(s, b, null, 7),
                UAV = uav ? View(s, b, Words(0u, 1u, 0u, (uint)(bytes.Length / stride), append ? 2u : 0u), 8) : IntPtr.Zero,
                Bytes = bytes.Length, Stride = stride };
        }

        public Storage UInts(Scope s, byte[] bytes)
        {
            // Uses bind value 8 with no stride, and the view description covers bytes.Length / 4
            // words; for example, 64 bytes gives a 16-element view.
            var b = Buffer(s, bytes, 8u);
            return new Storage {
                Buffer = b, SRV = View(s, b, Words(42u, 1u, 0u, (uint)bytes.Length / 4u, 0u, 0u), 7),
                Bytes = bytes.Length, Stride = 4 };
        }

        /// <summary>
        /// Builds its own description instead of calling Buffer, so size is not checked for
        /// alignment here; the zero-filled initial data makes the buffer start empty.
        /// </summary>
        public Storage RawOutput(Scope s, int size)
        {
            const uint vertex = 0x80, raw = 32;
            var d = new BufferDesc { Size = (uint)size, Bind = vertex, Misc = raw };
            var bytes = new byte[size];
            GCHandle h;
            var data = new InitialData { Data = Pin(bytes, out h) };
            try
            {
                IntPtr b;
                Check(Fn<BufferFn>(device, 3)(device, ref d, ref data, out b), "Source raw vertex buffer");
                s.Own(b);
                return new Storage { Buffer = b, UAV = View(s, b, Words(39u, 1u, 0u, (uint)size / 4u, 1u), 8), Bytes = size };
            }
            finally { h.Free(); }
        }

        public IntPtr Shader(Scope s, byte[] bytes)
        {
            // Checks the first four bytes against the DXBC magic before anything is pinned, so
            // short or foreign data never reaches the driver.
            if (bytes.Length < 4 || BitConverter.ToUInt32(bytes, 0) != 0x43425844u)
                throw new System.IO.InvalidDataException("Original DXBC magic");
            GCHandle h;
            var ptr = Pin(bytes, out h);
            try
            {
                IntPtr r;
                Check(Fn<ShaderFn>(device, 18)(device, ptr, (UIntPtr)(uint)bytes.Length, IntPtr.Zero, out r), "Original compute shader");
                return s.Own(r);
            }
            finally { h.Free(); }
        }

        /// <summary>
        /// Slot indices passed to Fn or Call; the table each one indexes depends on whether the
        /// call site passes the device or the context.
        /// </summary>
        private const int CreateView = 7;
        private const int FloatTex = 5;
        private const int LinearSampler = 23;
        private const int VsConstants = 67;
        private const int VsSamplers = 70;
        private const int VsSet = 71;
        private const int UavClasses = 68;
        private const int UavSet = 69;
        private const int Dispatch = 41;
        private const int CopyRegion = 46;
        private const int Copy = 47;
        private const int UpdateResource = 48;
        private const int CopyCount = 49;
        private const int Map = 14;
        private const int Unmap = 15;
        private const int ClearState = 110;
        private const uint ReadPermission = 1u;

        public IntPtr FloatTexture(Scope s, float[] pixels)
        {
            // Needs exactly 262144 floats. With a row pitch of 64 bytes, each row holds 16 floats,
            // one curve raster, and 16384 rows of 16 fill the whole array.
            if (pixels.Length != 256 * 256 * 4) throw new ArgumentException("Native curve texture dimensions");
            var bytes = new byte[pixels.Length * 4];
            System.Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
            GCHandle d, h;
            // Both the description and the pixel copy stay pinned until the finally block; the
            // texture is owned first so the view created from it is released before it.
            var desc = Pin(Words(16, 16384, 1, 1, 41, 1, 0, 0, 8, 0, 0), out d);
            var data = new InitialData { Data = Pin(bytes, out h), Pitch = 64, Slice = (uint)bytes.Length };
            try
            {
                IntPtr t;
                Check(Fn<TextureFn>(device, FloatTex)(device, desc, ref data, out t), "Native16x16384 curves");
                s.Own(t);
                return View(s, t, null, CreateView);
            }
            finally { h.Free(); d.Free(); }
        }

        /// <summary>
        /// Fills the first 28 bytes of a 52-byte description from seven words and puts
        /// float.MaxValue at offset 48; every other byte stays zero.
        /// </summary>
        public IntPtr LinearClamp(Scope s)
        {
            var bytes = new byte[52];
            System.Buffer.BlockCopy(Words(21, 3, 3, 3, 0, 1, 1), 0, bytes, 0, 28);
            PutFloat(bytes, 48, 3.4028235E+38f);
            GCHandle h;
            var p = Pin(bytes, out h);
            try
            {
                IntPtr r;
                Check(Fn<DescFn>(device, LinearSampler)(device, p, out r), "Native linear-clamp sampler");
                return s.Own(r);
            }
            finally { h.Free(); }
        }

        /// <summary>
        /// Each binder passes p.Length pointers starting at start through the cached context entry
        /// for its slot; with params, an empty call binds zero entries.
        /// </summary>
        public void SRV(uint start, params IntPtr[] p) { Call<BindFn>(VsConstants)(context, start, (uint)p.Length, p); }
        public void Constants(uint start, params IntPtr[] p) { Call<BindFn>(VsSet)(context, start, (uint)p.Length, p); }
        public void Sampler(uint start, params IntPtr[] p) { Call<BindFn>(VsSamplers)(context, start, (uint)p.Length, p); }
        /// <summary>
        /// Views and initial counts are paired by index, so the two arrays must have the same
        /// length.
        /// </summary>
        public void Outputs(IntPtr[] p, uint[] counts)
        {
            if (p.Length != counts.Length) throw new ArgumentException("Native UAV counts");
            Call<OutFn>(UavClasses)(context, 0, (uint)p.Length, p, counts);
        }
        /// <summary>
        /// Launches one group per 64 items, rounding up; for example, count 100 gives (100 + 63) /
        /// 64 = 2 groups. A count of zero or less only sets the shader.
        /// </summary>
        public void Execute(IntPtr shader, int count)
        {
            Call<SetShaderFn>(UavSet)(context, shader, IntPtr.Zero, 0);
            if (count > 0) Call<DispatchFn>(Dispatch)(context, (uint)(count + 63) / 64u, 1, 1);
        }
        /// <summary>
        /// Same as Execute, but the caller gives the group count directly.
        /// </summary>
        public void ExecuteGroups(IntPtr shader, int groups)
        {
            Call<SetShaderFn>(UavSet)(context, shader, IntPtr.Zero, 0);
            if (groups > 0) Call<DispatchFn>(Dispatch)(context, (uint)groups, 1, 1);
        }
        public void Clear()
        {
            // Does nothing after Dispose, because the context pointer has been released and set to
            // zero by then.
            if (!Disposed) Call<VoidFn>(ClearState)(context);
        }
        public void Update(IntPtr buffer, byte[] bytes)
        {
            GCHandle h;
            var p = Pin(bytes, out h);
            // Passes no box and zero pitches for subresource 0, taking data from the pinned bytes.
            try { Call<UpdateFn>(UpdateResource)(context, buffer, 0u, IntPtr.Zero, p, 0, 0); }
            finally { h.Free(); }
        }
        /// <summary>
        /// Copies the count held by from into to, starting at the given byte offset.
        /// </summary>
        public void Count(IntPtr to, uint offset, IntPtr from) { Call<CopyCountFn>(CopyCount)(context, to, offset, from); }

        /// <summary>
        /// Copies buffer into staging, maps staging, then copies destination.Length bytes out of
        /// it, so staging must be at least that large. Unmap runs even if the copy throws.
        /// </summary>
        public void Read(IntPtr buffer, IntPtr staging, byte[] destination)
        {
            Call<CopyFn>(Copy)(context, staging, buffer);
            Mapped data;
            Check(
                Call<MapFn>(Map)(context, staging, 0u, ReadPermission, 0u, out data),
                "Original particle readback");
            try { Marshal.Copy(data.Data, destination, 0, destination.Length); }
            finally { Call<UnmapFn>(Unmap)(context, staging, 0u); }
        }

        /// <summary>
        /// Packs several buffers into one staging resource so that a single map reads them all. For
        /// lengths 16 and 32, the regions go to offsets 0 and 16, and the reads walk the same
        /// offsets in the same order.
        /// </summary>
        public void ReadPacked(IntPtr staging, IntPtr[] buffers, byte[][] destination)
        {
            if (buffers.Length != destination.Length)
                throw new ArgumentException("Packed source readback");
            uint offset = 0;
            for (var i = 0; i < buffers.Length; i++)
            {
                GCHandle h;
                // The box covers bytes 0 up to the destination length of each source, so only that
                // prefix of each buffer is copied.
                var box = Pin(Words(0u, 0u, 0u, (uint)destination[i].Length, 1u, 1u), out h);
                try { Call<CopyRegionFn>(CopyRegion)(context, staging, 0u, offset, 0u, 0u, buffers[i], 0u, box); }
                finally { h.Free(); }
                offset += (uint)destination[i].Length;
            }
            Mapped data;
            Check(
                Call<MapFn>(Map)(context, staging, 0u, ReadPermission, 0u, out data),
                "Packed source graph readback");
            try
            {
                var sourceOffset = 0;
                for (var i = 0; i < destination.Length; i++)
                {
                    Marshal.Copy(IntPtr.Add(data.Data, sourceOffset), destination[i], 0, destination[i].Length);
                    sourceOffset += destination[i].Length;
                }
            }
            finally { Call<UnmapFn>(Unmap)(context, staging, 0u); }
        }

        /// <summary>
        /// Writes each value as four bytes in the machine's byte order, so Words(1, 2) gives an
        /// 8-byte array.
        /// </summary>
        public static byte[] Words(params uint[] values)
        {
            var bytes = new byte[values.Length * 4];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }
        /// <summary>
        /// Put and PutFloat overwrite exactly four bytes at the given offset; at + 4 must not
        /// exceed the array length.
        /// </summary>
        public static void Put(byte[] b, int at, uint value) { System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, b, at, 4); }
        public static void PutFloat(byte[] b, int at, float value) { System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, b, at, 4); }

        /// <summary>
        /// Clears the context state before releasing it, and releases the context before the
        /// device. Zeroing the pointers and the Disposed flag make a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Disposed) return;
            if (context != IntPtr.Zero)
            {
                Fn<VoidFn>(context, 110)(context);
                Fn<ReleaseFn>(context, 2)(context);
                context = IntPtr.Zero;
            }
            if (device != IntPtr.Zero)
            {
                Fn<ReleaseFn>(device, 2)(device);
                device = IntPtr.Zero;
            }
            if (counted)
            {
                LiveDevices--;
                counted = false;
            }
            Disposed = true;
            // Cached delegates point into the released context, so the cache is emptied along with
            // it.
            calls.Clear();
        }
    }

    /// <summary>
    /// Owns the device and one scope that holds every compiled kernel and the shared sampler, so
    /// all of them are released together.
    /// </summary>
    public sealed class ParticlePrograms : IDisposable
    {
        private const int ComputeStage = 5;

        public readonly NativeCompute GPU;
        public readonly IntPtr Spawn, Init1, Init2, Init3, Model, Billboard, Sampler;
        public readonly IntPtr SpawnNull, KineticNull, SpawnEmitter, KineticEmitter;
        public readonly IntPtr ExtractBillboard, ConstructBillboard, ExtractModel, ConstructModel;
        private readonly Dictionary<string, byte[]> sourceCode = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, IntPtr> loaded = new Dictionary<string, IntPtr>();
        private readonly NativeCompute.Scope scope;
        public bool Disposed { get; private set; }

        /// <summary>
        /// The registry is a gzip stream that starts with an 8-byte ASCII tag and a record count
        /// that must be 306. Each record holds a name length, an ASCII name, a stage number and
        /// bytecode.
        /// </summary>
        public ParticlePrograms(System.IO.Stream registry)
        {
            GPU = new NativeCompute();
            scope = GPU.NewScope();
            try
            {
                var loaded = this.loaded;
                using (var packed = new System.IO.Compression.GZipStream(
                    registry, System.IO.Compression.CompressionMode.Decompress))
                using (var reader = new System.IO.BinaryReader(packed))
                {
                    if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "HWEFXS01")
                        throw new System.IO.InvalidDataException("Original effect registry");
                    var count = reader.ReadInt32();
                    if (count != 306) throw new System.IO.InvalidDataException("Original shader count");
                    for (var i = 0; i < count; i++)
                    {
                        var nameLength = reader.ReadInt32();
                        // Name lengths must be between 1 and 512, and bytecode lengths between 1
                        // and 1048576; ReadBytes can return fewer bytes at end of stream, which is
                        // caught by the length check that follows.
                        if (nameLength < 1 || nameLength > 512)
                            throw new System.IO.InvalidDataException("Shader name length");
                        var name = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(nameLength));
                        var stage = reader.ReadInt32();
                        var length = reader.ReadInt32();
                        if (length < 1 || length > 1048576)
                            throw new System.IO.InvalidDataException("Shader bytecode length");
                        var bytes = reader.ReadBytes(length);
                        if (bytes.Length != length) throw new System.IO.EndOfStreamException();
                        // Keeps every compute-stage record for Kernel; a repeated name makes
                        // Dictionary.Add throw, which aborts loading.
                        if (stage == ComputeStage) sourceCode.Add(name, bytes);
                        // Only this fixed set of names is compiled during construction, and each
                        // must be a compute-stage record; every other compute record waits until
                        // Kernel asks for it.
                        if (name == "efxSpawnParticleCommon3rd" ||
                            name.StartsWith("efxInitializeParticleCommon_") ||
                            name == "efxKineticParticleModel3rd" || name == "efxKineticParticleBillboard3rd" ||
                            name == "efxSpawnParticleNull3rd" || name == "efxKineticParticleNull3rd" || 
                            name == "efxSpawnEmitterCommon3rd" || name == "efxKineticEmitterCommon3rd" ||
                            name == "efxExtractDrawInfoBillboard3rd" || name == "efxConstructDrawBufferBillboard3rd" ||
                            name == "efxExtractDrawInfoModel3rd" || name == "efxConstructDrawBufferModel3rd") {
                            if (stage != ComputeStage)
                                throw new System.IO.InvalidDataException("Source compute stage");
                            loaded.Add(name, GPU.Shader(scope, bytes));
                        }
                    }
                }
                // A required name missing from the registry throws KeyNotFoundException here,
                // which the catch block turns into a full Dispose before rethrowing.
                Spawn = loaded["efxSpawnParticleCommon3rd"];
                Init1 = loaded["efxInitializeParticleCommon_1_3rd"];
                Init2 = loaded["efxInitializeParticleCommon_2_3rd"];
                Init3 = loaded["efxInitializeParticleCommon_3_3rd"];
                Model = loaded["efxKineticParticleModel3rd"];
                Billboard = loaded["efxKineticParticleBillboard3rd"];
                Sampler = GPU.LinearClamp(scope);
                SpawnNull = loaded["efxSpawnParticleNull3rd"];
                KineticNull = loaded["efxKineticParticleNull3rd"];
                SpawnEmitter = loaded["efxSpawnEmitterCommon3rd"];
                KineticEmitter = loaded["efxKineticEmitterCommon3rd"];
                ExtractBillboard = loaded["efxExtractDrawInfoBillboard3rd"];
                ConstructBillboard = loaded["efxConstructDrawBufferBillboard3rd"];
                ExtractModel = loaded["efxExtractDrawInfoModel3rd"];
                ConstructModel = loaded["efxConstructDrawBufferModel3rd"];
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Returns a shader that is already compiled, or compiles its bytecode into the shared
        /// scope and caches it; a name that is not a compute record throws.
        /// </summary>
        public IntPtr Kernel(string name)
        {
            IntPtr p;
            if (loaded.TryGetValue(name, out p)) return p;
            byte[] bytes;
            if (!sourceCode.TryGetValue(name, out bytes))
                throw new System.IO.InvalidDataException("Source compute unavailable: " + name);
            p = GPU.Shader(scope, bytes);
            loaded.Add(name, p);
            return p;
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            // Clears the context state first, then releases the scope's shaders and sampler, and
            // only then releases the device.
            if (GPU != null) GPU.Clear();
            if (scope != null) scope.Dispose();
            if (GPU != null) GPU.Dispose();
        }
    }

    /// <summary>
    /// Builds the GPU tables for one effect: an 880-byte record per element, a 184-byte record per
    /// texture, a zeroed 72-byte mesh-emitter record and the curve texture. The lists of sprite and
    /// model nodes are kept for the caller.
    /// </summary>
    public sealed class ParticleDefinition : IDisposable
    {
        private const int HeaderKind = 40;
        private const int ElementSelf = 216;
        private const int ActiveOffset = 220;
        private const int ZWriteOffset = 372;
        private const int PublishOffset = 712;
        private const int MeshBase = 716;
        private const uint HeaderKindParticle = 0u;
        private const uint HeaderKindMesh = 2u;
        private const uint HeaderKindEmitter = 4u;
        private const uint HeaderKindKinetic = 7u;
        private const uint HeaderKindInvalid = 0xffffffffu;

        public readonly EffectData Source;
        public readonly NativeCompute.Storage Elements, Textures, MeshEmitter;
        public readonly IntPtr Curves;
        public readonly int[] SpriteNodes, ModelNodes;
        public readonly int[] SpriteEmitters, ModelEmitters;
        public readonly int UniqueCurves;
        private readonly NativeCompute.Scope scope;
        public bool Disposed { get; private set; }

        /// <summary>
        /// graph, persistent and general each loosen the structural checks below; with all three
        /// false, only one-frame root emitters with finite leaf particles are accepted.
        /// </summary>
        public ParticleDefinition(
            ParticlePrograms programs, byte[] original, bool graph = false,
            bool persistent = false, bool general = false)
        {
            Source = EffectData.Read(original);
            var gpu = programs.GPU;
            scope = gpu.NewScope();
            try
            {
                var data = new byte[Source.Elements.Length * 880];
                var curves = new float[256 * 256 * 4];
                var unique = new Dictionary<string, int>();
                var sprites = new List<int>();
                var models = new List<int>();
                var spriteEmitters = new List<int>();
                var modelEmitters = new List<int>();
                for (var i = 0; i < Source.Elements.Length; i++)
                {
                    var e = Source.Elements[i];
                    // Works on a copy of each element so that the patches do not change Source;
                    // the copy must be at least 880 bytes for the final BlockCopy.
                    var raw = (byte[])e.Raw.Clone();
                    NativeCompute.Put(raw, ElementSelf, (uint)i);
                    NativeCompute.Put(raw, ActiveOffset, 1u);
                    NativeCompute.Put(raw, ZWriteOffset,
                        e.PublishedZWrite);
                    // A nonzero word at MeshBase is rejected before anything is written to offset
                    // 712.
                    if (e.U(MeshBase) != 0u) throw new System.IO.InvalidDataException(
                        "Mesh emitter requires source point table");
                    NativeCompute.Put(raw, PublishOffset, 0xffffffffu);
                    // Handles 18 curves: the 16 element curves at 88 + c * 8, gravity at 460 and
                    // direction acceleration at 468. For c = 3 the slot starts at 112, and the
                    // word at 116 is written.
                    for (var c = 0; c < 18; c++)
                    {
                        var curve = c < 16 ? e.Curves[c] : c == 16 ? e.Gravity : e.DirectionAcceleration;
                        var at = c < 16 ? 88 + c * 8 : c == 16 ? 460 : 468;
                        var n = curve.Keys.Length;
                        // Zero keys store 0xffffffff, one key stores its value as float bits, and
                        // more keys store the row id of a shared raster.
                        if (n == 0) NativeCompute.Put(raw, at + 4, 0xffffffffu);
                        else if (n == 1) NativeCompute.PutFloat(raw, at + 4, curve.Keys[0].Value);
                        else
                        {
                            var keys = new byte[n * 8];
                            for (var k = 0; k < n; k++)
                            {
                                NativeCompute.PutFloat(keys, k * 8, curve.Keys[k].Time);
                                NativeCompute.PutFloat(keys, k * 8 + 4, curve.Keys[k].Value);
                            }
                            // Curves with identical time and value pairs share one id, so the
                            // number of rows grows only with distinct curves; ids stop at 16384,
                            // the texture's row count.
                            var key = Convert.ToBase64String(keys);
                            int id;
                            if (!unique.TryGetValue(key, out id))
                            {
                                id = unique.Count;
                                if (id >= 16384) throw new System.IO.InvalidDataException(
                                    "Native curve capacity");
                                unique.Add(key, id);
                                // Row id takes 16 floats starting at id * 16, which matches the
                                // 64-byte row pitch used by FloatTexture.
                                Array.Copy(curve.Raster, 0, curves, id * 16, 16);
                            }
                            NativeCompute.Put(raw, at + 4, (uint)id);
                        }
                    }
                    if (e.Kind == 9)
                    {
                        // An emitter needs exactly one child. Unless general is set, it also needs
                        // life 1, interval 1, no randomness or delay, and no parent unless graph
                        // is set.
                        if (e.Children.Length != 1 ||
                            (!general && ((!graph && e.Parent != -1) ||
                            e.LifeBase != 1f || e.LifeRandom != 0f ||
                            e.EmitDelay != 0f || e.IntervalBase != 1f ||
                            e.IntervalRandom != 0f)))
                            throw new System.IO.InvalidDataException("Only one-frame root emitters are integrated");
                        var child = Source.Elements[e.Children[0]].Kind;
                        // Any child kind that maps to HeaderKindInvalid also fails the check that
                        // follows, so the invalid value never reaches the uploaded table.
                        NativeCompute.Put(
                            raw, HeaderKind,
                            child == 3 ? HeaderKindMesh
                            : child == 1 ? HeaderKindParticle
                            : general && child == 5 ? HeaderKindEmitter
                            : general && child == 6 ? HeaderKindKinetic : HeaderKindInvalid);
                        if (child != 1 && child != 3 && (!general || (child != 5 && child != 6)))
                            throw new System.IO.InvalidDataException("Unsupported finite emitter child");
                    }
                    if (e.Kind == 1 || e.Kind == 3)
                    {
                        if (e.Children.Length != 0 ||
                            (!general && (e.EmitDelay != 0f || e.LifeBase <= 0f)))
                            throw new System.IO.InvalidDataException("Only finite leaf particles are integrated");
                        // Each parent emission gets its own slot. With graph set or no parent
                        // there is one slot; otherwise a parent EmitCount of 3 adds index i three
                        // times and the parent index three times.
                        var p = e.Parent < 0 || graph ? 1u : Source.Elements[e.Parent].EmitCount;
                        if (e.Parent >= 0 && Source.Elements[e.Parent].Kind != 9 && !graph)
                            throw new System.IO.InvalidDataException("Null-parent tasks must use the complete graph");
                        if (p < 1 || p > 16) throw new System.IO.InvalidDataException("Finite emitter capacity");
                        for (var s = 0; s < p; s++)
                            { (e.Kind == 1 ? sprites : models).Add(i);
                              (e.Kind == 1 ? spriteEmitters : modelEmitters).Add(e.Parent); }
                    }
                    else if (e.Kind != 9 && e.Kind != 8 &&
                        (!general || (e.Kind != 5 && e.Kind != 6 && e.Kind != 10)) &&
                        (!graph || e.Kind != 6 || e.Parent >= 0 || !(e.LifeBase > 0f) ||
                        ((e.ActionFlags & 1u) != 0 && !persistent)))
                        throw new System.IO.InvalidDataException("Non-finite source effect requires original task graph");
                    Buffer.BlockCopy(raw, 0, data, i * 880, 880);
                }
                SpriteNodes = sprites.ToArray(); ModelNodes = models.ToArray();
                SpriteEmitters = spriteEmitters.ToArray(); ModelEmitters = modelEmitters.ToArray();
                UniqueCurves = unique.Count;
                Elements = gpu.Structured(scope, data, 880);
                // Always allocates at least one 184-byte record, because Buffer rejects an empty
                // array when there are no textures.
                var table = new byte[Math.Max(1, Source.Textures.Length) * 184];
                for (var i = 0; i < Source.Textures.Length; i++)
                    Buffer.BlockCopy(Source.Textures[i].Raw, 0, table, i * 184, 184);
                Textures = gpu.Structured(scope, table, 184);
                MeshEmitter = gpu.Structured(scope, new byte[72], 72);
                Curves = gpu.FloatTexture(scope, curves);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Releases only this definition's scope; the shared device stays owned by
        /// ParticlePrograms.
        /// </summary>
        public void Dispose() { if (!Disposed) { Disposed = true; if (scope != null) scope.Dispose(); } }
    }
}
