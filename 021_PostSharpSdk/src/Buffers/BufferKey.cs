/*
 * Wraps an IBuffer so that it can serve as a hash key compared by content. The constructor hashes
 * the buffer's bytes once through a native handle. Equals first rejects keys whose hash or length
 * differ, and only then compares the bytes of both buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Object to be used as a cache key on buffer comparison.
    /// </summary>
    /// <remarks>
    /// In order to avoid excessive memory copy me memoize the hashcode.
    /// </remarks>
    struct BufferKey
    {
        private readonly int hashCode;
        private readonly IBuffer buffer;

        public unsafe BufferKey(IBuffer buffer)
        {
            this.buffer = buffer;

            using ( NativeBufferHandle nativeBufferHandle = buffer.GetNativeBuffer() ) 
            {
                // The hash is computed once here and stored, so lookups never rehash the bytes; if
                // the buffer's content changes later, the stored hash no longer matches it.
                this.hashCode = BufferUtilities.HashMemory((byte*) nativeBufferHandle.NativeBuffer.Address, buffer.Length);
            }
        }

        public IBuffer Buffer {get {return this.buffer;}}

        public override int GetHashCode()
        {
            return this.hashCode;
        }

        public override unsafe bool Equals(object obj)
        {
            // The cast assumes obj is a BufferKey; any other object type throws
            // InvalidCastException.
            BufferKey other = (BufferKey) obj;

            if (this.hashCode != other.hashCode)
            {
                return false; // Optimization
            }

            int length = this.buffer.Length;

            if (length != other.buffer.Length)
            {
                return false;
            }

            using ( NativeBufferHandle ownerData = this.buffer.GetNativeBuffer() ) 
            {
                using ( NativeBufferHandle otherData = other.buffer.GetNativeBuffer() ) 
                {
                    NativeBuffer ownerNativeBuffer = ownerData.NativeBuffer;
                    NativeBuffer otherNativeBuffer = otherData.NativeBuffer;

                    return BufferUtilities.CompareMemory((byte*) ownerNativeBuffer.Address, (byte*) otherNativeBuffer.Address, length);
                }
            }
        }
    }
}
