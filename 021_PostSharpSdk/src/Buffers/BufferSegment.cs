/*
 * Describes a window inside an IBuffer by holding the buffer, a start offset and a length, without
 * copying any data. Segments can be nested: one built from another shares the same buffer and adds
 * up the offsets. GetNativeBufferSegment pairs the buffer's native memory with this window.
 */
using System;

namespace PostSharp.Sdk.Buffers
{
    public struct BufferSegment
    {
        #region Fields

        private readonly IBuffer buffer;
        private readonly int offset;
        private readonly int length;

        #endregion

        #region Constructors

        public BufferSegment( IBuffer buffer)
        {
            this.buffer = buffer;
            this.offset = 0;
            // Covers the whole buffer, from offset 0 to its Length.
            this.length = buffer.Length;
        }

        public BufferSegment( IBuffer buffer, int offset, int length)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.length = length;
        }

        public BufferSegment( BufferSegment segment, int offset, int length)
        {
            this.buffer = segment.buffer;
            // Offsets add up to an absolute position: a parent at offset 10 and a child offset of
            // 4 give 14. Length is taken as given and is not clipped to the parent.
            this.offset = offset + segment.offset;
            this.length = length;
        }

        #endregion

        #region NativeBuffer
        /// <summary>
        /// Gets a "<see cref="NativeBufferSegmentHandle"/> handle" on the current buffer segment.
        /// </summary>
        public NativeBufferSegmentHandle GetNativeBufferSegment()
        {
            return new NativeBufferSegmentHandle(this.buffer.GetNativeBuffer(), this);
        }
        #endregion

        #region Public Properties

        public IBuffer Buffer { get { return buffer; } }
        public int Offset { get { return offset; } }
        public int Length { get { return length; } }

        #endregion

        #region Helpers

        /// <summary>
        /// True for the default value, which has no buffer, and for any zero-length window.
        /// </summary>
        public bool IsNull { get { return buffer == null || length == 0; } }

        public static BufferSegment Null { get { return new BufferSegment(); } }

        #endregion
    }
}
