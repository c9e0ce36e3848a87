/*
 * Records an async operation as one logical activity record plus a chain of segment activities,
 * one for each stretch of synchronous execution between awaits. Open reserves the logical record
 * and its async extension record, then opens the first segment. Suspend can log a completed wait
 * record, attaches the awaited task or method as a wait dependency, and closes the segment. Resume
 * opens the next segment, and Close ends the current one as Detached. The segment lives in a
 * FrigateLoggingContextImpl that is replaced after every close, so Activity follows the running
 * segment while LogicalActivity stays fixed for the whole operation.
 */
using System;
using System.Diagnostics;
using System.Threading;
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
    partial struct FrigateAsyncContextImpl : IFrigateLoggingContext
    {
        /// <summary>
        /// Logging context this implementation serves; each new segment is built with it, so its
        /// thread context supplies the records and its activation context becomes the segment's
        /// parent.
        /// </summary>
        private readonly AsyncLoggingContext owner;
        /// <summary>
        /// State of the running segment; after each close it is reset to a default instance, so
        /// between Suspend and Resume it holds no activity and no owner.
        /// </summary>
        private FrigateLoggingContextImpl segmentContextImpl;
        /// <summary>
        /// Address and raw pointer of the async extension record reserved on the logical activity
        /// by Open; both are null until then.
        /// </summary>
        private RecordAddress<AsyncActivityExtensionRecord> asyncActivityExtensionAddress;
        private unsafe AsyncActivityExtensionRecord* asyncActivityExtensionRecord;

        /// <summary>
        /// Record spanning every segment; null until Open sets it.
        /// </summary>
        public ActivityAddress LogicalActivity { get; private set; }

        public unsafe FrigateAsyncContextImpl( AsyncLoggingContext owner )
        {
            this.owner = owner;
            this.segmentContextImpl = new FrigateLoggingContextImpl();
            this.LogicalActivity = ActivityAddress.Null;
            this.asyncActivityExtensionAddress = RecordAddress<AsyncActivityExtensionRecord>.Null;
            this.asyncActivityExtensionRecord = null;
        }

        /// <summary>
        /// Open is expected to have run first, because the logical activity's record is
        /// dereferenced when addToLogicalContext is true.
        /// </summary>
        public unsafe void AppendChild( ActivityAddress address, bool addToLogicalContext )
        {
            this.segmentContextImpl.AppendChild( address, addToLogicalContext );

            // The child is linked only under the current segment, but it is also counted on the
            // logical record, so the logical ChildrenCount adds up children across all segments.
            if (addToLogicalContext)
            {
                (*this.LogicalActivity.ActivityRecord).ChildrenCount++;
            }
        }

        public unsafe void Open( ActivityKind logicalActivityKind, ActivityKind segmentActivityKind )
        {
            var liveThreadRecord = (FrigateThreadContext) owner.ThreadContext;

            // The logical record gets only a kind and a start time here, while thread and Running
            // status are written on each segment record by FrigateLoggingContextImpl.Open.
            this.LogicalActivity = liveThreadRecord.ReserveRecord<ActivityRecord>();
            var logicalActivityRecord = this.LogicalActivity.ActivityRecord;
            logicalActivityRecord->ActivityKind = logicalActivityKind;
            logicalActivityRecord->Time = DateTime.UtcNow;

            this.asyncActivityExtensionAddress =
                liveThreadRecord.ReserveExtension<ActivityRecord, AsyncActivityExtensionRecord>( this.LogicalActivity );
            this.asyncActivityExtensionRecord = (AsyncActivityExtensionRecord*) this.asyncActivityExtensionAddress.Record;

            // Create the first segment.
            var segment = this.OpenSegment( segmentActivityKind, false, true );
            // The first segment is opened with addToLogicalContext true and addExtensionRecord
            // false, so the extension record is added here, once the segment address is known.
            this.AddExtensionRecord( liveThreadRecord, segment );
        }

        // When this method is called, the current activity of the current thread is still the parent activity.
        // However, we need to record one asyncActivityWait
        public unsafe void Suspend( AsyncLoggingContext suspendedContext, bool emitWaitRecord )
        {
            // The wait record is created already Completed and is appended with
            // addToLogicalContext true, so it is counted on the logical activity as well as the
            // segment.
            if (emitWaitRecord)
            {
                // Create the wait activity and append it to the current one.
                var liveThreadRecord = (FrigateThreadContext) owner.ThreadContext;
                var waitAddress = liveThreadRecord.ReserveRecord<ActivityRecord>();
                var waitRecord = waitAddress.ActivityRecord;
                waitRecord->ActivityKind = ActivityKind.LogicalThreadWait;
                waitRecord->Time = DateTime.UtcNow;
                waitRecord->Thread = liveThreadRecord.Thread;
                waitRecord->Status = ActivityStatus.Completed;
                this.AppendChild( waitAddress, true );
            }

            // Set dependencies.
            if (suspendedContext is AsyncMethodLoggingContext methodSuspendedContext)
            {
                // An awaited task takes precedence; the awaited method is used only when no task
                // is set.
                var dependency = methodSuspendedContext.AwaitedTask ?? (object) methodSuspendedContext.AwaitedMethod;

                if (dependency != null)
                {
                    this.SetWaitDependency(dependency);
                }
            }

            // The segment is marked Completed without checking its last child for parallel
            // siblings, and is then replaced, so Activity reads as a null address until Resume.
            this.CloseSegment( ActivityStatus.Completed, false );

        }

        private void CloseSegment( ActivityStatus status, bool detectParallel )
        {
            this.segmentContextImpl.Close( status, detectParallel );
            // The default instance also drops the owner, which is why OpenSegment must always
            // build a new one with the owner.
            this.segmentContextImpl = new FrigateLoggingContextImpl();
        }

        public void Resume( ActivityKind segmentActivityKind )
        {
            // Later segments pass addToLogicalContext false, so a parent async context increments
            // its logical ChildrenCount only for the first segment: a method that awaits twice has
            // three segments but adds one to that count.
            this.OpenSegment( segmentActivityKind, true, false );
        }

        private ActivityAddress OpenSegment( ActivityKind segmentActivityKind, bool addExtensionRecord,
                                             bool addToLogicalContext )
        {
            // A fresh instance is needed because CloseSegment left one without an owner.
            this.segmentContextImpl = new FrigateLoggingContextImpl( this.owner );
            this.segmentContextImpl.Open( segmentActivityKind, addToLogicalContext );
            if (addExtensionRecord)
            {
                this.AddExtensionRecord( (FrigateThreadContext)owner.ThreadContext, this.segmentContextImpl.Activity );
            }

            return this.segmentContextImpl.Activity;
        }

        public void Close()
        {
            // Only the current segment is closed, as Detached, with its last child checked for
            // parallel siblings; the logical record's status is not touched.
            CloseSegment( ActivityStatus.Detached, true );
        }

        /// <summary>
        /// Current segment's activity, or a null address between Suspend and Resume.
        /// </summary>
        public ActivityAddress Activity => this.segmentContextImpl.Activity;
        /// <summary>
        /// Wait dependencies are attached to the current segment's record, not to the logical one.
        /// </summary>
        public void SetWaitDependency( object o ) => this.segmentContextImpl.SetWaitDependency( o );
    }

    
}
