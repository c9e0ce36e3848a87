/*
 * Reads and writes per-quick-action visibility and exposes IsReadOnly beside SetVisibility.
 */
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction;

public interface IQuickActionVisibilityManager : IAsyncInitializedService
{
    QuickActionVisibility GetVisibility(IQuickAction quickAction);

    void SetVisibility(IQuickAction quickAction, QuickActionVisibility visibility);

    bool IsReadOnly { get; }
}
