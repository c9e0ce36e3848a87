using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Base on a address interval continuous in memory. The interval is managed internally and cannot be changed.
    /// </summary>
    public unsafe sealed class LinearBufferWriter : BufferWriter, IDisposable
    {
        private readonly NativeBufferHandle nativeBufferHandle;
        private NativeBuffer nativeBuffer;

        /// <summary>
        /// Creates a <see cref="LinearBufferWriter"/> that writes over a specified buffer.
        /// </summary>
        /// <param name="buffer">Buffer.</param>
        public LinearBufferWriter(IBuffer buffer)
        {
            this.nativeBufferHandle = buffer.GetNativeBuffer();
            this.nativeBuffer = this.nativeBufferHandle.NativeBuffer;
            this.SetCurrentSegment(0, (byte*) this.nativeBuffer.Address, this.nativeBuffer.Length);
            this.CurrentPosition = (byte*) this.nativeBuffer.Address;
            this.Buffer = buffer;
        }

        /// <summary>
        /// Gets the underlying buffer.
        /// </summary>
        public IBuffer Buffer { get; private set; }

        /// <summary>
        /// Retrieves the offset of a specified pointer that is located outside the current segment.
        /// The current segment can be changed as the result of called the method.
        /// </summary>
        /// <param name="pointer">Pointer whose offset is requested.</param>
        /// <returns>Segment-local offset.</returns>
        protected override int PointerToOffsetImpl(void* pointer)
        {
            return (int)((byte*) pointer - (byte*) this.nativeBuffer.Address);
        }

        /// <summary>
        /// Retrieves the pointer of a specified offset that is located outside the current segment.
        /// The current segment can be changed as the result of called the method.
        /// </summary>
        /// <param name="offset">Segment-local offset.</param>
        /// <returns>Pointer.</returns>
        protected override void* OffsetToPointerImpl(int offset)
        {
            return (byte*)this.nativeBuffer.Address + offset;
        }

        /// <summary>
        /// Ensures that at least a specified amount of bytes is available at the current position of
        /// the writer. This method can switch to another segment.
        /// </summary>
        /// <param name="bytes">Amount of bytes that shall be available at the current position.</param>
        /// <exception cref="NotSupportedException">Always.</exception>
        protected override byte* ReserveImpl(int bytes)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes the current segment.
        /// </summary>
        /// <param name="stream">Stream into which the current segment should be written.</param>
        /// <exception cref="NotSupportedException">Always.</exception>
        public override void WriteToStream(System.IO.Stream stream)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Asserts that two offsets both belong to the current segment.
        /// </summary>
        /// <param name="a">Offset.</param>
        /// <param name="b">Offset.</param>
        public override void AssertOnSameSegment(void* a, void* b)
        {
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.nativeBuffer = NativeBuffer.Null;
            this.nativeBufferHandle.Dispose();
        }

        /// <summary>
        /// Resets the current position according to the beginning of the buffer.
        /// </summary>
        public void Reset()
        {
            this.CurrentPosition = (byte*)this.nativeBuffer.Address;
        }
    }
}
