/*
 * Connects the debugger front end with a lower component through custom messages that are sent
 * down to a process or arrive from it. ProcessMonitorDebuggerService keeps a table of live
 * processes and sends stepper option flags to each one when it is created and whenever the options
 * change. It also turns exception notifications that arrive from below into reports for the
 * exception packaging pipeline. SymbolsDebuggerService answers requests for a method's sequence
 * points by finding the matching CLR module instance and reading its symbols through
 * ISymUnmanagedReader. Both services pass messages with a different source id or an unknown code
 * further up, and they answer with null on any failure except cancellation.
 */
namespace PostSharp.VisualStudio.Debugging.Client
{
    using Microsoft.DiaSymReader;
    using Microsoft.VisualStudio.Debugger;
    using Microsoft.VisualStudio.Debugger.Clr;
    using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
    using PostSharp.Settings;
    using PostSharp.Sdk.User;
    using PostSharp.VisualStudio.Debugging.Server;
    using PostSharp.VisualStudio.Debugging.Server.Messaging;
    using PostSharp.VisualStudio.Services;
    using System;
    using System.Collections.Generic;

    [SafeAsyncInitializedObject]
    internal class ProcessMonitorDebuggerService : 
        BaseDebuggerService,
        IDkmProcessCreateNotification,
        IDkmProcessExitNotification,
        IDkmCustomMessageCallbackReceiver
    {
        /// <summary>
        /// Processes are added on creation and removed on exit, keyed by UniqueId; a second create
        /// for the same id makes Dictionary.Add throw. This table is the only way option changes
        /// reach processes that already exist.
        /// </summary>
        private readonly Dictionary<Guid, DkmProcess> processes = new Dictionary<Guid, DkmProcess>();

        /// <summary>
        /// Sends the current options again to each tracked process, skipping any that is marked as
        /// unloaded.
        /// </summary>
        protected override void OnDebuggerOptionsChanged()
        {
            foreach (var process in this.processes.Values)
            {
                if (!process.IsUnloaded)
                {
                    this.SendOptions(process);
                }
            }
        }

        private void SendOptions(DkmProcess process)
        {
            // With no options loaded, nothing is sent and the process keeps whatever flags it
            // already had.
            if (this.DebuggerOptions == null)
            {
                return;
            }

            // Starts from no flags and ORs in one bit for each enabled setting; for example,
            // StepOverAspects and DebuggerTraceWindow both on gives StepOverAspects |
            // DebuggerTraceWindow, which is sent as the integer parameter.
            StepperOptions options = 0;

            if (this.DebuggerOptions.StepOverAspects)
            {
                options |= StepperOptions.StepOverAspects;
            }
            if (this.DebuggerOptions.DebuggerExtensionsDisabled)
            {
                options |= StepperOptions.DisableDebuggerExtensions;
            }

            if ( this.DebuggerOptions.DebuggerTraceWindow )
            {
                options |= StepperOptions.DebuggerTraceWindow;
            }

            // It is possible that StepperSymbolsService is not running in the process at the moment, so we need to be robust against failures.
            var optionsMessage = DkmCustomMessage.Create(process.Connection, process, DebuggerExtension.SourceId,
                (int)DebuggerExtension.Message.SetOptions, (int)options, null);

            // A delivery failure is only logged, so creating a process or changing options goes on
            // regardless.
            try
            {
                optionsMessage.SendLower();
            }
            catch (Exception e)
            {
                this.WriteLine("Exception thrown when sending options to StepperDebuggerService: {0}.", e.ToString());
            }
        }

        /// <summary>
        /// The process is registered before its first options are sent, so later option changes
        /// reach it too; if Add throws on a duplicate id, the send is skipped.
        /// </summary>
        void IDkmProcessCreateNotification.OnProcessCreate(DkmProcess process, DkmWorkList workList, DkmEventDescriptor eventDescriptor)
        {
            this.processes.Add(process.UniqueId, process);
            this.SendOptions(process);
        }

        void IDkmProcessExitNotification.OnProcessExit(DkmProcess process, int exitCode, DkmEventDescriptor eventDescriptor)
        {
            // Removal normally goes by UniqueId; Remove on a missing key just returns false.
            try
            {
                this.processes.Remove(process.UniqueId);
            }
            catch ( ObjectDisposedException )
            {
                // If reading UniqueId fails because the process object is disposed, the key is
                // found instead by a linear search comparing references, and the entry is removed
                // only if a match turns up.
                Guid? processProxyId = null;
                foreach (var pair in this.processes)
                {
                    if ( pair.Value == process)
                    {
                        processProxyId = pair.Key;
                        break;
                    }
                }

                if ( processProxyId != null)
                {
                    this.processes.Remove(processProxyId.Value);
                }
            }
        }

        DkmCustomMessage IDkmCustomMessageCallbackReceiver.SendHigher(DkmCustomMessage customMessage)
        {
            try
            {
                // We respond to our service GUID only.
                if (customMessage.SourceId == DebuggerExtension.SourceId)
                {
                    // We need to check the message type.
                    if (customMessage.MessageCode == (int) DebuggerExtension.Message.Exception)
                    {
                        // A failure in the handler is logged and answered with null here, so it
                        // never reaches the outer catch and ExceptionHandler.
                        try
                        {
                            return this.ProcessExceptionNotification(customMessage);
                        }
                        catch ( Exception e )
                        {
                            this.WriteLine("Exception thrown when handling exception notification: {0}." , e.ToString());
                            return null;
                        }
                    }
                    else
                    {
                        // We don't recognize this message - pass it to the caller.
                        return customMessage.SendHigher();
                    }
                }
                else
                {
                    // We don't respond to this communication.
                    return customMessage.SendHigher();
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Cancellation is left out of this filter so that it propagates; every other error
                // is reported and answered with null.
                ExceptionHandler.OnException(ex);
                return null;
            }
        }

        /// <summary>
        /// Deserializes the notification, wraps it as a DebuggingServerException, hands it to the
        /// packager and replies with an acknowledgement that carries no parameters.
        /// </summary>
        private DkmCustomMessage ProcessExceptionNotification(DkmCustomMessage customMessage)
        {
            var notification =
                CustomMessageHelper.DeserializeParameter<ExceptionNotification>(customMessage);

            var debuggingServerException = new DebuggingServerException(notification);

            var adapter = new DebuggingServerExceptionAdapter();

            // Report the exception to the packaging pipeline.
            ExceptionPackager.ReportException(debuggingServerException, adapter);

            // The reply reuses the request's connection, process and source id, and keeps the same
            // Exception message code.
            return DkmCustomMessage.Create(
                customMessage.Connection,
                customMessage.Process,
                customMessage.SourceId,
                (int)DebuggerExtension.Message.Exception,
                null,
                null);
        }
    }

    [SafeAsyncInitializedObject]
    internal class SymbolsDebuggerService : BaseDebuggerService, IDkmCustomMessageCallbackReceiver
    {
        /// <summary>
        /// Routes messages the same way as the monitor service, except that a handler failure is
        /// both reported to ExceptionHandler and logged.
        /// </summary>
        public DkmCustomMessage SendHigher(DkmCustomMessage customMessage)
        {
            try
            {
                if (customMessage.SourceId == DebuggerExtension.SourceId)
                {
                    // We need to check the message type.
                    if (customMessage.MessageCode ==
                        (int)DebuggerExtension.Message.GetMethodSequencePoints)
                    {
                        try
                        {
                            return this.ProcessGetMethodSequencePointsRequest(customMessage);
                        }
                        catch (Exception e)
                        {
                            ExceptionHandler.OnException(e);
                            this.WriteLine("Exception thrown when handling method sequence points request: {0}.", e.ToString());
                            return null;
                        }
                    }
                    else
                    {
                        // We don't recognize this message - pass it to the caller.
                        return customMessage.SendHigher();
                    }
                }
                else
                {
                    // We don't respond to this communication.
                    return customMessage.SendHigher();
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                ExceptionHandler.OnException(ex);
                return null;
            }
        }

        /// <summary>
        /// A module instance matches only when the runtime instance id, AppDomain id, base address
        /// and MVID are all equal; an instance with no AppDomain is compared as -1.
        /// </summary>
        private DkmCustomMessage ProcessGetMethodSequencePointsRequest(DkmCustomMessage requestMessage)
        {
            var request = CustomMessageHelper.DeserializeParameter<GetMethodSequencePointsRequest>(requestMessage);
            DkmClrModuleInstance matchingModuleInstance = null;

            // Find the right module instance identified by the mvid (Module Version ID).
            foreach (var runtimeInstance in requestMessage.Process.GetRuntimeInstances())
            {
                // Only CLR runtime instances are searched, since only they expose module
                // instances.
                if (runtimeInstance.Id.InstanceId == request.RuntimeInstanceId &&
                    runtimeInstance is DkmClrRuntimeInstance clrRuntimeInstance)
                {
                    foreach (var mi in clrRuntimeInstance.GetModuleInstances())
                    {
                        if ((mi.AppDomain?.Id ?? -1) == request.AppDomainId
                            && mi.BaseAddress == request.ModuleBaseAddress
                            && request.ModuleMvid == mi.Mvid)
                        {
                            matchingModuleInstance = mi;
                            break;
                        }
                    }

                    // Stops scanning the other runtime instances once a match is found.
                    if (matchingModuleInstance != null)
                    {
                        break;
                    }
                }
            }

            if (matchingModuleInstance == null)
            {
                // This exception is caught in SendHigher, where it is reported and logged, and the
                // caller gets null.
                throw new InvalidOperationException(string.Format("Requested module instance not found: appDomain={0} mvid={1} baseAddress={2}.",
                    request.AppDomainId, request.ModuleMvid, request.ModuleBaseAddress));
            }

            // Null is an accepted answer here: it also comes back whenever any symbol call below
            // fails.
            if (matchingModuleInstance.Module == null)
            {
                // We don't have symbols yet.
                return null;
            }

            var symReader = (ISymUnmanagedReader) matchingModuleInstance.Module.GetSymbolInterface(
                typeof(ISymUnmanagedReader).GUID);

            // The symbol reader returns HRESULTs; any nonzero value ends the request with null
            // instead of throwing.
            if (symReader.GetMethod(request.MethodToken, out var method) != 0)
            {
                return null;
            }

            if ( method.GetSequencePointCount(out int count) != 0)
            {
                return null;
            }

            // A method with no sequence points gets null rather than an empty response.
            if (count <= 0)
            {
                return null;
            }

            // The URL buffer starts at 256 chars, is reused for every document and only ever
            // grows.
            const int lengthArrayLength = 256;
            var offsets = new int[count];
            var documents = new ISymUnmanagedDocument[count];
            var lines = new int[count];
            var columns = new int[count];
            var endLines = new int[count];
            var endColumns = new int[count];

            // count is passed in as the capacity and overwritten with the number actually written,
            // which then sizes the result array.
            if (method.GetSequencePoints(count, out count, offsets, documents, lines, columns, endLines, endColumns) != 0)
            {
                return null;
            }

            var sequencePoints = new SequencePoint[count];
            var lengthArray = new char[lengthArrayLength];

            for (var i = 0; i < count; i++)
            {
                // url stays null if either GetUrl call fails, but the sequence point is still
                // included.
                string url = null;

                // The first call passes a zero-size buffer only to learn the required length.
                if (documents[i].GetUrl(0, out var urlLength, null) == 0)
                {
                    if (urlLength > lengthArray.Length)
                    {
                        lengthArray = new char[urlLength];
                    }

                    if (documents[i].GetUrl(lengthArray.Length, out urlLength, lengthArray) == 0)
                    {
                        // The reported length is clamped to the buffer and a trailing NUL is
                        // dropped; for example, a 20-character path reported as 21 becomes a
                        // 20-character string.
                        urlLength = Math.Min(urlLength, lengthArray.Length);
                        if (urlLength > 0 && lengthArray[urlLength - 1] == '\0')
                        {
                            urlLength--;
                        }

                        // Interning lets the many points from one document share a single string
                        // instance.
                        url = string.Intern(new string(lengthArray, 0, urlLength));
                    }
                }

                sequencePoints[i] = new SequencePoint(
                    offsets[i],
                    url,
                    lines[i],
                    columns[i],
                    endLines[i],
                    endColumns[i]);
            }

            var response = new GetMethodSequencePointsResponse(
                sequencePoints);

            // The response is serialized into a message with the GetMethodSequencePointsResponse
            // code, on the request's connection and process.
            return CustomMessageHelper.CreateSerializedMessage(requestMessage.Connection, requestMessage.Process, requestMessage.SourceId,
                (int) DebuggerExtension.Message.GetMethodSequencePointsResponse, response);
        }
    }
}
