/*
 * Defines a two-state visibility value and an asynchronously initialized service contract for
 * getting, setting and clearing the visibility of assistant content items.
 */
using System.Collections.Concurrent;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.Assistant;

enum AssistantVisibility
{
    Visible,
    Hidden
}

internal interface IAssistantVisibilityManager : IAsyncInitializedService
{
    AssistantVisibility GetVisibility(AssistantContent assistantContent);
    void SetVisibility(AssistantContent assistantContent, AssistantVisibility visibility);
    void Clear();
}
