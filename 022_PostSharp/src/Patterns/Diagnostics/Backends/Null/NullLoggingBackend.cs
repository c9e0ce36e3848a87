using System;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Null
{
    /// <summary>
    /// A logging backend that simply discards log records and logging context without any further consequences.
    /// </summary>
    public sealed class NullLoggingBackend : LoggingBackend
    {
        /// <summary>
        /// Gets a singleton instance of the <see cref="NullLoggingBackend"/> class.
        /// </summary>
        public static NullLoggingBackend Instance { get; } = new NullLoggingBackend();

        internal NullLoggingBackend()
        {
        }

        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, Type type )
        {
            return new NullLoggingTypeSource( parent, type.FullName!, type );
        }

        protected override LoggingTypeSource CreateTypeSourceBySourceName( LoggingNamespaceSource parent, string sourceName )
        {
            return new NullLoggingTypeSource( parent, sourceName, null );
        }

        public override LogRecordBuilder CreateRecordBuilder()
        {
            return NullRecordBuilder.Instance;
        }

        /// <summary>
        /// Returns a new <see cref="LoggingBackendOptions"/>.
        /// </summary>
        protected override LoggingBackendOptions GetBackendOptions()
        {
            return new LoggingBackendOptions();
        }
    }
}
