using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Language
{
    // The services the parsing service imports (lost with the weaving), taken in a constructor as 034's older snapshot
    // of the class (Package/Services/Language) takes them. The locator creates it without arguments: the workspace
    // service is then the package's service repository's (the IDE's Roslyn workspace, a component-model import, stays
    // unset).
    public partial class RoslynCodeParsingService
    {
        public RoslynCodeParsingService()
            : this( (IWorkspaceService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) ), null )
        {
        }

        public RoslynCodeParsingService( IWorkspaceService modelService, VisualStudioWorkspace workspace )
        {
            this.modelService = modelService;
            this.workspace = workspace;
            this.BeginInitialize();
        }
    }
}
