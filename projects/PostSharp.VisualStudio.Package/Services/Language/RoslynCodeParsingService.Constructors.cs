using System.Threading.Tasks;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Language
{
    // The services the parsing service imports (lost with the weaving), taken in a constructor as 034's older snapshot
    // of the class (Package/Services/Language) takes them. The locator creates it without arguments: the workspace
    // service is then the package's service repository's, and the IDE's Roslyn workspace (a component-model import)
    // is set once the package has given the IDE's services; the initialization does not read it, so it does not wait
    // for it.
    public partial class RoslynCodeParsingService
    {
        public RoslynCodeParsingService()
            : this( (IWorkspaceService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) ), null )
        {
            _ = this.ImportWorkspaceAsync();
        }

        public RoslynCodeParsingService( IWorkspaceService modelService, VisualStudioWorkspace workspace )
        {
            this.modelService = modelService;
            this.workspace = workspace;
            this.BeginInitialize();
        }

        private async Task ImportWorkspaceAsync() => this.workspace = await IdeImports.MefAsync<VisualStudioWorkspace>();
    }
}
