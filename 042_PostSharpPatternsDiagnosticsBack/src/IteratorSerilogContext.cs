/*
 * Clears the Serilog description arguments of an iterator context after the base disposal runs.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public partial class IteratorSerilogContext : IteratorLoggingContext, ISerilogLoggingContext
    {
        public override void Dispose()
        {
            base.Dispose();
            this.DescriptionArguments.Clear();
        }
    }
}
