/*
 * Wraps a byte array pinned by a GCHandle so its raw Address stays fixed for pointer code until
 * disposal; ManagedBufferSegment and PooledManagedBuffer address slices of it by adding an offset.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Buffers
{
    internal unsafe class ManagedBuffer : IManagedBuffer
    {
        private byte[] array;
        private GCHandle arrayPinHandle;

        public byte[] Array => this.array;

        /// <summary>
        /// Meaningful only while the pin handle is allocated; Dispose frees it.
        /// </summary>
        public IntPtr Address => this.arrayPinHandle.AddrOfPinnedObject();

        public int Length => this.array.Length;

        public ManagedBuffer( int size )
        {
            this.array = new byte[size];
            this.arrayPinHandle = GCHandle.Alloc( this.array, GCHandleType.Pinned );
        }

        /// <summary>
        /// The caller's array is pinned in place, not copied, so writes through Address show up in
        /// that array.
        /// </summary>
        public ManagedBuffer( byte[] array )
        {
            this.array = array;
            this.arrayPinHandle = GCHandle.Alloc( this.array, GCHandleType.Pinned );
        }

        ~ManagedBuffer()
        {
            this.Dispose( false );
        }

        public void Dispose()
        {
            this.Dispose( true );
        }

        public void Dispose( bool disposing )
        {
            if ( disposing )
            {
                GC.SuppressFinalize( this );
            }

            // Runs on both the Dispose and the finalizer path, releasing the pin so the garbage
            // collector may move or collect the array.
            this.arrayPinHandle.Free();
            this.array = null;
        }

        public ManagedBufferSegment GetSegment( int offset, int size )
        {
            return new ManagedBufferSegment( this, offset, size );
        }

        public byte[] ToArray()
        {
            // Returns the backing array itself, not a copy.
            return this.array;
        }

        public ManagedBufferSegment ToSegment()
        {
            return new ManagedBufferSegment( this, 0, this.Length );
        }
    }
}
