/*
 * Raises a static event for each audit record given to PublishRecord, with a null sender and the
 * record wrapped in event arguments; with no subscribers nothing happens.
 */
using PostSharp.Patterns.Diagnostics.Backends.Audit;
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Audit
{
    [Obsolete( "This feature has been moved to the sample PostSharp.Samples.Logging.Audit." )]
    public static class AuditServices
    {
        public static event EventHandler<AuditRecordEventArgs>? RecordPublished;

        internal static void PublishRecord(AuditRecord currentRecord)
        {
            RecordPublished?.Invoke(null, new AuditRecordEventArgs(currentRecord));
        }
    }
}
