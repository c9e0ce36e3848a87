/*
 * Drives one step of the license registration wizard. When activated, the page binds its view to
 * the shared registration process. On Next it moves on only if the page's control validates, and
 * it tells the process the form is complete first. Also defines a reusable regex-based WPF
 * validation rule and a phone-number rule built on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Windows.Controls.Primitives;
using PostSharp.HQ.Wizard;
using System.Text.RegularExpressions;

namespace PostSharp.HQ.Licensing
{
    /// <summary>
    /// Interaction logic for AreasOfInterestPage.xaml
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    partial class AreasOfInterestPage : WizardPage
    {
        [Reference] private readonly RegisterLicenseProcess process;

        public override void OnActivated()
        {
            DataContext = this.process;
        }

        public override void OnNext()
        {
            // If validation fails, the wizard stays on this page and the process is not notified.
            if (this.control.Validate())
            {
                this.process.OnRegistrationFormCompleted();
                base.OnNext();
            }
        }
    }

    public abstract class RegexValidationRule : ValidationRule
    {
        protected abstract string ValidationPattern { get; }

        protected abstract string ValidationErrorMessage { get; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Casting value to a string and checking for validness

            string valueAsString = value as string;

            // "as" gives null both for null and for non-string values, so both pass unchecked.
            if (valueAsString == null)
            {
                return ValidationResult.ValidResult;
            }

            // Empty or whitespace-only text fails; otherwise the trimmed text must match the
            // pattern, ignoring case.
            if ( string.IsNullOrEmpty( valueAsString ) || valueAsString.Trim().Length == 0 || !Regex.IsMatch(valueAsString.Trim(), ValidationPattern, RegexOptions.IgnoreCase))
            {
                return new System.Windows.Controls.ValidationResult(false, ValidationErrorMessage);
            }

            return ValidationResult.ValidResult;
        }
    }

    class PhoneValidationRule : RegexValidationRule
    {
        protected override string ValidationPattern
        {
            get
            {
                // A plus sign, then 7 to 15 digits, each optionally followed by one space: "+1 234
                // 567" has 7 digits and passes, "+123456" has 6 and fails.
                return @"^\+(?:[0-9] ?){6,14}[0-9]$";
            }
        }

        protected override string ValidationErrorMessage
        {
            get
            {
                return "Invalid phone number in international format.";
            }
        }
    }
}
