// Stands in for the IDE's Roslyn workspace, Microsoft.VisualStudio.LanguageServices.VisualStudioWorkspace (its assembly
// is not served): the host's workspace of the open solution, with the two calls of its own that the extension makes.
// Only the IDE makes a real one; a test host derives from it.
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.LanguageServices
{
    public abstract class VisualStudioWorkspace : Workspace
    {
        protected VisualStudioWorkspace( HostServices hostServices ) : base( hostServices, WorkspaceKind.Host )
        {
        }

        /// <summary>Opens the editor at the definition of <paramref name="symbol"/>.</summary>
        public abstract bool TryGoToDefinition( ISymbol symbol, Project project, CancellationToken cancellationToken );

        /// <summary>The IDE's project hierarchy node of a workspace project.</summary>
        public abstract IVsHierarchy GetHierarchy( ProjectId projectId );
    }
}
