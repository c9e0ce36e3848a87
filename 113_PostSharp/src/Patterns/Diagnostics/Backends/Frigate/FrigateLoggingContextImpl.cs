/*
 * Writes one activity record into the Frigate trace and keeps it linked into a tree. Open reserves
 * a Running record on the owner's thread context and appends it as a child of the owner's
 * activation context. AppendChild links later records under it as a doubly linked sibling list,
 * and Close writes a final status and clears the struct. SetWaitDependency turns an awaited object
 * (a Task, a TaskInfo or any other value) into a record reference kept in a wait-dependency
 * extension, and DetectParallel marks records whose sibling overlapped them.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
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
    struct FrigateLoggingContextImpl : IFrigateLoggingContext
    {
        /// <summary>
        /// Last appended child; a null address until the first AppendChild after Open, which is how
        /// AppendChild decides whether to set FirstChild.
        /// </summary>
        private ActivityAddress lastChild;

        /// <summary>
        /// Null address until Open and again after Close.
        /// </summary>
        public ActivityAddress Activity { get; private set; }

        // addToLogicalContext is true when the context is a logical context (i.e. sync or async method).
        public unsafe void Open(ActivityKind activityKind, bool addToLogicalContext)
        {
            // The activation context must be null or implement IFrigateLoggingContext; a non-null
            // context of any other type makes the cast throw.
            IFrigateLoggingContext parentImpl = (IFrigateLoggingContext) this.Owner.ActivationContext;
            FrigateThreadContext liveThreadRecord = (FrigateThreadContext) this.Owner.ThreadContext;
            this.Activity = liveThreadRecord.ReserveRecord<ActivityRecord>();
            this.ActivityRecord->ActivityKind = activityKind;
            this.ActivityRecord->Time = DateTime.UtcNow;
            this.ActivityRecord->Thread = liveThreadRecord.Thread;
            this.ActivityRecord->Status = ActivityStatus.Running;
            // With no parent, the record is a root and has no siblings.
            if (parentImpl != null)
                parentImpl.AppendChild( this.Activity, addToLogicalContext );
            // PreviousSibling was filled in by the parent's AppendChild just above, so this checks
            // the sibling opened immediately before this one.
            DetectParallel( this.Activity.PreviousSibling );
        }

        /// <summary>
        /// Marks node as HasParallelSibling only when it is Running or Completed; a null address or
        /// any other status leaves it unchanged. When node is an async segment, the mark is copied
        /// to its logical activity so that the whole async operation shows the overlap.
        /// </summary>
        public unsafe static void DetectParallel( ActivityAddress node )
        {
            if (!node.IsNull && ( node.ActivityRecord->Status == ActivityStatus.Completed ||
                                  node.ActivityRecord->Status == ActivityStatus.Running ) )
            {
                node.ActivityRecord->ExecutionMode = ActivityExecutionMode.HasParallelSibling;

                if (node.ActivityKind.IsAsyncContextSegment())
                {
                    node.LogicalActivity.ActivityRecord->ExecutionMode = ActivityExecutionMode.HasParallelSibling;
                }
            }
        }

        /// <summary>
        /// Context whose thread and activation contexts feed Open; null in default instances.
        /// </summary>
        public PostSharp.Patterns.Diagnostics.Contexts.LoggingContext Owner { get; }

        public unsafe ActivityRecord* ActivityRecord => this.Activity.ActivityRecord;


        /// <summary>
        /// Starts with no activity; Open must run before Close, AppendChild or SetWaitDependency,
        /// because they dereference ActivityRecord.
        /// </summary>
        public FrigateLoggingContextImpl( LoggingContext owner )
        {
            this.Owner = owner;
            this.lastChild = new ActivityAddress();
            this.Activity = new ActivityAddress();
        }

        /// <summary>
        /// Unavailable keeps whatever status is already written, such as Running from Open, and any
        /// other value overwrites it. The struct is then cleared so that a later Open starts a new
        /// child list.
        /// </summary>
        public unsafe void Close( ActivityStatus status, bool detectLastChildParallel = true )
        {
            if (status != ActivityStatus.Unavailable)
                ( *this.ActivityRecord ).Status = status;

            if (detectLastChildParallel)
            {
                // The last child is checked as well, since it may have had no later sibling to
                // check it when it opened.
                DetectParallel( this.Activity.LastChild );
            }

            this.lastChild = new ActivityAddress();
            this.Activity = new ActivityAddress();
        }

        /// <summary>
        /// Appends address at the end of the child list and sets its Parent. The first child sets
        /// both FirstChild and LastChild, and each later one links back to the old LastChild and
        /// forward from lastChild. Appending A, B and C gives FirstChild A, LastChild C,
        /// A.NextSibling B, B.PreviousSibling A and ChildrenCount 3.
        /// </summary>
        public unsafe void AppendChild( ActivityAddress address, bool addToLogicalContext )
        {
            var childRecord = address.ActivityRecord;

            if (this.lastChild.IsNull)
            {
                ( *this.ActivityRecord ).FirstChild = ( *this.ActivityRecord ).LastChild = address;
            }
            else
            {
                ( *childRecord ).PreviousSibling = ( *this.ActivityRecord ).LastChild;
                ( *this.lastChild.ActivityRecord ).NextSibling = ( *this.ActivityRecord ).LastChild = address;
            }

            ( *address.ActivityRecord ).Parent = this.Activity;
            this.lastChild = address;

            ( *this.ActivityRecord ).ChildrenCount++;
        }

        /// <summary>
        /// A plain context is its own logical activity.
        /// </summary>
        public ActivityAddress LogicalActivity => this.Activity;

        public unsafe void SetWaitDependency( object o )
        {
            // A null dependency is ignored, and one that resolves to a null reference adds no
            // extension record.
            if (o == null)
                return;

            FrigateThreadContext threadContext = (FrigateThreadContext) this.Owner.ThreadContext;
            var dependencyReference = this.ResolveWaitDependency( o, threadContext );

            if (!dependencyReference.IsNull)
            {
                var waitDependencyExtensionReference =
                    threadContext.ReserveExtension<ActivityRecord, WaitDependencyExtensionRecord>( this.Activity );
                var waitDependencyExtensionRecord =
                    (WaitDependencyExtensionRecord*) waitDependencyExtensionReference.Record;
                waitDependencyExtensionRecord->WaitDependency = dependencyReference;
            }
        }

        /// <summary>
        /// A Task resolves through its async method context or its TaskInfo, and a TaskInfo
        /// resolves by its kind. Any other object is written with the logging formatter for its
        /// runtime type and stored as a string record.
        /// </summary>
        private RecordReference ResolveWaitDependency( object o, FrigateThreadContext threadContext )
        {
            if (o is Task task)
            {
                return this.ResolveTask( task, threadContext );
            }
            else if (o is TaskInfo taskInfo)
            {
                return this.ResolveTaskInfo( taskInfo, threadContext );
            }
            else
            {
                var stringBuilder = threadContext.StringBuilderPool.GetInstance();
                FormatterRepository<LoggingFormattingRole>.Get( o.GetType() ).Write( stringBuilder, o );

                var name = stringBuilder.ToString();
                threadContext.StringBuilderPool.ReturnInstance( stringBuilder );

                return threadContext.GetString( name );
            }
        }

        private unsafe RecordReference ResolveTaskInfo( TaskInfo taskInfo, FrigateThreadContext threadContext )
        {
            // WaitAll and WaitAny become one variable-length record listing each task's reference,
            // Delay becomes the formatted method, Logging uses the context's correlation
            // extension, and any other kind gives a null reference.
            switch (taskInfo.Kind)
            {
                case TaskInfoKind.WaitAll:
                case TaskInfoKind.WaitAny:

                    // Size is the fixed part plus one RecordReference per task; three tasks
                    // reserve sizeof(WaitAnyRecord) + 3 * sizeof(RecordReference).
                    var taskListReference =
                        threadContext.ReserveRecord<WaitAnyRecord>( sizeof(WaitAnyRecord) +
                                                                    taskInfo.Tasks.Count * sizeof(RecordReference) );

                    // Both kinds share the WaitAnyRecord layout; only the record kind in the
                    // header tells WaitAll apart.
                    if (taskInfo.Kind == TaskInfoKind.WaitAll)
                    {
                        taskListReference.Header->RecordKind = RecordKind.WaitAllRecord;
                    }

                    var taskListRecord = (WaitAnyRecord*) taskListReference.Record;
                    taskListRecord->Count = taskInfo.Tasks.Count;

                    // The references start right after the fixed part of the record, and tasks
                    // that cannot be resolved are written as null references, so there are still
                    // Count entries.
                    var waitDependencies = (RecordReference*) ( taskListRecord + 1 );
                    foreach (var t in taskInfo.Tasks)
                    {
                        *waitDependencies++ = this.ResolveTask( t, threadContext );
                    }

                    return taskListReference;

                case TaskInfoKind.Delay:

                    var stringBuilder = threadContext.StringBuilderPool.GetInstance();
                    // The formatter is picked for MethodBase, so Delay is recorded by the method
                    // in the TaskInfo rather than by the task.
                    FormatterRepository<LoggingFormattingRole>.Get<MethodBase>().Write( stringBuilder, taskInfo.Method );

                    var name = stringBuilder.ToString();
                    threadContext.StringBuilderPool.ReturnInstance( stringBuilder );

                    return threadContext.GetString( name );

                case TaskInfoKind.Logging:

                    // The cast throws if the context does not implement ICorrelatedContext.
                    var correlatedContext = (ICorrelatedContext) taskInfo.Context;

                    return correlatedContext.ActivityCorrelationAddress;

                default:

                    return new RecordReference();
            }
        }


        private RecordReference ResolveTask( Task t, FrigateThreadContext threadContext )
        {
            // The cast throws if the backend returns an async context of another type.
            var taskContext = (FrigateAsyncMethodContext) Owner.Backend.GetAsyncContextOfTask( t );
            if (taskContext != null)
            {
                return taskContext.LogicalActivityReference;
            }
            else
            {
                // Look in the TaskInfoRegistry. This part remains to reflect compatibility with v3
                // but it should be removed because the compiler will generate TaskInfo for all supported scenarios.
                var taskInfo = TaskInfoRegistry.GetTaskInfo( t );

                if (taskInfo != null)
                {
                    return this.ResolveTaskInfo( taskInfo, threadContext );
                }
                else
                {
                    // Don't know this task.
                    return new RecordReference();
                }
            }
        }

    }
}
