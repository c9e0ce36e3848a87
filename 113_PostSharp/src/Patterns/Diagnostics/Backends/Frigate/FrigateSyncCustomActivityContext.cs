/*
 * Frigate backend context for a synchronous custom activity, recording one Custom activity under
 * the activation context from Open until Dispose closes it as Detached. It also supports
 * correlation: CreateCorrelationCookie reserves a correlation extension on this activity with this
 * activity as parent, and a context later given the cookie calls SetCorrelation to write itself in
 * as the child. The activity can also be added to a named index and given a wait dependency.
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
    class FrigateSyncCustomActivityContext : SyncCustomActivityLoggingContext, IFrigateLoggingContext, ICorrelatedContext, IFrigateCustomActivity
    {
        /// <summary>
        /// Mutable struct kept in a field so Open and Close act on the same state.
        /// </summary>
        private FrigateLoggingContextImpl contextImpl;

        /// <summary>
        /// Null until CreateCorrelationCookie runs. ResolveTaskInfo also reads it for Logging
        /// tasks, and while it is set the context is kept out of the pool.
        /// </summary>
        public RecordAddress<ActivityCorrelationExtensionRecord> ActivityCorrelationAddress { get; private set; }

        public FrigateSyncCustomActivityContext( ThreadLoggingContext threadContext ) : base( threadContext )
        {
            this.contextImpl = new FrigateLoggingContextImpl(this);
        }

        public override void Open(LoggingTypeSource source, LogActivityOptions options)
        {
            base.Open( source, options );
            // Custom kind, opened with addToLogicalContext true so that an async parent counts it
            // on its logical record.
            this.contextImpl.Open( ActivityKind.Custom, true );
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            this.contextImpl.Close( ActivityStatus.Detached, true );
        }

        void IFrigateLoggingContext.AppendChild( ActivityAddress address, bool addToLogicalContext )
        {
            this.contextImpl.AppendChild( address, addToLogicalContext );
        }

        ActivityAddress IFrigateLoggingContext.Activity => this.contextImpl.Activity;
        ActivityAddress IFrigateLoggingContext.LogicalActivity => this.contextImpl.LogicalActivity;

        public override void SetWaitDependency( object waited )
        {
            // The dependency is attached to this context's single activity.
            this.contextImpl.SetWaitDependency( waited );
        }

        public override unsafe void SetCorrelation(CorrelationCookie correlationCookie)
        {
            // The cookie's parent context must implement ICorrelatedContext and must already have
            // created its extension. Its child field then points to this activity, and its status
            // becomes Set.
            var correlationData = ((ICorrelatedContext) correlationCookie.ParentContext).ActivityCorrelationAddress;
            var correlationRecord = (ActivityCorrelationExtensionRecord*) correlationData.Record;
            correlationRecord->Status = ActivityCorrelationStatus.Set;
            correlationRecord->Child = this.contextImpl.Activity;
        }

        public override unsafe CorrelationCookie CreateCorrelationCookie()
        {
            // Only one cookie per context: a second call throws InvalidOperationException.
            if (!this.ActivityCorrelationAddress.IsNull)
                throw new InvalidOperationException();

            var threadContext = (FrigateThreadContext) this.ThreadContext;
            this.ActivityCorrelationAddress =
                threadContext.ReserveExtension<ActivityRecord, ActivityCorrelationExtensionRecord>(
                    this.contextImpl.Activity );
            var correlationRecord = (ActivityCorrelationExtensionRecord*) this.ActivityCorrelationAddress.Record;
            // Only the parent is written now; the child and the Set status come from
            // SetCorrelation.
            correlationRecord->Parent = this.contextImpl.Activity;

            return new CorrelationCookie( this );
        }

        protected override void ReturnToPool()
        {
            // A context that has created a correlation cookie skips base.ReturnToPool, so the
            // instance a cookie refers to is not handed out again.
            if (this.ActivityCorrelationAddress.IsNull)
                base.ReturnToPool();
        }

        void IFrigateCustomActivity.AddToIndex( string indexName )
        {
            // The indexed address is this context's single activity.
            this.contextImpl.Activity.Page.Section.File.AppendToIndex( indexName, this.contextImpl.Activity );
        }
    }

    
}
