/*
 * A freezable contract action that declares nothing of its own beyond what it inherits from
 * ContractQuickAction.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    internal class PositiveQuickAction : ContractQuickAction
    {
    }
}
