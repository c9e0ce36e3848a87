using System;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Allows the definition of named origins for cooperative-based reference counting usage.
    /// Having a reference counting issue in non-production code? Replace the
    /// singleton instances of <see cref="ReferenceOrigin"/>, which are empty objects,
    /// with a more differentiated object having fields holding additional information used
    /// for debugging (for instance a string).
    /// </summary>
    public class ReferenceOrigin
    {
        private ReferenceOrigin()
        {
        }

        /// <summary>
        /// Allocates a new <see cref="ReferenceOrigin"/>. 
        /// </summary>
        /// <param name="description">Name of the origin.</param>
        /// <returns>A new <see cref="ReferenceOrigin"/>.</returns>
        public static ReferenceOrigin Create( string description )
        {
            return new ReferenceOrigin();
        }

        /// <summary>
        /// Gets the string representation of the current <see cref="ReferenceOrigin"/>.
        /// </summary>
        /// <returns>String representation of the current <see cref="ReferenceOrigin"/>.</returns>
        public override string ToString()
        {
            return "ReferenceOrigin";
        }
    }
}
