/*
 * Installs a package from a folder repository into a Visual Studio project by editing it through
 * both the DTE automation model and the loaded MSBuild project. CreateInstallPackageTask reports
 * usage and returns a progress task whose Execute runs InstallPackage on a thread-pool thread.
 * InstallPackage handles dependencies first, then adds a copy-local assembly reference, rewrites
 * its HintPath, sets a DontImportPostSharp property and imports PostSharp.targets before saving.
 * The reference, property and import edits each look for an existing entry first, so running the
 * install again leaves those entries as they are.
 */
#region

using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Exceptions;
using Microsoft.Build.Execution;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Sdk;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.WzServices;
using VSLangProj;
using Project = EnvDTE.Project;

#endregion

namespace PostSharp.VisualStudio.Services.Packages.FileSystem
{
    [Export]
    [Immutable]
    internal class FileSystemRepositioryPackageService
    {
        private void InstallPackage(Project dteProject, DependencySpec package, string repositoryPath,
                                    bool storeRelativePath)
        {
            // A package that does not allow folder installation is skipped before its dependencies
            // are visited, so none of them are installed through this path.
            if ((package.AllowedInstallationMethods & PackageInstallationMethods.Folder) !=
                PackageInstallationMethods.Folder)
            {
                TraceUtility.TraceInformation("No FileSystemPackage found for {0}", package);
                return;
            }

            // Recursion is depth first, so every dependency is handled before the package that
            // needs it. A dependency shared by two packages is visited twice, but the second visit
            // goes through the same existence checks.
            InstallDependencies(dteProject, package, repositoryPath, storeRelativePath);

            if (!DteHelpers.IsProjectSupported(dteProject))
            {
                TraceUtility.TraceInformation("Project {0} is not supported.", dteProject.GetUniqueNameSafe() ?? "null");
                return;
            }
            // Object is a VSProject only for project types that expose the VSLangProj model; any
            // other supported project ends here with a UserException.
            VSProject vsProject = dteProject.Object as VSProject; 
            if (vsProject == null)
            {
                throw new PostSharp.Sdk.UserException(string.Format("Project {0} is not supported by PostSharp.", dteProject.Name));
            }

            // The MSBuild project is matched by an exact string comparison of its full path with
            // the DTE file name. A different spelling of the same path finds nothing and leads to
            // the exception below.
            var msbuildProject =
                ProjectCollection.GlobalProjectCollection.LoadedProjects.FirstOrDefault(
                                                                                         p => p.FullPath == dteProject.FullName);

            if (msbuildProject == null)
            {
                throw new PostSharp.Sdk.UserException(string.Format("Cannot modify project {0}.", dteProject.Name));
            }
            if (!dteProject.IsLibraryReferenced(package))
            {
                string errorMessage;
                FileSystemProjectReference referenceProjectPackage = new FileSystemProjectReference(repositoryPath, package, dteProject);
                if (!referenceProjectPackage.Validate(out errorMessage))
                {
                    throw new PostSharp.Sdk.UserException(errorMessage);
                }

                // AddReference also returns null when a reference with the same file name already
                // exists, so that case throws here too.
                if (AddReference(vsProject, referenceProjectPackage.AssemblyFileName.AbsolutePathToRepositoryFile) == null)
                {
                    throw new PostSharp.Sdk.UserException(string.Format("Cannot add reference to {0} into project {1}.", package.AssemblyFileName, dteProject.Name));
                }
                var absoluteLibraryPath = referenceProjectPackage.AssemblyFileName.AbsolutePathToRepositoryFile;
                // With storeRelativePath the HintPath is written relative to the project file;
                // otherwise it stays absolute. The absolute path is still passed separately
                // because FixReferenceHintPath reads the assembly from disk.
                string referenceHintPath = null;
                if (storeRelativePath)
                {
                    // save hint path as relative path to project file
                    referenceHintPath = referenceProjectPackage.AssemblyFileName.GetRelativePath(dteProject);
                }

                // fix hint path
                FixReferenceHintPath(msbuildProject, referenceHintPath ?? absoluteLibraryPath, absoluteLibraryPath);
            }
            AddDontImportPostSharpProperty(msbuildProject);

            // For a repositoryPath of C:\repo this gives C:\repo\Tools\PostSharp.targets, which is
            // then optionally made relative to the project.
            var postSharpTargetPath = Path.Combine(repositoryPath, "Tools", "PostSharp.targets");
            if (storeRelativePath)
            {
                postSharpTargetPath = new RepositoryPath(postSharpTargetPath).GetRelativePath(dteProject);
            }

            AddPostSharpTargetsImport(msbuildProject, postSharpTargetPath);

            // The MSBuild edits are made on the in-memory project shared by the global collection,
            // so they are marked dirty before DTE saves the project and the reference list is
            // refreshed.
            msbuildProject.MarkDirty();
            dteProject.Save();
            vsProject.Refresh();
        }

        private void InstallDependencies(Project dteProject, DependencySpec package, string repositoryPath,
                                         bool storeRelativePath)
        {
            foreach (DependencySpec dependency in package.Dependencies)
            {
                InstallPackage(dteProject, dependency, repositoryPath, storeRelativePath);
            }
        }

        /// <summary>
        /// Matches on the file name without extension against each reference's Name, ignoring case:
        /// C:\repo\lib\Foo.dll counts as present if a reference named foo exists. Returns null in
        /// that case, and the new Reference otherwise.
        /// </summary>
        private Reference AddReference(VSProject vsProject, string libraryPath)
        {
            Reference reference = null;
            var libraryNameWithoutExtension = Path.GetFileNameWithoutExtension(libraryPath);
            var isLibraryReferenced = vsProject.References.Cast<Reference>()
                                               .Any(r => r.Name.Equals(libraryNameWithoutExtension, StringComparison.OrdinalIgnoreCase));
            if (!isLibraryReferenced)
            {
                reference = vsProject.References.Add(libraryPath);
                reference.CopyLocal = true;
            }
            return reference;
        }

        private static void AddPostSharpTargetsImport(Microsoft.Build.Evaluation.Project msbuildProject, string postSharpTargetPath)
        {
            // Any import whose path ends in postsharp.targets, compared in lower case and from any
            // folder, counts as present, so an import from another location stops this one from
            // being added.
            var isImportAlreadyAdded =
                msbuildProject.Xml.Imports.Any(i => i.Project.ToLowerInvariant().EndsWith("postsharp.targets"));
            if (!isImportAlreadyAdded)
            {
                // Each added import goes into a new ImportGroup of its own.
                msbuildProject.Xml.AddImportGroup().AddImport(postSharpTargetPath);
            }
        }

        private void AddDontImportPostSharpProperty(Microsoft.Build.Evaluation.Project msbuildProject)
        {
            var isDontImportPostSharpAlreadyAdded =
                msbuildProject.Xml.Properties.Any(p => p.Name.Equals("DontImportPostSharp", StringComparison.OrdinalIgnoreCase));
            if (!isDontImportPostSharpAlreadyAdded)
            {
                msbuildProject.Xml.AddProperty("DontImportPostSharp", "True");
            }
        }

        /// <summary>
        /// Reads the assembly name from the file itself, which throws if the file is missing or is
        /// not an assembly. Then it sets HintPath on the first Reference item whose evaluated
        /// Include parses to an equal name and stops there. Items with an empty or unparsable
        /// Include are traced and skipped, and if nothing matches the project is left unchanged.
        /// </summary>
        private void FixReferenceHintPath(Microsoft.Build.Evaluation.Project msbuildProject, string libraryPath,
                                          string absoluteLibraryPath)
        {
            var referenceAssemblyName = AssemblyName.GetAssemblyName(absoluteLibraryPath);
            var referenceItems = msbuildProject.GetItems("Reference");
            foreach (var referenceItem in referenceItems)
            {
                AssemblyName referenceItemAssemblyName = null;
                try
                {
                    var referenceItemAssemblyNameString = referenceItem.EvaluatedInclude;
                    if (!string.IsNullOrEmpty(referenceItemAssemblyNameString))
                    {
                        referenceItemAssemblyName = new AssemblyName(referenceItemAssemblyNameString);
                    }
                    else
                    {
                        TraceUtility.TraceWarning("referenceItem.EvaluatedInclude evaluated as null or empty string");
                    }
                }
                catch (Exception e)
                {
                    TraceUtility.TraceWarning("Cannot evaluate referenceItem.EvaluatedInclude: {0}", e);
                }

                if (referenceItemAssemblyName != null && AssemblyNameEquals(referenceItemAssemblyName, referenceAssemblyName))
                {
                    referenceItem.SetMetadataValue("HintPath", libraryPath);
                    break;
                }
            }
        }

        private bool AssemblyNameEquals(AssemblyName assemblyName1, AssemblyName assemblyName2)
        {
            if (assemblyName1.Name.Equals(assemblyName2.Name, StringComparison.OrdinalIgnoreCase)
                &&
                (
                    (assemblyName1.Version != null && assemblyName1.Version.Equals(assemblyName2.Version))
                    || (assemblyName1.Version == null && assemblyName2.Version == null)
                )
                &&
                (
                    (assemblyName1.CultureInfo != null && assemblyName1.CultureInfo.Equals(assemblyName2.CultureInfo))
                    || (assemblyName1.CultureInfo == null && assemblyName2.CultureInfo == null)
                )
                &&
                (
                    (assemblyName1.GetPublicKeyToken() != null && assemblyName2.GetPublicKeyToken() != null &&
                     assemblyName1.GetPublicKeyToken().SequenceEqual(assemblyName2.GetPublicKeyToken()))
                    || (assemblyName1.GetPublicKeyToken() == null && assemblyName2.GetPublicKeyToken() == null)
                )
                )
            {
                return true;
            }
            return false;
        }

        public IProgressTask CreateInstallPackageTask( Project targetProject, DependencySpec package, string repositoryPath, bool storeRelativePath)
        {
            // Usage is reported when the task is created, whether or not it is later executed.
            MetricsUtilities.ReportFeatureUsage( "Package.FolderInstall" );
            return new InstallPackageTask( targetProject, package, repositoryPath, storeRelativePath, this );
        }

        /// <summary>
        /// Holds the installation arguments for a single install and hands them back to the service
        /// when the progress framework executes it.
        /// </summary>
        [Immutable]
        private class InstallPackageTask : IProgressTask
        {
            [Reference] private readonly DependencySpec package;
            [Reference] private readonly FileSystemRepositioryPackageService packageService;
            [Reference] private readonly Project project;
            private readonly string repositoryPath;
            private readonly bool storeRelativePaths;

            public InstallPackageTask([Required] Project project, [Required] DependencySpec package, [Required] string repositoryPath, bool storeRelativePaths, [Required] FileSystemRepositioryPackageService packageService )
            {
                this.project = project;
                this.packageService = packageService;
                this.package = package;
                this.repositoryPath = repositoryPath;
                this.storeRelativePaths = storeRelativePaths;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string Caption
            {
                // The caption names the package with FormatMaxVersion(3), the repository folder
                // and the project, and is rebuilt on every read.
                get { return string.Format("Reference {0}{1} from folder {2} to project {3}.", package.Name, package.FormatMaxVersion(3), repositoryPath, project.Name); }
            }

            public bool IsLongRunning
            {
                get { return true; }
            }

            public Task Execute(IProgressTaskObserver observer, CancellationToken cancellationToken)
            {
                // The token can only keep the work from starting; once InstallPackage runs it is
                // not checked. A UserException or any other failure from the install comes back as
                // a faulted task.
                return Task.Run(() => packageService.InstallPackage(project, package, repositoryPath, storeRelativePaths), cancellationToken);
            }
        }
    }
}
