using System;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// The string comparer used for names in the code model: ordinal, case-sensitive.
    /// </summary>
    public static class FastStringComparer
    {
        public static readonly StringComparer Instance = StringComparer.Ordinal;

        public static int GetHashCode( string s ) => Instance.GetHashCode( s );
    }
}
