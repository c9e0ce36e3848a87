/*
 * Code-behind for a learning hub view. The constructor requests content asynchronously, and when
 * an XML document arrives it is wrapped in a view model that becomes the data context. Click
 * handlers open links in a web browser under the "Learn" context and report feature usage. The
 * customize handler shows a dialog and refreshes the view model once it is confirmed. Handlers
 * that read the view-model field do nothing until content has arrived.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Documents;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.LearningHub
{
    /// <summary>
    /// Interaction logic for LearningHubControl.xaml
    /// </summary>
    [ThreadAffine]
    public partial class LearningHubControl : IDisposable
    {
        [Reference] private LearningHubViewModel learningHubModelView;

        public LearningHubControl()
        {
            this.InitializeComponent();
            // Until the callback supplies a non-null document, the view-model field stays null.
            ContentDownloader.GetContentAsync(OnContentAvailable);
        }

        [PerformanceMonitorAspect(ElementSuffixStartFromArgument = 0)]
        private void OnContentAvailable(XmlDocument document)
        {
            // A null document is ignored, so any view model already loaded stays in place.
            if (document != null)
            {
                // The previous view model is disposed before it is replaced; on first load the
                // field is null and the null-conditional call skips it.
                this.learningHubModelView?.Dispose();
                this.learningHubModelView = new LearningHubViewModel(document);
                this.DataContext = this.learningHubModelView;
            }
        }

        [PerformanceMonitorAspect]
        private void OnContentHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // The item comes from the clicked hyperlink's own data context rather than from the
            // field, so each link in a list acts on its own entry.
            var item = (LearningItemViewModel) ((Hyperlink) sender).DataContext;

            WebBrowser.OpenUrl(item.Url, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Content.Click");
            item.IsRead = true;
        }

        private void ToggleShowAllItems(object sender, RoutedEventArgs e)
        {
            if (this.learningHubModelView != null)
            {
                this.learningHubModelView.ShowAllItems = !this.learningHubModelView.ShowAllItems;
            }

        }

        [PerformanceMonitorAspect]
        private void DocumentationHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Documentation, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Documentation.Click");
        }

        [PerformanceMonitorAspect]
        private void ExamplesHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Samples, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Samples.Click");
        }

        [PerformanceMonitorAspect]
        private void ScreencastsHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.Screencasts, "Learn");
            MetricsUtilities.ReportFeatureUsage("Learn.Screencasts.Click");
        }

        [PerformanceMonitorAspect]
        private void CustomizeHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            if (this.learningHubModelView != null)
            {
                AreasOfInterestDialog dialog = new AreasOfInterestDialog();

                bool? result = dialog.ShowDialog();
                // GetValueOrDefault treats a null result like false, so only an explicit true
                // triggers a refresh.
                if (result.GetValueOrDefault())
                {
                    this.learningHubModelView.Refresh();
                }
            }
        }

        public void OnToolWindowShow(bool visible)
        {
        }

        public void Dispose()
        {
        }
    }
}
