// Stands in for what the IDE-side debugger client's process monitor and symbol service use of the IDE debugger's engine
// API (Concord, not served), beside DkmProcess.cs, DkmThread.cs and DkmClr.cs: the runtimes of a process and whether it
// has ended, the event of a process notification, the modules of a CLR runtime, and a module's symbols (DkmModule),
// whose reader the engine hands out by interface. Data holders: the host (a test) sets what the engine would report.
// Only what the client uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.VisualStudio.Debugger
{
    public partial class DkmProcess
    {
        public List<DkmRuntimeInstance> RuntimeInstances { get; } = new List<DkmRuntimeInstance>();

        public DkmRuntimeInstance[] GetRuntimeInstances() => this.RuntimeInstances.ToArray();

        public bool IsUnloaded { get; set; }
    }

    /// <summary>
    /// The event of a notification (process start or exit), which the client only receives.
    /// </summary>
    public partial class DkmEventDescriptor
    {
    }

    /// <summary>
    /// The symbols of a module, once the engine has loaded them.
    /// </summary>
    public partial class DkmModule
    {
        private readonly object symbolReader;

        public DkmModule( object symbolReader )
        {
            this.symbolReader = symbolReader;
        }

        /// <summary>
        /// The symbol reader, as the COM interface of <paramref name="interfaceId"/>.
        /// </summary>
        public object GetSymbolInterface( Guid interfaceId ) => this.symbolReader;
    }
}

namespace Microsoft.VisualStudio.Debugger.Clr
{
    public partial class DkmClrRuntimeInstance
    {
        public DkmClrModuleInstance[] GetModuleInstances() => this.Modules.OfType<DkmClrModuleInstance>().ToArray();
    }

    public partial class DkmClrModuleInstance
    {
        /// <summary>
        /// The module's symbols, or <c>null</c> while the engine has none.
        /// </summary>
        public DkmModule Module { get; set; }
    }
}
