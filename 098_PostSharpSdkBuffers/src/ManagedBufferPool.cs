using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// A pool of <see cref="ManagedBuffer"/> all of the same size.
    /// </summary>
    internal class ManagedBufferPool : Pool<PooledManagedBuffer>, IDisposable
    {
        // Size of ManagedBuffer allocated for pooled buffers. Different pool implementations might allocate ManagedBuffer of the same size.
        // Using the same size for ManagedBuffers means that ManagedBuffers allocated by different pools can be pooled together.
        private const int primaryBufferSize = 128 * 1024;

        // The size of each of the PooledManagedBuffer instances comprising a ManagedBuffer. This size is specific to this pool and 
        // can be different for different pools.
        private readonly int bufferSize;

        private ManagedBuffer currentBuffer;
        private int currentBufferOffset;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagedBufferPool"/> class.
        /// </summary>
        public ManagedBufferPool( int bufferSize )
        {
            if ( HammingWeight( bufferSize ) != 1 && bufferSize >= primaryBufferSize )
            {
                throw new ArgumentOutOfRangeException( nameof(bufferSize) );
            }

            this.bufferSize = bufferSize;
        }

        protected override PooledManagedBuffer CreateItem()
        {
            if ( currentBuffer == null )
            {
                this.currentBuffer = new ManagedBuffer( new byte[ManagedBufferPool.primaryBufferSize] );
            }

            var buffer = new PooledManagedBuffer( this, this.currentBuffer, this.currentBufferOffset, this.bufferSize );

            this.currentBufferOffset += this.bufferSize;

            if ( this.currentBufferOffset == currentBuffer.Length )
            {
                this.currentBuffer = null;
                this.currentBufferOffset = 0;
            }

            return buffer;
        }

        protected override bool IsItemValid( PooledManagedBuffer item ) => item.Length == this.bufferSize;

        protected override void ReactivateItem( PooledManagedBuffer item )
        {
            item.Recycle();
        }

        protected override void DisposeItem( PooledManagedBuffer item )
        {
        }

        private static int HammingWeight( int x )
        {
            x -= ( x >> 1 ) & 0x55555555;
            x = ( x & 0x33333333 ) + ( ( x >> 2 ) & 0x33333333 );
            x = x + ( x >> 4 ) & 0x0F0F0F0F;
            return ( x * ( 0x01010101 ) ) >> 24;
        }


        public void Dispose() => this.currentBuffer?.Dispose();
    }
}
