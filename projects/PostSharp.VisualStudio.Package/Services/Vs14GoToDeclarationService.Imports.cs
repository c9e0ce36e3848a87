using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services
{
    // The service's import of the IDE's Roslyn workspace ([MefImport], lost with the weaving): a reference that
    // completes once the package has given the IDE's services.
    internal partial class Vs14GoToDeclarationService
    {
        public Vs14GoToDeclarationService()
        {
            this.workspace = new AsyncRef<VisualStudioWorkspace>( IdeImports.MefAsync<VisualStudioWorkspace>(), false );
        }
    }
}
