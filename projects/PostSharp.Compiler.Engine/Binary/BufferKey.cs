using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// A buffer as a dictionary key: equal when the bytes are equal, so that the module writer stores each distinct
    /// blob (e.g. a serialized custom attribute) once in the blob heap.
    /// </summary>
    internal readonly struct BufferKey : IEquatable<BufferKey>
    {
        private readonly int hashCode;

        public unsafe BufferKey( IManagedBuffer buffer )
        {
            this.Buffer = buffer;

            // FNV-1a over the bytes.
            uint hash = 2166136261;
            byte* bytes = (byte*) buffer.Address;
            for ( int i = 0; i < buffer.Length; i++ )
            {
                hash = ( hash ^ bytes[i] ) * 16777619;
            }

            this.hashCode = (int) hash;
        }

        public IManagedBuffer Buffer { get; }

        public override int GetHashCode() => this.hashCode;

        public unsafe bool Equals( BufferKey other )
        {
            if ( this.hashCode != other.hashCode || this.Buffer.Length != other.Buffer.Length )
            {
                return false;
            }

            byte* a = (byte*) this.Buffer.Address;
            byte* b = (byte*) other.Buffer.Address;
            for ( int i = 0; i < this.Buffer.Length; i++ )
            {
                if ( a[i] != b[i] )
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals( object obj ) => obj is BufferKey other && this.Equals( other );
    }
}
