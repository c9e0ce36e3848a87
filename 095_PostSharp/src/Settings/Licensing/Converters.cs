/*
 * Checks a string against an abstract regex pattern, treating blank input as invalid, and supplies
 * one concrete rule for international phone numbers.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace PostSharp.Settings.Licensing
{
    public abstract class RegexValidationRule : ValidationRule
    {
        protected abstract string ValidationPattern { get; }
        protected abstract string ValidationErrorMessage { get; }

        public override ValidationResult Validate( object value, CultureInfo cultureInfo )
        {
            string stringValue = value as string;

            if ( stringValue == null )
                return ValidationResult.ValidResult;

            // A non-string value (including null) passes at the check above, but an empty or
            // whitespace-only string fails here. The match uses the trimmed text and ignores case.
            if ( string.IsNullOrEmpty( stringValue ) || stringValue.Trim().Length == 0 || !Regex.IsMatch( stringValue.Trim(), this.ValidationPattern, RegexOptions.IgnoreCase ) )
                return new ValidationResult( false, this.ValidationErrorMessage );

            return ValidationResult.ValidResult;
        }

    }

    class PhoneValidationRule : RegexValidationRule
    {
        /// <summary>
        /// A leading plus and then 7 to 15 digits, with at most one space between digits. For
        /// example, "+33 1 23 45 67 89" has 11 digits and passes, while "+1 555" has only 4 and
        /// fails.
        /// </summary>
        protected override string ValidationPattern => @"^\+(?:[0-9] ?){6,14}[0-9]$";
        protected override string ValidationErrorMessage => "Invalid phone number in international format.";
    }
}
