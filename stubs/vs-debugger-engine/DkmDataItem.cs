// Stands in for Microsoft.VisualStudio.Debugger.DkmDataItem of the IDE debugger's engine API (Concord), which NuGet
// does not serve: the base of the objects the extension attaches to engine objects. Only what the code uses.
namespace Microsoft.VisualStudio.Debugger
{
    public abstract class DkmDataItem
    {
        protected virtual void OnClose()
        {
        }
    }
}
