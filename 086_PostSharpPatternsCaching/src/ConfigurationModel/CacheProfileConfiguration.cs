/*
 * Named set of caching defaults; CacheHelper.CreateDefaultCacheItemPolicy copies the three Default
 * values into a policy.
 */
using System;
using PostSharp.Patterns.Caching.API;

namespace PostSharp.Patterns.Caching.ConfigurationModel
{
    public sealed class CacheProfileConfiguration
    {
        /// <summary>
        /// Name used when a target has no CacheProfileAttribute.
        /// </summary>
        public const string DefaultName = "default";

        public string Name { get; set; }
        /// <summary>
        /// When false, InvalidateCacheByMethodAspect just runs the method without invalidating.
        /// </summary>
        public bool Enabled { get; set; }

        public string DefaultBucket { get; set; }

        public bool AutoRefreshByDefault { get; set; }

        public bool IgnoreNullDependencyOnIvalidationByDefault { get; set; }

        public DateTimeOffset? DefaultAbsoluteExpiration { get; set; }

        public TimeSpan? DefaultSlidingExpirationOffset { get; set; }

        public CacheItemPriority? DefaultPriority { get; set; }
    }
}
