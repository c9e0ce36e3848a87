/*
 * Keeps the user on this wizard page until the license agreement is accepted. The Next button
 * follows the agreement control's validity, and on Next the acceptance is saved before the
 * registration process continues with the wizard controller.
 */
using System;
using System.Threading.Tasks;
using PostSharp.Settings.Wizard;
using PostSharp.Patterns.Threading;
using System.ComponentModel;
using System.Windows;
using PostSharp.Patterns.Model;

namespace PostSharp.Settings.Licensing
{
    [ThreadAffine]
    [NotifyPropertyChanged]
    public partial class EvaluationRegistrationPage : WizardPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        /// <summary>
        /// Dispatched marshals the handler onto the page's own thread, which its ThreadAffine
        /// attribute requires.
        /// </summary>
        [Dispatched]
        private void OnAcceptLicenseAgreementControlPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            this.NextButtonEnabled = this.acceptLicenseAgreementControl.IsValid;
        }

        public override async Task OnNextAsync()
        {
            // Check that license agreement is accepted.
            if ( this.acceptLicenseAgreementControl.IsValid )
            {
                // When the agreement is invalid, nothing is saved and the process is not notified.
                this.acceptLicenseAgreementControl.Save();
                await this.process.OnLicenseAgreedAsync( this.Controller );
            }
        }
    }
}
