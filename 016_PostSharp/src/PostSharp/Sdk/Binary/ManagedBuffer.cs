using System;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Implementation of <see cref="IBuffer"/> over a managed byte array.
    /// </summary>
    internal class ManagedBuffer : IBuffer
    {
        /// <summary>
        /// Initializes a new <see cref="ManagedBuffer"/>.
        /// </summary>
        /// <param name="array">A byte array.</param>
        public ManagedBuffer( byte[] array )
        {
            this.ManagedArray = array;
        }

        /// <summary>
        /// Gets the byte array corresponding to this <see cref="ManagedBuffer"/>.
        /// </summary>
        public byte[] ManagedArray { get; private set; }

        /// <summary>
        /// Gets a <b>void</b> <see cref="NativeBuffer"/>.
        /// </summary>
        public NativeBuffer NativeBuffer { get { return NativeBuffer.Void; } }

        /// <summary>
        /// Gets the byte array corresponding to this <see cref="ManagedBuffer"/> (same as <see cref="ManagedArray"/>).
        /// </summary>
        public byte[] ToArray()
        {
            // Returns the same array rather than a copy, so writes through the result change this
            // buffer.
            return this.ManagedArray;
        }

        public int Length {get { return this.ManagedArray.Length; }}
    }
}
