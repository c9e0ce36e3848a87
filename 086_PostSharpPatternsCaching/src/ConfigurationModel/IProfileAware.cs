/*
 * Internal contract for types that expose a profile name and accept a CacheProfileConfiguration
 * through ApplyProfile.
 */
using PostSharp.Patterns.Caching.ConfigurationModel;

namespace PostSharp.Patterns.Caching.ConfigurationModel
{
    internal interface IProfileAware
    {
        string ProfileName { get; }

        void ApplyProfile( CacheProfileConfiguration profile );
    }
}
