using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Guarantees that the native buffer is valid. It will release the underlying byte array, if any,
    /// when disposed.
    /// The <see cref="NativeBufferHandle"/> cannot be used beyond the <c>using</c> block.
    /// </summary>
    public struct NativeBufferHandle : IDisposable
    {
        private readonly IDisposeBufferHandle buffer;
        private NativeBuffer nativeBuffer;

        internal NativeBufferHandle(IDisposeBufferHandle buffer, NativeBuffer nativeBuffer)
        {
            this.buffer = buffer;
            this.nativeBuffer = nativeBuffer;
        }

        /// <summary>
        /// Gets the native buffer. Make sure that the <see cref="NativeBufferHandle"/> is not destroyed
        /// while it is accessed.
        /// </summary>
        public NativeBuffer NativeBuffer
        {
            get {return this.nativeBuffer;}
        }

        /// <summary>
        /// Invalidates the native buffer.
        /// </summary>
        public void Dispose()
        {
            if (this.buffer != null)
            {
                this.buffer.DiposeBufferHandle();
            }

            this.nativeBuffer = NativeBuffer.Null;
        }
    }
}
