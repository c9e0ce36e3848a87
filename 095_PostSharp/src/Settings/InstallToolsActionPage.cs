/*
 * Wizard page with three answers to an offer to install the tools: Install branches the wizard
 * into the process's manual download page, while the other two buttons store a user setting and
 * advance to the next page.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.Settings
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class InstallToolsActionPage : WizardPage
    {
        [Reference]
        private readonly InstallToolsProcess process;

        private void Install_OnClick(object sender, RoutedEventArgs e)
        {
            this.process.BranchToInstallVsx(this.Controller);
        }

        private void NeverAsk_OnClick(object sender, RoutedEventArgs e)
        {
            Sdk.User.UserSettings.InstallVsxAskQuestion = false;
            this.Controller.GoToNextPage();
        }

        private void AskLater_OnClick(object sender, RoutedEventArgs e)
        {
            // Stores when the question was last answered; unlike NeverAsk, the flag
            // InstallVsxAskQuestion is left unchanged.
            Sdk.User.UserSettings.InstallVsxLastQuestion = Sdk.User.UserSettings.GetCurrentDateTime();
            this.Controller.GoToNextPage();
        }
    }
}
