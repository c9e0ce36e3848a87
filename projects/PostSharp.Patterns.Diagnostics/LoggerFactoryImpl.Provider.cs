// The newer logger-factory provider interface (022's ILoggerFactoryProvider3), beside 095's LoggerFactoryImpl (partial).
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics
{
    internal sealed partial class LoggerFactoryImpl : ILoggerFactoryProvider3
    {
        public ILoggerFactory3 GetLoggerFactory3( string role ) => LoggingServices.Roles[role];
    }
}
