/*
 * Exports two rules through MEF as IQuickActionRule. When the ContractQuickActionDiagnostic base
 * calls PopulateActions, each rule fills the list with a fixed set of contract quick actions and
 * passes itself to each action's constructor.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Intentions;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export(typeof(IQuickActionRule))]
    public class StringContractQuickActionDiagnostic : ContractQuickActionDiagnostic
    {
        /// <summary>
        /// Appends four string-format actions to whatever the list already holds, in the order
        /// written.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new CreditCardQuickAction(this));
            quickActions.Add(new EmailAddressQuickAction(this));
            quickActions.Add(new PhoneQuickAction(this));
            quickActions.Add(new UrlQuickAction(this));
        }
    }

    /// <summary>
    /// Declares no members of its own, so all of its behavior comes from ContractQuickAction.
    /// </summary>
    internal class CreditCardQuickAction : ContractQuickAction
    {

    }

    internal class EmailAddressQuickAction : ContractQuickAction
    {

    }

    internal class GreaterThanQuickAction : ContractQuickAction
    {
    }

    internal class LessThanQuickAction : ContractQuickAction
    {
    }

    [Export(typeof(IQuickActionRule))]
    public class RequiredContractQuickActionDiagnostic : ContractQuickActionDiagnostic
    {
        /// <summary>
        /// Appends NotNull before Required, each bound to this rule instance.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new NotNullQuickAction(this));
            quickActions.Add(new RequiredQuickAction(this));
        }
    }
}
