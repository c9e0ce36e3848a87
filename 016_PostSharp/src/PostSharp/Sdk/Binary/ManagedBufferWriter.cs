/*
 * Builds a growable in-memory write buffer as an ordered list of segments, each a pinned pooled
 * array or a wrapped native block, laid end to end at increasing logical offsets. The base writer
 * calls ReserveImpl when it needs room; the current segment is then trimmed to what was written
 * and the next one is reused or allocated. Include splices whole segments from other writers or
 * buffers in without copying their bytes. WriteToStream, ToArray and ToBuffer read the segments
 * back in order up to the current index.
 */
#define ASSERT


using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Specialization of <see cref="BufferWriter"/> that creates a memory buffer dynamically, by allocating memory chunks.
    /// </summary>
    internal class ManagedBufferWriter : BufferWriter, IDisposable
    {
        #region Fields
        /// <summary>
        /// Default minimum segment size, used by the parameterless constructor.
        /// </summary>
        private const int bufferSize = 512;

        /// <summary>
        /// Any reservation smaller than this is rounded up to it, so small writes share one
        /// segment.
        /// </summary>
        private readonly int minSegmentSize;
        /// <summary>
        /// Index in segments of the segment being written. -1 means none; ReserveImpl then starts
        /// at slot 0.
        /// </summary>
        private int currentSegmentIndex = -1;

        /// <summary>
        /// Segments up to currentSegmentIndex hold data. Those after it are leftovers from a Reset,
        /// kept for ReserveImpl to reuse.
        /// </summary>
        private readonly List<Segment> segments = new List<Segment>();

        #endregion

        #region Methods

        /// <summary>
        /// Creates a new <see cref="ManagedBufferWriter"/>.
        /// </summary>
        public ManagedBufferWriter()
            : this( bufferSize )
        {
        }

        /// <summary>
        /// Initializes an instance <see cref="ManagedBufferWriter"/>.
        /// </summary>
        /// <param name="initialSegmentSize">Initial size of the buffer.</param>
        public ManagedBufferWriter( int initialSegmentSize )
        {
            this.minSegmentSize = initialSegmentSize;
        }

        /// <summary>
        /// Resets the current instance of <see cref="ManagedBufferWriter"/>, but does
        /// not free any resources.
        /// </summary>
        public unsafe void Reset()
        {
            // Segments stay allocated; the next ReserveImpl reuses them in order from slot 0 if
            // they are large enough.
            this.currentSegmentIndex = -1;
            this.CurrentPosition = null;
            this.SetCurrentSegment( 0, null, 0 );
        }

        protected override unsafe void* OffsetToPointerImpl( int offset )
        {
            // Linear search for the segment whose range [Offset, Offset+Size) holds the offset.
            // For example, offset 600 in a segment at 512 of size 512 gives Pointer+88.
            foreach ( Segment segment in this.segments )
            {
                if ( offset >= segment.Offset && offset < segment.Offset + segment.Size )
                {
                    return segment.Pointer + offset - segment.Offset;
                }
            }
            throw new ArgumentOutOfRangeException( "offset" );
        }

        private unsafe void CloseCurrentSegment()
        {
            // Sets the segment's Size to the bytes actually written, so the next segment's Offset
            // continues right after it. For example, a segment starting at 512 with writer Offset
            // 700 becomes Size 188.
            if ( this.currentSegmentIndex >= 0 )
            {
                Segment current = this.segments[this.currentSegmentIndex];
                int currentSize = this.Offset - current.Offset;
                current.Size = currentSize;
                this.SetCurrentSegment( current.Offset, current.Pointer, currentSize );
            }
        }

        protected override unsafe byte* ReserveImpl( int bytes )
        {
            // The request only sets a lower bound; the segment may be larger, and the base writer
            // receives its real size through SetCurrentSegment.
            if ( bytes < this.minSegmentSize )
                bytes = this.minSegmentSize;

            // Must run before the current Offset is used as the new segment's start, so segments
            // stay contiguous.
            this.CloseCurrentSegment();

            Segment segment;

            if ( this.currentSegmentIndex + 1 < this.segments.Count )
            {
                segment = this.segments[this.currentSegmentIndex + 1];
                // A slot kept from before a Reset is reused only if it is a pooled segment at
                // least as large as the request. Otherwise it is disposed and replaced in place.
                if ( segment.Buffer == null || segment.Size < bytes )
                {
                    segment.Dispose();
                    segment = new Segment( this.Offset, bytes );
                    this.segments[this.currentSegmentIndex + 1] = segment;
                }
                else
                {
                    segment.Buffer.AssertNotDisposed();
                    // A reused pooled array is cleared so bytes from the earlier use cannot leak
                    // into the new output.
                    BufferUtilities.ZeroMemory( segment.Pointer, segment.Buffer.Buffer.Length );
                }

                segment.Offset = this.Offset;
            }
            else
            {
                segment = new Segment( this.Offset, bytes );
                this.segments.Add( segment );
            }

            this.SetCurrentSegment( segment.Offset, segment.Pointer, segment.Size );
            this.CurrentPosition = segment.Pointer;
            // The index is advanced last because the branches above address the new slot as
            // currentSegmentIndex + 1.
            this.currentSegmentIndex++;


            return segment.Pointer;
        }

        /// <summary>
        /// Copies the current buffer to a <see cref="System.IO.Stream"/>.
        /// </summary>
        /// <param name="stream">The target <see cref="System.IO.Stream"/>.</param>
        public unsafe override void WriteToStream( System.IO.Stream stream )
        {
            for ( int i = 0; i <= this.currentSegmentIndex; i++ )
            {
                Segment segment = this.segments[i];
                int size;
                // The current segment has not been closed, so its Size is still the full capacity;
                // the written length comes from the writer Offset.
                if ( i == this.currentSegmentIndex )
                {
                    size = this.Offset - segment.Offset;
                }
                else
                {
                    size = segment.Size;
                }

                if ( size == 0 )
                    continue;

                if ( segment.IsDisposed )
                {
                    throw new ObjectDisposedException( "This buffer segment has been disposed." );
                }

                byte[] temporaryBuffer;
                // A pooled segment's array is pinned and Pointer is its start, so the array is
                // written directly. A native segment is first copied into a temporary array.
                if ( segment.Buffer != null )
                {
                    segment.Buffer.AssertNotDisposed();
                    temporaryBuffer = segment.Buffer.Buffer;
                }
                else
                {
                    temporaryBuffer = new byte[size];
                    BufferUtilities.CopyMemory( segment.Pointer, temporaryBuffer );
                }

                stream.Write( temporaryBuffer, 0, size );
            }
        }

        public unsafe override void AssertOnSameSegment( void* a, void* b )
        {
            foreach ( Segment segment in this.segments )
            {
                // Only a pointer a that falls inside some segment is checked. If a lies in no
                // segment, nothing is thrown.
                if ( a >= segment.Pointer && a < segment.Pointer + segment.Size )
                {
                    if ( b < segment.Pointer || b >= segment.Pointer + segment.Size )
                    {
                        throw new AssertionFailedException( "Pointers are not on the same segment." );
                    }
                }
            }            
        }

        /// <summary>
        /// Creates an array containing the current buffer.
        /// </summary>
        /// <returns>A new array of the same size as the <see cref="BufferWriter.Offset"/> property.</returns>
        public unsafe byte[] ToArray()
        {
            // Each segment is copied to its own logical Offset in the array, so the segments must
            // be contiguous from 0 up to Offset.
            byte[] array = new byte[this.Offset];

            fixed ( byte* pArray = array )
            {
                for ( int i = 0; i <= this.currentSegmentIndex; i++ )
                {
                    Segment segment = this.segments[i];
                    int size;
                    if ( i == this.currentSegmentIndex )
                    {
                        size = this.Offset - segment.Offset;
                    }
                    else
                    {
                        size = segment.Size;
                    }

                    BufferUtilities.CopyMemory( segment.Pointer, pArray + segment.Offset, size );
                }
            }

            return array;
        }


        public unsafe IBuffer ToBuffer()
        {
            // With exactly one segment, its pointer is wrapped directly instead of calling
            // ToArray. With more, the segments are flattened into one new array.
            if ( this.currentSegmentIndex == 0 )
            {
                return new NativeBuffer( (IntPtr) this.segments[0].Pointer, this.Offset );
            }
            else
            {
                return new ManagedBuffer( this.ToArray() );
            }
        }

        /// <summary>
        /// One block of the buffer. Offset is its logical start in the writer, Pointer its memory,
        /// and Size its capacity, or its written length once closed.
        /// </summary>
        private class Segment
        {
            public int Offset;

            public PooledBuffer Buffer;


            public unsafe byte* Pointer;
            private GCHandle gcHandle;


            public int Size;

            /// <summary>
            /// Wraps caller-owned native memory. It has no Buffer and no GCHandle, so Dispose only
            /// clears Pointer and Size.
            /// </summary>
            public unsafe Segment( int offset, NativeBuffer buffer )
            {
                this.Offset = offset;
                this.Pointer = (byte*) buffer.Origin.ToPointer();
                this.Size = buffer.Size;
            }

            public unsafe Segment( int offset, PooledBuffer buffer )
            {
                this.Offset = offset;
                this.Buffer = buffer;
                this.Size = buffer.Buffer.Length;
                // The pooled array is pinned so that Pointer stays valid until Dispose frees the
                // handle.
                this.gcHandle = GCHandle.Alloc( this.Buffer.Buffer, GCHandleType.Pinned );
                this.Pointer = (byte*) this.gcHandle.AddrOfPinnedObject().ToPointer();
            }


            public Segment( int offset, int size )
                : this( offset, PooledBuffer.GetBuffer( size ) )
            {
            }

            private unsafe void Dispose( bool disposing )
            {
                if ( this.gcHandle.IsAllocated )
                {
                    this.gcHandle.Free();
                }

                if ( this.Buffer != null )
                {
                    this.Buffer.Dispose();
                    this.Buffer = null;
                }

                // A null Pointer is what IsDisposed checks. A Size of -1 keeps a disposed segment
                // from matching any offset range.
                this.Pointer = null;
                this.Size = -1;

                if ( disposing )
                    GC.SuppressFinalize( this );
            }

            public unsafe bool IsDisposed
            {
                get { return this.Pointer == null; }
            }

            public void Dispose()
            {
                this.Dispose( true );
            }

            ~Segment()
            {
                this.Dispose( false );
            }
        }

        /// <summary>
        /// Incorporates another instance of <see cref="ManagedBufferWriter"/> to the current instance.
        /// </summary>
        /// <param name="includedBufferWriter">Another instance of <see cref="ManagedBufferWriter"/>. Must not be used
        /// after running this method.</param>
        public unsafe void Include( ManagedBufferWriter includedBufferWriter )
        {
            // An empty writer contributes nothing and is left untouched.
            if ( includedBufferWriter.Offset == 0 )
                return;

            this.CloseCurrentSegment();
            // Closing both writers trims their last written segments to real sizes, so the
            // renumbered offsets below are contiguous.
            includedBufferWriter.CloseCurrentSegment();

            // Slots after the included writer's current segment hold no data, so they are disposed
            // and dropped rather than spliced in.
            int staleIndex = includedBufferWriter.currentSegmentIndex + 1;
            for ( int i = staleIndex; i < includedBufferWriter.segments.Count; i++ )
                includedBufferWriter.segments[i].Dispose();
            includedBufferWriter.segments.RemoveRange( staleIndex, includedBufferWriter.segments.Count - staleIndex );

            this.segments.InsertRange( this.currentSegmentIndex + 1, includedBufferWriter.segments );

            int offset = this.Offset;
            // The spliced segments are renumbered to continue from this writer's Offset. For
            // example, with Offset 1000 and included sizes 512 and 88, they start at 1000 and
            // 1512.
            foreach ( Segment segment in includedBufferWriter.segments )
            {
                segment.Offset = offset;
                offset += segment.Size;
            }


            this.currentSegmentIndex += includedBufferWriter.segments.Count;
            Segment lastSegment = this.segments[this.currentSegmentIndex];

            this.SetCurrentSegment( lastSegment.Offset, lastSegment.Pointer, lastSegment.Size );
            // Writing resumes where the included writer stopped, inside its last segment.
            this.CurrentPosition = includedBufferWriter.CurrentPosition;

            // The list is emptied first so the included writer's Dispose does not dispose segments
            // this writer now owns.
            includedBufferWriter.segments.Clear();
            includedBufferWriter.Dispose();
        }

        /// <summary>
        /// Adds an immutable <see cref="NativeBuffer"/> to the current buffer.
        /// </summary>
        /// <param name="buffer">The buffer to include.</param>
        public void Include( NativeBuffer buffer )
        {
            Segment segment = new Segment( this.Offset, buffer );
            this.Include( segment, buffer.Size );
        }

        /// <summary>
        /// Adds a <see cref="PooledBuffer"/> to the current buffer.
        /// </summary>
        public void Include( PooledBuffer buffer, int count )
        {
            Segment segment = new Segment( this.Offset, buffer );
            this.Include( segment, count );
        }


        private unsafe void Include( Segment segment, int count )
        {
            this.CloseCurrentSegment();

            // The new segment goes right after the current one. Any reused slots that were after
            // it shift one place later.
            this.segments.Insert( this.currentSegmentIndex + 1, segment );
            this.currentSegmentIndex++;
            this.SetCurrentSegment( segment.Offset, segment.Pointer, segment.Size );

            // The first count bytes of the included buffer are treated as already written; later
            // writes follow them.
            this.CurrentPosition = segment.Pointer + count;
        }

        /// <summary>
        /// Moves bytes in the current buffer.
        /// </summary>
        /// <param name="sourceOffset">Offset of bytes to be moved.</param>
        /// <param name="targetOffset">New position for the bytes.</param>
        /// <param name="size">Number of bytes to be moved.</param>
        public unsafe void MoveBytes( int sourceOffset, int targetOffset, int size )
        {
            // Moves are limited to the current segment, backward only, and both ranges must lie
            // within it and below Offset.
            Segment segment = this.segments[this.currentSegmentIndex];
            if ( targetOffset > sourceOffset )
                throw new ArgumentOutOfRangeException( "targetOffset", "Can only move backward." );

            if ( sourceOffset < segment.Offset || targetOffset < segment.Offset || sourceOffset + size > this.Offset ||
                 targetOffset + size > this.Offset )
                throw new ArgumentOutOfRangeException();

            BufferUtilities.MoveMemory
                (
                    segment.Pointer + sourceOffset - segment.Offset,
                    segment.Pointer + targetOffset - segment.Offset,
                    size
                );

            // The gap left at the end is zeroed. For example, source 120, target 100, size 30
            // moves bytes 120–149 to 100–129 and clears 130–149.
            BufferUtilities.ZeroMemory
                (
                    segment.Pointer + targetOffset + size - segment.Offset,
                    sourceOffset - targetOffset
                );
        }

        public void Dispose()
        {
            // Every segment is disposed, including reusable ones kept by Reset, which releases
            // their pins and pooled arrays.
            foreach ( Segment segment in this.segments )
                segment.Dispose();

            this.segments.Clear();
            this.currentSegmentIndex = -1;
        }

        #endregion
    }
}
