using PostSharp.Patterns.Diagnostics.RecordFormatters;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    /// <summary>
    /// Logging backend that writes to the console.
    /// </summary>
    public class ConsoleLoggingBackend : LoggingBackend
    {
        /// <summary>
        /// Gets the single instance of <see cref="ConsoleLoggingBackend"/> in the current process.
        /// </summary>
        public static readonly ConsoleLoggingBackend Instance = new ConsoleLoggingBackend();

        /// <summary>
        /// When set to <c>true</c>, coloring of the console output is disabled.
        /// </summary>
        public static bool DisableColors { get; set; }

        /// <summary>
        /// Prevents accidental creation of an instance of the <see cref="ConsoleLoggingBackend"/> class.
        /// </summary>
        protected ConsoleLoggingBackend()
        {
        }

        /// <inheritdoc />
        protected override LoggingCategory CreateCategory( string role, Type type )
        {
            return new ConsoleLoggingCategory( role, type );
        }

        /// <inheritdoc />
        protected override LogRecordBuilder CreateRecordBuilder()
        {
            return new ConsoleRecordBuilder();
        }
    }
}
