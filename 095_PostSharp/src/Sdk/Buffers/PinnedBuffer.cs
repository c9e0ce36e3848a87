/*
 * Pins a managed byte array with a GCHandle so the garbage collector cannot move it. It then
 * exposes the array's fixed address as a NativeBuffer for pointer-based code.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Buffers
{
    internal class PinnedBuffer : IDisposeBufferHandle
    {
        private GCHandle gcHandle;

        public PinnedBuffer( byte[] buffer )
        {
            this.Array = buffer;
            this.gcHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);

            this.NativeBuffer = new NativeBuffer(
                this.gcHandle.AddrOfPinnedObject(),
                buffer.Length);
        }

        /// <summary>
        /// Releases the pin if Dispose was never called.
        /// </summary>
        ~PinnedBuffer()
        {
            this.Dispose();
        }

        public byte[] Array { get; private set; }
        public NativeBuffer NativeBuffer { get; private set; }

        /// <summary>
        /// A second call does nothing, because IsAllocated turns false after Free. The NativeBuffer
        /// is replaced with NativeBuffer.Null so the old address is no longer handed out.
        /// </summary>
        public void Dispose()
        {
            if (this.gcHandle.IsAllocated)
            {
                this.gcHandle.Free();
                this.NativeBuffer = NativeBuffer.Null;
            }
        }

        public byte[] ToArray()
        {
            return this.Array;
        }

        public int Length
        {
            get { return this.Array.Length; }
        }

        public void DisposeBufferHandle()
        {
            this.Dispose();
        }
    }
}
