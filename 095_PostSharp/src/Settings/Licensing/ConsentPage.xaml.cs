/*
 * Runs the license agreement step of a wizard: activation binds the page to the registration
 * process and refreshes the agreement control, property-change notifications set Next's enabled
 * state from that control's validity, and Next saves the acceptance before notifying the process.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using System.ComponentModel;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Interaction logic for ConsentPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    partial class ConsentPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        public override void OnActivated()
        {
            DataContext = this.process;
            this.acceptLicenseAgreementControl.Refresh();
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            NextButtonEnabled = this.acceptLicenseAgreementControl.IsValid;
        }

        public override void OnNext()
        {
            if (this.acceptLicenseAgreementControl.IsValid)
            {
                this.acceptLicenseAgreementControl.Save();
                // Save runs first, so the process is told only after the acceptance is stored.
                this.process.OnLicenseAgreed(Controller);
            }
        }
    }
}
