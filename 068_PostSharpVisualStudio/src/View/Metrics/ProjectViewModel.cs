/*
 * Adapts a ProjectInfo to the metrics row, reading its counts on each access. Zero counts are
 * turned into null, so the base ratios and the view treat them as absent.
 */
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model.Aspects;
namespace PostSharp.VisualStudio.View.Metrics
{
    public class ProjectViewModel : AbstractProjectViewModel
    {
        [Reference]
        private readonly ProjectInfo project;
    
        public override string ProjectName
        {
            get
            {
                return this.project.ProjectName;
            }
        }
    
        public override double? LinesOfCodeAvoided
        {
            get
            {
                // A missing assembly or a zero avoided total yields null. Otherwise
                // PostSharpLinesOfCode is subtracted, so 500 avoided minus 120 gives 380.
                if (project.Assembly == null || project.Assembly.TotalLinesOfCodeAvoided == 0)
                    return null;
    
                return (double) (project.Assembly.TotalLinesOfCodeAvoided - project.PostSharpLinesOfCode);
            }
        }
    
        public override double? TotalLinesOfCode
        {
            get
            {
                // Zero manual lines become null, which makes both base ratios null for this
                // project.
                if (project.ManualLinesOfCode == 0)
                    return null;
    
                return (double) project.ManualLinesOfCode;
            }
        }
    
        public override double? EnhancedTypesCount
        {
            get
            {
                if (project.EnhancedTypesCount == 0)
                    return null;
    
                return (double) project.EnhancedTypesCount;
            }
        }
    }
}
