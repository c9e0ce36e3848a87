/*
 * Checks the license key held by the shared registration process before the wizard may advance.
 * The checks run in order and the first failure supplies the message. A failure is shown in the
 * error panel and keeps the user on this page. When all checks pass, the panel is hidden and the
 * wizard moves on.
 */
using PostSharp.Patterns.Model;
using PostSharp.Settings.Abstractions;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PostSharp.Settings.Licensing
{
    [NotifyPropertyChanged]
    public partial class EnterLicenseKeyPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        public override async Task OnNextAsync()
        {
            string errorMessage;

            if ( !this.process.IsLicenseKeyValid )
            {
                errorMessage = "Ensure the key was copied correctly.";
            }
            else if ( !SettingsServices.Instance.LicenseManager.RegistrationManagers.Any( m => m.CanInstallLicense( process.License ) ) )
            {
                // The product family names of all registration managers are joined with "or", so
                // two families A and B read "A or B".
                errorMessage =
                    $"This license key is for a different product than {string.Join( " or ", SettingsServices.Instance.LicenseManager.RegistrationManagers.Select( m => m.Resources.ProductFamilyName ) )}.";
            }
            else if ( !process.License.CanBeInstalledInUserProfile )
            {
                errorMessage = "The license key is not valid as a user license.";
            }
            else if ( this.process.License.Validate( out errorMessage ) )
            {
                // Validate sets errorMessage through its out parameter when it fails; on success
                // the message is cleared, so null means every check passed.
                errorMessage = null;
            }

            if ( errorMessage == null )
            {
                this.licenseKeyInvalidPanel.Visibility = Visibility.Hidden;
            }
            else
            {
                this.licenseKeyInvalidTextBlock.Text = "The license key is invalid: " + errorMessage;
                this.licenseKeyInvalidPanel.Visibility = Visibility.Visible;

                return;
            }

            await this.Controller.GoToNextPageAsync();
        }
    }
}
