/*
 * Shows the assistant as a floating tool window filled with the given content, but only when the
 * content is non-empty, the editor options allow the assistant and the visibility manager reports
 * that content as closed. Its three dependencies arrive through MEF constructor injection.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.View;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SinceVS140.View.Assistant
{
	[Export( typeof ( IAssistantService ) )]
	[Immutable]
	internal class AssistantService : IAssistantService
	{
		[Reference] private readonly IOptionsService optionsService;
		[Reference] private readonly IToolWindowManager toolWindowManager;
		[Reference] private readonly IAssistantVisibilityManager visibilityManager;

		[ImportingConstructor]
		public AssistantService(IAssistantVisibilityManager visibilityManager, IOptionsService optionsService, IToolWindowManager toolWindowManager)
		{
			this.visibilityManager = visibilityManager;
			this.optionsService = optionsService;
			this.toolWindowManager = toolWindowManager;
		}

		public void OpenAssistToolWindow(AssistantContent assistantContent)
		{
			// The checks short-circuit in order, so GetVisibility runs only for non-empty content
			// with the option on. If no window comes back, SetContent is skipped.
			if (!assistantContent.IsEmpty && optionsService.EditorOptions.ShowAssistant && visibilityManager.GetVisibility(assistantContent) == AssistantVisibility.Closed)
			{
				(toolWindowManager.ShowFloatingToolWindow<AssistantToolWindow>())?.Control.WpfControl.SetContent(assistantContent);
			}
		}
	}
}
