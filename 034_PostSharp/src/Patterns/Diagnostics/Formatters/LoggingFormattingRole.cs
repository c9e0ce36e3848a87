using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// A logging formatting role.
    /// </summary>
    public sealed class LoggingFormattingRole : FormattingRole
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingFormattingRole"/> class.
        /// </summary>
        public LoggingFormattingRole() { }

        /// <inheritdoc />
        public override string Name => "Logging";

        /// <inheritdoc />
        public override string LoggingRole => "Meta";
    }
}
