using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services
{
    // The observer's import of the IDE's build manager ([VsImport], lost with the weaving), set at its initialization,
    // as the import aspect sets it before the initialization completes.
    internal sealed partial class BuildEventsObserver
    {
        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            this.solutionBuildManager = await IdeImports.VsAsync<IVsSolutionBuildManager2>( typeof(SVsSolutionBuildManager) );
        }
    }
}
