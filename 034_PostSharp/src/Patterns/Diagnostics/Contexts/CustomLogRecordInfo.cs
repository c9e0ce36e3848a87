using System;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Provide context information to <see cref="LoggingContext.GetCustomRecordBuilder" />.
    /// </summary>
    public struct CustomLogRecordInfo
    {
        private readonly LogRecordKind recordKind;
        private readonly CustomLogRecordAttributes attributes;
        private readonly LogLevel level;
        private readonly LoggingTypeSource source;
        private readonly int parameterCount;
        private readonly LoggingProperty[] properties;
        private readonly CallerInfo callerInfo;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomLogRecordInfo"/> structure.
        /// </summary>
        /// <param name="source">The <see cref="SourceInfo"/> of the assembly building a log record.</param>
        /// <param name="level">The log level of this context.</param>
        /// <param name="parameterCount">The number of parameters of the constructor of the <see cref="Attributes.Log"/> attribute.</param>
        /// <param name="recordKind">Kind of record (see the <see cref="LogRecordKind" /> enumeration).</param>
        /// <param name="callerInfo">The <see cref="CallerInfo" /> of the caller of the aspect.</param>
        [Obsolete("There should be no need to create a CustomLogRecordInfo in user code.")]
        public CustomLogRecordInfo( LoggingTypeSource source, LogLevel level, int parameterCount, LogRecordKind recordKind, CallerInfo callerInfo)
            : this(source, level, parameterCount, recordKind, in callerInfo)
        {
            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomLogRecordInfo"/> structure.
        /// </summary>
        /// <param name="source">The <see cref="SourceInfo"/> of the assembly building a log record.</param>
        /// <param name="level">The log level of this context.</param>
        /// <param name="parameterCount">The number of parameters of the constructor of the <see cref="Attributes.Log"/> attribute.</param>
        /// <param name="recordKind">Kind of record (see the <see cref="LogRecordKind" /> enumeration).</param>
        /// <param name="callerInfo">The <see cref="CallerInfo" /> of the caller of the aspect.</param>
        internal CustomLogRecordInfo( LoggingTypeSource source, LogLevel level, int parameterCount, LogRecordKind recordKind, in CallerInfo callerInfo )
        {
            this.source = source;
            this.level = level;
            this.parameterCount = parameterCount;
            this.recordKind = recordKind;
            this.callerInfo = callerInfo;

            this.attributes = CustomLogRecordAttributes.None;
            this.properties = null;
        }


        internal CustomLogRecordInfo( LoggingTypeSource source, in CustomLogRecordOptions options, in CallerInfo callerInfo )
        {
            this.source = source;
            this.parameterCount = -1;
            this.recordKind = options.Kind;
            this.attributes = options.Attributes;
            this.level = options.Level;
            this.callerInfo = callerInfo;
            this.properties = options.Properties;
        }

        /// <summary>
        /// Gets the <see cref="LogRecordKind" /> flags.
        /// </summary>
        public LogRecordKind RecordKind => this.recordKind;

        /// <summary>
        /// Gets the <see cref="PostSharp.Patterns.Diagnostics.Custom.CustomLogRecordAttributes"/> value.
        /// </summary>
        public CustomLogRecordAttributes Attributes => this.attributes;

        /// <summary>
        /// Gets the <see cref="LogLevel"/>.
        /// </summary>
        public LogLevel Level => this.level;

        /// <summary>
        /// Gets the information about the assembly building this context.
        /// </summary>
        public LoggingTypeSource Source => this.source;

        /// <summary>
        /// Gets the number of parameters of the constructor of the custom attribute.
        /// </summary>
        [Obsolete("This property will be removed in a next release.")]
        public int ParameterCount => this.parameterCount;

        /// <summary>
        /// Gets user properties.
        /// </summary>
        public LoggingProperty[] Properties => this.properties;

        /// <summary>
        /// Gets the information about the stack frame of the caller.
        /// </summary>
        public CallerInfo CallerInfo => this.callerInfo;
    }
}
