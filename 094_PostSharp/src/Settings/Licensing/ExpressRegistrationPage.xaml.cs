/*
 * A wizard page that turns a filled registration form into a starter license. On activation it
 * binds to the shared RegisterLicenseProcess. On Next, and only when the form validates and the
 * agreement control is valid, it builds a license and stores its serialized key on that process.
 * It then saves the agreement and hands the process the wizard controller. The Next button tracks
 * whether the agreement control is valid.
 */
namespace PostSharp.Settings.Licensing
{
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Settings.Wizard;
    using PostSharp.Sdk.Extensibility.Licensing;
    using PostSharp.Sdk.Extensibility.Licensing.Helpers;
    using PostSharp.Sdk.Extensibility.Licensing.Messages;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ExpressRegistrationPage.xaml
    /// </summary>
    internal partial class ExpressRegistrationPage : WizardPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        public override void OnActivated()
        {
            this.DataContext = process;
        }

        public override void OnNext()
        {
           if (registrationForm.Validate() && acceptLicenseAgreementControl.IsValid)
           {
                // The licensee is the first and last name joined by one space, and each press of
                // Next creates a new GUID.
                process.License = new CoreLicense
                {
                    LicenseType = LicenseType.Starter,
                    LicenseGuid = Guid.NewGuid(),
                    Licensee = string.Format("{0} {1}", process.RegistrationForm.Name.FirstName, process.RegistrationForm.Name.LastName)
                };

                // The key is serialized after the license object is complete, so it carries the
                // licensee and GUID just set.
                process.LicenseKey = process.License.Serialize();

                acceptLicenseAgreementControl.Save();

                process.OnLicenseAgreed(this.Controller);
            }

            
        }

        private void OnAcceptLicenseAgreementPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            NextButtonEnabled = acceptLicenseAgreementControl.IsValid;
        }
     
    }
}
