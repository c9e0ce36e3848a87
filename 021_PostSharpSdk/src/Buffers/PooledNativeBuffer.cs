using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// A native memory buffer owned by a pool of buffers.
    /// </summary>
    /// <seealso cref="NativeBufferPool"/>
    public class PooledNativeBuffer : ReferenceCounter, IBuffer
    {
        private NativeBuffer prototype;
        private readonly NativeBufferPool pool;

        internal PooledNativeBuffer(IntPtr address, int length, NativeBufferPool pool)
        {
            this.prototype = new NativeBuffer(address, length, this);
            this.pool = pool;
        }

        /// <summary>
        /// Gets the native address and length of the current buffer.
        /// </summary>
        public NativeBuffer NativeBuffer
        {
            get
            {
                return this.prototype;
            }
        }

        /// <summary>
        /// Called when the current object is released (the reference count is zero).
        /// </summary>
        protected override void OnObjectReleased()
        {
			base.OnObjectReleased();
            this.Invalidate();
            this.pool.Release(this);
        }

        internal void Recycle()
        {
            base.Recycle();
        }

        /// <summary>
        /// Returns the <see cref="ToString"/> representation of the current object.
        /// </summary>
        /// <returns>The <see cref="ToString"/> of the current object</returns>
        public override string ToString()
        {
            return String.Format("PooledNativeBuffer, Size={0}, Pool='{1}'!", prototype.Length, this.pool.Tag);
        }

        /// <summary>
        /// Returns a copy of the buffer content as a byte array.
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            return this.prototype.ToArray();
        }

        /// <summary>
        /// Returns the length of the buffer.
        /// </summary>
        public int Length
        {
            get
            {
                return this.prototype.Length;
            }
        }

        /// <summary>
        /// Gets the address of the buffer.
        /// </summary>
        public IntPtr Address
        {
            get
            {
                return this.prototype.Address;
            }
        }

        /// <summary>
        /// Gets the native memory. Do not store the address outside the <c>using</c> block.
        /// </summary>
        public NativeBufferHandle GetNativeBuffer()
        {
            return new NativeBufferHandle(null, this.prototype);
        }

        /// <summary>
        /// Converts a <see cref="PooledNativeBuffer"/> into a <see cref="NativeBuffer"/>.
        /// </summary>
        /// <param name="pooledNativeBuffer"><see cref="PooledNativeBuffer"/> to convert into a <see cref="NativeBuffer"/>.</param>
        /// <returns><see cref="NativeBuffer"/> represention of <paramref name="pooledNativeBuffer"/>.</returns>
        public static explicit operator NativeBuffer(PooledNativeBuffer pooledNativeBuffer)
        {
            return pooledNativeBuffer.NativeBuffer;
        }
  }
}
