using System.Threading.Tasks;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View.Markers
{
    // The manager's imports (lost with the weaving), set before its initialization, as the import aspects set them
    // before the initialization completes: the package's document table, workspace service and editor options. The
    // manager starts its initialization once constructed, as [AsyncInitializedObjectAspect] does, after its imports.
    internal sealed partial class TextMarkerManager
    {
        public TextMarkerManager()
        {
            _ = this.ImportThenInitializeAsync();
        }

        private async Task ImportThenInitializeAsync()
        {
            try
            {
                this.DocumentTable = (IDocumentTable) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(IDocumentTable) );
                this.WorkspaceService = (IWorkspaceService) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(IWorkspaceService) );
                this.EditorOptions = (IEditorOptions) await OwnServiceRepository.RunTimeInstance.GetServiceAsync( typeof(IEditorOptions) );
            }
            finally
            {
                this.BeginInitialize();
            }
        }
    }
}
