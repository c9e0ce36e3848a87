using System;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Represents a buffer whose memory can be temporarily pinned,
    /// if it is allocated to a buffer of type <see cref="BufferType.Managed"/>.
    /// You need to call <see cref="IDisposable.Dispose"/> to unpin 
    /// the buffer when you don't need to access it anymore.
    /// </summary>
    internal struct PinnedBuffer : IDisposable
    {
        private NativeBuffer buffer;
        private GCHandle gcHandle;

        /// <summary>
        /// Initializes a new <see cref="PinnedBuffer"/>.
        /// </summary>
        /// <param name="buffer">Underlying buffer.</param>
        public PinnedBuffer( IBuffer buffer )
        {
            // A void native buffer means the data lives only in the managed array, which has to be
            // pinned so its address stays valid.
            if ( buffer.NativeBuffer.IsVoid )
            {
                this.gcHandle = GCHandle.Alloc( buffer.ManagedArray, GCHandleType.Pinned );
                this.buffer = new NativeBuffer(
                    this.gcHandle.AddrOfPinnedObject(),
                    buffer.ManagedArray.Length );
            }
            else
            {
                this.buffer = buffer.NativeBuffer;
                // A native buffer needs no pin. The default handle is not allocated, so Dispose
                // leaves this buffer untouched.
                this.gcHandle = new GCHandle();
            }
        }

        /// <summary>
        /// Gets the <see cref="NativeBuffer"/> corresponding to the underlying buffer.
        /// </summary>
        public NativeBuffer Buffer { get { return this.buffer; } }


        /// <summary>
        /// Unpins the buffer.
        /// </summary>
        public void Dispose()
        {
            if ( this.gcHandle.IsAllocated )
            {
                this.gcHandle.Free();
                // The address is cleared because it becomes invalid once the array is unpinned.
                this.buffer = NativeBuffer.Void;
            }
        }
    }
}
