using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts
{
    [Freezable]
    internal class StrictlyLessThanQuickAction : ContractQuickAction
    {
    }
}
