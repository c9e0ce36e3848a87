using Serilog;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public interface ISerilogLoggingContext : ILoggingContext
    {
    }
}
