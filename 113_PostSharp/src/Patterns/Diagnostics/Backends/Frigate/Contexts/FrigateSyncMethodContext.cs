/*
 * Logs a synchronous method call as a Method activity. Open appends a new record under the active
 * parent, records logged during the call link beneath it through AppendChild, and Dispose closes
 * it as Completed, flagging a last child still pending as Parallel. Correlation is not supported.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.RecordBuilders.Messages;
using PostSharp.Patterns.Formatters;
using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    internal class FrigateSyncMethodContext : SyncMethodLoggingContext, IFrigateLoggingContext
    {
        private FrigateLoggingContextImpl contextImpl;

        public FrigateSyncMethodContext( FrigateThreadContext threadContext ) : base( threadContext )
        {
            // Built once. Each Open reserves a fresh activity record.
            this.contextImpl = new FrigateLoggingContextImpl( this );
        }

        public override void Open( ref LogMemberInfo memberInfo )
        {
            base.Open( ref memberInfo );
            this.contextImpl.Open( ActivityKind.Method, true );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            // The base context is disposed first, and then the record is closed with its final
            // status.
            this.contextImpl.Close( ActivityStatus.Completed );
        }

        void IFrigateLoggingContext.AppendChild( ActivityModel address, bool addToLogicalContext )
        {
            this.contextImpl.AppendChild( address, addToLogicalContext );
        }

        ActivityModel IFrigateLoggingContext.Activity => this.contextImpl.Activity;

        ActivityModel IFrigateLoggingContext.LogicalActivity => this.contextImpl.LogicalActivity;

        public override CorrelationCookie CreateCorrelationCookie()
        {
            throw new NotSupportedException();
        }

        public override void SetCorrelation( CorrelationCookie correlationCookie )
        {
            throw new NotSupportedException();
        }
    }
}
