/*
 * Turns logging calls into audit records and hands them to an audit backend. BeginRecord starts a
 * new record, SetException and SetThis fill it in while the base class builds the message text,
 * and Write copies that text onto the record, publishes it and clears it.
 */
using PostSharp.Patterns.Diagnostics.Backends.Console;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Backends.Audit
{
    [Obsolete( "This feature has been moved to the sample PostSharp.Samples.Logging.Audit." )]
    public class AuditRecordBuilder : TextLogRecordBuilder
    {
        /// <summary>
        /// The backend is kept with its AuditBackend type so that Write can call PublishRecord; the
        /// base class gets the same instance.
        /// </summary>
        public AuditRecordBuilder(AuditBackend backend)
            : base(backend)
        {
            this.Backend = backend;
        }

        /// <summary>
        /// Subclasses can override this to return a different record; the default fills it from the
        /// member's source type, member name and record kind.
        /// </summary>
        protected virtual Diagnostics.Audit.AuditRecord CreateRecord( LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo )
        {
            return new Diagnostics.Audit.AuditRecord(memberInfo.Source.SourceType, memberInfo.MemberName, recordInfo.RecordKind);
        }

        public AuditBackend Backend { get; }

        public Diagnostics.Audit.AuditRecord? CurrentRecord { get; private set; }

        public override void BeginRecord( LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo )
        {
            base.BeginRecord( context, ref recordInfo, ref memberInfo );
            // Replacing CurrentRecord here drops any earlier record that was never written.
            this.CurrentRecord = this.CreateRecord( context, ref recordInfo, ref memberInfo );
        }

        public override void SetException( Exception exception )
        {
            base.SetException( exception );
            this.CurrentRecord.Exception = exception;
        }

        public override void SetThis<T>(T value, IFormatter<T>? formatter = null)
        {
            // Base is not called, so the target object goes onto the record but not into the
            // message text.
            this.CurrentRecord.Target = value;
        }

        /// <summary>
        /// The record text comes from the message argument. Clearing
        /// CurrentRecord after publishing means a second Write without a new BeginRecord publishes
        /// nothing.
        /// </summary>
        protected override void Write(UnsafeString message)
        {
            if (this.CurrentRecord != null)
            {
                this.CurrentRecord.Text = message.ToString();
                this.Backend.PublishRecord(this.CurrentRecord);
                this.CurrentRecord = null;
            }
        }
    }
}
