using PostSharp.Patterns.Diagnostics.Custom;
using System;
using System.Globalization;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Default implementation of <see cref="ILoggingExceptionHandler"/>. It preserves a log record of internal logging failures,
    /// by logging into the meta-logger (typically, Trace), and by disabling the failing logging backend if the
    /// failure was caused by the backend itself. 
    /// </summary>
    public class DefaultLoggingExceptionHandler : ILoggingExceptionHandler
    {
        /// <summary>
        /// Method called when an internal exception has been raised.
        /// </summary>
        public virtual void OnInternalException( LoggingExceptionInfo exceptionInfo )
        {
            // This runs after logging has already failed, so everything is inside try and any
            // exception here is swallowed.
            try
            {
                // Formatting-string errors come from the caller's message rather than the backend,
                // so the backend stays enabled. With no backend there is nothing to disable.
                var backendMustBeDisabled = exceptionInfo.Backend != null && !(exceptionInfo.Exception is InvalidFormattingStringException);

                if ( backendMustBeDisabled )
                {
                    // Done before the report is written, so a failure while reporting still leaves
                    // the backend disabled.
                    exceptionInfo.Backend.IsEnabled = false;
                }

                // Reports go to the Meta role, with this handler's type as the source.
                var logger = Logger.GetLogger( "Meta", this.GetType() );

                if ( exceptionInfo.Exception != null )
                {
                    if ( backendMustBeDisabled )
                    {
                        logger.WriteException(
                            LogLevel.Error,
                            exceptionInfo.Exception,
                            "An exception was thrown in the logging subsystem. The logging backend {Backend} has been disabled.",
                            exceptionInfo.Backend );
                    }
                    else
                    {
                        logger.WriteException(
                            LogLevel.Error,
                            exceptionInfo.Exception,
                            "An exception was thrown in the logging." );
                    }
                }
                else
                {
                    logger.Write(
                        LogLevel.Error,
                        "An exception was thrown in the logging subsystem. The logging backend {Backend} has been disabled. The exception is unknown because it was thrown when logging an exception emitted by the application.",
                        exceptionInfo.Backend );
                }
            }
            catch
            {
                // Do nothing. We can't throw.
            }
        }

        /// <summary>
        /// Method called when the code using logging is incorrect, because a provided argument is incorrect or any other reason.
        /// </summary>
        public virtual void OnInvalidUserCode( ref Contexts.CallerInfo callerInfo, LoggingTypeSource source, string message, params object[] args )
        {
            try
            {
                // A malformed message or too few args makes string.Format throw. The catch
                // swallows that, so invalid user code never surfaces as an exception.
                var formattedMessage = string.Format( CultureInfo.InvariantCulture, message, args );
                Logger.GetLogger( "Meta", this.GetType() )
                    .Write(
                        LogLevel.Warning,
                        "Invalid user code calling the logging subsystem: {Message}",
                        formattedMessage,
                        ref callerInfo );
            }
            catch
            {
                // Do nothing. We can't throw.
            }
        }
    }
}
