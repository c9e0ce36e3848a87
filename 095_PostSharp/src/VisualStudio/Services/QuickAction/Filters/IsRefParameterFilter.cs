using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    ///  A filter that requires a parameter of a particular type and accepts the target if such parameter exists.
    /// </summary>
    [Immutable]
    public class IsRefParameterFilter : IQuickActionFilter
    {
        public QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.IsRefParameter; }
        }
    }
}
