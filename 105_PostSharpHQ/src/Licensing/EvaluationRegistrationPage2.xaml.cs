/*
 * Wizard page for the evaluation path: on activation it binds its view to the shared license
 * registration process. When the user moves forward and the registration form validates, it stores
 * an Ultimate evaluation license on that process before advancing.
 */
using System.Windows;
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.HQ.Licensing
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class EvaluationRegistrationPage2 : WizardPage
    {
        [Reference] private readonly RegisterLicenseProcess process;

        public override void OnActivated()
        {
            this.DataContext = this.process;

        }

        public override void OnNext()
        {
            if (this.registrationForm.Validate())
            {
                this.process.License = new CoreLicense( LicensedProduct.Ultimate )
                {
                    LicenseType = LicenseType.Evaluation,
                };

                // Only reached after validation passes, so a failed check keeps the user on this
                // page with the license unchanged.
                base.OnNext();
            }
        }
    }
}
