/*
 * Shared steps for the caching code: finding which profile a target uses, resolving that profile
 * and letting a configuration apply it, and building cache items and policies from configuration
 * values. GetCacheProfileName supplies the ProfileName that GetProfileAndApplyIt later looks up in
 * CacheProfileConfigurationCollection.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Patterns.Caching.API;
using PostSharp.Reflection;
using PostSharp.Patterns.Caching.API.Dependencies;

namespace PostSharp.Patterns.Caching.Helpers
{
    internal static class CacheHelper
    {
        /// <summary>
        /// The attribute search uses ReflectionSearchOptions.SkipDeclaringType; two or more
        /// attributes throw, one gives its ProfileName, none gives "default".
        /// </summary>
        public static string GetCacheProfileName( object targetElement )
        {
            // Get the cache profile of the method
            IList<CacheProfileAttribute> cacheProfileAttributes =
                ReflectionSearch.GetCustomAttributesOnTarget<CacheProfileAttribute>( targetElement, ReflectionSearchOptions.SkipDeclaringType );

            // Validate that there is only one cache profile attribute
            if ( cacheProfileAttributes.Count > 1 )
                throw new InvalidOperationException( "There can be only one cache attribute specified." );

            // Determine the name of the profile
            string profileName;
            if ( cacheProfileAttributes.Count > 0 )
                profileName = cacheProfileAttributes.First().ProfileName;
            else
                profileName = CacheProfileConfiguration.DefaultName;


            return profileName;
        }

        /// <summary>
        /// Throws for a name not in the registry, since the collection's indexer returns null
        /// rather than failing; otherwise the configuration's ApplyProfile receives the profile
        /// before it is returned.
        /// </summary>
        public static CacheProfileConfiguration GetProfileAndApplyIt( IProfileAware configuration )
        {
            CacheProfileConfiguration profile = CacheProfileConfigurationCollection.Instance[configuration.ProfileName];

            // Validate that the profile name has been found
            if ( profile == null )
                throw new Exception( String.Format( "Unknown cache profile name '{0}'.", configuration.ProfileName ) );

            configuration.ApplyProfile( profile );

            return profile;
        }

        /// <summary>
        /// Dependencies default to null, not an empty list.
        /// </summary>
        public static CacheItem CreateCacheItem( string itemKey, object value, string bucket, IList<CacheItemDependency> dependencies = null )
        {
            CacheItem cacheItem = new CacheItem();
            cacheItem.Key = itemKey;
            cacheItem.Value = value;
            cacheItem.Bucket = bucket;
            cacheItem.Dependencies = dependencies;
            return cacheItem;
        }

        /// <summary>
        /// Copies without checking: a profile with both default expirations gives a policy that
        /// CacheBackend.SetItem later rejects.
        /// </summary>
        public static CacheItemPolicy CreateDefaultCacheItemPolicy( CacheProfileConfiguration configuration )
        {
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = configuration.DefaultAbsoluteExpiration;
            policy.SlidingExpirationOffset = configuration.DefaultSlidingExpirationOffset;
            policy.Priority = configuration.DefaultPriority;
            return policy;
        }

        /// <summary>
        /// Same copy from an item configuration; unset values stay null in the policy.
        /// </summary>
        public static CacheItemPolicy CreateCacheItemPolicy( CacheItemConfiguration configuration )
        {
            CacheItemPolicy policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = configuration.AbsoluteExpiration;
            policy.SlidingExpirationOffset = configuration.SlidingExpirationOffset;
            policy.Priority = configuration.Priority;
            return policy;
        }

    }
}
