/*
 * Resolves a package dependency against a package folder on disk for a Visual Studio project: it
 * picks the lib subfolder whose framework best suits the project's target framework, builds the
 * path to the package assembly there, and checks the folder layout and assembly version against
 * the dependency's bounds. The values form a chain of lazy computations: the assembly path needs
 * the nearest framework folder name, which needs the enumerated lib subfolders and the project's
 * target framework, read on the GUI thread. Nothing touches the disk until one of these values or
 * Validate is first used, and each lazy value is computed at most once per instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EnvDTE;
using NuGet.Frameworks;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Packages.FileSystem
{
    /// <summary>
    /// Marked immutable; all cached results live in Lazy holders set only in the constructor, so
    /// the instance never changes after construction.
    /// </summary>
    [Immutable]
    internal class FileSystemProjectReference
    {
        /// <summary>
        /// Null when no suitable framework folder was found, otherwise
        /// lib\&lt;folder&gt;\&lt;package name&gt;.dll under the repository root.
        /// </summary>
        [Reference]
        private readonly Lazy<RepositoryPath> assemblyFileName;

        /// <summary>
        /// Materialized into an array so the directory listing is read only once.
        /// </summary>
        [Reference]
        private readonly Lazy<IEnumerable<string>> availableFrameworkFolders;

        /// <summary>
        /// Holds the folder name as it appears on disk, such as "net45", not a normalized framework
        /// name, because it is reused to build the assembly path.
        /// </summary>
        [Reference]
        private readonly Lazy<string> nearestFrameworkMoniker;

        /// <summary>
        /// Validate treats a null name as a project whose path cannot be determined.
        /// </summary>
        [Reference]
        private readonly Lazy<string> referencingProjectName;

        public string PathToRepositoryRoot { get; private set; }

        [Reference]
        public DependencySpec Package { get; private set; }

        [Reference]
        public Project ReferencingProject { get; private set; }

        /// <summary>
        /// Only stores the arguments and wires up the lazy factories; no I/O or DTE call happens
        /// here.
        /// </summary>
        protected FileSystemProjectReference( [NotNull] string pathToRepositoryRoot, [NotNull] DependencySpec package, [NotNull] Project referencingProject )
        {
            this.PathToRepositoryRoot = pathToRepositoryRoot;
            this.Package = package;
            this.ReferencingProject = referencingProject;
            this.availableFrameworkFolders = new Lazy<IEnumerable<string>>( this.GetAvailableFrameworkFolders );
            this.nearestFrameworkMoniker = new Lazy<string>( this.GetNearestFrameworkMoniker );
            this.referencingProjectName = new Lazy<string>( () => this.ReferencingProject.GetFullNameSafe() );
            this.assemblyFileName = new Lazy<RepositoryPath>( this.GetAssemblyFileName );
        }

        public RepositoryPath AssemblyFileName => this.assemblyFileName.Value;

        /// <summary>
        /// Example: root C:\repo, nearest folder net45, package name Foo gives
        /// C:\repo\lib\net45\Foo.dll.
        /// </summary>
        private RepositoryPath GetAssemblyFileName()
        {
            if ( this.nearestFrameworkMoniker.Value == null )
            {
                return null;
            }

            return new RepositoryPath( Path.Combine( this.PathToRepositoryRoot, "lib", this.nearestFrameworkMoniker.Value, this.Package.Name + ".dll" ) );
        }

        private IEnumerable<string> GetAvailableFrameworkFolders()
        {
            // Throws if lib does not exist, which is why Validate checks for the lib folder before
            // it reads the nearest framework.
            return Directory.EnumerateDirectories( Path.Combine( this.PathToRepositoryRoot, "lib" ) ).ToArray();
        }

        private string GetNearestFrameworkMoniker()
        {
            // Keeps only lib subfolders that contain the package's assembly file and whose names
            // NuGet can parse as a framework, pairing each folder name with its parsed framework.
            var availableFrameworks = this.availableFrameworkFolders.Value
                .Where( directory => File.Exists( Path.Combine( directory, this.Package.AssemblyFileName ) ) )
                .Select( directory => Path.GetFileName( directory ) )
                .Where( frameworkDirectoryName => !string.IsNullOrEmpty( frameworkDirectoryName ) )
                .Select( frameworkDirectoryName => new
                {
                    FrameworkDirectory = frameworkDirectoryName,
                    Framework = NuGetFramework.ParseFolder( frameworkDirectoryName )
                } )
                .Where( f => f.Framework != null )
                .ToArray();

            // The description strings are only built when information tracing is on.
            if ( TraceUtility.TraceInformationEnabled )
            {
                var availableFrameworksDescription =
                    availableFrameworks.Select( f => string.Format( "{0}: {1}", f.Framework, f.FrameworkDirectory ) ).ToArray();

                TraceUtility.TraceInformation( "Valid framework folders found:" );
                foreach ( var frameworkMessage in availableFrameworksDescription )
                {
                    TraceUtility.TraceInformation( "   {0}", frameworkMessage );
                }
            }

            // An empty result means either no lib subfolder holds the assembly or none has a
            // parsable framework name.
            if ( availableFrameworks.Length == 0 )
            {
                TraceUtility.TraceInformation( "No framework found." );
                return null;
            }

            var referencingProjectFramework = this.GetTargetFramework();

            if ( referencingProjectFramework == null )
            {
                TraceUtility.TraceInformation( "Cannot get TargetFramework." );
                return null;
            }

            // NuGet's compatibility rules choose the best framework the project can consume; for
            // example a net472 project with net40 and net45 folders gets net45, and null comes
            // back when none is compatible.
            var nearest = availableFrameworks.GetNearest(
                NuGetFramework.Parse( referencingProjectFramework ), z => z.Framework );

            if ( nearest == null )
            {
                TraceUtility.TraceInformation( "No nearest framework found." );
                return null;
            }

            TraceUtility.TraceInformation( "Nearest framework found {0} in folder {1}", nearest.Framework, nearest.FrameworkDirectory );

            return nearest.FrameworkDirectory;
        }

        private string GetTargetFramework()
        {
            string targetFramework = null;
            // The project's properties are read through DTE on the GUI thread; the lambda writes
            // the result into the captured local.
            GuiThreadHelper.Invoke( () => targetFramework = this.ReferencingProject.GetTargetFrameworkString() );

            if ( targetFramework == null )
            {
                TraceUtility.TraceInformation( "Cannot determine TargetFramework" );
                return null;
            }

            return targetFramework;
        }

        /// <summary>
        /// Runs checks from cheapest to most specific and stops at the first failure, returning
        /// false with a message; on success the message is null. The lib check must come before the
        /// nearest framework is read, since enumerating a missing lib folder throws.
        /// </summary>
        public bool Validate( out string validationMessage )
        {
            if ( this.referencingProjectName.Value == null )
            {
                validationMessage = $"Cannot determine the path to the project {this.ReferencingProject.GetUniqueNameSafe() ?? "null"}.";
                return false;
            }

            if ( !Directory.Exists( this.PathToRepositoryRoot ) )
            {
                validationMessage = $"The folder \"{this.PathToRepositoryRoot}\" does not exist.";
                return false;
            }

            if ( !CheckSubFolderExists( this.PathToRepositoryRoot, "lib", out validationMessage ) )
            {
                return false;
            }

            if ( !CheckSubFolderExists( this.PathToRepositoryRoot, "tools", out validationMessage ) )
            {
                return false;
            }

            if ( !CheckFileExists( this.PathToRepositoryRoot, @"tools\postsharp.targets", out validationMessage ) )
            {
                return false;
            }

            // Reading the value here triggers the whole lazy chain; the message calls
            // GetTargetFramework again, which makes a further GUI-thread call.
            if ( this.nearestFrameworkMoniker.Value == null )
            {
                validationMessage =
                    $"Cannot add a reference to {this.Package.AssemblyFileName}: folder for target framework {this.GetTargetFramework() ?? "unknown"} is missing in {Path.Combine( this.PathToRepositoryRoot, "lib" )}.";
                return false;
            }

            if ( this.AssemblyFileName == null )
            {
                validationMessage =
                    $"Cannot find an assembly for package {this.Package.AssemblyFileName} that is appropriate for current project.";
                return false;
            }

            if ( !File.Exists( this.AssemblyFileName.AbsolutePathToRepositoryFile ) )
            {
                validationMessage = $"The folder {this.AssemblyFileName.AbsolutePathToRepositoryFile} does not exist.";
                return false;
            }

            // Reads the assembly's identity from the file's metadata without loading it into the
            // process.
            var assemblyName = AssemblyName.GetAssemblyName( this.AssemblyFileName.AbsolutePathToRepositoryFile );

            if ( this.Package.MinVersion != null && assemblyName.Version < this.Package.MinVersion )
            {
                validationMessage =
                    $"Assembly {this.AssemblyFileName.AbsolutePathToRepositoryFile} does not match requirements of {this.Package.Name}. Minimal required version is {this.Package.MinVersion} but the assembly is at version {assemblyName.Version}.";
                return false;
            }

            if ( this.Package.MaxVersion != null )
            {
                if
                (
                    ( this.Package.MaxVersionIncluded && ( assemblyName.Version > this.Package.MaxVersion ) ) ||
                    ( !this.Package.MaxVersionIncluded && ( assemblyName.Version >= this.Package.MaxVersion ) )
                )
                {
                    validationMessage =
                        $"Assembly {this.AssemblyFileName.AbsolutePathToRepositoryFile} does not match requirements of {this.Package.Name}. Maximal required version is {this.Package.MaxVersion} ({( this.Package.MaxVersionIncluded ? "included" : "not included" )}) but the assembly is in {assemblyName.Version} version.";
                    return false;
                }
            }

            validationMessage = null;
            return true;
        }

        /// <summary>
        /// Sets the message to empty on success and to the missing folder's full path on failure,
        /// so the caller can return it unchanged.
        /// </summary>
        private static bool CheckSubFolderExists( string repositoryPath, string subPath,
            out string validationMessage )
        {
            validationMessage = string.Empty;
            var fullPath = Path.Combine( repositoryPath, subPath );
            if ( !Directory.Exists( fullPath ) )
            {
                validationMessage = $"The folder \"{fullPath}\" does not exist.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same contract as CheckSubFolderExists, but tests for a file; subPath may include a
        /// folder, such as tools\postsharp.targets.
        /// </summary>
        private static bool CheckFileExists( string repositoryPath, string subPath, out string validationMessage )
        {
            validationMessage = string.Empty;
            var fullPath = Path.Combine( repositoryPath, subPath );
            if ( !File.Exists( fullPath ) )
            {
                validationMessage = $"The file \"{fullPath}\" does not exist.";
                return false;
            }
            return true;
        }
    }
}
