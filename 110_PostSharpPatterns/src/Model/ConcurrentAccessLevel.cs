namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Defines the level of concurrent access from which we can reason about thread safety.
    /// </summary>
    public enum ConcurrentAccessLevel
    {
        /// <summary>
        /// No concurrent access is expected.
        /// </summary>
        None,

        /// <summary>
        /// The level of concurrent access is unknown.
        /// </summary>
        Unknown,

        /// <summary>
        /// A read operation.
        /// </summary>
        Read,

        /// <summary>
        /// A write operation.
        /// </summary>
        Write,

        /// <summary>
        /// Read operation that can be later upgraded to a write operation.
        /// </summary>
        UpgradableRead,

        /// <summary>
        /// An operation is invoked without concurrency control.
        /// </summary>
        Unchecked,

        /// <summary>
        /// Yield access.
        /// </summary>
        Yield
    }
}
