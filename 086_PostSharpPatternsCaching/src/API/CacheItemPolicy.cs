/*
 * Expiration and priority for an item; null means unset, and CacheBackend.SetItem rejects
 * conflicting combinations.
 */
using System;

namespace PostSharp.Patterns.Caching.API
{
    public sealed class CacheItemPolicy
    {
        public DateTimeOffset? AbsoluteExpiration { get; set; }

        public TimeSpan? SlidingExpirationOffset { get; set; }

        public CacheItemPriority? Priority { get; set; }
    }
}
