/*
 * Routes buffer requests to four ManagedBufferPool instances of 64, 256, 1024 and 4096 bytes, and
 * sends released buffers back to the pool whose size matches.
 */
namespace PostSharp.Sdk.Buffers
{
    internal static class ManagedBufferSource
    {
        private static readonly int[] sizes;
        private static readonly ManagedBufferPool[] pools;

        static ManagedBufferSource()
        {
            ManagedBufferSource.sizes = new int[] {64, 256, 1024, 4096};
            ManagedBufferSource.pools = new ManagedBufferPool[ManagedBufferSource.sizes.Length];

            for ( int i = 0; i < ManagedBufferSource.sizes.Length; i++ )
            {
                ManagedBufferSource.pools[i] = new ManagedBufferPool( ManagedBufferSource.sizes[i] );
            }
        }

        public static PooledManagedBuffer Acquire( int size )
        {
            for ( int i = 0; i < ManagedBufferSource.sizes.Length; i++ )
            {
                // The comparison is strict: 63 bytes goes to the 64-byte pool, 64 bytes to the
                // 256-byte pool, and 4096 or more falls through to return null.
                if ( size < ManagedBufferSource.sizes[i] )
                {
                    return ManagedBufferSource.pools[i].Acquire();
                }
            }

            return null;
        }

        public static void Release( PooledManagedBuffer buffer )
        {
            for ( int i = 0; i < ManagedBufferSource.sizes.Length; i++ )
            {
                // Matching is on exact length, so a buffer of any other length reaches the
                // InvalidOperationException below.
                if ( buffer.Length == ManagedBufferSource.sizes[i] )
                {
                    ManagedBufferSource.pools[i].Release( buffer );
                    return;
                }
            }

            throw new System.InvalidOperationException();
        }
    }
}
