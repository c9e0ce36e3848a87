using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Standard formatting role used for automatic logging.
    /// </summary>
    public sealed class LoggingFormattingRole : FormattingRole
    {
        public LoggingFormattingRole() : base()
        {
        }


        public override string Name => "Logging";

        public override string LoggingRole => "Meta";
    }
}
