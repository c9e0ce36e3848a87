/*
 * Caches the true/false results of quick-action filters for each context, so a repeated evaluation
 * can be skipped, and tracks how often lookups find a stored result. Callers ask GetFilterResult
 * first. When it answers null, they evaluate the filter themselves and store the outcome with
 * SetFilterResult. Only filters that implement ICachableQuickActionFilter take part; other filters
 * are never stored and never counted. Dispose stops the stopwatch that the constructor starts.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ReaderWriterSynchronized]
    public partial class QuickActionEvaluationCache : IDisposable
    {
        /// <summary>
        /// Key that pairs a context with a filter. Two keys match only when both parts are equal,
        /// so one filter gets a separate entry for each context.
        /// </summary>
        private readonly struct FilterResultCacheKey : IEquatable<FilterResultCacheKey>
        {
            private readonly QuickActionContext context;
            private readonly ICachableQuickActionFilter filter;

            public FilterResultCacheKey( QuickActionContext context, ICachableQuickActionFilter filter )
            {
                this.context = context;
                this.filter = filter;
            }

            public bool Equals( FilterResultCacheKey other )
            {
                return this.context.Equals( other.context ) && this.filter.Equals( (IQuickActionFilter) other.filter );
            }

            public override bool Equals( object obj )
            {
                if ( obj == null )
                {
                    return false;
                }

                return obj is FilterResultCacheKey && this.Equals( (FilterResultCacheKey) obj );
            }

            public override int GetHashCode()
            {
                // unchecked lets the multiply-by-23-and-add steps, seeded with 17, wrap on
                // overflow instead of throwing in a checked build.
                unchecked
                {
                    int hash = 17;
                    hash = hash * 23 + this.context.GetHashCode();
                    hash = hash * 23 + this.filter.GetHashCode();
                    return hash;
                }
            }
        }

        [Child]
        private AdvisableDictionary<FilterResultCacheKey, bool> cache;
        private readonly string                                 cacheScopeName;
        [Reference]
        private readonly Stopwatch                              scopeWatch;

        protected QuickActionEvaluationCache(string cacheScopeName, ConstructorDepth __depth)
        {
            this.cache          = new AdvisableDictionary<FilterResultCacheKey, bool>( 32 );
            this.cacheScopeName = cacheScopeName;
            this.scopeWatch     = Stopwatch.StartNew();

            if ( __depth.IsZero )
                this.OnInstanceConstructed();
        }

        /// <summary>
        /// These counters feed HitRatio. They change only in GetFilterResult, and only for cachable
        /// filters.
        /// </summary>
        private int hitCount;
        private int missCount;

        public double HitRatio
        {
            get
            {
                // With no lookups yet, 0.0 is returned, because 0.0 / 0.0 would give NaN. Example:
                // 3 hits and 1 miss give 3 / (3 + 1) = 0.75.
                if ( this.hitCount + this.missCount == 0 )
                {
                    return 0.0;
                }

                return (double)this.hitCount / (double)( this.hitCount + this.missCount );
            }
        }

        public void Dispose()
        {
            this.scopeWatch.Stop();
        }

        /// <summary>
        /// Returns the stored result, or null when nothing is stored. A null answer for a cachable
        /// filter counts as a miss. A non-cachable filter also gets null but changes neither
        /// counter.
        /// </summary>
        public bool? GetFilterResult( QuickActionContext context, IQuickActionFilter filter )
        {
            if ( filter is ICachableQuickActionFilter cachableFilter )
            {
                if ( this.cache.TryGetValue( new FilterResultCacheKey( context, cachableFilter ), out bool value ) )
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

            return null;
        }

        public void SetFilterResult( QuickActionContext context, IQuickActionFilter filter, bool value )
        {
            if ( filter is ICachableQuickActionFilter cachableFilter )
            {
                // Assigning through the indexer overwrites any earlier value for the same context
                // and filter, so the latest result wins.
                this.cache[new FilterResultCacheKey( context, cachableFilter )] = value;
            }
        }
    }
}
