using Microsoft.VisualStudio.CorDebugInterop;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;

namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// A runtime (CLR) instance of the debugged process, as the engine gives it.
    /// </summary>
    internal interface IRuntimeInstance
    {
        /// <summary>
        /// Creates a disabled breakpoint at an IL offset of a method, for one thread or (<paramref name="thread"/> <c>null</c>) all.
        /// </summary>
        IRuntimeBreakpoint CreateBreakpoint(IRuntimeThread thread, IRuntimeModuleInstance moduleInstance, DkmClrMethodId methodId,
            int nativeOffset, int ilOffset, DkmDataItem dataItem);

        IRuntimeProcess Process { get; }

        /// <summary>
        /// The modules of a file name (e.g. <c>mscorlib.dll</c>) loaded in the runtime instance.
        /// </summary>
        IRuntimeModuleInstance[] FindModulesByName(string searchKey);

        /// <summary>
        /// Makes sure the runtime library's debugger interop class is loaded in the debuggee (as seen from a thread).
        /// </summary>
        bool EnsureDebuggerInteropClassLoaded(IRuntimeThread thread);

        ICorDebugProcess GetCorProcess();
    }
}
