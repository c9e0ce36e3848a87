/*
 * Declares a contract quick action that adds no members and only hands its diagnostic to the
 * ContractQuickAction base.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal class CreditCardQuickAction : ContractQuickAction
    {
        public CreditCardQuickAction(ContractQuickActionDiagnostic diagnostic) : base(diagnostic)
        {
        }
    }
}
