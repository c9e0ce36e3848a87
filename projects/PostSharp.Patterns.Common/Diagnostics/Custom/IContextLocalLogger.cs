using System;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics.Custom
{
    /// <summary>
    /// A logger as seen from the current execution context (i.e. under the verbosity configuration in force there): it
    /// tells whether a level is enabled, opens and closes activities and gives the record builders that messages are
    /// written to. Implemented by the logging backends; used by <see cref="LogSource"/>.
    /// </summary>
    public interface IContextLocalLogger
    {
        /// <summary>
        /// Gets whether records of the given level are written.
        /// </summary>
        bool IsEnabled( LogLevel level );

        /// <summary>
        /// Opens the context of an activity and makes it the current context.
        /// </summary>
        ILoggingContext OpenActivity( in OpenActivityOptions options, ref CallerInfo callerInfo );

        /// <summary>
        /// Makes a suspended activity the current context again.
        /// </summary>
        void ResumeActivity( ILoggingContext context, ref CallerInfo callerInfo );

        /// <summary>
        /// Suspends an activity (e.g. while an async method awaits).
        /// </summary>
        void SuspendActivity( ILoggingContext context, ref CallerInfo callerInfo );

        /// <summary>
        /// Gets a builder for a record in a given context, or in the current context when <paramref name="context"/> is <c>null</c>.
        /// The record is emitted by <see cref="ICustomLogRecordBuilder.Complete"/>.
        /// </summary>
        ICustomLogRecordBuilder GetRecordBuilder( in CustomLogRecordOptions options, ref CallerInfo callerInfo, ILoggingContext context = null );
    }

    /// <summary>
    /// A logger of a role and a type (or source name). See <see cref="ILogger2"/> and <see cref="ILogger3"/>.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Gets the role of the records (e.g. <c>Custom</c>, <c>Meta</c>, <c>Cache</c>).
        /// </summary>
        string Role { get; }
    }

    /// <summary>
    /// Options of a custom record.
    /// </summary>
    public readonly struct CustomLogRecordOptions
    {
        public CustomLogRecordOptions( LogLevel level, LogRecordKind kind, CustomLogRecordAttributes attributes, in LogEventData data = default )
        {
            this.Level = level;
            this.Kind = kind;
            this.Attributes = attributes;
            this.Data = data;
        }

        public LogLevel Level { get; }

        public LogRecordKind Kind { get; }

        public CustomLogRecordAttributes Attributes { get; }

        public LogEventData Data { get; }
    }

    /// <summary>
    /// Options of an item (message, activity description or outcome) written to an <see cref="ICustomLogRecordBuilder"/>.
    /// </summary>
    public readonly struct CustomLogRecordTextOptions
    {
        public CustomLogRecordTextOptions( int parameterCount, string name = null )
        {
            this.ParameterCount = parameterCount;
            this.Name = name;
        }

        /// <summary>
        /// Gets the number of parameters that follow.
        /// </summary>
        public int ParameterCount { get; }

        /// <summary>
        /// Gets the name of a semantic message, or <c>null</c> for a formatted (text) message.
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// Options of a parameter written to an <see cref="ICustomLogRecordBuilder"/>.
    /// </summary>
    public readonly struct CustomLogParameterOptions
    {
        private readonly byte formattingOptions;

        public CustomLogParameterOptions( CustomLogParameterMode mode )
        {
            this.Mode = mode;
            this.formattingOptions = 0;
        }

        public CustomLogParameterOptions( CustomLogParameterMode mode, Formatters.FormattingOptions formattingOptions )
        {
            this.Mode = mode;
            this.formattingOptions = (byte) formattingOptions;
        }

        public CustomLogParameterMode Mode { get; }

        public Formatters.FormattingOptions FormattingOptions => (Formatters.FormattingOptions) this.formattingOptions;

        /// <summary>
        /// Gets the options of the parameters of semantic messages: written as name = value.
        /// </summary>
        public static CustomLogParameterOptions SemanticParameter { get; } = new CustomLogParameterOptions( CustomLogParameterMode.NameValuePair );

        /// <summary>
        /// Gets the options of the parameters of formatted messages: the value stands in the text.
        /// </summary>
        public static CustomLogParameterOptions FormattedStringParameter { get; } = new CustomLogParameterOptions( CustomLogParameterMode.Default );
    }
}
