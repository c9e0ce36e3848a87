/*
 * Defines the read-only shape of one row in the code-metrics view. Subclasses supply a name and
 * raw counts as nullable doubles, and this class derives two ratios from them, returning null
 * whenever a needed count is missing.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.View.Metrics
{
    [Immutable]
    public abstract class AbstractProjectViewModel
    {
        public abstract string ProjectName { get; }

        public abstract double? LinesOfCodeAvoided { get; }

        /// <summary>
        /// Share of hand-written code that aspects avoided. It is null unless the total is nonzero
        /// and the avoided count is present; for example, 300 avoided over 700 total gives about
        /// 0.43.
        /// </summary>
        public double? LinesOfCodeAvoidedRatio
        {
            get
            {
                if ( this.TotalLinesOfCode.GetValueOrDefault() == 0 || !this.LinesOfCodeAvoided.HasValue )
                {
                    return null;
                }
                else
                {
                    return this.LinesOfCodeAvoided / this.TotalLinesOfCode;
                }
            }
        }

        /// <summary>
        /// The avoided lines are added back into the denominator to measure against the code that
        /// would exist without aspects, so 300 / (700 + 300) gives 0.3.
        /// </summary>
        public double? LinesOfCodeSavedRatio
        {
            get
            {
                if ( this.TotalLinesOfCode.GetValueOrDefault() == 0 || !this.LinesOfCodeAvoided.HasValue )
                {
                    return null;
                }
                else
                {
                    return this.LinesOfCodeAvoided / (this.TotalLinesOfCode + this.LinesOfCodeAvoided);
                }
            }
        }

        public abstract double? TotalLinesOfCode { get; }

        public abstract double? EnhancedTypesCount { get; }
    }
}
