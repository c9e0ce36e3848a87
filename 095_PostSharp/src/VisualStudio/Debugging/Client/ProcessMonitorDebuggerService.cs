/*
 * Keeps a table of debugged processes keyed by their unique ID and pushes the user's stepping
 * options to a lower debugger component as a custom message. Options go out when a process is
 * created and again to every loaded process whenever the options change. Entries leave the table
 * on process exit. Messages coming up from the same source are watched for exception
 * notifications, which are reported and answered, while all other messages are passed further up.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Formatters;
using Microsoft.VisualStudio.Debugger.Symbols;
using PostSharp.Sdk.User;
using PostSharp.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PostSharp.VisualStudio.Debugging.Client
{
    internal class ProcessMonitorDebuggerService : BaseDebuggerService,
        IDkmProcessCreateNotification,
        IDkmProcessExitNotification,
        IDkmCustomMessageCallbackReceiver
    {
        /// <summary>
        /// Filled in OnProcessCreate and emptied in OnProcessExit; it is the only list
        /// OnDebuggerOptionsChanged uses to resend options.
        /// </summary>
        private readonly Dictionary<Guid, DkmProcess> processes = new Dictionary<Guid, DkmProcess>();

        protected override void OnDebuggerOptionsChanged()
        {
            foreach ( DkmProcess process in this.processes.Values )
            {
                // Unloaded processes are skipped but keep their entry until the exit notification
                // removes it.
                if ( process.IsUnloaded )
                {
                    continue;
                }
                this.SendOptions( process );
            }
        }

        private void SendOptions( DkmProcess process )
        {
            // Starts with no bits and ORs in one per enabled option, so StepOverAspects plus the
            // trace window gives both of those bits and leaves SimpleStepping clear.
            Server.StepperOptions flags = (Server.StepperOptions)0;

            if ( this.DebuggerOptions.StepOverAspects )
            {
                flags |= Server.StepperOptions.StepOverAspects;
            }

            if ( this.DebuggerOptions.DebuggerExtensionsDisabled )
            {
                flags |= Server.StepperOptions.SimpleStepping;
            }

            if ( this.DebuggerOptions.DebuggerTraceWindow )
            {
                flags |= Server.StepperOptions.ServerTraceInVisualStudio;
            }

            // The flags travel as the first message parameter, converted to int, under the
            // SetDebuggerOptions code.
            DkmCustomMessage message = DkmCustomMessage.Create(
                process.Connection,
                process,
                Server.DebuggerExtension.SourceId,
                (int)Server.CustomMessageCode.SetDebuggerOptions,
                (int)flags, null );

            // A failed send is only logged, so one bad process does not stop the loop in
            // OnDebuggerOptionsChanged.
            try
            {
                message.SendLower();
            }
            catch ( Exception ex )
            {
                this.WriteLine( "Exception thrown when sending options to StepperDebuggerService: {0}.", ex.ToString() );
            }
        }



        void IDkmProcessCreateNotification.OnProcessCreate( DkmProcess process, DkmWorkList workList, DkmEventDescriptor eventDescriptor )
        {
            try
            {

                // Add throws on a duplicate ID; the catch below then reports it, and SendOptions
                // is never reached for that process.
                this.processes.Add( process.UniqueId, process );
                this.SendOptions( process );
            }
            catch ( Exception exception )
            {
                ExceptionPackager.ReportException( exception, ExceptionReportTarget.Piggyback );
            }
        }

        void IDkmProcessExitNotification.OnProcessExit( DkmProcess process, int exitCode, DkmEventDescriptor eventDescriptor )
        {
            try
            {
                try
                {
                    // A missing key makes Remove return false without throwing, so only a failed
                    // UniqueId read reaches the fallback.
                    this.processes.Remove( process.UniqueId );
                }
                catch ( ObjectDisposedException )
                {
                    // We did not succeed to read the ID because the process was probably already killed.
                    // We need to search for the right process.

                    Guid? found = null;

                    // The fallback matches the process object by reference instead of by its ID.
                    foreach ( KeyValuePair<Guid, DkmProcess> pair in this.processes )
                    {
                        if ( pair.Value == process )
                        {
                            found = pair.Key;
                            break;
                        }
                    }

                    if ( found.HasValue )
                    {
                        this.processes.Remove( found.Value );
                    }
                }
            }
            catch ( Exception exception )
            {
                ExceptionPackager.ReportException( exception, ExceptionReportTarget.Piggyback );
            }
        }

        DkmCustomMessage IDkmCustomMessageCallbackReceiver.SendHigher( DkmCustomMessage customMessage )
        {
            // Messages from any other source skip this block and go straight up at the final
            // return.
            if ( customMessage.SourceId == Server.DebuggerExtension.SourceId )
            {
                try
                {
                    switch ( (Server.CustomMessageCode)customMessage.MessageCode )
                    {
                        case Server.CustomMessageCode.ExceptionOccurred:
                            try
                            {
                                // A failure while reporting yields a null reply instead of
                                // forwarding the notification.
                                return this.ProcessExceptionNotification( customMessage );
                            }
                            catch ( Exception ex )
                            {
                                this.WriteLine( "Exception thrown when handling exception notification: {0}.", ex.ToString() );
                                return null;
                            }

                        default:
                            // Other codes from this source are forwarded unchanged.
                            return customMessage.SendHigher();
                    }
                }
                catch ( Exception e ) when ( !( e is OperationCanceledException ) )
                {
                    // Cancellation is not caught and propagates; other errors are handled and the
                    // message is then still forwarded below.
                    ExceptionHandler.OnException( e );
                }
            }

            return customMessage.SendHigher();
        }

        private DkmCustomMessage ProcessExceptionNotification( DkmCustomMessage customMessage )
        {
            DebuggingServerException exception = new DebuggingServerException(
                Server.CustomMessageHelper.DeserializeParameter<Server.ExceptionNotification>( customMessage ) );

            DebuggingServerExceptionAdapter adapter = new DebuggingServerExceptionAdapter();

            // Report the error in the normal PostSharp format.
            ExceptionPackager.ReportException( exception, adapter );

            // The reply repeats the ExceptionOccurred code with no parameters, acknowledging the
            // notification.
            return DkmCustomMessage.Create(
                customMessage.Connection,
                customMessage.Process,
                customMessage.SourceId,
                (int)Server.CustomMessageCode.ExceptionOccurred,
                null, null );
        }
    }
}
