/*
 * A window of given offset and length over a native buffer. Its address is the buffer's address
 * moved by the offset. Segments can be nested, and they convert to a managed BufferSegment.
 */
using System;

namespace PostSharp.Sdk.Buffers
{
    public struct NativeBufferSegment
    {
        readonly NativeBuffer buffer;
        readonly int offset;
        readonly int length;

        public NativeBufferSegment(NativeBuffer buffer)
            : this(buffer, 0, buffer.Length)
        {
        }

        /// <summary>
        /// Offset and length are stored as given, with no check against the buffer's length.
        /// </summary>
        public NativeBufferSegment(NativeBuffer buffer, int offset, int length)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.length = length;
        }

        /// <summary>
        /// Offsets add up on the same underlying buffer. For example, a parent at offset 16 with a
        /// child at offset 4 gives offset 20.
        /// </summary>
        public NativeBufferSegment(NativeBufferSegment segment, int offset, int length)
        {
            this.buffer = segment.Buffer;
            this.offset = segment.Offset + offset;
            this.length = length;
        }

        public IntPtr Address
        {
            get
            {
                return this.buffer.Address.AddBytes(this.offset);
            }
        }

        public NativeBuffer Buffer { get { return this.buffer; } }

        public int Offset { get { return this.offset; } }

        public int Length { get { return this.length; } }

        public bool IsNull
        {
            get
            {
                // A segment is null exactly when its buffer is null, whatever its offset and
                // length.
                return this.buffer.IsNull;
            }
        }

        public override string ToString()
        {
            return string.Format("Lenght={0}", this.length);
        }

        public static implicit operator NativeBufferSegment(NativeBuffer buffer)
        {
            return new NativeBufferSegment(buffer);
        }

        public static implicit operator BufferSegment(NativeBufferSegment segment)
        {
            // Goes through ToBuffer and keeps the same offset and length on the converted buffer.
            return new BufferSegment(segment.Buffer.ToBuffer(), segment.offset, segment.length);
        }
    }
}
