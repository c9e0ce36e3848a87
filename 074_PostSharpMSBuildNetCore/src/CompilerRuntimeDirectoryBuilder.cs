/*
 * Builds the compiler's runtime directory inside the project's intermediate directory by linking
 * or copying tool binaries, native images where available, and a runtimeconfig.json and deps.json.
 * Build filters the tool directory's files, asks NativeImageManager for a native image per
 * assembly, and hands every placement to LinkOrCopy. LinkOrCopy repeats LinkOrCopyOnce while a
 * file is locked. LinkOrCopyOnce tries a symbolic link on Windows or a hard link elsewhere, and
 * falls back to a copy. The IBuildClient supplies the logger, the intermediate directory and the
 * link and ReadyToRun settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild.NetCore
{
    internal class CompilerRuntimeDirectoryBuilder
    {
        private readonly IBuildClient buildClient;

        public CompilerRuntimeDirectoryBuilder( IBuildClient buildClient )
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Returns true only if every required placement succeeded, and cancellation throws from
        /// the loops. upgradedHostRuntimeDependencies may be null; its entries are bare file names
        /// such as "Foo.dll", matched against Path.GetFileName of each tool file with the set's own
        /// comparer.
        /// </summary>
        public bool Build(
            NuGetVersion netCoreSdkVersion,
            string runtimeIdentifier,
            NuGetFramework nativeFramework,
            string compilerDepsJsonFilePath,
            string compilerAssetsJsonFilePath,
            string projectDepsJsonFilePath,
            string projectRuntimeConfigPath,
            string toolDirectory,
            string toolPath,
            HashSet<string> upgradedHostRuntimeDependencies,
            CancellationToken cancellationToken )
        {
            var allOk = true;
            // The manager is created only when ReadyToRun is not disabled and no
            // ToolsRuntimeVersion is set; otherwise this stays null.
            var crossgenableDependencyNames =
                this.buildClient.ReadyToRunDisabled || !string.IsNullOrEmpty( this.buildClient.ToolsRuntimeVersion )
                    ? null
                    : new NativeImageManager( this.buildClient, netCoreSdkVersion, nativeFramework, runtimeIdentifier, compilerDepsJsonFilePath, compilerAssetsJsonFilePath, projectDepsJsonFilePath );

            // The null fallback treats a manager that was never created as native images being
            // disabled.
            var isNativeImageEnabled = crossgenableDependencyNames?.Initialize() ?? false;

            foreach ( var sourcePath in Directory.EnumerateFiles( toolDirectory ) )
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Only .dll and .pdb files are placed, compared case-insensitively, and only from
                // the top level of the tool directory; the json files are handled after the loop.
                if ( !( sourcePath.EndsWith( ".dll", StringComparison.OrdinalIgnoreCase ) || sourcePath.EndsWith( ".pdb", StringComparison.OrdinalIgnoreCase ) ) )
                {
                    continue;
                }

                // Any file whose path contains PostSharp.MSBuild or PostSharp.Analyzers, in any
                // case, is left out of the runtime directory.
                if ( -1 != sourcePath.IndexOf( "PostSharp.MSBuild", StringComparison.OrdinalIgnoreCase ) )
                {
                    continue;
                }

                if ( sourcePath.IndexOf( "PostSharp.Analyzers", StringComparison.OrdinalIgnoreCase ) != -1 )
                {
                    continue;
                }

                // Skip binaries that are provided as upgraded host runtime dependencies.
                if ( upgradedHostRuntimeDependencies != null && upgradedHostRuntimeDependencies.Contains( Path.GetFileName( sourcePath ) ) )
                {
                    this.buildClient.Logger.LogVerbose( $"Skipping upgraded host runtime dependency: {sourcePath}" );

                    // Also remove any stale copy already present in the intermediate directory.
                    var plantedPath = Path.Combine( Environment.CurrentDirectory, this.buildClient.IntermediateDirectory, Path.GetFileName( sourcePath ) );
                    // A failed delete is only logged, so it never changes the result of Build.
                    TryDeleteStalePlantedAssembly( plantedPath );

                    continue;
                }

                // This extension test is case-sensitive, unlike the filter above, so a file ending
                // in .DLL is placed without a native image. A null from GetNativeImagePath also
                // means the original file is used.
                var nativeImagePath = isNativeImageEnabled && Path.GetExtension( sourcePath ) == ".dll" ? crossgenableDependencyNames!.GetNativeImagePath( sourcePath, cancellationToken ) : null;
                // Path.Combine returns IntermediateDirectory unchanged when it is absolute, so the
                // current directory matters only for a relative one.
                var destinationPath = Path.Combine( Environment.CurrentDirectory, this.buildClient.IntermediateDirectory, Path.GetFileName( sourcePath ) );

                if ( nativeImagePath != null )
                {
                    // Because of the && short-circuit, once one placement fails allOk stays false
                    // and later files are no longer linked or copied, though the loop still runs.
                    allOk = allOk && LinkOrCopy( nativeImagePath, destinationPath );
                }
                else
                {
                    allOk = allOk && LinkOrCopy( sourcePath, destinationPath );
                }
            }

            // Add all cross-gen-able dependencies that aren't in the "compiler" folder.
            if ( isNativeImageEnabled )
            {
                // These are further assemblies the manager reports for native imaging; entries
                // without a native image are skipped.
                foreach ( var dependency in crossgenableDependencyNames!.GetCrossgenableDependencyAssemblies() )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var nativeImagePath = crossgenableDependencyNames.GetNativeImagePath( dependency, cancellationToken );
                    if ( nativeImagePath != null )
                    {
                        var destinationPath = Path.Combine( Environment.CurrentDirectory, this.buildClient.IntermediateDirectory, Path.GetFileName( dependency ) );
                        // This result is not folded into allOk, so a failure here never makes
                        // Build return false.
                        LinkOrCopy( nativeImagePath, destinationPath );
                    }
                }
            }

            // For a toolPath such as "/tools/compiler.dll", this gives "compiler", which names the
            // runtimeconfig.json and deps.json placed below.
            var toolName = Path.GetFileNameWithoutExtension( toolPath );

            // Add runtime config
            if ( !string.IsNullOrEmpty( projectRuntimeConfigPath ) )
            {
                var destinationPath = Path.Combine( Environment.CurrentDirectory, this.buildClient.IntermediateDirectory, toolName + ".runtimeconfig.json" );
                this.buildClient.Logger.LogVerbose( $"Using generated runtimeconfig.json: {projectRuntimeConfigPath}" );
                allOk = allOk && LinkOrCopy( projectRuntimeConfigPath, destinationPath );
            }
            else
            {
                // With no generated runtimeconfig, the one that sits next to toolPath is used.
                var sourcePath = Path.Combine( Path.GetDirectoryName( toolPath )!, toolName + ".runtimeconfig.json" );
                var destinationPath = Path.Combine( Environment.CurrentDirectory, this.buildClient.IntermediateDirectory, toolName + ".runtimeconfig.json" );
                this.buildClient.Logger.LogVerbose( $"Using original runtimeconfig.json: {sourcePath}" );
                allOk = allOk && LinkOrCopy( sourcePath, destinationPath );
            }

            // Add deps.json
            if ( !string.IsNullOrEmpty( projectDepsJsonFilePath ) )
            {
                var destinationPath = Path.Combine( Environment.CurrentDirectory, this.buildClient.IntermediateDirectory, toolName + ".deps.json" );
                this.buildClient.Logger.LogVerbose( $"Using generated deps.json: {projectDepsJsonFilePath}" );
                allOk = allOk && LinkOrCopy( projectDepsJsonFilePath, destinationPath );
            }
            else
            {
                var destinationPath = Path.Combine( Environment.CurrentDirectory, this.buildClient.IntermediateDirectory, toolName + ".deps.json" );
                this.buildClient.Logger.LogVerbose( $"Using original deps.json: {compilerDepsJsonFilePath}" );
                allOk = allOk && LinkOrCopy( compilerDepsJsonFilePath, destinationPath );
            }

            return allOk;
        }

        /// <summary>
        /// Removes a leftover copy of a file that the host now supplies; any failure is logged as a
        /// warning and swallowed.
        /// </summary>
        private void TryDeleteStalePlantedAssembly( string path )
        {
            try
            {
                if ( File.Exists( path ) )
                {
                    File.Delete( path );
                    this.buildClient.Logger.LogVerbose( $"Removed stale planted assembly: {path}" );
                }
            }
            catch ( Exception exception )
            {
                this.buildClient.Logger.LogDiagnosticWarning( $"Unable to remove stale planted assembly \"{path}\": {exception}" );
            }
        }

        /// <summary>
        /// Makes up to ten attempts. Only a lock on the destination or the source leads to another
        /// attempt, after a 50 ms pause; any other failure returns false at once. If all ten
        /// attempts hit a lock, about 500 ms is spent sleeping before the error is logged.
        /// </summary>
        private bool LinkOrCopy( string sourcePath, string destinationPath )
        {
            this.buildClient.Logger.LogDiagnosticMessage( $"Linking compiler file \"{sourcePath}\" to \"{destinationPath}\"." );

            const int maxRetries = 10;
            for ( var i = 0; i < maxRetries; i++ )
            {
                if ( !this.LinkOrCopyOnce( sourcePath, destinationPath, out var fileIsInUse ) )
                {
                    if ( fileIsInUse )
                    {
                        this.buildClient.Logger.LogMessage( $"File \"{sourcePath}\" is in use, retrying after 50 ms..." );

                        // Listing the processes that use the files is diagnostic only and does not
                        // change the outcome.
                        var monitorService = PostSharp.Platform.SystemServiceLocator.GetService<PostSharp.Platform.IResourceMonitorService>( true );

                        if ( monitorService.IsGetProcessesUsingFilesSupported )
                        {
                            foreach ( var process in monitorService.GetProcessesUsingFiles( new[] { destinationPath } ) )
                            {
                                this.buildClient.Logger.LogDiagnosticMessage( $"    Destination \"{destinationPath}\" is being used by (PID: {process.Id}) \"{process.ProcessName}\" Command line: \"{GetProcessCommandLine( process )}\"" );
                            }

                            foreach ( var process in monitorService.GetProcessesUsingFiles( new[] { sourcePath } ) )
                            {
                                this.buildClient.Logger.LogDiagnosticMessage( $"    Source \"{sourcePath}\" is being used by (PID: {process.Id}) \"{process.ProcessName}\" Command line: \"{GetProcessCommandLine( process )}\"" );
                            }
                        }

                        Thread.Sleep( 50 );
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    this.buildClient.Logger.LogDiagnosticMessage( $"Linked compiler file \"{destinationPath}\"." );
                    return true;
                }
            }

            this.buildClient.Logger.LogError( $"Retried to link the file too many times \"{destinationPath}\"." );
            return false;
        }

        /// <summary>
        /// Reads the command line with a WMI query on Win32_Process. Returns null on other
        /// platforms, and when no matching process is found, for example because it has already
        /// exited.
        /// </summary>
        public static string GetProcessCommandLine( Process process )
        {
            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            {
                using var searcher = new ManagementObjectSearcher( "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id );
                using var objects = searcher.Get();

                return objects.Cast<ManagementBaseObject>().FirstOrDefault()?["CommandLine"]?.ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes any existing destination first so the new link or copy replaces it. fileIsInUse
        /// is true only when a lock stops the delete or the copy, which tells LinkOrCopy to retry.
        /// </summary>
        private bool LinkOrCopyOnce( string sourcePath, string destinationPath, out bool fileIsInUse )
        {
            if ( File.Exists( destinationPath ) )
            {
                try
                {
                    File.Delete( destinationPath );
                }
                catch ( Exception exception )
                {
                    if ( PostSharp.Platform.Utilities.FileSystemHelper.IsLockException( exception ) )
                    {
                        fileIsInUse = true;
                        return false;
                    }

                    // A delete failure that is not a lock is only logged and the attempt carries
                    // on; the copy fallback overwrites the destination.
                    this.buildClient.Logger.LogDiagnosticWarning( $"Could not delete existing compiler file \"{destinationPath}\". Reason: {exception}" );
                }
            }

            if ( !this.buildClient.UseLinksIfPossible )
            {
                // Links are disabled for all MSBuild projects.
                this.buildClient.Logger.LogDiagnosticMessage( "Links were forcefully disabled, copy the file." );

                return TryCopyFile( out fileIsInUse );
            }

            // Windows needs this privilege to create symbolic links, so without it the file is
            // copied straight away.
            if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) && !PlatformFileSystemHelper.HasCreateSymbolicLinkPrivilege() )
            {
                this.buildClient.Logger.LogDiagnosticMessage( "Symbolic link privilege is not available, copying the file." );
                return TryCopyFile( out fileIsInUse );
            }

            // Attempt to create a hard or symbolic link.
            var linked = RuntimeInformation.IsOSPlatform( OSPlatform.Windows )
                ? PlatformFileSystemHelper.CreateSymbolicLink( sourcePath, destinationPath, out var linkError )
                : PlatformFileSystemHelper.CreateHardLink( sourcePath, destinationPath, out linkError );

            // Any link error falls back to a copy rather than failing the attempt.
            if ( !linked )
            {
                this.buildClient.Logger.LogDiagnosticWarning( $"Could not create a link, falling back to copy. Reason: {linkError.Message}" );
                return TryCopyFile( out fileIsInUse );
            }

            // A reported link success is checked against the file system, and the file is copied
            // if nothing is visible at the destination.
            if ( !File.Exists( destinationPath ) )
            {
                this.buildClient.Logger.LogDiagnosticMessage( $"Linked compiler file \"{destinationPath}\" does not exist, copying it." );
                return TryCopyFile( out fileIsInUse );
            }

            fileIsInUse = false;
            return true;

            // Local function.
            bool TryCopyFile( out bool copyFileIsInUse )
            {
                // Uses sourcePath and destinationPath from the enclosing method; overwrite covers
                // a destination that survived a failed delete.
                try
                {
                    File.Copy( sourcePath, destinationPath, overwrite: true );
                    copyFileIsInUse = false;
                    return true;
                }
                catch ( Exception exception )
                {
                    // Only lock errors mark the file as in use. Any other error is logged here,
                    // and because copyFileIsInUse is false, LinkOrCopy gives up without retrying.
                    if ( PostSharp.Platform.Utilities.FileSystemHelper.IsLockException( exception ) )
                    {
                        copyFileIsInUse = true;
                    }
                    else
                    {
                        copyFileIsInUse = false;
                        this.buildClient.Logger.LogError( $"Unable to copy compiler file \"{sourcePath}\" to \"{destinationPath}\". Error: {exception}" );
                    }

                    return false;
                }
            }
        }
    }
}
