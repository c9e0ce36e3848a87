/*
 * Quick-action filter that holds no data and reports IsInterface as its kind through the cachable
 * base.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public class IsInterfaceFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.IsInterface;
    }
}
