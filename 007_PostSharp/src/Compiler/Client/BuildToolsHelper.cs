using System;
using System.IO;
using System.Threading;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Extracts and handles the PostSharp command-line tools.
    /// </summary>
    public sealed class BuildToolsHelper
    {
        private readonly ILogger logger;
        private string binDirectory;

        /// <summary>
        /// Initializes a new instance of the <see cref="BuildToolsHelper"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public BuildToolsHelper(ILogger logger)
        {
            this.logger = logger;
            // The archive is looked for next to the client assembly, not in the current directory
            // of the build.
            this.ArchiveFile = Path.Combine(Path.GetDirectoryName(typeof(BuildClient).Assembly.Location), "PostSharp-Tools.exe");
            this.ProgramDataDirectory = FileSystemHelper.GetProgramDataDirectory();
            // Each client version extracts into its own version-named folder under the shared
            // program-data directory, so versions never share binaries.
            this.ToolDirectory = Path.Combine(this.ProgramDataDirectory, "4.3.27.0");
            // Ten minutes in milliseconds (600000). This is how long Extract waits for the
            // cross-process extraction lock.
            this.MutexTimeout = (int) TimeSpan.FromMinutes( 10 ).TotalMilliseconds;
        }

        /// <summary>
        /// Gets or sets the file path of the archive containing the PostSharp-Tools.
        /// </summary>
        public string ArchiveFile { get; set; }

        /// <summary>
        /// Gets or sets the directory where the tools must be extracted.
        /// </summary>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Gets or sets the directory where multi-client synchronization files will be created.
        /// </summary>
        public string ProgramDataDirectory { get; set; }

        /// <summary>
        /// Gets or sets a timeout when acquring global locks.
        /// </summary>
        public int MutexTimeout { get; set; }

        /// <summary>
        /// Ensures that PostSharp-Tools are extracted from the SDK to an application directory, if this has
        /// not yet been done.
        /// </summary>
        /// <param name="cancellationToken">An optional <b>CancellationToken</b> allowing to cancel the operation.</param>
        /// <returns><b>true</b> on success, <b>false</b> on failure.</returns>
        public bool Extract(CancellationToken cancellationToken)
        {
            // ToolDirectory is checked first because every later path is built from it.
            if ( string.IsNullOrWhiteSpace( this.ToolDirectory ) )
            {
                throw new ArgumentException( "The ToolDirectory property has not been specified." );
            }

            var toolDirectoryFullPath = Path.GetFullPath( this.ToolDirectory );

            // If we have PostSharp.Compiler.Engine directly in tool directory it means we are using pre-extract distribution.
            var preExtractedEngineDllPath = Path.Combine( toolDirectoryFullPath, "PostSharp.Compiler.Engine.dll" );
            // A distribution that already has the engine at the top of ToolDirectory needs no
            // extraction. The tools are then taken from ToolDirectory itself instead of its bin
            // subfolder.
            if (File.Exists(Path.GetFullPath(preExtractedEngineDllPath)))
            {
                // File exists, no need to extract archive after all.
                logger.LogVerbose("File \"{0}\" already exists, we are using pre-extracted distribution.", preExtractedEngineDllPath );
                this.binDirectory = toolDirectoryFullPath;
                return true;
            }

            // binDirectory is set before any return, because GetToolPath reads it.
            this.binDirectory = Path.Combine(toolDirectoryFullPath, String.Format("bin.{0}", "Release"));
            
            var pathToEngineDll = Path.Combine(this.binDirectory, "PostSharp.Compiler.Engine.dll");
            // This cheap check runs outside the lock, so the usual already-extracted case never
            // waits on other processes.
            if (!File.Exists(Path.GetFullPath(pathToEngineDll)))
            {
                if (string.IsNullOrWhiteSpace(this.ArchiveFile))
                {
                    throw new ArgumentException("The ArchivePath property has not been specified.");
                }

                // The lock is keyed on the full tool path. Concurrent builds of the same version
                // extract once while the others wait, up to MutexTimeout.
                using ( new MyGlobalLockHelper( this.logger, this.ProgramDataDirectory ).AcquireExclusiveAccess( cancellationToken, TimeSpan.FromMilliseconds(this.MutexTimeout), Path.GetFullPath( toolDirectoryFullPath ) )
                    )
                {
                    // Checked again under the lock, because another process may have finished
                    // extracting while this one waited.
                    if (!File.Exists(Path.GetFullPath(pathToEngineDll)))
                    {
                        this.logger.LogMessage( "File \"{0}\" does not exist, starting to extract PostSharp tools.", pathToEngineDll );

                        if (!Directory.Exists( toolDirectoryFullPath ) )
                        {
                            this.logger.LogMessage( "Output directory \"{0}\" does not exist, creating it.", toolDirectoryFullPath );
                            Directory.CreateDirectory( toolDirectoryFullPath );
                        }
                        // The archive runs as an executable from its own folder, and its result
                        // becomes the result of Extract.
                        var arguments = new CommandLineBuilder();
                        arguments.Append( "-o\"{0}\"", toolDirectoryFullPath );
                        arguments.Append( "-y" );

                        {
                            // This is the last point where cancellation applies; the token is not
                            // passed to InvokeTool.
                            cancellationToken.ThrowIfCancellationRequested();
                            return ToolInvocationHelper.InvokeTool( this.logger,
                                this.ArchiveFile, arguments.ToString(),
                                Path.GetDirectoryName( this.ArchiveFile ) );
                        }
                    }
                    else
                    {
                        logger.LogVerbose( "File \"{0}\" already exists, no need to extract PostSharp tools.", pathToEngineDll );
                        return true;
                    }
                }
            }
            else
            {
                logger.LogVerbose("File \"{0}\" already exists, no need to extract PostSharp tools.", pathToEngineDll);
                return true;
            }
        }

        /// <summary>
        /// Gets the path of a given PostSharp tool.
        /// </summary>
        /// <param name="host">The kind of host of the requested tool.</param>
        /// <param name="targetPlatform">The target platform (<b>4.0-x86</b> or <b>4.0-x64</b>).</param>
        /// <returns>
        /// The path of the tool. The file name contains "postsharp-" and a supported platform identifier, for instance "postsharp-net40-x86-cil.exe".
        /// </returns>
        public string GetToolPath(HostKind host, string targetPlatform)
        {
            // The host kind and platform choose the file name. The folder comes from Extract, or
            // from the client assembly folder when ToolDirectory is null.
            return Path.Combine(this.GeneratePathToToolCoreDirectory(), this.GetToolName(host, targetPlatform));
        }

        private string GeneratePathToToolCoreDirectory()
        {
            string path;
            // When ToolDirectory is set, binDirectory is only known once Extract has run. Before
            // that it is null and Path.Combine throws ArgumentNullException.
            if (this.ToolDirectory != null)
            {
                path = binDirectory;
            }
            else
            {
                path = Path.GetFullPath(Path.GetDirectoryName(typeof(BuildClient).Assembly.Location));
            }

            return path;
        }

        private string GetToolName(HostKind host, string targetPlatform)
        {
            string toolNamePrefix;
            string toolNameSuffix;
            // For example, Native with "4.0-x86" gives "postsharp-net40-x86-native.exe", and
            // PipeServer with "4.0-X64" gives "postsharp-net40-x64-srv.exe".
            switch (host)
            {
                case HostKind.Managed:
                    // The managed host is the command-line host that this build makes (its .NET Framework program,
                    // for either platform).
                    return "PostSharp.Compiler.Hosting.CommandLine.exe";

                case HostKind.Native:
                    toolNamePrefix = "postsharp-";
                    toolNameSuffix = "-native";
                    break;

                case HostKind.PipeServer:
                    toolNamePrefix = "postsharp-";
                    toolNameSuffix = "-srv";
                    break;

                default:
                    throw new Exception("Invalid value for property Host.");
            }

            string toolNameInfix;
            // Platform matching ignores case. Any value other than the two listed throws.
            switch (targetPlatform.ToLowerInvariant())
            {
                case "4.0-x64":
                    toolNameInfix = "net40-x64";
                    break;
                case "4.0-x86":
                    toolNameInfix = "net40-x86";
                    break;
                default:
                    throw new Exception("Invalid value for property TargetPlatform.");
            }
            return toolNamePrefix + toolNameInfix + toolNameSuffix + ".exe";
        }
    }
}
