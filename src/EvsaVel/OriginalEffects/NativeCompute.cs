/*
 * Owns one private Direct3D 11 device and its immediate context, and calls their COM methods
 * through delegates read from vtable slots. Resources are owned by Scope objects, which release
 * them in reverse order on disposal. LiveScopes and LiveHandles on each instance, and the static
 * LiveDevices, count what is still alive. The constructor creates the device, requires the single
 * requested feature level, and caches the context calls. Dispose first flushes any queued readback
 * batch, then clears and releases the context and device and drops the cached delegates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EvsaVel.OriginalEffects
{
    public sealed unsafe partial class NativeCompute : IDisposable
    {
        /// <summary>
        /// Holds the native handles created under it; disposal flushes the host's readback batch,
        /// then releases each handle once.
        /// </summary>
        public sealed class Scope : IDisposable
        {
            internal NativeCompute Host;
            public bool Disposed { get; private set; }
            private readonly List<IntPtr> owned = new List<IntPtr>();
            internal Scope(NativeCompute h) { Host = h; ++Host.LiveScopes; }
            /// <summary>
            /// A zero handle is rejected, so a failed creation never reaches the release loop.
            /// </summary>
            internal nint Own(nint p) { if (p == IntPtr.Zero) throw new InvalidOperationException("Null original effect resource"); owned.Add(p); ++Host.LiveHandles; return p; }
            public void Dispose()
            {
                if (Disposed) return;
                // Flushed first because queued readbacks may map staging buffers that this scope
                // owns and is about to release.
                try { Host.CompleteReadbackBatch(); }
                finally
                {
                    Disposed = true;
                    // Reverse order releases later handles first, e.g. a view before the buffer it
                    // was made from; vtable slot 2 is the release call.
                    for (int i = owned.Count - 1; i >= 0; --i) Fn<ReleaseFn>(owned[i], 2)(owned[i]);
                    // Counters drop by the number released, and clearing the list makes a second
                    // release impossible even if Disposed were reset.
                    Host.LiveHandles -= owned.Count; --Host.LiveScopes; owned.Clear();
                }
            }
        }
        /// <summary>
        /// UAV is zero for storage made without one, and SRV is zero for RawOutput.
        /// </summary>
        public sealed class Storage { public IntPtr Buffer, SRV, UAV; public int Bytes, Stride; }

        /// <summary>
        /// StdCall matches COM methods; SizeParamIndex = 2 makes the marshaler size the array from
        /// the count argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void BindFn(nint p, uint start, uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] nint[] views);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int BufferFn(nint p, ref BufferDesc d, ref InitialData data, out nint result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyCountFn(nint p, nint to, uint offset, nint from);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyFn(nint p, nint to, nint from);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyRegionFn(nint p, nint to, uint sub, uint x, uint y, uint z, nint from, uint sourceSub, ref SourceBox box);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DescFn(nint p, nint desc, out nint result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void DispatchFn(nint p, uint x, uint y, uint z);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MapFn(nint p, nint resource, uint sub, uint type, uint flags, out Mapped data);
        /// <summary>
        /// Both arrays are sized from count, which is why Outputs insists on equal lengths.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void OutFn(nint p, uint start, uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] nint[] views, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] uint[] counts);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ReleaseFn(nint p);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetShaderFn(nint p, nint shader, nint classes, uint count);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ShaderFn(nint p, nint bytes, nuint size, nint linkage, out nint result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int TextureFn(nint p, nint desc, ref InitialData data, out nint result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UnmapFn(nint p, nint resource, uint sub);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UpdateFn(nint p, nint resource, uint sub, nint box, nint data, uint row, uint depth);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ViewFn(nint p, nint resource, nint desc, out nint result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void VoidFn(nint p);

        /// <summary>
        /// These structs are passed by reference to native calls, so their field order is their
        /// binary layout.
        /// </summary>
        private struct BufferDesc { public uint Size, Usage, Bind, CPU, Misc, Stride; }
        private struct InitialData { public nint Data; public uint Pitch, Slice; }
        private struct Mapped { public nint Data; public uint Pitch, Depth; }
        private struct SourceBox { public uint Left, Top, Front, Right, Bottom, Back; }
        /// <summary>
        /// Float and uint share offset 0, so writing Value lets Bits be read back as the same 32
        /// bits.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits32 { [FieldOffset(0)] public float Value; [FieldOffset(0)] public uint Bits; }

        /// <summary>
        /// Static counters are shared by every instance; LiveScopes and LiveHandles are per device.
        /// </summary>
        public static long PerfMapCalls; public static double PerfMapMilliseconds; public static int LiveDevices;
        public int LiveScopes, LiveHandles;
        /// <summary>
        /// Set only after full construction, so a failed constructor that disposes does not
        /// decrement LiveDevices.
        /// </summary>
        private bool counted;
        private nint device, context;
        private BindFn bindSRV, bindConstants, bindSampler; private OutFn bindOutputs; private SetShaderFn setShader; private DispatchFn dispatch; private VoidFn clearState;
        private UpdateFn updateResource; private CopyCountFn copyCount; private CopyFn copyResource; private MapFn mapResource; private UnmapFn unmapResource; private CopyRegionFn copyRegion;
        /// <summary>
        /// readbackBatch marks queuing on; completingReadbacks marks CompleteReadbackBatch in
        /// progress.
        /// </summary>
        private bool readbackBatch, completingReadbacks;
        [DllImport("d3d11.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int D3D11CreateDevice(nint adapter, uint driver, nint software, uint flags, uint[] levels, uint count, uint sdk, out nint device, out uint actual, out nint context);
        /// <summary>
        /// A COM pointer's first word points to its vtable, and slot selects the entry; e.g. slot 3
        /// on a 64-bit process is byte 24. Device calls fetch a new delegate each time, while
        /// context calls are cached.
        /// </summary>
        private static T Fn<T>(nint p, int slot) where T : class { return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(p), slot * IntPtr.Size), typeof(T)); }
        /// <summary>
        /// Any negative HRESULT is a failure and is reported as 8 hex digits.
        /// </summary>
        private static void Check(int hr, string op) { if (hr < 0) throw new InvalidOperationException(op + " HRESULT=0x" + hr.ToString("X8")); }
        public bool Disposed { get; private set; }
        public uint FeatureLevel { get; private set; }
        public NativeCompute()
        {
            uint actual;
            // Only one feature level is offered, and actual reports the one the runtime granted.
            int hr = D3D11CreateDevice(IntPtr.Zero, 1u, IntPtr.Zero, 0, new uint[] { 0xB000u }, 1, 7, out device, out actual, out context);
            // Dispose releases whatever non-zero pointers came back, and Check then throws because
            // hr is negative.
            if (hr < 0) { Dispose(); Check(hr, "Private D3D11CreateDevice"); }
            FeatureLevel = actual;
            if (actual != 0xB000u) { Dispose(); throw new InvalidOperationException("Original effect shaders require D3D11 feature11"); }
            // Delegates are cached only once the device is confirmed.
            CacheContextCalls(); counted = true; ++LiveDevices;
        }
        private void CacheContextCalls()
        {
            bindSRV = Fn<BindFn>(context, 67); bindConstants = Fn<BindFn>(context, 71); bindSampler = Fn<BindFn>(context, 70);
            bindOutputs = Fn<OutFn>(context, 68); setShader = Fn<SetShaderFn>(context, 69); dispatch = Fn<DispatchFn>(context, 41);
            clearState = Fn<VoidFn>(context, 110); updateResource = Fn<UpdateFn>(context, 48); copyCount = Fn<CopyCountFn>(context, 49);
            copyResource = Fn<CopyFn>(context, 47); mapResource = Fn<MapFn>(context, 14); unmapResource = Fn<UnmapFn>(context, 15); copyRegion = Fn<CopyRegionFn>(context, 46);
        }
        public Scope NewScope() { if (Disposed) throw new ObjectDisposedException("Original effect device"); return new Scope(this); }
        /// <summary>
        /// Caller must Free h once the native call has returned.
        /// </summary>
        private static nint Pin(byte[] bytes, out GCHandle h) { h = GCHandle.Alloc(bytes, GCHandleType.Pinned); return h.AddrOfPinnedObject(); }
        public nint Buffer(Scope s, byte[] bytes, uint bind = 0, uint usage = 0, uint cpu = 0, uint stride = 0)
        {
            // Buffers must be non-empty and a multiple of 4 bytes; e.g. 10 bytes is rejected.
            if (bytes.Length == 0 || bytes.Length % 4 != 0) throw new ArgumentException("D3D buffer alignment");
            BufferDesc desc = new BufferDesc { Size = (uint)bytes.Length, Usage = usage, Bind = bind, CPU = cpu, Misc = stride > 0 ? 64u : 0u, Stride = stride };
            GCHandle h; InitialData data = new InitialData { Data = Pin(bytes, out h) }; IntPtr p;
            try { Check(Fn<BufferFn>(device, 3)(device, ref desc, ref data, out p), "CreateBuffer"); return s.Own(p); }
            finally { h.Free(); }
        }
        /// <summary>
        /// Flushes queued readbacks first; DisposeDevice still runs if the flush throws.
        /// </summary>
        public void Dispose()
        {
            if (Disposed) return;
            try { CompleteReadbackBatch(); }
            finally { DisposeDevice(); }
        }
        private void DisposeDevice()
        {
            if (Disposed) return;
            // Context state is cleared through slot 110 before release, and the context is
            // released before the device.
            if (context != IntPtr.Zero) { Fn<VoidFn>(context, 110)(context); Fn<ReleaseFn>(context, 2)(context); context = IntPtr.Zero; }
            if (device != IntPtr.Zero) { Fn<ReleaseFn>(device, 2)(device); device = IntPtr.Zero; }
            if (counted) { --LiveDevices; counted = false; }
            Disposed = true;
            // Delegates are dropped so that later calls throw on null instead of calling into
            // released objects.
            bindSRV = null; bindConstants = null; bindSampler = null; bindOutputs = null; setShader = null; dispatch = null; clearState = null;
            updateResource = null; copyCount = null; copyResource = null; mapResource = null; unmapResource = null; copyRegion = null;
        }
    }
}
