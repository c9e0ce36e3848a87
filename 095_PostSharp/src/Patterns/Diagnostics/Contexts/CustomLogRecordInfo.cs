using PostSharp.Patterns.Diagnostics.Custom;
using System;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Provides information about a log record.
    /// </summary>
    public struct CustomLogRecordInfo
    {
        /// <summary>
        /// Initializes a new <see cref="CustomLogRecordInfo"/> structure.
        /// </summary>
        /// <param name="source">Type that implements the aspect.</param>
        /// <param name="level">Log level.</param>
        /// <param name="parameterCount">Number of parameters (not counting the type-level context.</param>
        /// <param name="recordKind">Custom kind of log record.</param>
        /// <param name="callerInfo">Information about the caller.</param>
        [Obsolete("There should be no need to create a CustomLogRecordInfo in user code.")]
        public CustomLogRecordInfo(LoggingTypeSource source, LogLevel level, int parameterCount, LogRecordKind recordKind, CallerInfo callerInfo)
            : this(source, level, parameterCount, recordKind, in callerInfo)
        {
            
        }

        internal CustomLogRecordInfo(LoggingTypeSource source, LogLevel level, int parameterCount,
            LogRecordKind recordKind, in CallerInfo callerInfo)
        {
            this.Source = source;
            this.Level = level;
            this.ParameterCount = parameterCount;
            this.RecordKind = recordKind;
            this.CallerInfo = callerInfo;
            this.Attributes = CustomLogRecordAttributes.None;
            this.Properties = null;
        }

        internal CustomLogRecordInfo(LoggingTypeSource source, in CustomLogRecordOptions options, in CallerInfo callerInfo )
        {
            this.Source = source;
            this.ParameterCount = -1;
            this.RecordKind = options.Kind;
            this.Attributes = options.Attributes;
            this.Level = options.Level;
            this.CallerInfo = callerInfo;
            this.Properties = options.Properties;
        }

        /// <summary>
        /// Gets the kind of log record.
        /// </summary>
        public LogRecordKind RecordKind { get; }
        
        /// <summary>
        /// Gets the attributes of the log record.
        /// </summary>
        public CustomLogRecordAttributes Attributes { get; }
        
        /// <summary>
        /// Gets the log level.
        /// </summary>
        public LogLevel Level { get; }

        /// <summary>
        /// Gets the <see cref="LoggingTypeSource"/> the concrete type executing the aspect.
        /// </summary>
        public LoggingTypeSource Source { get; }

        /// <summary>
        /// Gets the number of parameters (not counting the type-level context).
        /// </summary>
        [Obsolete("This property will be removed in a next release.")]
        public int ParameterCount { get; }
        
        /// <summary>
        /// Gets the dictionary of logging properties.
        /// </summary>
        public LoggingProperty[] Properties { get; }

        public CallerInfo CallerInfo { get; }
    }
}
