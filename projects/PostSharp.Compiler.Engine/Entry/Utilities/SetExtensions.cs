using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// The older collection form of adding a value to a set.
    /// </summary>
    public static class SetExtensions
    {
        /// <summary>
        /// Adds <paramref name="item"/> unless the set already holds it; returns whether it was added.
        /// </summary>
        public static bool AddIfAbsent<T>( this ISet<T> set, T item ) => set.Add( item );
    }
}
