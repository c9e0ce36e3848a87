/*
 * Defines the read-only metrics for one row of the project metrics view and derives two ratios
 * from the abstract counts that subclasses supply. Both ratios return null when the total lines
 * are null or zero, or when the avoided lines are null.
 */
using PostSharp.Patterns.Threading;
namespace PostSharp.VisualStudio.View.Metrics
{
    [Immutable]
    public abstract class AbstractProjectViewModel
    {
        public abstract string ProjectName
        {
            get;
        }
    
        public abstract double? LinesOfCodeAvoided
        {
            get;
        }
    
        public abstract double? TotalLinesOfCode
        {
            get;
        }
    
        public abstract double? EnhancedTypesCount
        {
            get;
        }
    
        public double? LinesOfCodeAvoidedRatio
        {
            get
            {
                // Treating a null total as zero also prevents division by zero.
                if ((TotalLinesOfCode ?? 0) == 0 || LinesOfCodeAvoided == null)
                    return null;
    
                return LinesOfCodeAvoided / TotalLinesOfCode;
            }
        }
    
        public double? LinesOfCodeSavedRatio
        {
            get
            {
                if ((TotalLinesOfCode ?? 0) == 0 || LinesOfCodeAvoided == null)
                    return null;
    
                // Avoided lines are measured against total plus avoided. For example, 300 avoided
                // and 900 total give 300 / 1200 = 0.25, while LinesOfCodeAvoidedRatio gives 300 /
                // 900 ≈ 0.33.
                return LinesOfCodeAvoided / (TotalLinesOfCode + LinesOfCodeAvoided);
            }
        }
    }
}
