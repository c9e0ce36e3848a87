/*
 * Holds per-item cache settings that PostSharp can serialize, along with a profile name. Each
 * setting is nullable so it can stay unset. The profile name is set only by the constructor that
 * takes a target element.
 */
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.Helpers;
using PostSharp.Serialization;
using System;

namespace PostSharp.Patterns.Caching.ConfigurationModel
{
    [PSerializable]
    public sealed partial class CacheItemConfiguration : IProfileAware
    {
        public string ProfileName { get; private set; }
        public string Bucket { get; set; }
        public bool? AutoRefresh { get; set; }
        public DateTimeOffset? AbsoluteExpiration { get; set; }
        public TimeSpan? SlidingExpirationOffset { get; set; }
        public CacheItemPriority? Priority { get; set; }

        public CacheItemConfiguration()
        {
        }

        public CacheItemConfiguration(object targetElement)
        {
            ProfileName = CacheHelper.GetCacheProfileName( targetElement );
        }
    }
}
