/*
 * Answers sequence-point requests from the remote debugger component and passes every other custom
 * message up the chain. SendHigher picks out code 10 messages whose source is
 * DebuggerExtension.SourceId and hands them to ProcessGetMethodSequencePointsRequest. That method
 * finds the CLR module instance, reads the method's sequence points through the module's unmanaged
 * symbol reader, and replies with code 11. A failed request is reported to ExceptionHandler,
 * logged, and answered with null instead of throwing.
 */
using Microsoft.DiaSymReader;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.Settings;
using PostSharp.VisualStudio.Debugging.Server;
using PostSharp.VisualStudio.Debugging.Server.Messaging;
using PostSharp.VisualStudio.Services;
using System;

namespace PostSharp.VisualStudio.Debugging.Client
{
    /// <summary>
    ///  A debugger service running within DEVENV.exe but providing services to the remote component <see cref="DebuggerExtension"/>. 
    /// </summary>
    [SafeAsyncInitializedObject]
    class SymbolsDebuggerService : BaseDebuggerService, IDkmCustomMessageCallbackReceiver
    {
       

        public DkmCustomMessage SendHigher(DkmCustomMessage customMessage)
        {
            try
            {
                // Messages from any other source are not inspected and go straight to
                // customMessage.SendHigher.
                if (customMessage.SourceId == DebuggerExtension.SourceId)
                {
                    switch (customMessage.MessageCode)
                    {
                        // Code 10 is the only code handled here. Other codes from the extension
                        // leave the switch and are forwarded up the chain like foreign messages.
                        case 10:
                            try
                            {
                                return this.ProcessGetMethodSequencePointsRequest(customMessage);
                            }
                            catch (Exception exception)
                            {
                                // This also catches the InvalidOperationException thrown when no
                                // module matches. The request is answered with null and does not
                                // reach the outer catch.
                                ExceptionHandler.OnException(exception);
                                this.WriteLine("Exception thrown when handling method sequence points request: {0}.", exception.ToString());
                                return null;
                            }
                    }
                }

                return customMessage.SendHigher();
            }
            catch (Exception e) when(!(e is OperationCanceledException))
            {
                // OperationCanceledException is excluded by the filter, so cancellation still
                // propagates to the caller. Any other failure becomes a null reply.
                ExceptionHandler.OnException(e);
                return null;
            }
        }

        private DkmCustomMessage ProcessGetMethodSequencePointsRequest(DkmCustomMessage requestMessage)
        {
            var requestData = requestMessage.DeserializeParameter<GetMethodSequencePointsRequest>();

            // find module instance
            DkmClrModuleInstance module = null;
            // Searches every module of the matching runtime instance. The first module whose app
            // domain, base address and MVID all match wins, and the break below also leaves the
            // outer loop.
            foreach (var runtimeInstance in requestMessage.Process.GetRuntimeInstances())
            {
                if (runtimeInstance.Id.InstanceId == requestData.RuntimeInstanceId)
                {
                    if (runtimeInstance is DkmClrRuntimeInstance clrInstance)
                    {
                        foreach (DkmClrModuleInstance moduleOfAppDomain in ((DkmRuntimeInstance) clrInstance).GetModuleInstances())
                        {
                            // A module with no app domain compares as -1, so it can only match a
                            // request whose AppDomainId is -1.
                            if ((moduleOfAppDomain.AppDomain?.Id ?? -1) == requestData.AppDomainId &&
                                moduleOfAppDomain.BaseAddress == requestData.ModuleBaseAddress && requestData.ModuleMvid == moduleOfAppDomain.Mvid)
                            {
                                module = moduleOfAppDomain;
                                break;
                            }
                        }

                        if (module != null)
                        {
                            break;
                        }
                    }
                }
            }

            if (module == null)
            {
                throw new InvalidOperationException($"Requested module instance not found: appDomain={requestData.AppDomainId} mvid={requestData.ModuleMvid} baseAddress={requestData.ModuleBaseAddress}.");
            }

            // A module instance with no loaded module has no symbol reader to ask, so the request
            // is answered with null.
            if (module.Module == null)
            {
                return null;
            }

            // find method task
            ISymUnmanagedMethod method;
            // Any nonzero HRESULT, not only failures, ends the request with a null reply.
            int result = ((ISymUnmanagedReader) module.Module.GetSymbolInterface(typeof(ISymUnmanagedReader).GUID)).GetMethod(requestData.MethodToken, out method);
            if (result != 0)
            {
                return null;
            }

            // get number of points
            int numberOfSequencePoints;
            result = method.GetSequencePointCount(out numberOfSequencePoints);
            if (result != 0)
            {
                return null;
            }

            // A method with no sequence points gets a null reply rather than an empty response.
            if (numberOfSequencePoints <= 0)
            {
                return null;
            }

            int[] offsets = new int[numberOfSequencePoints];
            ISymUnmanagedDocument[] documents = new ISymUnmanagedDocument[numberOfSequencePoints];
            int[] lines = new int[numberOfSequencePoints];
            int[] columns = new int[numberOfSequencePoints];
            int[] endLines = new int[numberOfSequencePoints];
            int[] endColumns = new int[numberOfSequencePoints];
            // The capacity is passed in and the actual count is written back into the same
            // variable. The loops below therefore use the count returned by the reader.
            result = method.GetSequencePoints(numberOfSequencePoints, out numberOfSequencePoints, offsets, documents, lines, columns, endLines, endColumns);
            if (result != 0)
            {
                return null;
            }

            // get documents
            var sequencePoints = new SequencePoint[numberOfSequencePoints];
            // One buffer is reused for every document and grows only when a URL needs more than
            // its current size.
            var urlChars = new char[256];
            for (int i = 0; i < numberOfSequencePoints; i++)
            {
                // If either GetUrl call fails, url stays null, but the sequence point is still
                // added.
                string url = null;
                int length;
                // Calling with a zero-size buffer asks only for the required length.
                if (documents[i].GetUrl(0, out length, null) == 0)
                {
                    if (length > urlChars.Length)
                    {
                        urlChars = new char[length];
                    }

                    if (documents[i].GetUrl(urlChars.Length, out length, urlChars) == 0)
                    {
                        // The count is clamped to the buffer, and a trailing null is dropped. For
                        // example, a reported length of 8 ending in '\0' yields a 7-character
                        // string.
                        length = Math.Min(length, urlChars.Length);
                        if (length > 0 && urlChars[length - 1] == '\0')
                        {
                            length--;
                        }

                        // Interning lets sequence points from the same document share one string
                        // instance.
                        url = string.Intern(new string(urlChars, 0, length));
                    }
                }

                sequencePoints[i] = new SequencePoint(offsets[i], url, lines[i], columns[i], endLines[i], endColumns[i]);
            }

            // send message back
            var responseData = new GetMethodSequencePointsResponse(sequencePoints);
            // The reply uses the request's connection, process and source id, with code 11 marking
            // it as the response.
            return CustomMessageHelper.CreateSerializedMessage(requestMessage.Connection, requestMessage.Process, requestMessage.SourceId,
                11, responseData);
        }


    }
}
