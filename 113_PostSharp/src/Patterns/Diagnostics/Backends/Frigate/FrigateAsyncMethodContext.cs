/*
 * Frigate backend context for an async method. After the base logic, each hook drives a
 * FrigateAsyncContextImpl with the AsyncMethod kind for the logical record and AsyncMethodSegment
 * for segments. The logical activity is published as LogicalActivityReference, which
 * FrigateLoggingContextImpl.ResolveTask reads when another context awaits this method's task and
 * records it as a wait dependency. Correlation is not supported.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Structure;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.Sinks;
using PostSharp.Patterns.Diagnostics.ThreadingInstrumentation;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    class FrigateAsyncMethodContext : AsyncMethodLoggingContext, IFrigateLoggingContext
    {
        public FrigateAsyncMethodContext( LoggingBackend backend ) : base( backend )
        {
        }

        /// <summary>
        /// Set in Open and read by other contexts that await this method's task; it is kept after
        /// Dispose resets asyncContextImpl.
        /// </summary>
        public RecordReference<ActivityRecord> LogicalActivityReference { get; private set; }

        /// <summary>
        /// Mutable struct held in a field so its segment state persists between hooks.
        /// </summary>
        FrigateAsyncContextImpl asyncContextImpl;

        public override void Open( Task task, ref LogMemberInfo memberInfo )
        {
            base.Open( task, ref memberInfo);

            // A new instance on every Open, because Dispose leaves a default one behind without an
            // owner.
            this.asyncContextImpl = new FrigateAsyncContextImpl(this);
            this.asyncContextImpl.Open( ActivityKind.AsyncMethod, ActivityKind.AsyncMethodSegment );
            this.LogicalActivityReference = this.asyncContextImpl.LogicalActivity;
        }

        protected override void OnResume( AsyncLoggingContext resumedContext )
        {
            base.OnResume( resumedContext );
            this.asyncContextImpl.Resume( ActivityKind.AsyncMethodSegment );
        }

        protected override void OnSuspend( AsyncLoggingContext suspendedContext )
        {
            base.OnSuspend( suspendedContext );
            // Every suspension emits a wait record and records what is being awaited.
            this.asyncContextImpl.Suspend( suspendedContext, true );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            asyncContextImpl.Close();
            // Replacing the struct with a default one drops the owner and every record address it
            // held.
            this.asyncContextImpl = new FrigateAsyncContextImpl();
        }


        void IFrigateLoggingContext.AppendChild( ActivityAddress address, bool addToLogicalContext )
        {
            this.asyncContextImpl.AppendChild( address, addToLogicalContext );
        }

        ActivityAddress IFrigateLoggingContext.Activity => this.asyncContextImpl.Activity;

        ActivityAddress IFrigateLoggingContext.LogicalActivity => this.asyncContextImpl.LogicalActivity;


        public override CorrelationCookie CreateCorrelationCookie()
        {
            // Correlation is not implemented for async method contexts, so both correlation
            // members throw.
            throw new NotSupportedException();
        }

        public override void SetCorrelation( CorrelationCookie correlationCookie )
        {
            throw new NotSupportedException();
        }
    }
}
