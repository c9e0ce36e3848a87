using System;
using System.Runtime.InteropServices;
using PostSharp.Sdk.CodeModel.MetaData;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Serializes one (but can be reused) blob of the #Blob heap.
    /// </summary>
    internal class BlobHeapWriter : HeapWriter
    {
        private const int minReserveSize = 0x7F;

        private int lastOffset;
        private unsafe uint* lastOrigin;
        private int lastAllocatedHeaderSize;
        private readonly bool optimize;

        public BlobHeapWriter(bool optimize)
        {
            this.optimize = optimize;

            // The first item of the blob heap must be zero.
            this.Writer.WriteByte(0);
        }

        protected unsafe void BeginWriteBlob(int maxSize, int reserveSize, out BufferWriter bufferWriter)
        {
            // A non-positive maximum means the size is unknown, so the largest compressed header
            // is reserved.
            if (maxSize <= 0)
                maxSize = Int32.MaxValue / 2;

            if (reserveSize < minReserveSize)
                reserveSize = minReserveSize;

            // The header is sized for the largest allowed size because the real length is only
            // known after the content is written.
            this.lastAllocatedHeaderSize = NativeExtensions.GetCompressedIntegerSize((uint)maxSize);
            this.lastOffset = this.Writer.Offset;
            // The pointer to the header slot is kept so the length can be written back afterwards.
            this.lastOrigin = (uint*)this.Writer.GetAddress(reserveSize + this.lastAllocatedHeaderSize + 4);
            this.Writer.Move(this.lastAllocatedHeaderSize);

            bufferWriter = this.Writer;
        }


        protected unsafe void EndWriteBlob(out uint index)
        {

            int headerSize = lastAllocatedHeaderSize;

            uint sizeValue = (uint)(Writer.Offset - lastOffset - headerSize);

            // Check that we didn't exceed the max size.
            if (NativeExtensions.GetCompressedIntegerSize(sizeValue) > headerSize)
                throw new AssertionFailedException("Max size exceeded.");

            // If optimizing, shrink the header to its smallest possible value.
            if (optimize)
            {
                int optimalHeaderSize = NativeExtensions.GetCompressedIntegerSize(sizeValue);
                // Content is only moved down when the header slot is still in the current segment,
                // otherwise the stored address would not be reliable.
                if (optimalHeaderSize != headerSize &&
                    Writer.InCurrentSegment((byte*)lastOrigin))
                {
                    // Move the blob content from its initial position to it smallest position.
                    Writer.MoveBytes(lastOffset + headerSize, lastOffset + optimalHeaderSize, (int)sizeValue);

                    // Move the writer offset to just after the blob.
                    Writer.Move(optimalHeaderSize - headerSize);

                    headerSize = optimalHeaderSize;
                }
            }

            // Write the header.
            NativeExtensions.SetCompressedInteger((IntPtr)lastOrigin, sizeValue, headerSize);

            // Declare the index of the blob in the #Blob heap.
            index = (uint)this.lastOffset;

        }

        public uint Write(int maxSize, int reserveSize, Action<BufferWriter> writeAction)
        {
            BufferWriter tempWriter;
            this.BeginWriteBlob(maxSize, reserveSize, out tempWriter);
            writeAction(tempWriter);
            uint returnValue;
            this.EndWriteBlob(out returnValue);
            return returnValue;
        }

        public uint WriteArray(byte[] array)
        {
            BufferWriter tempWriter;
            // The array length is exact, so the header is sized for it from the start.
            this.BeginWriteBlob(array.Length, array.Length, out tempWriter);
            unsafe
            {
                Marshal.Copy(array, 0, (IntPtr)tempWriter.Move(array.Length), array.Length);
            }
            uint returnValue;
            this.EndWriteBlob(out returnValue);
            return returnValue;
        }
    }
}
