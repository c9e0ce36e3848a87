/*
 * Another contract quick action with no members of its own; the constructor only hands its
 * diagnostic to the base class.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal class EmailAddressQuickAction : ContractQuickAction
    {
        public EmailAddressQuickAction(ContractQuickActionDiagnostic diagnostic) : base(diagnostic)
        {
        }
    }
}
