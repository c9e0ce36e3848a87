/*
 * Maps the logging framework's levels onto Serilog event levels and asks a Serilog logger bound to
 * the category's type whether a level is enabled. The constructor creates that logger once.
 * IsBackendEnabled converts the level first and reports false when no Serilog level corresponds.
 */
using Serilog.Events;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public class SerilogLoggingCategory : LoggingCategory
    {
        internal readonly global::Serilog.ILogger Logger;

        public SerilogLoggingCategory(
            LoggingCategoryNamespace parent, string role, System.Type type ) : base(
                parent, role, type )
        {
            // The logger carries the type as its source context, and record builders reuse it for
            // every event in this category.
            this.Logger = global::Serilog.Log.ForContext( type );
        }

        protected override bool IsBackendEnabled( LogLevel level )
        {
            var serilogLogLevel = GetLogEventLevel( level );
            return serilogLogLevel != null && this.Logger.IsEnabled( serilogLogLevel.Value );
        }

        /// <summary>
        /// None and any unlisted value give null, so they count as disabled. Trace becomes Verbose
        /// and Critical becomes Fatal.
        /// </summary>
        private static LogEventLevel? GetLogEventLevel( LogLevel level )
        {
            switch ( level )
            {
                case LogLevel.None:
                    return null;

                case LogLevel.Trace:
                    return LogEventLevel.Verbose;

                case LogLevel.Debug:
                    return LogEventLevel.Debug;

                case LogLevel.Info:
                    return LogEventLevel.Information;

                case LogLevel.Warning:
                    return LogEventLevel.Warning;

                case LogLevel.Error:
                    return LogEventLevel.Error;

                case LogLevel.Critical:
                    return LogEventLevel.Fatal;

                default:
                    return null;
            }
        }
    }
}
