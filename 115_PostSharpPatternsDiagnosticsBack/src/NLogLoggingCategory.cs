/*
 * Represents one source type as a logging category tied to an NLog logger, and reports whether a
 * level is enabled by asking that logger. The logger is fetched once, at construction, through the
 * options' GetLogger factory. Record builders later reuse it to write.
 */
using System;
using NLog;

namespace PostSharp.Patterns.Diagnostics.Backends.NLog
{
    public class NLogLoggingCategory : LoggingTypeSource
    {
        internal readonly global::NLog.Logger Logger;

        /// <summary>
        /// The category is named after the type's full name. The base constructor has already run
        /// when GetLogger is called, so the factory can read base members of this category.
        /// </summary>
        public NLogLoggingCategory(LoggingNamespaceSource parent, Type type, NLogFormattingOptions options) : base( parent, type.FullName, type )
        {
            this.Logger = options.GetLogger(this);
        }

        /// <summary>
        /// Warning maps to NLog's Warn and Critical maps to Fatal. None and any unlisted value are
        /// reported as disabled.
        /// </summary>
        protected override bool IsBackendEnabled(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.None:
                    return false;
                case LogLevel.Trace:
                    return this.Logger.IsTraceEnabled;
                case LogLevel.Debug:
                    return this.Logger.IsDebugEnabled;
                case LogLevel.Info:
                    return this.Logger.IsInfoEnabled;
                case LogLevel.Warning:
                    return this.Logger.IsWarnEnabled;
                case LogLevel.Error:
                    return this.Logger.IsErrorEnabled;
                case LogLevel.Critical:
                    return this.Logger.IsFatalEnabled;
                default:
                    return false;
            }
        }
    }
}
