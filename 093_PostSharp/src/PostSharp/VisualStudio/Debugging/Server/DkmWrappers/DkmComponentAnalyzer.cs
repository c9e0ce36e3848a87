/*
 * Decides whether the current debugger component runs on the monitor side or the IDE side by
 * probing a CLR runtime instance, then caches the answer per component.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    class DkmComponentAnalyzer
    {
        /// <summary>
        /// The cache is keyed by the current component id only. The runtime instance passed in
        /// matters on the first call for a component, and later calls return the cached answer.
        /// </summary>
        private static ConcurrentDictionary<Guid, DkmComponentType> componentTypeCache = new ConcurrentDictionary<Guid, DkmComponentType>();

        public static DkmComponentType GetComponentType( IRuntimeInstance runtimeInstance )
        {
            // The cast assumes the runtime instance came from the CLR runtime wrapper. Any other
            // implementation throws InvalidCastException here.
            var clrRuntimeInstance = ((DkmClrRuntimeInstanceWrapper) runtimeInstance).DkmClrRuntimeInstance;
            
            return componentTypeCache.GetOrAdd(
                DkmComponentManager.CurrentComponentId,
                ( id ) =>
                {
                    try
                    {
                        // Success is taken to mean the monitor side, and only the
                        // managed-helper-thread error code means the IDE side. Any other exception
                        // propagates, nothing is cached, and the next call probes again.
                        var corProcess = clrRuntimeInstance.GetCorProcess();
                        return DkmComponentType.Monitor;

                    }
                    catch ( DkmException ex ) when ( ex.Code == DkmExceptionCode.E_CLRDBG_CURRENTLY_IN_MANAGED_HELPER_THREAD )
                    {
                        return DkmComponentType.IDE;
                    }
                } );
            
            
        }
        
    }
}
