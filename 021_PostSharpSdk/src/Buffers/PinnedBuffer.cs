/*
 * Pins a byte array with a GC handle so its address stays fixed, and exposes that address and the
 * array's length as a NativeBuffer beside the array itself. Dispose and DiposeBufferHandle both
 * release the pin and reset NativeBuffer to NativeBuffer.Null.
 */
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace PostSharp.Sdk.Buffers
{
    internal class PinnedBuffer : IDisposeBufferHandle
    {
        private GCHandle gcHandle;

        public PinnedBuffer(byte[] buffer)
        {
            this.Array = buffer;
            this.gcHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            this.NativeBuffer = new NativeBuffer(this.gcHandle.AddrOfPinnedObject(), buffer.Length, null);
        }

        public byte[] Array { get; private set; }
        public NativeBuffer NativeBuffer { get; private set; }

        [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
        public void Dispose()
        {
            // The IsAllocated check makes a second Dispose do nothing, rather than call Free on a
            // handle that was already released.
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

        public void DiposeBufferHandle()
        {
            this.Dispose();
        }
    }
}
