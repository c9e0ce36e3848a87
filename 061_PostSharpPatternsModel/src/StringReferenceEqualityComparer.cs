/*
 * Treats strings as equal only when they are the same instance, while hashing by ordinal content;
 * the same instance always has equal content, so the hashes agree.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Model
{
    internal sealed class StringReferenceEqualityComparer : IEqualityComparer<string>
    {
        public static readonly StringReferenceEqualityComparer Instance = new StringReferenceEqualityComparer();

        public bool Equals( string x, string y )
        {
            return PropertyPath.ComponentEquals( x, y );
        }

        public int GetHashCode( string obj )
        {
            return System.StringComparer.Ordinal.GetHashCode( obj );
        }
    }
}
