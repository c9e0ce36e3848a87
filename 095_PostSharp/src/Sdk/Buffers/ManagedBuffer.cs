/*
 * Adapts a plain byte array to the buffer and reference-counting contracts. Native access pins the
 * array for as long as the returned handle lives. Reference counting does nothing here, so the
 * buffer always reports that it is referenced and has no release step.
 */
namespace PostSharp.Sdk.Buffers
{
    public class ManagedBuffer : IBuffer, IReferenceCounter
    {
        readonly byte[] array;

        public ManagedBuffer(byte[] array)
        {
            this.array = array;
        }

        #region IBuffer and related Members

        public byte[] ToArray()
        {
            // Returns the wrapped array itself rather than a copy, so writes through the result
            // change this buffer.
            return this.array;
        }

        public int Length
        {
            get { return this.array.Length; }
        }

        public NativeBufferHandle GetNativeBuffer()
        {
            PinnedBuffer pinnedBuffer = new PinnedBuffer(this.array);
            // The PinnedBuffer acts as the handle's disposer, so disposing the handle calls its
            // DisposeBufferHandle.
            return new NativeBufferHandle(pinnedBuffer, pinnedBuffer.NativeBuffer);
        }

        void IReferenceCounter.AddReference(ReferenceOrigin origin)
        {
        }

        void IReferenceCounter.UndoAddReference(ReferenceOrigin origin)
        {
        }

        void IReferenceCounter.Release(ReferenceOrigin origin)
        {
        }

        bool IReferenceCounter.HasReference
        {
            // Always true, because a managed array is never counted down to zero.
            get { return true; }
        }

        #endregion
    }
}
