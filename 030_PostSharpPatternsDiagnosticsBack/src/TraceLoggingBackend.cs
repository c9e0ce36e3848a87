/*
 * Sends log output from the logging framework to System.Diagnostics.Trace. The shared Instance
 * creates a TraceLoggingCategory for each role and type, and a TraceRecordBuilder to format and
 * write each record.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Trace
{
    public class TraceLoggingBackend : LoggingBackend
    {
        public static readonly TraceLoggingBackend Instance = new TraceLoggingBackend();

        protected TraceLoggingBackend()
        {
        }

        protected override LoggingCategory CreateCategory(string role, Type type)
        {
            return new TraceLoggingCategory(role, type);
        }

        protected override LogRecordBuilder CreateRecordBuilder()
        {
            return new TraceRecordBuilder();
        }
    }
}
