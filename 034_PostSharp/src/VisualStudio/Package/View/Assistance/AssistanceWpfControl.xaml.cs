/*
 * Shows assistant content in WPF. SetContent wraps the content in an AssistanceContentViewModel
 * and binds it as the DataContext, and the button handlers act on that model's current item. The
 * MEF imports are filled only when Initialize runs, so the code-fix handlers depend on that having
 * happened. For a code-fix item the control goes to the diagnostic's symbol and opens a light-bulb
 * session with all code fixes in that editor view.
 */
using System;
using System.Collections.ObjectModel;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Assistance;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Package.View.Diagnostics;
using System.ComponentModel.Design;
using System.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package.View.Assistance
{
    /// <summary>
    /// Interaction logic for AssistanceWpfControl.xaml
    /// </summary>
    [NotifyPropertyChanged]
    public partial class AssistanceWpfControl : UserControl
    {
        private readonly ObservableCollection<object> items = new ObservableCollection<object>();

        [Import]
        private DiagnosticHub diagnosticHub;

        [Import]
        private VisualStudioWorkspace workspace;

        [Import]
        private ILightBulbBroker lightBulbBroker;

        [Import]
        private ISuggestedActionCategoryRegistryService suggestedActionCategoryRegistryService;

        [Import( typeof( SVsServiceProvider ))]
        private IServiceProvider serviceProvider;

        [Import]
        private IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService;

        public AssistanceWpfControl()
        {
            this.InitializeComponent();
            // Import satisfaction is deferred to GlobalServiceProvider, which passes a composition
            // service to Initialize; each [Import] field is null until then.
            GlobalServiceProvider.AddInitializeAction( Initialize );
        }

        private void Initialize( ICompositionService compositionService )
        {
            AttributedModelServices.SatisfyImportsOnce( compositionService, this );


        }

        public AssistanceContentViewModel ViewModel { get; private set; }

        public void SetContent( AssistanceContent assistanceContent )
        {
            if ( assistanceContent != null )
            {
                // A null argument clears both the view model and the DataContext, which empties
                // the bound view.
                this.ViewModel = new AssistanceContentViewModel( assistanceContent, this.diagnosticHub );
            }
            else
            {
                this.ViewModel = null;
            }

            this.DataContext = this.ViewModel;
        }

        private void Hyperlink_OnClick( object sender, RoutedEventArgs e )
        {
        }

        private void DocumentationAssistItem_OnClick( object sender, RoutedEventArgs e )
        {
            // The clicked Hyperlink's DataContext must be a DocumentationArticle, or the cast
            // throws; its ArticleId is appended to the documentation base address.
            WebBrowser.OpenUrl( "http://doc.product.example/" + ((DocumentationArticle) ((Hyperlink) sender).DataContext).ArticleId, "Assist" );
        }

        private void TaskWithHyperlinkAssistItemk_OnClick( object sender, RoutedEventArgs e )
        {
            // The clicked Hyperlink's DataContext must be an OtherAssistanceItem, whose
            // HyperlinkAddress is opened as is.
            WebBrowser.OpenUrl( ((OtherAssistanceItem) ((Hyperlink) sender).DataContext).HyperlinkAddress, "Assist" );
        }


        private void OnSymbolClick( object sender, RoutedEventArgs e )
        {
            this.FixIt();
        }

        /// <summary>
        /// Requires a view model from SetContent. It acts only when the current item is a code fix;
        /// any other item kind, or no current item, does nothing.
        /// </summary>
        private void FixIt()
        {
            if ( this.ViewModel.CurrentItem is CodeFixViewModel codeFixItem )
                this.GoToDiagnostic( codeFixItem.Diagnostic );
        }

        /// <summary>
        /// The light bulb is opened only if navigation succeeds and the diagnostic's source file is
        /// open as a document, using the text view of that document's frame.
        /// </summary>
        private void GoToDiagnostic( DiagnosticInfo diagnostic )
        {
            if ( this.workspace.TryGoToDefinition( diagnostic.Symbol, diagnostic.Project, CancellationToken.None ) )
            {
                string filePath = diagnostic.Diagnostic.Location.SourceTree.FilePath;

                if ( VsShellUtilities.IsDocumentOpen( this.serviceProvider, filePath, Guid.Empty, out var hierarchy, out var itemid, out var frame ) )
                {
                    var textViewAdapter = VsShellUtilities.GetTextView( frame );
                    var wpfTextView = this.vsEditorAdaptersFactoryService.GetWpfTextView( textViewAdapter );

                    // AllCodeFixes limits the session to code-fix actions, and Expand shows the
                    // action list at once instead of only the bulb.
                    var session = this.lightBulbBroker.CreateSession( this.suggestedActionCategoryRegistryService.AllCodeFixes, wpfTextView );
                    session.Expand();
                }
            }
        }

        private void OnSkipClick( object sender, RoutedEventArgs e )
        {
            // FixIt then acts on whatever CurrentItem IgnoreCurrentItem leaves behind.
            this.ViewModel.IgnoreCurrentItem();
            this.FixIt();
        }

        private void OnFixItClick( object sender, RoutedEventArgs e )
        {
            this.FixIt();
        }

        private void OnCloseClick( object sender, RoutedEventArgs e )
        {
            // After this, ViewModel is null, so FixIt must not run again until SetContent supplies
            // new content.
            this.ViewModel = null;
            VsPackage.Instance.HideToolWindow<AssistanceToolWindow>();
        }
    }
}
