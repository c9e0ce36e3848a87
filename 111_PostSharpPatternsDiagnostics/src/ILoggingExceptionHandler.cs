/*
 * Receives logging failures: internal exceptions, and invalid user code reported with caller info,
 * source and a message with arguments.
 */
using PostSharp.Constraints;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics
{
    public interface ILoggingExceptionHandler
    {
        void OnInternalException( LoggingExceptionInfo exceptionInfo );

        void OnInvalidUserCode( ref CallerInfo callerInfo, LoggingTypeSource source, string message, params object[] args );
    }
}
