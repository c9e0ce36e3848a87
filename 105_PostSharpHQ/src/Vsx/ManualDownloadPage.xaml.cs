/*
 * Shows a wizard page whose hyperlink opens the tooling download address in a browser.
 */
using System.Windows;
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Vsx
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class ManualDownloadPage
    {
        /// <summary>
        /// The caller's isFinal flag is passed unchanged to the base page.
        /// </summary>
        public ManualDownloadPage( IWizardController controller, bool isFinal )
            : base( controller, isFinal )
        {
            this.InitializeComponent();
        }

        private void DownloadHyperlink_OnClick( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( WebBrowser.ToolingDownloadUrl, "setup", null );
        }
    }
}
