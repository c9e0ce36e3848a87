/*
 * Pairs a native buffer handle with a segment's offset and length, so the segment can be read as a
 * NativeBufferSegment over that handle's memory; disposing releases only the handle.
 */
using System;

namespace PostSharp.Sdk.Buffers {
    public struct NativeBufferSegmentHandle : IDisposable {
        private NativeBufferHandle nativeBufferHandle;
        private BufferSegment segment;

        public NativeBufferSegmentHandle(NativeBufferHandle nativeBufferHandle, BufferSegment segment) {
            this.nativeBufferHandle = nativeBufferHandle;
            this.segment = segment;
        }

        public void Dispose() {
            this.nativeBufferHandle.Dispose();
        }

        public NativeBufferSegment NativeBufferSegment
        {
            // Built anew on each read from the handle's current buffer.
            get {return new NativeBufferSegment(this.nativeBufferHandle.NativeBuffer, this.segment.Offset, this.segment.Length);}
        }
    }
}
