namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    /// <summary>
    /// Offers contract quick actions for string members.
    /// </summary>
    [Export(typeof(IQuickActionRule))]
    public class StringContractQuickActionDiagnostic : ContractQuickActionDiagnostic
    {
        /// <summary>
        /// Populate the quick actions.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Populate this diagnostic's quick actions
            quickActions.Add(new CreditCardQuickAction(this));
            quickActions.Add(new EmailAddressQuickAction(this));
            quickActions.Add(new PhoneQuickAction(this));
            quickActions.Add(new UrlQuickAction(this));
        }
    }
}
