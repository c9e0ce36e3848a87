/*
 * A contract quick action with no members of its own, so its behaviour comes entirely from
 * ContractQuickAction and the diagnostic passed in.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal class LessThanQuickAction : ContractQuickAction
    {
        public LessThanQuickAction(ContractQuickActionDiagnostic diagnostic) : base(diagnostic)
        {
        }
    }
}
