/*
 * Text-logging options for the NLog backend, with a pipe delimiter and a replaceable logger
 * lookup.
 */
using System;
using NLog;

namespace PostSharp.Patterns.Diagnostics.Backends.NLog
{
    public class NLogFormattingOptions : TextLoggingBackendOptions
    {
        public NLogFormattingOptions()
        {
            this.Delimiter = "|";
        }

        /// <summary>
        /// By default, each category uses the NLog logger named by its Role.
        /// </summary>
        public Func<NLogLoggingCategory, global::NLog.Logger> GetLogger { get; set; } =
            category => LogManager.GetLogger(category.Role);
    }
}
