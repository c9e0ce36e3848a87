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

        /// <summary>
        /// The factory of the engine's core exceptions. Their message resources are not in the parts: a message
        /// gives its key and arguments.
        /// </summary>
        public static readonly CoreExceptionFactory Core = new CoreExceptionFactory();

        internal sealed class CoreExceptionFactory
        {
            public ArgumentException CreateArgumentException( string parameterName, string messageKey, params object[] arguments )
                => new ArgumentException( Format( messageKey, arguments ), parameterName );

            public InvalidOperationException CreateInvalidOperationException( string messageKey, params object[] arguments )
                => new InvalidOperationException( Format( messageKey, arguments ) );

            public AssertionFailedException CreateAssertionFailedException( string messageKey, params object[] arguments )
                => new AssertionFailedException( Format( messageKey, arguments ) );

            private static string Format( string messageKey, object[] arguments )
                => arguments == null || arguments.Length == 0 ? messageKey : messageKey + ": " + string.Join( ", ", arguments );
        }
    }
}
