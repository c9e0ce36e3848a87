/*
 * Caches quick-action evaluation results: the true or false outcome of each filter for a given
 * context, and per-project info that is built on demand. A caller asks GetFilterResult first; a
 * null answer means a miss or a filter that can't be cached, so the caller evaluates the filter
 * itself and stores the outcome through SetFilterResult. Hit and miss counts feed HitRatio. A
 * stopwatch runs from construction until Dispose.
 */
using System;
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ThreadAffine]
    public class QuickActionEvaluationCache : IDisposable
    {
        [Child]
        private AdvisableDictionary<Project, QuickActionContextProjectInfo> cachedProjectInfos = new AdvisableDictionary<Project, QuickActionContextProjectInfo>();

        private readonly string cacheScopeName;

        [Reference]
        private readonly System.Diagnostics.Stopwatch scopeWatch;

        [Child]
        private AdvisableDictionary<FilterResultCacheKey, bool> cache = new AdvisableDictionary<FilterResultCacheKey, bool>(32);

        private int hitCount;

        private int missCount;

        protected QuickActionEvaluationCache(string cacheScopeName)
        {
            this.cacheScopeName = cacheScopeName;
            this.scopeWatch = System.Diagnostics.Stopwatch.StartNew();
        }

        public double HitRatio
        {
            get
            {
                // Before any counted lookup this returns 0 instead of dividing by zero; with 3
                // hits and 1 miss it gives 3 / 4 = 0.75.
                if (this.hitCount + this.missCount == 0)
                {
                    return 0;
                }

                return (double) this.hitCount / (double) (this.hitCount + this.missCount);
            }
        }


        public void Dispose()
        {
            this.scopeWatch.Stop();
        }

        /// <summary>
        /// Returns the stored bool on a hit. It returns null both on a miss and for filters that
        /// don't implement ICachableQuickActionFilter, and only cachable filters change the hit or
        /// miss counts.
        /// </summary>
        public bool? GetFilterResult(QuickActionContext context, IQuickActionFilter filter)
        {
            if (filter is ICachableQuickActionFilter cachableFilter)
            {
                var data = new FilterResultCacheKey(context, cachableFilter);
                if (this.cache.TryGetValue(data, out var value))
                {
                    ++this.hitCount;
                    return value;
                }
                else
                {
                    ++this.missCount;
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// A filter that isn't cachable is ignored without error, and storing again under an equal
        /// key overwrites the earlier value.
        /// </summary>
        public void SetFilterResult(QuickActionContext context, IQuickActionFilter filter, bool value)
        {
            if (filter is ICachableQuickActionFilter cachableFilter)
            {
                this.cache[new FilterResultCacheKey(context, cachableFilter)] = value;
            }
        }

        /// <summary>
        /// The factory runs only when the project has no entry yet, and its result is stored, so
        /// later calls for that project return the same stored object, even a null one.
        /// </summary>
        internal QuickActionContextProjectInfo GetOrAddProjectInfo(Project project, Func<Project, QuickActionContextProjectInfo> valueFactory)
        {
            var primaryInfo = this.cachedProjectInfos;

            QuickActionContextProjectInfo info;
            if (primaryInfo.TryGetValue(project, out info))
            {
                return info;
            }
            else
            {
                info = valueFactory(project);
                primaryInfo[project] = info;
                return info;
            }

        }

        /// <summary>
        /// Two keys match only when both the context and the filter compare equal by their own
        /// Equals, so whether a lookup hits depends on how those types define equality and hashing.
        /// </summary>
        private struct FilterResultCacheKey : IEquatable<FilterResultCacheKey>
        {
            private readonly QuickActionContext context;
            private readonly ICachableQuickActionFilter filter;

            public FilterResultCacheKey(QuickActionContext context, ICachableQuickActionFilter filter)
            {
                this.context = context;
                this.filter = filter;
            }


            public bool Equals(FilterResultCacheKey other)
            {
                return this.context.Equals(other.context) && this.filter.Equals(other.filter);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                return obj is FilterResultCacheKey && this.Equals((FilterResultCacheKey) obj);
            }

            public override int GetHashCode()
            {
                // Unchecked lets the multiply-and-add wrap around on overflow instead of throwing.
                unchecked
                {
                    var hashCode = 17 * 23 + this.context.GetHashCode();
                    hashCode = hashCode * 23 + this.filter.GetHashCode();
                    return hashCode;
                }
            }
        }
    }
}
