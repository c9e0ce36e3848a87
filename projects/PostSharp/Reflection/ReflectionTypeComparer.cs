/*
 * A single shared comparer for Type arrays: the private constructor leaves GetInstance as the only
 * way to get it. Equals and GetHashCode agree, because the hash mixes exactly the length and the
 * elements that Equals compares.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Compares arrays of types (generic arguments) element by element with <see cref="Type.Equals(Type)"/>; two
    /// <c>null</c> arrays are equal.
    /// </summary>
    public sealed class ReflectionTypeComparer : IEqualityComparer<Type[]>
    {
        private static readonly ReflectionTypeComparer instance = new ReflectionTypeComparer();

        private ReflectionTypeComparer()
        {
        }

        public static ReflectionTypeComparer GetInstance() => instance;

        public bool Equals( Type[] x, Type[] y )
        {
            if ( ReferenceEquals( x, y ) )
                return true;

            if ( x == null || y == null || x.Length != y.Length )
                return false;

            for ( int i = 0; i < x.Length; i++ )
            {
                // A null element matches only a null element at the same index.
                if ( x[i] == null ? y[i] != null : !x[i].Equals( y[i] ) )
                    return false;
            }

            return true;
        }

        public int GetHashCode( Type[] types )
        {
            // An empty array also hashes to 0, like null, although Equals keeps the two apart.
            if ( types == null )
                return 0;

            // The hash is seeded with the length and folds each element as hash*33 XOR its hash,
            // so order matters: {A,B} and {B,A} usually hash differently.
            int hashCode = types.Length;
            foreach ( Type type in types )
                hashCode = ((hashCode << 5) + hashCode) ^ (type?.GetHashCode() ?? 0);

            return hashCode;
        }
    }
}
