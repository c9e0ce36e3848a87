/*
 * Process-wide registry of profiles keyed by Name, empty when created, from which CacheHelper
 * resolves profiles by name.
 */
using System;
using System.Collections.ObjectModel;

namespace PostSharp.Patterns.Caching.ConfigurationModel
{
    public sealed class CacheProfileConfigurationCollection : KeyedCollection<String, CacheProfileConfiguration>
    {
        private static readonly CacheProfileConfigurationCollection instance = new CacheProfileConfigurationCollection();

        public static CacheProfileConfigurationCollection Instance { get { return instance; } }

        /// <summary>
        /// Null until a profile named "default" is added.
        /// </summary>
        public CacheProfileConfiguration Default { get { return this[CacheProfileConfiguration.DefaultName]; } }

        protected override string GetKeyForItem( CacheProfileConfiguration item )
        {
            return item.Name;
        }

        /// <summary>
        /// Hides the base indexer to return null for an unknown name instead of throwing; access
        /// through a KeyedCollection reference still reaches the throwing base version.
        /// </summary>
        public new CacheProfileConfiguration this[string name]
        {
            get
            {
                if ( !Contains( name ) )
                    return null;
                else
                    return base[name];
            }
        }
    }
}
