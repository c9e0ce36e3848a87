using Microsoft.VisualStudio.Debugger.Stepping;
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// A thread of the debugged process (also a key of the thread-specific breakpoints).
    /// </summary>
    internal interface IRuntimeThread
    {
        IRuntimeProcess Process { get; }

        /// <summary>
        /// The innermost frame of the thread, or <c>null</c> where the thread no longer exists.
        /// </summary>
        StackFrame? GetTopStackFrame(IReflectionProvider reflectionProvider);

        /// <summary>
        /// Starts a step of the extension from where the thread stands.
        /// </summary>
        IRuntimeStepper NewStep(IRuntimeInstance runtimeInstance, DkmStepKind stepKind, DkmStepUnit stepUnit = DkmStepUnit.Statement);

        /// <summary>
        /// The thread's stack (bottom first), its asynchronous calls and its application domain.
        /// </summary>
        RuntimeThreadState CaptureThreadState(IReflectionProvider reflectionProvider, IRuntimeInstance runtimeInstance);

        /// <summary>
        /// The step running on the thread, or <c>null</c>.
        /// </summary>
        IRuntimeStepper GetActiveStepper();
    }
}
