namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// A key of <see cref="Cache{TKey,TValue}"/> whose cached value is computed again when its tag changes.
    /// </summary>
    public interface ICacheable
    {
        /// <summary>
        /// Gets a tag that changes when the object changes.
        /// </summary>
        int ETag { get; }
    }
}
