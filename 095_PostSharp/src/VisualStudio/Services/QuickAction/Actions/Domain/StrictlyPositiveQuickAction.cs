namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [PostSharp.Patterns.Threading.Freezable]
    internal partial class StrictlyPositiveQuickAction : ContractQuickAction
    {
    }
}
