/*
 * Converts a log file into an indented JSON document written through a Newtonsoft JsonWriter.
 * ConvertToFile creates the output file and hands it to ConvertToStream, which opens the log
 * read-only, wraps the stream in a JsonTextWriter and calls Serialize. Serialize writes a root
 * object holding a pages array, each page holds a records array, and each record is sent by its
 * kind to a writer for its model that wraps its properties through SerializeWith. Every method
 * shares the settings object, which chooses the optional properties and the form references take.
 * All output goes through one writer in strict nesting order, so each start call must be closed
 * before its parent ends.
 */
using Newtonsoft.Json;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using System;
using System.IO;
using System.Linq;
using ReferenceFormat = PostSharp.Frigate.FileFormat.Model.JsonReferenceFormat;

namespace PostSharp.Frigate.FileFormat.Access
{
    public class FrigateToJsonSerializer
    {
        /// <summary>
        /// Supplied by the caller and never disposed by this class; in ConvertToStream the
        /// enclosing using block owns and closes it.
        /// </summary>
        private readonly JsonWriter writer;
        /// <summary>
        /// Read by every method to choose optional properties (sizes, times, thread ids, file
        /// paths, string records) and whether addresses are written (Hybrid reference format).
        /// </summary>
        private readonly FrigateToJsonSerializerSettings settings;

        public FrigateToJsonSerializer( JsonWriter writer, FrigateToJsonSerializerSettings settings )
        {
            this.writer = writer;
            // Overrides whatever formatting the caller set on the writer, so output is always
            // indented.
            writer.Formatting = Formatting.Indented;
            this.settings = settings;
        }


        /// <summary>
        /// The using blocks dispose in reverse order: the JsonTextWriter flushes first, then the
        /// StreamWriter, which by default also closes the caller's stream, then the log file. The
        /// stream is therefore closed when this returns and cannot be reused.
        /// </summary>
        public static void ConvertToStream( string logPath, Stream stream, FrigateToJsonSerializerSettings settings )
        {
            using ( var file = LogFile.OpenReadOnly( logPath ) )
            using ( var writer = new StreamWriter( stream ) )
            using ( var textWriter = new JsonTextWriter( writer ) )
            {
                var serializer = new FrigateToJsonSerializer( textWriter, settings );
                serializer.Serialize( file );
            }
        }

        /// <summary>
        /// File.Create overwrites an existing file at jsonPath, and a failure while converting
        /// leaves a partial JSON file behind.
        /// </summary>
        public static void ConvertToFile( string logPath, string jsonPath, FrigateToJsonSerializerSettings settings )
        {
            using ( var stream = File.Create( jsonPath ) )
            {
                ConvertToStream( logPath, stream, settings );
            }
        }

        /// <summary>
        /// Writes one root object with an optional length and then the pages array. It does not
        /// flush the writer, so a caller using its own writer must flush or dispose it to get
        /// complete output.
        /// </summary>
        public void Serialize( LogFile logFile )
        {
            this.writer.WriteStartObject();

            if ( this.settings.IncludeSizes )
            {
                this.writer.WritePropertyName( "length" );
                this.writer.WriteValue( logFile.Length );
            }

            this.writer.WritePropertyName( "pages" );
            this.writer.WriteStartArray();

            // Indexed access is used so the loop position can feed the progress fraction.
            var pages = logFile.GetPagesUnsafe();

            for (int i = 0; i<pages.Count; i++)
            {
                var page = pages[i];
                this.SerializePage( page );
                // Reports the fraction of pages done after each page: with 4 pages it reports
                // 0.25, 0.5, 0.75 and 1.0. The 1.0 makes the division floating-point, since
                // integer division would report 0 until the last page. No callback is made for a
                // log with no pages, and a null callback is skipped.
                settings.ProgressCallback?.Invoke((i+1.0)/pages.Count);
            }

            this.writer.WriteEndArray();

            this.writer.WriteEndObject();
        }

        private void SerializePage( LogFilePage page )
        {
            this.writer.WriteStartObject();


            // Page addresses are written in lowercase hex, so an Rva of 4096 becomes "0x1000"; in
            // any other reference format pages carry no address at all.
            if ( this.settings.ReferenceFormat == ReferenceFormat.Hybrid )
            {
                this.writer.WritePropertyName( "rva" );
                this.writer.WriteValue( string.Format( "0x{0:x}", page.Rva ) );
            }

            if ( this.settings.IncludeSizes)
            {
                this.writer.WritePropertyName( "size" );
                this.writer.WriteValue( page.Size );
            }


            this.writer.WritePropertyName( "records" );
            this.writer.WriteStartArray();

            // Each record adds at most one element to the records array. Excluded string records
            // and kinds not handled by SerializeRecord add nothing, so the array can be shorter
            // than the page's record count.
            page.ForEachRecord( this.SerializeRecord );

            this.writer.WriteEndArray();

            this.writer.WriteEndObject();
        }

        private void SerializeRecord( RecordAddress recordAddress )
        {

            // Each case converts the address to its typed record and then to a model before
            // writing; a kind with no case is silently skipped.
            switch ( recordAddress.RecordKind )
            {
                case RecordKind.Activity:
                    this.SerializeActivity( recordAddress.ToTyped<ActivityRecord>().ToModel() );
                    break;

                case RecordKind.String:
                    this.SerializeString( recordAddress.ToTyped<StringRecord>().ToModel() );
                    break;

                case RecordKind.Process:
                    this.SerializeProcess( recordAddress.ToTyped<ProcessRecord>().ToModel() );
                    break;

                case RecordKind.WaitAll:
                    this.SerializeWaitAll( recordAddress.ToTyped<WaitAllRecord>().ToModel() );
                    break;

                case RecordKind.Exception:
                    this.SerializeException( recordAddress.ToTyped<ExceptionRecord>().ToModel() );
                    break;
            }

        }

        private void SerializeString( StringModel str )
        {
            // When string records are excluded nothing is written, not even an empty object.
            if ( this.settings.IncludeStringRecords )
            {
                this.SerializeWith( str, () =>
                 {
                     this.writer.WritePropertyName( "value" );
                     this.writer.WriteValue( str.ToString() );
                 } );
            }
        }

        private void SerializeActivity( ActivityModel activity )
        {
            this.SerializeWith( activity, () =>
            {


                this.writer.WritePropertyName( "activityKind" );
                this.writer.WriteValue( activity.ActivityKind.ToString() );
                this.writer.WritePropertyName( "status" );
                this.writer.WriteValue( activity.Status.ToString() );

                this.writer.WritePropertyName( "executionMode" );
                this.writer.WriteValue( activity.ExecutionMode.ToString() );

                // Both executionTime and time depend on IncludeTime, so turning it off removes
                // both properties.
                if (this.settings.IncludeTime)
                {
                    this.writer.WritePropertyName( "executionTime" );
                    this.writer.WriteValue( activity.ExecutionTime );
                }

                this.writer.WritePropertyName( "childrenCount" );
                this.writer.WriteValue( activity.ChildCount );

                if (this.settings.IncludeTime)
                {
                    this.writer.WritePropertyName( "time" );
                    this.writer.WriteValue( activity.Time );
                }
                if (this.settings.IncludeThreadIds)
                {
                    this.writer.WritePropertyName( "threadId" );
                    this.writer.WriteValue( activity.ThreadId );
                }

                // Reference properties are always written, as JSON null when the target address is
                // null, so these keys appear on every activity.
                this.writer.WritePropertyName( "thread" );
                this.SerializeReference( activity.Thread );

                this.writer.WritePropertyName( "parent" );
                this.SerializeReference( activity.Parent );

                this.writer.WritePropertyName( "firstChild" );
                this.SerializeReference( activity.FirstChild );

                this.writer.WritePropertyName( "lastChild" );
                this.SerializeReference( activity.LastChild );

                this.writer.WritePropertyName( "nextSibling" );
                this.SerializeReference( activity.NextSibling );

                this.writer.WritePropertyName( "previousSibling" );
                this.SerializeReference( activity.PreviousSibling );

                // Text fields are omitted entirely when their string is null, unlike the reference
                // fields above.
                var description = activity.Description.ToString();
                if ( description != null )
                {
                    this.writer.WritePropertyName( "description" );
                    this.writer.WriteValue( description );
                }


                this.writer.WritePropertyName( "source" );
                this.SerializeSourceInfo( activity.SourceInfo );


                var outcome = activity.Outcome.ToString();
                if ( outcome != null )
                {
                    this.writer.WritePropertyName( "outcome" );
                    this.writer.WriteValue( outcome );
                }

                // Extensions are written only when present, so consumers must treat a missing key
                // as no extension.
                var waitDependency = activity.WaitDependencyExtension;
                if ( !waitDependency.IsNull )
                {
                    this.writer.WritePropertyName( "waitDependency" );
                    this.SerializeReference( waitDependency );
                }

                var activityCorrelation = activity.ActivityCorrelationExtension;
                if ( !activityCorrelation.IsNull )
                {
                    this.writer.WritePropertyName( "activityCorrelation" );
                    // Each extension goes through SerializeWith, so it is a nested object carrying
                    // its own rva and recordKind.
                    this.SerializeActivityCorrelation( activityCorrelation );
                }

                var asyncSegment = activity.AsyncSegmentExtension;
                if ( !asyncSegment.IsNull )
                {
                    this.writer.WritePropertyName( "asyncSegment" );
                    this.SerializeAsyncActivitySegment( asyncSegment );
                }

                var asyncExtension = activity.AsyncExtension;
                if ( !asyncExtension.IsNull )
                {
                    this.writer.WritePropertyName( "asyncExtension" );
                    this.SerializeAsyncExtension( asyncExtension );
                }

                this.writer.WritePropertyName( "logicalActivity" );
                this.SerializeReference( activity.LogicalActivity );
            } );
        }

        private void SerializeAsyncExtension( AsyncActivityExtensionModel asyncExtension )
        {
            // Nested object holding only the segment count besides the common rva and recordKind.
            this.SerializeWith( asyncExtension, () =>
            {
                this.writer.WritePropertyName( "segmentCount" );
                this.writer.WriteValue(asyncExtension.SegmentCount);
            } );
        }

        private void SerializeActivityCorrelation( ActivityCorrelationExtensionModel activityCorrelation )
        {
            // Parent and child are references, so in non-Hybrid mode they name kinds or types
            // rather than identifying specific records.
            this.SerializeWith( activityCorrelation, () =>
            {
                this.writer.WritePropertyName( "parent" );
                this.SerializeReference( activityCorrelation.Parent );
                this.writer.WritePropertyName( "child" );
                this.SerializeReference( activityCorrelation.Child );
                this.writer.WritePropertyName( "status" );
                this.writer.WriteValue( activityCorrelation.Status.ToString() );
            } );
        }

        private void SerializeAsyncActivitySegment( AsyncActivitySegmentExtensionModel asyncSegment )
        {
            // Links to neighbouring segments are null when the segment is first or last, since
            // SerializeReference writes null for null addresses.
            this.SerializeWith( asyncSegment, () =>
             {
                 this.writer.WritePropertyName( "previousSegment" );
                 this.SerializeReference( asyncSegment.PreviousSegment );
                 this.writer.WritePropertyName( "nextSegment" );
                 this.SerializeReference( asyncSegment.NextSegment );
                 this.writer.WritePropertyName( "logicalActivity" );
                 this.SerializeReference( asyncSegment.LogicalActivity );
             } );
        }

        private void SerializeWaitAll( WaitAllModel waitAll )
        {
            this.SerializeWith( waitAll, () =>
            {

                this.writer.WritePropertyName( "operator" );
                // The operator is passed to WriteValue as it is, not through ToString as the
                // enum-like fields elsewhere are.
                this.writer.WriteValue( waitAll.Operator );

                this.writer.WritePropertyName( "children" );
                this.writer.WriteStartArray();

                // Each child is written as a reference, not a nested object; no children yields an
                // empty array.
                foreach ( var child in waitAll.Children )
                {
                    this.SerializeReference( child );
                }

                this.writer.WriteEndArray();
            } );
        }

        private void SerializeException( ExceptionModel exception )
        {
            this.SerializeWith( exception, () =>
            {

                var message = exception.Message.ToString();
                if ( message != null )
                {
                    this.writer.WritePropertyName( "message" );
                    this.writer.WriteValue( message );
                }

                var source = exception.Source.ToString();
                if ( source != null )
                {
                    this.writer.WritePropertyName( "source" );
                    this.writer.WriteValue( source );
                }

                var exceptionType = exception.ExceptionType.ToString();
                if ( exceptionType != null )
                {
                    this.writer.WritePropertyName( "exceptionType" );
                    this.writer.WriteValue( exceptionType );
                }

                var stackTrace = exception.StackTrace.ToString();
                if ( stackTrace != null )
                {
                    this.writer.WritePropertyName( "stackTrace" );
                    this.writer.WriteValue( stackTrace );
                }

                // The innerExceptions key is omitted when there are none, rather than written as
                // an empty array.
                if ( exception.InnerExceptions.Count > 0 )
                {
                    this.writer.WritePropertyName( "innerExceptions" );
                    this.writer.WriteStartArray();
                    foreach ( var innerException in exception.InnerExceptions )
                    {
                        this.SerializeReference( innerException );
                    }

                    this.writer.WriteEndArray();
                }



                if ( exception.StackFrames.Count > 0 )
                {
                    this.writer.WritePropertyName( "stackFrames" );
                    this.writer.WriteStartArray();
                    foreach ( var stackFrame in exception.StackFrames )
                    {
                        // Stack frames are written inline as full objects, each with its own rva,
                        // recordKind and source object.
                        this.SerializeStackFrame( stackFrame );
                    }

                    this.writer.WriteEndArray();
                }
            } );
        }

        private void SerializeStackFrame( StackFrameModel stackFrame )
        {
            this.SerializeWith( stackFrame, () =>
            {
                // The method signature is omitted when null, but the source object is always
                // written.
                var methodSignature = stackFrame.MethodSignature.ToString();
                if ( methodSignature != null )
                {
                    this.writer.WritePropertyName( "methodSignature" );
                    this.writer.WriteValue( methodSignature );
                }

                this.writer.WritePropertyName( "source" );
                this.SerializeSourceInfo( stackFrame.SourceInfo );
            } );
        }

        private void SerializeProcess( ProcessModel process )
        {
            this.SerializeWith( process, () =>
            {

                this.writer.WritePropertyName( "name" );
                // These four strings are written without a null check; WriteValue with a null
                // string emits JSON null.
                this.writer.WriteValue( process.Name.ToString() );

                this.writer.WritePropertyName( "fileName" );
                this.writer.WriteValue( process.FileName.ToString() );

                this.writer.WritePropertyName( "commandLineArguments" );
                this.writer.WriteValue( process.CommandLineArguments.ToString() );

                this.writer.WritePropertyName( "machineName" );
                this.writer.WriteValue( process.MachineName.ToString() );

                this.writer.WritePropertyName( "threads" );

                this.writer.WriteStartArray();

                // Threads are written as full nested objects, always as an array even when empty.
                foreach ( var thread in process.Threads )
                {
                    this.SerializeThread( thread );
                }

                this.writer.WriteEndArray();

                // Indexes form a JSON object keyed by each entry's key, with each value a full
                // index object; the key is omitted when there are none.
                if ( process.Indexes.Count > 0 )
                {
                    this.writer.WritePropertyName( "indexes" );
                    this.writer.WriteStartObject();
                    foreach ( var entry in process.Indexes )
                    {
                        this.writer.WritePropertyName( entry.Key );
                        this.SerializeIndex(entry.Value);
                    }

                    this.writer.WriteEndObject();
                }

                if (this.settings.IncludeThreadIds)
                {
                    this.writer.WritePropertyName( "mainThreadId" );
                    this.writer.WriteValue( process.MainThreadId );
                }
            } );
        }

        private void SerializeIndex( IndexModel index )
        {
            this.SerializeWith( index, () =>
            {
                this.writer.WritePropertyName( "name" );
                this.writer.WriteValue( index.Name.ToString() );

                this.writer.WritePropertyName( "items" );

                this.writer.WriteStartArray();

                // Enumerates the index itself and writes only each entry's activity reference.
                foreach ( var entry in index )
                {
                    this.SerializeReference( entry.Activity );
                }

                this.writer.WriteEndArray();
            } );
        }

        private void SerializeThread( ThreadModel thread )
        {
            this.SerializeWith( thread, () =>
            {

                // Name and attributes are always written; the managed thread id depends on
                // IncludeThreadIds.
                this.writer.WritePropertyName( "name" );
                this.writer.WriteValue( thread.Name.ToString() );

                this.writer.WritePropertyName( "attributes" );
                this.writer.WriteValue( thread.ThreadAttributes.ToString() );

                if (this.settings.IncludeThreadIds)
                {
                    this.writer.WritePropertyName( "managedThreadId" );
                    this.writer.WriteValue( thread.ManagedThreadId );
                }

                this.writer.WritePropertyName( "rootActivity" );
                this.SerializeReference( thread.RootActivity );
            } );
        }

        /// <summary>
        /// Source info is written as a plain object without SerializeWith, so it has no rva or
        /// recordKind. Line and column numbers are always present, while type name, method name and
        /// uri drop out when null.
        /// </summary>
        private void SerializeSourceInfo( SourceInfoModel sourceInfo )
        {
            this.writer.WriteStartObject();
            var typeName = sourceInfo.TypeName.ToString();
            if ( typeName != null )
            {
                this.writer.WritePropertyName( "typeName" );
                this.writer.WriteValue( typeName );
            }

            var methodName = sourceInfo.MethodName.ToString();
            if ( methodName != null )
            {
                this.writer.WritePropertyName( "methodName" );
                this.writer.WriteValue( methodName );
            }

            var uri = sourceInfo.SourceUri.ToString();
            // The uri is written only when file paths are enabled and the uri is non-null;
            // otherwise the key is absent.
            if ( this.settings.IncludeFilePaths && uri != null )
            {
                
                this.writer.WritePropertyName( "uri" );
                this.writer.WriteValue( uri );
            }

            this.writer.WritePropertyName( "lineNumber" );
            this.writer.WriteValue( sourceInfo.LineNumber );

            this.writer.WritePropertyName( "columnNumber" );
            this.writer.WriteValue( sourceInfo.ColumnNumber );
            this.writer.WriteEndObject();
        }

        /// <summary>
        /// Common wrapper for every record-backed object: it opens the object, writes the rva in
        /// Hybrid mode and the recordKind, lets the callback add properties, then closes the
        /// object. The callback must write only complete property and value pairs, or the nesting
        /// will be wrong.
        /// </summary>
        private void SerializeWith<T>( T model, Action serializeProperties )
            where T : IModel
        {
            this.writer.WriteStartObject();

            if ( this.settings.ReferenceFormat == ReferenceFormat.Hybrid )
            {
                this.writer.WritePropertyName( "rva" );
                this.writer.WriteValue( model.Address.ToString() );
            }

            this.writer.WritePropertyName( "recordKind" );
            this.writer.WriteValue( model.Address.RecordKind.ToString() );

            serializeProperties();
            this.writer.WriteEndObject();
        }

        /// <summary>
        /// Chosen over the generic overload for ActivityModel arguments because C# prefers the
        /// non-generic method. Outside Hybrid mode it writes the target's activity kind instead of
        /// its address, so the value tells what kind it points to but not which record.
        /// </summary>
        private void SerializeReference( ActivityModel activity )
        {
            if ( activity.Address.IsNull )
            {
                this.writer.WriteNull();
            }
            else
            {
                this.writer.WriteValue( this.settings.ReferenceFormat == ReferenceFormat.Hybrid
                    ? activity.Address.ToString()
                    : activity.ActivityKind.ToString());

            }
        }

        /// <summary>
        /// Outside Hybrid mode it writes the model's runtime class name, so every non-null
        /// reference of the same class gives the same string.
        /// </summary>
        private void SerializeReference<T>( T model )
            where T : IModel
        {
            if ( model.Address.IsNull )
            {
                this.writer.WriteNull();
            }
            else
            {
                this.writer.WriteValue( this.settings.ReferenceFormat == ReferenceFormat.Hybrid
                    ? model.Address.ToString()
                    : model.GetType().Name.ToString() );

            }
        }
    }
}
