/*
 * Answers the PostSharp debugger extension's request for an asynchronous call stack inside the
 * Visual Studio debugger component chain. SendHigher accepts only custom messages from the server
 * extension's source id, sends the GetAsyncCallStackRequest code to
 * ProcessRequestGetAsyncCallStack, and forwards every other message up the chain unchanged. The
 * handler does not evaluate anything itself. It compiles a C# expression that calls
 * PostSharpDebuggerInterop.GetAsyncCallStack() in the debuggee, in the context of the given
 * thread's top frame, and returns the compiled query in a response message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Evaluation.ClrCompilation;
using Microsoft.VisualStudio.Debugger.Native;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Debugging.Client
{
    internal class CompiledQueryDebuggerService : BaseDebuggerService, IDkmCustomMessageCallbackReceiver
    {
        public DkmCustomMessage SendHigher( DkmCustomMessage customMessage )
        {
            // Messages from any other source skip the switch and go straight to the forwarding
            // call at the end.
            if (customMessage.SourceId == Server.DebuggerExtension.SourceId)
            {
                try
                {
                    // The raw integer is cast to the server's enum, so an unknown value still
                    // lands in the default branch.
                    var messageCode = (Server.CustomMessageCode) customMessage.MessageCode;

                    switch (messageCode)
                    {
                        case Server.CustomMessageCode.GetAsyncCallStackRequest:
                            // Failures while building the query are logged and answered with null,
                            // so they never reach the outer handler.
                            try
                            {
                                return this.ProcessRequestGetAsyncCallStack( customMessage );
                            }
                            catch (Exception ex)
                            {
                                this.WriteLine("Exception thrown when handling GetAsyncCallStack query request offset request: {0}.", ex.ToString());
                                return null;
                            }

                        // Codes this service does not handle are passed on to the next component
                        // unchanged.
                        default:
                            return customMessage.SendHigher();
                    }
                }
                catch ( Exception e )
                {
                    // ExceptionHandler decides whether to rethrow; when it returns false,
                    // execution falls through and the message is forwarded as if it had not been
                    // handled.
                    if ( ExceptionHandler.OnException( e ) )
                    {
                        throw;
                    }
                }
            }

            return customMessage.SendHigher();
        }

        /// <summary>
        /// Parameter1 must be the DkmRuntimeInstance and Parameter2 the DkmThread to compile
        /// against; any other type makes the cast throw InvalidCastException, which SendHigher logs
        /// before returning null.
        /// </summary>
        DkmCustomMessage ProcessRequestGetAsyncCallStack( DkmCustomMessage customMessage )
        {
            // Create a DkmLanguage instance initialized with the pertinent Language GUID.
            DkmLanguage language = DkmLanguage.Create( "C#", new DkmCompilerId(DkmVendorId.Microsoft, DkmLanguageId.CSharp) );

            // Create the expression that produces the method call.
            DkmLanguageExpression expr = DkmLanguageExpression.Create(
                language,
                DkmEvaluationFlags.TreatAsExpression,
                "PostSharp.Extensibility.PostSharpDebuggerInterop.GetAsyncCallStack()",
                null );

            // You may need an inspection context for completion of the query.Initializing 
            // it with the runtime instance and thread from the "parent" inspection context 
            // should be sufficient for simple queries.
            DkmInspectionContext inspectionContext = DkmInspectionContext.Create(
                DkmInspectionSession.Create( customMessage.Process, null ),
                (DkmRuntimeInstance)customMessage.Parameter1,
                (DkmThread) customMessage.Parameter2,
                100, // timeout
                DkmEvaluationFlags.TreatAsExpression | DkmEvaluationFlags.ForceRealFuncEval,
                DkmFuncEvalFlags.None,
                10, // radix
                language,
                null );

            // The following values are returned by reference.
            string errorText;
            // Filled by CompileExpression and sent back as the response's first parameter.
            DkmCompiledClrInspectionQuery query;

            // Get an instruction address.
            var existingInstructionAddress = ( (DkmThread) customMessage.Parameter2).GetTopStackFrame().InstructionAddress as DkmClrInstructionAddress;

            // The compilation context is the top frame's own method with both offsets set to zero;
            // if that frame is not a CLR frame, the as-cast yields null, the property access
            // throws, and SendHigher logs the exception.
            var instructionAddress = DkmClrInstructionAddress.Create( existingInstructionAddress.RuntimeInstance, existingInstructionAddress.ModuleInstance, existingInstructionAddress.MethodId, 0, 0, null );

            expr.CompileExpression( instructionAddress, inspectionContext, out errorText, out query );

            // The response reuses the request's connection, process and source id, and carries the
            // CompiledClrInspectionQueryResponse code.
            return DkmCustomMessage.Create(
                customMessage.Connection, customMessage.Process,
                customMessage.SourceId, (int) Server.CustomMessageCode.CompiledClrInspectionQueryResponse,
                query, null );
        }
    }
}
