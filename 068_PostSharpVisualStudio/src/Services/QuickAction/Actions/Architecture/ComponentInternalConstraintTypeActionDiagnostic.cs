/*
 * Exports, through MEF, an architecture-constraint quick-action rule whose one contribution is a
 * single nested custom-attribute quick action, which it builds around the rule itself.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export(typeof(IQuickActionRule))]
    internal sealed partial class ComponentInternalConstraintTypeActionDiagnostic : ArchitectureConstraintRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Each call appends one new action holding this rule, and leaves any existing entries
            // in the list untouched.
            quickActions.Add(new ComponentInternalConstraintTypeAction(this));
        }


        [Freezable]
        private partial class ComponentInternalConstraintTypeAction : CustomAttributeQuickAction
        {
        }
    }

}
