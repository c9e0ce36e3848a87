/*
 * Per-module cache of MethodData, attached to a DkmModuleInstance as a data item and keyed by
 * method token. Each method gets one stored record per module instance, shared by every caller.
 */
using Microsoft.VisualStudio.Debugger;
using System.Collections.Concurrent;

namespace PostSharp.VisualStudio.Debugging.Server
{
    public class ModuleData : DkmDataItem
    {
        private readonly DkmModuleInstance module;
        private readonly ConcurrentDictionary<int, MethodData> methods = new ConcurrentDictionary<int, MethodData>();

        private ModuleData(DkmModuleInstance module)
        {
            this.module = module;
        }

        public MethodData GetMethodData(Microsoft.VisualStudio.Debugger.Clr.DkmClrInstructionAddress address)
        {
            MethodData method;
            // TryGetValue serves cached records. On a miss, GetOrAdd may run the factory more than
            // once under concurrent calls, but only one result is stored and returned.
            if (!methods.TryGetValue(address.MethodId.Token, out method))
            {
                return methods.GetOrAdd(address.MethodId.Token, _ => new MethodData(this, address));
            }
            
            return method;
        }

        /// <summary>
        /// Creates the cache and attaches it to the module on the first request for that module.
        /// </summary>
        public static ModuleData GetModuleData(DkmModuleInstance module)
        {
            var data = module.GetDataItem<ModuleData>();
            if (data == null)
            {
                data = new ModuleData(module);
                module.SetDataItem(DkmDataCreationDisposition.CreateNew, data);
            }

            return data;
        }
    }
}
