/*
 * Describes a range of a ManagedBuffer by offset and length; its Address is the buffer's pinned
 * address plus offset, so it is only usable while that buffer stays pinned.
 */
using System;
using System.Globalization;

namespace PostSharp.Sdk.Buffers
{
    internal struct ManagedBufferSegment
    {
        private readonly ManagedBuffer buffer;
        private readonly int offset;
        private readonly int length;

        public ManagedBuffer Buffer => this.buffer;

        public int Offset => this.offset;

        public int Length => this.length;

        public IntPtr Address => this.buffer.Address.AddBytes( this.offset );

        public ManagedBufferSegment( ManagedBuffer buffer, int offset, int length )
        {
            this.buffer = buffer;
            this.offset = offset;
            this.length = length;
        }

        public unsafe byte[] ToArray()
        {
            // Copies the range into a new array of Length bytes, leaving the shared buffer
            // untouched.
            var array = new byte[this.Length];

            BufferUtilities.CopyMemory( (byte*) this.Address, array );

            return array;
        }

        public override string ToString() => string.Format( CultureInfo.InvariantCulture, "Lenght={0}", this.length );
    }
}
