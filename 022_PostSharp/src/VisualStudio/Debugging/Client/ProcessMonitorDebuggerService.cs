/*
 * Keeps track of the processes being debugged, pushes the current stepper options to the debugger
 * extension component in each one, and relays exception notifications that component sends back
 * up. When a process is created, it is stored under its unique id and sent the options at once.
 * When it exits, it is removed. When the options change, every stored process that is not unloaded
 * receives them again. Options travel downward as a custom message with code 1, whose integer
 * parameter packs flags. Upward messages with the extension's source id and code 2 become
 * exception reports and get a code 2 reply; all other upward messages are forwarded higher.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Sdk.User;
using PostSharp.Settings;
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Debugging.Server.Messaging;
using PostSharp.VisualStudio.Services;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Client
{
    /// <summary>
    ///  A debugger service running within DEVENV.exe but providing services to the remote component <see cref="DebuggerExtension"/>. 
    /// </summary>
    [SafeAsyncInitializedObject]
    class ProcessMonitorDebuggerService : BaseDebuggerService,
        IDkmProcessCreateNotification,
        IDkmProcessExitNotification,
        IDkmCustomMessageCallbackReceiver
    {
        /// <summary>
        /// Live processes keyed by DkmProcess.UniqueId: filled on create, emptied on exit, and
        /// enumerated whenever the options change.
        /// </summary>
        readonly Dictionary<Guid, DkmProcess> processes = new Dictionary<Guid, DkmProcess>();



        protected override void OnDebuggerOptionsChanged()
        {
            // Send options to all processes
            foreach (var process in this.processes.Values)
            {
                // Unloaded processes still in the dictionary are skipped rather than messaged.
                if (!process.IsUnloaded)
                {
                    this.SendOptions(process);
                }
            }
        }

        private void SendOptions(DkmProcess process)
        {
            // While no options are cached nothing is sent, so a process created then receives
            // options only on a later OnDebuggerOptionsChanged.
            if (this.CachedDebuggerOptions != null)
            {
                // Flags are ORed from the cached booleans; for example, StepOverAspects and
                // DebuggerTraceWindow both true with extensions enabled yields exactly those two
                // flags.
                StepperOptions stepperOptions = StepperOptions.None;
                if (this.CachedDebuggerOptions.StepOverAspects)
                {
                    stepperOptions |= StepperOptions.StepOverAspects;
                }
                if (this.CachedDebuggerOptions.DebuggerExtensionsDisabled)
                {
                    stepperOptions |= StepperOptions.DebuggerExtensionsDisabled;
                }
                if (this.CachedDebuggerOptions.DebuggerTraceWindow)
                {
                    stepperOptions |= StepperOptions.DebuggerTraceWindow;
                }
                // Code 1 with the flags cast to int as the parameter, addressed to the extension's
                // source id on this process's connection.
                var optionsMessage = DkmCustomMessage.Create(process.Connection, process, DebuggerExtension.SourceId,
                       1, (int) stepperOptions, null);

                try
                {
                    // Failures are only logged, so one failing process neither breaks the loop
                    // over all processes nor the process-create notification.
                    optionsMessage.SendLower();
                }
                catch (Exception e)
                {
                    this.WriteLine("Exception thrown when sending options to StepperDebuggerService: {0}.", e.ToString());
                }
            }
        }


        void IDkmProcessCreateNotification.OnProcessCreate(DkmProcess process, DkmWorkList workList, DkmEventDescriptor eventDescriptor)
        {
            // The process is registered before sending, so later option changes reach it as well.
            this.processes.Add(process.UniqueId, process);
            this.SendOptions(process);
        }

        void IDkmProcessExitNotification.OnProcessExit(DkmProcess process, int exitCode, DkmEventDescriptor eventDescriptor)
        {
            try
            {
                this.processes.Remove(process.UniqueId);
            }
            catch (ObjectDisposedException)
            {
                // The Debugger.UniqueId raises an exception when the process is disposed.
                // Cannot imagine how the dictionary can be broken by an ObjectDisposedException, but I'm a paranoid.
                // So let's search by value.
                Guid? foundKey = null;
                foreach (var pair in this.processes)
                {
                    if (pair.Value == process)
                    {
                        foundKey = pair.Key;
                        break;
                    }
                }

                // If the process was never registered, nothing is removed and the exit is ignored.
                if (foundKey.HasValue)
                {
                    this.processes.Remove(foundKey.Value);
                }
            }
        }


        /// <summary>
        /// Only code 2 from the extension's source id is handled here. A failure inside its handler
        /// is logged and yields a null reply, while any other exception except cancellation goes to
        /// ExceptionHandler; cancellation propagates.
        /// </summary>
        DkmCustomMessage IDkmCustomMessageCallbackReceiver.SendHigher(DkmCustomMessage customMessage)
        {
            try
            {
                if (customMessage.SourceId == DebuggerExtension.SourceId)
                {
                    switch (customMessage.MessageCode)
                    {
                        case 2:
                            try
                            {
                                return this.ProcessExceptionNotification(customMessage);
                            }
                            catch (Exception exception)
                            {
                                this.WriteLine("Exception thrown when handling exception notification: {0}.", exception.ToString());
                                return null;
                            }
                    }
                }

                // Messages this service does not handle continue to the next component upward.
                return customMessage.SendHigher();
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                ExceptionHandler.OnException(e);
                return null;
            }
        }



        private DkmCustomMessage ProcessExceptionNotification(DkmCustomMessage customMessage)
        {
            // The serialized ExceptionNotification parameter is wrapped and reported through
            // ExceptionPackager using the debugging-server adapter.
            var clientException = new DebuggingServerException(customMessage.DeserializeParameter<ExceptionNotification>());
            var adapter = new DebuggingServerExceptionAdapter();

            ExceptionPackager.ReportException(clientException, adapter);

            // Reply code 2 carries no parameters and reuses the request's connection, process and
            // source id as an acknowledgment.
            var replyMessage = DkmCustomMessage.Create(customMessage.Connection, customMessage.Process, customMessage.SourceId, 2, null, null);
            return replyMessage;

            // No need to call the base service.
        }
    }
}
