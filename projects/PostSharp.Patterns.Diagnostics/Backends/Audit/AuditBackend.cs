/*
 * Routes the records of the Audit role through the text backend machinery. The options object
 * doubles as the text options, each type gets an AuditTypeSource, and each record builder is
 * created bound to this backend. PublishRecord is the exit point where a finished AuditRecord is
 * handed to AuditServices.
 */
using System;
using PostSharp.Patterns.Diagnostics.Audit;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Audit
{
    /// <summary>
    /// The backend of the <c>Audit</c> role: each record becomes an <see cref="AuditRecord"/> published through
    /// <see cref="AuditServices.RecordPublished"/>.
    /// </summary>
    [Obsolete( "This feature has been moved to the sample PostSharp.Samples.Logging.Audit." )]
    public class AuditBackend : TextLoggingBackend
    {
        public AuditBackendOptions Options { get; } = new AuditBackendOptions();

        protected override TextLoggingBackendOptions GetTextBackendOptions() => this.Options;

        /// <summary>
        /// Each call creates a fresh builder bound to this backend.
        /// </summary>
        public override LogRecordBuilder CreateRecordBuilder() => new AuditRecordBuilder( this );

        protected override LoggingTypeSource CreateTypeSource( LoggingNamespaceSource parent, Type type ) => new AuditTypeSource( parent, type );

        /// <summary>
        /// Finished records from the record builder leave the backend here and are published
        /// through AuditServices.
        /// </summary>
        internal void PublishRecord( AuditRecord record ) => AuditServices.PublishRecord( record );
    }
}
