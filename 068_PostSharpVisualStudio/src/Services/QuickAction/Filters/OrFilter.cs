/*
 * Groups several quick action filters under the Or kind. The child filters are fixed at
 * construction and held as an immutable list.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public class OrFilter : IQuickActionFilter
    {
        [Child]
        private ImmutableList<IQuickActionFilter> filters;

        public IList<IQuickActionFilter> Filters => this.filters;

        public QuickActionFilterKind Kind => QuickActionFilterKind.Or;

        protected OrFilter( IQuickActionFilter[] filters)
        {
            // Copying into a new immutable list means later changes to the caller's array do not
            // reach this filter.
            this.filters = filters.ToImmutableList();
        }
    }
}
