/*
 * Binds one logged type to a Microsoft.Extensions.Logging logger: the constructor creates a logger
 * from the given factory, and the enabled check converts the level to the ASP.NET Core level
 * before asking that logger.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Diagnostics.Backends;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetCoreLogging
{
    public class AspNetCoreLoggingLoggingCategory : LoggingTypeSource
    {
        /// <summary>
        /// AspNetCoreRecordBuilder writes this type's records through this logger.
        /// </summary>
        internal readonly ILogger Logger;

        public AspNetCoreLoggingLoggingCategory(LoggingNamespaceSource parent, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, Type type) : base( parent, type.FullName, type )
        {
            Logger = loggerFactory.CreateLogger(Role);
        }

        /// <inheritdoc />
        protected override bool IsBackendEnabled(LogLevel level) => GetAspNetLogLevel(level) is {} l && Logger.IsEnabled(l);

        /// <summary>
        /// Each known level maps one-to-one; any other value yields null, which IsBackendEnabled
        /// treats as disabled and the record builder logs as Trace.
        /// </summary>
        internal static Microsoft.Extensions.Logging.LogLevel? GetAspNetLogLevel(LogLevel level) => level switch 
        {
            LogLevel.None => Microsoft.Extensions.Logging.LogLevel.None,
            LogLevel.Trace => Microsoft.Extensions.Logging.LogLevel.Trace,
            LogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Debug,
            LogLevel.Info => Microsoft.Extensions.Logging.LogLevel.Information,
            LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
            LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
            LogLevel.Critical => Microsoft.Extensions.Logging.LogLevel.Critical,
            _ => default(Microsoft.Extensions.Logging.LogLevel?)
        };

    }
}
