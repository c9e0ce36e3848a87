/*
 * Lets WPF bindings reject input that LicenseServerClient.IsLicenseServerUrl refuses, and shows
 * that method's message as the validation error.
 */
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using System.Globalization;
using System.Windows.Controls;

namespace PostSharp.Settings.Licensing
{
    public class LicenseServerUrlValidationRule : ValidationRule
    {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo )
        {
            string message;
            // A bound value that is not a string makes this cast throw.
            var valid = LicenseServerClient.IsLicenseServerUrl( (string) value, out message );
            return valid ? ValidationResult.ValidResult : new ValidationResult( false, message );
        }
    }
}
