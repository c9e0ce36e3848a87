/*
 * Intercepts forwarded custom debugger messages and switches debugger tracing on or off when a
 * message carries this extension's source id and the trace-manager request code. Every other
 * message is passed further down the chain unchanged.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// Handles debugger trace control messages on the remote machine.
    /// </summary>
    class DebuggerTraceManager : IDkmCustomMessageForwardReceiver
    {
        /// <summary>
        /// Holds the flags from the most recent matching request.
        /// </summary>
        DebuggerTraceManagerOptions _options;

        public DkmCustomMessage SendLower( DkmCustomMessage customMessage )
        {
            if ( customMessage.SourceId == DebuggerExtensionIds.SourceId && customMessage.MessageCode == (int) DebuggerInteropMessageCodes.DebuggerTraceManagerRequest )
            {
                // Parameter1 is unboxed to int and then cast to the flags enum, so it must hold a
                // boxed int.
                this._options = (DebuggerTraceManagerOptions) (int) customMessage.Parameter1;

                if ( this._options.HasFlag( DebuggerTraceManagerOptions.EnableDebuggerTrace ) )
                {
                    DebuggerTrace.Enable();
                }
                else
                {
                    DebuggerTrace.Disable();
                }

                // A handled request is not forwarded; the caller receives null.
                return null;
            }
            else
            {
                return customMessage.SendLower();
            }
        }
    }
}
