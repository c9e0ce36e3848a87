/*
 * Adds fluent helpers for building quick-action filters: Negate wraps one filter in a
 * NegateFilter, and Or joins two filters in an OrFilter.
 */
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public static class QuickActionFilterExtensions
    {
        public static IQuickActionFilter Negate(this IQuickActionFilter filter) => new NegateFilter(filter);

        public static IQuickActionFilter Or(this IQuickActionFilter a, IQuickActionFilter b) => new OrFilter(new[] { a, b });
    }
}
