/*
 * A WPF binding rule that rejects any value which is not a string or is empty or whitespace-only,
 * returning the mandatory-field message; otherwise it reports success.
 */
namespace PostSharp.HQ
{
    using System;
    using System.Globalization;
    using System.Windows.Controls;

    public class RequiredValidationRule : ValidationRule
    {
        #region ValidationRule Members
        public override ValidationResult Validate( object value, CultureInfo cultureInfo )
        {
            string stringValue = value as string;
            if ( string.IsNullOrEmpty( stringValue ) || stringValue.Trim().Length == 0 )
            {
                return new ValidationResult(false, "This field is mandatory." );
            }
            return ValidationResult.ValidResult;
        }
        #endregion
    }
}
