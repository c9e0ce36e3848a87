namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Quick action that adds a EmailAddressValidation to some types.
    /// </summary>
    internal class EmailAddressQuickAction : ContractQuickAction
    {
        public EmailAddressQuickAction(ContractQuickActionDiagnostic diagnostic)
            : base(diagnostic)
        {
        }
    }
}
