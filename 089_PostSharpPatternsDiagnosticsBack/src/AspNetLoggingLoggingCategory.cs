/*
 * Wraps a logging category around an ILogger and translates PostSharp log levels into the
 * Microsoft ones. The logger is resolved once, at construction, through the options' CreateLogger
 * hook. The enabled check and the record builder both use the static level mapping.
 */
using System;
using PostSharp.Patterns.Diagnostics.Backends.Text;
using LogLevel = PostSharp.Patterns.Diagnostics.LogLevel;
using AspNetLogLevel = Microsoft.Framework.Logging.LogLevel;
using Microsoft.Framework.Logging;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetLogging
{
    public class AspNetLoggingLoggingCategory : LoggingCategory
    {
        internal readonly ILogger Logger;

        public AspNetLoggingLoggingCategory(LoggingCategoryNamespace parent, ILoggerFactory loggerFactory, string role, Type type, AspNetFormattingOptions formattingOptions)
          : base( parent, role, type )
        {
            this.Logger = formattingOptions.CreateLogger( this );
        }

        /// <summary>
        /// Hides the base property with a typed cast, which the default CreateLogger uses to reach
        /// LoggerFactory.
        /// </summary>
        public new AspNetLoggingLoggingBackend Backend => (AspNetLoggingLoggingBackend) base.Backend;

        protected override bool IsBackendEnabled( LogLevel level )
        {
            AspNetLogLevel? aspNetLevel = GetAspNetLogLevel( level );

            // Levels with no mapping, such as None, report disabled without asking the logger.
            return aspNetLevel != null && this.Logger.IsEnabled( aspNetLevel.Value );
        }

        internal static AspNetLogLevel? GetAspNetLogLevel( LogLevel level )
        {
            switch ( level )
            {
                case LogLevel.None:
                    return null;
                // Trace has no separate target level, so it maps to Debug just as Debug does.
                case LogLevel.Trace:
                case LogLevel.Debug:
                    return AspNetLogLevel.Debug;
                case LogLevel.Info:
                    return AspNetLogLevel.Information;
                case LogLevel.Warning:
                    return AspNetLogLevel.Warning;
                case LogLevel.Error:
                    return AspNetLogLevel.Error;
                case LogLevel.Critical:
                    return AspNetLogLevel.Critical;
                default:
                    return null;
            }
        }


    }
}
