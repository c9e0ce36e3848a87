namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Implementations return a null ConcurrencyController when the object is not thread-safe.
    /// Callers should check for null before using it.
    /// </summary>
    public interface IThreadSafe
    {
        /// <summary>
        /// Gets the current concurrency controller,
        /// or <c>null</c> if the current object is not thread-safe.
        /// </summary>
        IConcurrencyController ConcurrencyController { get; }

        /// <summary>
        /// Gets a value indicating whether the current object is read-only.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Gets a value indicating whether the current object can be invoked from multiple threads without 
        /// having to manually synchronize the object with a lock.
        /// </summary>
        bool IsThreadSafe { get; }
    }
}
