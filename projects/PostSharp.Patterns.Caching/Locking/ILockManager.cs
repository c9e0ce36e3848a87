namespace PostSharp.Patterns.Caching.Locking
{
    /// <summary>
    /// Gives the lock that guards the computation of a cache item.
    /// </summary>
    public interface ILockManager
    {
        /// <summary>
        /// Gets the lock of the item of a given key.
        /// </summary>
        ILockHandle GetLock( string key );
    }
}
