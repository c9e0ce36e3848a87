using System;
using System.Runtime.InteropServices;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Points to a zone of unmanaged memory, optionally owned by an <see cref="IBuffer"/>.
    /// </summary>
    public struct NativeBuffer : IEquatable<NativeBuffer>
    {
        private class BufferWrapper : IBuffer, IReferenceCounter
        {
            public BufferWrapper(NativeBuffer parent)
            {
                this.parent = parent;
            }

            #region IBuffer Members

            public byte[] ToArray()
            {
                return this.parent.ToArray();
            }

            public int Length
            {
                get { return this.parent.length; }
            }

            public NativeBufferHandle GetNativeBuffer()
            {
                return new NativeBufferHandle(null, this.parent);
            }

            #endregion

            #region IReferenceCounter Members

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

            #endregion

            #region Fields

            private NativeBuffer parent;

            #endregion

            public IntPtr Address
            {
                get { return this.parent.address; }
            }
        }

        #region Fields

        private readonly IntPtr address;
        private readonly int length;
        private readonly IBuffer underlyingBuffer;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a <see cref="NativeBuffer"/> to point to a given zone of memory.
        /// </summary>
        /// <param name="address">Memory zone.</param>
        /// <param name="length">Length of the memory zone.</param>
        /// <param name="underlyingBuffer">Buffer that owns the memory zone, or <c>null</c>.</param>
        internal NativeBuffer(IntPtr address, int length, IBuffer underlyingBuffer = null)
        {
            this.address = address;
            this.length = length;
            this.underlyingBuffer = underlyingBuffer;
        }

        #endregion

        #region NativeBuffer

        /// <summary>
        /// Gets the address bound by the current <see cref="NativeBuffer"/>, or
        /// <see cref="IntPtr.Zero"/> if the current <see cref="NativeBuffer"/>
        /// is not bound to a <see cref="Address"/>.
        /// </summary>
        public IntPtr Address
        {
            get
            {
                return this.address;
            }
        }

        public int Length
        {
            get
            {
                return this.length;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current <see cref="NativeBuffer"/>
        /// is empty, <i>i.e.</i> does not point to any <see cref="Address"/> .
        /// </summary>
        public bool IsNull
        {
            get { return this.Address == IntPtr.Zero; }
        }

        /// <summary>
        /// Gets a <see cref="NativeBuffer"/> that does not point to any <see cref="Address"/>.
        /// </summary>
        public static NativeBuffer Null
        {
            get { return new NativeBuffer(); }
        }

        public IBuffer ToBuffer()
        {
            return this.underlyingBuffer ?? new BufferWrapper(this);
        }
        #endregion

        /// <summary>
        /// Gets the buffer that owns the memory zone, or <c>null</c>.
        /// </summary>
        internal IReferenceCounter UnderlyingBuffer
        {
            get { return this.underlyingBuffer; }
        }

        public byte[] ToArray()
        {
            if (this.IsNull)
                return null;

            byte[] result = new byte[length];
            Marshal.Copy( this.address, result, 0, length );
            return result;
        }

        #region IEquatable<NativeBuffer> Members

        public bool Equals(NativeBuffer other)
        {
            return this.address == other.address && this.Length == other.Length;
        }

        #endregion

        public override bool Equals(object obj)
        {
            if (!(obj is NativeBuffer))
                return false;

            return this.Equals((NativeBuffer)obj);
        }

        public override int GetHashCode()
        {
            return this.address.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("NativeBuffer Address={0:x}, Length={1:x}", this.address.ToInt64(), this.length);
        }
    }
}
