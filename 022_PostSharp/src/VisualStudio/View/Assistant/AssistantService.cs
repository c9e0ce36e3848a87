/*
 * Shows the assistant tool window with given content, or hides it, using editor options, a
 * visibility manager and a tool window manager that are each resolved asynchronously as service
 * dependencies. Opening needs non-empty content, the ShowAssistant option and a Visible verdict.
 */
using PostSharp.VisualStudio.Services.Assistant;
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.Assistant
{
    [Immutable]
    internal class AssistantService : IAssistantService
    {
        [ServiceDependency] private AsyncRef<IEditorOptions> EditorOptions { get; set; }
        [ServiceDependency] private AsyncRef<ToolWindowManager> ToolWindowManager { get; set; }
        [ServiceDependency] private AsyncRef<IAssistantVisibilityManager> VisibilityManager { get; set; }

        public async Task OpenAssistToolWindowAsync(AssistantContent assistantContent, CancellationToken cancellationToken)
        {
            // The checks short-circuit in order, so empty content resolves no service, and a false
            // ShowAssistant skips the visibility manager.
            if (!assistantContent.IsEmpty
                && (await this.EditorOptions.GetValueAsync(cancellationToken)).ShowAssistant
                && (await this.VisibilityManager.GetValueAsync(cancellationToken))
                    .GetVisibility(assistantContent) == AssistantVisibility.Visible)
            {
                // The callback casts the control to AssistantControl and hands it the content,
                // reusing the caller's cancellation token.
                await (await this.ToolWindowManager.GetValueAsync(cancellationToken)).ShowFloatingToolWindowAsync<AssistantToolWindow>(
                    control => ((AssistantControl)control).SetContentAsync(assistantContent, cancellationToken));
            }
        }

        public async Task CloseAssistToolWindowAsync(CancellationToken cancellationToken)
        {
            // Hiding checks neither options nor visibility.
            await (await this.ToolWindowManager.GetValueAsync(cancellationToken)).HideToolWindowAsync<AssistantToolWindow>();
        }
    }
}
