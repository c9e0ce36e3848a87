/*
 * Audit backend type source, named by the type's full name, that reports the backend enabled at
 * every log level.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Audit
{
    public class AuditTypeSource : LoggingTypeSource
    {
        public AuditTypeSource( LoggingNamespaceSource parent, Type type )
            : base( parent, type.FullName, type )
        {
        }

        protected override bool IsBackendEnabled( LogLevel level ) => true;
    }
}
