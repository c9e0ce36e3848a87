using System;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Builds the exceptions that the engine throws for values it does not expect.
    /// </summary>
    internal static class ExceptionHelper
    {
        /// <summary>
        /// An exception for an enumeration value that the code does not handle.
        /// </summary>
        public static Exception CreateInvalidEnumerationValueException( object value, string expression )
            => new ArgumentOutOfRangeException( expression, value, string.Format( "Unexpected value {0} of {1}.", value, expression ) );
    }
}
