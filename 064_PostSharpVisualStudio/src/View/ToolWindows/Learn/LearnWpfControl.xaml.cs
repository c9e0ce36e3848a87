/*
 * A WPF panel that loads learning content as XML in the background and binds it through a
 * RootModelView. Each new document replaces and disposes the previous model view. Item hyperlinks
 * open their URL in a browser and mark the item read. Fixed links open documentation and samples
 * pages or start the user program.
 */
namespace PostSharp.VisualStudio.View.ToolWindows.Learn
{
    using System;
    using System.Xml;
    using PostSharp.Sdk.User;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;

    public partial class LearnWpfControl : UserControl
    {
        private RootModelView rootModelView;

        public LearnWpfControl()
        {
            this.InitializeComponent();

            // BeginInvoke queues the handler on this control's dispatcher, so DataContext is set
            // from the UI thread.
            ContentDownloader.GetContentAsync( document => this.Dispatcher.BeginInvoke((Action)(() => this.OnContentAvailable(document))));
        }

        private void OnContentAvailable( XmlDocument document )
        {
            // A null document leaves whatever content is already shown.
            if (document != null)
            {
                if (rootModelView != null)
                    this.rootModelView.Dispose();

                rootModelView = new RootModelView(document);
                this.DataContext = rootModelView;
            }
        }

        private void OnContentHyperlinkClick(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = (Hyperlink)sender;
            LearnItemModelView modelView = (LearnItemModelView)hyperlink.DataContext;

            Uri uri;
            // Only absolute http or https URLs are opened, but the item is marked read either way.
            if (Uri.TryCreate(modelView.Url, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                WebBrowser.OpenUrl(modelView.Url, "Learn");
            }

            modelView.IsRead = true;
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
            UserSettings.StartUserProgram(null);
        }
    }
}
