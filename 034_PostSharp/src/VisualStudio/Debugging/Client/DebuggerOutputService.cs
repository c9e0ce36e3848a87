/*
 * Intercepts custom debugger messages passed up the component chain: those with the debugger
 * extension's source id and code 20 are written to output and consumed, others are forwarded
 * higher.
 */
using System;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Services;

namespace PostSharp.VisualStudio.Debugging.Client
{
    [SafeAsyncInitializedObject]
    internal class DebuggerOutputService : BaseDebuggerService, IDkmCustomMessageCallbackReceiver
    {
        public DkmCustomMessage SendHigher( DkmCustomMessage customMessage )
        {
            try
            {
                if ( customMessage.SourceId == DebuggerExtension.SourceId &&
                     customMessage.MessageCode == 20 )
                {
                    // Parameter1 is cast to string; returning null keeps the message from reaching
                    // higher components.
                    this.WriteLine( (string) customMessage.Parameter1 );
                    return null;
                }
                else
                {
                    return customMessage.SendHigher();
                }
            }
            catch ( Exception e ) when ( !(e is OperationCanceledException ) )
            {
                // Failures other than cancellation are reported and swallowed; cancellation
                // propagates through the filter.
                PostSharp.Settings.ErrorHandling.ExceptionHandler.OnException( e );
                return null;
            }
        }
    }
}
