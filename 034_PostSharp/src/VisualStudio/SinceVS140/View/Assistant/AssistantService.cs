/*
 * Shows and hides the assistant tool window through services injected by MEF. Opening checks the
 * content, an editor option and the visibility manager before putting the content into the
 * window's WPF control. Closing hides the window with no checks.
 */
using System.ComponentModel.Composition;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package;
using PostSharp.VisualStudio.Package.View;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.SinceVS140.View.Assistant
{
    /// <summary>
    /// Exported under IAssistantService; the three Reference fields are set only in the constructor
    /// and are never reassigned.
    /// </summary>
    [Export(typeof(IAssistantService))]
    [Immutable]
    internal class AssistantService : IAssistantService
    {
        [Reference] private readonly IOptionsService optionsService;
        [Reference] private readonly ToolWindowManager toolWindowManager;
        [Reference] private readonly IAssistantVisibilityManager visibilityManager;

        [ImportingConstructor]
        public AssistantService(IAssistantVisibilityManager visibilityManager, IOptionsService optionsService, ToolWindowManager toolWindowManager)
        {
            this.visibilityManager = visibilityManager;
            this.optionsService = optionsService;
            this.toolWindowManager = toolWindowManager;
        }

        public void OpenAssistToolWindow(AssistantContent assistantContent)
        {
            // The panel opens only when all three hold: content is not empty, the editor option is
            // on, and the visibility manager does not report Hidden for this content.
            if (!assistantContent.IsEmpty && optionsService.EditorOptions.ShowAssistant && this.visibilityManager.GetVisibility(assistantContent) != AssistantVisibility.Hidden)
            {
                // The null-conditional skips SetContent when ShowFloatingToolWindow returns null,
                // so no content is set if no window comes back.
                this.toolWindowManager.ShowFloatingToolWindow<AssistantToolWindow>()?.Control.WpfControl.SetContent(assistantContent);
            }
        }

        public void CloseAssistToolWindow()
        {
            // Unlike opening, this runs without the option or visibility checks.
            this.toolWindowManager.HideToolWindow<AssistantToolWindow>();
        }
    }
}
