/*
 * Clears the Serilog description arguments of an async method context after the base disposal
 * runs.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public partial class AsyncSerilogContext : AsyncMethodLoggingContext, ISerilogLoggingContext
    {
        public override void Dispose()
        {
            base.Dispose();
            this.DescriptionArguments.Clear();
        }
    }
}
