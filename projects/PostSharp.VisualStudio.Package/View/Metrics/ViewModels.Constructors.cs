using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.View.Metrics
{
    // The constructors that 034's view models lost, with the arguments in the order the metrics control passes them.
    public partial class SolutionViewModel
    {
        public SolutionViewModel( double totalLinesOfCode, double linesOfCodeAvoided, double enhancedTypesCount )
        {
            this.totalLinesOfCode = totalLinesOfCode;
            this.linesOfCodeAvoided = linesOfCodeAvoided;
            this.enhancedTypesCount = enhancedTypesCount;
        }
    }

    public partial class ProjectViewModel
    {
        public ProjectViewModel( PsProjectTargetInfo project )
        {
            this.project = project;
        }
    }
}
