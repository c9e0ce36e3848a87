namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Quick action that adds a LessThanValidation to a property, field or parameter.
    /// </summary>
    internal class LessThanQuickAction : ContractQuickAction
    {
        public LessThanQuickAction(ContractQuickActionDiagnostic diagnostic)
            : base(diagnostic)
        {
        }
    }
}
