/*
 * Logs an iterator as a series of Iterator activity records, one per segment of execution. Open
 * and Resume each reserve a new record and append it to whichever context is active at that
 * moment. Suspend closes the segment as Suspended and Dispose closes it as Completed. Correlation
 * is not supported.
 */
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    internal class FrigateIteratorContext : IteratorLoggingContext, IFrigateLoggingContext
    {
        private FrigateLoggingContextImpl contextImpl;

        public FrigateIteratorContext( LoggingBackend backend ) : base( backend )
        {
            this.contextImpl = new FrigateLoggingContextImpl( this );
        }

        public override void Open( IEnumerator iterator, ref LogMemberInfo memberInfo )
        {
            base.Open( iterator, ref memberInfo );
            this.contextImpl.Open( ActivityKind.Iterator, true );
        }

        public override void Resume()
        {
            base.Resume();
            // Resume does not reopen the earlier record. It opens a fresh one, because Close
            // cleared the impl's activity.
            this.contextImpl.Open( ActivityKind.Iterator, true );
        }

        public override void Suspend()
        {
            base.Suspend();
            // Suspended, unlike Completed, counts as still pending for DetectParallel when a
            // sibling starts or the parent closes.
            this.contextImpl.Close( ActivityStatus.Suspended );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            this.contextImpl.Close( ActivityStatus.Completed );
        }

        void IFrigateLoggingContext.AppendChild( ActivityModel address, bool addToLogicalContext )
        {
            this.contextImpl.AppendChild( address, addToLogicalContext );
        }

        public override void SetCorrelation( CorrelationCookie correlationCookie )
        {
            throw new NotSupportedException();
        }

        ActivityModel IFrigateLoggingContext.Activity => this.contextImpl.Activity;

        ActivityModel IFrigateLoggingContext.LogicalActivity => this.contextImpl.LogicalActivity;
    }
}
