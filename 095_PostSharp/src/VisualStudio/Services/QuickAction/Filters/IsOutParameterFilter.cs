/*
 * Marks the IsOutParameter kind of quick-action filter, adding nothing beyond its fixed Kind
 * value.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public class IsOutParameterFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.IsOutParameter; }
        }
    }
}
