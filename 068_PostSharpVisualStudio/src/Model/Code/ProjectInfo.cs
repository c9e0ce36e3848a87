/*
 * Immutable snapshot bundling a project's hierarchy, its solution and the target projects with
 * their quick-action info. All four values are required at construction and cannot change
 * afterwards. The constructor is protected, so instances come only from derived classes.
 */
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Model.Code
{
    [Immutable]
    public class ProjectInfo
    {
        protected ProjectInfo([Required] IVsHierarchy vsHierarchy, [Required] EnvDTE.Solution solution, [Required] ImmutableList<EnvDTE.Project> targetProjects, [Required] ImmutableList<VisualStudio.Services.QuickAction.QuickActionContextProjectInfo> targetProjectInfos)
        {
            this.VsHierarchy = vsHierarchy;
            this.Solution = solution;
            this.TargetProjects = targetProjects;
            this.TargetProjectInfos = targetProjectInfos;
        }

        /// <summary>
        /// Each property is marked [Reference], so in the PostSharp model it points to an object
        /// outside this one rather than a child it owns.
        /// </summary>
        [Reference]
        public IVsHierarchy VsHierarchy { get; }

        [Reference]
        public EnvDTE.Solution Solution { get; }

        [Reference]
        public ImmutableList<EnvDTE.Project> TargetProjects { get; }

        [Reference]
        public ImmutableList<VisualStudio.Services.QuickAction.QuickActionContextProjectInfo> TargetProjectInfos { get; }
    }
}
