/*
 * Frigate backend context for an asynchronous custom activity. Each lifecycle hook runs the base
 * logic first, then drives a FrigateAsyncContextImpl, using the AsyncCustom kind for the logical
 * record and AsyncCustomSegment for each segment. Children appended through IFrigateLoggingContext
 * go to the current segment, and the logical activity can be added to a named index in its file;
 * correlation is not supported.
 */
using System;
using System.Diagnostics;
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
    class FrigateAsyncCustomActivityContext : AsyncCustomActivityLoggingContext, IFrigateLoggingContext, IFrigateCustomActivity
    {
        /// <summary>
        /// Mutable struct kept in a field so that every call updates the same state; copying it
        /// into a local would lose changes made by Open, Suspend or Resume.
        /// </summary>
        private FrigateAsyncContextImpl asyncContextImpl;

        public FrigateAsyncCustomActivityContext( LoggingBackend backend )
            : base( backend )
        {
            // Built once here; Open on it has to happen before any suspend, resume or dispose.
            asyncContextImpl = new FrigateAsyncContextImpl( this );
        }

        public override void Open( LoggingTypeSource typeSource, LogActivityOptions options )
        {
            base.Open( typeSource, options );
            // The logical record takes the AsyncCustom kind, and every segment, including the
            // first, takes AsyncCustomSegment.
            this.asyncContextImpl.Open( ActivityKind.AsyncCustom, ActivityKind.AsyncCustomSegment );
        }


        protected override void OnResume( AsyncLoggingContext resumedContext )
        {
            base.OnResume( resumedContext );
            this.asyncContextImpl.Resume( ActivityKind.AsyncCustomSegment );
        }

        protected override void OnSuspend( AsyncLoggingContext suspendedContext )
        {
            base.OnSuspend( suspendedContext );
            // Every suspension emits a wait record before the segment is closed.
            this.asyncContextImpl.Suspend( suspendedContext, true );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            // Closes the current segment as Detached; the logical activity's status is left as it
            // is.
            asyncContextImpl.Close();
        }

        void IFrigateLoggingContext.AppendChild( ActivityAddress address, bool addToLogicalContext )
        {
            this.asyncContextImpl.AppendChild( address, addToLogicalContext );
        }

        ActivityAddress IFrigateLoggingContext.Activity => this.asyncContextImpl.Activity;

        ActivityAddress IFrigateLoggingContext.LogicalActivity => this.asyncContextImpl.LogicalActivity;

        public override CorrelationCookie CreateCorrelationCookie()
        {
            // Correlation is not implemented for this context, so both correlation members throw.
            throw new NotSupportedException();
        }

        public override void SetCorrelation( CorrelationCookie correlationCookie )
        {
            throw new NotSupportedException();
        }

        void IFrigateCustomActivity.AddToIndex( string indexName )
        {
            // The logical activity, not the current segment, is what gets indexed, so the index
            // entry covers the whole operation.
            this.asyncContextImpl.LogicalActivity.Page.Section.File.AppendToIndex( indexName, this.asyncContextImpl.LogicalActivity );
        }
    }

    
}
