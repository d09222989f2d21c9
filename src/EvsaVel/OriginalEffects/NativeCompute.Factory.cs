/*
 * Creates GPU buffers, views, shaders, a curve texture and a sampler, and forwards binding,
 * dispatch, update and copy commands to the device context. Each creator pins its managed input
 * only for the native call, checks the returned HRESULT, and registers each new handle with the
 * caller's Scope, which releases it later. Binding and command methods call the context delegates
 * cached at construction. Read and ReadPacked copy into a staging resource, map it, and copy the
 * bytes out to managed arrays. Words, Put and PutFloat build the raw descriptor blobs passed to
 * the native calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace EvsaVel.OriginalEffects
{
    public sealed unsafe partial class NativeCompute
    {
        /// <summary>
        /// Calls device vtable entry slot to create a view of buffer; a null desc passes a null
        /// pointer rather than a descriptor, and the handle is freed only if Pin actually ran.
        /// </summary>
        private nint View(Scope s, nint buffer, byte[] desc, int slot)
        {
            GCHandle h = default(GCHandle);
            try
            {
                nint p = desc == null ? IntPtr.Zero : Pin(desc, out h);
                IntPtr view;
                Check(Fn<ViewFn>(device, slot)(device, buffer, p, out view), "Create effect view");
                return s.Own(view);
            }
            finally { if (h.IsAllocated) h.Free(); }
        }
        /// <summary>
        /// The SRV is always created, and the UAV only when uav is set, with an element count of
        /// bytes.Length / stride; e.g. 64 bytes at stride 16 gives 4 elements. append changes only
        /// the last word of the UAV descriptor.
        /// </summary>
        public Storage Structured(Scope s, byte[] bytes, int stride, bool uav = false, bool append = false)
        {
            // Passing stride makes Buffer set Misc to 64 and record the stride.
            nint buffer = Buffer(s, bytes, 8u | (uav ? 0x80u : 0u), 0, 0, (uint)stride);
            return new Storage { Buffer = buffer, SRV = View(s, buffer, null, 7), UAV = uav ? View(s, buffer, Words(0u, 1, 0, (uint)(bytes.Length / stride), (uint)(append ? 2 : 0)), 8) : IntPtr.Zero, Bytes = bytes.Length, Stride = stride };
        }
        /// <summary>
        /// Stride 0 leaves Buffer's Misc at zero; the view covers bytes.Length / 4 four-byte
        /// elements, e.g. 16 bytes gives 4.
        /// </summary>
        public Storage UInts(Scope s, byte[] bytes)
        {
            nint buffer = Buffer(s, bytes, 8u, 0, 0, 0);
            return new Storage { Buffer = buffer, SRV = View(s, buffer, Words(42u, 1u, 0, (uint)bytes.Length / 4, 0, 0), 7), Bytes = bytes.Length, Stride = 4 };
        }
        /// <summary>
        /// Output buffer of size bytes, created from a zero-filled array so it starts cleared; it
        /// has a UAV but no SRV, and its view covers size / 4 elements.
        /// </summary>
        public Storage RawOutput(Scope s, int size)
        {
            BufferDesc desc = new BufferDesc { Size = (uint)size, Bind = 0x80, Misc = 32 };
            byte[] zero = new byte[size]; GCHandle h; IntPtr buffer;
            InitialData data = new InitialData { Data = Pin(zero, out h) };
            try
            {
                Check(Fn<BufferFn>(device, 3)(device, ref desc, ref data, out buffer), "Source raw vertex buffer"); s.Own(buffer);
            }
            finally { h.Free(); }
            return new Storage { Buffer = buffer, UAV = View(s, buffer, Words(39u, 1, 0, (uint)size / 4, 1), 8), Bytes = size };
        }
        public nint Shader(Scope s, byte[] bytes)
        {
            // Rejects input shorter than 4 bytes or not starting with the expected magic word
            // before handing it to the device.
            if (bytes.Length < 4 || BitConverter.ToUInt32(bytes, 0) != 0x43425844u) throw new InvalidDataException("Original DXBC magic");
            GCHandle h; nint shader;
            nint p = Pin(bytes, out h);
            try
            {
                Check(Fn<ShaderFn>(device, 18)(device, p, (UIntPtr)(uint)bytes.Length, IntPtr.Zero, out shader), "Original compute shader");
            }
            finally { h.Free(); }
            return s.Own(shader);
        }
        /// <summary>
        /// Takes exactly 262144 floats, 16 per row over 16384 rows, so the 64-byte row pitch below
        /// is 16 floats of 4 bytes.
        /// </summary>
        public nint FloatTexture(Scope s, float[] pixels)
        {
            if (pixels.Length != 262144) throw new ArgumentException("Native curve texture dimensions");
            // Floats are copied as raw bytes, 4 per value, into the initial data.
            byte[] raw = new byte[pixels.Length * 4]; System.Buffer.BlockCopy(pixels, 0, raw, 0, raw.Length);
            GCHandle h1, h2; IntPtr texture;
            nint desc = Pin(Words(16u, 16384u, 1u, 1u, 41u, 1u, 0u, 0u, 8u, 0u, 0u), out h1);
            InitialData data = new InitialData { Data = Pin(raw, out h2), Pitch = 64u, Slice = (uint)raw.Length };
            try
            {
                Check(Fn<TextureFn>(device, 5)(device, desc, ref data, out texture), "Native16x16384 curves");
                // The texture is owned by the scope, and only a view of it is returned.
                s.Own(texture); return View(s, texture, null, 7);
            }
            finally { if (h2.IsAllocated) h2.Free(); if (h1.IsAllocated) h1.Free(); }
        }
        /// <summary>
        /// Sampler descriptor is 52 bytes: seven words at the start, float.MaxValue at offset 48,
        /// and zeros elsewhere.
        /// </summary>
        public nint LinearClamp(Scope s)
        {
            byte[] raw = new byte[52]; System.Buffer.BlockCopy(Words(21u, 3u, 3u, 3u, 0u, 1u, 1u), 0, raw, 0, 28);
            PutFloat(raw, 48, float.MaxValue);
            GCHandle h; nint sampler;
            nint p = Pin(raw, out h);
            try { Check(Fn<DescFn>(device, 23)(device, p, out sampler), "Native linear-clamp sampler"); }
            finally { h.Free(); }
            return s.Own(sampler);
        }
        public void SRV(uint start, params nint[] p) { bindSRV(context, start, (uint)p.Length, p); }
        public void Constants(uint start, params nint[] p) { bindConstants(context, start, (uint)p.Length, p); }
        public void Sampler(uint start, params nint[] p) { bindSampler(context, start, (uint)p.Length, p); }
        /// <summary>
        /// Each UAV needs a matching entry in counts, because the native call reads both arrays
        /// using the same count.
        /// </summary>
        public void Outputs(nint[] p, uint[] counts)
        {
            if (p.Length != counts.Length) throw new ArgumentException("Native UAV counts");
            bindOutputs(context, 0, (uint)p.Length, p, counts);
        }
        /// <summary>
        /// Dispatches one group per 64 items, rounded up; e.g. count 100 gives (100 + 63) / 64 = 2
        /// groups, while count 0 binds the shader but dispatches nothing.
        /// </summary>
        public void Execute(nint shader, int count) { setShader(context, shader, IntPtr.Zero, 0); if (count > 0) dispatch(context, (uint)(count + 63) / 64, 1, 1); }
        public void ExecuteGroups(nint shader, int groups) { setShader(context, shader, IntPtr.Zero, 0); if (groups > 0) dispatch(context, (uint)groups, 1, 1); }
        /// <summary>
        /// Skipped after disposal, because clearState is null by then.
        /// </summary>
        public void Clear() { if (!Disposed) clearState(context); }
        /// <summary>
        /// Replaces the whole resource from bytes, which stays pinned only during the call.
        /// </summary>
        public void Update(nint buffer, byte[] bytes) { GCHandle h; nint p = Pin(bytes, out h); try { updateResource(context, buffer, 0, IntPtr.Zero, p, 0, 0); } finally { h.Free(); } }
        public void Count(nint to, uint offset, nint from) { copyCount(context, to, offset, from); }
        /// <summary>
        /// Copies the whole buffer to staging, maps it, and reads destination.Length bytes; each
        /// map's count and wall time are added to the static counters.
        /// </summary>
        public void Read(nint buffer, nint staging, byte[] destination)
        {
            copyResource(context, staging, buffer); Mapped m;
            long start = Stopwatch.GetTimestamp();
            Check(mapResource(context, staging, 0, 1, 0, out m), "Original particle readback");
            ++PerfMapCalls; PerfMapMilliseconds += ((Stopwatch.GetTimestamp() - start) * 1000.0) / Stopwatch.Frequency;
            try { Marshal.Copy(m.Data, destination, 0, destination.Length); }
            finally { unmapResource(context, staging, 0); }
        }
        /// <summary>
        /// Immediate form of ReadPackedQueued: the same back-to-back packing into staging, but
        /// mapped and unpacked at once.
        /// </summary>
        public void ReadPacked(IntPtr staging, IntPtr[] buffers, byte[][] destination)
        {
            if (buffers.Length != destination.Length) throw new ArgumentException("Packed source readback");
            uint offset = 0;
            for (int i = 0; i < buffers.Length; ++i)
            {
                SourceBox box = new SourceBox { Right = (uint)destination[i].Length, Bottom = 1, Back = 1 };
                copyRegion(context, staging, 0, offset, 0, 0, buffers[i], 0, ref box); offset += (uint)destination[i].Length;
            }
            Mapped m;
            long start = Stopwatch.GetTimestamp();
            Check(mapResource(context, staging, 0, 1, 0, out m), "Packed source graph readback");
            ++PerfMapCalls; PerfMapMilliseconds += ((Stopwatch.GetTimestamp() - start) * 1000.0) / Stopwatch.Frequency;
            try { int at = 0; for (int i = 0; i < destination.Length; ++i) { Marshal.Copy(IntPtr.Add(m.Data, at), destination[i], 0, destination[i].Length); at += destination[i].Length; } }
            finally { unmapResource(context, staging, 0); }
        }
        /// <summary>
        /// Copies the values in the machine's byte order.
        /// </summary>
        public static byte[] Words(params uint[] values) { byte[] b = new byte[values.Length * 4]; System.Buffer.BlockCopy(values, 0, b, 0, b.Length); return b; }
        /// <summary>
        /// Writes value little-endian at b[at..at+3], whatever the machine order.
        /// </summary>
        public static void Put(byte[] b, int at, uint value) { b[at] = (byte)value; b[at + 1] = (byte)(value >> 8); b[at + 2] = (byte)(value >> 16); b[at + 3] = (byte)(value >> 24); }
        /// <summary>
        /// Reinterprets the float's bits through the overlapping union and writes them with Put.
        /// </summary>
        public static void PutFloat(byte[] b, int at, float value) { FloatBits32 bits = new FloatBits32 { Value = value }; Put(b, at, bits.Bits); }
    }
}
