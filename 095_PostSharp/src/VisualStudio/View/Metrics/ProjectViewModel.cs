/*
 * Metrics row for one project that reads its counts from a referenced ProjectInfo and turns zero
 * counts into null, so the base-class ratios become null instead of dividing by zero.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;
#pragma warning disable 169

namespace PostSharp.VisualStudio.View.Metrics
{
    [Immutable]
    public class ProjectViewModel : AbstractProjectViewModel
    {
        [Reference] private readonly ProjectInfo project;

        public override string ProjectName => this.project.ProjectName;
        /// <summary>
        /// Null when there is no assembly or nothing was avoided. Otherwise it is the assembly's
        /// avoided lines minus the project's PostSharp lines: 500 minus 120 gives 380.
        /// </summary>
        public override double? LinesOfCodeAvoided => this.project.Assembly == null || this.project.Assembly.TotalLinesOfCodeAvoided == 0
                    ? null
                    : (double?)(this.project.Assembly.TotalLinesOfCodeAvoided - this.project.PostSharpLinesOfCode);
        public override double? TotalLinesOfCode => this.project.ManualLinesOfCode == 0 ? null : (double?)this.project.ManualLinesOfCode;
        public override double? EnhancedTypesCount => this.project.EnhancedTypesCount == 0 ? null : (double?)this.project.EnhancedTypesCount;
    }
}
