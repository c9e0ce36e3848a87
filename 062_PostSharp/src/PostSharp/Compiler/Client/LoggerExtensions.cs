using System;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// In strict mode each helper logs at a higher severity. Diagnostic messages go from verbose to
    /// message, diagnostic warnings from message to error, and recoverable errors from warning to
    /// error.
    /// </summary>
    internal static class LoggerExtensions
    {
        /// <summary>
        /// This is cached per thread, so each thread reads the environment variable once. A thread
        /// that has already read it does not see later changes.
        /// </summary>
        [ThreadStatic]
        private static bool? cachedIsStrict;

        /// <summary>
        /// Logs a diagnostic message that should only appear in PostSharp debugging mode. These messages are not
        /// diagnostic warning or diagnostic errors; their contents is not documented and is not subject to backward
        /// compatibility constraints; their numerical order is not respected.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="format">Message format string.</param>
        /// <param name="args">Optional message format parameters.</param>
        public static void LogDiagnosticMessage( this ILogger logger, string format, params object[] args )
        {
            // Unlike the other helpers, this adds no tag.
            string message = format;
            if ( IsStrict() )
            {
                logger.LogMessage( message, args );
            }
            else
            {
                logger.LogVerbose( message, args );
            }
        }


        /// <summary>
        /// Logs a diagnostic warning message. In PostSharp debugging mode, it is reported as an error;
        /// without it, it is logged as a plain message.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="format">Message format string.</param>
        /// <param name="args">Optional message format parameters.</param>
        public static void LogDiagnosticWarning( this ILogger logger, string format, params object[] args )
        {
            // The tag marks what kind of entry this is at either severity.
            string message = "(DiagWarning) " + format;
            if ( IsStrict() )
            {
                logger.LogError( message, args );
            }
            else
            {
                logger.LogMessage( message, args );
            }
        }


        /// <summary>
        /// Logs an error that is recoverable: the client silently got back to what it was sending before the error
        /// happened. Without PostSharp debugging mode, this message is reported as a warning. With the debugging
        /// mode, it is an error.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="format">Message format string.</param>
        /// <param name="args">Optional message format parameters.</param>
        public static void LogRecoverableError( this ILogger logger, string format, params object[] args )
        {
            string message = "(RecoverableError) " + format;
            if ( IsStrict() )
            {
                logger.LogError( message, args );
            }
            else
            {
                logger.LogWarning( message, args );
            }
        }

        private static bool IsStrict()
        {
            if ( cachedIsStrict == null )
            {
                // Only the value "True", in any letter case, turns strict mode on. Unset or any
                // other value leaves it off.
                cachedIsStrict = Environment.GetEnvironmentVariable( "POSTSHARPHOST_STRICT" )?.Equals( "True", StringComparison.OrdinalIgnoreCase ) ?? false;
            }

            return cachedIsStrict.Value;
        }
    }
}
