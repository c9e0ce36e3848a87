/*
 * Wraps a Concord runtime instruction breakpoint as IRuntimeBreakpoint, with one cached wrapper
 * per breakpoint held in a weak table. The properties read the breakpoint's instruction address.
 * When it is a CLR instruction address, they return its module, method id and offsets, re-wrapped
 * as runtime interfaces where needed. Otherwise they fall back to null or -1. ToString resolves
 * the method definition through the reflection provider for the breakpoint's runtime instance.
 */
using Microsoft.VisualStudio.CorDebugInterop;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    class DkmRuntimeInstructionBreakpointWrapper : IRuntimeBreakpoint
    {
        static ConditionalWeakTable<DkmRuntimeInstructionBreakpoint, DkmRuntimeInstructionBreakpointWrapper> instances = new ConditionalWeakTable<DkmRuntimeInstructionBreakpoint, DkmRuntimeInstructionBreakpointWrapper>();
        
        public static IRuntimeBreakpoint Get(DkmRuntimeInstructionBreakpoint breakpoint)
        {
            if (breakpoint == null)
            {
                return null;
            }

            return instances.GetValue(breakpoint, (i) => new DkmRuntimeInstructionBreakpointWrapper(i));
        }

        public DkmRuntimeInstructionBreakpoint DkmRuntimeInstructionBreakpoint { get; }

        public Guid SourceId => this.DkmRuntimeInstructionBreakpoint.SourceId;

        public IRuntimeThread Thread => DkmThreadWrapper.Get(this.DkmRuntimeInstructionBreakpoint.Thread);

        /// <summary>
        /// A runtime instance that is not a CLR one becomes null through 'as', and Get passes that
        /// null straight back.
        /// </summary>
        public IRuntimeInstance RuntimeInstance => DkmClrRuntimeInstanceWrapper.Get(this.DkmRuntimeInstructionBreakpoint.InstructionAddress.RuntimeInstance as DkmClrRuntimeInstance);

        public IRuntimeModuleInstance ModuleInstance => DkmClrModuleInstanceWrapper.Get((this.DkmRuntimeInstructionBreakpoint.InstructionAddress as DkmClrInstructionAddress)?.ModuleInstance);

        public DkmClrMethodId? MethodId => (this.DkmRuntimeInstructionBreakpoint.InstructionAddress as DkmClrInstructionAddress)?.MethodId;

        /// <summary>
        /// For a non-CLR address the null from 'as' falls through to ?? and gives -1; a CLR address
        /// with native offset 16 gives 16.
        /// </summary>
        public int NativeOffset => (int?)(this.DkmRuntimeInstructionBreakpoint.InstructionAddress as DkmClrInstructionAddress)?.NativeOffset ?? -1;
        
        public int IlOffset => (int?)(this.DkmRuntimeInstructionBreakpoint.InstructionAddress as DkmClrInstructionAddress)?.ILOffset ?? -1;

        public DkmRuntimeInstructionBreakpointWrapper(DkmRuntimeInstructionBreakpoint breakpoint)
        {
            this.DkmRuntimeInstructionBreakpoint = breakpoint;
        }

        public void Enable()
        {
            this.DkmRuntimeInstructionBreakpoint.Enable();
        }

        public void Disable()
        {
            // Disable is skipped once the breakpoint is marked unloaded, while Enable calls
            // through without such a check.
            if (!this.DkmRuntimeInstructionBreakpoint.IsUnloaded)
            {
                this.DkmRuntimeInstructionBreakpoint.Disable();
            }
        }

        public override string ToString()
        {
            // The provider is chosen by the breakpoint's runtime instance, so ToString relies on
            // RuntimeInstance and ModuleInstance resolving for this breakpoint.
            IReflectionProvider reflectionProvider = DebuggerExtension.GetReflectionProvider(this.RuntimeInstance);
            IReflectedModule module = reflectionProvider.GetModule(this.ModuleInstance);

            return string.Format("[Offset={0}; Method={1}",
                this.IlOffset,
                module.GetMethodDef(this.MethodId?.Token ?? 0));
        }
    }
}
