using PostSharp.Patterns.Threading;

#if REVERSE
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts
{
    [Freezable]
    internal class StrictlyGreaterThanQuickAction : ContractQuickAction
    { }
    
    [Freezable]
    internal class NegativeQuickAction : ContractQuickAction
    { }
}
#endif
