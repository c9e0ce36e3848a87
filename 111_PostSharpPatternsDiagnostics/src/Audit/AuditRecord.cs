/*
 * Holds one audit entry: declaring type, member name and record kind are fixed at construction,
 * while text, exception and target are settable afterwards.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Audit
{
    [Obsolete( "This feature has been moved to the sample PostSharp.Samples.Logging.Audit." )]
    public class AuditRecord
    {
        public AuditRecord(Type declaringType, string memberName, LogRecordKind recordKind)
        {
            this.MemberName = memberName;
            this.RecordKind = recordKind;
            this.DeclaringType = declaringType;
            // Local time taken when the record is constructed, not when it is later published.
            this.Time = DateTime.Now;
        }

        public DateTime Time { get; }

        public Type DeclaringType { get; }

        public string MemberName { get; }

        public LogRecordKind RecordKind { get; }

        public string? Text { get; set; }

        public Exception? Exception { get; set; }

        public object? Target { get; set; }
    }
}
