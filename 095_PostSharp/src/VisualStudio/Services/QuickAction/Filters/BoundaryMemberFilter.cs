using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    /// <summary>
    /// A filter that rejects the target if the current node has any child with a name listed in the filter.
    /// </summary>
    /// <remarks>
    /// If the filter does not declare any name, then it acts as a filter that rejects 
    /// the target if the current node has any child.
    /// </remarks>    
    [Immutable]
    public class BoundaryMemberFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.IsBoundaryMember; }
        }
    }
}
