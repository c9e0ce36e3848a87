using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// The members the binary writer (100's <c>PeWriter</c>, heap writers) uses on <see cref="SegmentedBufferWriter"/>:
    /// the written bytes as segments of managed buffers.
    /// </summary>
    internal partial class SegmentedBufferWriter : IEnumerable<ManagedBufferSegment>
    {
        /// <summary>
        /// Gets the bytes from an offset of the writer, which must lie within one segment, so that they can be
        /// patched after the writer has moved on (e.g. the module id).
        /// </summary>
        public ManagedBufferSegment GetSegment( int offset, int size )
        {
            var segment = this.FindSegment( offset );
            return new ManagedBufferSegment( GetManagedBuffer( segment ), offset - segment.Offset, size );
        }

        private Segment FindSegment( int offset )
        {
            for ( int i = 0; i <= this.currentSegmentIndex; i++ )
            {
                var segment = this.segments[i];
                if ( offset >= segment.Offset && offset < segment.Offset + Math.Max( segment.Size, this.GetWrittenLength( i ) ) )
                {
                    return segment;
                }
            }

            throw new ArgumentOutOfRangeException( nameof(offset) );
        }

        private int GetWrittenLength( int index )
            => index == this.currentSegmentIndex ? this.Offset - this.segments[index].Offset : this.segments[index].Size;

        /// <summary>
        /// Segments included from native memory have no managed buffer; a copy of their bytes is made on first request.
        /// </summary>
        private static unsafe ManagedBuffer GetManagedBuffer( Segment segment )
        {
            if ( segment.ManagedBuffer == null )
            {
                var copy = new ManagedBuffer( segment.Size );
                BufferUtilities.CopyMemory( segment.Pointer, (byte*) copy.Address, segment.Size );
                segment.ManagedBuffer = copy;
            }

            return segment.ManagedBuffer;
        }

        /// <summary>
        /// Reserves bytes at the current offset, to be filled later through the returned segment (e.g. the strong-name
        /// signature, computed once the rest of the image is written).
        /// </summary>
        public unsafe ManagedBufferSegment ReserveSegment( int size )
        {
            this.Reserve( size );
            int offset = this.Offset;
            this.Move( size );
            return this.GetSegment( offset, size );
        }

        /// <summary>
        /// Appends the first bytes of a buffer.
        /// </summary>
        public unsafe void Include( IManagedBuffer buffer, int count )
        {
            this.WriteBytes( (byte*) buffer.Address, count );
        }

        /// <summary>
        /// Enumerates the written bytes, segment by segment, in offset order.
        /// </summary>
        public IEnumerator<ManagedBufferSegment> GetEnumerator()
        {
            for ( int i = 0; i <= this.currentSegmentIndex; i++ )
            {
                int length = this.GetWrittenLength( i );
                if ( length > 0 )
                {
                    yield return new ManagedBufferSegment( GetManagedBuffer( this.segments[i] ), 0, length );
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
