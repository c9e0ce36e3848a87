/*
 * Serializable dependency that keeps only a string key, derived from an object when it is
 * constructed.
 */
using PostSharp.Patterns.Caching.ConfigurationModel;
using System;

namespace PostSharp.Patterns.Caching.API.Dependencies
{
    [Serializable]
    public sealed class ObjectDependency : CacheItemDependency
    {
        public string Key { get; set; }

        public ObjectDependency( object dependencyObject )
        {
            // An object's own GetCacheDependencyKey takes precedence; any other object needs
            // CacheConfiguration.KeyBuilder to be set beforehand.
            if ( dependencyObject is ICacheDependency )
            {
                this.Key = ( (ICacheDependency)dependencyObject ).GetCacheDependencyKey();
            }
            else
            {
                this.Key = CacheConfiguration.KeyBuilder.BuildObjectKey( dependencyObject );
            }
        }
    }
}
