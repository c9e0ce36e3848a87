/*
 * Sealed quick-action filter that holds no data and reports PropertyAccessor as its kind through
 * the cachable base.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public sealed class PropertyAccessorFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.PropertyAccessor;
    }
}
