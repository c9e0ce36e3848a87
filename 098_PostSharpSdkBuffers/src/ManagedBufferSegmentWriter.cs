/*
 * Writes into one fixed ManagedBufferSegment that never grows: the whole segment is registered as
 * the writer's current segment at base offset 0, so every offset counts from the segment start.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Sdk.Buffers
{
    [SuppressMessage( "ReSharper", "SuspiciousTypeConversion.Global" )]
    internal unsafe class ManagedBufferSegmentWriter : BufferWriter
    {
        private readonly ManagedBufferSegment segment;

        public ManagedBufferSegmentWriter( ManagedBufferSegment buffer )
        {
            this.segment = buffer;
            this.SetCurrentSegment( 0, (byte*) buffer.Address, buffer.Length );
            base.CurrentPosition = (byte*) buffer.Address;
        }

        public override void AssertOnSameSegment( void* a, void* b )
        {
        }

        protected override void* OffsetToPointerImpl( int offset )
        {
            // Offsets count from the segment start, e.g. offset 5 maps to segment.Address + 5.
            return (void*) ( this.segment.Address + checked((int) offset) );
        }

        protected override int PointerToOffsetImpl( void* pointer )
        {
            if ( pointer < (void*) this.segment.Address || pointer >= (void*) ( this.segment.Address + this.segment.Length ) )
            {
                throw new AssertionFailedException( "Outside of bounds." );
            }

            return unchecked( (int) ( ( (byte*) pointer - (byte*) this.segment.Address ) / sizeof( byte ) ) );
        }

        /// <summary>
        /// Space cannot grow here: with a 16-byte segment, Offset 10 and a request for 8 bytes, 18
        /// exceeds 16 and it throws; otherwise it returns the cursor's address without moving it.
        /// </summary>
        protected override byte* ReserveImpl( int bytes )
        {
            if ( this.Offset + bytes > this.segment.Length )
            {
                throw new AssertionFailedException( "Buffer too small." );
            }

            return (byte*) this.segment.Address + this.Offset;
        }
    }
}
