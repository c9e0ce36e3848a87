using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Model;

namespace PostSharp.VisualStudio.Services.QuickAction;

public interface IQuickActionInstance : IQuickActionProperties
{
    /// <summary>
    /// Determines whether the action requires user interaction after
    /// <see cref="InvokeAsync"/> has been called but before the action
    /// is completed.
    /// </summary>
    bool HasDialog { get; }

    bool IsEnabled { get; }

    Task InvokeAsync(CancellationToken cancellationToken);
}
