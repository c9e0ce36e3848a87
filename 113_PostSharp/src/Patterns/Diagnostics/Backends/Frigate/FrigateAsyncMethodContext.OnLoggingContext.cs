/*
 * Records an async method in the Frigate file as one logical activity split into segments. Open
 * starts the first segment, each Suspend writes a suspension record, and each Resume opens a new
 * segment, all through the shared logical-context helper. The most recent segment is kept in
 * lastSegment, so Dispose can close the logical context and then run parallelism detection on that
 * segment's last child.
 */
using System;
using PostSharp.Frigate.FileFormat;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal partial class FrigateAsyncMethodContext : AsyncMethodLoggingContext, ILogicalContext
    {
        public FrigateAsyncMethodContext(
            LoggingBackend backend, System.Threading.Tasks.Task task, ref LogMemberInfo memberInfo)
            : base( backend, task, ref memberInfo )
        {
            this.logicalContextImpl = new FrigateAsyncLogicalContextImpl( this );
        }

        public override void Open()
        {
            base.Open();

            // FirstSegment is the kind used for the opening segment and Segment the kind for later
            // ones. The returned segment is the one Dispose will later inspect.
            this.lastSegment = this.logicalContextImpl.Open( ActivityKind.FirstSegment, ActivityKind.Segment );
            this.LogicalActivityReference = (RecordReference<ActivityRecord>) this.LogicalActivity;
        }

        public override unsafe void Suspend()
        {
            base.Suspend();
            var threadContext = (FrigateThreadContext) this.ThreadContext;

            // We need to generate a suspension record.
            var record = (ActivityAddress) threadContext.ReserveRecord<ActivityRecord>( 0 );
            ActivityRecord* data = record.Activity;
            data->ActivityKind = ActivityKind.Suspension;
            data->Time = DateTime.UtcNow;
            // Links the suspension to the thread segment the method was running in when it
            // awaited.
            data->ThreadSegment = (RecordReference<ThreadSegmentRecord>) threadContext.CurrentThreadSegment;
            data->Status = ActivityStatus.Suspended;

            // This record is a child of the logical task.
            data->Parent = (RecordReference<ActivityRecord>) this.logicalContextImpl.Activity;
            this.logicalContextImpl.AppendChild( record );
            // The awaited task is preferred; when AwaitedTask is null, the awaited method is
            // recorded as the dependency instead.
            this.logicalContextImpl.SetWaitDependency( (object) this.AwaitedTask ?? this.AwaitedMethod );

            this.logicalContextImpl.Suspend();
        }

        public override void Resume()
        {
            base.Resume();
            this.lastSegment = this.logicalContextImpl.Resume( ActivityKind.Segment );
        }

        public override void Dispose()
        {
            base.Dispose();

            this.logicalContextImpl.Close();

            // lastSegment comes from Open or the latest Resume, so only the last child of the
            // final segment is checked.
            FrigateLogicalContextImpl.DetectParallel( this.lastSegment.LastChild );
        }

        void ILogicalContext.AppendChild( ActivityAddress address )
        {
            this.logicalContextImpl.AppendChild( address );
        }

        ActivityAddress ILogicalContext.Activity
        {
            get { return this.logicalContextImpl.Activity; }
        }

        public ActivityAddress LogicalActivity
        {
            get { return this.logicalContextImpl.LogicalActivity; }
        }
    }
}
