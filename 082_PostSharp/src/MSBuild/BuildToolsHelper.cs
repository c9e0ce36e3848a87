/*
 * Locates or unpacks the compiler tools that the build runs, then builds paths to the tool
 * executable and its deps file. The constructor works out the package layout from the folder this
 * MSBuild assembly loads from: the folder's name gives the build-tools framework, and its parent
 * holds the tools archive and the unzipper. Extract must run before GetToolPath or GetToolDepsPath
 * whenever the settings give a ToolsDirectory, because only Extract sets binDirectory. Extraction
 * runs under a system-wide lock keyed on the tools directory, so parallel builds unpack the
 * archive at most once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using NuGet.Frameworks;

namespace PostSharp.MSBuild
{
    internal sealed class BuildToolsHelper
    {
        /// <summary>
        /// Gives the tools directory, the target tools framework, the logger and the lock timeout
        /// that Extract and the path helpers read.
        /// </summary>
        private readonly IBuildSettingsProvider buildClient;
        /// <summary>
        /// Set only by Extract to the folder where PostSharp.Compiler.Engine.dll was found or will
        /// be unpacked; it stays null until then.
        /// </summary>
        private string binDirectory;

        /// <summary>
        /// Matches a path ending in PostSharp/major.minor.build with an optional -preview or -rc
        /// suffix and an optional trailing separator, for example ".../PostSharp/6.4.2-rc/".
        /// </summary>
        private static readonly Regex VersionRegex = new Regex(@"[\\/]PostSharp[\\/][0-9]+\.[0-9]+\.[0-9]+(-(preview|rc))?[\\/]?$");

        public BuildToolsHelper(IBuildSettingsProvider buildClient)
        {
            this.buildClient = buildClient;

            // The assembly's folder name is parsed as a NuGet framework folder, so a folder named
            // net472 gives .NETFramework and one named netcoreapp2.1 gives .NETCoreApp.
            var postSharpMSBuildAssemblyDirectoryPath = Path.GetDirectoryName(typeof(IBuildClient).GetTypeInfo().Assembly.Location);
            var postSharpPackageDirectory = Path.Combine(postSharpMSBuildAssemblyDirectoryPath, "..");
            this.BuildToolsFramework = NuGetFramework.ParseFolder(Path.GetFileName(postSharpMSBuildAssemblyDirectoryPath));

            // Starts as the archive next to the framework folder; the setter lets callers point
            // Extract at another archive.
            this.ArchiveFile = Path.Combine(postSharpPackageDirectory, "PostSharp-Tools.7z");

            var unzipperDirectory = Path.Combine(postSharpPackageDirectory, "unzipper");

            // A .NETCoreApp host runs the unzipper as a dll through the dotnet CLI, and any other
            // framework runs the exe directly.
            if (this.BuildToolsFramework.Framework == ".NETCoreApp")
            {
                this.UnzipperTool = Path.Combine(unzipperDirectory, "unzipper.dll");
            }
            else
            {
                this.UnzipperTool = Path.Combine(unzipperDirectory, "unzipper.exe");
            }
        }

        public string ArchiveFile { get; set; }

        public string UnzipperTool { get; }

        public NuGetFramework BuildToolsFramework { get; }

        /// <summary>
        /// Returns true once the engine dll is found or extracted, and otherwise returns the
        /// unzipper's result. It tries, in order: an internal build under
        /// bin.Release/tools/&lt;tfm&gt;, a pre-extracted &lt;tfm&gt; folder, an earlier extraction
        /// under bin.Release/&lt;tfm&gt;, and an engine dll beside the archive. Only if all of
        /// these fail does it unpack the archive.
        /// </summary>
        public bool Extract( CancellationToken cancellationToken )
        {
            var targetFolder = Path.GetFullPath(this.buildClient.ToolsDirectory);

            var toolsFileToCheck =
                Path.Combine(targetFolder, "bin.Release", "tools", this.buildClient.ToolsFramework.GetShortFolderName(), "PostSharp.Compiler.Engine.dll");

            if (File.Exists(Path.GetFullPath(toolsFileToCheck)))
            {
                this.buildClient.Logger.LogVerbose("File \"{0}\" exists, we are using internal build.", toolsFileToCheck);

                this.binDirectory = Path.Combine(targetFolder, "bin.Release", "tools", this.buildClient.ToolsFramework.GetShortFolderName());

                return true;
            }

            var externalToolsFileToCheck = Path.Combine(targetFolder, this.buildClient.ToolsFramework.GetShortFolderName(), "PostSharp.Compiler.Engine.dll");

            if (File.Exists(Path.GetFullPath(externalToolsFileToCheck)))
            {
                this.buildClient.Logger.LogVerbose("File \"{0}\" exists, we are using pre-extracted distribution.", externalToolsFileToCheck);

                this.binDirectory = Path.Combine(targetFolder, this.buildClient.ToolsFramework.GetShortFolderName());

                return true;
            }

            // This is the folder the archive unpacks into, so it stays as binDirectory even when
            // extraction follows.
            this.binDirectory = Path.Combine(targetFolder, "bin.Release", this.buildClient.ToolsFramework.GetShortFolderName());

            string fileToCheck = Path.Combine(this.binDirectory, "PostSharp.Compiler.Engine.dll");

            if (!File.Exists(Path.GetFullPath(fileToCheck)))
            {
                // Reached only when the engine dll is missing, so a blank ArchiveFile matters only
                // when extraction would actually be needed.
                if (string.IsNullOrWhiteSpace(this.ArchiveFile))
                {
                    throw new ArgumentException("The ArchivePath property has not been specified.");
                }

                var archiveFileDirectory = Path.GetDirectoryName(this.ArchiveFile);
                var preExtractedToolsFileToCheck = Path.Combine(archiveFileDirectory, "PostSharp.Compiler.Engine.dll");
                if (File.Exists(Path.GetFullPath(preExtractedToolsFileToCheck)))
                {
                    this.buildClient.Logger.LogVerbose(
                        "File \"{0}\" does not exist, but the PostSharp MSBuild assembly is loaded from \"{1}\" which contains \"{2}\" as well. PostSharp is installed using NuGet but we are using pre-extracted distribution from another project.",
                        externalToolsFileToCheck,
                        archiveFileDirectory,
                        "PostSharp.Compiler.Engine.dll");

                    // The tools are used in place from the archive's folder, and nothing is
                    // unpacked.
                    this.binDirectory = archiveFileDirectory;

                    return true;
                }

                // Applies only when the target folder looks like a versioned PostSharp folder;
                // other folder layouts skip the version check.
                if (VersionRegex.IsMatch(targetFolder))
                {
                    var postSharpAssemblyVersion = Version.Parse("6.4.2.0");
                    var postSharpAssemblyMajorMinor = $"{postSharpAssemblyVersion.Major}.{postSharpAssemblyVersion.Minor}.{postSharpAssemblyVersion.Build}";

                    if (!targetFolder.Contains(postSharpAssemblyMajorMinor))
                    {
                        throw new ArgumentException($"Version of PostSharp MSBuild assembly (\"{typeof(IBuildClient).GetTypeInfo().Assembly.Location}\") does not match the extract directory (\"{targetFolder}\"). Please make sure you have a single version of PostSharp specified in the project file.");
                    }
                 }

                // The lock is released when the using block ends, so the second existence check
                // and the extraction run under it, including the unzipper's whole run.
                using (SystemLock.Acquire(
                    this.buildClient.Logger,
                    this.buildClient.ToolsDirectory,
                    TimeSpan.FromMilliseconds(this.buildClient.MutexTimeout),
                    cancellationToken,
                    Path.GetFullPath(targetFolder) ))
                {
                     // At this point, if several projects are running in parallel, and if one of them managed
                    // to acquire and release the lock, we want to know if we still need to do the job.
                    // We know already know that the file does not exilst, but now that we are synchronized,
                    // we will check again.
                    if (!File.Exists(Path.GetFullPath(fileToCheck)))
                    {
                        this.buildClient.Logger.LogMessage("File \"{0}\" does not exist, starting to extract PostSharp tools.", fileToCheck);
                        if (!Directory.Exists(targetFolder))
                        {
                            this.buildClient.Logger.LogMessage("Output directory \"{0}\" does not exist, creating it.", targetFolder);
                            // The folder is created before the unzipper starts, so the unzipper
                            // receives an output folder that already exists.
                            Directory.CreateDirectory(targetFolder);
                        }

                        string executable;

                        var commandLineBuilder = new CommandLineBuilder();

                        if (this.BuildToolsFramework.Framework == ".NETCoreApp")
                        {
                            executable = NetCoreConstants.DotNetCliExecutable;

                            // These two arguments go before the dll path so that dotnet reads them
                            // as its own options and not as unzipper arguments.
                            commandLineBuilder.Append("--roll-forward-on-no-candidate-fx");
                            commandLineBuilder.Append("2");
                            commandLineBuilder.Append(this.UnzipperTool);
                        }
                        else
                        {
                            executable = this.UnzipperTool;
                        }

                        // Whatever the host, the unzipper gets "x", then the archive path, then
                        // the target folder, in that order.
                        commandLineBuilder.Append("x");
                        commandLineBuilder.Append($"{this.ArchiveFile}");
                        commandLineBuilder.Append($"{targetFolder}");

                        // This is the last point where cancellation is honoured: the unzipper is
                        // started with CancellationToken.None, so it runs to the end once
                        // launched.
                        cancellationToken.ThrowIfCancellationRequested();

                        return ToolInvocationHelper.InvokeTool(
                            this.buildClient.Logger,
                            executable,
                            commandLineBuilder.ToString(" "),
                            Path.GetDirectoryName(this.ArchiveFile),
                            CancellationToken.None);
                    }
                    else
                    {
                        this.buildClient.Logger.LogVerbose("File \"{0}\" already exists, no need to extract PostSharp tools.", fileToCheck);
                        return true;
                    }
                }
            }
            else
            {
                this.buildClient.Logger.LogVerbose("File \"{0}\" already exists, no need to extract PostSharp tools.", fileToCheck);
                return true;
            }
        }

        /// <summary>
        /// Joins the tool folder with the framework-specific tool file name. With a ToolsDirectory
        /// set, it returns a usable path only after Extract.
        /// </summary>
        public string GetToolPath(bool usePipeServer, string targetPlatform)
        {
            return Path.Combine(this.GeneratePathToToolCoreDirectory(), this.GetToolName(usePipeServer, targetPlatform));
        }

        /// <summary>
        /// Returns null for net472, which has no deps file, so callers must handle a null path.
        /// </summary>
        public string GetToolDepsPath()
        {
            var toolDepsName = this.GetToolDepsName();
            return toolDepsName != null ? Path.Combine(this.GeneratePathToToolCoreDirectory(), toolDepsName) : null;
        }

        private string GeneratePathToToolCoreDirectory()
        {
            string coreToolDirectory;

            // Without a ToolsDirectory, the tools are expected beside this MSBuild assembly, and
            // Extract is not needed.
            if (this.buildClient.ToolsDirectory != null)
            {
                coreToolDirectory = this.binDirectory;
            }
            else
            {
                coreToolDirectory = Path.GetFullPath(Path.GetDirectoryName(typeof(IBuildClient).GetTypeInfo().Assembly.Location));
            }

            return coreToolDirectory;
        }

        private string GetToolName(bool usePipeServer, string targetPlatform)
        {
            // Only netcoreapp2.1 and net472 are known; any other short folder name falls through
            // to the exception after the switch.
            switch (this.buildClient.ToolsFramework.GetShortFolderName())
            {
                case "netcoreapp2.1":
                    return "PostSharp.Compiler.Hosting.CommandLine.dll";
                case "net472":
                    // For example, net472 with the pipe server and platform "AnyCPU" gives
                    // "postsharp-x64-srv.exe", and "x86" without the server gives
                    // "postsharp-x86.exe".
                    var srv = usePipeServer ? "-srv" : "";

                    string platformName;
                    // The platform is upper-cased before the comparison, so "anycpu" and "AnyCpu"
                    // match; a null platform stays null and takes the x64 branch.
                    switch (targetPlatform?.ToUpperInvariant())
                    {
                        case "X64":
                        case "ANYCPU":
                        case "":
                        case null:
                            // AnyCpu: the client runs the 64-bit tool.
                            platformName = "x64";
                            break;
                        case "X86":
                            platformName = "x86";
                            break;
                        default:
                            throw new InvalidOperationException($"Invalid value for property TargetPlatform: \"{targetPlatform}\"");
                    }

                    return $"postsharp-{platformName}{srv}.exe";
            }

            throw new InvalidOperationException($"Invalid value for property ToolsFramework: \"{this.buildClient.ToolsFramework}\"");
        }

        private string GetToolDepsName()
        {
            // Uses the same framework cases as GetToolName, so a framework that name lookup
            // rejects is rejected here as well.
            switch (this.buildClient.ToolsFramework.GetShortFolderName())
            {
                case "netcoreapp2.1":
                    return "PostSharp.Compiler.Hosting.CommandLine.deps.json";
                case "net472":
                    return null;
            }

            throw new InvalidOperationException($"Invalid value for property ToolsFramework: \"{this.buildClient.ToolsFramework}\"");
        }
    }
}
