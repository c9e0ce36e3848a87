/*
 * Caches the boolean results of quick-action filters, keyed by the pair of context and filter, and
 * counts lookups so it can report a hit ratio. Only filters that implement
 * ICachableQuickActionFilter take part. Get returns null both on a miss and for other filters, and
 * Set ignores other filters. A stopwatch starts when the cache is built and stops on Dispose.
 */
using System;
using System.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.Patterns.Collections;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ThreadAffine]
    public class QuickActionFilterCache : IDisposable
    {
        private readonly string cacheScopeName;

        /// <summary>
        /// Maps each context and filter pair to the last result stored for it. It starts with a
        /// capacity of 32 and grows as keys are added.
        /// </summary>
        [Child]
        private AdvisableDictionary<CacheKey, bool> cache = new AdvisableDictionary<CacheKey, bool>( 32 );

        [Reference]
        private readonly Stopwatch scopeWatch;

        /// <summary>
        /// Counts only lookups for cacheable filters, so calls with other filters count as neither
        /// a hit nor a miss.
        /// </summary>
        private int hitCount;
        private int missCount;
        
        public QuickActionFilterCache( string cacheScopeName )
        {
            this.cacheScopeName = cacheScopeName;
            this.scopeWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Gives the share of counted lookups that hit, from 0 to 1. For example, 3 hits and 1 miss
        /// give 0.75.
        /// </summary>
        public double HitRatio
        {
            get
            {
                // With no counted lookups, this returns 0 rather than dividing by zero.
                if ( hitCount + missCount == 0 )
                {
                    return 0;
                }
                else
                {
                    // The cast comes before the division, so 1 hit in 3 lookups gives 0.333
                    // instead of the integer 0.
                    return (double) hitCount/(hitCount + missCount);
                }
            }
        }
        

        public bool? Get( QuickActionContext context, IQuickActionFilter filter )
        {
            var cachableFilter = filter as ICachableQuickActionFilter;
            if ( cachableFilter == null )
            {
                return null;
            }

            var key = new CacheKey( context, cachableFilter );

            bool value;
            if (  this.cache.TryGetValue(key, out value) )
            {               
                this.hitCount++;
                return value;
            }
            else
            {
                this.missCount++;
                return null;
            }
        }


        public void Set( QuickActionContext context, IQuickActionFilter filter, bool value )
        {
            var cachableFilter = filter as ICachableQuickActionFilter;
            if ( cachableFilter == null )
            {
                return;
            }

            var key = new CacheKey( context, cachableFilter );

            // The indexer overwrites any value already stored for an equal key, so a repeated Set
            // replaces it.
            this.cache[key] = value;

        }

        /// <summary>
        /// Only stops the timer; the stored results and the counters remain.
        /// </summary>
        public void Dispose()
        {
            this.scopeWatch.Stop();
        }

        /// <summary>
        /// Two keys match only when both their context and their filter are equal by their own
        /// Equals, so the cache depends on those types' equality and hash codes.
        /// </summary>
        private struct CacheKey : IEquatable<CacheKey>
        {
            private readonly QuickActionContext context;
            private readonly ICachableQuickActionFilter filter;

            public CacheKey( QuickActionContext context, ICachableQuickActionFilter filter )
            {
                this.context = context;
                this.filter = filter;
            }

            
            public bool Equals( CacheKey other )
            {
                return this.context.Equals( other.context ) && this.filter.Equals( other.filter );
            }


            public override bool Equals( object obj )
            {
                if ( ReferenceEquals( null, obj ) )
                {
                    return false;
                }
                return obj is CacheKey && Equals( (CacheKey) obj );
            }

            /// <summary>
            /// Mixes the two field hashes with seed 17 and multiplier 23. Unchecked lets overflow
            /// wrap instead of throwing, and equal keys hash alike because the same fields decide
            /// Equals.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = 17;

                    hash = hash * 23 + this.context.GetHashCode();
                    hash = hash * 23 + this.filter.GetHashCode();

                    return hash;
                }
            }
        }



    }
}
