/*
 * Quick-action filter that holds no data, implementing the interface directly to report
 * IsRefParameter.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public class IsRefParameterFilter : IQuickActionFilter
    {
        public QuickActionFilterKind Kind => QuickActionFilterKind.IsRefParameter;
    }
}
