/*
 * Connects the assistant control's buttons and links to its view model and to the Visual Studio
 * editor. The constructor loads the XAML and queues Initialize, which fills the MEF imports once
 * the global service provider supplies a composition service. SetContent then builds a view model
 * from assistant content and binds it as DataContext. Fix It and Skip take the current code-fix
 * item, go to its symbol through the workspace, and open a light bulb of all code fixes in that
 * file's view. Close, Hide and Disable All update the view model and close the tool window.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.SinceVS140.View.Diagnostics;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.SinceVS140.View.Assistant
{
    public partial class AssistantWpfControl : UserControl
    {
        public AssistantWpfControl()
        {
            this.InitializeComponent();
            // Imports are filled later by the queued action, not here, so the imported fields stay
            // null until it runs.
            GlobalServiceProvider.AddInitializeAction( this.Initialize );
        }

        [Reference]
        public AssistantContentViewModel ViewModel { get; private set; }

        private void Initialize( System.ComponentModel.Composition.ICompositionService compositionService )
        {
            System.ComponentModel.Composition.AttributedModelServices.SatisfyImportsOnce(compositionService, this);
        }

        public void SetContent( AssistantContent assistantContent )
        {
            if ( assistantContent != null )
            {
                // The options service's editable copy is cast to IEditorOptions before it goes to
                // the view model.
                var editorOptions = (IEditorOptions)optionsService.EditorOptions.GetEditable();
                this.ViewModel = new AssistantContentViewModel( assistantContent, this.diagnosticHub, this.assistantContentVisibilityManager, editorOptions );
            }
            else
            {
                this.ViewModel = null;
            }
            // Rebinding DataContext is what makes the XAML show the new view model, or nothing
            // when the content is null.
            this.DataContext = this.ViewModel;
        }

        private void DocumentationAssistItem_OnClick( object sender, RoutedEventArgs e )
        {
            var hyperlink = (Hyperlink)sender;
            var documentationArticle = (DocumentationArticle)hyperlink.DataContext;
            PostSharp.Settings.WebBrowser.OpenUrl("http://doc.vendor.example/" + documentationArticle.ArticleId, "Assist");
        }

        private void OtherAssistantItem_OnClick( object sender, RoutedEventArgs e )
        {
            var hyperlink = (Hyperlink)sender;
            var item = (OtherAssistantItemViewModel)hyperlink.DataContext;
            PostSharp.Settings.WebBrowser.OpenUrl(item.Item.HyperlinkAddress, "Assist");
        }

        private void OnSymbolClick(object sender, RoutedEventArgs e)
        {
            this.FixIt();
        }

        private void FixIt()
        {
            // Only a CodeFixViewModel carries a diagnostic; for any other current item, Fix It
            // does nothing.
            if (this.ViewModel.CurrentItem is CodeFixViewModel fixItVm)
            {
                this.GoToDiagnostic(fixItVm.Diagnostic, System.Threading.CancellationToken.None);
            }
        }

        private void GoToDiagnostic( DiagnosticInfo diagnostic, System.Threading.CancellationToken cancellationToken )
        {
            // The light bulb opens only if navigation succeeds and the diagnostic's source file is
            // then open, so that its text view can be found.
            if (this.workspace.Value.TryGoToDefinition(diagnostic.Symbol, diagnostic.Project, cancellationToken))
            {
                var file = diagnostic.Diagnostic.Location.SourceTree.FilePath;
                if (Microsoft.VisualStudio.Shell.VsShellUtilities.IsDocumentOpen(this.serviceProvider, file, System.Guid.Empty, out var uiHierarchy, out var itemID, out var windowFrame))
                {
                    var textView = Microsoft.VisualStudio.Shell.VsShellUtilities.GetTextView(windowFrame);

                    // Converts the IVsTextView from the window frame into the WPF view that the
                    // light bulb broker needs.
                    var wpfTextView = this.vsEditorAdaptersFactoryService.GetWpfTextView(textView);

                    this.lightBulbBroker.CreateSession(this.suggestedActionCategoryRegistryService.AllCodeFixes, wpfTextView).Expand();
                }
            }
        }

        private void OnSkipClick(object sender, RoutedEventArgs e)
        {
            MetricsUtilities.ReportFeatureUsage("PostSharpAssistant.Skip");
            // The item is ignored first, so FixIt then acts on whatever CurrentItem this call
            // leaves.
            this.ViewModel.IgnoreCurrentItem();
            this.FixIt();
        }

        private void OnFixItClick(object sender, RoutedEventArgs e)
        {
            MetricsUtilities.ReportFeatureUsage("PostSharpAssistant.FixIt");
            this.FixIt();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            MetricsUtilities.ReportFeatureUsage("PostSharpAssistant.Close");
            this.Close();
        }

        private void Close()
        {
            // Clears the view model reference before asking the service to close the tool window;
            // DataContext is left as it was.
            this.ViewModel = null;
            this.assistantService.CloseAssistToolWindow();
        }

        private void OnHideThisAssistantClick(object sender, RoutedEventArgs e)
        {
            MetricsUtilities.ReportFeatureUsage("PostSharpAssistant.Hide");
            this.ViewModel.HideCurrentItem();
            this.Close();
        }

        private void OnDisableAllAssistantClick(object sender, RoutedEventArgs e)
        {
            // Unlike the other buttons, this one reports no usage metric.
            this.ViewModel.DisableAllItems();
            this.Close();
        }
    }
}
