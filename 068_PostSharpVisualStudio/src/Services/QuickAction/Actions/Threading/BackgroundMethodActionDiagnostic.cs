/*
 * Exported through MEF as an IQuickActionRule, this rule supplies one quick action, a nested
 * CustomAttributeQuickAction type marked Freezable.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickActionRule))]
    internal sealed partial class BackgroundMethodActionDiagnostic : CustomAttributeQuickActionRule
    {
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // Each call appends one new action, built with this rule instance as its argument, to
            // the caller's list.
            quickActions.Add( new BackgroundMethodAction(this) );
        }

        [Freezable]
        private sealed partial class BackgroundMethodAction : CustomAttributeQuickAction
        {
        }
    }
}
