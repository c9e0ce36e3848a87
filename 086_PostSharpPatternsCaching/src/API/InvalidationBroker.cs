/*
 * Abstract channel for publishing invalidated object-dependency keys; the protected helper
 * forwards a key to whatever CacheConfiguration.Backend holds at call time, so that backend must
 * be configured first.
 */
using PostSharp.Patterns.Caching.ConfigurationModel;
using System;

namespace PostSharp.Patterns.Caching.API
{
    public abstract class InvalidationBroker : IDisposable
    {
        public abstract void PublishInvalidatedObjectDependency( String key );

        protected void ProcessInvalidatedobjectDependency( string key )
        {
            CacheConfiguration.Backend.InvalidateObjectDependency( key );
        }

        public virtual void Dispose()
        {
        }
    }
}
