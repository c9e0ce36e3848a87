/*
 * Groups any number of quick-action filters under the Or kind; it only stores them and does no
 * matching itself.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public class OrFilter : IQuickActionFilter
    {
        [Child]
        private ImmutableList<IQuickActionFilter> filters;

        public OrFilter(IQuickActionFilter[] filters)
        {
            // Copies the array, so later edits to the caller's array don't change this filter.
            this.filters = filters.ToImmutableList();
        }

        public IList<IQuickActionFilter> Filters => this.filters;
        public QuickActionFilterKind Kind => QuickActionFilterKind.Or;
    }
}
