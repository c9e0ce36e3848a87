/*
 * A reference-counted block of pooled native memory. When its reference count drops to zero, it
 * marks itself invalid and returns to its pool. When the pool hands it out again, Recycle clears
 * that mark. The memory belongs to the pool, so native handles taken from this buffer free
 * nothing.
 */
using System;

namespace PostSharp.Sdk.Buffers
{
    public class PooledNativeBuffer : ReferenceCounter, IBuffer
    {
        NativeBuffer prototype;

        readonly NativeBufferPool pool;

        internal PooledNativeBuffer(IntPtr allocAddress, int allocSize, NativeBufferPool pool)
        {
            // The prototype buffer spans the whole allocated block.
            this.prototype = new NativeBuffer(allocAddress, allocSize, this);
            this.pool = pool;
        }

        public NativeBuffer NativeBuffer { get { return this.prototype; } }

        protected override void OnObjectReleased()
        {
            base.OnObjectReleased();
            // Invalidation comes before Release, so the buffer is marked unusable before it can be
            // handed out again.
            this.Invalidate();
            this.pool.Release(this);
        }

        internal void Recycle()
        {
            // Clears the invalid mark. It is reached through NativeBufferPool.Recycle when Acquire
            // reuses this buffer.
            base.Recycle();
        }

        public override string ToString()
        {
            return string.Format("PooledNativeBuffer, Size={0}, Pool='{1}'!", this.prototype.Length, this.pool.Tag);
        }

        #region IBuffer Members

        public byte[] ToArray()
        {
            return this.prototype.ToArray();
        }

        public int Length
        {
            get { return this.prototype.Length; }
        }

        public IntPtr Address
        {
            get { return this.prototype.Address; }
        }

        public NativeBufferHandle GetNativeBuffer()
        {
            // A null disposer means disposing the handle leaves the pooled memory alone.
            return new NativeBufferHandle(null, this.prototype);
        }

        #endregion

        public static explicit operator NativeBuffer(PooledNativeBuffer pooledNativeBuffer)
        {
            return pooledNativeBuffer.NativeBuffer;
        }
    }
}
