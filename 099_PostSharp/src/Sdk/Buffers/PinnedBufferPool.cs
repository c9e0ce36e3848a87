/*
 * Supplies a pool of fixed-size pinned byte buffers: CreateItem wraps a new array of the
 * configured length, and IsItemValid accepts only a non-null item whose native buffer still has
 * that length.
 */
#pragma warning disable 1591

namespace PostSharp.Sdk.Buffers
{
    class PinnedBufferPool : Pool<PinnedBuffer>
    {
        private readonly int bufferSize;

        public PinnedBufferPool(int bufferSize, PoolThreadStrategy poolThreadStrategy, int maxPoolSize)
                          : base(poolThreadStrategy, maxPoolSize)
        {
            this.bufferSize = bufferSize;
        }

        protected override PinnedBuffer CreateItem()
        {
            return new PinnedBuffer(new byte[this.bufferSize]);
        }

        protected override bool IsItemValid(PinnedBuffer item)
        {
            if (item != null)
            {
                // With bufferSize 4096, a buffer holding 1024 bytes fails this check.
                return (item.NativeBuffer.Length == this.bufferSize);
            }
            else
            {
                return false;
            }
        }

        protected override void Recycle(PinnedBuffer item)
        {
           
        }


    }
}
