namespace PostSharp.Patterns.Caching.Implementation
{
    /// <summary>
    /// Tells which operations a <see cref="CachingBackend"/> supports. A backend overrides
    /// <see cref="CachingBackend.GetFeatures"/> to return a derived class.
    /// </summary>
    public class CachingBackendFeatures
    {
        /// <summary>
        /// Gets whether the backend can remove every item at once (<see cref="CachingBackend.Clear"/>).
        /// </summary>
        public virtual bool Clear => true;

        /// <summary>
        /// Gets whether the backend reports the items that it removes (the <see cref="API.CacheBackend.CacheItemRemoved"/> event).
        /// </summary>
        public virtual bool Events => false;

        /// <summary>
        /// Gets whether the backend stores dependencies with its items.
        /// </summary>
        public virtual bool Dependencies => true;
    }
}
