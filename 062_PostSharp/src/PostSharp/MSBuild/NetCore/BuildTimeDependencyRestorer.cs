/*
 * Restores the NuGet packages the compiler needs at build time by generating a minimal SDK-style
 * project and running `dotnet restore` on it, pinned to the given SDK through a global.json.
 * Restore gathers packages from every dependency source. It builds a cache name from the target
 * framework, SDK version, native RID and the cache ids of the sources that produced packages. It
 * skips all work while a .touch file is newer than every collected input file and the assets file
 * exists. That check is repeated after taking a lock through SystemLock on the dependency
 * directory, so concurrent builds that waited do not restore again. On success the caller receives
 * the path to the generated project.assets.json.
 */
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Restores build-time dependencies using <see cref="IBuildTimeDependencySource"/> providers.
    /// </summary>
    internal class BuildTimeDependencyRestorer
    {
        /// <summary>
        /// Supplies the logger, the cache and dependency directories, the lock timeout and the
        /// disable switch that Restore reads.
        /// </summary>
        private readonly IBuildClient buildClient;
        /// <summary>
        /// Each source is queried for packages, a cache id and input files, in array order; that
        /// order fixes the order of ids in the restore target name.
        /// </summary>
        private readonly IBuildTimeDependencySource[] dependencySources;

        /// <summary>
        /// Initializes a new instance of the <see cref="BuildTimeDependencyRestorer"/> class.
        /// </summary>
        /// <param name="buildClient">Compiler client to log errors and use.</param>
        /// <param name="dependencySources">Dependency sources to gather build-time packages from.</param>
        public BuildTimeDependencyRestorer(IBuildClient buildClient, IBuildTimeDependencySource[] dependencySources)
        {
            this.buildClient = buildClient;
            this.dependencySources = dependencySources;
        }

        /// <summary>
        /// Restores compiler dependencies using <see cref="IBuildTimeDependencySource"/> providers and returns restored project.assets.json path.
        /// </summary>
        /// <param name="sdkVersion">The .NET SDK version that should be used.</param>
        /// <param name="nativeRuntimeIdentifier">The RID for native Windows runtime identifier.</param>
        /// <param name="compilerToolsDirectory">The directory with compiler assemblies that can be scanned for build-time dependencies.</param>
        /// <param name="runtimeVersion">The current .NET runtime version.</param>
        /// <param name="compilerAssetsJsonFilePath">On success returns a file path to the compiler build-time dependency assets JSON file.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>True on success, false on failure. See <paramref name="compilerAssetsJsonFilePath"/> for resulting path.</returns>
        public bool Restore(NuGetVersion sdkVersion, string nativeRuntimeIdentifier, string compilerToolsDirectory, NuGetVersion runtimeVersion, out string compilerAssetsJsonFilePath, CancellationToken cancellationToken)
        {
            // When restore is disabled the method reports success with a null path, so callers
            // must read null as "no assets" rather than as a failure.
            if (this.buildClient.DependencyRestoreDisabled)
            {
                this.buildClient.Logger.LogMessage($"Restoring compiler built-time dependencies is disabled.");
                compilerAssetsJsonFilePath = null;
                return true;
            }

            // Check .NET Core SDK version.
            if (sdkVersion == null)
            {
                this.buildClient.Logger.LogError($"Unable to determine .NET Core SDK version.");
                compilerAssetsJsonFilePath = null;
                return false;
            }

            // The framework is chosen before packages are gathered because its short folder name
            // is both part of the cache name and the project's TargetFramework.
            var restoreFramework = this.DetermineRestoreFramework(sdkVersion, runtimeVersion);

            // Collect the list of packages that are required: base on .NET SDK version and native Windows runtime used.
            var allRequiredPackages = new HashSet<NameVersionPair>();
            var sourcesWithPackages = new List<string>();
            var dependencySourceInputFiles = new List<string>();

            // A source that returns null or an empty sequence adds no cache id and no input files,
            // so it changes neither the target name nor the up-to-date check.
            foreach (var source in this.dependencySources)
            {
                var sourceRequiredPackages = source.GetDependencyPackages(compilerToolsDirectory);
                if (sourceRequiredPackages != null)
                {
                    // A flag is used so the returned sequence is enumerated only once while its
                    // items are copied into the set; duplicates across sources collapse in the
                    // HashSet.
                    bool any = false;

                    foreach (var item in sourceRequiredPackages)
                    {
                        any = true;
                        allRequiredPackages.Add(item);
                    }

                    if (any)
                    {
                        sourcesWithPackages.Add(source.GetCacheId());

                        // Input files are collected only from sources that produced packages;
                        // their timestamps decide later whether the touch file is stale.
                        foreach (var file in source.GetInputFiles(compilerToolsDirectory))
                        {
                            dependencySourceInputFiles.Add(file);
                        }
                    }
                }
            }

            // Example: framework netcoreapp3.1, SDK 3.1.402, RID win-x64 and source ids "a" and
            // "b" give "netcoreapp3.1-sdk3.1.402-win-x64--a-b". With no sources the name ends in a
            // single "-".
            string restoreTargetName = restoreFramework.GetShortFolderName() + "-sdk" + sdkVersion.ToNormalizedString() + "-" + nativeRuntimeIdentifier + "-" + (sourcesWithPackages.Count > 0 ? "-" + string.Join("-", sourcesWithPackages) : "");

            // Touch files share one DependencyRestore folder, while projects and global.json go in
            // a per-SDK subfolder so that the restore runs under that SDK.
            var targetsCacheDirectoryPath = Path.Combine(this.buildClient.CacheDirectory, "DependencyRestore");
            var dependencyRestoreTouchFilePath = Path.Combine(targetsCacheDirectoryPath, restoreTargetName + ".touch");

            var sdkCacheDirectory = Path.Combine(this.buildClient.CacheDirectory, "DependencyRestore", sdkVersion.ToNormalizedString());
            var globalJsonFilePath = Path.Combine(sdkCacheDirectory, "global.json");
            var dependencyRestoreProjectFilePath = Path.Combine(sdkCacheDirectory, restoreTargetName + ".deps.proj");

            string projNugetPackages = this.buildClient.DependencyDirectory;

            this.buildClient.Logger.LogVerbose($"Compiler dependencies restore touch file: {dependencyRestoreTouchFilePath} (exists: {File.Exists(dependencyRestoreTouchFilePath)})");
            this.buildClient.Logger.LogVerbose($"Compiler dependencies restore project file: {dependencyRestoreProjectFilePath} (exists: {File.Exists(dependencyRestoreProjectFilePath)})");
            this.buildClient.Logger.LogVerbose($"Compiler dependencies directory: {projNugetPackages}");

            // GetRestoreOutputPath gives a folder named after the project file minus its
            // extension, e.g. "X.deps.proj" yields "X.deps/project.assets.json" beside it.
            string restoredProjectAssets = Path.Combine(GetRestoreOutputPath(dependencyRestoreProjectFilePath), "project.assets.json");

            // First check if everything is restored and is up-to-date.
            bool CheckUpToDate()
            {
                if (File.Exists(dependencyRestoreTouchFilePath) && File.Exists(restoredProjectAssets))
                {
                    var dependencyRestoreTouchFileLastWriteTime = File.GetLastWriteTime(dependencyRestoreTouchFilePath);

                    if (dependencySourceInputFiles.All(v => dependencyRestoreTouchFileLastWriteTime > File.GetLastWriteTime(v)))
                    {
                        // Everything is up to date. No need to restore or regenerate.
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


            // The check is repeated under the lock because another process may have finished the
            // same restore while this one waited.
            using (SystemLock.Acquire(this.buildClient.Logger, this.buildClient.DependencyDirectory, TimeSpan.FromMilliseconds(this.buildClient.MutexTimeout), cancellationToken))
            {
                if (CheckUpToDate())
                {
                    this.buildClient.Logger.LogVerbose("Build-time dependency restore is up-to-date.");
                    compilerAssetsJsonFilePath = restoredProjectAssets;
                    return true;
                }

                this.PrintDependencyList(allRequiredPackages);

                // Perform restore of the packages into the PostSharp dependencies directory.
                this.buildClient.Logger.LogMessage("Preparing to restore compiler dependencies...");

                // CreateDirectory does nothing for folders that already exist, so these calls are
                // safe to repeat on every restore.
                Directory.CreateDirectory(projNugetPackages);
                Directory.CreateDirectory(targetsCacheDirectoryPath); // Used for .touch files.
                Directory.CreateDirectory(sdkCacheDirectory);

                // global.json is written only once per SDK folder and an existing file is left as
                // it is.
                if (!File.Exists(globalJsonFilePath))
                {
                    File.WriteAllText(globalJsonFilePath, "{ \"sdk\": { \"version\": \"" + sdkVersion.ToNormalizedString() + "\" } }");
                }

                // The project file is regenerated on every restore, so it always lists the current
                // package set.
                CreateDependencyRestoreProject(restoreFramework, allRequiredPackages, dependencyRestoreProjectFilePath);


                this.buildClient.Logger.LogMessage("Restoring compiler dependencies (this is a one-time operation, it may take a while)...");
                if (this.RestoreDependencyProject(sdkCacheDirectory, dependencyRestoreProjectFilePath, cancellationToken))
                {
                    // The touch file is written only after success, and its write time becomes the
                    // reference for later checks; after a failure no new touch file exists, so the
                    // next build retries.
                    File.WriteAllText(dependencyRestoreTouchFilePath, "");
                    this.buildClient.Logger.LogMessage("Compiler dependencies restored successfully.");
                    compilerAssetsJsonFilePath = restoredProjectAssets;
                    return true;
                }
                else
                {
                    this.buildClient.Logger.LogError($"Restore of compiler dependencies failed. To disable compiler dependencies restore use PostSharpDependencyRestoreDisabled=True MSBuild property.");
                    compilerAssetsJsonFilePath = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs `dotnet restore` on the project with the SDK cache folder as working directory so
        /// its global.json selects the SDK; NUGET_PACKAGES sends downloaded packages into the
        /// dependency directory. Returns whatever success value InvokeTool reports.
        /// </summary>
        private bool RestoreDependencyProject(string dependencyRestoreProjectDirectory, string dependencyRestoreProjectFilePath, CancellationToken cancellationToken)
        {
            CommandLineBuilder commandLineBuilder = new CommandLineBuilder();
            commandLineBuilder.Append("restore");
            commandLineBuilder.Append(dependencyRestoreProjectFilePath);
            string args = commandLineBuilder.ToString(" ", true);

            return ToolInvocationHelper.InvokeTool(this.buildClient.Logger,
                NetCoreConstants.DotNetCliExecutable,
                args,
                dependencyRestoreProjectDirectory,
                cancellationToken,
                ("NUGET_PACKAGES", this.buildClient.DependencyDirectory),
                ("DOTNET_SKIP_FIRST_TIME_EXPERIENCE", "True"),
                ("DOTNET_CLI_TELEMETRY_OPTOUT", "True"));
        }
        /// <summary>
        /// The restore output folder sits next to the project file and shares its base name; the
        /// `?? ""` only guards against a null result.
        /// </summary>
        private static string GetRestoreOutputPath(string dependencyRestoreProjectFilePath)
        {
            return Path.Combine(Path.GetDirectoryName(dependencyRestoreProjectFilePath), Path.GetFileNameWithoutExtension(dependencyRestoreProjectFilePath) ?? "");
        }

        /// <summary>
        /// Writes an SDK-style project with one PackageReference per package using normalized
        /// versions, and sets RestoreOutputPath so the assets file lands where Restore expects it
        /// instead of under obj; an existing file is overwritten.
        /// </summary>
        private static void CreateDependencyRestoreProject(NuGetFramework restoreFramework, HashSet<NameVersionPair> allDependencyPackages, string dependencyRestoreProjectFilePath)
        {
            string restoreOutputPath = GetRestoreOutputPath(dependencyRestoreProjectFilePath);

            var project = new XDocument(
                new XElement("Project",
                    new XAttribute("Sdk", "Microsoft.NET.Sdk"),
                    new XElement("PropertyGroup",
                        new XElement("TargetFramework", restoreFramework.GetShortFolderName()),
                        new XElement("RestoreOutputPath", restoreOutputPath)),
                    new XElement("ItemGroup",
                        allDependencyPackages.Select(x => 
                            new XElement("PackageReference", new XAttribute("Include", x.Name), new XAttribute("Version", x.Version.ToNormalizedString()))))));

            project.Save(dependencyRestoreProjectFilePath, SaveOptions.None);
        }

        /// <summary>
        /// Keeps only major.minor of the lower of the two versions. Example: runtime 3.1.10 with
        /// SDK 5.0.100 gives netcoreapp3.1, and runtime 6.0.0 with SDK 5.0.100 gives netcoreapp5.0.
        /// </summary>
        private NuGetFramework DetermineRestoreFramework(NuGetVersion sdkVersion, NuGetVersion runtimeVersion)
        {
            // Select the correct .NET version. For example, use highest version, that allows to run in current environment.
            // If SDK version is 3.1.402 (3 is major version, 1 is minor version) then use .NETCoreApp,Version=v3.1 framework.
            if (runtimeVersion < sdkVersion)
            {
                // The runtime branch applies only when the runtime is strictly lower; equal
                // versions fall through to the SDK branch.
                return new NuGetFramework(FrameworkConstants.FrameworkIdentifiers.NetCoreApp, new Version(runtimeVersion.Major, runtimeVersion.Minor, 0, 0));
            }
            else
            {
                return new NuGetFramework(FrameworkConstants.FrameworkIdentifiers.NetCoreApp, new Version(sdkVersion.Major, sdkVersion.Minor, 0, 0));
            }
        }

        /// <summary>
        /// Logs the package list at verbose level only, once per actual restore, right before the
        /// project is generated.
        /// </summary>
        private void PrintDependencyList(IEnumerable<NameVersionPair> allDependencies)
        {
            this.buildClient.Logger.LogVerbose("PostSharp requires following packages to be present in global package cache or PostSharp build-time dependency directory (\"" + this.buildClient.DependencyDirectory + "\"):");
            foreach (var package in allDependencies)
            {
                this.buildClient.Logger.LogVerbose($"    Package Id \"{package.Name}\", Version \"{package.Version}\"");
            }
        }
    }
}
