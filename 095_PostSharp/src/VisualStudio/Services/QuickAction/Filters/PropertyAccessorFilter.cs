/*
 * Sealed filter of kind PropertyAccessor, so the base class makes it equal to any filter reporting
 * that kind, with one shared hash.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public sealed class PropertyAccessorFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.PropertyAccessor;
    }
}
