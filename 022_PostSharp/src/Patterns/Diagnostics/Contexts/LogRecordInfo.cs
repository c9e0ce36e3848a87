using PostSharp.Patterns.Diagnostics.Backends.Null;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Information about the event being logged.
    /// </summary>
    /// <remarks>
    /// <para>An instance of the <see cref="LogRecordInfo"/> class is created by the code
    /// injected by backends and captured into a <see cref="LoggingContext"/>. To log to these backends,
    /// <b>PostSharp.Patterns.Diagnostics</b> uses the tools provided by that package, 
    /// therefore it never uses a <see cref="LogRecordInfo"/> instances. It is only used by backends.</para>
    /// </remarks>
    public struct LogRecordInfo
    {
        private readonly LoggingOptions options;
        private readonly LogRecordKind recordKind;
        private readonly long id;

        /// <summary>
        /// Initializes a new <see cref="LogRecordInfo"/> structure.
        /// </summary>
        /// <param name="recordKind">Category of the record.</param>
        /// <param name="options">Options of the record.</param>
        /// <param name="id">Unique identifier of the record.</param>
        public LogRecordInfo( LogRecordKind recordKind, LoggingOptions options, long id )
        {
            this.options = options;
            this.recordKind = recordKind;
            this.id = id;
        }

        /// <summary>
        /// Gets the options of the record.
        /// </summary>
        public LoggingOptions Options
        {
            get => this.options;
        }

        /// <summary>
        /// Gets the category of the record.
        /// </summary>
        public LogRecordKind RecordKind
        {
            get => this.recordKind;
        }

        /// <summary>
        /// Gets the unique identifier of the record.
        /// </summary>
        public long Id
        {
            get => this.id;
        }
    }
}
