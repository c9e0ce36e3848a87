/*
 * Names buffer size classes numbered 0 to 4 by ascending size, with NotPooled last as 5.
 */
namespace PostSharp.Sdk.Buffers
{
    internal enum PooledBufferSize
    {
        Pooled2K = 0,
        Pooled8K = 1,
        Pooled64K = 2,
        Pooled256K = 3,
        Pooled1M = 4,
        NotPooled = 5
    }
}
