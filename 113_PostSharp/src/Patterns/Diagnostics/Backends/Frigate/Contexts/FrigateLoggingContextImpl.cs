/*
 * Builds the tree of activity records for the Frigate contexts. Open reserves an ActivityRecord on
 * the owner thread's page, fills in its kind, time, thread and InProgress status, and links it
 * under the activation context's activity. AppendChild keeps the parent's first/last child,
 * sibling links and child count. Close writes the final status and resets the state.
 * SetWaitDependency turns whatever the activity waits on (a task, a WhenAll/WhenAny group, a
 * method or any other object) into a record reference stored in a wait-dependency extension. As a
 * struct held in a field of its owner, it must be changed in place: a copy would lose the Activity
 * and lastChild updates.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.ThreadingInstrumentation;
using PostSharp.Patterns.Formatters;
using System;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts
{
    internal struct FrigateLoggingContextImpl : IFrigateLoggingContext
    {
        /// <summary>
        /// The tail of the child list, used to set its NextSibling when the next child arrives.
        /// Reset by Close.
        /// </summary>
        private ActivityModel lastChild;

        /// <summary>
        /// Dereferenced by Open, Close and AppendChild, so those need an opened activity.
        /// </summary>
        public unsafe ActivityRecord* ActivityRecord => this.Activity.Value;

        public LoggingContext Owner { get; }

        public FrigateLoggingContextImpl( LoggingContext owner )
        {
            this.Owner = owner;
            this.lastChild = default;
            this.Activity = default;
        }

        public unsafe void Open( ActivityKind activityKind, bool addToLogicalContext )
        {
            // The activation context acts as the parent. A null parent skips linking below.
            IFrigateLoggingContext parentContext = (IFrigateLoggingContext) this.Owner.ActivationContext;
            FrigateThreadContext threadContext = (FrigateThreadContext) this.Owner.ThreadContext;

            // Goes through the thread context, which moves to a new page if the current one is
            // full.
            this.Activity = threadContext.ReserveRecord<ActivityRecord>().ToModel();

            (*this.ActivityRecord).ActivityKind = activityKind;
            (*this.ActivityRecord).Time = DateTime.UtcNow;
            (*this.ActivityRecord).Thread = threadContext.Thread;
            (*this.ActivityRecord).Status = ActivityStatus.InProgress;

            parentContext?.AppendChild( this.Activity, addToLogicalContext );
            // Once linked, the previous sibling is checked. If it is still InProgress or Suspended
            // while this one starts, it is marked Parallel.
            DetectParallel( this.Activity.PreviousSibling );
        }

        /// <summary>
        /// Marks a still-pending node as Parallel. If the node is a segment of an async context,
        /// its logical activity is marked too. Example: a caller starts call B while sibling call A
        /// is Suspended, so A (and A's logical activity, if A is an async segment) becomes
        /// Parallel.
        /// </summary>
        public static unsafe void DetectParallel( ActivityModel node )
        {
            if ( !node.IsNull &&
                 ( (*node.Value).Status == ActivityStatus.Suspended || (*node.Value).Status == ActivityStatus.InProgress ) )
            {
                (*node.Value).ExecutionMode = ActivityExecutionMode.Parallel;
                if ( node.ActivityKind.IsAsyncContextSegment() )
                {
                    (*node.LogicalActivity.Value).ExecutionMode = ActivityExecutionMode.Parallel;
                }
            }
        }

        public unsafe void Close( ActivityStatus status, bool detectLastChildParallel = true )
        {
            // Unset leaves the status unchanged, as the ephemeral context does on close.
            if ( status != ActivityStatus.Unset )
            {
                (*this.ActivityRecord).Status = status;
            }

            if ( detectLastChildParallel )
            {
                // A last child still pending when its parent closes has outlived the parent, so it
                // is flagged Parallel.
                DetectParallel( this.Activity.LastChild );
            }

            // Resetting lets the same struct be opened again, which the iterator's Resume relies
            // on.
            this.lastChild = default;
            this.Activity = default;
        }


        public unsafe void AppendChild( ActivityModel child, bool addToLogicalContext )
        {
            ActivityRecord* childRecord = child.Value;

            // First child: it becomes both FirstChild and LastChild. Otherwise it is chained after
            // the old tail. Example: appending A then B gives B.PreviousSibling = A, A.NextSibling
            // = B, LastChild = B and ChildrenCount = 2.
            if ( this.lastChild.IsNull )
            {
                (*this.ActivityRecord).FirstChild = (*this.ActivityRecord).LastChild = child.Address;
            }
            else
            {
                (*childRecord).PreviousSibling = (*this.ActivityRecord).LastChild;
                (*this.lastChild.Value).NextSibling = (*this.ActivityRecord).LastChild = child.Address;
            }

            (*child.Value).Parent = this.Activity.Address;

            // Updated after linking, because the else branch above reads the previous tail through
            // this field.
            this.lastChild = child;
            (*this.ActivityRecord).ChildrenCount++;
        }

        public ActivityModel Activity { get; private set; }

        /// <summary>
        /// A synchronous context is its own logical activity, unlike an async context.
        /// </summary>
        public ActivityModel LogicalActivity => this.Activity;


        public unsafe void SetWaitDependency( object o )
        {
            // Null means there is no dependency, so no extension is written.
            if ( o == null )
            {
                return;
            }

            FrigateThreadContext threadContext = (FrigateThreadContext) this.Owner.ThreadContext;

            RecordReference waitDependency = this.ResolveWaitDependency( o, threadContext );

            // A default reference means the object could not be resolved, and nothing is recorded.
            if ( !waitDependency.IsNull )
            {
                // The extension is attached to the current activity, not to its parent.
                RecordAddress<WaitDependencyExtensionRecord> waitDependencyExtension =
                    threadContext.ReserveExtension<ActivityRecord, WaitDependencyExtensionRecord>( this.Activity.Address );
                (*waitDependencyExtension.Value).WaitDependency = waitDependency;
            }
        }

        /// <summary>
        /// Tasks and TaskInfos resolve to records. Any other object is stored as its formatted
        /// text.
        /// </summary>
        private RecordReference ResolveWaitDependency( object o, FrigateThreadContext threadContext )
        {
            if ( o is Task task )
            {
                return this.ResolveTask( task, threadContext );
            }
            else if ( o is TaskInfo taskInfo )
            {
                return this.ResolveTaskInfo( taskInfo, threadContext );
            }
            else
            {
                // The pooled builder is returned before WriteString, so the string is written from
                // a copy.
                UnsafeStringBuilder stringBuilder = threadContext.StringBuilderPool.GetInstance();
                FormatterRepository<LoggingFormattingRole>.Get( o.GetType() ).Write( stringBuilder, o );
                string str = stringBuilder.ToString();
                threadContext.StringBuilderPool.ReturnInstance( stringBuilder );
                return threadContext.WriteString( str );
            }
        }

        private unsafe RecordReference ResolveTaskInfo( TaskInfo taskInfo, FrigateThreadContext threadContext )
        {
            switch ( taskInfo.Kind )
            {
                case TaskInfoKind.WhenAll:
                case TaskInfoKind.WhenAny:
                    {
                        // Variable-length record: the struct is followed by one RecordReference
                        // per task. For 3 tasks that is sizeof(WaitAllRecord) + 3 *
                        // sizeof(RecordReference) bytes.
                        var record = threadContext.ReserveRecord<WaitAllRecord>(
                            sizeof( WaitAllRecord ) + taskInfo.Tasks.Count * sizeof( RecordReference ) );

                        (*record.Header).RecordSubkind = taskInfo.Kind == TaskInfoKind.WhenAll
                            ? (byte) WaitAllOperator.WaitAll
                            : (byte) WaitAllOperator.WaitAny;

                        WaitAllRecord* recordValue = record.Value;
                        (*recordValue).Count = taskInfo.Tasks.Count;
                        // The reference array starts right after the fixed struct.
                        RecordReference* recordReferences = (RecordReference*) (recordValue + 1);

                        var i = 0;

                        // Each task is resolved recursively. A task that cannot be resolved leaves
                        // a default reference in its slot.
                        foreach ( var task in taskInfo.Tasks )
                        {
                            recordReferences[i] = this.ResolveTask( task, threadContext );
                            i++;
                        }

                        return record;
                    }

                case TaskInfoKind.Method:
                    UnsafeStringBuilder stringBuilder = threadContext.StringBuilderPool.GetInstance();
                    FormatterRepository<LoggingFormattingRole>.Get<System.Reflection.MethodBase>().Write(
                        stringBuilder,
                        taskInfo.Method );
                    string str = stringBuilder.ToString();
                    threadContext.StringBuilderPool.ReturnInstance( stringBuilder );
                    return threadContext.WriteString( str );

                case TaskInfoKind.CorrelatedContext:
                    // The correlation extension created by that context's CreateCorrelationCookie.
                    return ( (ICorrelatedContext) taskInfo.Context ).ActivityCorrelationAddress;

                default:
                    // Other kinds resolve to nothing, so no wait dependency is written.
                    return default;
            }
        }

        private RecordReference ResolveTask( Task t, FrigateThreadContext threadContext )
        {
            // A task owned by a Frigate async method resolves to that method's logical activity.
            FrigateAsyncMethodContext frigateAsyncMethodContext = (FrigateAsyncMethodContext) this.Owner.Backend.GetAsyncContextOfTask( t );

            if ( frigateAsyncMethodContext != null )
            {
                return frigateAsyncMethodContext.LogicalActivityReference;
            }

            // Otherwise the registry may describe it as a combinator or method, which can recurse
            // through ResolveTaskInfo.
            TaskInfo taskInfo = TaskInfoRegistry.GetTaskInfo( t );

            if ( taskInfo != null )
            {
                return this.ResolveTaskInfo( taskInfo, threadContext );
            }

            return default;
        }
    }
}
