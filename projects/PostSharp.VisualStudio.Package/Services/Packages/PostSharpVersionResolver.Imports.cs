using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Packages
{
    // The resolver's import of the IDE's solution ([Import] of a VS service, lost with the weaving): a reference that
    // completes once the package has given the IDE's services.
    internal sealed partial class PostSharpVersionResolver
    {
        public PostSharpVersionResolver()
        {
            this.solution = new AsyncRef<IVsSolution>( IdeImports.VsAsync<IVsSolution>( typeof(SVsSolution) ), false );
        }
    }
}
