/*
 * Builds cached *.deps.json and *.runtimeconfig.json files for a project from the restore output
 * in project.assets.json, plus a host deps.json and any additional deps.json files. Build is the
 * only public entry point. It checks per-file touch markers against the assets file, takes a
 * system lock for each output, checks again, and regenerates only what is stale. For the deps
 * file, several DependencySets are gathered: host deps, the assets "targets" walk, the assets
 * "libraries" walk, and extra deps files. Merge reduces them to one entry per package name,
 * PruneRuntimeAssemblies drops assemblies that the shared frameworks ship at a higher version, and
 * the result is serialized. All paths and settings come from the single IBuildClient passed to the
 * constructor.
 */
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using PostSharp.Platform;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JetBrains.Annotations;
using PostSharp.MSBuild.Utils;
using PostSharp.Platform.Utilities;
using StringComparer = System.StringComparer;

namespace PostSharp.MSBuild.NetCore
{
    /// <summary>
    /// Stateless apart from the build client, so one instance can call Build repeatedly; every
    /// cached file lives under the directory from GetProjectCacheDirectory.
    /// </summary>
    internal class ProjectDepsBuilder
    {
        /// <summary>
        /// Supplies every input path, the processor architecture, timeouts and the logger; all
        /// members read it and none of them modify it.
        /// </summary>
        private readonly IBuildClient buildClient;

        /// <summary>
        /// Puts the cache in a "PostSharp" folder next to project.assets.json when that path is
        /// known, otherwise under the intermediate directory. Either way, the folder is recreated
        /// by Build before any file is written.
        /// </summary>
        private string GetProjectCacheDirectory()
        {
            // Store postsharp.*.* which should be GC'ed within OBJ directory or restored location (if available)
            if (buildClient.ProjectAssetsFile != null)
                return Path.Combine(Path.GetDirectoryName(buildClient.ProjectAssetsFile), "PostSharp");
            else
                return Path.Combine(buildClient.IntermediateDirectory, "PostSharp");
        }
        
        /// <summary>
        /// Builds a cache file name that changes whenever the target framework short name, the
        /// processor architecture or the set of runtime frameworks changes, so that builds with
        /// different shared-framework versions never reuse each other's runtimeconfig.
        /// </summary>
        private string GetRuntimeConfigPath(RuntimeFramework[] runtimeFrameworks)
        {
            // Parsing happens only to obtain the normalized short folder name (for example
            // "net6.0") used as one segment of the file name.
            var projectRuntimeVersions = NuGetFramework.Parse(this.buildClient.TargetFramework, DefaultFrameworkNameProvider.Instance);
            // For frameworks Microsoft.NETCore.App 6.0.0 and Microsoft.AspNetCore.App 6.0.0 this
            // yields "rMicrosoft.NETCore.App.v6.0.0.rMicrosoft.AspNetCore.App.v6.0.0". That string
            // is hashed instead of embedded, which keeps the file name short; the array order
            // matters, because a reordered list gives a different string.
            var projectRuntimeVersionsHash =
                string.Join(".", runtimeFrameworks.Select(x => $"r{x.Name}.v{x.Version.ToNormalizedString()}")) ?? "";

            return Path.Combine(
                this.GetProjectCacheDirectory(),
                $"postsharp.7a503d4." +
                $"{projectRuntimeVersions?.GetShortFolderName()}.p{this.buildClient.ProcessorArchitecture}.{HashHelper.GetStringHash(projectRuntimeVersionsHash)}.runtimeconfig.json");
        }

        /// <summary>
        /// Uses the same naming scheme as GetRuntimeConfigPath and differs only in the ".deps.json"
        /// suffix. Build relies on the two names sharing a prefix, because it derives each ".touch"
        /// marker by appending to these paths.
        /// </summary>
        private string GetDepsJsonPath(RuntimeFramework[] runtimeFrameworks)
        {
            var projectRuntimeVersions = NuGetFramework.Parse(this.buildClient.TargetFramework, DefaultFrameworkNameProvider.Instance);
            var projectRuntimeVersionsHash =
                string.Join(".", runtimeFrameworks.Select(x => $"r{x.Name}.v{x.Version.ToNormalizedString()}")) ?? "";

            return Path.Combine(
                this.GetProjectCacheDirectory(),
                $"postsharp.7a503d4." +
                $"{projectRuntimeVersions?.GetShortFolderName()}.p{this.buildClient.ProcessorArchitecture}.{HashHelper.GetStringHash(projectRuntimeVersionsHash)}.deps.json");
        }

        /// <summary>
        /// Stores the client; no validation is done here, so a null client fails on the first
        /// member access inside Build.
        /// </summary>
        public ProjectDepsBuilder(IBuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Returns true with output paths on success, or false with both outputs null on any error,
        /// including exceptions, which are logged rather than rethrown. projectDepsFilePath is null
        /// when the project has no assets file by design. nativeFramework selects the nearest
        /// target in deps files and becomes the deps/runtimeconfig TFM; targetFramework, once
        /// normalized, is the key looked up in the assets "targets" section.
        /// </summary>
        public bool Build(RuntimeFramework[] runtimeFrameworks, [CanBeNull] string compilerDepsFilePath, NuGetFramework nativeFramework,
            NuGetFramework targetFramework, out string projectRuntimeConfigPath, out string projectDepsFilePath, CancellationToken cancellationToken)
        {
            // One stopwatch covers the whole method; the finally block reports it on every exit
            // path, including the early returns.
            var sw = new Stopwatch();

            try
            {
                sw.Start();

                this.buildClient.Logger.LogDiagnosticMessage("Generating *.deps.json and *.runtimeconfig.json.");
                this.buildClient.Logger.LogDiagnosticMessage($"Input project.assets.json path: {this.buildClient.ProjectAssetsFile}");
                this.buildClient.Logger.LogDiagnosticMessage($"Input host deps.json path: {compilerDepsFilePath}");
                this.buildClient.Logger.LogDiagnosticMessage($"Input additional deps.json paths: {this.buildClient.AdditionalDepsFiles}");
                this.buildClient.Logger.LogDiagnosticMessage($"Input additional probe paths: {this.buildClient.AdditionalProbingPaths}");

                // A ".touch" marker is written only after its output file is fully serialized. A
                // missing marker therefore means the output may be incomplete and must be
                // regenerated.
                var cachedDepsFilePath = this.GetDepsJsonPath(runtimeFrameworks);
                var cachedDepsTouchFilePath = cachedDepsFilePath + ".touch";

                var cachedRuntimeConfigFilePath = this.GetRuntimeConfigPath(runtimeFrameworks);
                var cachedRuntimeConfigTouchFilePath = cachedRuntimeConfigFilePath + ".touch";

                this.buildClient.Logger.LogDiagnosticMessage($"Output deps.json path: {cachedDepsFilePath}");
                this.buildClient.Logger.LogDiagnosticMessage($"Output deps.json touch file path: {cachedDepsTouchFilePath}");
                this.buildClient.Logger.LogDiagnosticMessage($"Output runtimeconfig.json path: {cachedRuntimeConfigFilePath}");
                this.buildClient.Logger.LogDiagnosticMessage($"Output runtimeconfig.json touch file path: {cachedRuntimeConfigTouchFilePath}");

                this.buildClient.Logger.LogDiagnosticMessage($"Using runtime framework {nativeFramework}.");

                // Captured by the local functions below; it stays null when no additional probing
                // paths are configured.
                string[] additionalProbePaths = null;

                // Used only when there is no assets file: with a null assets file, the probe paths
                // are just the additional probing paths and the dependency directory. If both are
                // absent, CreateRuntimeConfigJsonFromAssetsFile logs an error and returns null,
                // and no file is written. This path writes no touch file, so it runs again on
                // every build.
                void WriteFallbackRuntimeConfig()
                {
                    var runtimeConfigFile = CreateRuntimeConfigJsonFromAssetsFile(runtimeFrameworks, null, this.buildClient.DependencyDirectory,
                        additionalProbePaths,
                        nativeFramework.StripPlatform());

                    // The cache directory may not exist yet on this path, since the general
                    // Directory.CreateDirectory call further down is never reached.
                    Directory.CreateDirectory(Path.GetDirectoryName(cachedRuntimeConfigFilePath));
                    if (runtimeConfigFile is not null)
                    {
                        this.SerializeRuntimeConfigJson(runtimeConfigFile, cachedRuntimeConfigFilePath);
                    }
                }

                // Regenerate when either the marker or the file is missing, when the marker is
                // older than project.assets.json (meaning a restore happened since), or when
                // POSTSHARPHOST_DISABLE_CACHE equals "True" ignoring case. The timestamp
                // comparison assumes the assets file exists; Build calls this only after checking
                // that.
                bool ShouldGenerateRuntimeConfigFile() =>
                    !File.Exists(cachedRuntimeConfigTouchFilePath) ||
                    !File.Exists(cachedRuntimeConfigFilePath) ||
                    File.GetLastWriteTimeUtc(cachedRuntimeConfigTouchFilePath) < File.GetLastWriteTimeUtc(buildClient.ProjectAssetsFile) ||
                    StringComparer.OrdinalIgnoreCase.Equals(Environment.GetEnvironmentVariable("POSTSHARPHOST_DISABLE_CACHE"), true.ToString());

                // Same freshness rules as ShouldGenerateRuntimeConfigFile, applied to the deps
                // file and its own marker, so the two outputs are invalidated independently.
                bool ShouldGenerateDepsFile() =>
                    !File.Exists(cachedDepsTouchFilePath) ||
                    !File.Exists(cachedDepsFilePath) ||
                    File.GetLastWriteTimeUtc(cachedDepsTouchFilePath) < File.GetLastWriteTimeUtc(buildClient.ProjectAssetsFile) ||
                    StringComparer.OrdinalIgnoreCase.Equals(Environment.GetEnvironmentVariable("POSTSHARPHOST_DISABLE_CACHE"), true.ToString());

                // Semicolon-separated; empty segments are kept by Split and flow into the probing
                // paths unchanged.
                if (!string.IsNullOrWhiteSpace(this.buildClient.AdditionalProbingPaths))
                {
                    additionalProbePaths = this.buildClient.AdditionalProbingPaths.Split(';');
                }

                // A missing assets file is an error unless the client declares that the project
                // has none, in which case only a runtimeconfig is produced.
                if (this.buildClient.ProjectAssetsFile == null || !File.Exists(this.buildClient.ProjectAssetsFile))
                {
                    if (!this.buildClient.NoProjectAssetsFile)
                    {
                        this.buildClient.Logger.LogError("Project assets file is missing or not set.");
                        projectRuntimeConfigPath = null;
                        projectDepsFilePath = null;
                        return false;
                    }

                    // FSharp builds do not have this file.
                    WriteFallbackRuntimeConfig();
                    projectRuntimeConfigPath = cachedRuntimeConfigFilePath;
                    projectDepsFilePath = null;
                    return true;
                }

                // Normalized once here and passed to both assets-file walks, so they look up the
                // same "targets" key.
                var restoredNativeFramework = targetFramework.Normalize();
                this.buildClient.Logger.LogDiagnosticMessage($"Using target framework {restoredNativeFramework}.");

                // First, lock-free check. Both flags are computed before either file is touched,
                // so the fast path below returns without deserializing the assets file.
                var shouldGenerateRuntimeConfig = ShouldGenerateRuntimeConfigFile();
                var shouldGenerateDeps = ShouldGenerateDepsFile();

                if (!shouldGenerateDeps && !shouldGenerateRuntimeConfig)
                {
                    // Both files are up to date.
                    this.buildClient.Logger.LogDiagnosticMessage($"Both *.deps.json and *.runtimeconfig.json are up to date.");
                    projectRuntimeConfigPath = cachedRuntimeConfigFilePath;
                    projectDepsFilePath = cachedDepsFilePath;
                    return true;
                }

                // Only format versions 3 and 4 are accepted; deserialization failures come back as
                // null and are reported through the same error.
                var assetsFile = this.DeserializeAssetsFile(this.buildClient.ProjectAssetsFile);
                if (assetsFile == null || (assetsFile.Version != 3 && assetsFile.Version != 4))
                {
                    this.buildClient.Logger.LogError(
                        $"Unable to deserialize project assets file (file version if exists: {assetsFile?.Version}).");

                    projectRuntimeConfigPath = null;
                    projectDepsFilePath = null;
                    return false;
                }

                if (assetsFile.Targets == null || assetsFile.Targets.Count == 0)
                {
                    this.buildClient.Logger.LogError("Project assets file contains no target frameworks.");

                    projectRuntimeConfigPath = null;
                    projectDepsFilePath = null;
                    return false;
                }

                // Created before either lock is taken, because both outputs and their markers live
                // in this directory.
                Directory.CreateDirectory(this.GetProjectCacheDirectory());

                if (shouldGenerateRuntimeConfig)
                {
                    // The lock is named after the output path, so concurrent builds that share a
                    // cache file serialize here. The timeout is given in milliseconds, and the
                    // lock is released at the end of this if block.
                    using var @lock = SystemLock.Acquire(this.buildClient.Logger, cachedRuntimeConfigFilePath,
                        TimeSpan.FromMilliseconds(this.buildClient.MutexTimeout), cancellationToken);

                    // check again, we could have been blocked while another build was writing the files
                    if (ShouldGenerateRuntimeConfigFile())
                    {
                        this.buildClient.Logger.LogDiagnosticMessage(
                            "*.runtimeconfig.json is not present or up-to-date, will generate it.");

                        // Removing the marker before writing means that a crash mid-write leaves
                        // the file marked stale for the next build.
                        if (File.Exists(cachedRuntimeConfigTouchFilePath))
                        {
                            File.Delete(cachedRuntimeConfigTouchFilePath);
                        }

                        // Unlike the fallback path, this includes the assets file's package
                        // folders among the probe paths.
                        var runtimeConfigFile = CreateRuntimeConfigJsonFromAssetsFile(runtimeFrameworks, assetsFile,
                            this.buildClient.DependencyDirectory, additionalProbePaths, nativeFramework.StripPlatform());

                        this.SerializeRuntimeConfigJson(runtimeConfigFile, cachedRuntimeConfigFilePath);
                        // Written last; its timestamp is what later freshness checks compare
                        // against project.assets.json.
                        File.WriteAllText(cachedRuntimeConfigTouchFilePath, "");
                    }
                }

                if (shouldGenerateDeps)
                {
                    // A separate lock from the runtimeconfig one, so a build that only needs a
                    // fresh deps file does not wait on runtimeconfig generation.
                    using var @lock = SystemLock.Acquire(this.buildClient.Logger, cachedDepsFilePath,
                        TimeSpan.FromMilliseconds(this.buildClient.MutexTimeout), cancellationToken);

                    // check again, we could have been blocked while another build was writing the files
                    if (ShouldGenerateDepsFile())
                    {
                        this.buildClient.Logger.LogDiagnosticMessage("*.deps.json is not present or up-to-date, will generate it.");

                        // Delete files immediately to avoid risk of partially written files if we don't finished.
                        if (File.Exists(cachedDepsTouchFilePath))
                        {
                            File.Delete(cachedDepsTouchFilePath);
                        }

                        // The order of additions matters: Merge breaks ties by taking the first
                        // entry collected, so for equal version and framework the host deps entry
                        // wins over assets-derived ones.
                        var dependencySets = new List<DependencySet>();

                        // Dependencies of the host are implcitly added to deps.json, add them first.
                        if (compilerDepsFilePath != null && File.Exists(compilerDepsFilePath))
                        {
                            var depsFile = this.DeserializeDepsFile(compilerDepsFilePath);
                            if (depsFile != null)
                            {
                                // Picks the deps file target closest to nativeFramework.
                                // GetDependenciesFromDepsFile still prefers the file's declared
                                // runtimeTarget name when it has one.
                                var runtimeFramework = NuGetFrameworkUtility.GetNearest(depsFile.Targets.Keys, nativeFramework, x => x);
                                var dependencySet = this.GetDependenciesFromDepsFile(depsFile, runtimeFramework);
                                if (dependencySet != null)
                                    dependencySets.Add(dependencySet);
                            }
                        }

                        // Walk over NuGet "targets" section and take all dependencies without native images
                        var targetFrameworkDependencySet =
                            this.GetDependenciesFromTargetFramework(assetsFile, restoredNativeFramework);
                        if (targetFrameworkDependencySet != null)
                            dependencySets.Add(targetFrameworkDependencySet);

                        // Walk over NuGet "libraries" section and take native dependencies that doesn't have
                        // managed bits in the "targets" section and thus they're not included as dependencies.
                        var librariesDependencySet =
                            this.GetDependenciesFromLibraryList(assetsFile, restoredNativeFramework, nativeFramework);
                        if (librariesDependencySet != null)
                            dependencySets.Add(librariesDependencySet);

                        if (this.buildClient.AdditionalDepsFiles != null)
                        {
                            // Empty and nonexistent paths in the semicolon list are skipped
                            // silently; files that fail to parse are skipped after a diagnostic
                            // warning.
                            foreach (var additionalDepsFilePath in this.buildClient.AdditionalDepsFiles.Split(';'))
                            {
                                if (!string.IsNullOrWhiteSpace(additionalDepsFilePath) && File.Exists(additionalDepsFilePath))
                                {
                                    var depsFile = this.DeserializeDepsFile(additionalDepsFilePath);
                                    if (depsFile != null)
                                    {
                                        var runtimeFramework = NuGetFrameworkUtility.GetNearest(depsFile.Targets.Keys, nativeFramework, x => x);
                                        var dependencySet = this.GetDependenciesFromDepsFile(depsFile, runtimeFramework);
                                        dependencySets.Add(dependencySet);
                                    }
                                }
                            }
                        }

                        // Merge selecting only highest version of each dependency.
                        var mergedDependencySet = Merge(nativeFramework, dependencySets);

                        // Runs after the merge, so the comparison with the shared frameworks is
                        // made only against the version that was finally chosen.
                        this.PruneRuntimeAssemblies(mergedDependencySet, runtimeFrameworks);

                        // The platform is stripped here, so the written deps file names a plain
                        // TFM target.
                        var mergedDepsFile = this.CreateDepsFileFromDependencySet(mergedDependencySet, nativeFramework.StripPlatform());

                        this.SerializeDepsFile(mergedDepsFile, cachedDepsFilePath);
                        File.WriteAllText(cachedDepsTouchFilePath, "");
                    }
                }

                // Returned even when a lock holder regenerated the files instead of this call,
                // because the recheck under each lock guarantees they are current.
                projectRuntimeConfigPath = cachedRuntimeConfigFilePath;
                projectDepsFilePath = cachedDepsFilePath;
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including a lock timeout or a cancellation, is logged as a build
                // error and turned into a false result.
                buildClient.Logger.LogError($"Exception while generating deps.json: {e}");

                projectRuntimeConfigPath = null;
                projectDepsFilePath = null;
                return false;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"File access took in total {sw.ElapsedMilliseconds} ms.");
                this.buildClient.Logger.LogDiagnosticMessage($"Generating of deps.json finished after {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Returns the first package folder, in array order, that contains
        /// packageName/normalizedVersion/relativePath, or null if none does. packageName is used as
        /// given, with no lowercasing.
        /// </summary>
        [CanBeNull]
        private static string GetPackageAssemblyPath([NotNull] string[] packageFolders, string packageName,
            SemanticVersion packageVersion, string relativePath)
        {
            string libraryPath = null;

            foreach (var packageFolder in packageFolders)
            {
                string candidateLibraryPath = Path.Combine(packageFolder, packageName, packageVersion.ToNormalizedString(), relativePath);
                if (File.Exists(candidateLibraryPath))
                {
                    libraryPath = candidateLibraryPath;
                    break;
                }
            }

            return libraryPath;
        }

        /// <summary>
        /// Case-insensitive test for packages that must not appear as deps entries or as dependency
        /// edges: the PostSharp packages themselves, every "runtime.*" package, and the platform
        /// and shared-framework packages.
        /// </summary>
        private static bool IsDependencyImplicit(string dependencyName)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "PostSharp"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "PostSharp.Redist"))
                return true;

            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "PostSharp.Compiler.Engine"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "PostSharp.Compiler.Common"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "PostSharp.Compiler.Hosting"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "PostSharp.Compiler.Settings"))
                return true;

            if (dependencyName.StartsWith("runtime.", StringComparison.OrdinalIgnoreCase))
                return true;

            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "NETStandard.Library"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "Microsoft.NETCore.App"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "Microsoft.NETCore.Platforms"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "Microsoft.NETCore.DotNetAppHost"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "Microsoft.NETCore.DotNetHostPolicy"))
                return true;
            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "Microsoft.NETCore.DotNetHostResolver"))
                return true;

            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "Microsoft.WindowsDesktop.App"))
                return true;

            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "Microsoft.AspNetCore.App"))
                return true;

            if (StringComparer.OrdinalIgnoreCase.Equals(dependencyName, "Microsoft.AspNetCore.All"))
                return true;

            return false;
        }

        /// <summary>
        /// Matches on the name only, so every version of an implicit package is treated the same.
        /// </summary>
        private static bool IsDependencyImplicit(NameVersionPair dependency)
        {
            return IsDependencyImplicit(dependency.Name);
        }

        /// <summary>
        /// Walks the assets "targets" entry for the framework with no RID and turns each package or
        /// project into a TargetDependency. The runtime files come from each entry's "runtime" and
        /// "runtimeTargets" lists, and the dependency edges come from its "dependencies". Returns
        /// null when there are no package folders or no matching target; Build then leaves this set
        /// out.
        /// </summary>
        private DependencySet GetDependenciesFromTargetFramework(AssetsFile assetsFile, NuGetFramework targetFramework)
        {
            var sw = new Stopwatch();

            try
            {
                sw.Start();

                this.buildClient.Logger.LogDiagnosticMessage($"Getting dependencies from project assets file for {targetFramework}.");

                // The additional probing paths are appended after the restore folders, so a
                // package found in a restore folder is preferred.
                var packageFolders = assetsFile.PackageFolders.ToArray();
                if (packageFolders == null || packageFolders.Length == 0)
                {
                    this.buildClient.Logger.LogVerbose("Assets file contains no package folders.");
                    return null;
                }

                if (this.buildClient.AdditionalProbingPaths != null)
                {
                    var additionalProbingPaths = this.buildClient.AdditionalProbingPaths.Split(';');
                    packageFolders = packageFolders.Concat(additionalProbingPaths).ToArray();
                }

                // A null RID selects the RID-neutral target; RID-specific targets are ignored by
                // this walk.
                var restoreTargetKey = new FrameworkRidPair(targetFramework, null);
                if (!assetsFile.Targets.ContainsKey(restoreTargetKey))
                {
                    this.buildClient.Logger.LogVerbose("Assets file does not contain restore target for the target framework (may be rid-specific).");
                    return null;
                }

                var dependencySet = new DependencySet(targetFramework, null);

                // Dependencies are listed in "targets" section of project.assets.json file.
                // We are gathering required files and compile deps.json out of them.
                var restoreTarget = assetsFile.Targets[restoreTargetKey];
                foreach (var dependency in restoreTarget.Dependencies)
                {
                    this.buildClient.Logger.LogDiagnosticMessage($"Processing dependency \"{dependency.Key}\".");

                    TargetDependency targetDependency = null;

                    if (IsDependencyImplicit(dependency.Key))
                    {
                        this.buildClient.Logger.LogVerbose("Skipping implicit dependency.");
                        continue;
                    }

                    // The indexer requires every non-implicit target entry to have a "libraries"
                    // entry; if one is missing, the exception ends up in Build's catch block.
                    var dependencyLibrary = assetsFile.Libraries[dependency.Key];

                    if (dependency.Value.Type == "project")
                    {
                        this.buildClient.Logger.LogVerbose("This is project a dependency.");

                        // Project references carry no path, no hash and no runtime files here;
                        // only their dependency edges are filled in below.
                        targetDependency = new TargetDependency(TargetDependencyKind.Project, dependency.Key, null, false, null, null);
                        if (!string.IsNullOrWhiteSpace(dependency.Value.Framework))
                            NuGetFramework.ParseFrameworkName(dependency.Value.Framework, DefaultFrameworkNameProvider.Instance);
                    }
                    else if (dependency.Value.Type == "package")
                    {
                        this.buildClient.Logger.LogVerbose("This is package dependency.");

                        // Search paths where packages can be restored from.
                        string packagePath = null;
                        foreach (var packageFolder in packageFolders)
                        {
                            // Restore folders store packages under a lowercase id and a normalized
                            // version, for example "newtonsoft.json/13.0.1".
                            string candidatePackagePath = Path.Combine(packageFolder, dependency.Key.Name.ToLowerInvariant(),
                                dependency.Key.Version.ToNormalizedString());
                            if (Directory.Exists(candidatePackagePath))
                            {
                                packagePath = candidatePackagePath;
                                break;
                            }
                        }

                        if (packagePath == null)
                        {
                            // A package that was not found is reported as recoverable and skipped
                            // completely, along with its dependency edges.
                            this.buildClient.Logger.LogRecoverableError(
                                $"Couldn't locate restored package {dependency.Key} on in package repositories used during NuGet restore {string.Join("; ", assetsFile.PackageFolders)}");
                            continue;
                        }

                        // Locate the nupkg.sha512 file for this package.
                        var hashPath = dependencyLibrary.Files.FirstOrDefault(x => x.EndsWith("nupkg.sha512", StringComparison.OrdinalIgnoreCase));

                        // Create dependency.
                        targetDependency = new TargetDependency(
                            TargetDependencyKind.Package,
                            dependency.Key,
                            dependencyLibrary.Path,
                            true,
                            dependencyLibrary.Sha512,
                            hashPath);

                        #region Determine Runtime Assemblies and Natives.

                        // Process the "runtime" and "runtimeTargets" entries of the dependency; tombstones and signature files are skipped.

                        var runtimeTargets = (dependency.Value.Runtime ?? Enumerable.Empty<string>()).Concat(dependency.Value.RuntimeTargets?.Keys ?? Enumerable.Empty<string>());
                        foreach (var relativePath in runtimeTargets)
                        {
                            this.buildClient.Logger.LogVerbose($"Processing {relativePath}.");

                            // "_._" placeholders mark an empty folder and ".sha512" files are
                            // package hashes; neither is a loadable image.
                            if (relativePath.EndsWith("_._", StringComparison.OrdinalIgnoreCase) ||
                                relativePath.EndsWith(".sha512", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var itemPath = Path.Combine(packagePath, relativePath);
                            if (!File.Exists(itemPath))
                            {
                                this.buildClient.Logger.LogVerbose($"{relativePath} is not a runtime dependency.");
                                continue;
                            }

                            // Creates a TargetDependencyImage object
                            if (!TargetDependencyImage.TryCreate(itemPath, relativePath, out var runtimeDependencyImage))
                            {
                                this.buildClient.Logger.LogVerbose($"{relativePath} is not a runtime dependency.");
                                continue;
                            }

                            // Keyed by the package-relative path, so the same file appearing in
                            // both "runtime" and "runtimeTargets" would reach Add twice.
                            targetDependency.RuntimeDependencies.Add(relativePath, runtimeDependencyImage);
                        }
                        #endregion
                    }
                    else
                    {
                        continue;
                    }

                    // For both project or NuGet dependencies include the minimum versions of dependencies of that dependency
                    // defined in the "targets" (not the "versions") field of the project.assets.json file.
                    var libraryVersionMap = assetsFile.Targets[restoreTargetKey].Dependencies.Keys.ToDictionary(x => x.Name, x => x.Version);
                    if (dependency.Value.Dependencies != null)
                    {
                        foreach (var libraryDependency in dependency.Value.Dependencies)
                        {
                            if (IsDependencyImplicit(libraryDependency.Key))
                                continue;

                            // An edge is kept only when the dependency was resolved and its
                            // resolved version falls within the declared range. For example, a
                            // declared range of 1.0 or higher with Foo resolved at 1.2 records Foo
                            // 1.2.
                            if (!libraryVersionMap.TryGetValue(libraryDependency.Key, out var minVersion) || !libraryDependency.Value.Satisfies(minVersion))
                                continue;

                            // Version range from project.assets.json "dependencies" section specifies minimum version range.
                            // It is typically used to specify minimum version of dependency.
                            // The minimum version may be bumped by a dependency of a dependency specified in "targets" section so check that.
                            targetDependency.PackageDependencies.Add(libraryDependency.Key, new NameVersionPair(libraryDependency.Key, minVersion));
                        }
                    }

                    // Add dependency w/ dependencies to the dependency set.
                    dependencySet.Dependencies.Add(targetDependency);
                }

                return dependencySet;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Creating dependency set from target framework took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Converts one target of an existing deps.json into a DependencySet, keeping its
        /// runtime-target signature. Entries that lack a library record, have a library type other
        /// than project or package, or have an unparsable file version are skipped with a
        /// diagnostic warning.
        /// </summary>
        private DependencySet GetDependenciesFromDepsFile(DepsFile depsFile, NuGetFramework runtimeFramework)
        {
            var sw = new Stopwatch();

            try
            {
                sw.Start();

                // The file's own runtimeTarget name takes precedence over the caller's nearest
                // framework; the chosen name must be a key in Targets, or the lookup below throws.
                NuGetFramework runtimeTarget = null;
                if (depsFile.RuntimeTarget.Name != null)
                    runtimeTarget = depsFile.RuntimeTarget.Name;
                if (runtimeTarget == null)
                    runtimeTarget = runtimeFramework;

                var dependencySet = new DependencySet(runtimeTarget, depsFile.RuntimeTarget.Signature);

                var dependencies = depsFile.Targets[runtimeTarget].Dependencies;
                foreach (var dependency in dependencies)
                {
                    if (!depsFile.Libraries.TryGetValue(dependency.Key, out var library))
                    {
                        this.buildClient.Logger.LogDiagnosticWarning(
                            $"Dependency \"{dependency.Key}\" in deps.json is missing in library section and will be skipped.");
                        continue;
                    }

                    TargetDependencyKind dependencyKind;
                    switch (library.Type)
                    {
                        case "project":
                            dependencyKind = TargetDependencyKind.Project;
                            break;

                        case "package":
                            dependencyKind = TargetDependencyKind.Package;
                            break;

                        default:
                            continue;
                    }

                    var targetDependency = new TargetDependency(
                        dependencyKind,
                        dependency.Key, 
                        library.Path, 
                        library.Serviceable,
                        library.Sha512,
                        library.HashPath);
                    dependencySet.Dependencies.Add(targetDependency);

                    // Edges are copied as they are, with no filtering of implicit packages, unlike
                    // the assets-file walk.
                    foreach (var packageDependency in dependency.Value.Dependencies)
                    {
                        targetDependency.PackageDependencies.Add(packageDependency.Name, packageDependency);
                    }

                    foreach (var runtimeDependency in dependency.Value.Runtime)
                    {
                        if (!runtimeDependency.Key.EndsWith("_._", StringComparison.Ordinal))                        
                        {
                            // Project outputs may have no parseable file version and are kept
                            // anyway, with a null file version; package files with an invalid
                            // version are dropped.
                            if (!Version.TryParse(runtimeDependency.Value.FileVersion, out var fileVersion) && dependencyKind != TargetDependencyKind.Project)
                            {
                                // Project dependency has "0.0.0.0" file version.
                                this.buildClient.Logger.LogDiagnosticWarning(
                                    $"Dependency \"{dependency.Key}\" in deps.json has invalid \"{runtimeDependency.Key}\" file version \"{runtimeDependency.Value.FileVersion}\" and will be skipped.");
                                continue;
                            }

                            // Entries under "runtime" get no RID and no framework, so
                            // CreateDepsFileFromDependencySet writes them back under "runtime".
                            var runtimeDependencyImage = new TargetDependencyImage(
                                runtimeDependency.Key, TargetDependencyImageKind.Lib,
                                fileVersion, 
                                runtimeDependency.Value.AssemblyVersion, null, null);

                            targetDependency.RuntimeDependencies.Add(runtimeDependency.Key, runtimeDependencyImage);
                        }
                    }

                    foreach (var runtimeTargetDependency in dependency.Value.RuntimeTargets)
                    {
                        if (!runtimeTargetDependency.Key.EndsWith("_._", StringComparison.Ordinal))
                        {
                            if (!Version.TryParse(runtimeTargetDependency.Value.FileVersion, out var fileVersion))
                            {
                                this.buildClient.Logger.LogDiagnosticWarning(
                                    $"Dependency \"{dependency.Key}\" in deps.json has invalid \"{runtimeTargetDependency.Key}\" file version \"{runtimeTargetDependency.Value.FileVersion}\" and will be skipped.");
                                continue;
                            }

                            var assemblyVersion =
                                runtimeTargetDependency.Value.AssemblyVersion; // This is null for natives.
                            string tfmString = null;
                            TargetDependencyImageKind kind = default;

                            // Runtime-specific paths are split on '/' to find the TFM segment; any
                            // other asset type leaves tfmString null, and the entry is skipped.
                            var splittedPath = runtimeTargetDependency.Key.Split('/');
                            switch (runtimeTargetDependency.Value.AssetType)
                            {
                                case "runtime":
                                    if (splittedPath.Length != 5)
                                        break;
                                    tfmString = splittedPath[3];
                                    kind = TargetDependencyImageKind.RuntimeLib;
                                    break;

                                case "native":
                                    if (splittedPath.Length == 4)
                                    {
                                        // example: runtimes/win-x64/native/elevate.exe
                                        tfmString = splittedPath[2];
                                        kind = TargetDependencyImageKind.RuntimeNative;
                                        break;
                                    }

                                    if (splittedPath.Length == 5)
                                    {
                                        // example: runtimes/win-x64/native/netcoreapp3.0/elevate.exe, runtimes/linux-x64/native/netcoreapp2.2/libblah.so
                                        tfmString = splittedPath[3];
                                        kind = TargetDependencyImageKind.RuntimeNative;
                                        break;
                                    }

                                    break;
                            }

                            if (tfmString == null)
                            {
                                this.buildClient.Logger.LogDiagnosticWarning(
                                    $"Dependency \"{dependency.Key}\" in deps.json has invalid path \"{runtimeTargetDependency.Key}\".");
                                continue;
                            }

                            // ParseFolder reads a folder-style short name such as "netcoreapp3.0".
                            var targetFramework = NuGetFramework.ParseFolder(tfmString);
                            if (targetFramework == null)
                            {
                                this.buildClient.Logger.LogDiagnosticWarning(
                                    $"Dependency \"{dependency.Key}\" in deps.json has invalid \"{runtimeTargetDependency.Key}\" tfm \"{tfmString}\".");
                                continue;
                            }

                            var runtimeDependencyImage = new TargetDependencyImage(
                                runtimeTargetDependency.Key, kind,
                                fileVersion,
                                assemblyVersion, targetFramework, runtimeTargetDependency.Value.Rid);

                            targetDependency.RuntimeDependencies.Add(runtimeTargetDependency.Key, runtimeDependencyImage);
                        }
                    }
                }

                return dependencySet;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Creating dependency set from deps.json took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Scans every file of each restored package, not just the runtime lists in "targets", so
        /// that native binaries without managed assets are still found. Files are grouped by kind
        /// and target framework, and for each kind the group nearest to runtimeFramework is kept.
        /// Project references and packages with no library entry are skipped.
        /// </summary>
        private DependencySet GetDependenciesFromLibraryList(AssetsFile assetsFile, NuGetFramework restoredFramework,
            NuGetFramework runtimeFramework)
        {
            var dependencySet = new DependencySet(runtimeFramework, null);

            // Dependencies are listed in "targets" section of project.assets.json file.
            // We are gathering required files and compile deps.json out of them.
            var restoreTargetKey = new FrameworkRidPair(restoredFramework, null);
            // Both assets-file walks look up the same RID-neutral key; without it this set is left
            // out.
            if (!assetsFile.Targets.ContainsKey(restoreTargetKey))
            {
                this.buildClient.Logger.LogVerbose(
                    "Assets file does not contain restore target for the restored framework (possibly rid-specific-only which we don't expect).");
                return null;
            }

            var restoreTarget = assetsFile.Targets[restoreTargetKey];
            this.buildClient.Logger.LogVerbose(
                $"Creating dependency set from project.assets.json restored framework {restoredFramework} for runtime framework {runtimeFramework}.");

            foreach (var dependency in restoreTarget.Dependencies)
            {
                this.buildClient.Logger.LogVerbose($"Processing restored dependency {dependency.Key}.");

                // Skip project dependencies, these are assemblies as part of the solution.
                if (!StringComparer.OrdinalIgnoreCase.Equals(dependency.Value.Type, "package"))
                {
                    this.buildClient.Logger.LogVerbose($"Skipping {dependency.Key} because dependency type in {dependency.Value.Type}.");
                    continue;
                }

                if (!assetsFile.Libraries.TryGetValue(dependency.Key, out var dependencyLibrary))
                {
                    this.buildClient.Logger.LogVerbose($"Restored dependency {dependency.Key} does not have corresponding library dependency.");
                    continue;
                }

                // Search paths where packages can be restored from.
                string packagePath = null;
                // Unlike GetDependenciesFromTargetFramework, only the restore folders are searched
                // here, without the additional probing paths.
                foreach (var packageFolder in assetsFile.PackageFolders)
                {
                    string candidatePackagePath = Path.Combine(packageFolder, dependency.Key.Name.ToLowerInvariant(),
                        dependency.Key.Version.ToNormalizedString());
                    if (Directory.Exists(candidatePackagePath))
                    {
                        packagePath = candidatePackagePath;
                        break;
                    }
                }

                if (packagePath == null)
                {
                    this.buildClient.Logger.LogRecoverableError(
                        $"Couldn't locate restored package {dependency.Key} on in package repositories used during NuGet restore {string.Join("; ", assetsFile.PackageFolders)}");
                    continue;
                }

                // One bucket per target framework for each image kind; natives without a framework
                // go into a flat list because they apply to every framework.
                var libFramework =
                    new Dictionary<NuGetFramework, List<TargetDependencyImage>>();
                var runtimeLibFramework =
                    new Dictionary<NuGetFramework,
                        List<TargetDependencyImage>>();
                var runtimeFrameworkSpecific =
                    new Dictionary<NuGetFramework,
                        List<TargetDependencyImage>>();
                var noRuntimeFrameworkNative = new List<TargetDependencyImage>();

                string hashPath = null;
                foreach (var relativePath in dependencyLibrary.Files)
                {
                    this.buildClient.Logger.LogVerbose($"Processing {relativePath}.");

                    if (relativePath.EndsWith("_._", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (relativePath.EndsWith(".sha512", StringComparison.OrdinalIgnoreCase))
                    {
                        this.buildClient.Logger.LogVerbose($"{relativePath} is a signature file.");
                        // When a package lists several ".sha512" files, the last one wins as the
                        // hash path.
                        hashPath = relativePath;
                        continue;
                    }

                    var itemPath = Path.Combine(packagePath, relativePath);
                    if (!File.Exists(itemPath))
                    {
                        this.buildClient.Logger.LogVerbose($"{relativePath} is not a runtime dependency.");
                        continue;
                    }

                    if (!TargetDependencyImage.TryCreate(itemPath, relativePath, out var runtimeDependencyImage))
                    {
                        this.buildClient.Logger.LogVerbose($"{relativePath} is not a runtime dependency.");
                        continue;
                    }

                    this.buildClient.Logger.LogVerbose($"{runtimeDependencyImage.Path} is {runtimeDependencyImage.Kind} dependency, rid={runtimeDependencyImage.RuntimeIdentifier}, " +
                                                       $"tfm={runtimeDependencyImage.TargetFramework?.GetShortFolderName()}, filever={runtimeDependencyImage.FileVersion}, assemblyver={runtimeDependencyImage.AssemblyVersion}.");

                    // Take libraries, runtime assemblies and natives.
                    if (runtimeDependencyImage.Kind == TargetDependencyImageKind.Lib)
                    {
                        // GetOrAdd creates the list for a framework the first time that framework
                        // is seen.
                        libFramework.GetOrAdd(runtimeDependencyImage.TargetFramework).Add(runtimeDependencyImage);
                    }
                    else if (runtimeDependencyImage.Kind == TargetDependencyImageKind.RuntimeLib)
                    {
                        runtimeLibFramework.GetOrAdd(runtimeDependencyImage.TargetFramework).Add(runtimeDependencyImage);
                    }
                    else if (runtimeDependencyImage.Kind == TargetDependencyImageKind.RuntimeNative)
                    {
                        if (runtimeDependencyImage.TargetFramework != null)
                            runtimeFrameworkSpecific.GetOrAdd(runtimeDependencyImage.TargetFramework).Add(runtimeDependencyImage);
                        else
                            noRuntimeFrameworkNative.Add(runtimeDependencyImage);
                    }
                }

                // Create dependency.
                var targetDependency = new TargetDependency(
                    TargetDependencyKind.Package,
                    dependency.Key,
                    dependencyLibrary.Path,
                    true,
                    dependencyLibrary.Sha512,
                    hashPath);

                dependencySet.Dependencies.Add(targetDependency);

                // Lookup the nearest frameworks.
                var libNearestFramework = libFramework.Count > 0
                    ? NuGetFrameworkUtility.GetNearest(libFramework.Keys, runtimeFramework, x => x)
                    : null;
                var runtimeNearestFramework = runtimeLibFramework.Count > 0
                    ? NuGetFrameworkUtility.GetNearest(runtimeLibFramework.Keys, runtimeFramework, x => x)
                    : null;
                var runtimeFrameworkSpecificNearestFramework = runtimeFrameworkSpecific.Count > 0
                    ? NuGetFrameworkUtility.GetNearest(runtimeFrameworkSpecific.Keys, runtimeFramework, x => x)
                    : null;

                // Add library assemblies.
                if (libNearestFramework != null)
                    foreach (var item in libFramework[libNearestFramework])
                        targetDependency.RuntimeDependencies.Add(item.Path, item);

                // Add runtime assemblies.
                if (runtimeNearestFramework != null)
                    foreach (var item in runtimeLibFramework[runtimeNearestFramework])
                        targetDependency.RuntimeDependencies.Add(item.Path, item);

                // Add runtime-specific assemblies.
                if (runtimeFrameworkSpecificNearestFramework != null)
                    foreach (var item in runtimeFrameworkSpecific[runtimeFrameworkSpecificNearestFramework])
                        targetDependency.RuntimeDependencies.Add(item.Path, item);

                // Add natives without a target framework.
                {
                    foreach (var item in noRuntimeFrameworkNative)
                        targetDependency.RuntimeDependencies.Add(item.Path, item);
                }
            }

            return dependencySet;
        }

        /// <summary>
        /// For each package name, the highest version across all sets is chosen, then the set
        /// framework nearest to runtimeFramework among those that supplied that version, then the
        /// first dependency collected. Example: the host has Foo 1.0 and the assets have Foo 1.2,
        /// so the assets entry is kept. The signature is set to empty, because merged content
        /// matches no single source file.
        /// </summary>
        private static DependencySet Merge(NuGetFramework runtimeFramework, IEnumerable<DependencySet> dependencySets)
        {
            var dependencySet = new DependencySet(runtimeFramework, "");

            // Dependency <- Target <- Direct Dependency
            var frameworkPerNameAndVersion =
                new Dictionary<string, Dictionary<NuGetVersion, Dictionary<NuGetFramework, List<TargetDependency>>>>();
            // Input order is preserved within each list, which is what makes First a deterministic
            // tie-break.
            foreach (var ds in dependencySets)
            foreach (var dependency in ds.Dependencies)
                frameworkPerNameAndVersion
                    .GetOrAdd(dependency.Id.Name)
                    .GetOrAdd(dependency.Id.Version)
                    .GetOrAdd(ds.Framework)
                    .Add(dependency);

            // For each dependency name select the highest version.
            // Given the highest version, select runtime framework nearest to the runtime framework.
            // Choose the first dependency within highest version with that runtime framework.
            foreach (var dependencyName in frameworkPerNameAndVersion.Keys)
            {
                var highestVersion = frameworkPerNameAndVersion[dependencyName].Keys.Max();
                // Only frameworks that supplied the highest version are candidates, so a nearer
                // framework offering a lower version never wins.
                var nearestFramework = NuGetFrameworkUtility.GetNearest(frameworkPerNameAndVersion[dependencyName][highestVersion].Keys, runtimeFramework, x => x);

                dependencySet.Dependencies.Add(frameworkPerNameAndVersion[dependencyName][highestVersion][nearestFramework].First());
            }

            return dependencySet;
        }

        private void PruneRuntimeAssemblies(DependencySet dependencySet, RuntimeFramework[] runtimeFrameworks)
        {
            // Get rid of "version conflicts" where runtime libraries reports lower version within FileVersion, see https://github.com/dotnet/runtime/issues/53057 and https://github.com/dotnet/core-setup/issues/7835
            // There are two known cases: System.Text.RegularExpressions.dll and System.Memory.dll
            // Vendors SHOULD do their job right, but if they don't we need to assure that even legacy components match required criteria by some other authority (NuGet here).

            foreach (var dependency in dependencySet.Dependencies)
            {
                // Created only when something must go; removal waits until the loop over the same
                // collection ends.
                HashSet<string> toRemove = null;

                foreach (var libraryPath in dependency.RuntimeDependencies)
                {
                    var path = libraryPath.Key;
                    var assemblyVersion = libraryPath.Value.AssemblyVersion;
                    // Natives and other images without an assembly version are never pruned.
                    if (assemblyVersion == null)
                        continue;

                    var fileName = Path.GetFileName(path);
                    foreach (var runtime in runtimeFrameworks)
                    {
                        var frameworkPath = Path.Combine(runtime.Directory, fileName);
                        if (File.Exists(frameworkPath))
                        {
                            // Reads the assembly name from file metadata without loading the
                            // assembly; a framework file that is not a managed assembly makes this
                            // throw, and Build catches that.
                            var frameworkAssemblyName = AssemblyName.GetAssemblyName(frameworkPath);
                            if (assemblyVersion < frameworkAssemblyName.Version)
                            {
                                toRemove ??= new HashSet<string>();
                                toRemove.Add(path);
                            }
                        }
                    }
                }

                if (toRemove != null)
                {
                    foreach (var path in toRemove)
                    {
                        dependency.RuntimeDependencies.Remove(path);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one target, runtimeFramework, containing every merged dependency and a matching
        /// library entry. Each image's placement follows from its RID and versions: no RID means
        /// "runtime"; a RID with a missing framework or assembly version means a "native"
        /// runtimeTarget; otherwise it is a "runtime" runtimeTarget.
        /// </summary>
        private DepsFile CreateDepsFileFromDependencySet(DependencySet dependencySet, NuGetFramework runtimeFramework)
        {
            var sw = new Stopwatch();

            try
            {
                sw.Start();

                var depsFile = new DepsFile();

                // Runtime.
                depsFile.RuntimeTarget = new DepsFileRuntimeTarget {Name = runtimeFramework, Signature = dependencySet.Signature ?? ""};
                var depsTargetFramework = depsFile.Targets[runtimeFramework] = new DepsFileTarget();

                foreach (var library in dependencySet.Dependencies)
                {
                    // Dependencies and libraries are keyed by the same Id, so Merge's
                    // one-entry-per-name rule keeps these keys unique.
                    var depsTargetFrameworkDependency = depsTargetFramework.Dependencies[library.Id] = new DepsFileDependency();

                    foreach (var packageDependency in library.PackageDependencies)
                    {
                        depsTargetFrameworkDependency.Dependencies.Add(packageDependency.Value);
                    }

                    // Always assigned, even when empty, so every dependency gets both sections.
                    depsTargetFrameworkDependency.Runtime = new Dictionary<string, DepsFileRuntimeLibrarySpec>();
                    depsTargetFrameworkDependency.RuntimeTargets = new Dictionary<string, DepsFileRuntimeTargetsLibrarySpec>();
                    foreach (var runtimeDependencyImage in library.RuntimeDependencies.Values)
                    {
                        if (runtimeDependencyImage.RuntimeIdentifier == null)
                        {
                            depsTargetFrameworkDependency.Runtime.Add(runtimeDependencyImage.Path, new DepsFileRuntimeLibrarySpec
                            {
                                FileVersion = runtimeDependencyImage.FileVersion?.ToString(), AssemblyVersion = runtimeDependencyImage.AssemblyVersion
                            });
                        }
                        else
                        {
                            if (runtimeDependencyImage.TargetFramework == null || runtimeDependencyImage.AssemblyVersion == null)
                            {
                                depsTargetFrameworkDependency.RuntimeTargets.Add(runtimeDependencyImage.Path, new DepsFileRuntimeTargetsLibrarySpec
                                {
                                    Rid = runtimeDependencyImage.RuntimeIdentifier, AssetType = "native", FileVersion = runtimeDependencyImage.FileVersion?.ToString()
                                });
                            }
                            else
                            {
                                depsTargetFrameworkDependency.RuntimeTargets.Add(runtimeDependencyImage.Path,
                                    new DepsFileRuntimeTargetsLibrarySpec
                                    {
                                        Rid = runtimeDependencyImage.RuntimeIdentifier,
                                        AssetType = "runtime",
                                        FileVersion = runtimeDependencyImage.FileVersion?.ToString(),
                                        AssemblyVersion = runtimeDependencyImage.AssemblyVersion
                                    });
                            }
                        }
                    }

                    // Sha512 is always written empty; HashPath carries the package hash file
                    // location.
                    depsFile.Libraries[library.Id] = new DepsFileLibrary
                    {
                        Path = library.Path,
                        Serviceable = library.Serviceable, 
                        Type = library.Kind == TargetDependencyKind.Package ? "package" : (library.Kind == TargetDependencyKind.Project ? "project" : null),
                        Sha512 = "",
                        HashPath = library.HashPath
                    };
                }

                return depsFile;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Generating deps.json from dependency set took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Probe paths are ordered as: additional probe paths, then the assets package folders,
        /// then the fallback directory. With none at all, an error is logged and null is returned.
        /// The TFM comes from nativeFramework, and each shared framework is listed by name and
        /// normalized version.
        /// </summary>
        private RuntimeConfigFile CreateRuntimeConfigJsonFromAssetsFile(RuntimeFramework[] runtimeFrameworks, AssetsFile assetsFile, string fallbackPackageDirectory, string[] additionalProbePaths,
            NuGetFramework nativeFramework)
        {
            IEnumerable<string> probePaths = Enumerable.Empty<string>();

            if (additionalProbePaths != null)
            {
                probePaths = probePaths.Concat(additionalProbePaths);
            }

            if (assetsFile?.PackageFolders != null)
            {
                probePaths = probePaths.Concat(assetsFile.PackageFolders);
            }

            if (fallbackPackageDirectory != null)
            {
                probePaths = probePaths.Append(fallbackPackageDirectory);
            }

            // Any evaluates the lazy chain built above; a null fallback and null arrays were
            // already excluded.
            if (probePaths == null || !probePaths.Any())
            {
                this.buildClient.Logger.LogError("Assets file contains no package folders.");
                return null;
            }

            var runtimeConfigFile = new RuntimeConfigFile
            {
                RuntimeOptions = new RuntimeConfigRuntimeOptions
                {
                    Tfm = nativeFramework.GetShortFolderName(),
                    Frameworks = runtimeFrameworks.Select(x => new RuntimeConfigFramework {Name = x.Name, Version = x.Version.ToNormalizedString()}).ToArray(),
                    AdditionalProbingPaths = probePaths.ToArray()
                }
            };

            return runtimeConfigFile;
        }

        /// <summary>
        /// Failures are downgraded to a diagnostic warning and a null result; Build then reports
        /// the null as the user-facing error.
        /// </summary>
        private AssetsFile DeserializeAssetsFile(string filePath)
        {
            var sw = new Stopwatch();

            try
            {
                sw.Start();
                return AssetsFile.Deserialize(filePath);
            }
            catch (Exception e)
            {
                this.buildClient.Logger.LogDiagnosticWarning($"Exception while deserializing assets.json: {e}");
                return null;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Parsing assets.json took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Returns null on any parse error; callers skip the file instead of failing the build.
        /// </summary>
        private DepsFile DeserializeDepsFile(string filePath)
        {
            var sw = new Stopwatch();

            try
            {
                sw.Start();
                return DepsFile.Deserialize(filePath);
            }
            catch (Exception e)
            {
                this.buildClient.Logger.LogDiagnosticWarning($"Exception while deserializing deps.json: {e}");
                return null;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Parsing deps.json took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Exceptions are not caught here; they propagate to Build, and the touch marker is then
        /// never written.
        /// </summary>
        private void SerializeDepsFile(DepsFile file, string filePath)
        {
            var sw = new Stopwatch();

            try
            {
                sw.Start();
                file.Serialize(filePath);
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Generating deps.json took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Like SerializeDepsFile, this only times the write; errors go to Build's handler, so the
        /// runtimeconfig marker stays absent after a failed write.
        /// </summary>
        private void SerializeRuntimeConfigJson(RuntimeConfigFile file, string filePath)
        {
            var sw = new Stopwatch();

            try
            {
                sw.Start();
                file.Serialize(filePath);
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Generating runtimeconfig.json took {sw.ElapsedMilliseconds} ms.");
            }
        }
    }
}
