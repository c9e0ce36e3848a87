/*
 * Plugs console output into the text backend pipeline by supplying console type sources, a console
 * record builder, and the options object the base class reads its text settings from.
 */
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    public class ConsoleLoggingBackend : TextLoggingBackend
    {
        public ConsoleLoggingBackendOptions Options { get; } = new ConsoleLoggingBackendOptions();

        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type)
        {
            // Sources created from a Type are named by its full name, matching what the name-based
            // overload receives.
            return new ConsoleLoggingTypeSource(parent, type.FullName, type);
        }

        protected override LoggingTypeSource CreateTypeSourceBySourceName(LoggingNamespaceSource parent, string sourceName)
        {
            return new ConsoleLoggingTypeSource(parent, sourceName);
        }

        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new ConsoleRecordBuilder(this);
        }

        protected override TextLoggingBackendOptions GetTextBackendOptions()
        {
            // The same Options instance is returned on every call, so changes made to it after
            // construction are seen by the base class.
            return Options;
        }
    }
}
