/*
 * Serilog-side context for asynchronous custom activities, holding the description template
 * arguments that record builders store and reuse.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public class AsyncCustomActivitySerilogContext : AsyncCustomActivityLoggingContext, ISerilogLoggingContext
    {
        public List<object> DescriptionArguments { get; } = new List<object>();

        public AsyncCustomActivitySerilogContext( LoggingBackend backend, LoggingCategory category ) : base( backend, category ) {}

        public override void Dispose()
        {
            base.Dispose();
            // Empties the stored description values once the base context has been disposed.
            DescriptionArguments.Clear();
        }
    }
}
