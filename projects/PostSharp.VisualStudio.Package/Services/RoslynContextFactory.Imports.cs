using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View;

namespace PostSharp.VisualStudio.Services
{
    // The factory's imports (lost with the weaving), set at its initialization as the import aspects set them before the
    // initialization completes: the IDE's Roslyn workspace ([MefImport]) and the package's document table.
    internal partial class RoslynContextFactory
    {
        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            this.workspace = await IdeImports.MefAsync<VisualStudioWorkspace>();
            this.documentTable = (IDocumentTable) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(IDocumentTable) );
        }
    }
}
