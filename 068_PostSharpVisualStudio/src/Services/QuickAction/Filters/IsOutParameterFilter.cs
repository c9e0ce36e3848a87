/*
 * Adds no state of its own beyond reporting QuickActionFilterKind.IsOutParameter, so its equality
 * and hashing are those inherited from CachableQuickActionFilter.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Aggregatable]
    [Immutable]
    public class IsOutParameterFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.IsOutParameter;
    }
}
