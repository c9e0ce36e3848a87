/*
 * Supplies the factory each category uses to get its Common.Logging logger, by default looked up
 * by the category's Role.
 */
using System;
using Common.Logging;

namespace PostSharp.Patterns.Diagnostics.Backends.CommonLogging
{
    public class CommonLoggingFormattingOptions : TextLoggingBackendOptions
    {
        public Func<CommonLoggingLoggingCategory, ILog> CreateLogger { get; set; } = category => LogManager.GetLogger(category.Role);
    }
}
