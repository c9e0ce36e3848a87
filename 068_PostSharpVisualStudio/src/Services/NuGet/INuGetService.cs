using PostSharp.HQ.Wizard.Progress;
using System;
using System.Threading.Tasks;
using System.Threading;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.NuGet
{
    /// <summary>
    /// A wrapper arround the NuGet API.
    /// </summary>
    public interface INuGetService
    {
        /// <summary>
        /// Gets a value indicating whether the NuGet API is available.
        /// </summary>
        bool IsServiceAvailable { get; }

        /// <summary>
        /// Finds the latest version of a NuGet package.
        /// </summary>
        /// <param name="project">Project in which the package needs to be resolved (e.g. by target framework).</param>
        /// <param name="package">Package to search.</param>
        /// <returns>
        /// A <see cref="Version" />, or <c>null</c> if the package cannot be found.
        /// </returns>
        Version GetPackageCurrentVersion( Project project, DependencySpec package );

        IProgressTask CreateInstallPackageTask( Project project, DependencySpec package );

        /// <summary>
        /// Installs a NuGet package in a given project.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <param name="package">Package.</param>
        Task InstallPackageAsync( Project project, DependencySpec package, bool displayWaitDialog, CancellationToken cancellationToken );

        /// <summary>
        /// Returns <c>true</c> is a given NuGet package is installed in a given project.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <param name="package">Package.</param>
        /// <returns><c>true</c> if the package is installed, otherwise <c>false</c>.</returns>
        bool IsPackageInstalled( Project project, DependencySpec package );
    }
}
