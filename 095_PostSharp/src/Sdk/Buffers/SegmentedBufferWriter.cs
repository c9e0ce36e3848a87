/*
 * Builds a byte stream across a list of separately allocated native segments instead of one
 * growing buffer, serving the BufferWriter base class. When the base class asks for space,
 * ReserveImpl trims the open segment to the bytes written and moves to the next one, reusing a
 * segment kept from before a Reset when it is large enough. Segment offsets are positions in the
 * logical stream, so output methods lay segments end to end by their Offset. Include splices
 * external buffers or another writer's segments in after the current one without copying their
 * bytes. currentSegmentIndex marks the last used segment; entries beyond it stay allocated for
 * reuse until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PostSharp.Sdk.Buffers
{
    public class SegmentedBufferWriter : BufferWriter, IDisposable
    {
        #region Segment

        /// <summary>
        /// One contiguous memory block and its start position in the logical stream. Only segments
        /// built from a HeapBuffer release memory on Dispose; those wrapping a NativeBuffer just
        /// drop the pointer.
        /// </summary>
        private class Segment
        {
            public int Offset;
            private HeapBuffer heapBuffer;

            public unsafe Segment(int offset, NativeBuffer buffer)
            {
                this.Offset = offset;
                this.Pointer = (byte*)buffer.Address;
                this.Size = buffer.Length;
            }

            public Segment(int offset, HeapBuffer heapBuffer)
                : this(offset, heapBuffer.NativeBuffer)
            {
                this.Offset = offset;
                this.heapBuffer = heapBuffer;
            }

            /// <summary>
            /// Allocates through HeapBuffer.GetBuffer, so this segment owns that buffer and frees
            /// it on Dispose.
            /// </summary>
            public Segment(int offset, int size)
                : this(offset, HeapBuffer.GetBuffer(size))
            {
            }

            public unsafe bool IsDisposed
            {
                get { return this.Pointer == null; }
            }

            /// <summary>
            /// Nulling Pointer and setting Size to -1 is what IsDisposed and WriteToStream check.
            /// </summary>
            public unsafe void Dispose()
            {
                if (this.heapBuffer != null)
                {
                    this.heapBuffer.Dispose();
                    this.heapBuffer = null;
                }

                this.Pointer = null;
                this.Size = -1;
            }

            public unsafe byte* Pointer;
            public int Size;

            public override string ToString()
            {
                return string.Format("Offset={0:x}, Size={1}", this.Offset, this.Size);
            }
        }

        #endregion

        /// <summary>
        /// Lower bound on reserved segment size; ReserveImpl raises smaller requests to it.
        /// </summary>
        private readonly int minSegmentSize;
        private readonly List<Segment> segments = new List<Segment>();
        private const int bufferSize = 512;
        /// <summary>
        /// Index of the segment being written; -1 before the first reservation and after Reset or
        /// Dispose.
        /// </summary>
        private int currentSegmentIndex = -1;

        public SegmentedBufferWriter()
            : this(512)
        {
        }

        public SegmentedBufferWriter(int initialSegmentSize)
        {
            this.minSegmentSize = initialSegmentSize;
        }

        /// <summary>
        /// The segment list is kept, so later reservations reuse those blocks, zeroed, instead of
        /// allocating.
        /// </summary>
        public unsafe void Reset()
        {
            this.currentSegmentIndex = -1;
            this.CurrentPosition = null;
            this.SetCurrentSegment(0, null, 0);
        }

        /// <summary>
        /// Linear scan in list order; returns a pointer into the first segment covering offset, or
        /// throws when none does.
        /// </summary>
        protected override unsafe void* OffsetToPointerImpl(int offset)
        {
            foreach (Segment segment in this.segments)
            {
                if (offset >= segment.Offset && offset < segment.Offset + segment.Size)
                {
                    return (segment.Pointer + (offset - segment.Offset));
                }
            }

            throw new ArgumentOutOfRangeException("offset");
        }

        /// <summary>
        /// Shrinks the open segment's Size to the bytes actually written, so the next segment's
        /// Offset follows it directly. Example: a segment at 512 with Offset now 700 gets Size 188.
        /// </summary>
        private unsafe void CloseCurrentSegment()
        {
            if (this.currentSegmentIndex >= 0)
            {
                Segment segment = this.segments[this.currentSegmentIndex];
                int size = this.Offset - segment.Offset;
                segment.Size = size;
                this.SetCurrentSegment(segment.Offset, segment.Pointer, size);
            }
        }

        protected override unsafe byte* ReserveImpl(int bytes)
        {
            // Example: with the default 512, a 20-byte request reserves 512 bytes.
            if (bytes < this.minSegmentSize) bytes = this.minSegmentSize;

            this.CloseCurrentSegment();

            Segment segment;
            if (this.currentSegmentIndex + 1 < this.segments.Count)
            {
                // Reuse a segment.
                segment = this.segments[this.currentSegmentIndex + 1];

                if (segment.Size < bytes)
                {
                    // Need to reallocate a segment longer than the previous one.
                    segment.Dispose();
                    segment = new Segment(this.Offset, bytes);
                    this.segments[this.currentSegmentIndex + 1] = segment;
                }
                else
                {
                    // We have to zero the memory.
                    BufferUtilities.ZeroMemory(segment.Pointer, segment.Size);
                }
                
                // A reused segment is renumbered to the current stream position.
                segment.Offset = this.Offset;
            }
            else
            {
                // Add a new segment.
                segment = new Segment(this.Offset, bytes);
                this.segments.Add(segment);
            }

            this.SetCurrentSegment(segment.Offset, segment.Pointer, segment.Size);
            this.CurrentPosition = segment.Pointer;

            // Incremented only after both branches, since both address slot currentSegmentIndex +
            // 1.
            this.currentSegmentIndex++;

            return segment.Pointer;
        }

        /// <summary>
        /// The last used segment is still open, so its length is derived from Offset; earlier ones
        /// use their trimmed Size. Each segment goes through a temporary managed array before
        /// Stream.Write.
        /// </summary>
        public unsafe void WriteToStream(Stream stream)
        {
            for (int i = 0; i <= this.currentSegmentIndex; i++)
            {
                Segment segment = this.segments[i];

                int count = (i == this.currentSegmentIndex) ? (this.Offset - segment.Offset) : segment.Size;

                if (count != 0)
                {
                    if (segment.IsDisposed)
                    {
                        throw new ObjectDisposedException("This buffer segment has been disposed.");
                    }

                    byte[] buffer = new byte[count];
                    BufferUtilities.CopyMemory(segment.Pointer, buffer);
                    stream.Write(buffer, 0, count);
                }
            }
        }

        public unsafe override void AssertOnSameSegment(void* a, void* b)
        {

        }

        /// <summary>
        /// Each segment lands at pArray plus its Offset, so pArray must hold at least Offset bytes.
        /// </summary>
        public unsafe void CopyTo(byte* pArray)
        {
            for (int i = 0; i <= this.currentSegmentIndex; i++)
            {
                Segment segment = this.segments[i];

                int count = (i == this.currentSegmentIndex) ? (this.Offset - segment.Offset) : segment.Size;

                BufferUtilities.CopyMemory(segment.Pointer, pArray + segment.Offset, count);
            }
        }

        /// <summary>
        /// With a single used segment, wraps its memory with length Offset; otherwise flattens the
        /// contents through ToArray into a ManagedBuffer.
        /// </summary>
        public unsafe IBuffer ToBuffer()
        {
            if (currentSegmentIndex == 0)
            {
                Segment segment = this.segments[0];
                // There is only one segment and it should the entire buffer.
                IntPtr ptr = new IntPtr(segment.Pointer);
                NativeBuffer nativeBuffer = new NativeBuffer(ptr, this.Offset);
                return nativeBuffer.ToBuffer();
            }
            else
            {
                return new ManagedBuffer(this.ToArray());
            }
        }


        /// <summary>
        /// Both writers are closed first so the moved segments carry their trimmed sizes. The moved
        /// segments are renumbered to follow this writer's Offset, and writing resumes at the
        /// included writer's position inside its last segment.
        /// </summary>
        public unsafe void Include(SegmentedBufferWriter includedBufferWriter)
        {
            if (includedBufferWriter.Offset == 0) return;
            
            this.CloseCurrentSegment();
            includedBufferWriter.CloseCurrentSegment();
            
            int includedCount = includedBufferWriter.currentSegmentIndex + 1;
            List<Segment> includedSegments = includedBufferWriter.segments.GetRange(0, includedCount);
            this.segments.InsertRange( this.currentSegmentIndex+1, includedSegments);
            
            int offset = this.Offset;
            foreach (Segment segment in includedSegments)
            {
                segment.Offset = offset;
                offset += segment.Size;
            }

            this.currentSegmentIndex += includedSegments.Count;

            Segment lastSegment = this.segments[currentSegmentIndex];
            SetCurrentSegment( lastSegment.Offset , lastSegment.Pointer, lastSegment.Size );
            this.CurrentPosition = includedBufferWriter.CurrentPosition;
            // Removing the moved segments before disposing the included writer keeps its Dispose
            // from freeing memory this writer now uses.
            includedBufferWriter.segments.RemoveRange(0, includedCount);
            includedBufferWriter.Dispose();

            
        }

        public void Include(NativeBuffer buffer)
        {
            Segment segment = new Segment(this.Offset, buffer);
            this.Include( segment, buffer.Length );
        }

        internal void Include(HeapBuffer buffer, int count)
        {
            Segment segment = new Segment(this.Offset, buffer);
            this.Include(segment, count);
        }

        /// <summary>
        /// Splices a segment in after the current one and places CurrentPosition count bytes into
        /// it, so those bytes count as already written.
        /// </summary>
        private unsafe void Include(Segment segment, int count)
        {
            this.CloseCurrentSegment();

            this.segments.Insert( this.currentSegmentIndex + 1, segment );
            this.currentSegmentIndex++;

            this.SetCurrentSegment(segment.Offset, segment.Pointer, segment.Size);
            this.CurrentPosition = segment.Pointer + count;
        }

        /// <summary>
        /// Offsets are stream positions translated into the current segment, so both ranges must
        /// lie inside it. After the move, sourceOffset - targetOffset bytes past the moved block's
        /// new end are zeroed: moving 10 bytes from 20 to 16 clears bytes 26 to 29.
        /// </summary>
        public unsafe void MoveBytes(int sourceOffset, int targetOffset, int size)
        {
            Segment segment = this.segments[this.currentSegmentIndex];

            BufferUtilities.MoveMemory(segment.Pointer + sourceOffset - segment.Offset,
                segment.Pointer + targetOffset - segment.Offset, size);

            BufferUtilities.ZeroMemory(segment.Pointer + targetOffset + size - segment.Offset,
                sourceOffset - targetOffset);
        }

        /// <summary>
        /// Disposes every segment, including spare ones kept for reuse, then empties the list.
        /// </summary>
        public void Dispose()
        {
            foreach (Segment segment in this.segments)
            {
                segment.Dispose();
            }

            this.segments.Clear();
            this.currentSegmentIndex = -1;
        }
    }


}
