/*
 * Code-behind for a learning panel that starts an asynchronous content download when constructed.
 * It builds a root view model from the resulting XML on the UI dispatcher and binds it as the data
 * context. Click handlers open links through WebBrowser.OpenUrl, mark items read and toggle the
 * view model's show-all flag.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml;
using PostSharp.Sdk.User;

namespace PostSharp.VisualStudio.View.ToolWindows.Learn
{
    /// <summary>
    /// Interaction logic for LearnWpfControl.xaml
    /// </summary>
    public partial class LearnWpfControl
    {
        private RootModelView rootModelView;
        public LearnWpfControl()
        {
            this.InitializeComponent();

            // The download callback is marshalled through Dispatcher.BeginInvoke so the data
            // context is only changed on the control's dispatcher thread.
            ContentDownloader.GetContentAsync(
                document => this.Dispatcher.BeginInvoke( (Action) (()=>this.OnContentAvailable(document)) ));
        }



        private void OnContentAvailable( XmlDocument document )
        {
            if ( document != null )
            {
                // A null document leaves the current content in place; a new document disposes the
                // previous view model before replacing it.
                if ( this.rootModelView != null )
                {
                    this.rootModelView.Dispose();
                }

                this.rootModelView = new RootModelView( document );
                this.DataContext = this.rootModelView;
            }
        }

        private void OnContentHyperlinkClick(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = (Hyperlink) sender;
            // Each hyperlink's data context is the item it was generated for; the item is marked
            // read after its URL is opened.
            LearnItemModelView itemModelView = (LearnItemModelView) hyperlink.DataContext;

            WebBrowser.OpenUrl(itemModelView.Url, "Learn");

            itemModelView.IsRead = true;
        }


        private void ToggleShowAllItems(object sender, RoutedEventArgs e)
        {
            this.rootModelView.ShowAllItems = !this.rootModelView.ShowAllItems;
        }

        private void DocumentationHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Documentation, "Learn");
        }

        private void ExamplesHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Samples, "Learn");
        }


        private void ScreencastsHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Samples, "Learn");
        }

        private void HqHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            UserSettings.StartUserProgram(null, false);
        }
    }
}
