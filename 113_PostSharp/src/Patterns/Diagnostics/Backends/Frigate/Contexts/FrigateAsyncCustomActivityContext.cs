/*
 * Adapts an async custom activity to the Frigate backend: each lifecycle call runs the base
 * logging context first and then the matching step of FrigateAsyncContextImpl. Opening uses the
 * AsyncActivity kind with AsyncActivitySegment segments, Resume opens another segment, Suspend
 * emits a wait record before ending the segment, and Dispose closes the last segment. Activity,
 * LogicalActivity and indexing read from that struct.
 */
using System;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    internal class FrigateAsyncCustomActivityContext : AsyncCustomActivityLoggingContext, IFrigateLoggingContext, IFrigateCustomActivity
    {
        /// <summary>
        /// Kept as a mutable field, not readonly, because the struct changes itself on every call.
        /// A readonly field would let those changes fall on a defensive copy.
        /// </summary>
        FrigateAsyncContextImpl asyncContextImpl;

        /// <inheritdoc />
        public FrigateAsyncCustomActivityContext( LoggingBackend backend )
            : base( backend )
        {
            this.asyncContextImpl = new FrigateAsyncContextImpl( this );
        }

        /// <inheritdoc />
        public override void Open( LoggingTypeSource typeSource, in OpenActivityOptions options )
        {
            base.Open( typeSource, options );
            // Runs after base.Open, so the base state is set before the logical record is
            // reserved.
            this.asyncContextImpl.Open( ActivityKind.AsyncActivity, ActivityKind.AsyncActivitySegment );
        }

        /// <inheritdoc />
        public override void Resume()
        {
            base.Resume();
            this.asyncContextImpl.Resume( ActivityKind.AsyncActivitySegment );
        }

        /// <inheritdoc />
        public override void Suspend()
        {
            base.Suspend();
            // Passes itself as the suspended context and always asks for a Waiting record.
            this.asyncContextImpl.Suspend( this, true );
        }

        void IFrigateLoggingContext.AppendChild( ActivityModel address, bool addToLogicalContext )
        {
            this.asyncContextImpl.AppendChild( address, addToLogicalContext );
        }

        /// <inheritdoc />
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            // Called after base.Dispose, so the last segment is closed as Succeeded and parallel
            // detection runs on it.
            this.asyncContextImpl.Close();
        }

        ActivityModel IFrigateLoggingContext.Activity => this.asyncContextImpl.Activity;

        ActivityModel IFrigateLoggingContext.LogicalActivity => this.asyncContextImpl.LogicalActivity;

        /// <inheritdoc />
        public override CorrelationCookie CreateCorrelationCookie() => throw new NotSupportedException();

        /// <inheritdoc />
        public override void SetCorrelation( CorrelationCookie correlationCookie ) => throw new NotSupportedException();

        void IFrigateCustomActivity.AddToIndex( string indexName )
        {
            // Indexes the logical activity rather than the current segment, so the index entry
            // covers the whole async activity.
            this.asyncContextImpl.LogicalActivity.Page.Section.File.AppendToIndex( indexName, this.asyncContextImpl.LogicalActivity );
        }
    }
}
