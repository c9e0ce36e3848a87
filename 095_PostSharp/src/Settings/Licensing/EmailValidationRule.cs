/*
 * Supplies an email regex pattern and an error message to the RegexValidationRule base class.
 */
namespace PostSharp.Settings.Licensing
{
    public class EmailValidationRule : RegexValidationRule
    {
        public const string EmailPattern =
            @"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+(?:[a-z]{2,})$";

        protected override string ValidationPattern
        {
            get { return EmailPattern; }
        }

        protected override string ValidationErrorMessage
        {
            get { return "Invalid email address."; }
        }
    }
}
