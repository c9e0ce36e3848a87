/*
 * Serializable settings for cache invalidation on a target; InvalidateCacheByMethodAspect reads
 * IgnoreNullDependency and BeforeInvocation from it.
 */
using PostSharp.Patterns.Caching.Helpers;
using PostSharp.Serialization;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Caching.ConfigurationModel
{
    [PSerializable]
    public sealed partial class CacheInvalidationConfiguration : IProfileAware
    {
        public string Bucket { get; set; }
        /// <summary>
        /// Read with .Value by the aspect whenever the dependency object is null, so it needs a
        /// value by then.
        /// </summary>
        public bool? IgnoreNullDependency { get; set; }
        public bool BeforeInvocation { get; set; }
        public bool OnGetByValue { get; set; }
        public LocationInterceptionBehavior OnGetByCurrentInstance { get; set; }
        public LocationInterceptionBehavior OnSetByValue { get; set; }
        public LocationInterceptionBehavior OnSetByCurrentInstance { get; set; }

        /// <summary>
        /// Takes the name from the target's single CacheProfileAttribute, or "default" when there
        /// is none.
        /// </summary>
        public void AssignProfileNameByTarget( object targetElement )
        {
            ProfileName = CacheHelper.GetCacheProfileName( targetElement );
        }

        public string ProfileName { get; private set; }
    }
}
