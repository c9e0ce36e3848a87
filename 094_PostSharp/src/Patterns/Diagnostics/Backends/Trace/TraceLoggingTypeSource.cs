/*
 * Type source for the Trace backend that reports every level as enabled, so this backend does no
 * level filtering of its own.
 */
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    public class TraceLoggingTypeSource : LoggingTypeSource
    {
        public TraceLoggingTypeSource(LoggingNamespaceSource parent, System.Type type)
            : base( parent, type )
        {
        }

        protected override bool IsBackendEnabled( LogLevel level )
        {
            return true;
        }
    }
}
