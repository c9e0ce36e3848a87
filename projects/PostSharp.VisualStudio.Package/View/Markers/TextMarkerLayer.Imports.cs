using Microsoft.VisualStudio.Text.Outlining;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View.Markers
{
    // The layer's import of the IDE's outlining service ([MefImport], lost with the weaving), set by its constructor: a
    // reference that completes once the package has given the IDE's services.
    internal partial class TextMarkerLayer
    {
        private void ImportOutliningManagerService()
        {
            this.outliningManagerService = new AsyncRef<IOutliningManagerService>( IdeImports.MefAsync<IOutliningManagerService>(), false );
        }
    }
}
