/*
 * Checks the license key held by the shared registration process when Next is pressed, then either
 * moves the wizard forward or shows why the key was rejected. The checks run in a fixed order (key
 * format, product, user-license kind, then the license's own validation), and the first one that
 * fails supplies the message.
 */
using PostSharp.ImplementationDetails.AspectBindings2;
using PostSharp.Patterns.Model;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Settings.Wizard;
using System.Windows;

namespace PostSharp.Settings.Licensing
{
    internal partial class EnterLicenseKeyPage : WizardPage
    {
        [Reference]
        private readonly RegisterLicenseProcess process;

        /// <summary>
        /// Accepts only the four listed products. Any other value, including other releases,
        /// returns false and leads to the product-mismatch message.
        /// </summary>
        private static bool IsValidLicensedProduct(LicensedProduct product)
        {
            switch (product)
            {
                case LicensedProduct.PostSharp30:

                case LicensedProduct.PostSharp50Starter:

                case LicensedProduct.PostSharp50Essentials:

                case LicensedProduct.PostSharp50Ultimate:
                    return true;
            }
            return false;
        }

        public override void OnNext()
        {
            string text;
            if (!process.IsLicenseKeyValid)
            {
                text = "Ensure the key was copied correctly.";
            }
            else if (!EnterLicenseKeyPage.IsValidLicensedProduct(process.License.Product))
            {
                text = string.Format("This license key is for a different product than PostSharp {0}.", ApplicationInfo.Version.Major);
            }
            else if (!process.License.IsUserLicense())
            {
                text = "The license key is not valid as a user license.";
            }
            else if (process.License.Validate(null, out text))
            {
                // Validate returns true on success, so its out message is cleared here; a null
                // text then means every check passed. On false, the message Validate wrote stays
                // in text and is shown.
                text = null;
            }
            bool flag = text == null;
            if (flag)
            {
                this.licenseKeyInvalidPanel.Visibility = Visibility.Hidden;
                this.Controller.GoToNextPage();
            }
            else
            {
                // The wizard stays on this page, and the panel shows the reason the key was
                // rejected.
                this.licenseKeyInvalidTextBlock.Text = "The license key is invalid: " + text;
                this.licenseKeyInvalidPanel.Visibility = Visibility.Visible;
            }
        }

        static EnterLicenseKeyPage()
        {
            EnterLicenseKeyPageAspects.Initialize();
        }
    }
}
