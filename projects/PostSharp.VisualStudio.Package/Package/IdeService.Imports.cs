using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Package
{
    // The service's imports of the IDE's shells ([VsImport], lost with the weaving): references that complete once the
    // package has given the IDE's services.
    partial class IdeService
    {
        public IdeService()
        {
            this.uiShell = new AsyncRef<IVsUIShell>( IdeImports.VsAsync<IVsUIShell>( typeof(SVsUIShell) ), false );
            this.shell = new AsyncRef<IVsShell>( IdeImports.VsAsync<IVsShell>( typeof(SVsShell) ), false );
        }
    }
}
