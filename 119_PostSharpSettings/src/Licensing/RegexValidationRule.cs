/*
 * Validates a bound value by matching its trimmed text, ignoring case, against a pattern each
 * subclass supplies, and returns the subclass's error message when it fails.
 */
using System.Windows.Controls;
using System.Text.RegularExpressions;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Licensing
{
    [Immutable]
    public abstract class RegexValidationRule : ValidationRule
    {
        protected abstract string ValidationPattern { get; }
        protected abstract string ValidationErrorMessage { get; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string str = value as string;

            // Values that are not strings, null included, pass rather than fail.
            if (str == null)
            {
                return ValidationResult.ValidResult;
            }

            // Blank or whitespace-only text fails. Otherwise the trimmed text is matched, so "
            // abc " is tested as "abc".
            if (string.IsNullOrEmpty(str) || str.Trim().Length == 0 ||
                !Regex.IsMatch(str.Trim(), this.ValidationPattern, RegexOptions.IgnoreCase))
            {
                return new ValidationResult(false, this.ValidationErrorMessage);
            }

            return ValidationResult.ValidResult;
        }
    }
}
