/*
 * Wraps one quick-action filter under the Not kind, holding no matching logic of its own.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public class NegateFilter : IQuickActionFilter
    {
        /// <summary>
        /// Owned by this object as a child in the PostSharp aggregation model.
        /// </summary>
        [Child]
        private IQuickActionFilter filter;

        public NegateFilter(IQuickActionFilter filter)
        {
            this.filter = filter;
        }

        public IQuickActionFilter Filter => this.filter;
        public QuickActionFilterKind Kind => QuickActionFilterKind.Not;
    }
}
