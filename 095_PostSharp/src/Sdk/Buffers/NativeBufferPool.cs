/*
 * A pool of unmanaged memory blocks that all share one size. It allocates a block with
 * AllocHGlobal when the pool is empty and frees blocks with FreeHGlobal. Acquired items are
 * recycled through the base pool, and a buffer can only be returned to the pool if its length
 * matches the pool's size.
 */
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Buffers
{
    public class NativeBufferPool : Pool<PooledNativeBuffer>
    {
        readonly int bufferSize;
        public NativeBufferPool(int bufferSize, int maxPoolSize)
            : base(maxPoolSize)
        {
            this.bufferSize = bufferSize;
        }

        public int BufferSize { get { return this.bufferSize; } }

        protected override PooledNativeBuffer CreateItem()
        {
            return new PooledNativeBuffer(Marshal.AllocHGlobal(this.bufferSize), this.bufferSize, this);
        }

        protected override bool IsItemValid(PooledNativeBuffer item)
        {
            // A buffer of any other length makes Pool.Release throw ArgumentOutOfRangeException.
            return item.Length == this.bufferSize;
        }

        protected override void DisposeItem(PooledNativeBuffer item)
        {
            Marshal.FreeHGlobal(item.Address);
        }

        /// <summary>
        /// Shown in PooledNativeBuffer.ToString, where it names the pool.
        /// </summary>
        public string Tag { get; set; }

        protected override void Recycle(PooledNativeBuffer item)
        {
            item.Recycle();
        }
    }
}
