/*
 * Declares the state half of the assistant WPF control: a child collection plus the editor,
 * workspace, diagnostic, options and assistant services it needs, all supplied as MEF imports.
 * None of the imported fields has a value until the other half's Initialize calls
 * SatisfyImportsOnce. The Reference attributes mark them as links to shared services, not parts
 * owned by the control.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SinceVS140.View.Diagnostics;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.Settings.Ceip;
using PostSharp.Settings;
using EnvDTE;

namespace PostSharp.VisualStudio.SinceVS140.View.Assistant
{
	[ThreadAffine( exposesController: true )]
	[NotifyPropertyChanged]
	public partial class AssistantWpfControl : UserControl {

		[Child]
		private AdvisableCollection<object> items = new AdvisableCollection<object>();

		/// <summary>
		/// Handed to each new AssistantContentViewModel built in SetContent.
		/// </summary>
		[Import]
		[Reference]
		private DiagnosticHub diagnosticHub;

		/// <summary>
		/// Lazy, so the workspace is only resolved on the first Value access in GoToDiagnostic.
		/// </summary>
		[Import]
		[Reference]
		private Lazy<VisualStudioWorkspace> workspace;

		/// <summary>
		/// Used with the category registry below to open a light bulb session of all code fixes.
		/// </summary>
		[Import]
		[Reference] private ILightBulbBroker lightBulbBroker;

		[Import]
		[Reference] private ISuggestedActionCategoryRegistryService suggestedActionCategoryRegistryService;

		/// <summary>
		/// Imported under the SVsServiceProvider contract and passed to
		/// VsShellUtilities.IsDocumentOpen to find the window of a diagnostic's file.
		/// </summary>
		[Import( typeof(SVsServiceProvider) )]
		[Reference]
		private IServiceProvider serviceProvider;

		[Import]
		[Reference]
		private IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService;

		[Import]
		[Reference]
		private IAssistantVisibilityManager assistantContentVisibilityManager;

		/// <summary>
		/// Source of the editable editor options handed to the view model.
		/// </summary>
		[Import]
		[Reference]
		private IOptionsService optionsService;

		[Import]
		[Reference]
		IAssistantService assistantService;

	}
}
