using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts
{
    [Freezable]
    internal partial class StrictlyNegativeQuickAction : ContractQuickAction
    {
    }
}
