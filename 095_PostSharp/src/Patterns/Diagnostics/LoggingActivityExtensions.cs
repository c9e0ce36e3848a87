/*
 * Closes logging activities that are value types by writing a success, failure or inconclusive
 * record through the activity's logger, then disposing the activity's context. Each method takes
 * the activity by reference, so it works on the caller's struct and not on a copy.
 * SetExceptionImpl checks its exception and then hands off to SetFailureImpl. DisposeImpl writes
 * an "Inconclusive" record only while the context is non-null and not yet marked disposed. In
 * SetSuccessImpl and SetFailureImpl, errors raised while writing are passed to the logger's
 * OnInternalException instead of reaching the caller.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Fluent;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Utilities;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Defines extension methods on <see cref="LoggingActivity"/>.
    /// </summary>
    public static class LoggingActivityExtensions
    {
        #region Properties

        /// <summary>
        /// Returns false when the activity has no logger, and asks the logger about the level only
        /// when one is present.
        /// </summary>
        private static bool IsEnabled<T>( ref this T activity, LogLevel level )
            where T : struct, ILoggingActivity
            => activity.Logger != null && activity.Logger.IsEnabled( level );
        #endregion

        #region SetSuccess

        [SuppressMessage( "Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "2#" )]
        internal static void SetSuccessImpl<TActivity, TOutcomeParameters>(
            this ref TActivity activity,
            ref CallerInfo callerInfo, string? text,
            in TOutcomeParameters outcomeParameters,
            WriteAction<TOutcomeParameters> outcomeWriteAction )
            where TActivity : struct, ILoggingActivity
        {
            // Read before the outer try so the catch block reports to the same logger that was
            // used for writing.
            var logger = activity.Logger;

            try
            {
                try
                {
                    // The record is written only when a logger exists and success messages are
                    // enabled. The finally below still disposes the context in every case.
                    if ( logger != null && activity.IsSuccessMessageEnabled )
                    {
                        var attributes = activity.IsSemantic
                            ? LogRecordAttributes.IsSemantic
                            : LogRecordAttributes.None;

                        // Passing activity.Context ties the record to the open activity, so it is
                        // written as that activity's outcome rather than as a standalone record.
                        using ( var builder = logger.GetRecordBuilder(
                            new CustomLogRecordOptions( activity.SuccessLevel, LogRecordKind.CustomActivitySuccess,
                                activity.CloseProperties, attributes ), in callerInfo, activity.Context ) )
                        {
                            // Order matters: the outcome section opens with no label, then the
                            // caller's text and parameters are written, then Complete runs before
                            // the builder is disposed.
                            builder.BeginWriteCustomActivityOutcome( null );
                            outcomeWriteAction( builder, text, in outcomeParameters );
                            builder.Complete();
                        }
                    }
                }
                finally
                {
                    // Runs even if writing throws or nothing was written, so the context is closed
                    // on every path through this method.
                    activity.Context?.Dispose();
                }
            }
            catch ( Exception exception )
            {
                // Writing and disposal failures are reported rather than thrown. When there is no
                // logger they are dropped.
                logger?.OnInternalException( exception );
            }
        }
        #endregion

        #region SetException

        [SuppressMessage( "Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "3#" )]
        [SuppressMessage( "Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "4#" )]
        internal static void SetExceptionImpl<TActivity, TOutcomeParameters>(
            this ref TActivity activity,
            ref CallerInfo callerInfo,
            string messageName, string text,
            in TOutcomeParameters outcomeParameters,
            WriteAction<TOutcomeParameters> outcomeWriteAction, Exception exception )
            where TActivity : struct, ILoggingActivity
        {
            // A null exception is treated as a caller error. It is reported through the logger,
            // nothing is logged, and the context is not disposed. If the logger is null, the cast
            // yields null and the report is skipped.
            if ( exception == null )
            {
                ((ILoggerExceptionHandler) activity.Logger)?.OnInvalidUserCode(
                    ref callerInfo,
                    "The 'exception' parameter cannot be null." );

                return;
            }

            activity.SetFailureImpl( ref callerInfo, messageName, text, outcomeParameters, outcomeWriteAction,
                exception );
        }


        [SuppressMessage( "Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "3#" )]
        [SuppressMessage( "Microsoft.Design", "CA1801:ReviewUnusedParameters", MessageId = "4#" )]
        internal static void SetFailureImpl<TActivity, TOutcomeParameters>(
            this ref TActivity activity,
            ref CallerInfo callerInfo,
            string? messageName, string? text,
            in TOutcomeParameters outcomeParameters,
            WriteAction<TOutcomeParameters> outcomeWriteAction, Exception? exception )
            where TActivity : struct, ILoggingActivity
        {
            var logger = activity.Logger;
            // With no logger there is nothing to write to, so the method returns before any
            // context handling.
            if ( logger == null )
            {
                return;
            }

            var attributes = activity.IsSemantic ? LogRecordAttributes.IsSemantic : LogRecordAttributes.None;

            try
            {
                if ( logger.IsEnabled( activity.ExceptionLevel ) )
                {
                    // Without a context there is no open activity record to close. A single
                    // CustomRecord is written instead, carrying the operation name, the activity's
                    // own properties, a "Failed" outcome and, if present, the exception.
                    if ( activity.Context == null )
                    {
                        using ( var builder = logger.GetRecordBuilder(
                            new CustomLogRecordOptions( activity.ExceptionLevel, LogRecordKind.CustomRecord,
                                activity.CloseProperties, attributes | LogRecordAttributes.WriteContextAndOutcome ),
                            in callerInfo ) )
                        {
                            builder.BeginWriteCustomActivityDescription( activity.OperationName );
                            activity.Write( builder );
                            builder.BeginWriteCustomActivityOutcome( "Failed" );
                            outcomeWriteAction( builder, text, in outcomeParameters );

                            if ( exception != null )
                            {
                                builder.SetException( exception );
                            }

                            builder.Complete();
                        }
                    }
                    else
                    {
                        // For example, a non-null exception gives CustomActivityFailure, while a
                        // direct call with a null exception gives CustomActivityInconclusion.
                        var kind = exception != null
                            ? LogRecordKind.CustomActivityFailure
                            : LogRecordKind.CustomActivityInconclusion;

                        try
                        {
                            using ( var builder = logger.GetRecordBuilder(
                                new CustomLogRecordOptions( activity.ExceptionLevel, kind, activity.CloseProperties,
                                    attributes ), in callerInfo, activity.Context ) )
                            {
                                builder.BeginWriteCustomActivityOutcome( null );
                                outcomeWriteAction( builder, text, in outcomeParameters );

                                if ( exception != null )
                                {
                                    builder.SetException( exception );
                                }

                                builder.Complete();
                            }
                        }
                        finally
                        {
                            // Disposes the context even when building the record throws, before
                            // the outer catch reports the error.
                            activity.Context?.Dispose();
                        }
                    }
                }
            }
            catch ( Exception exception2 )
            {
                logger.OnInternalException( exception2 );
            }
        }
        #endregion

        #region Dispose

        internal static void DisposeImpl<T>( ref this T activity )
            where T : struct, ILoggingActivity
        {
            // Only a context that is still open receives a closing record, so a null context
            // results in no action.
            if ( activity.Context != null && !activity.Context.IsDisposed )
            {
                // No caller location is available at dispose time, so a default CallerInfo is
                // passed.
                CallerInfo callerInfo = default;

                ((ILogger) activity.Logger).Write( activity.Context, LogLevel.Verbose,
                    LogRecordKind.CustomActivityFailure, "Inconclusive", null, ref callerInfo );

                // Disposed after writing so that the inconclusive record is still attached to the
                // open context.
                activity.Context.Dispose();
            }
        }
        #endregion
    }
}
