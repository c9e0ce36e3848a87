/*
 * Restores the NuGet packages the compiler needs at build time by generating a small SDK-style
 * project and running the .NET CLI `restore` on it. Restore gathers package lists from every
 * dependency source and builds a cache identifier from the framework, SDK version, runtime
 * identifier and active sources. It skips the work when a touch file is newer than all source
 * input files and the assets file exists. Otherwise, while holding a system-wide lock, it writes
 * global.json and the project file, runs the restore, and writes the touch file only on success.
 */
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.MSBuild.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace PostSharp.MSBuild.NetCore
{
    class BuildTimeDependencyRestorer
    {
        /// <summary>
        /// Supplies the logger, cache and dependency directories, the lock timeout and the
        /// restore-disabled switch.
        /// </summary>
        private readonly IBuildClient buildClient;
        /// <summary>
        /// Executable used to run `restore`.
        /// </summary>
        private readonly string netCoreCliCommand;
        private readonly IBuildTimeDependencySource[] dependencySources;

        public BuildTimeDependencyRestorer(IBuildClient buildClient, string netCoreCliCommand, IBuildTimeDependencySource[] dependencySources)
        {
            this.buildClient = buildClient;
            this.netCoreCliCommand = netCoreCliCommand;
            this.dependencySources = dependencySources;
        }

        public bool Restore(NuGetVersion sdkVersion, string nativeRuntimeIdentifier, string compilerToolsDirectory,
            NuGetFramework nativeFramework, out string compilerAssetsJsonFilePath, CancellationToken cancellationToken)
        {
            // The restore framework is currently the native framework unchanged; sdkVersion does
            // not affect it.
            var restoreFramework = DetermineRestoreFramework(sdkVersion, nativeFramework);

            // The disabled check comes before the SDK check, so a disabled restore succeeds even
            // without a known SDK version, and the caller gets a null assets path.
            if (this.buildClient.DependencyRestoreDisabled)
            {
                this.buildClient.Logger.LogMessage($"Restoring compiler built-time dependencies is disabled.");
                compilerAssetsJsonFilePath = null;
                return true;
            }

            if (sdkVersion == null)
            {
                this.buildClient.Logger.LogError($"Unable to determine .NET Core SDK version.");
                compilerAssetsJsonFilePath = null;
                return false;
            }

            var allDependencies = new HashSet<NameVersionPair>();
            var activeDependencySourceIds = new List<string>();
            var dependencySourceInputFiles = new List<string>();

            foreach (var dependencySource in this.dependencySources)
            {
                var currentDependencies = dependencySource.GetDependencyPackages(compilerToolsDirectory);

                // A source that returns null is skipped. A source that yields an empty sequence
                // stays inactive, so its cache id and input files are not collected.
                if (currentDependencies != null)
                {
                    bool isActive = false;

                    foreach (var pkg in currentDependencies)
                    {
                        isActive = true;
                        allDependencies.Add(pkg);
                    }

                    if (isActive)
                    {
                        activeDependencySourceIds.Add(dependencySource.GetCacheId());

                        foreach (var inputFile in dependencySource.GetInputFiles(compilerToolsDirectory))
                        {
                            dependencySourceInputFiles.Add(inputFile);
                        }
                    }
                }
            }
            // For example, framework netcoreapp3.1, SDK 3.1.100, runtime win-x64 and active
            // sources "a" and "b" give "netcoreapp3.1-sdk3.1.100-win-x64--a-b". With no active
            // source the result is "netcoreapp3.1-sdk3.1.100-win-x64-". A change to any part
            // yields a new identifier and therefore a new restore.
            string dependencyRestoreCacheIdentifier = $"{restoreFramework.GetShortFolderName()}-sdk{sdkVersion.ToNormalizedString()}-{nativeRuntimeIdentifier}-{(activeDependencySourceIds.Count > 0 ? "-" + string.Join("-", activeDependencySourceIds) : "")}";

            // This is a single shared location for all dependency restore operations.
            string dependencyRestoreCacheRoot = Path.Combine(this.buildClient.CacheDirectory, "DependencyRestore");

            string dependencyRestoreTouchFilePath = Path.Combine(dependencyRestoreCacheRoot, dependencyRestoreCacheIdentifier + ".touch");
            // Projects are grouped per SDK version so that each directory can hold its own
            // global.json pinning that version for the CLI run inside it.
            string currentDependencyRestoreRootDirectory = Path.Combine(this.buildClient.CacheDirectory, "DependencyRestore", sdkVersion.ToNormalizedString());
            string globalJsonFilePath = Path.Combine(currentDependencyRestoreRootDirectory, "global.json");

            string dependencyRestoreProjectFilePath = Path.Combine(currentDependencyRestoreRootDirectory, dependencyRestoreCacheIdentifier + ".deps.proj");

            this.buildClient.Logger.LogVerbose($"Compiler dependencies restore touch file: {dependencyRestoreTouchFilePath} (exists: {System.IO.File.Exists(dependencyRestoreTouchFilePath)})");
            this.buildClient.Logger.LogVerbose($"Compiler dependencies restore project file: {dependencyRestoreProjectFilePath} (exists: {System.IO.File.Exists(dependencyRestoreProjectFilePath)})");

            this.buildClient.Logger.LogVerbose($"Compiler dependencies directory: {this.buildClient.DependencyDirectory}");

            // The assets file sits in the per-project output folder, e.g.
            // ".../3.1.100/X.deps.proj" gives ".../3.1.100/X.deps/project.assets.json".
            var restoredProjectAssets = Path.Combine(GetRestoreOutputPath(dependencyRestoreProjectFilePath), "project.assets.json");


            // The restore is up to date only if the touch file and the assets file both exist and
            // the touch file is strictly newer than every input file. An empty input list passes
            // the time check.
            bool CheckUpToDate()
            {
                if (System.IO.File.Exists(dependencyRestoreTouchFilePath) && System.IO.File.Exists(restoredProjectAssets))
                {
                    var touchFileLastWriteTime = System.IO.File.GetLastWriteTime(dependencyRestoreTouchFilePath);
                    if (dependencySourceInputFiles.All(v => touchFileLastWriteTime > System.IO.File.GetLastWriteTime(v)))
                    {
                        return true;
                    }
                }

                return false;
            }


            if (CheckUpToDate())
            {
                this.buildClient.Logger.LogVerbose("Build-time dependency restore is up-to-date.");
                compilerAssetsJsonFilePath = restoredProjectAssets;
                return true;
            }

            // The lock serialises restores into the shared dependency directory across processes.
            // Waiting is bounded by MutexTimeout in milliseconds and can be cancelled.
            using (SystemLock.Acquire(buildClient.Logger, buildClient.DependencyDirectory, TimeSpan.FromMilliseconds(buildClient.MutexTimeout), cancellationToken))
            {
                // This second check catches a restore that another process finished while this one
                // waited for the lock.
                if (CheckUpToDate())
                {
                    this.buildClient.Logger.LogVerbose("Build-time dependency restore is up-to-date.");
                    compilerAssetsJsonFilePath = restoredProjectAssets;
                    return true;
                }

                this.PrintDependencyList(allDependencies);

                buildClient.Logger.LogMessage($"Preparing to restore compiler dependencies...");

                Directory.CreateDirectory(buildClient.DependencyDirectory);
                Directory.CreateDirectory(dependencyRestoreCacheRoot);
                Directory.CreateDirectory(currentDependencyRestoreRootDirectory);

                // An existing global.json is kept as is. Its SDK version matches because the
                // directory name is that same version.
                if (!File.Exists(globalJsonFilePath))
                {
                    File.WriteAllText(globalJsonFilePath, $"{{ \"sdk\": {{ \"version\": \"{sdkVersion.ToNormalizedString()}\" }} }}");
                }

                // The project file is rewritten on every restore, so it always reflects the
                // current dependency set.
                CreateDependencyRestoreProject(restoreFramework, allDependencies, dependencyRestoreProjectFilePath);
                buildClient.Logger.LogMessage($"Restoring compiler dependencies (this is a one-time operation, it may take a while)...");

                if (RestoreDependencyProject(currentDependencyRestoreRootDirectory, dependencyRestoreProjectFilePath, cancellationToken))
                {
                    // The touch file is written only after a successful restore, so a failed
                    // restore is retried on the next build.
                    File.WriteAllText(dependencyRestoreTouchFilePath, "");
                    buildClient.Logger.LogMessage("Compiler dependencies restored successfully.");
                    compilerAssetsJsonFilePath = restoredProjectAssets;
                    return true;
                }
                else
                {
                    this.buildClient.Logger.LogError("Restore of compiler dependencies failed. To disable compiler dependencies restore use PostSharpDependencyRestoreDisabled=True MSBuild property.");
                    compilerAssetsJsonFilePath = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs `&lt;cli&gt; restore &lt;project&gt;` in the per-SDK directory so its global.json
        /// applies. NUGET_PACKAGES sends the downloaded packages to the dependency directory
        /// instead of the default global cache. The other two variables turn off the CLI first-run
        /// experience and telemetry.
        /// </summary>
        private bool RestoreDependencyProject(string dependencyRestoreProjectDirectory, string dependencyRestoreProjectFilePath, System.Threading.CancellationToken cancellationToken)
        {
            var commandLineBuilder = new CommandLineBuilder();
            commandLineBuilder.Append("restore");
            commandLineBuilder.Append(dependencyRestoreProjectFilePath);
            var commandLine = commandLineBuilder.ToString(" ", true);

            return ToolInvocationHelper.InvokeTool(this.buildClient.Logger,
                this.netCoreCliCommand,
                commandLine,
                dependencyRestoreProjectDirectory,
                cancellationToken,
                ("NUGET_PACKAGES", this.buildClient.DependencyDirectory),
                ("DOTNET_SKIP_FIRST_TIME_EXPERIENCE", "True"),
                ("DOTNET_CLI_TELEMETRY_OPTOUT", "True"));
        }

        /// <summary>
        /// Returns a folder beside the project file, named after the file without its last
        /// extension. The `?? ""` keeps Path.Combine from receiving null.
        /// </summary>
        private static string GetRestoreOutputPath(string dependencyRestoreProjectFilePath)
        {
            return Path.Combine(Path.GetDirectoryName(dependencyRestoreProjectFilePath),
                Path.GetFileNameWithoutExtension(dependencyRestoreProjectFilePath) ?? "");
        }

        /// <summary>
        /// Builds a minimal SDK-style project whose RestoreOutputPath matches the folder from
        /// GetRestoreOutputPath. This makes the CLI write project.assets.json exactly where Restore
        /// expects it. Each collected package becomes a PackageReference with its normalized
        /// version.
        /// </summary>
        private static void CreateDependencyRestoreProject(
            NuGetFramework restoreFramework,
            HashSet<NameVersionPair> allDependencyPackages,
            string dependencyRestoreProjectFilePath)
        {
            var restoreOutputPath = GetRestoreOutputPath(dependencyRestoreProjectFilePath);

            var doc = new XDocument(
                new XElement("Project",
                    new XAttribute("Sdk", "Microsoft.NET.Sdk"),
                    new XElement("PropertyGroup",
                        new XElement("TargetFramework", restoreFramework.GetShortFolderName()),
                        new XElement("RestoreOutputPath", restoreOutputPath)
                    ),
                    new XElement("ItemGroup",
                        allDependencyPackages.Select(x => new XElement("PackageReference",
                            new XAttribute("Include", x.Name),
                            new XAttribute("Version", x.Version.ToNormalizedString())
                        ))
                    )
                ));

            doc.Save(dependencyRestoreProjectFilePath, SaveOptions.None);
        }

        private NuGetFramework DetermineRestoreFramework(NuGetVersion sdkVersion, NuGetFramework nativeFramework)
        {
            return nativeFramework;
        }

        /// <summary>
        /// Writes the list only at verbose level, once per actual restore, before the restore
        /// starts.
        /// </summary>
        private void PrintDependencyList(IEnumerable<NameVersionPair> allDependencies)
        {
            this.buildClient.Logger.LogVerbose(
                $"PostSharp requires following packages to be present in global package cache or PostSharp build-time dependency directory (\"{this.buildClient.DependencyDirectory}\"):");

            foreach (var pkg in allDependencies)
            {
                this.buildClient.Logger.LogVerbose($"    Package Id \"{pkg.Name}\", Version \"{pkg.Version}\"");
            }
        }
    }
}
