/*
 * WPF validation rule that accepts a value converting to a non-negative Int32 and rejects anything
 * else with a message.
 */
using System;
using System.Globalization; using System.Windows.Controls;

namespace PostSharp.VisualStudio.View.Options.General
{
    internal class NonnegativeIntegerValidationRule : ValidationRule
    {
        public override ValidationResult Validate( object value, CultureInfo cultureInfo )
        {
            try
            {
                // A value such as "-3" converts to -3 and is rejected. A null value converts to 0
                // and passes.
                if ( Convert.ToInt32( value ) < 0)
                return new ValidationResult( false, "You must type in 0 or a positive integer." );
                else return new ValidationResult( true, null );
            }
            catch
            {
                // Reached when conversion throws, as for non-numeric text or a number outside the
                // Int32 range.
                return new ValidationResult( false, "You must type in an integer." );
            }
        }
    }
}
