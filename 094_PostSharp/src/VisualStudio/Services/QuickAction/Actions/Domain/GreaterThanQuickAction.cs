namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Quick action that adds a greater than contract to a property, field or parameter.
    /// </summary>
    internal class GreaterThanQuickAction : ContractQuickAction
    {
        public GreaterThanQuickAction(ContractQuickActionDiagnostic diagnostic)
            : base(diagnostic)
        {
        }
    }
}
