/*
 * Console type sources that pass the source name and optional type to the base class and treat the
 * backend as enabled for every level.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    public class ConsoleLoggingTypeSource : LoggingTypeSource
    {
        public ConsoleLoggingTypeSource(LoggingNamespaceSource parent, string sourceName, Type type = null)
            : base(parent, sourceName, type)
        {
        }

        /// <summary>
        /// Keeps older callers working by forwarding to the main constructor with type.FullName as
        /// the name.
        /// </summary>
        [Obsolete("Use the other constructor, passing type.FullName as the sourceName.")]
        public ConsoleLoggingTypeSource(LoggingNamespaceSource parent, Type type) :
            this(parent, type.FullName, type)
        {
        }

        /// <summary>
        /// With two arguments, C# overload rules pick this constructor over the one with the
        /// optional type parameter.
        /// </summary>
        public ConsoleLoggingTypeSource(LoggingNamespaceSource parent, string sourceName) : base(parent, sourceName, null)
        {
        }

        protected override bool IsBackendEnabled(LogLevel level)
        {
            // The backend never filters, so whether a record is written rests on the level checks
            // made outside this method.
            return true;
        }
    }
}
