using Microsoft.VisualStudio.LanguageServices;

namespace PostSharp.VisualStudio.Services.Language
{
    // The services the parsing service imports (lost with the weaving), taken in a constructor as 034's older snapshot
    // of the class (Package/Services/Language) takes them; the locator keeps creating it without arguments.
    public partial class RoslynCodeParsingService
    {
        public RoslynCodeParsingService()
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
