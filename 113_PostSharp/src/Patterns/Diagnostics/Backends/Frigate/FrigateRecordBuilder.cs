/*
 * Turns logging records into fields of Frigate activity records instead of text lines. The Begin
 * methods remember the record's context as an ILogicalContext, and SetExecutionTime stores the
 * duration on the logical activity. When a record closes an activity, Write stores the formatted
 * message as that activity's outcome and status. Reset clears this per-record state between
 * records.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal class FrigateRecordBuilder : TextRecordBuilder
    {
        private ILogicalContext logicalContext;
        /// <summary>
        /// True when the last SetExecutionTime reported overtime. GetStatus then derives the status
        /// from the record's level instead of reporting success.
        /// </summary>
        private bool overtime;

        public FrigateRecordBuilder( FrigateLoggingBackend backend )
            : base( backend )
        {

        }

        protected override void Reset()
        {
            base.Reset();
            // Cleared so a reused builder cannot write into the context of a previous record.
            this.logicalContext = null;
            this.overtime = false;
        }

        public override void BeginCustomRecord( LoggingContext context, ref CustomLogRecordInfo recordInfo )
        {
            base.BeginCustomRecord( context, ref recordInfo );
            // The cast throws InvalidCastException unless the context implements ILogicalContext,
            // as FrigateAsyncMethodContext and FrigateIteratorContext do.
            this.logicalContext = (ILogicalContext) context;
        }
        
        public override void BeginRecord(LoggingContext context, ref LogRecordInfo recordInfo, ref LogMemberInfo memberInfo)
        {
            base.BeginRecord( context, ref recordInfo, ref memberInfo );
            this.logicalContext = (ILogicalContext) context;
        }

        public override unsafe void SetExecutionTime( double executionTime, bool isOvertime )
        {
            base.SetExecutionTime( executionTime, isOvertime );
            this.overtime = isOvertime;
            // The time is narrowed to float and written to the logical activity, not to the
            // current segment.
            this.logicalContext.LogicalActivity.Activity->ExecutionTime = (float) executionTime;
        }

        protected override void BeginActionText()
        {
            this.AppendRecordKind();
        }

        /// <summary>
        /// Appends nothing, because the duration reaches the file through SetExecutionTime rather
        /// than through the text.
        /// </summary>
        protected override void AppendDuration()
        {

        }

        protected override void AppendSourceLineInfo()
        {

        }

        protected override unsafe void EmitRecord()
        {
            // A cancellation only sets the Cancelled status on the current activity and emits no
            // text.
            if ( this.RecordKind == LogRecordKind.Cancellation )
            {
                this.logicalContext.Activity.Activity->Status = this.GetStatus();
            }
            else
            {
                base.EmitRecord();
            }
        }

        protected override unsafe void Write( UnsafeString message )
        {
            // Records that open an activity write nothing; only closing records set an outcome and
            // a status.
            if ( !this.RecordKind.IsOpen() )
            {
                var threadContext = (FrigateThreadContext)this.ThreadContext;

                // The message is converted to a managed string and stored as a string reference
                // obtained from the thread context.
                this.logicalContext.Activity.Activity->Outcome = threadContext.GetString( message.ToString() );
                this.logicalContext.Activity.Activity->Status = this.GetStatus();

                if ( this.Context.Kind == LoggingContextKind.Instrumented )
                {
                    // Also for the logical task
                    switch ( this.RecordKind )
                    {
                        case LogRecordKind.Default:
                        case LogRecordKind.Exception:
                            this.logicalContext.LogicalActivity.Activity->Outcome = this.logicalContext.Activity.Activity->Outcome;
                            this.logicalContext.LogicalActivity.Activity->Status = this.logicalContext.Activity.Activity->Status;
                            break;
                    }

                }
            }
            
        }

        private ActivityStatus GetStatus()
        {
            switch ( this.RecordKind )
            {
                case LogRecordKind.Default:
                case LogRecordKind.Exit:
                    // For example, an Exit record with overtime at Warning level gives Warning,
                    // and without overtime it gives Succeeded.
                    return this.overtime ? this.GetStatusFromLevel() : ActivityStatus.Succeeded;

                case LogRecordKind.Exception:
                case LogRecordKind.OvertimeException:
                case LogRecordKind.Rejection:
                    return ActivityStatus.Error;

                case LogRecordKind.Cancellation:
                case LogRecordKind.OvertimeCancellation:
                    return ActivityStatus.Cancelled;

                default:
                    return this.GetStatusFromLevel();

            }
        }

        private ActivityStatus GetStatusFromLevel()
        {
            switch ( this.Level )
            {
                // None is treated like Trace; any level not listed here throws.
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
                    return ActivityStatus.Error;

                case LogLevel.Critical:
                    return ActivityStatus.Fatal;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

    }
}
