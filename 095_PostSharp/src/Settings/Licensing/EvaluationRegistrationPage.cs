/*
 * Wizard page for agreeing to a license: it binds itself to the registration process, enables Next
 * only while the agreement control is valid, and on Next saves the acceptance and passes the
 * wizard controller to the process.
 */
using System.ComponentModel;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

// Lets the user accept the terms of the period license agreement.

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Interaction logic for EvaluationRegistrationPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal partial class EvaluationRegistrationPage
    {
        [Reference] private readonly RegisterLicenseProcess process;

        public override void OnActivated()
        {
            // Bindings on the page read from the process once the page is activated.
            this.DataContext = this.process;
        }

        public override void OnNext()
        {
            // An invalid agreement makes Next do nothing.
            if (this.acceptLicenseAgreementControl.IsValid)
            {
                this.acceptLicenseAgreementControl.Save();
                this.process.OnLicenseAgreed(this.Controller);
            }
        }

        private void AcceptLicenseAgreementControl_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Rechecked on every property change of the control, so the Next button follows its
            // validity.
            this.NextButtonEnabled = this.acceptLicenseAgreementControl.IsValid;
        }

        private void TeamKey_Click(object sender, RoutedEventArgs e) => WebBrowser.OpenUrl(Links.TrialCustomerSuccess, "options");
    }
}
