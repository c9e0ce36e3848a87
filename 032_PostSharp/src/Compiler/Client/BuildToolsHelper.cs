/*
 * Locates an unpacked tool distribution, or unpacks it into a per-machine folder, and then builds
 * paths to the tool executables inside it. The constructor sets the defaults: the archive sits
 * beside the assembly that holds BuildClient, the tool folder is a fixed subfolder of the program
 * data directory, and the lock timeout is ten minutes. Extract must run before GetToolPath,
 * because Extract sets binDirectory and GetToolPath returns that value whenever ToolDirectory is
 * non-null. Extraction is guarded by a cross-process lock keyed on the program data directory and
 * the target folder.
 */
#region Usings

using System;
using System.IO;
using System.Reflection;
using System.Threading;

using PostSharp.Sdk.Utilities;

#endregion

namespace PostSharp.Compiler.Client
{
    public sealed class BuildToolsHelper
    {
        private readonly ILogger logger;
        /// <summary>
        /// Stays null until Extract runs. It then holds either the tool folder itself or its
        /// bin.Release subfolder.
        /// </summary>
        private string binDirectory;

        public BuildToolsHelper( ILogger logger )
        {
            this.logger = logger;
            this.ArchiveFile = Path.Combine( Path.GetDirectoryName( typeof(BuildClient).GetTypeInfo().Assembly.Location ),
                                             "PostSharp-Tools.exe" );
            this.ProgramDataDirectory = FileSystemHelper.GetProgramDataDirectory();
            this.ToolDirectory = Path.Combine( this.ProgramDataDirectory, "5.0.26.0" );
            // Ten minutes is 600,000 ms, which fits in an int.
            this.MutexTimeout = (int) TimeSpan.FromMinutes( 10 ).TotalMilliseconds;
        }

        public string ArchiveFile { get; set; }

        public string ToolDirectory { get; set; }

        public string ProgramDataDirectory { get; set; }

        public int MutexTimeout { get; set; }

        /// <summary>
        /// Returns true when an engine file is already present. Otherwise it returns whatever the
        /// tool invocation reports. It throws ArgumentException when ToolDirectory is blank, or
        /// when ArchiveFile is blank and extraction is actually needed.
        /// </summary>
        public bool Extract( CancellationToken cancellationToken )
        {
            if ( string.IsNullOrWhiteSpace( this.ToolDirectory ) )
            {
                throw new ArgumentException( "The ToolDirectory property has not been specified." );
            }

            var extractDir = Path.GetFullPath( this.ToolDirectory );

            // First layout: the engine sits directly in the tool folder, so binDirectory becomes
            // that folder and nothing is unpacked.
            var bootstrapFile = Path.Combine( extractDir, "PostSharp.Compiler.Engine.dll" );
            if ( File.Exists( Path.GetFullPath( bootstrapFile ) ) )
            {
                this.logger.LogVerbose(
                    "File \"{0}\" already exists, we are using pre-extracted distribution.",
                    bootstrapFile );
                this.binDirectory = extractDir;

                return true;
            }

            // Second layout: the engine sits in a bin.Release subfolder, e.g. C:\Data\X becomes
            // C:\Data\X\bin.Release.
            this.binDirectory = Path.Combine( extractDir, string.Format( "bin.{0}", "Release" ) );

            var filePath = Path.Combine( this.binDirectory, "PostSharp.Compiler.Engine.dll" );
            if ( File.Exists( Path.GetFullPath( filePath ) ) )
            {
                this.logger.LogVerbose(
                    "File \"{0}\" already exists, no need to extract PostSharp tools.",
                    filePath );

                return true;
            }

            // The archive path only matters once neither layout has been found.
            if ( string.IsNullOrWhiteSpace( this.ArchiveFile ) )
            {
                throw new ArgumentException( "The ArchivePath property has not been specified." );
            }

            // Another process unpacking into the same folder blocks here for up to MutexTimeout.
            // If the mutex cannot be created, the helper returns null; using accepts null, so
            // extraction then goes ahead without the lock.
            using ( new MyGlobalLockHelper( this.logger, this.ProgramDataDirectory ).AcquireExclusiveAccess(
                cancellationToken,
                TimeSpan.FromMilliseconds( this.MutexTimeout ),
                Path.GetFullPath( extractDir ) ) )
            {
                // Checks again after taking the lock, since another process may have finished
                // unpacking while this one waited.
                if ( File.Exists( Path.GetFullPath( filePath ) ) )
                {
                    this.logger.LogVerbose(
                        "File \"{0}\" already exists, no need to extract PostSharp tools.",
                        filePath );

                    return true;
                }
                else
                {
                    this.logger.LogMessage( "File \"{0}\" does not exist, starting to extract PostSharp tools.", filePath );

                    if ( !Directory.Exists( extractDir ) )
                    {
                        this.logger.LogMessage( "Output directory \"{0}\" does not exist, creating it.", extractDir );

                        Directory.CreateDirectory( extractDir );
                    }
                }

                CommandLineBuilder argumentsBuilder = new CommandLineBuilder();
                argumentsBuilder.Append( "-o\"{0}\"", extractDir );
                argumentsBuilder.Append( "-y" );

                // Last cancellation point; once the tool process starts, the token is no longer
                // observed here.
                cancellationToken.ThrowIfCancellationRequested();

                // The archive is run with its own folder as the working directory. It receives the
                // output folder and -y.
                return ToolInvocationHelper.InvokeTool(
                    this.logger,
                    this.ArchiveFile,
                    argumentsBuilder.ToString(),
                    Path.GetDirectoryName( this.ArchiveFile ) );
            }
        }

        public string GetToolPath( HostKind host, string targetPlatform )
        {
            return Path.Combine( this.GeneratePathToToolCoreDirectory(), this.GetToolName( host, targetPlatform ) );
        }

        private string GeneratePathToToolCoreDirectory()
        {
            string toolCoreDirectory;

            // A null ToolDirectory selects the folder of the assembly containing BuildClient,
            // which needs no Extract call.
            if ( this.ToolDirectory != null )
            {
                toolCoreDirectory = this.binDirectory;
            }
            else
            {
                toolCoreDirectory = Path.GetFullPath( Path.GetDirectoryName( typeof(BuildClient).GetTypeInfo().Assembly.Location ) );
            }

            return toolCoreDirectory;
        }

        /// <summary>
        /// Builds prefix + platform + infix + ".exe". For example, Managed with "4.0-X64" gives
        /// "postsharp-net40-x64-cil.exe". The platform is matched case-insensitively, and any other
        /// host, including Default, or any other platform throws.
        /// </summary>
        private string GetToolName( HostKind host, string targetPlatform )
        {
            string toolName;
            string infix;

            switch ( host )
            {
                case HostKind.Managed:
                    toolName = "postsharp-";
                    infix = @"-cil";
                    break;

                case HostKind.Native:
                    toolName = "postsharp-";
                    infix = @"-native";
                    break;

                case HostKind.PipeServer:
                    toolName = "postsharp-";
                    infix = "-srv";
                    break;

                default:
                    throw new Exception( "Invalid value for property Host." );
            }

            string platform;
            switch ( targetPlatform.ToLowerInvariant() )
            {
                case @"4.0-x64":
                    platform = "net40-x64";
                    break;

                case @"4.0-x86":
                    platform = "net40-x86";
                    break;

                default:
                    throw new Exception( "Invalid value for property TargetPlatform." );
            }

            return toolName + platform + infix + ".exe";
        }
    }
}
