/*
 * Wizard page that binds to the shared license-registration process, enables Next only while the
 * agreement control is valid, and on Next saves that control and lets the process continue with
 * the page's controller.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    public partial class ConsentPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        /// <summary>
        /// Dispatched runs this handler on the UI thread, because it sets a bound property from a
        /// change notification.
        /// </summary>
        [Dispatched]
        private void OnAcceptLicenseAgreementControlPropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
        {
            this.NextButtonEnabled = this.acceptLicenseAgreementControl.IsValid;
        }

        public override async Task OnActivatedAsync()
        {
            this.DataContext = this.process;
            await base.OnActivatedAsync();
        }

        public override async Task OnNextAsync()
        {
            // When the agreement is not valid, Next does nothing and the page stays shown.
            if ( this.acceptLicenseAgreementControl.IsValid )
            {
                this.acceptLicenseAgreementControl.Save();
                await this.process.OnLicenseAgreedAsync( this.Controller );
            }
        }
    }
}
