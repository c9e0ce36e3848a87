/*
 * Exported through MEF as an IQuickActionRule, this string-contract rule offers exactly one
 * action, a NotEmptyQuickAction that holds a reference back to this rule.
 */
using System.ComponentModel.Composition;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof(IQuickActionRule) )]
    public class NotEmptyContractQuickActionDiagnostic : StringContractQuickActionDiagnostic
    {
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            quickActions.Add( new NotEmptyQuickAction( this ) );
        }
    }
}
