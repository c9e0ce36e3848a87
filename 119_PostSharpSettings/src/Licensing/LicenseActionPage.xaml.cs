/*
 * Offers the wizard's license choices, and each button hands the wizard controller to the shared
 * LicenseProcess, which branches to the matching path. Next is the no-license path and is only
 * enabled once the user ticks the add-license-later box. One link opens the trial web page instead
 * of branching.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PostSharp.Patterns.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Diagnostics;
using PostSharp.Settings.Utilities;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class LicenseActionPage : WizardPage
    {
        /// <summary>
        /// The process is shared across the wizard, so it is marked as a reference rather than a
        /// child this page owns.
        /// </summary>
        [Reference] 
        private readonly LicenseProcess process;

        /// <summary>
        /// Choosing Next means going on without a license.
        /// </summary>
        public override async Task OnNextAsync()
        {
            await this.process.BranchToNoLicenseAsync( this.Controller );
        }

        /// <summary>
        /// Each button leaves this page through a branch of the process.
        /// </summary>
        private async void OnRegisterLicenseKeyButtonClicked(object sender, RoutedEventArgs e)
        {
            await this.process.BranchToRegisterLicenseKeyAsync( this.Controller );
        }

        private async void OnRegisterLicenseServerButtonClicked( object sender, RoutedEventArgs e )
        {
            await this.process.BranchToRegisterLicenseServerAsync( this.Controller );
        }


        private async void OnTryUltimateButtonClicked(object sender, RoutedEventArgs e)
        {
            await this.process.BranchToCreateUltimateLicenseAsync( this.Controller );
        }

        private async void OnRegisterEssentialsButtonClick(object sender, RoutedEventArgs e)
        {
            await this.process.BranchToRegisterFreeEditionAsync( Controller );
        }

        private void OnNextButtonCheckboxChecked( object sender, RoutedEventArgs e )
        {
            // Mirrors the checkbox state, so Next stays disabled until the user agrees to add a
            // license later.
            this.NextButtonEnabled = this.chAddLicenseLater.IsChecked.Value;
        }

        void OnTry60DaysClicked( object sender, RoutedEventArgs e )
        {
            // Only opens the web page; the wizard stays on this page.
            WebBrowser.OpenUrl( SettingsServices.Instance.WebLinks.TrialCustomerSuccess, "options", null );
        }
    }
}
