/*
 * Mixes two hash codes by multiplying the first by 33 through a shift and an add, then XORing in
 * the second; the overloads differ only in whether each side is already an int or comes from an
 * object's GetHashCode.
 */
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Common.Utils
{
    internal static class HashCodeHelper
    {
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static int Combine( int h1, int h2 ) => (h1 << 5) + h1 ^ h2;

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static int Combine( object h1, object h2 )
        {
            // Both arguments must be non-null, since GetHashCode is called on them directly.
            int hash1 = h1.GetHashCode();
            return ((hash1 << 5) + hash1) ^ h2.GetHashCode();
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static int Combine( object h1, int h2 )
        {
            int hash1 = h1.GetHashCode();
            return ((hash1 << 5) + hash1) ^ h2;
        }

        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public static int Combine( int h1, object h2 ) => ((h1 << 5) + h1) ^ h2.GetHashCode();
    }
}
