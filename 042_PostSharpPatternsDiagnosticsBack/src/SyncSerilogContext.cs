/*
 * Serilog-side synchronous method context holding description template arguments; its Dispose
 * clears them before the base disposal runs, not after.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public class SyncSerilogContext : SyncMethodLoggingContext, ISerilogLoggingContext
    {
        public List<object> DescriptionArguments { get; } = new List<object>();

        public SyncSerilogContext( ThreadLoggingContext threadContext ) : base( threadContext ) {}

        public override void Dispose()
        {
            this.DescriptionArguments.Clear();
            base.Dispose();
        }
    }
}
