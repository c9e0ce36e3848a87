/*
 * Fills the build's intermediate directory with the files the compiler runs from, by linking or
 * copying them. Each top-level .dll and .pdb in the tool directory, except the PostSharp.MSBuild
 * and PostSharp.Analyzers ones, is placed there. A .dll is replaced by a ReadyToRun native image
 * when the NativeImageManager supplies one. Native images of dependency assemblies follow, and
 * then a runtimeconfig.json and deps.json named after the tool, preferring the project-generated
 * files. LinkOrCopy retries a placement while the file is locked, and LinkOrCopyOnce replaces the
 * destination with a symbolic link on Windows or a hard link elsewhere, falling back to a copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using SystemProcess = System.Diagnostics.Process;

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Builds a directory with compiler runtime and all executables - MSBuildTasks files and updated ReadyToRun images
    /// for compiler and all it's dependencies.
    /// </summary>
    internal class CompilerRuntimeDirectoryBuilder
    {
        private readonly IBuildClient buildClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="CompilerRuntimeDirectoryBuilder"/> class.
        /// </summary>
        /// <param name="buildClient">Compiler client to log and check configuration.</param>
        public CompilerRuntimeDirectoryBuilder(IBuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Builds a directory with compiler runtime and all executables - MSBuildTasks files and updated ReadyToRun images
        /// for compiler and all it's dependencies.
        /// </summary>
        /// <param name="netCoreSdkVersion">The .NET Core SDK version to prepare the compiler runtime for.</param>
        /// <param name="runtimeFrameworkVersion">The current .NET Core Runtime version.</param>
        /// <param name="runtimeIdentifier">The native Windows runtime identifier (RID) for the run.</param>
        /// <param name="nativeFramework">The native framework of the MSBuildTasks library.</param>
        /// <param name="compilerDepsJsonFilePath">The deps.json file path for the compiler.</param>
        /// <param name="compilerAssetsJsonFilePath">The project.assets.json path that was restored for this run.</param>
        /// <param name="projectDepsJsonFilePath">The deps.json genertaed for the project being built.</param>
        /// <param name="projectRuntimeConfigPath">The runtimeconfig.json generated for the project being built.</param>
        /// <param name="toolDirectory">The directory with the MSBuildTasks library and other assemblies that are used to build compiler runtime directory.</param>
        /// <param name="toolPath">The full path to the MSBuildTasks library.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>True on success, false on failure.</returns>
        public bool Build(NuGetVersion netCoreSdkVersion,
            NuGetVersion runtimeFrameworkVersion,
            string runtimeIdentifier,
            NuGetFramework nativeFramework,
            string compilerDepsJsonFilePath,
            string compilerAssetsJsonFilePath,
            string projectDepsJsonFilePath,
            string projectRuntimeConfigPath,
            string toolDirectory,
            string toolPath,
            CancellationToken cancellationToken)
        {
            // Link all files from compiler directory.
            // Apply ReadyToRun if needed.

            bool success = true;

            // No manager exists when ReadyToRun is disabled. readyToRunAvailable is also false
            // when Initialize reports failure, and native images are requested only when it is
            // true.
            var nativeImageManager = this.buildClient.ReadyToRunDisabled ? null : new NativeImageManager(this.buildClient, netCoreSdkVersion, nativeFramework, runtimeFrameworkVersion, runtimeIdentifier, compilerDepsJsonFilePath, compilerAssetsJsonFilePath, projectDepsJsonFilePath);
            bool readyToRunAvailable = nativeImageManager?.Initialize() ?? false;

            // Only the top level of the tool directory is enumerated. Subdirectories are not
            // scanned.
            foreach (string filePath in Directory.EnumerateFiles(toolDirectory))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (filePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || filePath.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
                {
                    // The test runs on the full path, so any path containing either name is
                    // skipped, not just matching file names.
                    if (-1 == filePath.IndexOf("PostSharp.MSBuild", StringComparison.OrdinalIgnoreCase)
                        && -1 == filePath.IndexOf("PostSharp.Analyzers", StringComparison.OrdinalIgnoreCase))
                    {
                        // Native runtime image is available only for assemblies.
                        var nativeImagePath = readyToRunAvailable && Path.GetExtension(filePath) == ".dll" ? nativeImageManager.GetNativeImagePath(filePath, cancellationToken) : null;

                        // The intermediate directory is resolved against the current directory. If
                        // it is already absolute, Path.Combine keeps it as is.
                        string localToolFilePath = Path.Combine(Environment.CurrentDirectory, buildClient.IntermediateDirectory, Path.GetFileName(filePath));
                        if (nativeImagePath != null)
                        {
                            // Once a link fails, the && short-circuit stops further LinkOrCopy
                            // calls for this flag. The loop still runs, but later files are not
                            // placed.
                            success = success && this.LinkOrCopy(nativeImagePath, localToolFilePath);
                        }
                        else
                        {
                            success = success && this.LinkOrCopy(filePath, localToolFilePath);
                        }
                    }
                }
            }

            // Crossgen dependency libraries.
            if (readyToRunAvailable)
            {
                // A dependency without a native image is not placed here. The LinkOrCopy result is
                // ignored, so a failure on a dependency does not turn the overall result into
                // false.
                foreach (var filePath in nativeImageManager.GetCrossgenableDependencyAssemblies())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    var nativeImagePath = nativeImageManager.GetNativeImagePath(filePath, cancellationToken);
                    if (nativeImagePath != null)
                    {
                        string localToolFilePath = Path.Combine(Environment.CurrentDirectory, buildClient.IntermediateDirectory, Path.GetFileName(filePath));
                        this.LinkOrCopy(nativeImagePath, localToolFilePath);
                    }
                }
            }

            // For example, a tool path ending in "Tasks.dll" gives "Tasks", so the files below
            // become "Tasks.runtimeconfig.json" and "Tasks.deps.json" in the intermediate
            // directory.
            var toolName = Path.GetFileNameWithoutExtension(toolPath);

            // Link the runtimeconfig.json.
            if (!string.IsNullOrEmpty(projectRuntimeConfigPath))
            {
                string localToolFilePath = Path.Combine(Environment.CurrentDirectory, buildClient.IntermediateDirectory, toolName + ".runtimeconfig.json");
                this.buildClient.Logger.LogVerbose("Using generated runtimeconfig.json: " + projectRuntimeConfigPath);

                success = success && this.LinkOrCopy(projectRuntimeConfigPath, localToolFilePath);
            }
            else
            {
                string toolRuntimeConfigPath = Path.Combine(Path.GetDirectoryName(toolPath), toolName + ".runtimeconfig.json");
                string localToolFilePath = Path.Combine(Environment.CurrentDirectory, buildClient.IntermediateDirectory, toolName + ".runtimeconfig.json");
                this.buildClient.Logger.LogVerbose("Using original runtimeconfig.json: " + toolRuntimeConfigPath);
                success = success && this.LinkOrCopy(toolRuntimeConfigPath, localToolFilePath);
            }

            // Link the deps.json file.
            if (!string.IsNullOrEmpty(projectDepsJsonFilePath))
            {
                string localToolFilePath = Path.Combine(Environment.CurrentDirectory, buildClient.IntermediateDirectory, toolName + ".deps.json");
                this.buildClient.Logger.LogVerbose("Using generated deps.json: " + projectDepsJsonFilePath);

                success = success && this.LinkOrCopy(projectDepsJsonFilePath, localToolFilePath);
            }
            else
            {
                string localToolFilePath = Path.Combine(Environment.CurrentDirectory, buildClient.IntermediateDirectory, toolName + ".deps.json");
                this.buildClient.Logger.LogVerbose("Using original deps.json: " + compilerDepsJsonFilePath);
                success = success && this.LinkOrCopy(compilerDepsJsonFilePath, localToolFilePath);
            }

            return success;
        }

        /// <summary>
        /// Makes up to 10 attempts. Only a lock failure is retried, after a 50 ms pause, which
        /// gives roughly half a second of waiting. Any other failure returns false at once, and an
        /// error is logged only when every attempt hit a lock.
        /// </summary>
        private bool LinkOrCopy(string sourcePath, string destinationPath)
        {
            this.buildClient.Logger.LogDiagnosticMessage("Linking compiler file \"" + sourcePath + "\" to \"" + destinationPath + "\".");

            for (int i = 0; i < 10; i++)
            {
                if (this.LinkOrCopyOnce(sourcePath, destinationPath, out var lockException))
                {
                    this.buildClient.Logger.LogDiagnosticMessage("Linked compiler file \"" + destinationPath + "\".");
                    return true;
                }

                if (lockException)
                {
                    this.buildClient.Logger.LogMessage("File \"" + sourcePath + "\" is in use, retrying after 50 ms...");

                    // Log the processes that effectively lock this file.
                    var resourceMonitorService = SystemServiceLocator.GetService<IResourceMonitorService>(true);
                    if (resourceMonitorService.IsGetProcessesUsingFilesSupported)
                    {
                        foreach (var process in resourceMonitorService.GetProcessesUsingFiles(new[] { destinationPath }))
                        {
                            this.buildClient.Logger.LogDiagnosticMessage($"    Destination \"{destinationPath}\" is being used by (PID: {process.Id}) \"{process.ProcessName}\" Command line: \"{GetProcessCommandLine(process)}\"");
                        }
                        foreach (var process in resourceMonitorService.GetProcessesUsingFiles(new[] { sourcePath }))
                        {
                            this.buildClient.Logger.LogDiagnosticMessage($"    Source \"{sourcePath}\" is being used by (PID: {process.Id}) \"{process.ProcessName}\" Command line: \"{GetProcessCommandLine(process)}\"");
                        }
                    }

                    Thread.Sleep(50);

                    // Retry.
                }
                else
                {
                    return false;
                }
            }

            this.buildClient.Logger.LogError("Retried to link the file too many times \"" + destinationPath + "\".");
            return false;
        }

        /// <summary>
        /// Reads a process's command line through a WMI query on Windows. It returns null on other
        /// platforms and when no row or value comes back.
        /// </summary>
        public static string GetProcessCommandLine(SystemProcess process)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
                using (var objects = searcher.Get())
                {
                    return objects.Cast<ManagementBaseObject>().FirstOrDefault()?["CommandLine"]?.ToString();
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes any existing destination first so a stale file or link is replaced. A lock on
        /// that delete ends the attempt with fileIsInUse set. Any other delete error is only
        /// logged, and the method goes on to link.
        /// </summary>
        private bool LinkOrCopyOnce(string sourcePath, string destinationPath, out bool fileIsInUse)
        {
            if (File.Exists(destinationPath))
            {
                try
                {
                    File.Delete(destinationPath);
                }
                catch (Exception ex)
                {
                    if (FileSystemHelper.IsLockException(ex))
                    {
                        // The file is locked.
                        fileIsInUse = true;
                        return false;
                    }
                    else
                    {
                        this.buildClient.Logger.LogDiagnosticWarning($"Could not delete existing compiler file \"{destinationPath}\". Error: {ex}");

                        // Fallback to linking and check.
                    }
                }
            }

            bool success;
            Exception exception;
            // Windows gets a symbolic link to the source, while other platforms get a hard link.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                success = PlatformFileSystemHelper.CreateSymbolicLink(sourcePath, destinationPath, out exception);
            }
            else
            {
                success = PlatformFileSystemHelper.CreateHardLink(sourcePath, destinationPath, out exception);
            }

            // When the link fails, the source is copied with overwrite. A locked file makes
            // LinkOrCopy retry, and any other copy error is final.
            if (!success)
            {
                this.buildClient.Logger.LogDiagnosticWarning("Could not create a link. Error: " + exception.Message);
                try
                {
                    File.Copy(sourcePath, destinationPath, overwrite: true);
                }
                catch (Exception ex)
                {
                    if (FileSystemHelper.IsLockException(ex))
                    {
                        // The file is locked.
                        fileIsInUse = true;
                        return false;
                    }
                    else
                    {
                        this.buildClient.Logger.LogError($"Unable to copy compiler file \"{sourcePath}\" to \"{destinationPath}\". Error: {ex}");

                        fileIsInUse = false;
                        return false;
                    }
                }
            }
            else if (!File.Exists(destinationPath))
            {
                this.buildClient.Logger.LogDiagnosticMessage("Linked compiler file \"" + destinationPath + "\" does not exist, copying it.");
                try
                {
                    File.Copy(sourcePath, destinationPath, overwrite: true);
                }
                catch (Exception ex)
                {
                    if (FileSystemHelper.IsLockException(ex))
                    {
                        // The file is locked.
                        fileIsInUse = true;
                        return false;
                    }
                    else
                    {
                        // A non-lock copy failure here returns false with fileIsInUse false, so
                        // LinkOrCopy gives up without retrying.
                        fileIsInUse = false;
                        this.buildClient.Logger.LogDiagnosticMessage("Linked compiler file \"" + destinationPath + "\" does not exist, copying it.");
                        return false;
                    }
                }
            }

            // The link succeeded and the destination exists, or a fallback copy completed.
            fileIsInUse = false;
            return true;
        }
    }
}
