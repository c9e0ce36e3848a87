/*
 * Abstract, immutable row of metrics: subclasses supply the name and raw counts, and this base
 * class derives two ratios that come out null when data is missing.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
#pragma warning disable 169

namespace PostSharp.VisualStudio.View.Metrics
{
    [Immutable]
    public abstract class AbstractProjectViewModel
    {
        public abstract string ProjectName { get; }
        public abstract double? LinesOfCodeAvoided { get; }
        public abstract double? TotalLinesOfCode { get; }
        public abstract double? EnhancedTypesCount { get; }

        /// <summary>
        /// For example, 300 avoided and 1000 total give 0.3. A null total passes the != 0 test, but
        /// lifted division still gives null.
        /// </summary>
        public double? LinesOfCodeAvoidedRatio => TotalLinesOfCode != 0 && LinesOfCodeAvoided != null ? LinesOfCodeAvoided / TotalLinesOfCode : null;
        /// <summary>
        /// With the same 300 and 1000 this gives 300/1300, about 0.23, the avoided share of the
        /// combined total.
        /// </summary>
        public double? LinesOfCodeSavedRatio => TotalLinesOfCode != 0 && LinesOfCodeAvoided != null ? LinesOfCodeAvoided / (TotalLinesOfCode + LinesOfCodeAvoided) : null;
    }
}
