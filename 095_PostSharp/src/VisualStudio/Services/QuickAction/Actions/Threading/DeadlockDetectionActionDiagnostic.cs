/*
 * Publishes a quick-action rule to MEF as IQuickActionRule; each call to PopulateActions appends
 * one new DeadlockDetectionAction tied to the rule that created it.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickActionRule))]
    internal partial class DeadlockDetectionActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Adds rather than replaces, so any entries already in the list are kept and this
            // action goes after them.
            quickActions.Add(new DeadlockDetectionAction(this));
        }

        [Freezable]
        internal partial class DeadlockDetectionAction : CustomAttributeQuickAction { }
    }
}
