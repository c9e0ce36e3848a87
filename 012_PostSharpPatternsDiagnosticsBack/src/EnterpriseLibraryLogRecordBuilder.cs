using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace PostSharp.Patterns.Diagnostics.Backends.EnterpriseLibrary
{

    /// <summary>
    /// Implementation of <see cref="TextLogRecordBuilder"/> for Enterprise Library.
    /// </summary>
    public class EnterpriseLibraryLogRecordBuilder : TextLogRecordBuilder
    {
        private readonly LogWriter logWriter;

        /// <summary>
        /// Initializes a new <see cref="EnterpriseLibraryLogRecordBuilder"/>.
        /// </summary>
        /// <param name="backend">Parent <see cref="EnterpriseLibraryLoggingBackend"/>.</param>
        public EnterpriseLibraryLogRecordBuilder(EnterpriseLibraryLoggingBackend backend)
            : base(backend)
        {
            this.logWriter = backend.LogWriter;
            
        }

        /// <inheritdoc />
        protected override void EmitRecord()
        {
            this.EmitRecord(true);
        }

        /// <summary>
        /// Writes the log record using the current backend.
        /// </summary>
        /// <param name="message">Formatted record (its type is <see cref="UnsafeString"/> because
        /// caller may re-use the buffer in which record is stored after the current method
        /// returns. If you need to keep it in a variable or pass it to an unknown method,
        /// you must convert it to a <see cref="FormattedString"/> using the current formatter
        /// (<see cref="LogRecordBuilder.Formatter"/>).</param>
        protected override void Write(UnsafeString message)
        {
            var sb = new LogEntry()
            {
                Severity = EnterpriseLibraryLoggingTypeSource.GetSeverity(this.Level),
                Message = message.ToString(),
                Categories = ((EnterpriseLibraryLoggingTypeSource)this.TypeSource).Categories
            };
            this.logWriter.Write(sb);
        }
    }
}
