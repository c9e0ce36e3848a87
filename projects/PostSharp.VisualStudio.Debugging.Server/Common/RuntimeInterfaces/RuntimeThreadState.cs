using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// The frames of a thread at a stop: its call stack and the asynchronous calls awaiting on it.
    /// </summary>
    internal readonly struct RuntimeThreadState
    {
        public RuntimeThreadState(IRuntimeAppDomain appDomain, StackFrame[] stackFrames, AsyncFrame[] asyncFrames)
        {
            this.AppDomain = appDomain;
            this.StackFrames = stackFrames;
            this.AsyncFrames = asyncFrames;
        }

        public IRuntimeAppDomain AppDomain { get; }

        public StackFrame[] StackFrames { get; }

        public AsyncFrame[] AsyncFrames { get; }
    }
}
