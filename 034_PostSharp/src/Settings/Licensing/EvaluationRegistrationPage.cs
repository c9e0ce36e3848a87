/*
 * Wizard page for evaluation registration. The Next button follows whether the license-agreement
 * control is valid. Moving next saves the agreement and passes the wizard controller to the shared
 * registration process.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class EvaluationRegistrationPage
    {
        [Reference] private readonly RegisterLicenseProcess process;

        public EvaluationRegistrationPage()
        {
            // Each property change on the agreement control re-evaluates NextButtonEnabled.
            this.acceptLicenseAgreementControl.PropertyChanged += this.OnAcceptLicenseAgreementControlPropertyChanged;
        }

        private void OnAcceptLicenseAgreementControlPropertyChanged( object sender,
                                                                     PropertyChangedEventArgs e )
        {
            this.NextButtonEnabled = this.acceptLicenseAgreementControl.IsValid;
        }

        public async override Task OnNextAsync()
        {
            // Next does nothing while the agreement is invalid, even if the button is enabled.
            // Save runs before the process continues, so the agreement is stored first.
            if ( this.acceptLicenseAgreementControl.IsValid )
            {
                this.acceptLicenseAgreementControl.Save();

                await this.process.OnLicenseAgreedAsync( this.Controller );
            }
        }

        private void TeamKey_Click( object sender, RoutedEventArgs e )
        {
            WebBrowser.OpenUrl( Links.TrialCustomerSuccess, "options", null );
        }
    }
}
