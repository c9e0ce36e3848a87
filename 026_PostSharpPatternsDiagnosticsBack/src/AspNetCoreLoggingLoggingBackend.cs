using Microsoft.Extensions.Logging;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetCoreLogging
{
    /// <summary>
    /// Logging backend
    /// </summary>
    public class AspNetCoreLoggingLoggingBackend : TextLoggingBackend
    {
        public ILoggerFactory LoggerFactory { get; private set; }

        /// <summary>
        /// An instance of <see cref="AspNetCoreFormattingOptions"/> that defines the formatting options to be used 
        /// by this logging backend.
        /// </summary>
        public AspNetCoreFormattingOptions FormattingOptions { get; } = new AspNetCoreFormattingOptions();


        /// <summary>
        /// Initializes a new <see cref="AspNetCoreLoggingLoggingBackend"/>.
        /// </summary>
        public AspNetCoreLoggingLoggingBackend()
        {
            LoggerFactory = new LoggerFactory();
        }

        public AspNetCoreLoggingLoggingBackend(ILoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory;
        }

        /// <inheritdoc />
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type) => new AspNetCoreLoggingLoggingCategory(
            parent, LoggerFactory, type);

        /// <inheritdoc />
        public override LogRecordBuilder CreateRecordBuilder() => new AspNetCoreRecordBuilder(this);

        /// <inheritdoc />
        protected override TextLoggingBackendOptions GetTextBackendOptions() => this.FormattingOptions;


    }
}
