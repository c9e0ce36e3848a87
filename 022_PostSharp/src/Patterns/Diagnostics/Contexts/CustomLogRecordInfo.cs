using System;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Information about a custom <see cref="LogRecord"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This <b>struct</b> provides information about a <see cref="LogRecord"/> that is about to be
    /// produced. It is only relevant for custom records, not for those produced by
    /// <see cref="LoggingContext.GetRecordBuilder"/>.
    /// </para>
    /// <para>
    /// For instances of this <b>struct</b> to be created, it is necessary to use the <see cref="CustomLogRecordOptions"/> struct,
    /// or for backward compatibility, the legacy <see cref="CustomLogRecordInfo(LoggingTypeSource,LogLevel,int,LogRecordKind,CallerInfo)"/> constructor.
    /// </para>
    /// </remarks>
    public readonly struct CustomLogRecordInfo
    {
        private readonly LogRecordKind kind;
        private readonly CustomLogRecordAttributes attributes;
        private readonly LogLevel level;
        private readonly LoggingTypeSource source;
        private readonly int parameterCount;
        private readonly LogEventData data;
        private readonly CallerInfo callerInfo;

        /// <summary>
        /// Initializes a new <see cref="CustomLogRecordInfo"/>.
        /// </summary>
        /// <param name="source">Define values for the property <see cref="Source"/>.</param>
        /// <param name="level">Define values for the property <see cref="Level"/>.</param>
        /// <param name="parameterCount">Obsolete. Always use -1. Define values for the property <see cref="ParameterCount"/>.</param>
        /// <param name="recordKind">Define values for the property <see cref="RecordKind"/>.</param>
        /// <param name="callerInfo">Define values for the property <see cref="CallerInfo"/>.</param>
        /// <remarks>
        /// Prefer creating instances of this <b>struct</b> using <see cref="CustomLogRecordOptions"/>.
        /// </remarks>
        [Obsolete( "There should be no need to create a CustomLogRecordInfo in user code." )]
        public CustomLogRecordInfo( LoggingTypeSource source, LogLevel level, int parameterCount, LogRecordKind recordKind, CallerInfo callerInfo )
            : this( source, level, parameterCount, recordKind, ref callerInfo ) { }

        internal CustomLogRecordInfo( LoggingTypeSource source, LogLevel level, int parameterCount, LogRecordKind recordKind, [In] ref CallerInfo callerInfo )
        {
            this.source = source;
            this.level = level;
            this.parameterCount = parameterCount;
            this.kind = recordKind;
            this.callerInfo = callerInfo;
            this.attributes = CustomLogRecordAttributes.None;
            this.data = default(LogEventData);
        }

        internal CustomLogRecordInfo( LoggingTypeSource source, [In] ref CustomLogRecordOptions options, [In] ref CallerInfo callerInfo )
        {
            this.source = source;
            this.parameterCount = -1;
            this.kind = options.Kind;
            this.attributes = options.Attributes;
            this.level = options.Level;
            this.callerInfo = callerInfo;
            this.data = options.Data;
        }

        /// <summary>
        /// Gets a value defining the kind of record to generate <b>only for records passed to an <see cref="IEventLogger"/>.</b>
        /// </summary>
        public LogRecordKind RecordKind => this.kind;

        /// <summary>
        /// Gets a bit field defining additional attributes of the log record <b>only for records passed to an <see cref="IEventLogger"/>.</b>
        /// </summary>
        public CustomLogRecordAttributes Attributes => this.attributes;

        /// <summary>
        /// Gets a <see cref="LogLevel"/> indicating the importance level of the message.
        /// </summary>
        public LogLevel Level => this.level;

        /// <summary>
        /// Gets a <see cref="LoggingTypeSource"/> indicating a source role (such as assembly, type, method, etc...)
        /// respecting the current logging level configuration.
        /// </summary>
        public LoggingTypeSource Source => this.source;

        /// <summary>
        /// Gets the number of parameters on the custom log method only for methods passed to an <see cref="ICustomLogger"/>.
        /// </summary>
        [Obsolete( "This property will be removed in a next release." )]
        public int ParameterCount => this.parameterCount;

        /// <summary>
        /// Gets the <see cref="LogEventData"/> corresponding the record to be created.
        /// </summary>
        /// <remarks>
        /// The <see cref="LogEventData.Data"/> may be <b>null</b>, in which case the log data should be considered empty, not equal to <b>null</b>.
        /// </remarks>
        public LogEventData Data => this.data;

        /// <summary>
        /// Gets the <see cref="LoggingProperty"/> collection of the current log context.
        /// </summary>
        [Obsolete("Use the Data property.")]
        public LoggingProperty[] Properties => this.data.Data as LoggingProperty[];

        /// <summary>
        /// Gets information about the handles (process, thread, current application domain) and about the 
        /// caller member (class, method, line number).
        /// </summary>
        public CallerInfo CallerInfo => this.callerInfo;

        internal CustomLogRecordInfo Update( LoggingTypeSource source, LogLevel level )
            => new CustomLogRecordInfo(
                this.RecordKind,
                this.Attributes,
                level,
                source,
                this.ParameterCount,
                this.Data,
                this.CallerInfo );

        private CustomLogRecordInfo( LogRecordKind recordKind, CustomLogRecordAttributes attributes, LogLevel level, LoggingTypeSource source, int parameterCount, LogEventData data, CallerInfo callerInfo )
        {
            this.kind = recordKind;
            this.attributes = attributes;
            this.level = level;
            this.source = source;
            this.parameterCount = parameterCount;
            this.data = data;
            this.callerInfo = callerInfo;

        }
    }
}
