/*
 * Hosts the learning hub tool window: once the global service provider initializes, it requests
 * the hub content and, when an XML document arrives, wraps it in a LearningHubViewModel that
 * becomes the control's data context. Click handlers wired from the XAML either open a page in the
 * browser and report feature usage, or change the current view model. Handlers that need the view
 * model do nothing until the first non-null document has arrived.
 */
using PostSharp.Settings;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Xml;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Ceip.Sensors;
using PostSharp.VisualStudio.Common;
using PostSharp.VisualStudio.Feedback;

namespace PostSharp.VisualStudio.View.LearningHub
{
    /// <summary>
    /// Interaction logic for the learning hub tool window.
    /// </summary>
    [ThreadAffine]
    public partial class LearningHubWpfControl : IDisposable
    {

        /// <summary>
        /// Stays null until content first arrives; each later delivery disposes it and replaces it.
        /// </summary>
        [Reference]
        private LearningHubViewModel learningHubModelView;


        /// <summary>
        /// Initializes a new instance of the <see cref="LearningHubWpfControl" /> class.
        /// </summary>
        public LearningHubWpfControl()
        {
            this.InitializeComponent();
            // The download starts only when the global service provider runs its initialize
            // actions, and its result comes back through the OnContentAvailable callback.
            GlobalServiceProvider.AddInitializeAction( serviceProvider => ContentDownloader.GetContentAsync( this.OnContentAvailable ) );
        }


        /// <summary>
        /// Called when the content is available.
        /// </summary>
        /// <param name="document">The document with the content.</param>
        [Dispatched]
        private void OnContentAvailable( XmlDocument document )
        {
            // A null document keeps the previous view model and data context unchanged.
            if (document == null)
            {
                return;
            }

            // The old model is disposed before it is replaced, so only one view model is held at a
            // time.
            this.learningHubModelView?.Dispose();
            this.learningHubModelView = new LearningHubViewModel(document);
            this.DataContext = this.learningHubModelView;
        }


        private void OnContentHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // The sender is a hyperlink from the item style, and its DataContext is expected to be
            // a LearningItemViewModel; any other type makes this cast throw.
            var model = (LearningItemViewModel)((System.Windows.Documents.Hyperlink)sender).DataContext;
            WebBrowser.OpenUrl(model.Url, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Content.Click");
            // The item is marked read only after its page has been opened and the click reported.
            model.IsRead = true;
        }


        private void ToggleShowAllItems(object sender, RoutedEventArgs e)
        {
            if (this.learningHubModelView != null)
            {
                this.learningHubModelView.ShowAllItems = !this.learningHubModelView.ShowAllItems;
            }
        }

        private void DocumentationHyperlink_OnClick( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.Documentation, "Learn" );
            MetricsUtilities.ReportFeatureUsage( "Learn.Documentation.Click" );
        }

        private void ExamplesHyperlink_OnClick( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.Samples, "Learn" );
            MetricsUtilities.ReportFeatureUsage( "Learn.Samples.Click" );
        }

        private void ScreencastsHyperlink_OnClick( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.Samples, "Learn" );
            MetricsUtilities.ReportFeatureUsage( "Learn.Screencasts.Click" );
        }

        private void CustomizeHyperlink_OnClick( object sender, RoutedEventArgs e )
        {
            if (this.learningHubModelView != null)
            {
                var window = new AreasOfInterestDialog();
                // ShowDialog returns a nullable bool, so a null result counts as cancel and only
                // true triggers a refresh.
                if (window.ShowDialog().GetValueOrDefault())
                {
                    this.learningHubModelView.Refresh();
                }
            }
        }
        

        /// <summary>
        /// Called when the tool window is shown or hidden.
        /// </summary>
        /// <param name="visible">If <c>true</c>, the control is visible.</param>
        public void OnToolWindowShow(bool visible)
        {
        }


        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
