namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    /// <summary>
    /// Required contract quick action diagnostic.
    /// </summary>
    [Export(typeof(IQuickActionRule))]
    public class RequiredContractQuickActionDiagnostic : ContractQuickActionDiagnostic
    {
        /// <summary>
        /// Populate the quick actions.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Populate this diagnostic's quick actions
            quickActions.Add(new NotNullQuickAction(this));
            quickActions.Add(new RequiredQuickAction(this));
        }
    }
}
