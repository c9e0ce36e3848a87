namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Validation rule for an email address.
    /// </summary>
    public class EmailValidationRule : RegexValidationRule
    {
        /// <summary>
        /// The pattern for email address.
        /// </summary>
        public const string EmailPattern = "^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\\.)+(?:[a-z]{2,})$";

        /// <summary>
        /// Gets the validation pattern.
        /// </summary>
        protected override string ValidationPattern
        {
            get { return EmailPattern; }
        }

        /// <summary>
        /// Gets the validation error message.
        /// </summary>
        protected override string ValidationErrorMessage
        {
            get { return "Invalid email address."; }
        }
    }
}
