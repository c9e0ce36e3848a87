/*
 * A filter defined only by the IsAbstract kind; its equality and hashing come entirely from the
 * base class.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Matcher;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public class IsAbstractFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.IsAbstract;
    }
}
