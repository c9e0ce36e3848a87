/*
 * Supplies the fixed "Total" row by returning stored solution-wide values, which are never null.
 * Only a zero total makes the base ratios null for this row.
 */
namespace PostSharp.VisualStudio.View.Metrics
{
    public class SolutionViewModel : AbstractProjectViewModel
    {
        /// <summary>
        /// Stored as plain doubles, so a zero reaches the base class as 0 rather than as null,
        /// unlike in ProjectViewModel.
        /// </summary>
        private readonly double linesOfCodeAvoided;
        private readonly double totalLinesOfCode;
        private readonly double enhancedTypesCount;

        public override double? LinesOfCodeAvoided
        {
            get
            {
                return linesOfCodeAvoided;
            }
        }
    
        public override string ProjectName
        {
            get
            {
                return "Total";
            }
        }
    
        public override double? TotalLinesOfCode
        {
            get
            {
                return totalLinesOfCode;
            }
        }
    
        public override double? EnhancedTypesCount
        {
            get
            {
                return enhancedTypesCount;
            }
        }
    }
}
