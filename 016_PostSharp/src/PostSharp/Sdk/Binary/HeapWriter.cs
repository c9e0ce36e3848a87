using System;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Base class of writers of a metadata heap.
    /// </summary>
    internal abstract class HeapWriter : IDisposable
    {
        /// <summary>
        /// Each heap owns its buffer, which Dispose releases.
        /// </summary>
        private readonly ManagedBufferWriter writer = new ManagedBufferWriter();

        protected HeapWriter()
        {
        }

        /// <summary>
        /// Gets the buffer where the heap is written.
        /// </summary>
        public ManagedBufferWriter Writer
        {
            get { return this.writer; }
        }

        public void Dispose()
        {
            this.writer.Dispose();
        }
    }
}
