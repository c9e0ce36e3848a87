/*
 * Builds the tree of activity records in the Frigate journal for one logging context. Open
 * reserves an activity record on the thread context and links it under a logical parent and into
 * the current thread segment. AppendChild keeps a doubly linked list of siblings, the first and
 * last child, and a child count. Close may end the thread segment and marks an unfinished last
 * child as parallel. SetWaitDependency attaches an extension that points at an awaited method's
 * activity, a WaitAny/WaitAll record, a correlated context, or a string. Because this is a struct,
 * it must be kept in a field and passed by ref for changes to last.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using PostSharp.Frigate.FileFormat;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal struct FrigateLogicalContextImpl : ILogicalContext
    {
        /// <summary>
        /// Address of the child appended most recently; it stays null until the first AppendChild,
        /// and Close resets it.
        /// </summary>
        private ActivityAddress lastChild;

        /// <summary>
        /// Raw pointer into the reserved record; it points at a real record only between Open and
        /// Close.
        /// </summary>
        public unsafe ActivityRecord* ActivityRecord
        {
            get { return this.Activity.Activity; }
        }

        public LoggingContext Owner { get; }

        /// <summary>
        /// Open must be called before AppendChild or SetWaitDependency, since both write through
        /// ActivityRecord.
        /// </summary>
        public FrigateLogicalContextImpl(LoggingContext owner)
        {
            this.Owner = owner;
            this.lastChild = new ActivityAddress();
            this.Activity = new ActivityAddress();
        }

        public void Open(ActivityKind activityKind)
        {
            var parentContext = this.Owner.CreatorContext;
            if ( parentContext == null ) throw new AssertionFailedException();

            // The cast gives null when the creator is not an ILogicalContext, and the generic Open
            // then skips linking to a parent.
            ILogicalContext parentContextImpl = parentContext as ILogicalContext;
            this.Open( activityKind, ref parentContextImpl );
        }

        /// <summary>
        /// Generic with ref so that a struct parent, such as FrigateAsyncLogicalContextImpl, is
        /// changed in place rather than as a boxed copy.
        /// </summary>
        public unsafe void Open<T>( ActivityKind activityKind, ref T logicalParentContext )
            where T : ILogicalContext
        {
            var threadContext = (FrigateThreadContext) this.Owner.ThreadContext;

            // Zero extra bytes are reserved, so the record is a plain ActivityRecord.
            this.Activity = (ActivityAddress) threadContext.ReserveRecord<ActivityRecord>( 0 );
            this.ActivityRecord->ActivityKind = activityKind;
            this.ActivityRecord->Time = DateTime.UtcNow;

            if ( logicalParentContext != null )
            {
                this.ActivityRecord->Parent = (RecordReference<ActivityRecord>) logicalParentContext.Activity;

                logicalParentContext.AppendChild( this.Activity );
            }

            // When no thread segment is open, the first activity opened on the thread starts a new
            // one that names this activity.
            if ( threadContext.CurrentThreadSegment.IsNull )
            {
                threadContext.AppendThreadSegment( (RecordReference<ActivityRecord>) this.Activity );
            }

            // A previous sibling exists only when the parent already had children. If it still has
            // Unknown status when this one opens, the two overlap and it is marked Parallel. For
            // example, if child A is still running when B opens, A becomes Parallel.
            DetectParallel( this.Activity.PreviousSibling );

            // Read after the possible AppendThreadSegment, so the record refers to a segment that
            // was just created.
            this.ActivityRecord->ThreadSegment = (RecordReference<ThreadSegmentRecord>) threadContext.CurrentThreadSegment;
        }

        public static unsafe void DetectParallel( ActivityAddress node )
        {
            if ( !node.IsNull
                 && node.Activity->Status == ActivityStatus.Unknown )
            {
                node.Activity->ExecutionMode = ActivityExecutionMode.Parallel;
            }
        }

        public unsafe void Close( bool detectLastChildParallel = true )
        {
            var threadContext = (FrigateThreadContext)this.Owner.ThreadContext;
            // Closes the thread segment when there is no parent or the parent sits in a different
            // thread segment; an activity nested in its parent's segment leaves the segment open.
            if ( this.Activity.Parent.IsNull || this.Activity.Parent.Activity->ThreadSegment.Rva != threadContext.CurrentThreadSegment.Rva )
            {
                threadContext.CloseThreadSegment();
            }

            if ( detectLastChildParallel )
            {
                // A last child still of Unknown status at close time has not finished, so it is
                // marked parallel.
                DetectParallel( this.Activity.LastChild );
            }

            // Clearing both addresses lets the struct be opened again, as the iterator and segment
            // contexts do.
            this.lastChild = new ActivityAddress();
            this.Activity = new ActivityAddress();
        }

        public unsafe void AppendChild( ActivityAddress address )
        {
            void* activity = address.Activity;

            // Records are 8-byte aligned, so an address with remainder 4 modulo 8 throws
            // InvalidLogFileException.
            if ( (ulong)activity % 8 != 0 )
            {
                // We store structures in the journal in such a way that they are aligned on 8 bytes boundary.
                throw new InvalidLogFileException();
            }

            // The first child sets both ends of the list.
            if ( this.lastChild.IsNull )
            {
                this.ActivityRecord->FirstChild = (RecordReference<ActivityRecord>) address;
                this.ActivityRecord->LastChild = (RecordReference<ActivityRecord>) address;
            }
            else
            {
                ((ActivityRecord*) activity)->PreviousSibling = this.ActivityRecord->LastChild;

                this.ActivityRecord->LastChild = (RecordReference<ActivityRecord>) address;
                this.lastChild.Activity->NextSibling = (RecordReference<ActivityRecord>) address;
            }

            this.lastChild = address;
            // ChildrenCount grows by one on every call, including the first.
            this.ActivityRecord->ChildrenCount++;
        }

        public ActivityAddress Activity { get; private set; }

        public ActivityAddress LogicalActivity
        {
            get { return this.Activity; }
        }

        public unsafe void SetWaitDependency( object o )
        {
            // A null argument means nothing is awaited, and no extension is written.
            if ( o == null )
            {
                return;
            }

            var threadContext = (FrigateThreadContext)this.Owner.ThreadContext;

            RecordReference target = this.ResolveWaitDependency( o, threadContext );

            // A target that cannot be resolved gives a null reference, and then no extension is
            // reserved.
            if ( !target.IsNull )
            {
                var selfReference = this.Activity;
                // The extension is reserved against this activity's own record.
                var extensionReference = threadContext.ReserveExtension<ActivityRecord, WaitDependencyExtensionRecord>( (RecordAddress<ActivityRecord>) selfReference );
                var extension = (WaitDependencyExtensionRecord*)extensionReference.Record;

                extension->WaitDependency = target;
            }
        }

        private RecordReference ResolveWaitDependency( object o, FrigateThreadContext threadContext )
        {
            Task task = o as Task;

            if ( task != null )
            {
                return this.ResolveTask( task, threadContext );
            }

            // We log using the standard formatter.
            var stringBuilder = threadContext.StringBuilderPool.GetInstance();
            // Uses the formatter registered for the object's runtime type and returns the pooled
            // builder before the string is stored through GetString.
            LoggingFormattersRegistry.GetFormatter( o.GetType() ).Write( stringBuilder, o );
            string s = stringBuilder.ToString();
            threadContext.StringBuilderPool.ReturnInstance( stringBuilder );

            return threadContext.GetString( s );
        }

        private unsafe RecordReference ResolveTask(Task t, FrigateThreadContext threadContext)
        {
            // An instrumented async method behind the task takes precedence over any TaskTracker
            // entry.
            var asyncMethodLogicalContext = this.Owner.Backend.GetAsyncContextOfTask(t) as FrigateAsyncMethodContext;

            if (asyncMethodLogicalContext != null)
            {
                // We are waiting for an instrumented async state machine.
                return asyncMethodLogicalContext.LogicalActivityReference;
            }
            else
            {
                var taskInfo = TaskTracker.GetTaskInfo( t );
                if ( taskInfo != null )
                {
                    switch (taskInfo.Kind)
                    {
                        case AggregateTaskKind.WaitAny:
                        case AggregateTaskKind.WaitAll:
                        {
                            // We need to create a WaitAny or WaitAll record' type.
                            var recordRef = threadContext.ReserveRecord<WaitAnyRecord>( sizeof(WaitAnyRecord) + taskInfo.Tasks.Length * sizeof(RecordReference) );
                            // Both kinds share the WaitAnyRecord layout; only the header's
                            // RecordKind marks a WaitAll.
                            if ( taskInfo.Kind == AggregateTaskKind.WaitAll )
                            {
                                recordRef.Header->RecordKind = RecordKind.WaitAll;
                            }

                            var record = (WaitAnyRecord*) recordRef.Record;
                            record->Count = taskInfo.Tasks.Length;

                            // The array of references starts just after the fixed part of the
                            // record.
                            RecordReference* reference = (RecordReference*) (record + 1);
                            foreach (var subTask in taskInfo.Tasks)
                            {
                                *reference = this.ResolveTask(subTask, threadContext);
                                reference++;
                            }

                            return recordRef;
                        }

                        case AggregateTaskKind.CorrelatedContext:
                        {
                            // A task started through TaskEx.Run points at the correlation address
                            // of the context that created it.
                            return taskInfo.Context.ActivityCorrelationAddress;
                        }
                    }
                }

                {
                    // We are not waiting for anything that we can identify, we just log as string.
                    var methodInfo = TaskInstrumentationHelper.GetMethodOfTask(t);
                    // When the task's method is known, the dependency is recorded as that method's
                    // formatted name.
                    if (methodInfo != null)
                    {
                        // We log using the standard formatter.
                        var stringBuilder = threadContext.StringBuilderPool.GetInstance();
                        LoggingFormattersRegistry.GetFormatter<MethodBase>().Write( stringBuilder, methodInfo );
                        string s = stringBuilder.ToString();
                        threadContext.StringBuilderPool.ReturnInstance( stringBuilder );

                        return threadContext.GetString( s );
                    }
                    else
                    {
                        // We are waiting for a task that is not instrumented as a dependency.
                        return new RecordReference();
                    }
                }
            }
        }
    }
}
