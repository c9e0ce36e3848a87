// Stands in for Microsoft.VisualStudio.Debugger.DefaultPort.DkmTransportConnection of the IDE debugger's engine API
// (Concord, not served): the connection to the debugged machine over which custom messages travel. 093 only passes it on.
namespace Microsoft.VisualStudio.Debugger.DefaultPort
{
    public class DkmTransportConnection
    {
    }
}
