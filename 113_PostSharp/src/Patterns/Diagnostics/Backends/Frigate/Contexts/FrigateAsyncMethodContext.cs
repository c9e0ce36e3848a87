/*
 * Writes an async method's activity records by passing each lifecycle step of the base context to
 * a FrigateAsyncContextImpl. Open builds the impl and captures its logical activity, Resume starts
 * a MethodContinuation segment, Suspend ends a segment and writes a wait record, and Dispose
 * closes and drops the impl. FrigateLoggingContextImpl.ResolveTask finds this context for a waited
 * task and uses its LogicalActivityReference. Correlation cookies are not supported.
 */
using PostSharp.Aspects;
using PostSharp.Collections;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Threading;
using System;
using System.Diagnostics;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    internal class FrigateAsyncMethodContext : AsyncMethodLoggingContext, IFrigateLoggingContext
    {
        private FrigateAsyncContextImpl asyncContextImpl;

        public FrigateAsyncMethodContext( LoggingBackend backend ) : base( backend )
        {
        }

        public override void Open( AsyncCallId asyncCallId, ref LogMemberInfo memberInfo )
        {
            base.Open( asyncCallId, ref memberInfo );

            // The impl is built in Open, not in the constructor, so Resume, Suspend, Dispose and
            // AppendChild all need Open to have run first.
            this.asyncContextImpl = new FrigateAsyncContextImpl( this );
            this.asyncContextImpl.Open( ActivityKind.AsyncMethod, ActivityKind.MethodContinuation );
            // Kept as a typed reference so a waiter can point at this method's logical activity
            // without going through the impl.
            this.LogicalActivityReference = (RecordReference<ActivityRecord>) this.asyncContextImpl.LogicalActivity.Address;
        }


        public override void Resume()
        {
            base.Resume();
            this.asyncContextImpl.Resume( ActivityKind.MethodContinuation );
        }

        public override void Suspend()
        {
            base.Suspend();

            this.asyncContextImpl.Suspend( this, emitWaitRecord: true );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            this.asyncContextImpl.Close();
            // Cleared after Close so the context keeps no link to the closed activity until it is
            // opened again.
            this.asyncContextImpl = default;
        }

        void IFrigateLoggingContext.AppendChild( ActivityModel address, bool addToLogicalContext )
        {
            this.asyncContextImpl.AppendChild( address, addToLogicalContext );
        }

        ActivityModel IFrigateLoggingContext.Activity => this.asyncContextImpl.Activity;

        ActivityModel IFrigateLoggingContext.LogicalActivity => this.asyncContextImpl.LogicalActivity;

        /// <summary>
        /// Set only in Open. It is returned as the wait dependency when another context waits on a
        /// task owned by this one.
        /// </summary>
        public RecordReference<ActivityRecord> LogicalActivityReference { get; private set; }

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
