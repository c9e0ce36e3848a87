/*
 * Compares values by reference identity and ignores any Equals or GetHashCode overrides; the
 * private constructor means every caller uses the shared Instance.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Threading
{
    internal sealed class IdentityComparer<T> : IEqualityComparer<T>
    {
        private IdentityComparer()
        {
        }

        public static readonly IdentityComparer<T> Instance = new IdentityComparer<T>();

        #region IEqualityComparer<T> Members

        public bool Equals( T x, T y )
        {
            return ReferenceEquals( x, y );
        }

        public int GetHashCode( T obj )
        {
            // This hash is based on identity, so it stays consistent with ReferenceEquals even
            // when T overrides GetHashCode.
            return RuntimeHelpers.GetHashCode( obj );
        }

        #endregion IEqualityComparer<T> Members
    }
}
