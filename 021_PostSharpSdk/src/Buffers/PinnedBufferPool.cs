/*
 * Pool of pinned managed byte arrays that all share one configured size; each new item wraps a
 * freshly allocated zeroed array.
 */
namespace PostSharp.Sdk.Buffers
{
    internal class PinnedBufferPool : Pool<PinnedBuffer>
    {
        private readonly int bufferSize;

        public PinnedBufferPool(int bufferSize, PoolThreadStrategy poolThreadStrategy, int maxPoolSize)
            : base( poolThreadStrategy, maxPoolSize )
        {
            this.bufferSize = bufferSize;
        }

        #region Overrides of Pool<PinnedBuffer>

        protected override PinnedBuffer CreateItem()
        {
            return new PinnedBuffer(new byte[bufferSize]);
        }

        protected override bool IsItemValid(PinnedBuffer item)
        {
            // A null item, or one of another length, fails this check, which makes Release throw
            // ArgumentOutOfRangeException instead of storing it.
            return item != null && item.NativeBuffer.Length == this.bufferSize;
        }

        protected override void Recycle(PinnedBuffer item)
        {
            // Nothing to do -- there is nothing to initialize.
        }

        #endregion
    }
}
