using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Language
{
    // The language service's import of the IDE's Roslyn workspace ([MefImport], lost with the weaving), set at its
    // initialization, as the import aspect sets it before the initialization completes.
    internal partial class RoslynLanguageService
    {
        public RoslynLanguageService()
        {
            // What [AsyncInitializedObjectAspect] does once the instance is constructed.
            this.BeginInitialize();
        }

        protected override async Task InitializeAsync( CancellationToken cancellationToken )
        {
            this.workspace = await IdeImports.MefAsync<VisualStudioWorkspace>();
        }
    }
}
