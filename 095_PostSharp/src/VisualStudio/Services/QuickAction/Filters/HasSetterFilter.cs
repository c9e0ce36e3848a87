/*
 * Marks the HasSetter kind of quick-action filter; it adds no data, so equality and hashing are
 * inherited unchanged from CachableQuickActionFilter.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.ComponentModel.Composition;


namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public class HasSetterFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.HasSetter; }
        }
    }
}
