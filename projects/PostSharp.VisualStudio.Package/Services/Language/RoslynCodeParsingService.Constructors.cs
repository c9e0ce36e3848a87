using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Language
{
    // The services the parsing service imports (lost with the weaving), taken in a constructor as 034's older snapshot
    // of the class (Package/Services/Language) takes them. The locator creates it without arguments: the workspace
    // service is then the package's service repository's, and the IDE's Roslyn workspace its component model's, as
    // the solution watcher takes it.
    public partial class RoslynCodeParsingService
    {
        public RoslynCodeParsingService()
            : this( (IWorkspaceService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) ),
                    ( (IComponentModel) ServiceProvider.GlobalProvider?.GetService( typeof(SComponentModel) ) )?.GetService<VisualStudioWorkspace>() )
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
