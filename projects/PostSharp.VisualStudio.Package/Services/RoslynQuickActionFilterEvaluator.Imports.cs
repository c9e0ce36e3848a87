using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services
{
    // The evaluator's imports (lost with the weaving): the package's workspace service, and its context factory, a
    // reference that completes when the package's service repository gives it.
    internal partial class RoslynQuickActionFilterEvaluator
    {
        public RoslynQuickActionFilterEvaluator()
        {
            this.workspaceService = (IWorkspaceService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) );
            this.contextFactory = AsyncRef<RoslynContextFactory>.Service<RoslynContextFactory>();
        }
    }
}
