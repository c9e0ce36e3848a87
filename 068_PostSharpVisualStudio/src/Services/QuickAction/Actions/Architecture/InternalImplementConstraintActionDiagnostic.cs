/*
 * Exports, through MEF, a second architecture-constraint rule that offers exactly one nested
 * custom-attribute quick action, created with a reference back to the rule.
 */
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export(typeof(IQuickActionRule))]
    internal sealed partial class InternalImplementConstraintActionDiagnostic : ArchitectureConstraintRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Appends a fresh action on every call, passing this rule so the action is tied to the
            // rule that produced it.
            quickActions.Add(new InternalImplementConstraintAction(this));
        }

        [Freezable]
        private partial class InternalImplementConstraintAction : CustomAttributeQuickAction
        {
        }
    }

}
