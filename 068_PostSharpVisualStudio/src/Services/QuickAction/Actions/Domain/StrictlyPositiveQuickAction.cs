using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop.Language.Node.Model;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Quick action that adds a <see cref="StrictlyPositiveAttribute"/>.
    /// </summary>
    [Freezable]
    internal class StrictlyPositiveQuickAction : ContractQuickAction
    {
    }
}
