using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts
{
    /// <summary>
    /// Adds nothing to ContractQuickAction; all behavior is inherited.
    /// </summary>
    [Freezable]
    partial class StrictlyGreaterThanQuickAction : ContractQuickAction { }
}
