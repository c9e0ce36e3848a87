namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// A managed array which can be either pinned or unpinned. 
    /// </summary>
    public class ManagedBuffer : IBuffer
    {
        private readonly byte[] array;

        /// <summary>
        /// Initializes a new <see cref="ManagedBuffer"/> instance over a given array.
        /// </summary>
        /// <param name="array"></param>
        public ManagedBuffer(byte[] array)
        {
            this.array = array;
        }

        /// <summary>
        /// Returns the underlying byte array.
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            return this.array;
        }

        /// <summary>
        /// Returns the length of the underlying array.
        /// </summary>
        public int Length { get { return this.array.Length; } }

        /// <summary>
        /// Gets the native memory. The array will be pinned for the duration of the handle. When the handle
        /// is invalid, results are undefined and the application will probably crash.
        /// </summary>
        public NativeBufferHandle GetNativeBuffer()
        {
            PinnedBuffer pinnedBuffer = new PinnedBuffer(this.array);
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
            get { return true; }
        }
    }
}
