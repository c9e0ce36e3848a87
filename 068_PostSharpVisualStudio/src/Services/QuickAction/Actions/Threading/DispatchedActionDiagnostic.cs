/*
 * Exported through MEF as an IQuickActionRule, this unsealed rule supplies one quick action, a
 * nested CustomAttributeQuickAction marked Freezable.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export( typeof(IQuickActionRule) )]
    internal partial class DispatchedActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // Each call adds one new action, constructed with this rule instance, to the list
            // passed in.
            quickActions.Add( new DispatchedAction(this) );
        }

        [Freezable]
        private partial class DispatchedAction : CustomAttributeQuickAction
        {
        }
    }
}
