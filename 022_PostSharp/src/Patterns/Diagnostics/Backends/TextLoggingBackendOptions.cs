using System;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends
{
    /// <summary>
    /// Options for text-oriented backends.
    /// </summary>
    public class TextLoggingBackendOptions : LoggingBackendOptions
    {
        /// <summary>
        /// Gets or sets a value indicating whether exceptions details should be logged. False by default, meaning that by
        /// default only the exception type is logged.
        /// </summary>
        public bool IncludeExceptionDetails { get; set; }

        /// <summary>
        /// Gets or sets the maximum length of the action (i.e. the first field
        /// in a log record). The default value is 2048.
        /// </summary>
        public int ActionMaxLength { get; set; } = 2048;

        /// <summary>
        /// Gets or sets a value indicating whether the namespace of types should be logged.
        /// </summary>
        /// <remarks>
        /// When namespaces are not logged, only the type name and optionally
        /// the assembly name are logged.
        /// </remarks>
        public bool IncludeNamespace { get; set; }

        /// <summary>
        /// Gets or sets a predicate that determines whether an exception should be logged.
        /// </summary>
        public Func<Exception, bool>? ShouldLogExceptionPredicate { get; set; }

        /// <summary>
        /// Gets or sets the number of spaces to add on each level of indentation.
        /// </summary>
        public int IndentSpaces { get; set; } = 2;

        /// <summary>
        /// Gets or sets the string used to delimit fields of the log record.
        /// </summary>
        public string Delimiter { get; set; } = " | ";

        /// <summary>
        /// Gets or sets a value indicating whether the type should be logged.
        /// </summary>
        public bool IncludeType { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether log messages should be followed by a trailing period.
        /// </summary>
        public bool AppendTrailingPeriod { get; set; } = true;

        /// <summary>
        /// Gets the formatter used to serialize exception. By default, only the
        /// type name of the exception is written.
        /// </summary>
        public Formatter<Exception> ExceptionFormatter { get; } = new DefaultExceptionFormatter();

        /// <summary>
        /// Gets or sets the string used to prefix parameter names. The default value is <c>"@"</c>.
        /// </summary>
        public string ParameterPrefix { get; set; } = "@";

        /// <summary>
        /// Gets or sets the string used to prefix return value names. The default value is <c>"$"</c>.
        /// </summary>
        public string ReturnItemPrefix { get; set; } = "$";

        /// <summary>
        /// Gets or sets the string used to prefix property names. The default value is <c>"#"</c>.
        /// </summary>
        public string PropertyPrefix { get; set; } = "#";
    }

    /// <summary>
    /// Default implementation of <see cref="Formatter{Exception}"/>, which appends the type name of the exception.
    /// </summary>
    class DefaultExceptionFormatter : Formatter<Exception>
    {
        /// <summary>
        /// Writes the type name of the current exception.
        /// </summary>
        /// <param name="stringBuilder">An output <see cref="UnsafeStringBuilder"/>.</param>
        /// <param name="value">An exception.</param>
        public override void Write( UnsafeStringBuilder stringBuilder, Exception value )
        {
            stringBuilder.Append( value.GetType().FullName );
        }
    }
}
