using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Evaluation;
using Microsoft.VisualStudio.Debugger.Stepping;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Compose;
using Microsoft.VisualStudio.Debugger.Symbols;
using System.Threading;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// A class holding various extensions to debugger classes around.
    /// </summary>
    public static class DkmExtensions
    {
        /// <summary>
        /// Gets the call stack of a given <see cref="DkmThread" />.
        /// </summary>
        /// <param name="thread">A <see cref="DkmThread" /> to get the call stack from.</param>
        /// <param name="frameCount">The number of frames to get from the stack.</param>
        /// <returns>The call stack or <c>null</c> if it failed.</returns>
        public static DkmStackWalkFrame[] GetCallStack(this DkmThread thread, int frameCount = int.MaxValue)
        {
            using (var walkContext = DkmStackWalkContext.Create(thread, null, null))
            {
                var completionEvent = DkmWorkList.Create(null);

                var frames = new List<DkmStackWalkFrame>(Math.Min(frameCount, 32));
                var errorCodes = new List<int>(Math.Min(frameCount, 32));

                walkContext.RuntimeWalkNextFrames(
                    completionEvent,
                    (uint)frameCount,
                    r =>
                    {
                        frames.AddRange(r.Frames);
                        if (r.ErrorCode != 0)
                        {
                            errorCodes.Add(r.ErrorCode);
                        }

                        // Ensure the effect of the writes is visible to the main thread.
                        Thread.MemoryBarrier();
                    });

                completionEvent.Execute();

                if (completionEvent.IsCanceled)
                {
                    DebuggerTrace.Current?.Info("Failed to obtain the call stack, worklist was canceled.");
                    return null;
                }
                if (errorCodes.Count > 0)
                {
                    for (var i = 0; i < errorCodes.Count; i++)
                    {
                        DebuggerTrace.Current?.Info(
                            $"Failed to obtain the call stack, error code {errorCodes[i]} - {(DkmExceptionCode) errorCodes[i]}.");
                    }
                    return null;
                }

                return frames.ToArray();
            }
        }

        /// <summary>
        /// Determines whether a given address is for user code.
        /// </summary>
        /// <param name="address">An address.</param>
        /// <returns><c>true</c> if the specified address is in the user code, otherwise <c>false</c>.</returns>
        public static bool IsUserCode(this DkmInstructionAddress address)
        {
            bool? isUserCode = null;

            var list = DkmWorkList.Create(null);

            address.IsUserCode(list, result =>
            {

                isUserCode = result.UserCode;
            });


            list.Execute();

            return isUserCode == true;
        }


        internal static bool IsPostSharpDll( this DkmModuleInstance module )
        {
            try
            {
                return    module != null && module.FullName != null &&
                          string.Equals( System.IO.Path.GetFileNameWithoutExtension( module.FullName ), "PostSharp", StringComparison.OrdinalIgnoreCase );
            }
            catch ( ArgumentException exception )
            {
                exception.Data["ModuleFileName"] = DiagHelpers.GetSafeFileName( module.FullName );
                exception.Data["ModulePathInvalidCharacters"] = DiagHelpers.GetInvalidPathCharacters( module.FullName );

                ExceptionTracker.TrackException( exception, false, true );

                return module.FullName.Contains( "PostSharp.dll" );
            }
        }

        /// <summary>
        /// Gets a given <see cref="DkmStackWalkFrame" /> of the current <see cref="DkmThread" />.
        /// </summary>
        /// <param name="thread">A <see cref="DkmThread"/>.</param>
        /// <param name="frameIndex">A frame index.</param>
        /// <returns>The frame at the specified index in the <see cref="DkmThread"/>.</returns>
        internal static DkmStackWalkFrame GetStackFrame(this DkmThread thread, int frameIndex)
        {
            var stack = thread.GetCallStack(frameIndex + 1);
            return stack[frameIndex];
        }

        internal static string GetFrameName(this DkmStackWalkFrame frame)
        {
            var options = new DkmFrameFormatOptions(
                DkmVariableInfoFlags.None,
                DkmFrameNameFormatOptions.None,
                DkmEvaluationFlags.None,
                100, 10);

            using (var session = DkmInspectionSession.Create(frame.Process, null))
            {
                var formattedFrame = FormatSafe(frame, session, options);
                return formattedFrame == null ? null : formattedFrame.FrameName;
            }
        }


        /// <summary>
        /// Calls <see cref="DkmStackWalkFrame.Format" /> in a safe way.
        /// </summary>
        /// <param name="frame">A <see cref="DkmStackWalkFrame" />.</param>
        /// <param name="session">A <see cref="DkmInspectionSession" />.</param>
        /// <param name="options">A <see cref="DkmFrameFormatOptions" />.</param>
        /// <returns>The instance of <see cref="DkmStackFrame" /> or <c>null</c> if an exception has occurred.</returns>
        public static DkmStackFrame FormatSafe(
            this DkmStackWalkFrame frame,
            DkmInspectionSession session,
            DkmFrameFormatOptions options)
        {
            try
            {
                return frame.Format(session, options);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Gets the IL offset at a given <see cref="DkmInstructionAddress" />.
        /// </summary>
        /// <param name="address">An instance of <see cref="DkmInstructionAddress" />.</param>
        /// <returns>The IL offset for the specified instruction.</returns>
        internal static uint GetILOffset(this DkmInstructionAddress address)
        {
            var clrAddress = address as DkmClrInstructionAddress;
            if (clrAddress != null)
            {
                return clrAddress.ILOffset;
            }
            return uint.MaxValue;
        }

        internal static DkmClrMethodId? GetMethodId(this DkmInstructionAddress address)
        {
            var clrAddress = address as DkmClrInstructionAddress;
            if (clrAddress != null)
            {
                return clrAddress.MethodId;
            }

            return null;
        }

        internal static bool IsMethod(this DkmInstructionAddress address, int token, Guid moduleGuid)
        {
            var clrAddr = address as DkmClrInstructionAddress;
            if (clrAddr == null)
                return false;

            if (clrAddr.MethodId.Token != token)
                return false;

            if ( clrAddr.ModuleInstance.Mvid != moduleGuid )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the control runtime instance in a safe manner.
        /// Resolves the multiple issues on this method. See https://aggsourcediag.visualstudio.com/VSDiagnostics/_workitems?id=464238 in microsoft.visualstudio.debugger.dll
        /// </summary>
        internal static DkmRuntimeInstance GetControllingRuntimeInstanceSafe(this DkmStepper dkmStepper)
        {
            try
            {
                return dkmStepper.GetControllingRuntimeInstance();
            }
            catch (DkmException ex)
            {
                if (ex.Code == DkmExceptionCode.E_DBG_CONNECT_SERVERDIED)
                {
                    return null;
                }

                throw;
            }
            catch ( ObjectDisposedException )
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the managed thread id for a unmanaged debugger thread.
        /// </summary>
        /// <param name="dkmThread">The debugger thread.</param>
        /// <returns>The managed thread id or <c>null</c> if it cannot be known.</returns>
        internal static int? GetManagedThreadIdSafe(this DkmThread dkmThread)
        {
            try
            {
                int tid;
                dkmThread.GetManagedThreadProperties( out tid  );
                return tid;
            }
            catch
            {
                return null;
            }
        }
    }
}
