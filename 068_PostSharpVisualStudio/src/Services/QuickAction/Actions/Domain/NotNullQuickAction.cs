/*
 * A freezable contract action that adds no members; it inherits everything from
 * ContractQuickAction.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Freezable]
    internal class NotNullQuickAction : ContractQuickAction
    {
    }
}
