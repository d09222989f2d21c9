/*
 * Defers copies from GPU buffers into staging buffers so that many readbacks can be queued and
 * mapped together later. BeginReadbackBatch turns queuing on. ReadPackedQueued then only records
 * the copy commands and remembers the staging buffer, the destination arrays and a callback.
 * CompleteReadbackBatch maps each queued staging buffer in queue order, unpacks it into the
 * destinations and runs the callback. Outside a batch, ReadPackedQueued falls back to the
 * immediate ReadPacked, and both Dispose paths call CompleteReadbackBatch so queued work is
 * flushed before handles are released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvsaVel.OriginalEffects
{
    public sealed unsafe partial class NativeCompute : IDisposable
    {
        /// <summary>
        /// One deferred readback: the staging buffer already holds the queued copies, Destination
        /// lists the arrays packed back to back in it, and Complete runs after they are filled.
        /// </summary>
        private struct QueuedReadback
        {
            public IntPtr Staging;
            public byte[][] Destination;
            public Action Complete;
        }
        private readonly List<QueuedReadback> readbacks = new List<QueuedReadback>(64);
        public bool ReadbackBatchActive { get { return readbackBatch; } }
        public int PendingReadbacks { get { return readbacks.Count; } }

        public void BeginReadbackBatch()
        {
            if (Disposed) throw new ObjectDisposedException("Original effect device");
            // Only one batch at a time, and none may begin while one is being completed or while
            // items from an earlier batch are still listed.
            if (readbackBatch || completingReadbacks || readbacks.Count != 0) throw new InvalidOperationException("Original readback batch already active");
            readbackBatch = true;
        }

        public void CompleteReadbackBatch()
        {
            // Guards against re-entry, for example a Complete callback that disposes a Scope,
            // which calls back in here; the inner call returns at once.
            if (completingReadbacks) return;
            // Batching is switched off before callbacks run, so any ReadPackedQueued they make
            // reads immediately instead of adding to the list being walked.
            readbackBatch = false;
            completingReadbacks = true;
            // Only the first exception is kept, and the loop goes on so that later items are still
            // unpacked and their callbacks still run.
            Exception failure = null;
            try
            {
                for (int i = 0; i < readbacks.Count; ++i)
                {
                    QueuedReadback item = readbacks[i];
                    try
                    {
                        ReadCopiedPacked(item.Staging, item.Destination);
                        if (item.Complete != null) item.Complete();
                    }
                    catch (Exception e) { if (failure == null) failure = e; }
                }
            }
            finally
            {
                // The queue is emptied even after a failure, so BeginReadbackBatch can start
                // again.
                readbacks.Clear();
                readbackBatch = false;
                completingReadbacks = false;
            }
            if (failure != null) throw new InvalidOperationException("Original readback batch publication failed", failure);
        }

        /// <summary>
        /// Only maps and unpacks; the copies into staging were recorded when the item was queued.
        /// </summary>
        private void ReadCopiedPacked(IntPtr staging, byte[][] destination)
        {
            Mapped map;
            long start = Stopwatch.GetTimestamp();
            Check(mapResource(context, staging, 0, 1, 0, out map), "Queued source graph readback");
            ++PerfMapCalls; PerfMapMilliseconds += ((Stopwatch.GetTimestamp() - start) * 1000.0) / Stopwatch.Frequency;
            try
            {
                int offset = 0;
                // Destinations sit back to back in staging; e.g. lengths 12 and 8 read bytes 0..11
                // into the first and 12..19 into the second.
                for (int i = 0; i < destination.Length; ++i) { Marshal.Copy(IntPtr.Add(map.Data, offset), destination[i], 0, destination[i].Length); offset += destination[i].Length; }
            }
            finally { unmapResource(context, staging, 0); }
        }

        /// <summary>
        /// Must be paired with a later CompleteReadbackBatch when a batch is active, because the
        /// destinations stay unfilled and complete is not called until then.
        /// </summary>
        public void ReadPackedQueued(IntPtr staging, IntPtr[] buffers, byte[][] destination, Action complete)
        {
            if (!readbackBatch) { ReadPacked(staging, buffers, destination); if (complete != null) complete(); return; }
            if (buffers.Length != destination.Length) throw new ArgumentException("Queued packed source readback");
            // A staging buffer may be queued only once per batch, since a second set of copies
            // into it would overwrite the first before it is mapped.
            for (int i = 0; i < readbacks.Count; ++i) if (readbacks[i].Staging == staging) throw new InvalidOperationException("Original staging already queued");
            uint offset = 0;
            for (int i = 0; i < buffers.Length; ++i)
            {
                // Box covers the first destination-length bytes of one row and one slice of the
                // source, written into staging at the running offset.
                SourceBox box = new SourceBox { Right = (uint)destination[i].Length, Bottom = 1, Back = 1 };
                copyRegion(context, staging, 0, offset, 0, 0, buffers[i], 0, ref box); offset += (uint)destination[i].Length;
            }
            readbacks.Add(new QueuedReadback { Staging = staging, Destination = destination, Complete = complete });
        }
    }
}
