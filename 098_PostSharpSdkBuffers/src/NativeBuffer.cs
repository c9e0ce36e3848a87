using System;
using System.Globalization;

namespace PostSharp.Sdk.Buffers
{
    internal struct NativeBuffer : IEquatable<NativeBuffer>
    {
        private readonly IntPtr address;
        private readonly int length;
        private readonly IManagedBuffer underlyingBuffer;

        internal NativeBuffer( IntPtr address, int length, IManagedBuffer underlyingBuffer = null )
        {
            this.address = address;
            this.length = length;
            this.underlyingBuffer = underlyingBuffer;
        }

        public IntPtr Address => this.address;

        public int Length => this.length;

        public bool IsNull => this.Address == IntPtr.Zero;


        public static NativeBuffer Null => default( NativeBuffer );

        /// <summary>
        /// Gets a <see cref="ManagedBuffer"/>. This method either returns <see cref="underlyingBuffer"/> if it is not <c>null</c>,
        /// or allocates a new <see cref="ManagedBuffer"/> and copies the memory from the native address as specified by the
        /// <see cref="address"/> field. The returned value is an <see cref="IDisposable"/> object that must be disposed when
        /// not used anymore.
        /// </summary>
        public IManagedBuffer ToManagedBuffer()
        {
            IManagedBuffer ub = this.underlyingBuffer;
            if ( ub != null && ub.Address == this.Address && ub.Length == this.Length )
            {
                return ub;
            }

            else
            {
                var b = new ManagedBuffer( this.length );
                BufferUtilities.CopyMemory( this.address, b.Address, length );
                return b;
            }
        }

        public bool Equals( NativeBuffer other ) => this.address == other.address && this.Length == other.Length;

        public override bool Equals( object obj )
        {
            if ( !( obj is NativeBuffer ) )
            {
                return false;
            }

            return this.Equals( (NativeBuffer) obj );
        }

        public override int GetHashCode() => this.address.GetHashCode();

        public override string ToString()
        {
            return string.Format( CultureInfo.InvariantCulture, "NativeBuffer Address={0:x}, Length={1:x}", this.address.ToInt64(), this.length );
        }
    }
}
