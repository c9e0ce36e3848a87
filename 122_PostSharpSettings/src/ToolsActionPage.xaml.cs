/*
 * Handles the three buttons of the wizard page that offers the tooling install; each records the
 * user's choice and then moves the wizard to the next page without awaiting that call.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class ToolsActionPage : Wizard.WizardPage
    {
        private void OnInstallClick( object sender, System.Windows.RoutedEventArgs e )
        {
            PostSharp.Settings.Utilities.WebBrowser.OpenUrl( PostSharpIL.WebLinks.ToolingDownload, "settings" );
            this.Controller.GoToNextPageAsync();
        }

        private void OnNeverAskClick( object sender, System.Windows.RoutedEventArgs e )
        {
            Sdk.User.UserSettings.SetInstallVsxAskQuestion( false );
            this.Controller.GoToNextPageAsync();
        }

        private void OnAskLaterClick( object sender, System.Windows.RoutedEventArgs e )
        {
            // Storing the current time as the last question time puts the question off instead of
            // turning it off as the never-ask choice does.
            Sdk.User.UserSettings.InstallVsxLastQuestion = Sdk.User.UserSettings.GetCurrentDateTime();
            this.Controller.GoToNextPageAsync();
        }
    }
}
