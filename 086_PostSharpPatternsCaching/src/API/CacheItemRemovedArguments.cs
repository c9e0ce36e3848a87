/*
 * Payload of CacheBackend.CacheItemRemoved: the removed item, why it went, and which backend
 * raised it.
 */
namespace PostSharp.Patterns.Caching.API
{
    public sealed class CacheItemRemovedArguments
    {
        public CacheItem CacheItem { get; set; }
        public CacheItemRemovalReason RemovalReason { get; set; }
        public CacheBackend SourceBackend { get; set; }
    }
}
