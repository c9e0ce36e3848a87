/*
 * Immutable view of a range of an IBuffer, given as an offset and a length; a segment taken from
 * another segment resolves its offset against the original buffer.
 */
namespace PostSharp.Sdk.Buffers
{
    public struct BufferSegment
    {
        private readonly IBuffer buffer;
        private readonly int offset;
        private readonly int length;

        public BufferSegment( IBuffer buffer )
        {
            this.buffer = buffer;
            this.offset = 0;
            // The buffer must not be null here, since its Length is read to cover the whole
            // buffer.
            this.length = buffer.Length;
        }

        public BufferSegment( IBuffer buffer, int offset, int length )
        {
            this.buffer = buffer;
            this.offset = offset;
            this.length = length;
        }

        public BufferSegment( BufferSegment segment, int offset, int length )
        {
            this.buffer = segment.buffer;
            // Offsets add up: a segment at 10 inside a segment at 100 starts at 110 of the
            // underlying buffer. The length is kept as given and is not clipped.
            this.offset = offset + segment.offset;
            this.length = length;
        }

        public NativeBufferSegmentHandle GetNativeBufferSegment()
        {
            return new NativeBufferSegmentHandle( this.buffer.GetNativeBuffer(), this );
        }

        public IBuffer Buffer { get { return this.buffer; } }

        public int Offset { get { return this.offset; } }

        public int Length { get { return this.length; } }

        /// <summary>
        /// A segment with no buffer or with zero length counts as null, so the default value
        /// returned by Null is null as well.
        /// </summary>
        public bool IsNull { get { return this.buffer == null || this.length == 0; }}

        public static BufferSegment Null { get { return default(BufferSegment); }}
    }
}
