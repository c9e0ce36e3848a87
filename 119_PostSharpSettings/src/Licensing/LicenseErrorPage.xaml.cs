/*
 * Code-behind for the licensing wizard's error page, whose hyperlink clicks pass the link's target
 * address to WebBrowser.OpenUrl.
 */
using System.Windows;
using System.Windows.Documents;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class LicenseErrorPage : WizardPage
    {
        void OnHyperlinkClick( object sender, RoutedEventArgs e)
        {
            // Only Hyperlink senders are handled; clicks from any other element do nothing.
            if ( sender is Hyperlink hyperlink )
            {
                WebBrowser.OpenUrl( hyperlink.NavigateUri.OriginalString, "options", null );
            }
        }
    }
}
