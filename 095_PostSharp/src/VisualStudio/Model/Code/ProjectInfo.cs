/*
 * Holds an immutable snapshot of a project's context: its hierarchy, the solution, and the target
 * projects together with their quick-action descriptions.
 */
using System.Collections.Immutable;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.QuickAction;


namespace PostSharp.VisualStudio.Model.Code
{
    [Immutable]
    public class ProjectInfo
    {
        /// <summary>
        /// [Reference] marks each property as a reference to an outside object and not a child
        /// owned by this one. Immutability therefore covers these properties, not the Visual Studio
        /// objects they point to.
        /// </summary>
        [Reference]
        public IVsHierarchy VsHierarchy { get; }

        [Reference]
        public EnvDTE.Solution Solution { get; }

        [Reference]
        public ImmutableList<EnvDTE.Project> TargetProjects { get; }

        [Reference]
        public ImmutableList<QuickActionContextProjectInfo> TargetProjectInfos { get; }

        /// <summary>
        /// Protected, so only derived types construct it, and [Required] rejects null for each
        /// argument.
        /// </summary>
        protected ProjectInfo(
            [Required] IVsHierarchy vsHierarchy,
            [Required] EnvDTE.Solution solution,
            [Required] ImmutableList<EnvDTE.Project> targetProjects,
            [Required] ImmutableList<QuickActionContextProjectInfo> targetProjectInfos
        )
        {
            this.VsHierarchy = vsHierarchy;
            this.Solution = solution;
            this.TargetProjects = targetProjects;
            this.TargetProjectInfos = targetProjectInfos;
        }
    }
}
