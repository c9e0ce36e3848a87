namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// Defines a formatting role.
    /// </summary>
    public abstract class FormattingRole
    {
        /// <summary>
        /// Gets the name of the role.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the role name used when a value is written to a log, or <c>null</c> if no role name should be emitted.
        /// </summary>
        public abstract string LoggingRole { get; }
    }
}
