/*
 * Defines two option lists, industry and job role, some with readable Description text, and a
 * wizard page that registers an Express license. Each activation makes the shared registration
 * process the page's data context. On Next, if both the form and the license agreement are valid,
 * the page builds an Express license named after the registrant, stores it and its serialized key
 * on the process, saves the agreement and hands the controller to the process.
 */
using System;
using System.ComponentModel;
using PostSharp.Patterns.Model;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings.Wizard;
using LicenseType = PostSharp.Sdk.Extensibility.Licensing.LicenseType;

namespace PostSharp.Settings.Licensing
{
    internal enum Industry
    {
        [Description( "Software and Saas" )]
        SoftwareAndSaas,

        [Description("Consulting and Custom Software")]
        ConsultingAndCustomSoftware,

        Finance,

        Insurance,

        [Description("Healthcare")]
        HealthCare,

        Electronics,

        Transportation,

        Energy,

        Other
    }

    internal enum JobRole
    {
        Developer,

        [Description("Senior Developer")]
        SeniorDeveloper,

        Architect,

        [Description("Team Leader")]
        TeamLeader,

        CxO,
        Student,
        Other
    }

    /// <summary>
    /// Interaction logic for ExpressRegistrationPage.xaml
    /// </summary>
    partial class ExpressRegistrationPage : WizardPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;



        public override void OnActivated()
        {
            DataContext = this.process;

        }

        public override void OnNext()
        {
            // Both checks must pass; otherwise OnNext changes nothing.
            if (this.registrationForm.Validate() && this.acceptLicenseAgreementControl.IsValid)
            {
                // Each valid Next makes a new GUID; the licensee joins first and last name with a
                // space, e.g. "Ada Lovelace".
                this.process.License =
                    new CoreLicense()
                        {
                            LicenseType = LicenseType.Express,
                            LicenseGuid = Guid.NewGuid(),
                            Licensee =
                                string.Format(
                                    "{0} {1}", 
                                    this.process.RegistrationForm.Name.FirstName,
                                    this.process.RegistrationForm.Name.LastName)
                        };
                // Serialized after assignment, so the key matches this license.
                this.process.LicenseKey = this.process.License.Serialize();

                acceptLicenseAgreementControl.Save();

                this.process.OnLicenseAgreed( this.Controller );
            }

        }

        private void OnTermsAndConditionsPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only agreement validity drives the button; form validity is checked in OnNext.
            this.NextButtonEnabled = acceptLicenseAgreementControl.IsValid;
        }
    }
}
