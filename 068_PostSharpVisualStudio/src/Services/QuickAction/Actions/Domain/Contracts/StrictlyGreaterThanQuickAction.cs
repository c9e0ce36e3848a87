using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction.Common;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts
{
    /// <summary>
    /// Adds nothing to ContractQuickAction; all behavior is inherited.
    /// </summary>
    [Freezable]
    class StrictlyGreaterThanQuickAction : ContractQuickAction { }
}
