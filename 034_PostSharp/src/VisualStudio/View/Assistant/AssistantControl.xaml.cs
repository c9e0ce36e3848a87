/*
 * A WPF control shows assistant content in a tool window. SetContentAsync builds a view model from
 * the given content and binds it as the data context. Hyperlink handlers open the linked page in a
 * browser. Button handlers act on the current item through the view model and may close the window
 * through the assistant service. The skip, close and hide handlers report a feature-usage metric
 * first.
 */
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using Microsoft.VisualStudio.Language.Intellisense;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.Patterns.Collections;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Services;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.View.Assistant
{
    /// <summary>
    /// Interaction logic for AssistantControl.xaml
    /// </summary>
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class AssistantControl : UserControl
    {
        [Child]
        AdvisableCollection<object> items = new AdvisableCollection<object>();

        AsyncRef<VisualStudioWorkspace> workspace;

        AsyncRef<ILightBulbBroker> lightBulbBroker;

        [Reference]
        ISuggestedActionCategoryRegistryService suggestedActionCategoryRegistryService;

        AsyncRef<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService;

        [Reference]
        IAssistantService assistantService;

        AsyncRef<IServiceProvider> serviceProvider;

        [Reference]
        public AssistantContentViewModel ViewModel { get; private set; }

        public AssistantControl()
        {
            this.InitializeComponent();
        }
                
        /// <summary>
        /// Configures the UI to show a given document.
        /// </summary>
        public async ValueTask SetContentAsync( AssistantContent assistantContent, CancellationToken cancellationToken )
        {
            // Null content clears the view model, leaving the control bound to nothing.
            if ( assistantContent != null )
            {
                this.ViewModel = await AssistantContentViewModel.CreateAsync( assistantContent, cancellationToken );
            }
            else
            {
                this.ViewModel = null;
            }

            // The data context is set only after the await, so bindings receive a fully created
            // view model, or null.
            this.DataContext = this.ViewModel;
        }

        void DocumentationAssistItem_OnClick( object sender, RoutedEventArgs e )
        {
            // The clicked hyperlink's DataContext must be a DocumentationArticle, or the cast
            // throws; its ArticleId is appended to the documentation base address.
            PostSharp.Settings.WebBrowser.OpenUrl( $"https://docs.example/{(( DocumentationArticle ) ((Hyperlink) sender).DataContext).ArticleId}", "Assist", null );
        }


        void OtherAssistantItem_OnClick( object sender, RoutedEventArgs e )
        {
            // The hyperlink's DataContext is expected to be an OtherAssistantItemViewModel, whose
            // item supplies the full address.
            PostSharp.Settings.WebBrowser.OpenUrl( ((OtherAssistantItemViewModel) ((Hyperlink) sender).DataContext).Item.HyperlinkAddress, "Assist", null );
        }

        private void OnSkipClick( object sender, RoutedEventArgs e )
        {
            MetricsUtilities.ReportFeatureUsage( "PostSharpAssistant.Skip" );
            // Skipping changes the current item but keeps the window open.
            this.ViewModel.IgnoreCurrentItem();
        }

        private void OnCloseClick( object sender, RoutedEventArgs e )
        {
            MetricsUtilities.ReportFeatureUsage( "PostSharpAssistant.Close" );
            this.Close();
        }

        private void Close()
        {
            // The view model is cleared before the window is closed; the returned task is
            // discarded, so this method does not wait for the window to close.
            this.ViewModel = null;
            _ = this.assistantService.CloseAssistToolWindowAsync();
        }

        private void OnHideThisAssistantClick( object sender, RoutedEventArgs e )
        {
            MetricsUtilities.ReportFeatureUsage( "PostSharpAssistant.Hide" );
            // The item must be hidden before Close, because Close sets ViewModel to null.
            this.ViewModel.HideCurrentItem();
            this.Close();
        }

        private void OnDisableAllAssistantClick( object sender, RoutedEventArgs e )
        {
          
                // As with hiding, all items are disabled before Close clears the view model.
                this.ViewModel.DisableAllItems();
                this.Close();
             
        }
    }
}
