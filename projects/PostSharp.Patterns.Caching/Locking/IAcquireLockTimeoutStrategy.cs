namespace PostSharp.Patterns.Caching.Locking
{
    /// <summary>
    /// Decides what happens when the lock of a cache item cannot be acquired in time.
    /// </summary>
    public interface IAcquireLockTimeoutStrategy
    {
        /// <summary>
        /// Called when acquiring the lock of the item of key <paramref name="key"/> timed out.
        /// </summary>
        void OnTimeout( string key );
    }
}
