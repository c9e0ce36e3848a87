/*
 * A category for the trace backend that reports every level as enabled, so the backend itself
 * never suppresses a record.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    public class TraceLoggingCategory : LoggingCategory
    {
        public TraceLoggingCategory(string role, Type type) : base(role, type)
        {
        }

        protected override bool IsBackendEnabled(LogLevel level)
        {
            return true;
        }
    }
}
