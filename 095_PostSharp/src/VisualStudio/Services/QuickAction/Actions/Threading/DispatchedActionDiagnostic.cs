/*
 * Makes a quick-action rule discoverable through MEF as IQuickActionRule; it contributes one
 * DispatchedAction, a private nested type marked Freezable, built with a reference to this rule.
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
    internal partial class DispatchedActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // A fresh action is created on every call and appended after whatever the list already
            // holds.
            quickActions.Add(new DispatchedAction(this));
        }

        [Freezable]
        private partial class DispatchedAction : CustomAttributeQuickAction { }
    }
}
