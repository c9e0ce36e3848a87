// Stands in for Microsoft.VisualStudio.Debugger.Clr.DkmClrAppDomain of the IDE debugger's engine API (Concord), which
// NuGet does not serve: an application domain of a CLR runtime instance. The extension only keys its wrapper on it.
namespace Microsoft.VisualStudio.Debugger.Clr
{
    public partial class DkmClrAppDomain
    {
    }
}
