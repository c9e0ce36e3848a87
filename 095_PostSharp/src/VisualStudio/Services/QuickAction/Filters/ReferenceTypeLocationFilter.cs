/*
 * Quick-action filter, built on CachableQuickActionFilter, whose only member is its kind.
 */
using PostSharp.Extensibility;
using PostSharp.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.CodeNavigation;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public class ReferenceTypeLocationFilter : CachableQuickActionFilter
    {
        /// <summary>
        /// Identifies the filter as matching locations whose type is a reference type.
        /// </summary>
        public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationTypeIsReferenceType;
    }
}
