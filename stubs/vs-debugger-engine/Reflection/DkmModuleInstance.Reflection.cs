// The metadata reader's share of the stand-in of DkmModuleInstance (the rest stands in DkmThread.cs): where the module is
// loaded and how, which the reader sends with its sequence-point request or reports with a failure. Data the host sets.
namespace Microsoft.VisualStudio.Debugger
{
    public partial class DkmModuleInstance
    {
        public ulong BaseAddress { get; set; }

        public DkmModuleFlags Flags { get; set; }

        public DkmModuleMemoryLayout MemoryLayout { get; set; }
    }

    [System.Flags]
    public enum DkmModuleFlags
    {
        None = 0
    }

    public enum DkmModuleMemoryLayout
    {
        Unknown
    }
}
