/*
 * CacheBackend.SetItem rejects NotRemovable whenever either expiration is also set.
 */
namespace PostSharp.Patterns.Caching.API
{
    public enum CacheItemPriority
    {
        Default,
        NotRemovable
    }
}
