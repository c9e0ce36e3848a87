/*
 * Value type that describes a block of unmanaged memory by address and length, and can be tied to
 * the IBuffer it came from. It can copy its bytes into a managed array. ToBuffer returns either
 * that owner or a small wrapper whose reference counting does nothing, so raw memory can be passed
 * where an IBuffer is expected.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Buffers
{
    public struct NativeBuffer : IEquatable<NativeBuffer>
    {
        private readonly IntPtr address;
        private readonly int length;
        private readonly IBuffer underlyingBuffer;

        internal NativeBuffer( IntPtr address, int length, IBuffer underlyingBuffer = null )
        {
            this.address = address;
            this.length = length;
            this.underlyingBuffer = underlyingBuffer;
        }

        

        public IntPtr Address { get { return this.address; } }

        public int Length { get { return this.length; } }

        /// <summary>
        /// Null depends only on the address; a non-zero address with zero length is not null.
        /// </summary>
        public bool IsNull { get { return this.Address == IntPtr.Zero; } }
     
        public static NativeBuffer Null { get { return default(NativeBuffer); } }

    
        public IBuffer ToBuffer()
        {
            // When there is no owning buffer, each call makes a new wrapper, and that wrapper
            // neither owns nor frees the memory.
            return this.underlyingBuffer ?? new BufferWrapper( this );
        }

        internal IReferenceCounter UnderlyingBuffer { get { return this.underlyingBuffer; } }

        public byte[] ToArray()
        {
            // A null buffer yields null, not an empty array.
            if ( this.IsNull )
                return null;

            byte[] buffer = new byte[this.length];
            // Copies the bytes, so the returned array stays valid after the native memory is
            // freed.
            Marshal.Copy( this.address, buffer, 0, this.length );
            return buffer;
        }

        #region Common overloads of Equals

        public bool Equals( NativeBuffer other )
        {
            // Two values are equal when address and length match; the owning buffer is ignored.
            // The hash uses the address alone, which equal values always share.
            return this.address == other.address && this.Length == other.Length;
        }

        public override bool Equals( object obj )
        {
            if ( !( obj is NativeBuffer ) )
                return false;
            else
                return this.Equals( (NativeBuffer) obj );
        }
        #endregion

        public override int GetHashCode()
        {
            return this.address.GetHashCode();
        }

        public override string ToString()
        {
            // Both address and length are printed in hexadecimal.
            return string.Format( "NativeBuffer Address={0:x}, Length={1:x}", this.address.ToInt64(), this.length );
        }


        private class BufferWrapper : IBuffer, IReferenceCounter
        {
            private NativeBuffer parent;

            public BufferWrapper( NativeBuffer parent )
            {
                this.parent = parent;
            }

            #region IBuffer Members

            public byte[] ToArray()
            {
                return this.parent.ToArray();
            }

            public int Length { get { return this.parent.length; } }

            public NativeBufferHandle GetNativeBuffer()
            {
                return new NativeBufferHandle( null,this.parent );
            }

            void IReferenceCounter.AddReference(ReferenceOrigin origin)
            {
                // Nothing to reference count.
            }

            void IReferenceCounter.UndoAddReference(ReferenceOrigin origin)
            {
                // Nothing to reference count.
            }

            void IReferenceCounter.Release(ReferenceOrigin origin)
            {
                // Nothing to reference count.
            }

            /// <summary>
            /// Always reports a reference, since the wrapped memory is not counted.
            /// </summary>
            bool IReferenceCounter.HasReference { get { return true; } }

            public IntPtr Address { get { return this.parent.address; } }

            #endregion
        }
    }
}
