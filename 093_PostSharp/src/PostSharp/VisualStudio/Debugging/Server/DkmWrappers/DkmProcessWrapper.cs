/*
 * Wraps a Concord process as IRuntimeProcess, keeping one wrapper per process in a weak table, and
 * reports whether Just My Code is on in the process's engine settings.
 */
using Microsoft.VisualStudio.Debugger;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    class DkmProcessWrapper : IRuntimeProcess
    {
        static ConditionalWeakTable<DkmProcess, DkmProcessWrapper> instances = new ConditionalWeakTable<DkmProcess, DkmProcessWrapper>();

        public static IRuntimeProcess Get(DkmProcess process)
        {
            // There is no null check here, and GetValue throws ArgumentNullException for a null
            // key.
            return instances.GetValue(process, (i) => new DkmProcessWrapper(i));
        }

        public DkmProcess DkmProcess { get; }

        public bool IsJustMyCodeEnabled => DkmProcess.EngineSettings.IsJustMyCodeEnabled;

        public DkmProcessWrapper(DkmProcess process)
        {
            this.DkmProcess = process;
        }
    }
}
