using PostSharp.Patterns.Diagnostics.RecordFormatters;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    /// <summary>
    /// Represents a category of information for <see cref="ConsoleLoggingBackend"/>.
    /// </summary>
    public class ConsoleLoggingCategory : LoggingCategory
    {
        /// <summary>
        /// Initializes a <see cref="ConsoleLoggingCategory"/>.
        /// </summary>
        /// <param name="role">The name of the category.</param>
        /// <param name="type">The type corresponding to the category.</param>
        public ConsoleLoggingCategory( string role, Type type ) : base( role, type )
        {
        }

        /// <inheritdoc/>
        protected override bool IsBackendEnabled( LogLevel level )
        {
            // The console backend always prints.
            return true;
        }
    }
}
