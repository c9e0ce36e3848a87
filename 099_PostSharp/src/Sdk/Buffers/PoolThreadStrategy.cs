#pragma warning disable 1591

namespace PostSharp.Sdk.Buffers
{
    public enum PoolThreadStrategy
    {
        /// <summary>
        /// Objects are not pooled.
        /// </summary>
        NotPooled,

        /// <summary>
        /// Objects are pooled, and the pool is thread-safe and is multi-threaded.
        /// </summary>
        Multithreaded,

        /// <summary>
        /// Objects are pooled, and the pool is not thread-safe, which allows unsynchronized access.
        /// </summary>
        Singlethreaded
    }
}
