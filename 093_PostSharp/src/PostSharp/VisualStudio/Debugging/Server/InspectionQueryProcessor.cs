/*
 * Sits in the debugger's CLR inspection-query chain and decides, for each query, whether to run
 * the compiled query directly or through ExecuteCore. Options arrive as forwarded custom messages
 * carrying this extension's source id and the inspection-query request code. They are stored in
 * _options, which Execute reads on every later query. Execute wraps ExecuteCore in an
 * ExceptionTracker scope and a trace context, and catches exceptions raised while handling so they
 * are only traced. Locals and alias queries pass straight through.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
using Microsoft.VisualStudio.Debugger.Evaluation;
using System;
using PostSharp.VisualStudio.Debugging.Common.CorDebug;
using PostSharp.VisualStudio.Debugging.Common.ExceptionTracking;
using PostSharp.VisualStudio.Debugging.Common;
using System.Collections.ObjectModel;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// Set the "IsInInspectionQuery" to <c>true</c> before any query and set it to <c>false</c> afterwards.
    /// </summary>
    public partial class InspectionQueryProcessor : IDkmClrInspectionQueryProcessor, IDkmCustomMessageForwardReceiver
    {
        /// <summary>
        /// Flags from the latest matching custom message. Until one arrives, the field holds the
        /// enum value 0.
        /// </summary>
        InspectionQueryOptions _options;

        /// <summary>
        /// Both flag properties read _options on every access, so a new message takes effect on the
        /// next query.
        /// </summary>
        bool IsDebuggerInteropEnabled => this._options.HasFlag( InspectionQueryOptions.EnableDebuggerInterop );

        bool AreDebuggerExtensionsDisabled => this._options.HasFlag( InspectionQueryOptions.DisableDebuggerExtensions );

        DkmCustomMessage IDkmCustomMessageForwardReceiver.SendLower( DkmCustomMessage customMessage )
        {
            if ( customMessage.SourceId == DebuggerExtensionIds.SourceId && customMessage.MessageCode == (int) DebuggerInteropMessageCodes.InspectionQueryProcessorRequest )
            {
                // Same unboxing rule as for any flags message: Parameter1 must hold a boxed int.
                this._options = (InspectionQueryOptions) (int) customMessage.Parameter1;

                return null;
            }
            else
            {
                return customMessage.SendLower();
            }
        }

        void IDkmClrInspectionQueryProcessor.Execute( DkmCompiledClrInspectionQuery compiledClrInspectionQuery, DkmWorkList workList, DkmInspectionContext inspectionContext, DkmILContext iLContext, string expressionName, DkmCompletionRoutine<DkmExecuteClrInspectionQueryAsyncResult> completionRoutine )
        {
            // In this case the query runs through the compiled query's own Execute, without
            // tracing or exception tracking.
            if ( this.AreDebuggerExtensionsDisabled )
            {
                compiledClrInspectionQuery.Execute( workList, inspectionContext, iLContext, expressionName, completionRoutine );

                return;
            }

            // The outer try with an empty catch keeps any exception, including one thrown by the
            // inner catch or finally blocks, from propagating to the debugger caller.
            try
            {
                // The using declaration disposes the scope when the outer try block exits, which
                // is after the inner finally has run.
                using var scope = ExceptionTracker.OpenScope();

                try
                {
                    // The context is set before any trace call so that the messages below are
                    // attributed to this runtime instance and thread.
                    DebuggerTrace.SetContext( inspectionContext.RuntimeInstance, iLContext.StackFrame.Thread, this.GetType().Name );
                    DebuggerTrace.Current?.Info( "Inspection query received, handle it." );
                    this.ExecuteCore( compiledClrInspectionQuery, workList, inspectionContext, iLContext, expressionName, completionRoutine );
                    // This runs only if ExecuteCore returned normally. Anything it throws is
                    // handled by the catch below in the same way as an ExecuteCore exception.
                    ExceptionTracker.ThrowAggregateExceptionIfNeeded();
                }
                catch ( Exception e )
                {
                    // A TrackedAggregateException is traced as it is; any other exception first
                    // has context added by ExceptionTracker.
                    if ( e is not TrackedAggregateException )
                    {
                        ExceptionTracker.AddContextToException( e );
                    }

                    DebuggerTrace.Current?.Info( $"Exception thrown when handling a runtime breakpoint: {e}." );
                }
                finally
                {
                    // Clearing the context in finally keeps later trace calls from being
                    // attributed to this query's runtime instance and thread.
                    DebuggerTrace.SetContext( null, null );
                }
            }
            catch { }
        }

        /// <summary>
        /// Locals queries are not intercepted and go straight to the compiled query.
        /// </summary>
        public void GetLocalValues( DkmCompiledClrLocalsQuery compiledClrLocalsQuery, DkmWorkList workList, DkmInspectionContext inspectionContext, DkmILContext iLContext, int firstLocalIndex, int count, DkmCompletionRoutine<DkmGetLocalValuesAsyncResult> completionRoutine )
        {
            compiledClrLocalsQuery.GetLocalValues( workList, inspectionContext, iLContext, firstLocalIndex, count, completionRoutine );
        }

        /// <summary>
        /// Alias lookups are likewise delegated unchanged to the runtime instance.
        /// </summary>
        public ReadOnlyCollection<DkmClrAlias> GetAliases( DkmClrRuntimeInstance clrRuntimeInstance, DkmInspectionContext inspectionContext )
        {
            return clrRuntimeInstance.GetAliases( inspectionContext );
        }
    }
}
