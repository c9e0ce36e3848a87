/*
 * Exposes a quick-action rule to MEF under IQuickActionRule; when asked for actions, it
 * contributes a single nested BackgroundMethodAction that holds a reference to this rule.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickActionRule))]
    internal sealed partial class BackgroundMethodActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // The action gets the owning rule instance, and a new action object is made on every
            // call.
            quickActions.Add(new BackgroundMethodAction(this));
        }

        [Freezable]
        sealed partial class BackgroundMethodAction : CustomAttributeQuickAction { }
    }
}
