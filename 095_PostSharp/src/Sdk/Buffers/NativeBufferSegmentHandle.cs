/*
 * Pairs a native buffer handle with the offset and length of a managed segment, so the same window
 * can be read as native memory. Disposing this struct disposes the handle it holds.
 */
using System;

namespace PostSharp.Sdk.Buffers
{
    public struct NativeBufferSegmentHandle : IDisposable
    {
        /// <summary>
        /// This field is not readonly, so Dispose changes it in place and its buffer becomes the
        /// null buffer.
        /// </summary>
        NativeBufferHandle nativeBufferHandle;
        BufferSegment segment;

        public NativeBufferSegmentHandle(NativeBufferHandle nativeBufferHandle, BufferSegment segment)
            : this()
        {
            this.nativeBufferHandle = nativeBufferHandle;
            this.segment = segment;
        }



        #region IDisposable Members

        public void Dispose()
        {
            this.nativeBufferHandle.Dispose();
        }

        #endregion
        public NativeBufferSegment NativeBufferSegment
        {
            // Built anew on each read, so after Dispose the result lies over the null buffer and
            // IsNull is true.
            get { return new NativeBufferSegment(this.nativeBufferHandle.NativeBuffer, this.segment.Offset, this.segment.Length); }
        }

    }
}
