using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Contains pool of <see cref="NativeBuffer"/>s. All buffers share the same size.
    /// </summary>
    public class NativeBufferPool : Pool<PooledNativeBuffer>
    {
        private readonly int bufferSize;

        /// <summary>
        /// Initializes a new <see cref="NativeBufferPool"/> whose buffers are <see cref="NativeBuffer"/>s.
        /// </summary>
        /// <param name="bufferSize">Size of all buffers in the pool.</param>
        public NativeBufferPool(int bufferSize, PoolThreadStrategy poolThreadStrategy, int maxPoolSize)
            : base(poolThreadStrategy, maxPoolSize)
        {
            this.bufferSize = bufferSize;
        }

        /// <summary>
        /// Gets the exact size of the buffers.
        /// </summary>
        public int BufferSize
        {
            get { return this.bufferSize; }
        }

        /// <summary>
        /// Allocates an item.
        /// </summary>
        /// <returns>New item.</returns>
        protected override PooledNativeBuffer CreateItem()
        {
            return new PooledNativeBuffer(Marshal.AllocHGlobal(this.bufferSize), this.bufferSize, this);
        }

        /// <summary>
        /// Determines whether an item is valid and can be stored in the pool.
        /// </summary>
        /// <param name="item">Item.</param>
        /// <returns><b>True</b> if the <paramref name="item"/> is valid, otherwise <b>false</b>.</returns>
        protected override bool IsItemValid(PooledNativeBuffer item)
        {
            return item.Length == this.bufferSize;
        }

        /// <summary>
        /// Disposes a specified item while it cannot fit in the pool.
        /// </summary>
        /// <param name="item">Item.</param>
        protected override void DisposeItem(PooledNativeBuffer item)
        {
            Marshal.FreeHGlobal(item.Address);
        }

        /// <summary>
        /// Gets or sets a tag that makes debugging easier.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Recycles an item.
        /// </summary>
        /// <param name="item"></param>
        protected override void Recycle(PooledNativeBuffer item)
        {
            item.Recycle();
        }
    }
}
