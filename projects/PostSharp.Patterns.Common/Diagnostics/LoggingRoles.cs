// The constants also stand in 095's aggregate file (left out of the build); IsSystemRole is what the main-line
// verbosity configuration (022) calls.
using System;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// The roles of the records that the pattern libraries write.
    /// </summary>
    public static class LoggingRoles
    {
        public const string Caching = "Cache";
        public const string Tracing = "Trace";
        public const string Audit = "Audit";
        public const string Meta = "Meta";
        public const string Custom = "Custom";

        /// <summary>
        /// Gets whether a role is one of the logging library's own (whose verbosity is not changed with the others').
        /// </summary>
        public static bool IsSystemRole( string role )
            => string.Equals( role, Meta, StringComparison.OrdinalIgnoreCase ) || string.Equals( role, Audit, StringComparison.OrdinalIgnoreCase );
    }
}
