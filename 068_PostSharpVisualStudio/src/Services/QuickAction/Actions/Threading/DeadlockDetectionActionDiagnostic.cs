/*
 * Exported through MEF as a quick-action rule, it adds one action to the supplied list: a
 * freezable nested DeadlockDetectionAction constructed with this rule.
 */
using PostSharp.Patterns.Threading;
using System.ComponentModel.Composition;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickActionRule))]
    partial class DeadlockDetectionActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new DeadlockDetectionAction(this));
        }

        [Freezable]
        internal partial class DeadlockDetectionAction : CustomAttributeQuickAction
        {
        }
    }
}
