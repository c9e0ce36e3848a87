using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// A segment within a native buffer segment that can be accessed with pointer semantics.
    /// This object can either be passed by value or store the <see cref="Address"/> outside the current stack frame.
    /// </summary>
    public struct NativeBufferSegment
    {
        private readonly NativeBuffer buffer;
        private readonly int offset;
        private readonly int length;

        public NativeBufferSegment(NativeBuffer buffer)
            : this( buffer, 0, buffer.Length )
        {
        }

        public NativeBufferSegment(NativeBuffer buffer, int offset, int length)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.length = length;
        }

        public NativeBufferSegment( NativeBufferSegment segment, int offset, int length )
        {
            this.buffer = segment.Buffer;
            this.offset = segment.offset + offset;
            this.length = length;
        }

        /// <summary>
        /// Gets the address of the current segment.
        /// </summary>
        public IntPtr Address { get { return this.buffer.Address.AddBytes(this.offset); } }

        /// <summary>
        /// Gets the <see cref="NativeBuffer"/> on which the current segment is based..
        /// </summary>
        public NativeBuffer Buffer { get { return this.buffer; } }

        /// <summary>
        /// Gets the offset of the current segment in the current <see cref="NativeBuffer"/>.
        /// </summary>
        public int Offset { get { return this.offset; } }

        /// <summary>
        /// Gets lentgh of the current segment.
        /// </summary>
        public int Length { get { return this.length; } }

        /// <summary>
        /// Gets a value indicating whether the current buffer segment is empty (does not point to any buffer).
        /// </summary>
        public bool IsNull {  get { return this.buffer.IsNull; } }

        public override string ToString()
        {
            return string.Format("Lenght={0}", this.length);
        }

        public static implicit operator NativeBufferSegment( NativeBuffer buffer )
        {
            return new NativeBufferSegment(buffer);
        }

        public static implicit operator BufferSegment( NativeBufferSegment segment )
        {
            return new BufferSegment( segment.Buffer.ToBuffer(), segment.offset, segment.length );
        }
    }
}
