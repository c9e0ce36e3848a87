/*
 * Pushes the stepper settings to debugged processes. Processes join a list when created and leave
 * it on exit. On creation, and on each options change, the current options are encoded as a bit
 * mask and sent down the debugger component chain as a custom message.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.VisualStudio.Debugging.Server;

namespace PostSharp.VisualStudio.Package.Services.Debugger
{
    internal class ProcessMonitorDebuggerService : BaseDebuggerService, IDkmProcessCreateNotification, IDkmProcessExitNotification
    {
        /// <summary>
        /// Processes between their create and exit notifications.
        /// </summary>
        private readonly List<DkmProcess> processes = new List<DkmProcess>();

        protected override void OnDebuggerOptionsChanged()
        {
            foreach ( DkmProcess process in this.processes )
            {
                // Unloaded processes are skipped, but they stay listed until OnProcessExit removes
                // them.
                if ( !process.IsUnloaded )
                    this.SendOptions( process );
            }
        }

        private void SendOptions( DkmProcess process )
        {
            // Starts with no flags. With StepOverAspects on, the mask is EnableAttachToAspects,
            // sent as its integer value with message code 1.
            StepperOptions options = 0;

            if ( this.DebuggerOptions.StepOverAspects )
                options |= StepperOptions.EnableAttachToAspects;

            var message = DkmCustomMessage.Create( process.Connection, process, StepperDebuggerService.SourceId, 1, (int)options, null );

            try
            {
                // Only NotImplementedException is ignored. Other exceptions reach the caller:
                // OnProcessCreate logs them, but the options-change loop does not catch them.
                message.SendLower();
            }
            catch ( System.NotImplementedException )
            {
            }
        }

        void IDkmProcessCreateNotification.OnProcessCreate( DkmProcess process, DkmWorkList workList,
                                                            DkmEventDescriptor eventDescriptor )
        {
            try
            {
                this.processes.Add( process );
                this.SendOptions( process );
            }
            catch ( Exception ex )
            {
                this.WriteLine( "Error in OnProcessCreate: " + ex.Message );
            }
        }

        void IDkmProcessExitNotification.OnProcessExit( DkmProcess process, int exitCode, DkmEventDescriptor eventDescriptor )
        {
            try
            {
                this.processes.Remove( process );
            }
            catch ( Exception ex )
            {
                this.WriteLine( "Error in OnProcessExit: " + ex.Message );
            }
        }
    }
}
