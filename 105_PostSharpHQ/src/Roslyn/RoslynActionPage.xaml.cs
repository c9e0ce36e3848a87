/*
 * Wizard page where the user decides whether to install Roslyn. Install enables the process so
 * that its GetTasks yields work, Ask later advances without enabling it, and Never ask also clears
 * the AskInstallRoslyn setting. Each path moves to the next page and reports any exception instead
 * of letting it escape the click handler.
 */
using PostSharp.HQ.Wizard;
using System;
using System.Windows;

namespace PostSharp.HQ.Roslyn
{
    using PostSharp.Patterns.Model;
    using Sdk.User;

    [NotifyPropertyChanged]
    internal partial class RoslynActionPage : WizardPage
    {
        private readonly InstallRoslynProcess process;

        public RoslynActionPage(IWizardController controller, InstallRoslynProcess process)
            : base(controller)
        {
            this.process = process;
            InitializeComponent();
        }

        private void Install_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            try
            {
                // Enable runs before GoToNextPage so the flag is already set if the next page
                // requests the tasks.
                this.process.Enable();
                this.Controller.GoToNextPage();
            }
            catch( Exception e )
            {
                e.Report( "Install failed");
            }
        }

        private void AskLater_OnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            try
            {
                Controller.GoToNextPage();
            }
            catch (Exception e)
            {
                e.Report("Failed to skip install");
            }
        }

        private void NeverAsk_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The setting is written before navigating, so it persists even if navigation
                // throws.
                UserSettings.AskInstallRoslyn = false;
                Controller.GoToNextPage();
            }
            catch (Exception exception)
            {
                exception.Report("Failed to skip install");
            }
           
        }

        private void RoslynLicenseHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            UserSettings.OpenWebBrowser( Links.RoslynLicense, "hq", "roslyn" );
        }
    }
}
