using System.Threading;
using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.SolutionOptions
{
    // The solution options' imports (lost with the weaving), set at their initialization as the import aspects set them
    // before the initialization completes: the IDE's automation object ([VsImport]) and the package's build events
    // observer.
    partial class SolutionOptions
    {
        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            this.dte = await IdeImports.VsAsync<DTE2>( typeof(SDTE) );
            this.buildEventsObserver = (BuildEventsObserver) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(BuildEventsObserver) );
        }
    }
}
