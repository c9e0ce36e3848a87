/*
 * Wizard page for express registration. On activation it binds to the registration process. On
 * Next, once the form and license agreement are valid, it builds and serializes a starter license,
 * saves the agreement and passes control to the process.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class ExpressRegistrationPage : WizardPage
    {
        [Reference] private readonly RegisterLicenseProcess process;

        public override void OnActivated()
        {
            this.DataContext = this.process;
        }

        public override void OnNext()
        {
            // If either check fails, OnNext does nothing.
            if ( this.registrationForm.Validate() && this.acceptLicenseAgreementControl.IsValid )
            {
                
                // The licensee is the first and last name joined by one space; the new GUID sets
                // each license apart.
                this.process.License = new CoreLicense()
                {
                    LicenseType = LicenseType.Starter,
                    LicenseGuid = Guid.NewGuid(),
                    Licensee = $"{this.process.RegistrationForm.Name.FirstName} {this.process.RegistrationForm.Name.LastName}"
                };
                // The License must be assigned first, because its serialized form becomes the key.
                this.process.LicenseKey = this.process.License.Serialize();

                this.acceptLicenseAgreementControl.Save();

                this.process.OnLicenseAgreed( this.Controller );
            }
        }

        private void acceptLicenseAgreementControl_OnLicenseAcceptedChanged( object sender, PropertyChangedEventArgs args )
        {
            // Keeps the Next button in step with the validity of the agreement.
            this.NextButtonEnabled = this.acceptLicenseAgreementControl.IsValid;
        }
    }
}
