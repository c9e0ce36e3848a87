namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts
{
    /// <summary>
    /// Adds no members, so it behaves exactly as ContractQuickAction does.
    /// </summary>
    internal partial class NegativeQuickAction : ContractQuickAction
    {
    }
}
