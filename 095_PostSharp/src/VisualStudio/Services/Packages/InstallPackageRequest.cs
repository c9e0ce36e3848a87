/*
 * Pairs a package dependency with the project it should be installed into, as an immutable request
 * whose two values are set once in the constructor.
 */
using System.Collections.Immutable;
using PostSharp.VisualStudio.Model.ProjectSystem;
using NuGet.Versioning;
using PostSharp.Constraints;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Packages
{
    [Immutable]
    public class InstallPackageRequest
    {
        /// <summary>
        /// The contract attributes reject a null package or project before the body runs.
        /// </summary>
        public InstallPackageRequest( [Required] DependencySpec package, [Required] PsProjectInfo targetProject )
        {
            this.Package = package;
            this.TargetProject = targetProject;
        }

        [Reference]
        public DependencySpec Package { get; private set; }

        [Reference]
        public PsProjectInfo TargetProject { get; private set; }
    }
}
