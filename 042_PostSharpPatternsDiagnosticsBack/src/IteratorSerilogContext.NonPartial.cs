/*
 * Disposing an iterator Serilog logging context runs the base cleanup first, then clears its
 * description arguments.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public class IteratorSerilogContext : IteratorLoggingContext, ISerilogLoggingContext
    {
        public override void Dispose()
        {
            base.Dispose();
            this.DescriptionArguments.Clear();
        }
    }
}
