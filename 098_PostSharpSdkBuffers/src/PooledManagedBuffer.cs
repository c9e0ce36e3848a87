/*
 * A fixed-size slice of a shared ManagedBuffer handed out by ManagedBufferPool; Address and
 * segments add Offset to the shared buffer's address, and disposal returns the slice to its pool
 * rather than freeing memory.
 */
using System;

namespace PostSharp.Sdk.Buffers
{
    internal unsafe class PooledManagedBuffer : IManagedBuffer
    {
        private readonly ManagedBufferPool pool;

        public ManagedBuffer UnderlyingBuffer { get; }

        public int Offset { get; }

        public int Length { get; }

        public IntPtr Address => this.UnderlyingBuffer.Address.AddBytes( this.Offset );

        public PooledManagedBuffer( ManagedBufferPool pool, ManagedBuffer buffer, int offset, int length )
        {
            this.pool = pool;
            this.UnderlyingBuffer = buffer;
            this.Offset = offset;
            this.Length = length;
        }

        ~PooledManagedBuffer()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            this.pool.Release( this );
        }

        /// <summary>
        /// Zeroes the slice so a reacquired buffer starts with all bytes zero; the pool calls this
        /// on reuse.
        /// </summary>
        public void Recycle()
        {
            BufferUtilities.ZeroMemory( (byte*) Address, this.Length );
        }

        public ManagedBufferSegment GetSegment( int offset, int size )
        {
            // offset counts from this slice: with Offset 256, GetSegment(10, 20) covers bytes 266
            // to 285 of the shared array.
            return new ManagedBufferSegment( this.UnderlyingBuffer, this.Offset + offset, size );
        }

        public byte[] ToArray()
        {
            return this.ToSegment().ToArray();
        }

        public ManagedBufferSegment ToSegment()
        {
            return new ManagedBufferSegment( this.UnderlyingBuffer, this.Offset, this.Length );
        }
    }
}
