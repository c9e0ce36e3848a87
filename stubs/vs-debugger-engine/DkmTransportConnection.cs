// Stands in for Microsoft.VisualStudio.Debugger.DefaultPort.DkmTransportConnection of the IDE debugger's engine API
// (Concord, not served): the connection to the debugged machine over which custom messages travel; its flags say whether
// message parameters must travel as bytes.
namespace Microsoft.VisualStudio.Debugger.DefaultPort
{
    public partial class DkmTransportConnection
    {
        public DkmTransportConnectionFlags Flags { get; set; }
    }

    [System.Flags]
    public enum DkmTransportConnectionFlags
    {
        None = 0,
        NeedsByteArraySerializer = 1
    }
}
