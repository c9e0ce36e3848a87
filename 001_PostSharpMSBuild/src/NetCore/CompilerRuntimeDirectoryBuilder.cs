/*
 * Prepares the compiler's runtime directory by linking or copying the tool's assemblies, symbols,
 * runtimeconfig.json and deps.json into the build client's intermediate directory. When ReadyToRun
 * is enabled, a NativeImageManager is asked for precompiled images, and those images are placed in
 * the directory instead of the original assemblies. Every placement goes through LinkOrCopy, which
 * retries while a file is locked and calls LinkOrCopyOnce for each attempt. LinkOrCopyOnce deletes
 * any existing destination, then makes a symbolic link on Windows or a hard link elsewhere, and
 * falls back to a plain copy.
 */
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Builds the runtime directory for one compilation. All behaviour settings, such as the
    /// intermediate directory, link use, ReadyToRun and logging, are read from the build client
    /// given to the constructor.
    /// </summary>
    internal class CompilerRuntimeDirectoryBuilder
    {
        /// <summary>
        /// Supplies the settings and the logger for every step. Build, LinkOrCopy and
        /// LinkOrCopyOnce all read it.
        /// </summary>
        private readonly IBuildClient buildClient;

        public CompilerRuntimeDirectoryBuilder( IBuildClient buildClient )
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Returns true only if every tool file, the runtimeconfig.json and the deps.json were
        /// placed. Failures in native image placement for dependencies do not affect the result.
        /// </summary>
        public bool Build(
            NuGetVersion netCoreSdkVersion,
            string runtimeIdentifier,
            NuGetFramework nativeFramework,
            string compilerDepsJsonFilePath,
            string compilerAssetsJsonFilePath, string projectDepsJsonFilePath, string projectRuntimeConfigPath,
            string toolDirectory, string toolPath,
            CancellationToken cancellationToken )
        {
            // Because each later step is written as success && LinkOrCopy(...), the first failure
            // stops every later file in this method from being linked or copied, except the
            // dependency native images.
            bool success = true;
            // A native image manager is created only when ReadyToRun is not disabled and no
            // explicit tools runtime version is set. Otherwise the original assemblies are used
            // unchanged.
            NativeImageManager? nativeImageManager = !buildClient.ReadyToRunDisabled && string.IsNullOrEmpty( buildClient.ToolsRuntimeVersion )
                ? new NativeImageManager(
                buildClient,
                netCoreSdkVersion,
                nativeFramework,
                runtimeIdentifier,
                compilerDepsJsonFilePath,
                compilerAssetsJsonFilePath,
                projectDepsJsonFilePath )
                : null;

            // A null manager or a failed Initialize both leave native image creation off for the
            // rest of the method.
            bool nativeImageCreationEnabled = nativeImageManager?.Initialize() ?? false;


            foreach ( string originalCompilerFilePath in Directory.EnumerateFiles( toolDirectory ) )
            {
                cancellationToken.ThrowIfCancellationRequested();

                if ( originalCompilerFilePath.EndsWith( ".dll", StringComparison.OrdinalIgnoreCase )
                     || originalCompilerFilePath.EndsWith( ".pdb", StringComparison.OrdinalIgnoreCase ) )
                {
                    // The file name test is a case-insensitive substring match, so any tool file
                    // whose name merely contains either string is also skipped.
                    if ( Path.GetFileName( originalCompilerFilePath ).IndexOf( "PostSharp.MSBuild", StringComparison.OrdinalIgnoreCase ) == -1
                         && Path.GetFileName( originalCompilerFilePath ).IndexOf( "PostSharp.Analyzers", StringComparison.OrdinalIgnoreCase ) == -1 ) // do nothing for
                                                                                                                                  // our assemblies
                                                                                                                                  // as MSBuild
                                                                                                                                  // will do it
                                                                                                                                  // itself.
                    {
                        // Only files whose extension is exactly ".dll" are candidates, so .pdb
                        // files are always linked as they are. For example, "Foo.DLL" passes the
                        // case-insensitive filter above but is not sent to the manager, because
                        // this comparison is ordinal.
                        string? nativeImagePath = nativeImageCreationEnabled && Path.GetExtension( originalCompilerFilePath ) == ".dll"
                            ? nativeImageManager!.GetNativeImagePath( originalCompilerFilePath, cancellationToken )
                            : null;

                        // Path.Combine drops the current directory when IntermediateDirectory is
                        // rooted. For example, "obj/Debug" gives "<cwd>/obj/Debug/Foo.dll", while
                        // "/tmp/x" gives "/tmp/x/Foo.dll".
                        string destinationPath = Path.Combine( Environment.CurrentDirectory, buildClient.IntermediateDirectory,
                            Path.GetFileName( originalCompilerFilePath ) );

                        // A null image path means the manager produced no image for this file, so
                        // the original assembly is placed under the same file name.
                        if ( nativeImagePath != null )
                        {
                            success = success && LinkOrCopy( nativeImagePath, destinationPath );
                        }
                        else
                        {
                            success = success && LinkOrCopy( originalCompilerFilePath, destinationPath );
                        }
                    }
                }
            }

            if ( nativeImageCreationEnabled )
            {
                // Dependencies are placed only when a native image exists for them. Dependencies
                // without an image are not placed here.
                foreach ( string originalDependencyFilePath in nativeImageManager!.GetCrossgenableDependencyAssemblies() )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string? nativeImagePath = nativeImageManager.GetNativeImagePath( originalDependencyFilePath, cancellationToken );
                    if ( nativeImagePath != null )
                    {
                        string destinationPath = Path.Combine( Environment.CurrentDirectory, buildClient.IntermediateDirectory,
                            Path.GetFileName( originalDependencyFilePath ) );
                        // The result is not folded into success, so a failed dependency link does
                        // not fail the build step.
                        LinkOrCopy( nativeImagePath, destinationPath );
                    }
                }
            }

            // For a toolPath of ".../PostSharp.Compiler.dll", this gives "PostSharp.Compiler", and
            // the config files become "PostSharp.Compiler.runtimeconfig.json" and
            // "PostSharp.Compiler.deps.json".
            string compilerAssemblyName = Path.GetFileNameWithoutExtension( toolPath );

            // A runtimeconfig.json generated for the project takes precedence. Without one, the
            // file shipped next to the tool is used.
            if ( !string.IsNullOrEmpty( projectRuntimeConfigPath ) )
            {
                string compilerRuntimeConfigFilePath = Path.Combine( Environment.CurrentDirectory, buildClient.IntermediateDirectory,
                    compilerAssemblyName + ".runtimeconfig.json" );
                buildClient.Logger.LogVerbose( $"Using generated runtimeconfig.json: {projectRuntimeConfigPath}" );
                success = success && LinkOrCopy( projectRuntimeConfigPath, compilerRuntimeConfigFilePath );
            }
            else
            {
                string originalCompilerRuntimeConfigFilePath =
                    Path.Combine( Path.GetDirectoryName( toolPath ), compilerAssemblyName + ".runtimeconfig.json" );
                string compilerRuntimeConfigFilePath = Path.Combine( Environment.CurrentDirectory, buildClient.IntermediateDirectory,
                    compilerAssemblyName + ".runtimeconfig.json" );
                buildClient.Logger.LogVerbose( $"Using original runtimeconfig.json: {originalCompilerRuntimeConfigFilePath}" );
                success = success && LinkOrCopy( originalCompilerRuntimeConfigFilePath, compilerRuntimeConfigFilePath );
            }

            // The same precedence applies to deps.json: the project's generated file first,
            // otherwise the compiler's own deps.json path.
            if ( !string.IsNullOrEmpty( projectDepsJsonFilePath ) )
            {
                string compilerDepsJsonDestinationFilePath = Path.Combine( Environment.CurrentDirectory, buildClient.IntermediateDirectory,
                    compilerAssemblyName + ".deps.json" );
                buildClient.Logger.LogVerbose( $"Using generated deps.json: {projectDepsJsonFilePath}" );
                success = success && LinkOrCopy( projectDepsJsonFilePath, compilerDepsJsonDestinationFilePath );
            }
            else
            {
                string compilerDepsJsonDestinationFilePath = Path.Combine( Environment.CurrentDirectory, buildClient.IntermediateDirectory,
                    compilerAssemblyName + ".deps.json" );
                buildClient.Logger.LogVerbose( $"Using original deps.json: {compilerDepsJsonFilePath}" );
                success = success && LinkOrCopy( compilerDepsJsonFilePath, compilerDepsJsonDestinationFilePath );
            }

            return success;
        }

        /// <summary>
        /// Makes up to 10 attempts and sleeps 50 ms only after a lock failure, so a file held for
        /// the whole time costs about 500 ms before the error is logged. Any other failure returns
        /// false at once.
        /// </summary>
        private bool LinkOrCopy( string sourcePath, string destinationPath )
        {
            buildClient.Logger.LogDiagnosticMessage( $"Linking compiler file \"{sourcePath}\" to \"{destinationPath}\"." );

            // Retry to link the file if it is in use.
            for ( int i = 0; i < 10; i++ )
            {
                if ( !this.LinkOrCopyOnce( sourcePath, destinationPath, out bool fileIsInUse ) )
                {
                    if ( fileIsInUse )
                    {
                        buildClient.Logger.LogMessage( $"File \"{sourcePath}\" is in use, retrying after 50 ms..." );
                        // Listing the processes that hold the source and destination is purely
                        // diagnostic. It does not change the retry decision.
                        var resourceManagerService = SystemServiceLocator.GetService<IResourceMonitorService>( true );

                        if ( resourceManagerService.IsGetProcessesUsingFilesSupported )
                        {
                            foreach ( var process in resourceManagerService.GetProcessesUsingFiles( new[] { destinationPath } ) )
                            {
                                buildClient.Logger.LogDiagnosticMessage( string.Format(
                                    "    Destination \"{0}\" is being used by (PID: {1}) \"{2}\" Command line: \"{3}\"", destinationPath,
                                    process.Id, process.ProcessName, GetProcessCommandLine( process ) ) );
                            }

                            foreach ( var process in resourceManagerService.GetProcessesUsingFiles( new[] { sourcePath } ) )
                            {
                                buildClient.Logger.LogDiagnosticMessage( string.Format(
                                    "    Source \"{0}\" is being used by (PID: {1}) \"{2}\" Command line: \"{3}\"", sourcePath,
                                    process.Id, process.ProcessName, GetProcessCommandLine( process ) ) );
                            }
                        }

                        // Wait a little and retry
                        Thread.Sleep( 50 );
                    }
                    else
                    {
                        // There is no point to retry, it can't work.
                        return false;
                    }
                }
                else
                {
                    buildClient.Logger.LogDiagnosticMessage( $"Linked compiler file \"{destinationPath}\"." );
                    return true;
                }
            }

            buildClient.Logger.LogError( $"Retried to link the file too many times \"{destinationPath}\"." );

            return false;
        }

        /// <summary>
        /// Queries WMI for the command line of the given process id. Returns null on non-Windows
        /// platforms, or when the query yields no row or no CommandLine value.
        /// </summary>
        public static string? GetProcessCommandLine( Process process )
        {
            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            {
                using var searcher =
                    new System.Management.ManagementObjectSearcher(
                        "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id );

                using var objects = searcher.Get();
                return objects.Cast<System.Management.ManagementBaseObject>().FirstOrDefault()?[ "CommandLine" ]?.ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Performs one placement attempt. The fileIsInUse output tells LinkOrCopy whether a retry
        /// can help: it is true only when a lock exception occurred during the delete or during the
        /// copy.
        /// </summary>
        private bool LinkOrCopyOnce( string sourcePath, string destinationPath, out bool fileIsInUse )
        {
            // An existing destination is deleted first, because a link cannot be created over an
            // existing file. A delete failure that is not a lock is only logged as a warning, and
            // the attempt continues.
            if ( File.Exists( destinationPath ) )
            {
                try
                {
                    // First delete the existing file.
                    File.Delete( destinationPath );
                }
                catch ( Exception e )
                {
                    // Retry if the file is in use but don't log the exception.
                    if ( FileSystemHelper.IsLockException( e ) )
                    {
                        fileIsInUse = true;
                        return false;
                    }

                    buildClient.Logger.LogDiagnosticWarning( $"Could not delete existing compiler file \"{destinationPath}\". Error: {e}" );
                }
            }

            // When links are disabled by the build client, every file is copied.
            if ( !buildClient.UseLinksIfPossible )
            {
                buildClient.Logger.LogDiagnosticMessage( "Links were forcefully disabled, copy the file." );
                return Copy( out fileIsInUse );
            }

            bool linkSucceeded;
            Exception error;

            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            {
                // On Windows, a symbolic link points at the original file, so the source must
                // outlive the build.
                linkSucceeded = PlatformFileSystemHelper.CreateSymbolicLink( sourcePath, destinationPath, out error );
            }
            else
            {
                // On Unix-like environment, PostSharp deletes the original directory after the build. This breaks symbolic links,
                // seems they are invalidated before deletion.
                linkSucceeded = PlatformFileSystemHelper.CreateHardLink( sourcePath, destinationPath, out error );
            }

            // A failed link is not fatal. The attempt falls back to a copy, whose result decides
            // the outcome.
            if ( !linkSucceeded )
            {
                buildClient.Logger.LogDiagnosticWarning( $"Could not create a link, copy the file. Error: {error.Message}" );
                return Copy( out fileIsInUse );
            }

            // A link call can report success without producing a file, so the destination is
            // checked, and a copy is made if it is absent.
            if ( !File.Exists( destinationPath ) )
            {
                buildClient.Logger.LogDiagnosticMessage( $"Linked compiler file \"{destinationPath}\" does not exist, copying it." );
                return Copy( out fileIsInUse );
            }

            fileIsInUse = false;
            return true;

            // Copies with overwrite enabled. A lock exception sets fileIsInUse so that LinkOrCopy
            // retries; any other exception is logged as an error and ends the retries.
            bool Copy( out bool fileIsInUse )
            {
                // The symbolic link could not be created, let's copy the files instead.
                try
                {
                    File.Copy( sourcePath, destinationPath, true );
                    fileIsInUse = false;
                    return true;
                }
                catch ( Exception e )
                {
                    // Retry if the file is in use but don't log the exception.
                    if ( FileSystemHelper.IsLockException( e ) )
                    {
                        fileIsInUse = true;
                    }
                    else
                    {
                        fileIsInUse = false;
                        buildClient.Logger.LogError( $"Unable to copy compiler file \"{sourcePath}\" to \"{destinationPath}\". Error: {e}" );
                    }

                    return false;
                }
            }
        }
    }
}
