/*
 * A user control that asks for learning content asynchronously when it is built, and binds it once
 * an XML document arrives. The Dispatched callback swaps in a new RootModelView as DataContext,
 * disposing the previous one. Hyperlink handlers open pages through WebBrowser.OpenUrl with
 * "Learn" and report a feature-usage key for each kind of link.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml;
using PostSharp.HQ;
using PostSharp.HQ.Ceip;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using WebBrowser = PostSharp.HQ.WebBrowser;

namespace PostSharp.VisualStudio.View.Learn
{
    [ThreadAffine]
    public partial class LearnWpfControl : UserControl
    {
        /// <summary>
        /// The bound view model. It stays null until the first non-null document arrives.
        /// </summary>
        [Reference] private RootModelView rootModelView;

        /// <summary>
        ///     Initializes a new instance of the <see cref="LearnWpfControl" /> class.
        /// </summary>
        public LearnWpfControl()
        {
            this.InitializeComponent();

            // The callback may fire off the UI thread. OnContentAvailable carries Dispatched, so
            // its DataContext change runs on the control's thread.
            ContentDownloader.GetContentAsync(document => this.OnContentAvailable(document));
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "Object is attached to the control.")]
        [Dispatched]
        private void OnContentAvailable(XmlDocument document)
        {
            // A null document keeps the current view model and binding as they are.
            if (document != null)
            {
                // Disposing the old view model before replacing it means each view model created
                // here is disposed when a newer one takes over.
                if (this.rootModelView != null) this.rootModelView.Dispose();
                this.rootModelView = new RootModelView(document);
                this.DataContext = this.rootModelView;
            }
        }

        private void OnContentHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // Assumes the sender is a Hyperlink bound to a LearnItemModelView; any other sender
            // throws InvalidCastException here.
            var hyperlink = (Hyperlink) sender;
            var item = (LearnItemModelView) hyperlink.DataContext;
            WebBrowser.OpenUrl(item.Url, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Content.Click");
            item.IsRead = true;
        }

        private void ToggleShowAllItems(object sender, RoutedEventArgs e)
        {
            // Until content has loaded there is nothing to toggle, so the click is ignored.
            if (this.rootModelView == null)
            {
                return;
            }
            this.rootModelView.ShowAllItems = !this.rootModelView.ShowAllItems;
        }

        private void DocumentationHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Documentation, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Documentation.Click");
        }

        private void ExamplesHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Samples, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Samples.Click");
        }

        private void ScreencastsHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Samples, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Screencasts.Click");
        }

        private void HqHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            UserSettings.StartUserProgram();
        }
    }
}
