using System;
using System.Collections.Generic;

namespace System.Xml
{
    /// <summary>
    /// String comparer with a randomized hash code.
    /// </summary>
    internal class SecureStringHasher : IEqualityComparer<string>
    {
        private int hashCodeRandomizer;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public SecureStringHasher()
        {
            // Seeded once per instance from the tick count, so hash codes differ between runs and
            // instances. Equal strings still hash equally within one instance.
            this.hashCodeRandomizer = Environment.TickCount;
        }

        /// <summary>
        ///  Determines whether two objects are equal.
        /// </summary>
        /// <returns>true if the objects are equal; otherwise, false.</returns>
        public bool Equals( string x, string y )
        {
            return string.Equals( x, y, StringComparison.Ordinal );
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <param name="key">The object for which a hash should be computed.</param>
        /// <returns>The hash code.</returns>
        public int GetHashCode( string key )
        {
            int hashCode = this.hashCodeRandomizer;

            // A null key throws, and an empty key hashes only the seed.
            for (int i = 0; i < key.Length; i++)
            {
                hashCode += ( hashCode << 7 ) ^ key[ i ];
            }

            // These shifts fold high bits into the low bits.
            hashCode -= hashCode >> 17;
            hashCode -= hashCode >> 11;
            hashCode -= hashCode >> 5;
            return hashCode;
        }
    }
}
