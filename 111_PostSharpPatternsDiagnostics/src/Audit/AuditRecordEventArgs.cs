/*
 * Wraps an audit record so it can be passed to handlers of a standard event; the record is fixed
 * at construction.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Audit
{
    [Obsolete( "This feature has been moved to the sample PostSharp.Samples.Logging.Audit." )]
    public class AuditRecordEventArgs : EventArgs
    {
        public AuditRecord Record { get; }

        public AuditRecordEventArgs(AuditRecord record)
        {
            this.Record = record;
        }
    }
}
