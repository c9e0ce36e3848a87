/*
 * Disposing an async-method Serilog logging context runs the base cleanup first, then clears its
 * description arguments.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public class AsyncSerilogContext : AsyncMethodLoggingContext, ISerilogLoggingContext
    {
        public override void Dispose()
        {
            base.Dispose();
            this.DescriptionArguments.Clear();
        }
    }
}
