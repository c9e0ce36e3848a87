/*
 * Represents the solution-wide "Total" row, returning counts stored per instance instead of
 * reading a project.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.View.Metrics
{
    [Immutable]
    public partial class SolutionViewModel : AbstractProjectViewModel
    {
        private readonly double linesOfCodeAvoided;
        private readonly double totalLinesOfCode;
        private readonly double enhancedTypesCount;

        /// <summary>
        /// The stored double is never null, so the inherited ratios return null only when the total
        /// is zero.
        /// </summary>
        public override double? LinesOfCodeAvoided => this.linesOfCodeAvoided;

        public override string ProjectName => "Total";

        public override double? TotalLinesOfCode => this.totalLinesOfCode;
        public override double? EnhancedTypesCount => this.enhancedTypesCount;
    }
}
