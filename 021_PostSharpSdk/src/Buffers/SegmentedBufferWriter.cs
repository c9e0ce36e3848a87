/*
 * Collects written bytes in a chain of separate memory blocks rather than one growing array, and
 * records for each block the logical offset where its bytes start in the overall output. When the
 * base writer needs more room it calls ReserveImpl. That method shrinks the block in use to what
 * was actually written, then reuses or allocates the next block and makes it current. This keeps
 * block offsets contiguous, which the pointer/offset lookups, CopyTo and WriteToStream rely on.
 * Include splices another writer's blocks or an outside buffer into the chain without copying;
 * Reset keeps allocated blocks for reuse, while Dispose releases them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Buffers
{
    internal partial class SegmentedBufferWriter : BufferWriter, IDisposable
    {
        /// <summary>
        /// One block in the chain: Pointer and Size give its usable bytes, Offset where they begin
        /// in the output. Memory from the size constructor or from a HeapBuffer is owned and
        /// released by Dispose, while a plain NativeBuffer is only referenced.
        /// </summary>
        private class Segment
        {
            /// <summary>
            /// Logical position of the block's first byte; rewritten when the block is reused by
            /// ReserveImpl or spliced in by Include.
            /// </summary>
            public int Offset;
            private HeapBuffer heapBuffer;
            
            /// <summary>
            /// Start of the block; Dispose sets it to null, which is what IsDisposed tests.
            /// </summary>
            public unsafe byte* Pointer;

            /// <summary>
            /// Usable length. CloseCurrentSegment cuts it down to the bytes actually written, and
            /// Dispose sets it to -1, so a disposed block matches no pointer or offset in the
            /// lookups.
            /// </summary>
            public int Size;

            [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
            public unsafe Segment(int offset, NativeBuffer buffer)
            {
                this.Offset = offset;
                this.Pointer = (byte*) buffer.Address;
                this.Size = buffer.Length;
            }

            /// <summary>
            /// Keeps the heap buffer so that Dispose releases it together with the block.
            /// </summary>
            public Segment(int offset, HeapBuffer heapBuffer)
                : this(offset, heapBuffer.NativeBuffer)
            {
                this.Offset = offset;
                this.heapBuffer = heapBuffer;
            }
		
            /// <summary>
            /// Allocates a fresh managed block of the given size; the private constructor below
            /// points Pointer at its address.
            /// </summary>
            public Segment(int offset, int size)
                : this(offset, new ManagedBuffer(size))
            {
            }

            /// <summary>
            /// Set only for blocks allocated by the size constructor.
            /// </summary>
            public ManagedBuffer ManagedBuffer;

            private Segment(int offset, ManagedBuffer managedBuffer)
                : this(offset, new NativeBuffer(managedBuffer.Address, managedBuffer.Length))
            {
                this.ManagedBuffer = managedBuffer;
            }

            [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
            private unsafe void Dispose(bool disposing)
            {
                // The heap buffer is released on both the explicit and the finalizer path.
                if (this.heapBuffer != null)
                {
                    this.heapBuffer.Dispose();
                    this.heapBuffer = null;
                }

                // A buffer left to the finalizer frees its own pin.
                if (this.ManagedBuffer != null && disposing)
                {
                    this.ManagedBuffer.Dispose();
                    this.ManagedBuffer = null;
                }

                this.Pointer = null;
                this.Size = -1;

                if (disposing)
                {
                    // Only an explicit Dispose suppresses finalization; the finalizer path reaches
                    // here with disposing false.
                    GC.SuppressFinalize(this);
                }
            }

            public unsafe bool IsDisposed
            {
                get { return Pointer == null; }
            }

            public void Dispose()
            {
                this.Dispose(true);
            }

            ~Segment()
            {
                this.Dispose(false);
            }

            public override string ToString()
            {
                return string.Format("Offset={0:x}, Size={1}", this.Offset, this.Size);
            }
        }

        // default buffer size
        private const int bufferSize = 512;
    
        // List of segments.
        private readonly List<Segment> segments = new List<Segment>();

        // Size of newly created segments.
        private readonly int minSegmentSize;

        // Index of current segment in the 'segments' array.
        private int currentSegmentIndex = -1;

        public SegmentedBufferWriter()
            : this(bufferSize)
        {
        }

        /// <summary>
        /// The size is a floor: ReserveImpl never creates a block smaller than it.
        /// </summary>
        public SegmentedBufferWriter(int initialSegmentSize)
        {
            this.minSegmentSize = initialSegmentSize;
        }
		
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public unsafe void Reset()
        {
            // Allocated blocks stay in the list. With the index back at -1, the next ReserveImpl
            // reuses block 0 and the later ones in turn, zeroing each first.
            this.currentSegmentIndex = -1;
            this.CurrentPosition = null;
            this.SetCurrentSegment(0, null, 0);
        }
        
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        protected override unsafe int PointerToOffsetImpl(void* pointer)
        {
            // Linear search over all blocks. For a block at offset 512 and a pointer 10 bytes past
            // its start, the result is 522; a pointer in no block throws.
            foreach (Segment segment in this.segments)
            {
                if (pointer >= segment.Pointer && pointer < segment.Pointer + segment.Size)
                    return segment.Offset + (int)((byte*)pointer - segment.Pointer);
            }

            throw new ArgumentOutOfRangeException("pointer");
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        protected override unsafe void* OffsetToPointerImpl(int offset)
        {
            // Inverse of PointerToOffsetImpl: offset 522 in a block starting at 512 maps to its
            // Pointer + 10.
            foreach (Segment segment in this.segments)
            {
                if (offset >= segment.Offset && offset < segment.Offset + segment.Size)
                    return segment.Pointer + (offset - segment.Offset);
            }

            throw new ArgumentOutOfRangeException("offset");
        }
        
        private unsafe void CloseCurrentSegment()
        {
            if (this.currentSegmentIndex >= 0)
            {
				Segment segment = this.segments[this.currentSegmentIndex];
                // Example: a 512-byte block starting at offset 0 with 300 bytes written becomes
                // 300 bytes long, so the next block starts at 300 with no gap.
                int newSize = this.Offset - segment.Offset;
                segment.Size = newSize;
                this.SetCurrentSegment(segment.Offset, segment.Pointer, newSize);
            }
        }
		
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        protected override unsafe byte* ReserveImpl(int bytes)
        {
            // With the default floor, a request for 100 bytes still yields a 512-byte block.
            if (bytes < this.minSegmentSize)
                bytes = this.minSegmentSize;
            
            // Closing first leaves this.Offset at the end of the written data, and that value
            // becomes the new block's offset.
            this.CloseCurrentSegment();

            Segment segment;

            // Is there a segment following the current one, that we could reuse?
            if (this.currentSegmentIndex + 1 < this.segments.Count)
            {
                // Blocks past the current one exist only after Reset. The size compared is the one
                // left by an earlier close, not the original allocation.
                segment = this.segments[this.currentSegmentIndex + 1];

                if (segment.Size < bytes)
                {
                    // We need to replace the segment.
                    segment.Dispose();
                    segment = new Segment(this.Offset, bytes);
                    this.segments[this.currentSegmentIndex + 1] = segment;
                }
                else
                {
                    // We reuse existing segment.
                    // Zero-out the memory.
                    BufferUtilities.ZeroMemory(segment.Pointer, segment.Size);
                }

                // Better change the offset than create a new segment.
                segment.Offset = this.Offset;

            }
            else
            {
                segment = new Segment(this.Offset, bytes);
                this.segments.Add(segment);
            }

            // The whole block is handed to the base writer as free space, with CurrentPosition at
            // its start.
            this.SetCurrentSegment(segment.Offset, segment.Pointer, segment.Size);

            this.CurrentPosition = segment.Pointer;

            this.currentSegmentIndex++;

            return segment.Pointer;
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public unsafe void WriteToStream(Stream stream)
        {
            // Earlier blocks were closed, so their Size is their written length; the current
            // block's written length comes from this.Offset. Empty blocks are skipped before the
            // disposed check, and each other block is copied to a temporary array and written in
            // order.
            for (int i = 0; i <= this.currentSegmentIndex; i++)
            {
                Segment segment = this.segments[i];
                int length;

                if (i == this.currentSegmentIndex)
                    length = this.Offset - segment.Offset;
                else
                    length = segment.Size;

                if (length == 0)
                    continue;

                if (segment.IsDisposed)
                    throw new ObjectDisposedException("This buffer segment has been disposed.");

                byte[] array = new byte[length];
                BufferUtilities.CopyMemory(segment.Pointer, array);
                stream.Write(array, 0, length);
            }
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public override unsafe void AssertOnSameSegment(void* a, void* b)
        {
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public unsafe byte[] ToArray()
        {
            // Exactly this.Offset bytes are allocated, and CopyTo places each block at its own
            // Offset, so the result depends on offsets running contiguously from zero.
            byte[] byteArray = new byte[this.Offset];
            fixed (byte* pinnedByteArray = byteArray)
                this.CopyTo(pinnedByteArray);

            return byteArray;
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public unsafe void CopyTo(byte* pArray)
        {
            // The destination must hold at least this.Offset bytes. Unlike WriteToStream, this
            // loop does not skip zero-length blocks or check for disposed ones.
            for (int i = 0; i <= this.currentSegmentIndex; i++)
            {
                Segment segment = this.segments[i];
                int length;

                if (i == this.currentSegmentIndex)
                    length = this.Offset - segment.Offset;
                else
                    length = segment.Size;

                BufferUtilities.CopyMemory(segment.Pointer, pArray + segment.Offset, length);
            }
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public unsafe IManagedBuffer ToBuffer()
        {
            // With only the first block in use, its memory and the written length go into a
            // NativeBuffer instead of through ToArray; otherwise the blocks are gathered into a
            // new array.
            if (this.currentSegmentIndex == 0)
                return new NativeBuffer((IntPtr)this.segments[0].Pointer, this.Offset, null).ToManagedBuffer();
            else
                return new ManagedBuffer(this.ToArray());
        }

        /// <summary>
        /// Includes a specified <see cref="SegmentedBufferWriter"/>, without copying its content.
        /// The specified <see cref="SegmentedBufferWriter"/> is disposed in the process.
        /// </summary>
        /// <param name="includedBufferWriter">The <see cref="SegmentedBufferWriter"/> to be included.</param>
        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public unsafe void Include(SegmentedBufferWriter includedBufferWriter)
        {
            // If nothing was written in the other writer, there is nothing to splice, and the
            // other writer is left undisposed.
            if (includedBufferWriter.Offset == 0)
                return;

            // Both writers are closed so that every block's Size reflects its written bytes before
            // the offsets are recomputed.
            this.CloseCurrentSegment();
            includedBufferWriter.CloseCurrentSegment();

            // Take segments from the other writer.
            int includedCount = includedBufferWriter.currentSegmentIndex + 1;
            // Only the used blocks move. Unused blocks left by Reset stay in the other writer and
            // are released by its Dispose.
            List<Segment> includedSegments = includedBufferWriter.segments.GetRange(0, includedCount);
            this.segments.InsertRange(this.currentSegmentIndex + 1, includedSegments);

            // Adjust offsets.
            int offset = this.Offset;
            // Example: with this.Offset at 300 and moved blocks of 512 and 40 bytes, the new
            // offsets are 300 and 812.
            foreach (Segment segment in includedSegments)
            {
                segment.Offset = offset;
                offset += segment.Size;
            }

            // Adjust the current segment.
            this.currentSegmentIndex += includedSegments.Count;
            Segment currentSegment = this.segments[this.currentSegmentIndex];
            // The last spliced block becomes current, bounded by its closed size, so the next
            // write past its data reserves a new block. CurrentPosition is the other writer's end
            // pointer inside that block.
            this.SetCurrentSegment(currentSegment.Offset, currentSegment.Pointer, currentSegment.Size);
            this.CurrentPosition = includedBufferWriter.CurrentPosition;

            // Annihilate the other builder.
            includedBufferWriter.segments.RemoveRange(0, includedCount);
            includedBufferWriter.Dispose();
        }

        /// <summary>
        /// Includes a specified <see cref="NativeBuffer"/>, without copying its content.
        /// </summary>
        /// <param name="buffer">The <see cref="NativeBuffer"/> to be included.</param>
        public void Include( NativeBuffer buffer )
        {
            // The block only references the buffer's memory, and all of it counts as written.
            Segment segment = new Segment(this.Offset, buffer);
            this.Include(segment, buffer.Length);
        }

        /// <summary>
        /// Includes a specified <see cref="HeapBuffer"/>, without copying its content.
        /// </summary>
        /// <param name="buffer">The <see cref="HeapBuffer"/> to be included.</param>
        internal void Include(HeapBuffer buffer, int count)
        {
            // The block takes over the heap buffer and releases it on Dispose; only the first
            // count bytes count as written.
            Segment segment = new Segment(this.Offset, buffer);
            this.Include(segment, count);
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        private unsafe void Include(Segment segment, int count)
        {
            this.CloseCurrentSegment();

            // The block is inserted right after the current one, ahead of any reusable blocks left
            // by Reset. Its full Size stays available, so writing continues at Pointer + count in
            // any spare room.
            this.segments.Insert(this.currentSegmentIndex + 1, segment);
            this.currentSegmentIndex++;
            this.SetCurrentSegment(segment.Offset, segment.Pointer, segment.Size);
            this.CurrentPosition = segment.Pointer + count;
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public unsafe void MoveBytes(int sourceOffset, int targetOffset, int size)
        {
            // Both ranges must lie in the current block, since only its pointer is used. Example:
            // source 120, target 100, size 30 moves bytes 120–149 to 100–129, then zeroes the
            // vacated 130–149 (20 bytes).
            Segment segment = this.segments[this.currentSegmentIndex];
            
            BufferUtilities.MoveMemory(segment.Pointer + sourceOffset - segment.Offset, segment.Pointer + targetOffset-segment.Offset, size);

            BufferUtilities.ZeroMemory(segment.Pointer + targetOffset + size - segment.Offset, sourceOffset - targetOffset);
        }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public void Dispose()
        {
            // Releases every block, including those kept by Reset; the base writer's position is
            // not touched here.
            foreach (Segment segment in this.segments)
                segment.Dispose();

            this.segments.Clear();
            this.currentSegmentIndex = -1;
        }
    }
}
