/*
 * Holds a thread's app domain with its stack frames and async frames, all set once in the
 * constructor through get-only properties.
 */
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Native.Development;
using System;

namespace PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces
{
    internal struct RuntimeThreadState
    {
        public IRuntimeAppDomain AppDomain { get; }

        public StackFrame[] StackFrames { get; }

        public AsyncFrame[] AsyncFrames { get; }

        public RuntimeThreadState(
            IRuntimeAppDomain appDomain,
            StackFrame[] stackFrames,
            AsyncFrame[] asyncFrames)
        {
            AppDomain = appDomain;
            StackFrames = stackFrames;
            AsyncFrames = asyncFrames;
        }
    }
}
