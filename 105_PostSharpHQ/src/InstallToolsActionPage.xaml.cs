/*
 * Shows a wizard page with three choices. Install hands the controller back to the owning process,
 * which branches to the manual download page. Never ask turns off the install question in the user
 * settings. Ask later stores the current time as the last time the question was asked. Both of
 * these last two then advance to the next page.
 */
using System.Windows;
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;

namespace PostSharp.HQ
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class InstallToolsActionPage
    {
        [Reference] private readonly InstallToolsProcess process;

        public InstallToolsActionPage( IWizardController controller, InstallToolsProcess process,
                                       bool disableBackButton )
            : base( controller, false )
        {
            this.InitializeComponent();
            this.process = process;
            // The back button is hidden when the process asks for it to be disabled.
            this.IsBackButtonVisible = !disableBackButton;
        }

        private void Install_OnClick( object sender, RoutedEventArgs e )
        {
            this.process.BranchToInstallVsx( this.Controller );
        }

        private void NeverAsk_OnClick( object sender, RoutedEventArgs e )
        {
            UserSettings.SetInstallVsxAskQuestion( false );
            this.Controller.GoToNextPage();
        }

        private void AskLater_OnClick( object sender, RoutedEventArgs e )
        {
            UserSettings.InstallVsxLastQuestion = UserSettings.GetCurrentDateTime();
            this.Controller.GoToNextPage();
        }
    }
}
