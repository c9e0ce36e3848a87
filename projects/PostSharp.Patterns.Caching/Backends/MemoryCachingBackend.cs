/*
 * Keeps cache items in a dictionary keyed by cache key. It also keeps a reverse index from each
 * dependency key to the set of item keys that depend on it. Every Core method holds the single
 * sync lock, so the two dictionaries change together. RemoveLocked is the one removal path that
 * keeps the index consistent. SetItemCore, RemoveItemCore and InvalidateDependencyCore all go
 * through it.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Caching.Implementation;

namespace PostSharp.Patterns.Caching.Backends
{
    /// <summary>
    /// A backend that keeps the items in the memory of the process (the default backend that the settings programs'
    /// services root sets, 121). Declared in no part: written on the newer backend base, with the dependencies of each
    /// item indexed so that invalidating a dependency removes the items that depend on it.
    /// </summary>
    public class MemoryCachingBackend : CachingBackend
    {
        /// <summary>
        /// Guards both dictionaries; RemoveLocked expects the caller to hold it already.
        /// </summary>
        private readonly object sync = new object();
        private readonly Dictionary<string, CacheItem> items = new Dictionary<string, CacheItem>();
        /// <summary>
        /// Invariant: a set here holds key k exactly when items[k] lists this dependency, and no
        /// empty set stays stored.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> dependents = new Dictionary<string, HashSet<string>>();

        protected override void SetItemCore( string key, CacheItem item )
        {
            lock ( this.sync )
            {
                // Without this, a replaced item that depended on "a" would leave its key under
                // "a". Invalidating "a" would then drop the new item, which may not depend on it.
                this.RemoveLocked( key );
                this.items[key] = item;

                // Null Dependencies counts as none; HashSet.Add makes a repeated dependency
                // harmless.
                foreach ( string dependency in item.Dependencies ?? Enumerable.Empty<string>() )
                {
                    if ( !this.dependents.TryGetValue( dependency, out HashSet<string> keys ) )
                    {
                        this.dependents[dependency] = keys = new HashSet<string>();
                    }

                    keys.Add( key );
                }
            }
        }

        protected override bool ContainsItemCore( string key )
        {
            lock ( this.sync )
            {
                return this.items.ContainsKey( key );
            }
        }

        protected override CacheValue GetItemCore( string key, bool includeDependencies )
        {
            lock ( this.sync )
            {
                // A missing key gives null. Without includeDependencies the CacheValue carries
                // null Dependencies.
                return this.items.TryGetValue( key, out CacheItem item )
                    ? new CacheValue( item.Value, includeDependencies ? item.Dependencies : null )
                    : null;
            }
        }

        protected override void RemoveItemCore( string key )
        {
            lock ( this.sync )
            {
                this.RemoveLocked( key );
            }
        }

        protected override void InvalidateDependencyCore( string key )
        {
            lock ( this.sync )
            {
                if ( this.dependents.TryGetValue( key, out HashSet<string> keys ) )
                {
                    // ToList copies the set first because RemoveLocked removes keys from this same
                    // set during the loop.
                    foreach ( string dependentKey in keys.ToList() )
                    {
                        this.RemoveLocked( dependentKey );
                    }

                    this.dependents.Remove( key );
                }
            }
        }

        protected override bool ContainsDependencyCore( string key )
        {
            lock ( this.sync )
            {
                // True only while some stored item lists the key, since empty sets are deleted.
                return this.dependents.ContainsKey( key );
            }
        }

        protected override void ClearCore()
        {
            lock ( this.sync )
            {
                this.items.Clear();
                this.dependents.Clear();
            }
        }

        private void RemoveLocked( string key )
        {
            // An unknown key is a no-op, so removing twice does no harm.
            if ( !this.items.TryGetValue( key, out CacheItem item ) )
            {
                return;
            }

            this.items.Remove( key );

            foreach ( string dependency in item.Dependencies ?? Enumerable.Empty<string>() )
            {
                // For example, dependents["x"]={"a","b"}: removing "a" leaves {"b"}; removing "b"
                // empties the set and deletes "x".
                if ( this.dependents.TryGetValue( dependency, out HashSet<string> keys ) && keys.Remove( key ) && keys.Count == 0 )
                {
                    this.dependents.Remove( dependency );
                }
            }
        }
    }
}
