namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Quick action that adds a CreditCardValidation to some types.
    /// </summary>
    internal class CreditCardQuickAction : ContractQuickAction
    {
        public CreditCardQuickAction(ContractQuickActionDiagnostic diagnostic)
            : base(diagnostic)
        {
        }
    }
}
