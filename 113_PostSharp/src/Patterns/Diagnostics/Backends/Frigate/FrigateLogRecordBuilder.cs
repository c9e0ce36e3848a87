/*
 * Builds log records for a structured binary backend by overriding a text record builder. Instead
 * of producing text lines, it writes activity descriptions, outcomes, statuses, execution times
 * and exception trees into records reserved through a per-thread context. For each semantic
 * parameter, a placeholder character goes into the text template and the value is serialized into
 * a buffer. The template plus parameter metadata becomes a formatting string, looked up by record
 * id and kind so a known one can be reused. Initialize runs at the start of each record before any
 * parameter is appended, and Reset clears the per-record state between records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using PostSharp.Frigate.FileFormat;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Serialization;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Backends.Frigate.Contexts;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;


namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal partial class FrigateLogRecordBuilder : TextLogRecordBuilder
    {
        public FrigateLogRecordBuilder( FrigateLoggingBackend backend )
            : base( backend )
        {
            this.Backend = backend;
        }


        /// <summary>
        /// Gets The current <see cref="LoggingBackend"/>.
        /// </summary>
        public FrigateLoggingBackend Backend { get; }


        // ReSharper disable once InconsistentNaming
        private static readonly IList<Exception> noInnerException = new Exception[0];

        /// <summary>
        /// Metadata for each semantic placeholder of the current formatting string, kept in append
        /// order. It is filled only while no cached formatting string exists for the current key.
        /// </summary>
        private readonly List<FormattingStringParameterInfo> formattingStringParameters =
            new List<FormattingStringParameterInfo>( 32 );

        /// <summary>
        /// Assigned on the first Initialize only and never cleared by Reset, so this builder stays
        /// bound to the thread context of its first record.
        /// </summary>
        private FrigateThreadContext threadContext;
        private IFrigateLoggingContext context;
        /// <summary>
        /// Set by SetExecutionTime and read by GetStatus, where it turns a success into a
        /// level-based status.
        /// </summary>
        private bool overtime;
        /// <summary>
        /// Null when the record id is zero or no cached entry was found. When non-null, parameters
        /// skip the placeholder and metadata and only serialize their values.
        /// </summary>
        private RecordAddress<FormattingStringRecord> cachedFormattingString;
        /// <summary>
        /// Holds the serialized values of the current record's semantic parameters. It is created
        /// once with a capacity of 32767 and reused after each Reset.
        /// </summary>
        private SerializationWriter serializationWriter;
        /// <summary>
        /// Becomes true once a value fails to serialize. After that, no later value of the same
        /// record is attempted.
        /// </summary>
        private bool overflow;
        /// <summary>
        /// Zero disables every formatting-string cache lookup for the record.
        /// </summary>
        private long recordId;

        /// <summary>
        /// The context cast happens on every record, but the thread context and serialization
        /// writer are created only when no thread context has been stored yet.
        /// </summary>
        private void Initialize( LoggingContext context )
        {
            this.context = (IFrigateLoggingContext) context;

            if ( this.threadContext == null )
            {
                this.threadContext = (FrigateThreadContext) context.ThreadContext;
                this.serializationWriter = new SerializationWriter( 32767 );
            }
        }

        /// <inheritdoc />
        protected override void Reset()
        {
            // Clears only per-record state. The thread context stays, and the serialization
            // writer's buffer is emptied rather than replaced.
            base.Reset();
            this.context = null;
            this.overtime = false;
            this.cachedFormattingString = default;
            this.formattingStringParameters.Clear();
            this.serializationWriter.Reset();
            this.overflow = false;
            this.recordId = 0;
        }

        /// <inheritdoc />
        public override void BeginCustomRecord( LoggingContext context, ref CustomLogRecordInfo recordInfo )
        {
            this.Initialize( context );
            base.BeginCustomRecord( context, ref recordInfo );
            this.SetCallerInfo();
        }

        /// <inheritdoc />
        public override void BeginRecord( LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo )
        {
            this.Initialize( context );

            // The kind is picked before the base call. A context without a description uses the
            // Recorded key, and one with a description uses the Description key.
            var formattingStringKind = ( context.Description == null )
                ? FormattingStringKind.Recorded
                : FormattingStringKind.Description;

            base.BeginRecord( context, ref recordInfo, ref memberInfo );
            this.recordId = recordInfo.Id;

            // With a zero id the cache stays null from Reset, so parameters will build a fresh
            // template.
            if ( this.recordId != 0 )
            {
                this.cachedFormattingString = this.threadContext.GetCachedFormattingString(
                    new FormattingStringKey( this.recordId, formattingStringKind ) );
            }

            this.SetCallerInfo();
        }

        /// <inheritdoc />
        protected override void AppendContextDescription( LoggingContext context )
            => throw new NotSupportedException();

        /// <inheritdoc />
        protected override unsafe void EndContextDescription()
        {
            base.EndContextDescription();

            // The description, with any parameters appended so far, is written under the Recorded
            // kind.
            var descriptionAddress = this.WriteFormattedString(
                this.Context.Description,
                FormattingStringKind.Recorded );

            if ( this.recordId != 0 )
            {
                // After the description is written, the lookup switches to the Description kind
                // and the parameter list is emptied. The message that follows (see Write)
                // therefore starts a new formatting string with its own placeholders.
                this.cachedFormattingString = this.threadContext.GetCachedFormattingString(
                    new FormattingStringKey( this.recordId, FormattingStringKind.Description ) );

                this.formattingStringParameters.Clear();
            }

            var logRecordKind = this.RecordKind;

            // Kinds that open or resume an activity store the description on the activity itself.
            // All other kinds store it on the logical activity.
            switch ( logRecordKind )
            {
                case LogRecordKind.MethodEntry:
                case LogRecordKind.CustomActivityEntry:
                case LogRecordKind.IteratorMoveNext:
                case LogRecordKind.AsyncMethodResume:
                    this.context.Activity.Value->Description = descriptionAddress;

                    break;
                default:
                    this.context.LogicalActivity.Value->Description = descriptionAddress;

                    break;
            }
        }

        /// <summary>
        /// Three paths produce the string. With no parameters and no cache, the template is written
        /// as a plain string. With parameters but no cache, a new formatting string is written
        /// under the record id and kind. With a cache hit, the cached address is used. In the last
        /// two cases, the serialized values are written as a formatted string that points to that
        /// formatting string.
        /// </summary>
        private RecordAddress<StringRecord> WriteFormattedString(
            UnsafeString template,
            FormattingStringKind kind )
        {
            if ( this.formattingStringParameters.Count == 0 && this.cachedFormattingString.IsNull )
            {
                return this.threadContext.WriteString( template );
            }
            
            RecordAddress<FormattingStringRecord> formattingStringAddress;
            if ( this.cachedFormattingString.IsNull )
            {
                formattingStringAddress = this.threadContext.WriteFormattingString(
                    new FormattingStringKey( this.recordId, kind ),
                    template,
                    this.formattingStringParameters );
            }
            else
            {
                formattingStringAddress = this.cachedFormattingString;
            }

            this.serializationWriter.FormattingString = formattingStringAddress;

            return this.threadContext.WriteFormattedString(
                this.serializationWriter.Address,
                this.serializationWriter.Length );
        }

        private void AppendSemanticParameterCore<T>(
            SemanticParameterKind kind,
            string name,
            string prefix,
            int index,
            T value )
        {
            // Only the four value kinds get the Semantic attribute; every other kind keeps default
            // attributes.
            var attributes = default( FormattingStringParameterAttributes );

            switch ( kind )
            {
                case SemanticParameterKind.ParameterValue:
                case SemanticParameterKind.ReturnValue:
                case SemanticParameterKind.CustomParameterValue:
                case SemanticParameterKind.PropertyValue:
                    attributes |= FormattingStringParameterAttributes.Semantic;

                    break;
            }

            // With a cached formatting string, the template and parameter metadata are already
            // stored, so only the value below is serialized. Otherwise a placeholder character
            // marks the parameter's position in the template, and its name, index (narrowed to
            // short) and kind are recorded.
            if ( this.cachedFormattingString.IsNull )
            {
                this.StringBuilder.Append( '\uE458' );

                this.formattingStringParameters.Add(
                    new FormattingStringParameterInfo()
                    {
                        Name = this.threadContext.WriteString( name ),
                        Index = (short) index,
                        Kind = kind,
                        Attributes = attributes
                    } );
            }

            // A failed serialization does not throw. The rest of the record's values are skipped,
            // and the values already serialized stay in the buffer.
            if ( !this.overflow && !this.serializationWriter.TrySerialize<T>( in value ) )
            {
                this.overflow = true;
            }
        }

        /// <inheritdoc />
        protected override void AppendSemanticParameter( SemanticParameterKind kind, string name, string value, string prefix, int index )
        {
            // Kinds not enabled in the backend options fall back to the base text formatting, so
            // they become plain text in the template.
            if ( this.IsSemantic( kind ) )
            {
                this.AppendSemanticParameterCore( kind, name, prefix, index, value );
            }
            else
            {
                base.AppendSemanticParameter( kind, name, value, prefix, index );
            }
        }

        /// <summary>
        /// Tests that every bit of the given kind is set in the options. For example, options of
        /// ParameterValue|ReturnValue make ParameterValue semantic but leave PropertyValue as text.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        private bool IsSemantic( SemanticParameterKind semantic ) => ( this.Backend.Options.SemanticParametersTreatedSemantically & semantic ) == semantic;

        /// <inheritdoc />
        protected override void AppendSemanticParameter<T>( SemanticParameterKind kind, string name, T value, IFormatter<T> formatter, string prefix, int index )
        {
            if ( this.IsSemantic( kind ) )
            {
                this.AppendSemanticParameterCore( kind, name, prefix, index, value );
            }
            else
            {
                base.AppendSemanticParameter( kind, name, value, formatter, prefix, index );
            }
        }

        /// <inheritdoc />
        protected override void AppendSemanticParameter<T>( SemanticParameterKind kind, ArraySegment<char> name, T value, IFormatter<T> formatter, string prefix, int index = -1 )
        {
            if ( this.IsSemantic( kind ) )
            {
                // The char segment is copied into a string so that the string-name overload can
                // store the parameter name.
                this.AppendSemanticParameter( kind, new string( name.Array, name.Offset, name.Count ), value, formatter, prefix, index );
            }
            else
            {
                base.AppendSemanticParameter( kind, name, value, formatter, prefix, index );
            }
        }

        /// <inheritdoc />
        public override unsafe void SetException( Exception exception )
        {
            // The exception tree is attached as an extension record of the current activity rather
            // than being written inline into it.
            var activityExtension = this.threadContext.ReserveExtension<ActivityRecord, ExceptionExtensionRecord>(
                this.context.Activity.Address );

            activityExtension.Value->Exception = this.WriteException( exception );
        }

        /// <summary>
        /// Recursive: each inner exception gets its own record, and its address is stored in the
        /// parent's slot.
        /// </summary>
        private unsafe RecordAddress<ExceptionRecord> WriteException( Exception exception )
        {
            IList<Exception> innerExceptions;

            // An AggregateException contributes all of its inner exceptions, and any other
            // exception contributes at most its single InnerException. The shared empty array
            // avoids allocating when there is none.
            if ( exception is AggregateException aggregateException )
            {
                innerExceptions = aggregateException.InnerExceptions;
            }
            else if ( exception.InnerException != null )
            {
                innerExceptions = new[] {exception.InnerException};
            }
            else
            {
                innerExceptions = noInnerException;
            }

            // Passing true asks for file name, line and column information, which fill each
            // frame's source fields.
            var stackTrace = new StackTrace( exception, true );
            var stackFrames = stackTrace.GetFrames();

            // The record is sized for its inner-exception and stack-frame slots. For example, two
            // inner exceptions and five frames reserve room for two inner addresses and five frame
            // addresses.
            var recordAddress = this.threadContext.ReserveRecord<ExceptionRecord>(
                ExceptionRecord.GetRecordSize(
                    innerExceptions.Count,
                    stackFrames.Length ) );

            var record = recordAddress.Value;
            record->Message = this.threadContext.WriteString( exception.Message );
            record->Source = this.threadContext.WriteString( exception.Source );
            record->ExceptionType = this.threadContext.WriteString( exception.GetType().FullName );
            record->HResult = exception.HResult;
            record->StackTrace = this.threadContext.WriteString( exception.StackTrace );
            record->InnerExceptionsCount = (short) innerExceptions.Count;

            if ( innerExceptions != null )
            {
                for ( var i = 0; i < innerExceptions.Count; i++ )
                {
                    var innerException = innerExceptions[i];

                    ExceptionRecord.SetInnerException(
                        record,
                        i,
                        this.WriteException( innerException ) );
                }
            }

            record->StackFramesCount = (short) stackFrames.Length;

            for ( var i = 0; i < stackFrames.Length; i++ )
            {
                var frame = stackFrames[i];

                // Each frame is a separate record, and only its address is stored in the exception
                // record's slot.
                var stackFrameAddress = this.threadContext.ReserveRecord<StackFrameRecord>();
                var stackFrame = stackFrameAddress.Value;

                stackFrame->Source.LineNumber = (short) frame.GetFileLineNumber();
                stackFrame->Source.ColumnNumber = (short) frame.GetFileColumnNumber();
                stackFrame->Source.SourceUri = this.threadContext.WriteString( frame.GetFileName() );
                stackFrame->Source.TypeName = this.threadContext.WriteString( frame.GetMethod().DeclaringType.FullName );
                stackFrame->Source.MethodName = this.threadContext.WriteString( frame.GetMethod().Name );

                // The method signature is formatted into the thread's shared additional builder.
                // The builder is cleared after being written so the next frame does not inherit
                // this signature.
                MethodFormatter.Instance.Write(
                    this.threadContext.AdditionalStringBuilder,
                    frame.GetMethod() );

                stackFrame->MethodSignature = this.threadContext.WriteString(
                    this.threadContext.AdditionalStringBuilder.ToUnsafeString() );

                this.threadContext.AdditionalStringBuilder.Clear();

                ExceptionRecord.SetStackFrame(
                    record,
                    i,
                    stackFrameAddress );
            }

            return recordAddress;
        }

        /// <inheritdoc />
        public override unsafe void SetExecutionTime( double executionTime, bool isOvertime )
        {
            // The time is stored as a float on the logical activity rather than as text, which is
            // why AppendExecutionTime writes nothing.
            base.SetExecutionTime( executionTime, isOvertime );
            this.overtime = isOvertime;

            var logicalActivity = this.context.LogicalActivity.Value;
            logicalActivity->ExecutionTime = (float) executionTime;
        }

        /// <inheritdoc />
        protected override void AppendProlog()
        {
            this.AppendRecordKind();

            // The colon is required only when the record kind has a name to separate from the
            // rest.
            if ( this.HasRecordKindName() )
            {
                this.RequirePunctuation( ':' );
            }
        }

        /// <inheritdoc />
        protected override void AppendExecutionTime( )
        {
            // The execution time is memorized in the model and serialized.
        }

        /// <inheritdoc />
        protected override void AppendSourceLineInfo()
        {
            // Structured loggers have no need for source line column etc.
        }

        /// <inheritdoc />
        protected override unsafe void EmitRecord()
        {
            var logRecordKind = this.RecordKind;

            if ( logRecordKind.IsOpen() )
            {
                // The record that opens the activity writes its description (parameters included), not a message.
                this.EndContextDescriptionConditional();
                this.context.Activity.Value->Status = this.GetStatus();
            }
            else
            {
                // Closing and other non-open records take the base path.
                base.EmitRecord();
            }
        }

        /// <inheritdoc />
        protected override unsafe void Write( UnsafeString message )
        {
            // Open records are ignored here because EmitRecord already wrote their description and
            // status.
            if ( !this.RecordKind.IsOpen() )
            {
                // Write the outcome message and update logical context and segment context.
                this.context.Activity.Value->Outcome = this.WriteFormattedString(
                    message,
                    FormattingStringKind.Description );

                this.context.Activity.Value->Status = this.GetStatus();

                // Only thread and ephemeral contexts copy the outcome and status to the logical
                // activity, and only for the closing kinds listed. Any other kind leaves the
                // logical activity unchanged.
                if ( this.Context.Kind == LoggingContextKind.Thread || this.Context.Kind == LoggingContextKind.Ephemeral )
                {
                    switch ( this.RecordKind )
                    {
                        case LogRecordKind.MethodSuccess:
                        case LogRecordKind.MethodOvertime:
                        case LogRecordKind.MethodException:
                        case LogRecordKind.CustomActivitySuccess:
                        case LogRecordKind.CustomActivityFailure:
                        case LogRecordKind.CustomActivityException:
                        case LogRecordKind.CustomActivityExit:
                        case LogRecordKind.CustomRecord:

                            this.context.LogicalActivity.Value->Outcome = this.context.Activity.Value->Outcome;
                            this.context.LogicalActivity.Value->Status = this.context.Activity.Value->Status;

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the record kind to the stored status. For example, a MethodSuccess that ran
        /// overtime at Warning level yields Warning instead of Succeeded.
        /// </summary>
        private ActivityStatus GetStatus()
        {
            switch ( this.RecordKind )
            {
                case LogRecordKind.MethodSuccess:
                case LogRecordKind.CustomActivitySuccess:
                    return this.overtime
                        ? this.GetStatusFromLevel()
                        : ActivityStatus.Succeeded;
                case LogRecordKind.MethodException:
                case LogRecordKind.CustomActivityFailure:
                case LogRecordKind.CustomActivityException:
                    return ActivityStatus.Failed;
                case LogRecordKind.MethodEntry:
                case LogRecordKind.CustomActivityEntry:
                case LogRecordKind.IteratorMoveNext:
                case LogRecordKind.AsyncMethodResume:
                    return ActivityStatus.InProgress;
                default:
                    return this.GetStatusFromLevel();
            }
        }

        /// <summary>
        /// None and Trace both map to Trace, and Error maps to Failed. Any level outside the listed
        /// values throws.
        /// </summary>
        private ActivityStatus GetStatusFromLevel()
        {
            switch ( this.Level )
            {
                case LogLevel.None:
                case LogLevel.Trace:
                    return ActivityStatus.Trace;
                case LogLevel.Debug:
                    return ActivityStatus.Debug;
                case LogLevel.Info:
                    return ActivityStatus.Info;
                case LogLevel.Warning:
                    return ActivityStatus.Warning;
                case LogLevel.Error:
                    return ActivityStatus.Failed;
                case LogLevel.Critical:
                    return ActivityStatus.Critical;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
