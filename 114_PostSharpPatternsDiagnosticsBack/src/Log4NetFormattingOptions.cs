using System;
using log4net;

namespace PostSharp.Patterns.Diagnostics.Backends.Log4Net
{
    /// <summary>
    /// Allows to specify the way a <see cref="Log4NetLoggingBackend"/> must format records,
    /// using method <see cref="LoggingServices.SetFormattingOptions{T}"/>.
    /// </summary>
    public class Log4NetFormattingOptions : TextLoggingBackendOptions
    {
        /// <summary>
        /// Gets or sets a <see cref="Func{T,T}"/> delegate that returns an <see cref="ILog"/> instance given a category.
        /// </summary>
        public Func<Log4NetLoggingCategory, ILog> GetLogger { get; set; } =
            category => LogManager.GetLogger(category.Role);
    }
}
