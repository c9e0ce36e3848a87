using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.Language
{
    // The constructor the code parsing service calls, which no part holds: the builder looks up the aspects of the
    // elements it meets in the given finder (the solution model), for the active target of the document's project.
    internal partial class RoslynEnhancedCodeElementsBuilder
    {
        public RoslynEnhancedCodeElementsBuilder( IFindAspectReferences aspectReferencesFinder, PsProjectTargetId activeProject )
        {
            this.aspectReferencesFinder = aspectReferencesFinder;
            this.activeProject = activeProject;
        }
    }
}
