/*
 * Opens the tooling download page in a browser when the page's download hyperlink is clicked.
 */
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using System.Windows;

namespace PostSharp.Settings.Vsx
{
    internal partial class ManualDownloadPage : WizardPage
    {
        
        private void OnDownloadHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(WebBrowser.ToolingDownloadUrl, "setup", null);
        }
    }
}
