/*
 * Describes the Redis caching backend's features, reporting Clear as unsupported.
 */
using PostSharp.Patterns.Caching.Implementation;

namespace PostSharp.Patterns.Caching.Backends.Redis
{
    internal class Features : CachingBackendFeatures
    {
        public override bool Clear => false;
    }
}
