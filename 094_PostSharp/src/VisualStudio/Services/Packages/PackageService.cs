/*
 * Tells whether a package is installed in a Visual Studio project, creates tasks that install it,
 * and loads and saves the chosen installation options in a solution-level project document. The
 * installed check looks at the MSBuild import property first, then assembly references, then
 * NuGet. Install requests go to either the NuGet service or the file-system repository service,
 * depending on the method. Folder repository paths may be stored relative to the solution: they
 * are resolved to absolute paths on load and turned back into relative paths on save. Both
 * back-end services are lazy and are only created on first use of their Value.
 */
namespace PostSharp.VisualStudio.Services.Packages
{
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using PostSharp.Patterns.Contracts;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Sdk;
    using PostSharp.Settings;
    using PostSharp.Settings.Wizard.Progress;
    using PostSharp.VisualStudio.Services.DataSources;
    using PostSharp.VisualStudio.Services.Packages.FileSystem;
    using PostSharp.VisualStudio.Services.Packages.NuGet;
    using PostSharp.VisualStudio.Services.Serialization;
    using PostSharp.VisualStudio.Utils;
    using System;
    using System.ComponentModel.Composition;
    using System.IO;

    [Export(typeof(IPackageService))]
    [Export(typeof(IPackageExtensionService))]
    [Immutable]
    internal sealed class PackageService : IPackageService, IPackageExtensionService, IDisposable
    {
        /// <summary>
        /// Used only to reach the current solution, for its options document and its file or
        /// directory path.
        /// </summary>
        [Reference] private readonly DTE2 dte;
        [Reference] private readonly Lazy<FileSystemRepositioryPackageService> fileSystemService;
        /// <summary>
        /// IsPackageInstalled, IsMethodAvailable and OnIdeInitialized all read Value, so any of
        /// them forces creation of the NuGet service.
        /// </summary>
        [Reference] private readonly Lazy<INuGetService> nugetService;

        [ImportingConstructor]
        public PackageService([NotNull] Lazy<INuGetService> nugetService, [NotNull] Lazy<FileSystemRepositioryPackageService> fileSystemService)
        {
            this.nugetService = nugetService;
            this.fileSystemService = fileSystemService;
            this.dte = (DTE2) ServiceProvider.GlobalProvider.GetService(typeof(SDTE));
        }

        public bool IsPackageInstalled([NotNull] Project project, [NotNull] DependencySpec package)
        {
            // If we don't know whether the package is installed, we return false rather than true,
            // to be conservative. We rather make a lot of noise than let the user without any help.
            if (package.RequiresPostSharpTargetsImported)
            {
                // When no accessor is available, the targets-import check is skipped and the
                // answer rests only on references and NuGet.
                IProjectAccessor projectAccessor = project.GetProjectAccessor();

                if (projectAccessor == null)
                {
                    TraceUtility.TraceInformation("Cannot get {0}. Checking assembly references only.", "IProjectAccessor");
                }
                else
                {
                    // A missing property gives null through the ?. operator, which is unequal to
                    // "True", so the project counts as not importing the targets; the comparison
                    // ignores case, so "true" also passes.
                    bool imports = String.Equals(projectAccessor.ExecuteRead<Microsoft.Build.Evaluation.ProjectProperty>(project, msBuildProject => ((Microsoft.Build.Evaluation.Project) msBuildProject).GetProperty("PostSharp30Imported"))?.EvaluatedValue, "True", StringComparison.OrdinalIgnoreCase);
                    if (!imports)
                    {
                        TraceUtility.TraceInformation("PostSharp.targets is not imported.");
                        return false;
                    }
                }
            }

            // The NuGet service is asked only when the reference check fails and NuGet is
            // available.
            if (project.IsLibraryReferenced(package))
            {
                // We were able to prove that the package is installed, and it is configured.
                return true;
            }
            else if (this.nugetService.Value.IsServiceAvailable)
            {
                return this.nugetService.Value.IsPackageInstalled(project, package);
            }
            else
            {
                // With neither proof available the result is false, keeping the conservative rule
                // stated above.
                return false;
            }
        }

        public IProgressTask CreateInstallPackageTask([NotNull] Project targetProject, [NotNull] DependencySpec package, [NotNull] InstallPackageOptions installOptions)
        {
            switch (installOptions.Method)
            {
                case PackageInstallationMethods.NuGet:
                    return this.nugetService.Value.CreateInstallPackageTask(targetProject, package);

                // Folder and NewFolder share one path and differ only in the options passed on;
                // the NuGet branch ignores RepositoryRootPath and StoreRelativePath.
                case PackageInstallationMethods.Folder:
                case PackageInstallationMethods.NewFolder:
                    return this.fileSystemService.Value.CreateInstallPackageTask(targetProject, package, installOptions.RepositoryRootPath, installOptions.StoreRelativePath);

                default:
                    // Any other enum value, such as an undefined integer cast to the enum, throws.
                    throw new InvalidOperationException(string.Format("Unknown installation method: {0}", installOptions.Method));
            }
        }

        public InstallPackageOptions LoadInstallPackageOptions(string solutionPath)
        {
            // Passing false does not create the document, so a solution without one yields null,
            // meaning no saved options.
            ProjectDocument document = ProjectDocument.GetInstance(this.dte.Solution, false);
            if (document == null)
            {
                return null;
            }

            InstallPackageOptions options = document.GetInstallPackageOptions();
            if (options == null)
            {
                return null;
            }

            // Only folder methods carry a repository path; NuGet options are returned as stored.
            if (options.Method == PackageInstallationMethods.Folder || options.Method == PackageInstallationMethods.NewFolder)
            {
                // Folder options without a root path are unusable, so they are treated as if
                // nothing had been saved.
                if (string.IsNullOrEmpty(options.RepositoryRootPath))
                {
                    return null;
                }

                if (!Path.IsPathRooted(options.RepositoryRootPath))
                {
                    // A path supplied by the caller takes precedence; otherwise the directory of
                    // the open solution is used.
                    if (string.IsNullOrEmpty(solutionPath))
                    {
                        solutionPath = this.dte.Solution.GetDirectorySafe();
                        if (solutionPath == null)
                        {
                            throw new UserException("Cannot determine path to current solution file, please try to restart Visual Studio.");
                        }
                    }

                    RepositoryPath repositoryPath = RepositoryPath.FromRelativePath(options.RepositoryRootPath, solutionPath);
                    // The loaded options object is changed in place, so callers always receive an
                    // absolute path for folder methods.
                    options.RepositoryRootPath = repositoryPath.AbsolutePathToRepositoryFile;
                }
            }

            return options;
        }

        public void SaveInstallPackageOptions(InstallPackageOptions options)
        {
            // Passing true creates the document when it is absent; if it is still null, the
            // options are silently not saved.
            ProjectDocument document = ProjectDocument.GetInstance(this.dte.Solution, true);
            if (document == null)
            {
                return;
            }

            // Only rooted folder paths with StoreRelativePath set are converted; relative paths,
            // or paths with the flag off, are stored as given.
            if ((options.Method == PackageInstallationMethods.Folder || options.Method == PackageInstallationMethods.NewFolder) &&
                Path.IsPathRooted(options.RepositoryRootPath) && options.StoreRelativePath)
            {
                string solutionFileName = this.dte.Solution.GetFileNameSafe();
                if (solutionFileName == null)
                {
                    throw new UserException("Cannot determine path to current solution file, please try to restart Visual Studio.");
                }

                RepositoryPath repositoryPath = new RepositoryPath(options.RepositoryRootPath);
                // A new object is built so that the caller's options keep their absolute path; the
                // relative path is computed against the solution directory, which is where
                // LoadInstallPackageOptions resolves it.
                options = new InstallPackageOptions()
                {
                    RepositoryRootPath = repositoryPath.GetRelativePath(Path.GetDirectoryName(solutionFileName)),
                    StoreRelativePath = options.StoreRelativePath,
                    Method = options.Method
                };
            }

            document.SetInstallPackageOptions(options);
            // Saving right after setting means each call persists at once.
            document.Save();
        }

        public bool IsMethodAvailable(PackageInstallationMethods method)
        {
            switch (method)
            {
                case PackageInstallationMethods.NuGet: return this.nugetService.Value.IsServiceAvailable;
                // Folder methods need no external service, so they are always offered; values not
                // listed return false.
                case PackageInstallationMethods.Folder: return true;
                case PackageInstallationMethods.NewFolder: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Nothing is owned here, so there is nothing to release.
        /// </summary>
        void IDisposable.Dispose() 
        {
        }

        [Dispatched]
        void IPackageExtensionService.OnIdeInitialized()
        {
            // Reading Value here creates the lazy NuGet service if it does not exist yet, then
            // initializes it once the IDE reports it is ready.
            this.nugetService.Value.Initialize();
        }
    }
}
