/*
 * A type source whose backend reports itself disabled at every level; its type is null when
 * created from a source name.
 */
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Null
{
    internal sealed class NullLoggingTypeSource : LoggingTypeSource
    {
        public NullLoggingTypeSource( LoggingNamespaceSource parent, string sourceName, Type? type )
            : base(parent, sourceName, type)
        {
        }

        /// <summary>
        /// False for every level, regardless of configuration.
        /// </summary>
        protected override bool IsBackendEnabled( LogLevel level )
        {
            return false;
        }
    }
}
