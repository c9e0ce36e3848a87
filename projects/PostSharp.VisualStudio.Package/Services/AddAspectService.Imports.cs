using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Services
{
    // The service's imports (lost with the weaving): the IDE's shell ([VsImport]), a reference that completes once the
    // package has given the IDE's services, and the package's quick-action provider and context factory.
    internal partial class AddAspectService
    {
        public AddAspectService()
        {
            this.quickActionProvider = (QuickActionProvider) OwnServiceRepository.RunTimeInstance.GetService( typeof(QuickActionProvider) );
            this.shell = new AsyncRef<IVsUIShell>( IdeImports.VsAsync<IVsUIShell>( typeof(SVsUIShell) ), false );
            this.contextFactory = AsyncRef<RoslynContextFactory>.Service<RoslynContextFactory>();
        }
    }
}
