/*
 * Defines the contract for cache storage: derived backends store, read, remove and invalidate
 * items by string key, while the public SetItem checks each policy before handing it to the
 * protected SetCheckedItem. Removals are reported to subscribers through the CacheItemRemoved
 * event, which derived classes raise via OnCacheItemRemoved.
 */
using System;

namespace PostSharp.Patterns.Caching.API
{
    public abstract class CacheBackend : IDisposable
    {
        /// <summary>
        /// Reached only through SetItem, so implementations receive only policies that passed its
        /// expiration and priority checks.
        /// </summary>
        protected abstract void SetCheckedItem( CacheItem item, CacheItemPolicy policy );

        public abstract bool ContainsKey( string key );
        public abstract CacheItem GetItem( string key );
        public abstract void RemoveItem( string key );

        public event CacheItemRemovedHandler CacheItemRemoved;
        public abstract void InvalidateObjectDependency( string key );

        /// <summary>
        /// With no subscribers the call does nothing.
        /// </summary>
        protected void OnCacheItemRemoved( CacheItemRemovedArguments args )
        {
            if ( this.CacheItemRemoved != null )
                this.CacheItemRemoved( args );
        }

        public void SetItem( CacheItem item, CacheItemPolicy policy )
        {
            if ( policy.AbsoluteExpiration != null )
            {
                if ( policy.SlidingExpirationOffset != null )
                {
                    throw new InvalidOperationException( "The absolute and sliding expiration values are mutually exclusive. They cannot be set both at the same time." );
                }
            }

            // For example, a sliding offset of five minutes with Priority NotRemovable throws,
            // while the same offset with Priority null or Default passes.
            if ( policy.AbsoluteExpiration != null || policy.SlidingExpirationOffset != null )
            {
                if ( policy.Priority != null )
                {
                    if ( policy.Priority.Value == CacheItemPriority.NotRemovable )
                    {
                        throw new InvalidOperationException( String.Format(
                            "The priority cannot be set to '{0}' when either the absolute expiration or sliding expiration is set as well.",
                            CacheItemPriority.NotRemovable ) );
                    }
                }
            }

            this.SetCheckedItem( item, policy );
        }

        public virtual void Dispose()
        {
        }
    }
}
