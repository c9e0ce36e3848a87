/*
 * Handles the page's download link by passing the tooling download URL to WebBrowser.OpenUrl, with
 * "setup" as the second argument and null as the third.
 */
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Vsx
{
    /// <summary>
    /// Interaction logic for ManualDownloadPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class ManualDownloadPage : WizardPage
    {
        private void DownloadHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(WebBrowser.ToolingDownloadUrl, "setup", null);
        }
    }
}
