/*
 * Backend that stores nothing: writes and removals are dropped, ContainsKey is always false and
 * GetItem always null, so every lookup misses.
 */
using PostSharp.Patterns.Caching.API;
using System;

namespace PostSharp.Patterns.Caching.Backends.Null
{
    public class NullCacheBackend : CacheBackend
    {
        /// <summary>
        /// Still reached through CacheBackend.SetItem, so invalid policies throw even with this
        /// backend.
        /// </summary>
        protected override void SetCheckedItem( CacheItem item, CacheItemPolicy policy )
        {
        }

        public override bool ContainsKey( String key )
        {
            return false;
        }

        public override CacheItem GetItem( string key )
        {
            return null;
        }

        public override void RemoveItem( string key )
        {
        }

        public override void InvalidateObjectDependency( string key )
        {
        }
    }
}
