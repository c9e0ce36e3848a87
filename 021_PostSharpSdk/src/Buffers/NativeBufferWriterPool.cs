using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Threading;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Contains pool of <see cref="NativeBuffer"/>s. All buffers share the same size.
    /// </summary>
    public sealed class NativeBufferWriterPool : Pool<LinearBufferWriter>
    {
        private readonly int bufferSize;

        /// <summary>
        /// Initializes a new <see cref="NativeBufferPool"/> whose buffers are <see cref="NativeBuffer"/>s.
        /// </summary>
        /// <param name="bufferSize">Size of all buffers in the pool.</param>
        public NativeBufferWriterPool(int bufferSize, PoolThreadStrategy poolThreadStrategy, int maxPoolSize)
            : base( poolThreadStrategy, maxPoolSize)
        {
            this.bufferSize = bufferSize;
        }

        /// <summary>
        /// Allocates an item.
        /// </summary>
        /// <returns>New item.</returns>
        protected override LinearBufferWriter CreateItem()
        {
            return new Buffer(new NativeBuffer(Marshal.AllocHGlobal(this.bufferSize), this.bufferSize, null), this).Writer;
        }

        /// <summary>
        /// Determines whether an item is valid and can be stored in the pool.
        /// </summary>
        /// <param name="item">Item.</param>
        /// <returns><b>True</b> if the <paramref name="item"/> is valid, otherwise <b>false</b>.</returns>
        protected override bool IsItemValid(LinearBufferWriter item)
        {
            return true;
        }

        /// <summary>
        /// Recycles an item.
        /// </summary>
        /// <param name="item"></param>
        protected override void Recycle(LinearBufferWriter item)
        {
            item.Reset();
        }

        /// <summary>
        /// Disposes a specified item while it cannot fit in the pool.
        /// </summary>
        /// <param name="item">Item.</param>
        protected override void DisposeItem(LinearBufferWriter item)
        {
            Marshal.FreeHGlobal(item.Buffer.GetNativeBuffer().NativeBuffer.Address);
        }

        #region Class Buffer
        
        private sealed class Buffer : ReferenceCounter, IBuffer
        {
            private readonly NativeBufferWriterPool pool;
            private NativeBuffer nativeBuffer;
            private readonly LinearBufferWriter writer;

            public Buffer(NativeBuffer nativeBuffer, NativeBufferWriterPool pool)
            {
                this.nativeBuffer = nativeBuffer;
                this.pool = pool;
                this.writer = new LinearBufferWriter(this);
            }

            public byte[] ToArray()
            {
                return this.nativeBuffer.ToArray();
            }

            public int Length { get { return this.nativeBuffer.Length; } }

            public LinearBufferWriter Writer { get { return this.writer; } }

            public NativeBufferHandle GetNativeBuffer()
            {
                return new NativeBufferHandle(null, this.nativeBuffer);
            }

            protected override void OnObjectReleased()
            {
                this.pool.Release(Writer);
            }
        } 

        #endregion

    }
}
