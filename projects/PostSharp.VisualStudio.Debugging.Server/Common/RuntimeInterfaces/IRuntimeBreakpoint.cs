using System;
using Microsoft.VisualStudio.Debugger.Clr;

namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// A breakpoint of the engine at an IL offset of a method.
    /// </summary>
    internal interface IRuntimeBreakpoint
    {
        IRuntimeInstance RuntimeInstance { get; }

        /// <summary>
        /// The component that created the breakpoint.
        /// </summary>
        Guid SourceId { get; }

        /// <summary>
        /// The thread the breakpoint is set for, or <c>null</c> for all threads.
        /// </summary>
        IRuntimeThread Thread { get; }

        IRuntimeModuleInstance ModuleInstance { get; }

        DkmClrMethodId? MethodId { get; }

        int IlOffset { get; }

        void Enable();

        void Disable();
    }
}
