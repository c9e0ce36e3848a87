/*
 * Serilog-side context for synchronous custom activities on a thread, keeping description template
 * arguments that record builders copy into later records.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public class SyncCustomActivitySerilogContext : SyncCustomActivityLoggingContext, ISerilogLoggingContext
    {
        public List<object> DescriptionArguments { get; } = new List<object>();

        public SyncCustomActivitySerilogContext( ThreadLoggingContext threadContext ) : base( threadContext ) {}

        public override void Dispose()
        {
            base.Dispose();
            DescriptionArguments.Clear();
        }
    }
}
