/*
 * Reasons a backend can report in CacheItemRemovedArguments.RemovalReason.
 */
namespace PostSharp.Patterns.Caching.API
{
    public enum CacheItemRemovalReason
    {
        Removal,
        Expiration,
        Eviction,
        Dependency,
        Other
    }
}
