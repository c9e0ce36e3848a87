/*
 * Adapts a Concord CLR runtime instance to IRuntimeInstance, handing out one cached wrapper per
 * runtime instance through a weak table, so a wrapper lives only as long as its runtime object.
 * Breakpoint creation, module lookup and process access all go through the wrapped object. Their
 * results come back as other wrapper types, and the interface arguments passed in are cast back to
 * the concrete Dkm wrappers to reach the underlying Concord objects. The interop-class check
 * caches only a successful load, so a failed load can be retried.
 */
using Microsoft.VisualStudio.CorDebugInterop;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    class DkmClrRuntimeInstanceWrapper : IRuntimeInstance
    {
        /// <summary>
        /// Keys are held weakly, so a wrapper is dropped once its runtime instance is collected,
        /// and while the key lives the same wrapper is returned each time.
        /// </summary>
        static readonly ConditionalWeakTable<DkmClrRuntimeInstance, DkmClrRuntimeInstanceWrapper> instances = new ConditionalWeakTable<DkmClrRuntimeInstance, DkmClrRuntimeInstanceWrapper>();

        public static IRuntimeInstance Get(DkmClrRuntimeInstance runtimeInstance)
        {
            // Null is answered here and never reaches the table, which rejects null keys.
            if (runtimeInstance == null)
            {
                return null;
            }

            return instances.GetValue(runtimeInstance, (i) => new DkmClrRuntimeInstanceWrapper(i));
        }

        public DkmClrRuntimeInstance DkmClrRuntimeInstance { get; }

        private DkmClrRuntimeInstanceWrapper(DkmClrRuntimeInstance clrRuntimeInstance)
        {
            this.DkmClrRuntimeInstance = clrRuntimeInstance;
        }

        /// <summary>
        /// Thread and module are unwrapped with 'as', so a wrapper of another type passes null; the
        /// offsets are cast to uint, so -1 would become 4294967295.
        /// </summary>
        public IRuntimeBreakpoint CreateBreakpoint(IRuntimeThread thread, IRuntimeModuleInstance module, DkmClrMethodId methodId, int nativeOffset, int ilOffset, DkmDataItem dataItem)
        {
            return DkmRuntimeInstructionBreakpointWrapper.Get(
                DkmRuntimeInstructionBreakpoint.Create(DebuggerExtension.SourceId, (thread as DkmThreadWrapper)?.DkmThread,
                    DkmClrInstructionAddress.Create(this.DkmClrRuntimeInstance,
                        (module as DkmClrModuleInstanceWrapper)?.DkmModuleInstance, methodId, (uint)nativeOffset, (uint)ilOffset, null),
                    false, dataItem));
        }

        /// <summary>
        /// Volatile so that a true written by one thread is seen by others; nothing resets it to
        /// false.
        /// </summary>
        volatile bool debuggerInteropClassLoaded;

        public bool EnsureDebuggerInteropClassLoaded(IRuntimeThread thread)
        {
            if (this.debuggerInteropClassLoaded)
            {
                return true;
            }

            // The thread must be a DkmThreadWrapper or the cast throws. Two threads can both reach
            // this call before the flag is set, and only a true result is cached, so a failed load
            // is tried again on the next call.
            bool result = MonitorQueryManager.EnsureDebuggerInteropClassLoaded(this.DkmClrRuntimeInstance, ((DkmThreadWrapper)thread).DkmThread);

            if (result)
            {
                this.debuggerInteropClassLoaded = true;
            }

            return result;
        }

        public IRuntimeModuleInstance[] FindModulesByName(string searchKey)
        {
            List<IRuntimeModuleInstance> results = new List<IRuntimeModuleInstance>();

            // Modules that are not CLR module instances are skipped, so the array can be shorter
            // than the search result, or empty.
            foreach (var moduleInstance in this.DkmClrRuntimeInstance.FindModulesByName(searchKey))
            {
                if (moduleInstance is DkmClrModuleInstance clrModuleInstance)
                {
                    results.Add(DkmClrModuleInstanceWrapper.Get(clrModuleInstance));
                }
            }

            return results.ToArray();
        }

        public ICorDebugProcess GetCorProcess()
        {
            return this.DkmClrRuntimeInstance.GetCorProcess();
        }

        public IRuntimeProcess Process => DkmProcessWrapper.Get(((DkmRuntimeInstance)this.DkmClrRuntimeInstance).Process);
    }
}
