using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop.Language.Node.Model;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Adds an <see cref="UrlAttribute"/>.
    /// </summary>
    [Freezable]
    internal class UrlQuickAction : ContractQuickAction
    {
    }
}
