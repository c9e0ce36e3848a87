namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Size of pooled buffers.
    /// </summary>
    internal enum PooledBufferSize
    {
        /// <summary>
        /// Ordered by increasing size; NotPooled must stay last for requests larger than the
        /// biggest pool.
        /// </summary>
        Pooled2K,
        Pooled8K,
        Pooled64K,
        Pooled256K,
        Pooled1M,
        NotPooled
    }
}
