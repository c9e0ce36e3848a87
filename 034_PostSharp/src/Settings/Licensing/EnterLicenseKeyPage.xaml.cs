/*
 * Checks the license key held by the shared registration process when the wizard's Next is
 * pressed, and moves on only if every check passes. If a check fails, the page shows the first
 * reason inline and stays where it is.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Settings.Licensing;

[NotifyPropertyChanged]
[ThreadAffine]
internal partial class EnterLicenseKeyPage : WizardPage
{
    [Reference]
    private readonly RegisterLicenseProcess process;

    /// <summary>
    /// Two groups of editions return true, and any other product value, including ones added later,
    /// is rejected by the default case.
    /// </summary>
    private static bool IsValidLicensedProduct( LicensedProduct product )
    {
        switch ( product )
        {
            case LicensedProduct.Business:
            case LicensedProduct.Architect:
            case LicensedProduct.Ultimate:

                return true;

            case LicensedProduct.Professional:
            case LicensedProduct.Enterprise:
            case LicensedProduct.ProfessionalAndTest:
            case LicensedProduct.EnterpriseAndTest:

                return true;

            default:

                return false;
        }
    }

    /// <summary>
    /// The checks run from cheapest to strictest, and the first failure sets the message. A later
    /// check is reached only after every earlier one has passed.
    /// </summary>
    public override async Task OnNextAsync()
    {
        string message;

        if ( !this.process.IsLicenseKeyValid )
        {
            message = "Ensure the key was copied correctly.";
        }
        else if ( !IsValidLicensedProduct( this.process.License.Product ) )
        {
            message = string.Format(
                "This license key is for a different product than PostSharp {0}.",
                ApplicationInfo.Version.Major );
        }
        else if ( !this.process.License.IsUserLicense() )
        {
            message = "The license key is not valid as a user license.";
        }
        else if ( this.process.License.Validate( null, out message ) )
        {
            message = null;
        }

        if ( message == null )
        {
            this.licenseKeyInvalidPanel.Visibility = Visibility.Hidden;
        }
        else
        {
            this.licenseKeyInvalidTextBlock.Text = "The license key is invalid: " + message;
            this.licenseKeyInvalidPanel.Visibility = Visibility.Visible;
            // Returning here keeps the user on this page to correct the key.
            return;
        }

        await this.Controller.GoToNextPageAsync();
    }
}
