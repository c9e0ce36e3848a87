/*
 * A contract quick action with no members of its own, built by passing a diagnostic to the
 * ContractQuickAction base constructor.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal class GreaterThanQuickAction : ContractQuickAction
    {
        public GreaterThanQuickAction(ContractQuickActionDiagnostic diagnostic) : base(diagnostic)
        {
        }
    }
}
