/*
 * Appends length-prefixed blobs to a heap whose first byte is a reserved zero, optionally reusing
 * offsets through caller-supplied caches. BeginWriteBlob reserves a compressed-length header sized
 * for the largest allowed blob, and the caller writes the payload through the shared
 * SegmentedBufferWriter. EndWriteBlob then fills in the real length, sliding the payload back over
 * unused header bytes when optimize is set. Only one blob may be open at a time, so column writes
 * requested while one is open are queued and replayed once it closes.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary
{
    internal unsafe class BlobHeapWriter : HeapWriter
    {
        /// <summary>
        /// Lower bound for reserveSize in BeginWriteBlob; smaller requests, including zero, are
        /// raised to this.
        /// </summary>
        const int minReserveSize = 0x7F;
        readonly Queue<PendingWriteAction> pendingWriteActions = new Queue<PendingWriteAction>();

        /// <summary>
        /// When set, EndWriteBlob shrinks the header to the size the actual length needs; otherwise
        /// the header keeps the size chosen from maxSize.
        /// </summary>
        readonly bool optimize;

        public BlobHeapWriter(bool optimize)
        {
            this.optimize = optimize;

            // The 0x00 index should be reserved.
            this.Writer.WriteByte(0);
        }

        public override bool IsEmpty
        {
            get
            {
                // The reserved zero byte from the constructor is always present, so a heap holding
                // only it counts as empty.
                return this.Writer.Offset <= 1;
            }
        }

        bool inWriting;

        void OnBeginWriting()
        {
            // Enforces one open blob: a second BeginWriteBlob before EndWriteBlob throws, as does
            // EndWriteBlob without a begin.
            if (this.inWriting)
                throw new InvalidOperationException();
            this.inWriting = true;
        }

        void OnEndWriting()
        {
            if (!this.inWriting)
                throw new InvalidOperationException();
            
            this.inWriting = false;

            // The flag is cleared first so each replayed action writes directly; actions queued
            // during a replay are drained too, by the nested OnEndWriting and by this loop
            // rechecking Count.
            while (pendingWriteActions.Count > 0)
            {
                pendingWriteActions.Dequeue().Do();
            }
        }

        /// <summary>
        /// Carries the header's heap offset, a pointer to it and its reserved size from
        /// BeginWriteBlob to EndWriteBlob.
        /// </summary>
        protected struct Cookie
        {
            public int LastOffset;
            public uint* LastOrigin;
            public int LastAllocatedHeaderSize;
        }

        protected Cookie BeginWriteBlob(int maxSize, int reserveSize, out SegmentedBufferWriter bufferWriter, out uint offset)
        {
            OnBeginWriting();

            // Zero or negative maxSize means no caller limit, so the header gets the largest
            // compressed size, four bytes.
            if (maxSize <= 0)
                maxSize = (1 << 30) - 1; // 0x3FFFFFFF, the max value for a blob used for metadata columns

            if (reserveSize < minReserveSize)
                reserveSize = minReserveSize;



            // The returned offset points at the header, not the payload, and is never 0 because of
            // the reserved byte.
            offset = (uint) this.Writer.Offset;

            Cookie cookie = new Cookie()
            {
                LastAllocatedHeaderSize = NativeExtensions.GetCompressedUInt32Size((uint)maxSize),
                LastOffset = this.Writer.Offset
            };

            // This pointer is where EndWriteBlob writes the length; the request covers the
            // reserve, the header and four extra bytes.
            cookie.LastOrigin = (uint*)this.Writer.GetAddress(reserveSize + cookie.LastAllocatedHeaderSize + 4);
            // Skips the header so the payload follows it; the length is filled in only once known.
            this.Writer.Move(cookie.LastAllocatedHeaderSize);
            bufferWriter = this.Writer;

            return cookie;
        }

        protected void EndWriteBlob(Cookie cookie)
        {
            int lastAllocatedHeaderSize = cookie.LastAllocatedHeaderSize;

            // Slide the written data one or more bytes back if the prefix is shorter than allocated.
            uint lastSize = (uint)(this.Writer.Offset - cookie.LastOffset - lastAllocatedHeaderSize);

            if (optimize)
            {
                int realHeaderSize = NativeExtensions.GetCompressedUInt32Size((uint)lastSize);
                // Example: maxSize 0 reserves 4 header bytes; a 10-byte payload needs 1, so the
                // payload moves from LastOffset+4 to LastOffset+1 and the writer steps back 3. If
                // InCurrentSegment rejects the header pointer, no slide happens and the 4-byte
                // header is kept.
                if (realHeaderSize != lastAllocatedHeaderSize && Writer.InCurrentSegment((byte*)cookie.LastOrigin))
                {
                    this.Writer.MoveBytes(cookie.LastOffset + lastAllocatedHeaderSize,
                        cookie.LastOffset + realHeaderSize, (int)lastSize);
                    this.Writer.Move(realHeaderSize - lastAllocatedHeaderSize);
                    lastAllocatedHeaderSize = realHeaderSize;
                }

                NativeExtensions.SetCompressedUInt32((IntPtr)cookie.LastOrigin, (uint)lastSize, lastAllocatedHeaderSize);
            }
            else
            {
                NativeExtensions.SetCompressedUInt32((IntPtr)cookie.LastOrigin, (uint)lastSize, lastAllocatedHeaderSize);
            }

            OnEndWriting();
        }

        public void WriteMetadataColumnBlob<T>(WriteBlobHeapCallback<T> writeAction, T item, MetadataRow row, MetadataColumnBlob column,
            Dictionary<T, uint> cache, int maxSize, int reserveSize)
        {
            uint offset;
            // A cached item reuses its earlier offset and writes nothing.
            if (cache != null && cache.TryGetValue(item, out offset))
            {
                column.SetValue(row, offset);
            }
            else
            {
                // Another blob is open, so the request is queued whole; the column value and cache
                // entry are set only on replay.
                if (this.inWriting)
                {
                    this.pendingWriteActions.Enqueue(
                        new PendingWriteAction<T>(this, writeAction, item, row, column, cache, maxSize, reserveSize));
                }
                else
                {
                    SegmentedBufferWriter bufferWriter;
                    Cookie cookie = this.BeginWriteBlob(maxSize, reserveSize, out bufferWriter, out offset);

                    column.SetValue(row, offset);

                    // Added before writeAction runs, so a request for the same item from inside
                    // writeAction hits the cache instead of being queued.
                    if (cache != null)
                        cache.Add(item, offset);

                    writeAction(bufferWriter, item);

                    this.EndWriteBlob(cookie);
                }
            }
        }

        /// <summary>
        /// This overload never queues: calling it while a blob is open makes BeginWriteBlob throw
        /// InvalidOperationException.
        /// </summary>
        public uint Write<T>(WriteBlobHeapCallback<T> writeAction, T item, Dictionary<T, uint> cache, int maxSize, int reserveSize)
        {
            uint offset;
            if (cache != null && cache.TryGetValue(item, out offset))
            {
                return offset;
            }
            else
            {
                SegmentedBufferWriter bufferWriter;
                Cookie cookie = this.BeginWriteBlob(maxSize, reserveSize, out bufferWriter, out offset);
                writeAction(bufferWriter, item);
                this.EndWriteBlob(cookie);

                if (cache != null)
                    cache.Add(item, offset);

                return offset;
            }
        }


        public void WriteMetadataColumnBlob(byte[] array, MetadataRow row, MetadataColumnBlob column)
        {
            if (this.inWriting)
            {
                this.pendingWriteActions.Enqueue(
                    new PendingWriteArray(this, array, row, column));
            }
            else
            {
                SegmentedBufferWriter bufferWriter;
                uint offset;
                // The header is sized for array.Length, so EndWriteBlob has nothing to shrink
                // unless the array is empty, where the 4-byte fallback applies.
                Cookie cookie = this.BeginWriteBlob(array.Length, array.Length, out bufferWriter, out offset);

                Marshal.Copy(array, 0, (IntPtr) bufferWriter.Move(array.Length), array.Length);

                this.EndWriteBlob(cookie);

                column.SetValue(row, offset);
            }
        }

        /// <summary>
        /// Request captured while a blob is open; Do repeats the original call on the parent writer
        /// after it closes.
        /// </summary>
        abstract class PendingWriteAction
        {
            public abstract void Do();
        }

        class PendingWriteAction<T> : PendingWriteAction
        {
            readonly WriteBlobHeapCallback<T> writeAction;
            readonly T item; 
            readonly MetadataRow row;
            readonly MetadataColumnBlob column;
            readonly Dictionary<T, uint> cache;
            readonly int maxSize; 
            readonly int reserveSize;
            private readonly BlobHeapWriter parent;

            public PendingWriteAction(BlobHeapWriter parent, WriteBlobHeapCallback<T> writeAction, T item,
                                      MetadataRow row, MetadataColumnBlob column, Dictionary<T, uint> cache,
                                      int maxSize, int reserveSize)
            {
                this.parent = parent;
                this.writeAction = writeAction;
                this.item = item;
                this.row = row;
                this.column = column;
                this.cache = cache;
                this.maxSize = maxSize;
                this.reserveSize = reserveSize;
            }

            public override void Do()
            {
                parent.WriteMetadataColumnBlob(writeAction, item, row, column, cache, maxSize, reserveSize);
            }
        }

        class PendingWriteArray : PendingWriteAction
        {
            readonly byte[] array;
            readonly MetadataRow row;
            readonly MetadataColumnBlob column;
            private readonly BlobHeapWriter parent;

            public PendingWriteArray(BlobHeapWriter parent, byte[] array,
                                     MetadataRow row, MetadataColumnBlob column)
            {
                this.parent = parent;
                this.array = array;
                this.row = row;
                this.column = column;
            }

            public override void Do()
            {
                parent.WriteMetadataColumnBlob(array, row, column);
            }
        }
    }
}
