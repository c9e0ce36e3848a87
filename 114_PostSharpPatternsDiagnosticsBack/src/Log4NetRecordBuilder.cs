/*
 * Forwards a finished text record to the log4net logger of the record's category, choosing the
 * ILog method by level and adding the exception when exception details should be logged. The
 * logger comes from Log4NetLoggingCategory, which got it from the formatting options' GetLogger
 * delegate when it was built.
 */
using System;
using log4net;

using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Log4Net
{
    /// <summary>
    /// A <see cref="TextRecordBuilder"/> that builds diagnostic records for the <see cref="Log4NetLoggingBackend"/>.
    /// </summary>
    public class Log4NetRecordBuilder : TextLogRecordBuilder
    {
        /// <summary>
        /// Initializes a new <see cref="Log4NetRecordBuilder"/>.
        /// </summary>
        /// <param name="backend">Backend for the text record builder.</param>
        public Log4NetRecordBuilder(Log4NetLoggingBackend backend) : base(backend)
        {
        }

        /// <inheritdoc />
        protected override void Write(PostSharp.Patterns.Formatters.UnsafeString message)
        {
            // The cast assumes TypeSource is a Log4NetLoggingCategory; its Logger was set once in
            // that category's constructor.
            ILog logger = ((Log4NetLoggingCategory) this.TypeSource).Logger;
            // When exception details are wanted, this.Exception goes in as the second argument so
            // log4net writes it with the message.
            if (this.ShouldLogExceptionDetails())
            {
                // A level outside the listed cases matches no branch, so nothing is written.
                switch (this.Level)
                {
                    // Trace and Debug both go to Debug, matching the category's IsBackendEnabled,
                    // which checks IsDebugEnabled for both.
                    case LogLevel.Trace:
                    case LogLevel.Debug:
#pragma warning disable 612 // .NET 4.0 support
                        logger.Debug(message, this.Exception);    
#pragma warning restore 612
                        break;
                    case LogLevel.Info:
                        logger.Info(message, this.Exception);
                        break;
                    case LogLevel.Warning:
                        logger.Warn(message, this.Exception);
                        break;
                    case LogLevel.Error:
                        logger.Error(message, this.Exception);
#pragma warning disable 612 // .NET 4.0 support
                        break;
                    case LogLevel.Critical:
                        logger.Fatal(message, this.Exception);    
#pragma warning restore 612
                        break;                    
                }
            }
            else
            {
                // Same level mapping as above, but only the message is passed, without the
                // exception.
                switch (this.Level)
                {
                    case LogLevel.Trace:
                    case LogLevel.Debug:
#pragma warning disable 612 // .NET 4.0 support
                        logger.Debug(message);    
#pragma warning restore 612
                        break;
                    case LogLevel.Info:
                        logger.Info(message);
                        break;
                    case LogLevel.Warning:
                        logger.Warn(message);
                        break;
                    case LogLevel.Error:
                        logger.Error(message);
#pragma warning disable 612 // .NET 4.0 support
                        break;
                    // Critical maps to Fatal, the level the category tests with IsFatalEnabled.
                    case LogLevel.Critical:
                        logger.Fatal(message);    
#pragma warning restore 612
                        break;                    
                }
            }                        
        }
    }
}
