/*
 * Finds the compiler tools a build needs, unpacks them from an archive if they are missing, and
 * then builds paths to the tool executable and its deps file. The constructor works out the
 * archive, the unzipper and a versioned program-data tools directory from the folder the client
 * assembly was loaded from. Extract chooses the bin directory that GetToolPath and GetToolDepsPath
 * later return, so it must run first whenever ToolsDirectory is set. ToolsFramework must be
 * assigned before Extract or the tool-name methods are called. A global lock makes extraction run
 * one process at a time, and the engine file is checked again inside it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using PostSharp.Compiler.Client;
using PostSharp.Sdk.Utilities;
using NuGet.Frameworks;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Holds paths and framework choices for one build; every setter-backed property can be
    /// overridden after construction, before Extract runs.
    /// </summary>
    internal sealed class BuildToolsHelper
    {
        public BuildToolsHelper(ILogger logger)
        {
            this.logger = logger;

            // The client assembly sits in a framework-named folder such as ".../tools/net472", so
            // its parent is the shared tools directory holding the archive and the unzipper.
            var pathToClient = Path.GetDirectoryName(typeof(BuildClient).GetTypeInfo().Assembly.Location);
            var toolsDirectory = Path.GetDirectoryName(pathToClient);

            // Parsing the folder name, for example "net472", gives the framework the build client
            // itself runs on, which decides how the unzipper is launched.
            this.BuildToolsFramework = NuGetFramework.ParseFolder(Path.GetFileName(pathToClient));

            this.ArchiveFile = Path.Combine(toolsDirectory, "PostSharp-Tools.7z");

            // For a net472 client this gives "unzipper/net472" under the tools directory.
            var relativePathToUnzipper = Path.Combine("unzipper", this.BuildToolsFramework.GetShortFolderName());
            var pathToUnzipper = Path.Combine(toolsDirectory, relativePathToUnzipper);

            // A .NETCoreApp unzipper ships as a dll started through the dotnet CLI later in
            // Extract; otherwise it is an exe run directly.
            if (BuildToolsFramework.Framework == ".NETCoreApp")
            {
                this.UnzipperTool = Path.Combine(pathToUnzipper, "unzipper.dll");
            }
            else
            {
                this.UnzipperTool = Path.Combine(pathToUnzipper, "unzipper.exe");
            }
            this.ProgramDataDirectory = FileSystemHelper.GetProgramDataDirectory();
            this.ToolsDirectory = Path.Combine(this.ProgramDataDirectory, "6.3.5.0");
            // Ten minutes, which is 600000 milliseconds; Extract turns it back into a TimeSpan for
            // the lock wait.
            this.MutexTimeout = (int)TimeSpan.FromMinutes( 10 ).TotalMilliseconds;           
        }

        private readonly ILogger logger;
        /// <summary>
        /// Matches paths ending in a PostSharp/major.minor.build folder, optionally with -preview
        /// or -rc and a trailing separator, such as "C:\p\PostSharp\6.3.5\" or
        /// "/p/PostSharp/6.3.5-rc".
        /// </summary>
        private static readonly Regex VersionRegex = new Regex( @"[\\/]PostSharp[\\/][0-9]+\.[0-9]+\.[0-9]+(-(preview|rc))?[\\/]?$" );
        /// <summary>
        /// Set only by Extract; GeneratePathToToolCoreDirectory returns it whenever ToolsDirectory
        /// is not null.
        /// </summary>
        private string binDirectory;

        public string ArchiveFile { get; set; }

        public string UnzipperTool { get; }

        public string ToolsDirectory { get; set; }

        public NuGetFramework ToolsFramework { get; set; }

        public NuGetFramework BuildToolsFramework { get; }

        public string ProgramDataDirectory { get; set; }

        public int MutexTimeout { get; set; }

        /// <summary>
        /// Returns true when usable tools are already present, otherwise whatever the unzipper
        /// invocation returns; the locations are tried in order: internal build, pre-extracted
        /// folder, previously extracted bin.Release, the archive's own folder, and finally
        /// extraction.
        /// </summary>
        public bool Extract(CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace( this.ToolsDirectory ))
            {
                throw new ArgumentException( "The ToolDirectory property has not been specified." );
            }

            // Normalising here means the file checks, the lock name and the unzipper target all
            // use the same absolute form.
            string toolsDirectory = Path.GetFullPath( this.ToolsDirectory );        

            // If this is an internal build, we don't need to extract the tools.
            string internalBuildDirectory = Path.Combine( toolsDirectory, "bin.Release", "tools", this.ToolsFramework.GetShortFolderName() );         
            string internalBuildFile = Path.Combine(internalBuildDirectory, "PostSharp.Compiler.Engine.dll");
            if (File.Exists(Path.GetFullPath(internalBuildFile)))
            {
                this.logger.LogVerbose("File \"{0}\" exists, we are using internal build.", internalBuildFile);
                this.binDirectory = internalBuildDirectory;
                return true;
            }

            // If this is pre-extracted distribution, we don't need to extract the tools.
            string preExtractedDistributionDirectory = Path.Combine( toolsDirectory, this.ToolsFramework.GetShortFolderName() );
            string preExtractedDistributionFile = Path.Combine(preExtractedDistributionDirectory, "PostSharp.Compiler.Engine.dll");
            if (File.Exists(Path.GetFullPath(preExtractedDistributionFile)))
            {
                this.logger.LogVerbose("File \"{0}\" exists, we are using pre-extracted distribution.", preExtractedDistributionFile);
                this.binDirectory = preExtractedDistributionDirectory;
                return true;
            }

            // Set before extracting, so after a successful unzip the tool paths already point at
            // the folder the archive fills.
            this.binDirectory = Path.Combine(toolsDirectory, "bin.Release", this.ToolsFramework.GetShortFolderName() );
            string destinationFile = Path.Combine(this.binDirectory, "PostSharp.Compiler.Engine.dll");
            if ( !File.Exists(Path.GetFullPath(destinationFile)) )
            {
                if ( string.IsNullOrWhiteSpace( this.ArchiveFile ) )
                {
                    throw new ArgumentException( "The ArchivePath property has not been specified." );
                }

                // if this is the NuGet-based build, check for pre-built build present in NuGet
                var toolsDirectoryFromNuGet = Path.GetDirectoryName(this.ArchiveFile);
                if (File.Exists(Path.GetFullPath(Path.Combine(toolsDirectoryFromNuGet, "PostSharp.Compiler.Engine.dll"))))
                {
                    this.logger.LogVerbose("File \"{0}\" does not exist, but the PostSharp MSBuild assembly is loaded from \"{1}\" which contains \"{2}\" as well. PostSharp is installed using NuGet but we are using pre-extracted distribution from another project.", preExtractedDistributionFile, toolsDirectoryFromNuGet, "PostSharp.Compiler.Engine.dll");
                    this.binDirectory = toolsDirectoryFromNuGet;
                    return true;
                }

                if ( VersionRegex.IsMatch( toolsDirectory ) )
                {
                    var version = Version.Parse( "6.3.5.0" );
                    if ( !toolsDirectory.Contains( $"{version.Major}.{version.Minor}.{version.Build}" ) )
                    {
                        throw new ArgumentException( $"Version of PostSharp MSBuild assembly (\"{typeof(BuildClient).GetTypeInfo().Assembly.Location}\") does not match the extract directory (\"{toolsDirectory}\"). Please make sure you have a single version of PostSharp specified in the project file." );
                    }                    
                }

                // Get exclusive access during the extract.

                var mutexHelper = new MyGlobalLockHelper(this.logger, this.ProgramDataDirectory);
                // The lock is keyed by the full tools path, so builds extracting to different
                // folders do not block each other; waiting past MutexTimeout or being cancelled
                // ends the wait.
                using ( mutexHelper.AcquireExclusiveAccess( cancellationToken, TimeSpan.FromMilliseconds( this.MutexTimeout ),
                            Path.GetFullPath( toolsDirectory ) ) )
                {
                    // Checked again because another process may have finished extracting while
                    // this one waited for the lock.
                    if ( !File.Exists( Path.GetFullPath( destinationFile ) ) )
                    {
                        this.logger.LogMessage( "File \"{0}\" does not exist, starting to extract PostSharp tools.", destinationFile );

                        if ( !Directory.Exists( toolsDirectory ) )
                        {
                            this.logger.LogMessage( "Output directory \"{0}\" does not exist, creating it.", toolsDirectory );
                            Directory.CreateDirectory( toolsDirectory );
                        }

                        string toolFileName;
                        // On .NET Core this gives "dotnet unzipper.dll x archive dir"; otherwise
                        // "unzipper.exe x archive dir", run from the archive's folder.
                        CommandLineBuilder cmdLine = new CommandLineBuilder();
                        if (this.BuildToolsFramework.Framework == ".NETCoreApp")
                        {
                            toolFileName = NetCoreConstants.DotNetCliExecutable;
                            cmdLine.Append(this.UnzipperTool);
                        }
                        else
                        {
                            toolFileName = this.UnzipperTool;
                        }

                        cmdLine.Append("x");
                        cmdLine.Append("{0}", this.ArchiveFile);
                        cmdLine.Append("{0}", toolsDirectory);
                        
                        // Last chance to cancel; the token is not passed to the unzipper process
                        // itself.
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        return ToolInvocationHelper.InvokeTool( this.logger,
                            toolFileName,
                            cmdLine.ToString( " ", true ),
                            Path.GetDirectoryName(this.ArchiveFile) );
                    }
                    else
                    {
                        this.logger.LogVerbose( "File \"{0}\" already exists, no need to extract PostSharp tools.", destinationFile );
                        return true;
                    }
                }
            }
            else
            {
                this.logger.LogVerbose( "File \"{0}\" already exists, no need to extract PostSharp tools.", destinationFile);
                return true;
            }
        }
        
        /// <summary>
        /// Returns the path to the tool.
        /// </summary>
        /// <param name="usePipeServer">True if the -srv executable variant should be used, false otherwise.</param>
        public string GetToolPath( bool usePipeServer, string targetPlatform )
        {
            // Relies on the bin directory chosen by Extract when ToolsDirectory is set.
            return Path.Combine(this.GeneratePathToToolCoreDirectory(), this.GetToolName( usePipeServer, targetPlatform ));         
        }

        /// <summary>
        /// Returns the path to the deps file of the tool
        /// </summary>
        public string GetToolDepsPath()
        {
            string toolDepsName = this.GetToolDepsName();
            if (toolDepsName != null)
            {
                return Path.Combine(this.GeneratePathToToolCoreDirectory(), toolDepsName);
            }
            return null;
        }

        /// <summary>
        /// Generates path to the directory where the managed tools reside.
        /// </summary>
        private string GeneratePathToToolCoreDirectory()
        {
            string toolPath;

            // With ToolsDirectory null, the tools are expected beside the client assembly and
            // Extract is not needed.
            if ( this.ToolsDirectory != null)
            {
                toolPath = binDirectory;
            }
            else
            {
                toolPath = Path.GetFullPath( Path.GetDirectoryName( typeof(BuildClient).GetTypeInfo().Assembly.Location) );
            }

            return toolPath;
        }

        /// <summary>
        /// Returns the tool name. 
        /// </summary>
        /// <param name="usePipeServer">True if the -srv executable variant should be used, false otherwise.</param>
        private string GetToolName(bool usePipeServer, string targetPlatform)
        {
            // Only netcoreapp2.1 and net472 are supported; any other framework throws.
            string frameworkString = this.ToolsFramework.GetShortFolderName();

            switch ( frameworkString )
            {
                case "netcoreapp2.1":
                    return "PostSharp.Compiler.Hosting.CommandLine.dll";
                case "net472":
                    // For example, net472 with usePipeServer true and "x64" gives
                    // "postsharp-x64-srv.exe"; the platform is matched case-insensitively, and
                    // anything other than x64 or x86 throws.
                    string pipeSuffix = usePipeServer ? "-srv" : "";
                    string extension = ".exe";

                    string platformString;
                    switch ( targetPlatform.ToUpperInvariant() )
                    {
                        case "X64":
                            platformString = "x64";
                            break;
                        case "X86":
                            platformString = "x86";
                            break;
                        default:
                            throw new InvalidOperationException( "Invalid value for property TargetPlatform: \"" + targetPlatform + "\"" );
                    }

                    return $"postsharp-{platformString}{pipeSuffix}{extension}";
                default:
                    throw new InvalidOperationException( $"Invalid value for property ToolsFramework: \"{this.ToolsFramework}\"" );
            }
        }

        /// <summary>
        /// Only the .NET Core host has a deps file; returning null for net472 makes GetToolDepsPath
        /// return null too.
        /// </summary>
        private string GetToolDepsName()
        {
            string frameworkString = this.ToolsFramework.GetShortFolderName();

            switch (frameworkString)
            {
                case "netcoreapp2.1":
                    return "PostSharp.Compiler.Hosting.CommandLine.deps.json";
                case "net472":
                    return null;
                default:
                    throw new InvalidOperationException($"Invalid value for property ToolsFramework: \"{this.ToolsFramework}\"");
            }
        }
    }
}
