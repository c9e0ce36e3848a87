/*
 * Uses a buffer's byte content as a hash key. The hash is computed once, when the key is built, by
 * reading the buffer through a native handle. Equality compares the hash first, then the length,
 * then every byte. The buffer's content must stay unchanged while the key is in use, or the stored
 * hash no longer matches it.
 */
using System;
namespace PostSharp.Sdk.Buffers
{
    internal struct BufferKey
    {
        readonly int hashCode;
        readonly IBuffer buffer;

        public unsafe BufferKey(IBuffer buffer)
        {
            this.buffer = buffer;

            using (NativeBufferHandle array = buffer.GetNativeBuffer())
            {
                // The handle is disposed right after hashing, so the native view is held only
                // while the hash is computed.
                this.hashCode = BufferUtilities.HashMemory((byte*)array.NativeBuffer.Address, buffer.Length);
            }
        }

     

        public IBuffer Buffer { get { return this.buffer; } }

        public override int GetHashCode()
        {
            return this.hashCode;
        }

        public unsafe override bool Equals(object obj)
        {
            BufferKey other = (BufferKey)obj;
            if (this.hashCode != other.hashCode)
                return false;
            int length = this.buffer.Length;
            if (length != other.buffer.Length)
                return false;

            // Both native views stay open only during the byte comparison and are disposed
            // together when the using blocks end.
            using (NativeBufferHandle buffer1Handle = this.buffer.GetNativeBuffer())
            using (NativeBufferHandle buffer2Handle = other.buffer.GetNativeBuffer())
            {
                NativeBuffer buffer1 = buffer1Handle.NativeBuffer;
                NativeBuffer buffer2 = buffer2Handle.NativeBuffer;

                return BufferUtilities.CompareMemory((byte*)buffer1.Address, (byte*)buffer2.Address, length);
            }
        }
    }
}
