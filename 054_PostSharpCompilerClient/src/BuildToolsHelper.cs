/*
 * Finds or unpacks the compiler tool set and builds the path of the tool executable to run.
 * Extract chooses the folder that holds the engine DLL. It prefers an existing copy directly in
 * ToolDirectory, then its bin.Release subfolder, then the archive's own folder. Only if all of
 * these miss does it run the self-extracting archive under a cross-process lock. The chosen folder
 * is kept in binDirectory, which GetToolPath reads, so Extract must run before GetToolPath
 * whenever ToolDirectory is set.
 */
using System;
using System.IO;
using System.Threading;

namespace PostSharp.Compiler.Client
{
    public sealed class BuildToolsHelper
    {
        private readonly ILogger logger;
        /// <summary>
        /// Null until Extract assigns it; holds the folder where the engine DLL was found or is
        /// expected after extraction.
        /// </summary>
        private string binDirectory;

        public BuildToolsHelper( ILogger logger )
        {
            this.logger = logger;

            // Assign default values.
            this.ArchiveFile = Path.Combine( Path.GetDirectoryName( typeof(BuildClient).Assembly.Location ),
                                             "PostSharp-Tools.exe" );

            // Extract creates its global lock over this directory, so processes sharing it take
            // turns extracting.
            this.ProgramDataDirectory = Sdk.Utilities.FileSystemHelper.GetProgramDataDirectory();

            this.ToolDirectory = Path.Combine( this.ProgramDataDirectory, "5.1.6.0" );

            // Ten minutes is 600,000 ms, which fits in an int; Extract turns it back into a
            // TimeSpan for the lock wait.
            this.MutexTimeout = (int) TimeSpan.FromMinutes( 10 ).TotalMilliseconds;
        }

        public string ArchiveFile { get; set; }

        public string ToolDirectory { get; set; }

        public string ProgramDataDirectory { get; set; }

        public int MutexTimeout { get; set; }

        public bool Extract( CancellationToken cancellationToken )
        {
            if ( string.IsNullOrWhiteSpace( this.ToolDirectory ) )
            {
                throw new ArgumentException( "The ToolDirectory property has not been specified." );
            }

            var destDir = Path.GetFullPath( this.ToolDirectory );

            string testedFile = Path.Combine( destDir, "PostSharp.Compiler.Engine.dll" );
            // First case: the DLL sits directly in ToolDirectory, so that folder is used as is,
            // without taking the lock or extracting.
            if ( File.Exists( Path.GetFullPath( testedFile ) ) )
            {
                this.logger.LogVerbose(
                    "File \"{0}\" already exists, we are using pre-extracted distribution.",
                    testedFile );
                this.binDirectory = destDir;
                return true;
            }

            // Second case: the tools are expected in a bin.Release subfolder of ToolDirectory.
            this.binDirectory = Path.Combine( destDir, string.Format( "bin.{0}", "Release" ) );

            var toolFile = Path.Combine( this.binDirectory, "PostSharp.Compiler.Engine.dll" );

            if ( !File.Exists( Path.GetFullPath( toolFile ) ) )
            {
                if ( string.IsNullOrWhiteSpace( this.ArchiveFile ) )
                {
                    throw new ArgumentException( "The ArchivePath property has not been specified." );
                }

                // Third case: the engine DLL already lies beside the archive, for example in a
                // folder another project filled, so that folder is used and nothing is extracted.
                string binDir = Path.GetDirectoryName( this.ArchiveFile );
                if ( File.Exists( Path.GetFullPath( Path.Combine( binDir, "PostSharp.Compiler.Engine.dll" ) ) ) )
                {
                    this.logger.LogVerbose( 
                        "File \"{0}\" does not exist, but the PostSharp MSBuild assembly is loaded from \"{1}\" which " +
                        "contains \"{2}\" as well. PostSharp is installed using NuGet but we are using pre-extracted " +
                        "distribution from another project.",
                        testedFile,
                        binDir,
                        "PostSharp.Compiler.Engine.dll" );
                    this.binDirectory = binDir;
                    return true;
                }
                // The lock keeps concurrent builds from unpacking into the same folder at once;
                // the wait is bounded by MutexTimeout and honours the cancellation token.
                using ( var globalLock = new MyGlobalLockHelper( this.logger, this.ProgramDataDirectory ) )
                {
                    if ( globalLock.AcquireExclusiveAccess(
                                        cancellationToken,
                                        TimeSpan.FromMilliseconds( this.MutexTimeout ),
                                        Path.GetFullPath( destDir ) ) )
                    {
                        // Checked again under the lock because another process may have finished
                        // extracting while this one waited.
                        if ( !File.Exists( Path.GetFullPath( toolFile ) ) )
                        {
                            this.logger.LogMessage( "File \"{0}\" does not exist, starting to extract PostSharp tools.", toolFile );

                            // Make sure the dest directory exists.
                            if ( !Directory.Exists( destDir ) )
                            {
                                this.logger.LogMessage( "Output directory \"{0}\" does not exist, creating it.", destDir );
                                Directory.CreateDirectory( destDir );
                            }

                            // Start extraction.
                            CommandLineBuilder arguments = new CommandLineBuilder();

                            arguments.Append( "-o\"{0}\"", destDir );
                            arguments.Append( "-y" );                                   // Overwrite without prompt.

                            // Last point to cancel before the external process starts; from here
                            // the result of InvokeTool becomes the result of Extract.
                            cancellationToken.ThrowIfCancellationRequested();

                            // Start extraction.
                            return ToolInvocationHelper.InvokeTool(
                                this.logger,
                                this.ArchiveFile,
                                arguments.ToString(),
                                Path.GetDirectoryName( this.ArchiveFile ) );
                        }
                        this.logger.LogVerbose( "File \"{0}\" already exists, no need to extract PostSharp tools.", toolFile );
                    }
                }
            }
            else
            {
                this.logger.LogVerbose( "File \"{0}\" already exists, no need to extract PostSharp tools.", toolFile );
            }

            return true;
        }

        /// <summary>
        /// Computes the path to the PostSharp tool executable.
        /// </summary>
        public string GetToolPath( HostKind host, string targetPlatform )
        {
            // Needs Extract to have set binDirectory when ToolDirectory is non-null.
            return Path.Combine( this.GeneratePathToToolCoreDirectory(), this.GetToolName( host, targetPlatform ) );
        }

        // Compute the correct path to core directory that contains PostSharp.exe
        private string GeneratePathToToolCoreDirectory()
        {
            string pathToCoreCompiler;

            // A null ToolDirectory would make Extract throw, so in that case the tools are looked
            // up beside the assembly containing BuildClient.
            if ( this.ToolDirectory != null )
            {
                pathToCoreCompiler = this.binDirectory;
            }
            else
            {
                pathToCoreCompiler = Path.GetFullPath(
                    Path.GetDirectoryName( typeof(BuildClient).Assembly.Location ) );
            }

            return pathToCoreCompiler;
        }

        // Compute core name of a PostSharp tool
        private string GetToolName( HostKind host, string targetPlatform )
        {
            string prefix = "postsharp-";
            // NetCore ignores targetPlatform and maps to one fixed DLL name.
            if ( host == HostKind.NetCore )
                return prefix + "netstandard20.dll";

            switch ( host )
            {
                case HostKind.Native:
                    prefix = "postsharp-";
                    break;

                case HostKind.PipeServer:
                    prefix = "postsharp-";
                    break;

                default:
                    throw new Exception( $"Invalid value for property Host: \"{host}\"" );
            }

            string suffix;

            // Matching is case-insensitive, "netcore" maps to the x64 build, and any other value
            // throws.
            switch ( targetPlatform.ToLowerInvariant() )
            {
                case "4.0-x64":
                case "netcore":
                    suffix = "net40-x64";
                    break;

                case "4.0-x86":
                    suffix = "net40-x86";
                    break;

                default:
                    throw new Exception( $"Invalid value for property TargetPlatform. Host: \"{host}\" TargetPlatform: \"{targetPlatform}\"" );
            }

            // Only Native and PipeServer reach this point. For example, PipeServer with "4.0-X86"
            // gives postsharp-net40-x86-srv.exe, and Native with "netcore" gives
            // postsharp-net40-x64-native.exe.
            switch ( host )
            {
                case HostKind.Native:
                    suffix += "-native";
                    break;

                case HostKind.PipeServer:
                    suffix += "-srv";
                    break;
            }
            return prefix + suffix + ".exe";
        }
    }
}
