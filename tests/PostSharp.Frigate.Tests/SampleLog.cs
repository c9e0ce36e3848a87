/*
 * Builds the fixed log the Frigate tests read back. Write creates the file, writes the process
 * strings on their own page, and uses one ThreadWriter per thread. Each ThreadWriter gets its own
 * page, registers its thread record and opens a Thread-kind root activity. Open links each new
 * activity into its parent's child list by record address. WriteFormattedString adds a formatted
 * description with one quoted argument, and AttachException gives an activity an exception with
 * one stack frame. All fields are written through raw record pointers.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Serialization;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Frigate.Tests
{
    /// <summary>
    /// Writes a log the way the logging backend does: a page per thread, records linked by their references.
    /// </summary>
    internal static unsafe class SampleLog
    {
        /// <summary>
        /// The tests compare the thread ids they read back against these two constants.
        /// </summary>
        public const int MainThreadId = 1, WorkerThreadId = 7;

        /// <summary>
        /// A process with two threads: the main thread runs "Outer" (described by a formatted string with three
        /// arguments), which runs "Inner", which fails with an exception; the worker thread runs two activities,
        /// the first one being indexed under "requests".
        /// </summary>
        public static void Write( string path )
        {
            using ( var log = LogFile.Create( path ) )
            {
                var processPage = log.AllocatePage( true );
                var process = log.Process.Address.Value;
                process->ProcessName = processPage.WriteString( "sample" );
                process->ProcessMachineName = processPage.WriteString( "machine" );
                process->MainThreadId = MainThreadId;

                var main = new ThreadWriter( log, MainThreadId, "Main" );
                var outer = main.Open( ActivityKind.Method, "Outer", main.Root );
                // The tests expect this to read back as Outer("disk", 3, 2.5), with only the first
                // argument quoted.
                outer.Value->Description = main.WriteFormattedString( "Outer(\uE458, \uE458, \uE458)", "disk", 3, 2.5 );
                var inner = main.Open( ActivityKind.Method, "Inner", outer );
                inner.Value->Status = ActivityStatus.Failed;
                inner.Value->Outcome = main.Page.WriteString( "Inner failed" );
                // Only Inner receives the exception, so Outer ends up Failed without one.
                main.AttachException( inner, "Disk full", "System.IO.IOException", "Sample.Inner", "Write" );
                outer.Value->Status = ActivityStatus.Failed;

                var worker = new ThreadWriter( log, WorkerThreadId, "Worker" );
                var first = worker.Open( ActivityKind.CustomActivity, "Request 1", worker.Root );
                first.Value->Status = ActivityStatus.Succeeded;
                worker.Open( ActivityKind.CustomActivity, "Request 2", worker.Root ).Value->Status = ActivityStatus.Succeeded;
                // Only the first worker activity is indexed, so the "requests" index holds exactly
                // one item.
                log.AppendToIndex( "requests", first.ToModel() );
            }
        }

        private sealed class ThreadWriter
        {
            /// <summary>
            /// Every activity this writer opens stores this address as its Thread.
            /// </summary>
            private readonly RecordAddress<ThreadRecord> thread;

            public ThreadWriter( LogFile log, int managedThreadId, string name )
            {
                this.Page = log.AllocatePage();
                this.thread = this.Page.ReserveRecord<ThreadRecord>();
                // Threads are registered in construction order, Main before Worker, and the tests
                // read them back in that order.
                log.AddThread( this.thread );
                this.thread.Value->ManagedThreadId = managedThreadId;
                this.thread.Value->ThreadName = this.Page.WriteString( name );
                // The root is opened with a null description and a default parent, so both guarded
                // blocks in Open are skipped. It gets no description, no method name and no
                // parent, only the type name.
                this.Root = this.Open( ActivityKind.Thread, null, default );
                this.thread.Value->RootActivity = this.Root;
            }

            public LogFilePage Page { get; }

            public RecordAddress<ActivityRecord> Root { get; }

            public RecordAddress<ActivityRecord> Open( ActivityKind kind, string description, RecordAddress<ActivityRecord> parent )
            {
                var activity = this.Page.ReserveRecord<ActivityRecord>();
                var record = activity.Value;
                record->ActivityKind = kind;
                record->Thread = this.thread;
                // Every activity gets the type name "Sample.Program".
                record->SourceInfo.TypeName = this.Page.WriteString( "Sample.Program" );

                if ( description != null )
                {
                    record->Description = this.Page.WriteString( description );
                    record->SourceInfo.MethodName = this.Page.WriteString( description );
                }

                // A default parent is null here, which is how the thread root stays unlinked.
                if ( !parent.IsNull )
                {
                    var parentRecord = parent.Value;
                    record->Parent = parent;

                    // An empty LastChild means the parent has no children yet. Otherwise the new
                    // activity goes after the current last one, and the two are linked both ways.
                    // For example, when Request 2 is opened, Request 1 gets Request 2 as its
                    // NextSibling, Request 2 gets Request 1 as its PreviousSibling, and the count
                    // rises to 2.
                    if ( parentRecord->LastChild.IsNull )
                    {
                        parentRecord->FirstChild = activity;
                    }
                    else
                    {
                        // The stored LastChild is turned into an address through the page before
                        // its NextSibling field can be written.
                        var previous = this.Page.GetRecordAddress( parentRecord->LastChild );
                        previous.Value->NextSibling = activity;
                        record->PreviousSibling = previous;
                    }

                    // LastChild and ChildrenCount are updated in both branches, so the next call
                    // appends after this activity.
                    parentRecord->LastChild = activity;
                    parentRecord->ChildrenCount++;
                }

                return activity;
            }

            /// <summary>
            /// Writes a formatting string whose first parameter is quoted, then the string formatted with the arguments.
            /// </summary>
            public RecordAddress<StringRecord> WriteFormattedString( string template, string arg0, int arg1, double arg2 )
            {
                var templateBuilder = new UnsafeStringBuilderPool( 256, true, 1 ).GetInstance();
                templateBuilder.Append( template );
                // Of the three parameter infos, only the first gets Quote, and the other two keep
                // default attributes.
                var parameters = new FormattingStringParameterInfo[3];
                parameters[0].Attributes = FormattingStringParameterAttributes.Quote;
                var formattingString = this.Page.WriteFormattingString( default, templateBuilder.ToUnsafeString(), parameters );

                // The arguments are serialized in template order against the formatting string.
                // The formatted string is written inside the using block, while the writer still
                // holds the serialized bytes at Address.
                using ( var writer = new SerializationWriter() )
                {
                    writer.FormattingString = formattingString;
                    writer.TrySerialize( arg0 );
                    writer.TrySerialize( arg1 );
                    writer.TrySerialize( arg2 );

                    return this.Page.WriteFormattedString( (byte*) writer.Address, writer.Length );
                }
            }

            public void AttachException( RecordAddress<ActivityRecord> activity, string message, string type, string frameType, string frameMethod )
            {
                var frame = this.Page.ReserveRecord<StackFrameRecord>();
                frame.Value->Source.TypeName = this.Page.WriteString( frameType );
                frame.Value->Source.MethodName = this.Page.WriteString( frameMethod );
                // The fixed line number 41 is the value the read-back test checks.
                frame.Value->Source.LineNumber = 41;

                // The record is sized with GetRecordSize( 0, 1 ). The 1 matches StackFramesCount
                // and the single frame stored at index 0.
                var exception = this.Page.ReserveRecord<ExceptionRecord>( ExceptionRecord.GetRecordSize( 0, 1 ) );
                exception.Value->Message = this.Page.WriteString( message );
                exception.Value->ExceptionType = this.Page.WriteString( type );
                exception.Value->StackFramesCount = 1;
                ExceptionRecord.SetStackFrame( exception.Value, 0, frame );

                // The exception reaches the activity through an extension record added to its
                // Extensions, and the reader exposes it as the activity's Exception.
                var extension = this.Page.ReserveRecord<ExceptionExtensionRecord>();
                extension.Value->Exception = exception;
                activity.Extensions.Add( extension );
            }
        }
    }
}
