using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace PostSharp.Patterns.Diagnostics.Backends.EnterpriseLibrary
{
    /// <summary>
    /// Implementation of <see cref="LoggingBackend"/> using Enterprise Library.
    /// </summary>
    public class EnterpriseLibraryLoggingBackend : TextLoggingBackend
    {
        /// <summary>
        /// Initializes a new <see cref="EnterpriseLibraryLoggingBackend"/> using the logging configuration defined
        /// in the default .config file.
        /// </summary>
        public EnterpriseLibraryLoggingBackend() : this(Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Writer)
        {
            this.LogWriter = Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Writer;
        }

        /// <summary>
        /// Gets the backend customization options.
        /// </summary>
        public EnterpriseLibraryLoggingBackendOptions Options { get; } = new EnterpriseLibraryLoggingBackendOptions();

        /// <summary>
        /// Initializes a new <see cref="EnterpriseLibraryLoggingBackend"/> for a given <see cref="LogWriter"/>.
        /// </summary>
        public EnterpriseLibraryLoggingBackend([Required]LogWriter logWriter)
        {
            this.LogWriter = logWriter;
        }

        /// <summary>
        /// Gets the <see cref="LogWriter"/> associated with the current <see cref="EnterpriseLibraryLoggingBackend"/>.
        /// </summary>
        public LogWriter LogWriter { get; }

        /// <summary>
        /// Creates a log source corresponding to a given type or a namespace prefix.
        /// </summary>
        /// <param name="parent">Parent source (namespace).</param>
        /// <param name="type">Type (if this source represents a type) or <c>null</c> (if this source represents a namespace).</param>
        /// <returns>An <see cref="EnterpriseLibraryLoggingTypeSource"/>.</returns>
        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type)
        {
            return new EnterpriseLibraryLoggingTypeSource(parent, type);
        }

        /// <summary>
        /// Creates a <see cref="LogRecordBuilder"/>.
        /// </summary>
        /// <returns>A <see cref="LogRecordBuilder"/> prepared for recording a log record.</returns>
        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new EnterpriseLibraryLogRecordBuilder(this);
        }

        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            return this.Options;
        }
    }
}
