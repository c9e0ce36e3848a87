/*
 * Resolves and checks a reference from a Visual Studio project to a package laid out on disk under
 * a repository root with lib and tools subfolders. The constructor only stores its inputs and sets
 * up lazy values, so no disk or IDE work happens until a derived value is read. Reading
 * AssemblyFileName starts a chain: the lib subfolders are listed, kept only if they hold the
 * package assembly, parsed as NuGet framework folder names, and matched to the project's target
 * framework, which is read on the GUI thread. Validate runs its checks in a fixed order and stops
 * at the first failure, ending with the version bounds taken from the assembly file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EnvDTE;
using NuGet.Frameworks;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Services.Packages.FileSystem
{
    [Immutable]
    internal class FileSystemProjectReference
    {
        public FileSystemProjectReference([Required] string pathToRepositoryRoot, [NotNull] DependencySpec package, [NotNull] Project referencingProject)
        {
            this.PathToRepositoryRoot = pathToRepositoryRoot;
            this.Package = package;
            this.ReferencingProject = referencingProject;
          
            // Each Lazy runs its factory on first read and then caches the result, so later
            // changes on disk or in the project are not seen by this instance; the default Lazy
            // mode also lets only one thread run the factory.
            this.availableFrameworkFolders = new Lazy<IEnumerable<string>>(this.GetAvailableFrameworkFolders);
            this.nearestFrameworkMoniker = new Lazy<string>(this.GetNearestFrameworkMoniker);
            this.referencingProjectName = new Lazy<string>(() => ReferencingProject.GetFullNameSafe());
            this.assemblyFileName = new Lazy<RepositoryPath>(GetAssemblyFileName);
        }

        public string PathToRepositoryRoot { get; private set; }

        [Reference]
        public DependencySpec Package { get; private set; }

        [Reference]
        public Project ReferencingProject { get; private set; }

        [Reference]
        private readonly Lazy<string> referencingProjectName;

        [Reference]
        private readonly Lazy<RepositoryPath> assemblyFileName;
        public RepositoryPath AssemblyFileName
        {
            get
            {
                return this.assemblyFileName.Value;
            }
        }

        /// <summary>
        /// Yields null when no framework folder matched, otherwise
        /// lib/&lt;folder&gt;/&lt;Package.Name&gt;.dll; for example, root C:\repo, folder net45 and
        /// name Foo give C:\repo\lib\net45\Foo.dll.
        /// </summary>
        RepositoryPath GetAssemblyFileName()
        {
            if (this.nearestFrameworkMoniker.Value == null)
            {
                return null;
            }
            return new RepositoryPath(Path.Combine(PathToRepositoryRoot, "lib", this.nearestFrameworkMoniker.Value, Package.Name + ".dll"));
        }

        [Reference]
        private readonly Lazy<IEnumerable<string>> availableFrameworkFolders;

        private IEnumerable<string> GetAvailableFrameworkFolders()
        {
            // ToArray fixes the listing, so the Lazy caches one snapshot rather than a deferred
            // query that would scan the disk again on each use. If lib is missing this throws, and
            // the exception reaches the catch in GetNearestFrameworkMoniker.
            return Directory.EnumerateDirectories(Path.Combine(this.PathToRepositoryRoot, "lib")).ToArray();
        }

        [Reference]
        private readonly Lazy<string> nearestFrameworkMoniker;

        private string GetNearestFrameworkMoniker()
        {
            try
            {
                // Keeps folders that contain the package's assembly file, takes each folder's last
                // path segment, and parses it as a NuGet folder name, so "net45" becomes .NET
                // Framework 4.5; empty names and null parses are dropped.
                var availableFrameworks = availableFrameworkFolders.Value
                    .Where(directory => File.Exists(Path.Combine(directory, Package.AssemblyFileName)))
                    .Select(directory => Path.GetFileName(directory))
                    .Where(frameworkDirectoryName => !string.IsNullOrEmpty(frameworkDirectoryName))
                    .Select(frameworkDirectoryName => new
                    {
                        FrameworkDirectory = frameworkDirectoryName,
                        Framework = NuGetFramework.ParseFolder(frameworkDirectoryName)
                    })
                    .Where(f => f.Framework != null).ToArray();

                // The formatted listing is built only when tracing is on, which avoids the string
                // work otherwise.
                if (TraceUtility.TraceInformationEnabled)
                {
                    var m = availableFrameworks.Select(f => string.Format("{0}: {1}", f.Framework, f.FrameworkDirectory)).ToArray();

                    TraceUtility.TraceInformation("Valid framework folders found:");
                    foreach (string s in m)
                    {
                        TraceUtility.TraceInformation("   {0}", s);
                    }
                }

                if (availableFrameworks.Length == 0)
                {
                    TraceUtility.TraceInformation("No framework found.");
                    return null;
                }

                // The target framework is fetched only after at least one candidate folder exists,
                // so the GUI thread is not used when there is nothing to match.
                var projectFrameworkMoniker = this.GetTargetFramework();

                if (projectFrameworkMoniker == null)
                {
                    TraceUtility.TraceInformation("Cannot get TargetFramework.");
                    return null;
                }

                // The choice is delegated to GetNearest, keyed on each entry's parsed framework
                // and compared with the project's moniker parsed by NuGetFramework.Parse; a null
                // result means no candidate fits.
                var nearestFramework = availableFrameworks.GetNearest(NuGetFramework.Parse(projectFrameworkMoniker), f => f.Framework);

                if (nearestFramework == null)
                {
                    TraceUtility.TraceInformation("No nearest framework found.");
                    return null;
                }

                TraceUtility.TraceInformation("Nearest framework found {0} in folder {1}", nearestFramework.Framework, nearestFramework.FrameworkDirectory);

                // The folder name, not the parsed framework, is returned because
                // GetAssemblyFileName combines it directly into the path.
                return nearestFramework.FrameworkDirectory;
            }
            catch (Exception e)
            {
                // Any failure, including the missing-lib exception from the folder listing, is
                // handled and turned into null, which Validate then reports as a missing framework
                // folder.
                e.HandleException();
                return null;
            }
        }

        private string GetTargetFramework()
        {
            string targetFramework = null;

            // The EnvDTE project is read through GuiThreadHelper.Invoke, and the lambda writes
            // into the captured local that is read once Invoke returns.
            GuiThreadHelper.Invoke(() => targetFramework = ReferencingProject.GetTargetFrameworkString());

            if (targetFramework == null)
            {
                TraceUtility.TraceInformation("Cannot determine TargetFramework");
                return null;
            }

            return targetFramework;
        }


        /// <summary>
        /// Returns true with a null message only when every check passes; otherwise it returns
        /// false with the message of the first failing check. Reading the lazy values here is what
        /// triggers framework resolution.
        /// </summary>
        public bool Validate(out string validationMessage)
        {
            if (this.referencingProjectName.Value == null)
            {
                validationMessage = string.Format("Cannot determine the path to the project {0}.", this.ReferencingProject.GetUniqueNameSafe() ?? "null");
                return false;
            }

            if (!Directory.Exists(this.PathToRepositoryRoot))
            {
                validationMessage = string.Format("The folder \"{0}\" does not exist.", this.PathToRepositoryRoot);
                return false;
            }

            // The short-circuiting || stops at the first failing helper, so validationMessage
            // keeps that helper's message and is not overwritten by a later call.
            if (
                !CheckSubFolderExists(this.PathToRepositoryRoot, "lib", out validationMessage) ||
                !CheckSubFolderExists(this.PathToRepositoryRoot, "tools", out validationMessage) ||
                !CheckFileExists(this.PathToRepositoryRoot, @"tools\postsharp.targets", out validationMessage))
            {
                return false;
            }

            if (this.nearestFrameworkMoniker.Value == null)
            {
                // GetTargetFramework is not cached, so building this message reads the project on
                // the GUI thread again.
                validationMessage = string.Format("Cannot add a reference to {0}: folder for target framework {1} is missing in {2}.",
                                                  Package.AssemblyFileName,
                                                  GetTargetFramework() ?? "unknown",
                                                  Path.Combine(PathToRepositoryRoot, "lib"));
                return false;
            }

            if (this.AssemblyFileName == null)
            {
                validationMessage = string.Format("Cannot find an assembly for package {0} that is appropriate for current project.", this.Package.AssemblyFileName);
                return false;
            }

            if (!File.Exists(this.AssemblyFileName.AbsolutePathToRepositoryFile))
            {
                validationMessage = string.Format("The folder {0} does not exist.", (string)this.AssemblyFileName.AbsolutePathToRepositoryFile);
                return false;
            }


            // AssemblyName.GetAssemblyName reads the version from the file's metadata; the version
            // checks below compare it against the package's bounds.
            var assemblyName = AssemblyName.GetAssemblyName(this.AssemblyFileName.AbsolutePathToRepositoryFile);

            if (Package.MinVersion != null && assemblyName.Version < Package.MinVersion)
            {
                validationMessage = string.Format(
                    "Assembly {0} does not match requirements of {1}. Minimal required version is {2} but the assembly is at version {3}.",
                    AssemblyFileName.AbsolutePathToRepositoryFile,
                    Package.Name,
                    Package.MinVersion,
                    assemblyName.Version);
                return false;

            }

            if (Package.MaxVersion != null)
            {
                var r = (Package.MaxVersionIncluded && assemblyName.Version <= Package.MaxVersion) || assemblyName.Version < Package.MaxVersion;

                if (!r)
                {
                    validationMessage = string.Format(
                        "Assembly {0} does not match requirements of {1}. Maximal required version is {2} ({3}) but the assembly is in {4} version.",
                        AssemblyFileName.AbsolutePathToRepositoryFile,
                        Package.Name,
                        Package.MaxVersion,
                        Package.MaxVersionIncluded ? "included" : "not included",
                        assemblyName.Version);
                    return false;
                }
            }


            validationMessage = null;
            return true;
        }


        /// <summary>
        /// Sets the message to empty on success, so a caller must go by the returned bool and not
        /// by the message.
        /// </summary>
        private static bool CheckSubFolderExists(string repositoryPath, string subPath, out string validationMessage)
        {
            validationMessage = string.Empty;

            var path = Path.Combine(repositoryPath, subPath);
            if (!Directory.Exists(path))
            {
                validationMessage = string.Format("The folder \"{0}\" does not exist.", path);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses File.Exists instead of Directory.Exists; in Validate it confirms that
        /// tools\postsharp.targets exists under the repository root.
        /// </summary>
        private static bool CheckFileExists(string repositoryPath, string subPath, out string validationMessage)
        {
            validationMessage = string.Empty;

            var path = Path.Combine(repositoryPath, subPath);
            if (!File.Exists(path))
            {
                validationMessage = string.Format("The file \"{0}\" does not exist.", path);
                return false;
            }

            return true;
        }
    }
}
