namespace PostSharp.Sdk.Collections
{
    public static class SetExtensions
    {
        /// <summary>
        /// Adds an item unless the set holds it already; <c>true</c> when it was added.
        /// </summary>
        public static bool AddIfAbsent<T>( this Set<T> set, T item )
        {
            return set.Add( item );
        }
    }
}
