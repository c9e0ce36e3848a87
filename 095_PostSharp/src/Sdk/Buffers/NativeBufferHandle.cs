/*
 * A disposable view of a native buffer that can carry an object to notify on disposal. Disposing
 * the handle notifies that object, when one is present, and clears the handle's own buffer to the
 * null buffer.
 */
using System;

namespace PostSharp.Sdk.Buffers
{
    public struct NativeBufferHandle : IDisposable
    {
        readonly IDisposeBufferHandle buffer;
        NativeBuffer nativeBuffer;

        internal NativeBufferHandle(IDisposeBufferHandle buffer, NativeBuffer nativeBuffer)
        {
            this.buffer = buffer;
            this.nativeBuffer = nativeBuffer;
        }

        public NativeBuffer NativeBuffer { get { return this.nativeBuffer;  } }

        public void Dispose()
        {
            // Owners such as PooledNativeBuffer pass null, so disposing the handle leaves their
            // memory alone.
            if (this.buffer != null)
                this.buffer.DisposeBufferHandle();

            // This is a struct, so only this copy is cleared and other copies keep the old buffer.
            this.nativeBuffer = Buffers.NativeBuffer.Null;
        }
    }
}
