namespace PostSharp.Patterns.Diagnostics.Backends.Audit
{
    /// <summary>
    /// Audit-specific implementation of <see cref="FormattingOptions"/>.
    /// </summary>
    public class AuditFormattingOptions : TextFormattingOptions
    {

        /// <summary>
        /// Initializes a new <see cref="AuditFormattingOptions"/>.
        /// </summary>
        public AuditFormattingOptions()
        {
            this.IndentSpaces = 0;
        }
    }
}
