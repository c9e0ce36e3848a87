/*
 * Shows the assistant as a floating tool window when there is content to display and the user
 * allows it, and hides it on request. Each of the three dependencies is awaited through its async
 * reference with the caller's cancellation token.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package.View;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Locator;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.Assistant
{
    [Immutable]
    internal class AssistantService : IAssistantService
    {
        [Child, AsyncLocatableDependency]
        private AsyncRef<IEditorOptions> editorOptions;

        [Child, AsyncLocatableDependency]
        private AsyncRef<ToolWindowManager> toolWindowManager;

        [Child, AsyncLocatableDependency]
        private AsyncRef<IAssistantVisibilityManager> visibilityManager;

        public async Task OpenAssistToolWindowAsync( AssistantContent assistantContent, CancellationToken cancellationToken )
        {
            // The checks short-circuit from left to right, so empty content returns before any
            // dependency is awaited, and the visibility manager is only consulted when the editor
            // option is on.
            if ( !assistantContent.IsEmpty
                 && ( await this.editorOptions.GetValueAsync( cancellationToken ) ).ShowAssistant
                 && ( await this.visibilityManager.GetValueAsync( cancellationToken ) ).GetVisibility( assistantContent ) == AssistantVisibility.Visible )
            {
                // The callback casts the window's control to AssistantControl, throwing if it is
                // another type, then passes the content and token to it.
                await  (await this.toolWindowManager.GetValueAsync( cancellationToken ) ).ShowFloatingToolWindowAsync<AssistantToolWindow>(
                    control => ((AssistantControl) control).SetContentAsync( assistantContent, cancellationToken ) );
            }
        }

        public async Task CloseAssistToolWindowAsync( CancellationToken cancellationToken )
        {
            // Hides the window unconditionally, with no content or option checks.
            await ( await this.toolWindowManager.GetValueAsync( cancellationToken ) ).HideToolWindowAsync<AssistantToolWindow>();

        }
    }
}
