/*
 * Logs an ephemeral context as an Ephemeral activity linked under its parent, using
 * FrigateLoggingContextImpl to create and close the record. Nothing can be nested beneath it,
 * because AppendChild throws, and the correlation methods throw too.
 */
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    internal class FrigateEphemeralContext : EphemeralLoggingContext, IFrigateLoggingContext
    {
        private FrigateLoggingContextImpl contextImpl;

        public FrigateEphemeralContext( LoggingBackend backend, ThreadLoggingContext threadContext ) : base( backend, threadContext )
        {
            // Built once per instance. Each Open reserves a new record, and Close clears the
            // activity again.
            this.contextImpl = new FrigateLoggingContextImpl( this );
        }

        public override void Open( LoggingContext parent, LoggingTypeSource typeSource )
        {
            base.Open( parent, typeSource );
            // The true flag is passed to the parent's AppendChild when the new record is linked.
            this.contextImpl.Open( ActivityKind.Ephemeral, true );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            // Unset keeps the InProgress status written by Open. Close still checks the last child
            // for parallel execution and then clears the activity.
            this.contextImpl.Close( ActivityStatus.Unset );
        }

        void IFrigateLoggingContext.AppendChild( ActivityModel address, bool addToLogicalContext )
        {
            throw new NotSupportedException();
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
