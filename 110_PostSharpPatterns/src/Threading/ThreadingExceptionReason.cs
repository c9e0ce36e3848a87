namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Represents the reason of a <see cref="ThreadingException"/>.
    /// </summary>
    public enum ThreadingExceptionReason
    {
        /// <summary>
        /// Access was refused due to contention.
        /// </summary>
        AccessRefused,

        /// <summary>
        /// The lock cannot be acquired due to an invalid operation.
        /// </summary>
        CannotAcquire,
    }
}
