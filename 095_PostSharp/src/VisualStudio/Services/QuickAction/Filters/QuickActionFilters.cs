/*
 * Two immutable quick-action filters that differ only in the filter kind each reports: a void
 * return type, or a by-ref parameter.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public class VoidReturnTypeFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.ReturnTypeIsVoid;
    }

    [Immutable]
    public class HasByRefParameter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.HasByRefParameter;
    }
}
