/*
 * Immutable set of values passed to an ILoggingExceptionHandler about a logging failure: the
 * exception, the namespace source and the backend, any of which may be null.
 */
using System;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed class LoggingExceptionInfo
    {
        internal LoggingExceptionInfo( Exception exception, LoggingNamespaceSource source, LoggingBackend backend )
        {
            this.Exception = exception;
            this.Source = source;
            this.Backend = backend;
        }

        public LoggingBackend Backend { get; }

        public LoggingNamespaceSource Source { get; }

        public Exception Exception { get; }
    }
}
