using System;

namespace PostSharp.Patterns.Contracts
{
    /// <summary>
    /// Checks the values that <see cref="RequiredAttribute"/> marks, where the weaver does not add the check.
    /// </summary>
    internal static class LocationValidation
    {
        /// <summary>
        /// Returns the exception for a missing (null or empty) string, or <c>null</c> when the string is given.
        /// </summary>
        public static Exception ValidateValueString( string value, string locationName )
        {
            if ( value == null )
            {
                return new ArgumentNullException( locationName );
            }

            if ( value.Length == 0 )
            {
                return new ArgumentOutOfRangeException( locationName, "The value must not be an empty string." );
            }

            return null;
        }
    }
}
