/*
 * Reads one project's metrics from its aspect info and exposes them to the base class. Missing
 * info and zero counts both become null, so the view and the inherited ratios treat them as
 * unavailable.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.View.Metrics
{
    [Immutable]
    public partial class ProjectViewModel : AbstractProjectViewModel
    {
        /// <summary>
        /// Every metric is read through this project on each access, so values reflect whatever its
        /// AspectInfo holds at that moment.
        /// </summary>
        [Reference] private readonly PsProjectTargetInfo project;

        public override string ProjectName => this.project.Name;

        public override double? LinesOfCodeAvoided
        {
            get
            {
                // The second check runs only when Assembly is non-null, so a zero avoided count
                // also yields null.
                if ( this.project.AspectInfo?.Assembly == null || this.project.AspectInfo?.Assembly.TotalLinesOfCodeAvoided == 0 )
                {
                    return null;
                }
                else
                {
                    // Net savings are the avoided lines minus the lines written for PostSharp
                    // itself; for example, 500 avoided with 50 PostSharp lines gives 450.
                    return (double) (
                        this.project.AspectInfo.Assembly.TotalLinesOfCodeAvoided - this.project.AspectInfo.PostSharpLinesOfCode );
                }
            }
        }

        public override double? TotalLinesOfCode
        {
            get
            {
                // A zero count is reported as null, which also makes both inherited ratios null.
                if ( this.project.AspectInfo != null && this.project.AspectInfo.ManualLinesOfCode != 0 )
                {
                    return this.project.AspectInfo.ManualLinesOfCode;
                }
                else
                {
                    return null;
                }
            }
        }

        public override double? EnhancedTypesCount
        {
            get
            {
                if ( this.project.AspectInfo != null && this.project.AspectInfo.EnhancedTypesCount != 0 )
                {
                    return this.project.AspectInfo.EnhancedTypesCount;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
