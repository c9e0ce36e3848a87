using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using PostSharp.Extensibility;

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
        /// Runs user code (code of an aspect or of an aspect provider) at build time. An exception leaving it is given
        /// the location as context (the location may be <c>null</c>: code of the product itself).
        /// </summary>
        public static T ExecuteUserCode<T>( this MessageLocation location, Func<T> func )
        {
            try
            {
                return func();
            }
            catch
            {
                if ( location != null )
                {
                    ExceptionContext.Push( "Executing user code at {{{0}}}.", location );
                }

                throw;
            }
        }

        /// <summary>
        /// Finds, in an exception and its inner exceptions, the failure to load an assembly (a file not found, not
        /// loadable, not a valid image, or types not loadable); <c>null</c> when there is none.
        /// </summary>
        public static Exception FindAssemblyLoadFailure( Exception exception )
        {
            for ( Exception current = exception; current != null; current = current.InnerException )
            {
                if ( current is FileNotFoundException || current is FileLoadException || current is BadImageFormatException ||
                     current is ReflectionTypeLoadException || current is TypeLoadException )
                {
                    return current;
                }
            }

            return null;
        }

        /// <summary>
        /// The text of an assembly load failure, to add to the message that reports it; <paramref name="failureLog"/>
        /// receives the binding log of the failure, if the runtime gave one.
        /// </summary>
        public static string PrepareAssemblyLoadFailureLog( Exception failureException, out string failureLog )
        {
            switch ( failureException )
            {
                case FileNotFoundException fileNotFound:
                    failureLog = fileNotFound.FusionLog;
                    break;

                case FileLoadException fileLoad:
                    failureLog = fileLoad.FusionLog;
                    break;

                case BadImageFormatException badImage:
                    failureLog = badImage.FusionLog;
                    break;

                default:
                    failureLog = null;
                    break;
            }

            if ( string.IsNullOrWhiteSpace( failureLog ) )
            {
                failureLog = null;
            }

            if ( failureException is ReflectionTypeLoadException typeLoad && typeLoad.LoaderExceptions != null )
            {
                foreach ( Exception loaderException in typeLoad.LoaderExceptions )
                {
                    if ( loaderException != null )
                    {
                        return loaderException.Message;
                    }
                }
            }

            return failureException.Message;
        }

        /// <summary>
        /// Writes the binding log of an assembly load failure (given by <see cref="PrepareAssemblyLoadFailureLog"/>) to
        /// the trace; nothing when there is none.
        /// </summary>
        public static void WriteBindingLog( string failureLog )
        {
            if ( failureLog != null )
            {
                Trace.WriteLine( failureLog );
            }
        }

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
