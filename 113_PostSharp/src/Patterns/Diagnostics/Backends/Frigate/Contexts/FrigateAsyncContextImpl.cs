/*
 * Keeps one async logical activity in the Frigate file as a chain of segment activities, one for
 * each run between suspension points. Open reserves the logical ActivityRecord and its
 * AsyncActivityExtensionRecord, then opens the first segment. Suspend may record a Waiting child
 * and a wait dependency, then closes the segment as InProgress. Resume opens a new segment, and
 * Close ends the current one as Succeeded. AddExtensionRecord numbers each segment and links it to
 * the one before, so Open must come before every other call.
 */
using System;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    /// <summary>
    /// LogicalActivity stays the same from Open onward, while Activity and wait dependencies always
    /// refer to whichever segment is open at the time.
    /// </summary>
    internal unsafe struct FrigateAsyncContextImpl : IFrigateLoggingContext
    {
        /// <summary>
        /// Provides the thread context, which is cast to FrigateThreadContext, and is handed to
        /// each new segment context.
        /// </summary>
        private readonly AsyncLoggingContext owner;
        /// <summary>
        /// Current segment. It is reset to default between Suspend and the next Resume, so during
        /// that gap Activity and SetWaitDependency reach a default-initialized segment context.
        /// </summary>
        private FrigateLoggingContextImpl segmentContextImpl;

        public ActivityModel LogicalActivity { get; private set; }
        
        /// <summary>
        /// Address of the extension that counts the segments; it is reserved once per logical
        /// activity in Open.
        /// </summary>
        private RecordAddress<AsyncActivityExtensionRecord> asyncActivityExtensionAddress;
        /// <summary>
        /// Pointer taken from that address and cached so that each new segment can read and bump
        /// SegmentCount directly.
        /// </summary>
        private AsyncActivityExtensionRecord* asyncActivityExtensionRecord;

        public FrigateAsyncContextImpl( AsyncLoggingContext owner )
        {
            this.owner = owner;
            this.segmentContextImpl = default;
            this.LogicalActivity = ActivityModel.Null;
            this.asyncActivityExtensionAddress = RecordAddress<AsyncActivityExtensionRecord>.Null;
            this.asyncActivityExtensionRecord = null;
        }
        
        /// <summary>
        /// Forwards the child to the current segment. When it also counts for the logical activity,
        /// the logical record's ChildrenCount is raised as well, which needs Open to have set
        /// LogicalActivity.
        /// </summary>
        public void AppendChild( ActivityModel address, bool addToLogicalContext )
        {
            this.segmentContextImpl.AppendChild( address, addToLogicalContext );

            if ( addToLogicalContext )
            {
                this.LogicalActivity.Value->ChildrenCount++;
            }
        }

        public void Open( ActivityKind logicalActivityKind, ActivityKind segmentActivityKind )
        {
            var threadContext = (FrigateThreadContext)this.owner.ThreadContext;
            
            var logicalActivityAddress = threadContext.ReserveRecord<ActivityRecord>();

            this.LogicalActivity = logicalActivityAddress.ToModel();
            var recordPointer = this.LogicalActivity.Value;

            recordPointer->ActivityKind = logicalActivityKind;
            recordPointer->Time = DateTime.UtcNow;
            
            // The extension is tied to the logical record's address, so each logical activity has
            // one segment counter.
            this.asyncActivityExtensionAddress = threadContext.ReserveExtension<ActivityRecord, AsyncActivityExtensionRecord>( this.LogicalActivity.Address );
            this.asyncActivityExtensionRecord = this.asyncActivityExtensionAddress.Value;

            // Passes addExtensionRecord as false because the next line links this first segment
            // itself, reusing the thread context it already holds.
            var newSegment = this.OpenSegment( segmentActivityKind, false, true );
            this.AddExtensionRecord( threadContext, newSegment );
        }

        /// <summary>
        /// Gives a segment its AsyncActivitySegmentExtensionRecord, which points back to the
        /// logical activity and holds the segment's index and its links to the previous and next
        /// segments.
        /// </summary>
        private void AddExtensionRecord( FrigateThreadContext threadContext, ActivityModel newSegment )
        {
            // Create a new extension.
            var newSegmentExtensionAddress =
                threadContext.ReserveExtension<ActivityRecord, AsyncActivitySegmentExtensionRecord>( newSegment.Address );

            var newSegmentExtension = newSegmentExtensionAddress.Value;
            newSegmentExtension->LogicalActivity = this.LogicalActivity.Address;
            // Index is the count before the increment, so the first segment gets 0, the second 1,
            // and so on.
            newSegmentExtension->Index = this.asyncActivityExtensionRecord->SegmentCount;
            this.asyncActivityExtensionRecord->SegmentCount++;
            
            // Get the previous segment and link it with the new one by back-links and forward-links.
            var firstChild = this.LogicalActivity.Value->FirstChild;

            // The first segment becomes both FirstChild and LastChild. Each later segment is
            // appended after the current LastChild.
            if ( firstChild.IsNull )
            {
                this.LogicalActivity.Value->FirstChild = this.LogicalActivity.Value->LastChild = newSegment.Address;
            }
            else
            {
                var lastChild = this.LogicalActivity.LastChild;
                // Assumes the last child is itself a segment that carries an async segment
                // extension, because its NextSegment is written through that extension.
                var lastSegmentExtensionAddress = lastChild.AsyncSegmentExtension.address;

                newSegmentExtension->PreviousSegment = lastChild.Address;
                lastSegmentExtensionAddress.Value->NextSegment = newSegment.Address;
                this.LogicalActivity.Value->LastChild = newSegment.Address;
            }
        }

        /// <summary>
        /// Ends the running segment at an await. A Waiting activity, stamped with the thread and
        /// left InProgress, can first be added as a child counted in the logical activity.
        /// </summary>
        public void Suspend( AsyncLoggingContext suspendedContext, bool emitWaitRecord )
        {
            if ( emitWaitRecord )
            {
                var threadContext = (FrigateThreadContext)this.owner.ThreadContext;
                
                // Create a wait activity.
                var pendingAddress = threadContext.ReserveRecord<ActivityRecord>();
                var pendingModel = pendingAddress.ToModel();
                var recordPointer = pendingModel.Value;

                recordPointer->ActivityKind = ActivityKind.Waiting;
                recordPointer->Time = DateTime.UtcNow;
                recordPointer->Thread = threadContext.Thread;
                recordPointer->Status = ActivityStatus.InProgress;

                this.AppendChild( pendingModel, true );
            }

            if ( suspendedContext is AsyncMethodLoggingContext asyncMethodLoggingContext )
            {
                // The suspended context is running an async method. Declare the dependency on this async method.
                if ( ( (object) asyncMethodLoggingContext.AwaitedTask ?? asyncMethodLoggingContext.AwaitedMethod ) is { } awaitedObject )
                {
                    this.SetWaitDependency( awaitedObject );
                }
            }

            // This must come last, because the child and the dependency above go to
            // segmentContextImpl, which is cleared here.
            this.CloseSegment( ActivityStatus.InProgress, false );
        }

        private void CloseSegment( ActivityStatus status, bool detectParallel )
        {
            this.segmentContextImpl.Close( status, detectParallel );
            this.segmentContextImpl = default;
        }

        /// <summary>
        /// Opens a segment that is not counted in the logical context but is numbered and linked
        /// through AddExtensionRecord.
        /// </summary>
        public void Resume( ActivityKind segmentActivityKind )
        {
            this.OpenSegment( segmentActivityKind, true, false );
        }

        /// <summary>
        /// Replaces segmentContextImpl with a new context for the owner and returns its activity so
        /// that callers can link it.
        /// </summary>
        private ActivityModel OpenSegment( ActivityKind segmentActivityKind, bool addExtensionRecord, bool addToLogicalContext )
        {
            this.segmentContextImpl = new FrigateLoggingContextImpl( this.owner );
            this.segmentContextImpl.Open( segmentActivityKind, addToLogicalContext );

            if ( addExtensionRecord )
            {
                this.AddExtensionRecord( (FrigateThreadContext) this.owner.ThreadContext, this.segmentContextImpl.Activity );
            }

            return this.segmentContextImpl.Activity;
        }

        /// <summary>
        /// Marks the final segment as Succeeded and enables parallel detection, unlike Suspend,
        /// which passes InProgress and false.
        /// </summary>
        public void Close()
        {
            this.CloseSegment( ActivityStatus.Succeeded, true );
        }

        public ActivityModel Activity => this.segmentContextImpl.Activity;
        
        public void SetWaitDependency( object o )
        {
            this.segmentContextImpl.SetWaitDependency( o );
        }
    }
}
