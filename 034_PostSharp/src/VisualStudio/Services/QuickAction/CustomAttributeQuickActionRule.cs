/*
 * Base rule for quick actions that concern a custom attribute. Each time such an action is added,
 * the rule adds a negated filter on that action's attribute full name. Actions of other kinds add
 * no filter.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Services.Workers;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Immutable]
    public abstract partial class CustomAttributeQuickActionRule : QuickActionRule
    {
        protected override void OnActionAdded( IQuickAction action )
        {
            if ( action is CustomAttributeQuickAction customAttributeQuickAction )
            {
                this.AddFilter( new CustomAttributeFilter( customAttributeQuickAction.AttributeFullName ).Negate() );
            }
        }

        /// <summary>
        /// Settable only from inside this class.
        /// </summary>
        [Reference]
        public DependencySpec? Package { get; private set; }
    }
}
