/*
 * Remembers boolean filter outcomes per context and filter pair, and project info per project, for
 * one evaluation scope. GetFilterResult returns null either when the filter is not cachable or
 * when no outcome has been stored, and SetFilterResult records an outcome for later lookups.
 * GetOrAddProjectInfo builds project info at most once per project through the caller's factory.
 * The ThreadAffine aspect ties all of this shared state to a single thread.
 */
using System;
using System.Diagnostics;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ThreadAffine]
    public partial class QuickActionEvaluationCache : IDisposable
    {
        [Child]
        private AdvisableDictionary<EnvDTE.Project, QuickActionContextProjectInfo> cachedProjectInfos = new AdvisableDictionary<EnvDTE.Project, QuickActionContextProjectInfo>();

        /// <summary>
        /// Starts with room for 32 entries before the dictionary has to grow.
        /// </summary>
        [Child]
        private AdvisableDictionary<FilterResultCacheKey, bool> cache = new AdvisableDictionary<FilterResultCacheKey, bool>(32);

        private readonly string cacheScopeName;

        [Reference]
        private readonly Stopwatch scopeWatch;

        private int hitCount;
        private int missCount;
        
        /// <summary>
        /// Two keys match only when both the context and the filter are equal by their own Equals,
        /// so equal contexts share one cached outcome.
        /// </summary>
        private struct FilterResultCacheKey : IEquatable<FilterResultCacheKey>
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
                return this.context.Equals( other.context ) && this.filter.Equals( other.filter );
            }

            public override bool Equals( object obj )
            {
                if ( obj == null )
                    return false;
                return obj is FilterResultCacheKey && this.Equals( ( FilterResultCacheKey ) obj );
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Computes (17*23 + contextHash)*23 + filterHash; unchecked makes overflow
                    // wrap around instead of throwing.
                    return ( ( 17 * 23 ) + this.context.GetHashCode() ) * 23 + this.filter.GetHashCode();
                }
            }
        }
        
        public double HitRatio
        {
            // Returns 0 before any counted lookup instead of dividing by zero; 3 hits and 1 miss
            // give 0.75.
            get { return hitCount + missCount == 0 ? 0 : (double) hitCount / (hitCount + missCount); }
        }

        protected QuickActionEvaluationCache( string cacheScopeName )
        {
            this.cacheScopeName = cacheScopeName;
            // Timing starts at construction and ends in Dispose, covering the scope's lifetime.
            this.scopeWatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            this.scopeWatch.Stop();
        }

        public bool? GetFilterResult(QuickActionContext context, IQuickActionFilter filter )
        {
            // A non-cachable filter returns null without counting a hit or a miss.
            if ( !( filter is ICachableQuickActionFilter cachableFilter) )
                return null;

            var key = new FilterResultCacheKey( context, cachableFilter );
            if ( this.cache.TryGetValue(key, out var result) )
            {
                this.hitCount++;
                return result;
            }
            else
            {
                this.missCount++;
                return null;
            }
        }

        public void SetFilterResult(QuickActionContext context, IQuickActionFilter filter, bool value )
        {
            if (!(filter is ICachableQuickActionFilter cachableFilter))
                return ;

            var key = new FilterResultCacheKey(context, cachableFilter);
            // The indexer overwrites any outcome already stored for the same key.
            this.cache[key] = value;
        }

        internal QuickActionContextProjectInfo GetOrAddProjectInfo( EnvDTE.Project project, Func<EnvDTE.Project, QuickActionContextProjectInfo> valueFactory )
        {
            if ( this.cachedProjectInfos.TryGetValue( project, out var info ) )
                return info;
            else
            {
                // The factory runs only on a project's first request, and its result serves every
                // later call.
                info = valueFactory( project );
                this.cachedProjectInfos[project] = info;
                return info;
            }
        }
    }
}
