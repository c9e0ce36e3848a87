/*
 * WPF validation rule that accepts a value only when UserLicenseManager.IsLicenseServerUrl
 * approves it, and otherwise reports that method's error text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.UI
{
    public class LicenseServerUrlValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string error;
            // The value is cast to string, so a non-string input throws InvalidCastException; null
            // passes the cast unchanged.
            if (UserLicenseManager.IsLicenseServerUrl((string)value, out error))
            {
                return ValidationResult.ValidResult;
            }
            else
            {
                return new ValidationResult( false, error);
            }
        }
    }
}
