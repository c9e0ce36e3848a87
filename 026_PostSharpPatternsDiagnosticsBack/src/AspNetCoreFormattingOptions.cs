/*
 * Holds text formatting options for the ASP.NET Core logging backend.
 */
using System;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetCoreLogging
{
    public class AspNetCoreFormattingOptions : TextLoggingBackendOptions
    {
        /// <summary>
        /// The default creates a logger, named by the category's role, from the factory of the
        /// category's backend.
        /// </summary>
        private Func<AspNetCoreLoggingLoggingCategory, ILogger> GetLogger { get; set; } =
            category => ((AspNetCoreLoggingLoggingBackend)category.Backend).LoggerFactory.CreateLogger(
                ((LoggingTypeSource)category).Role);
    }
}
