/*
 * Produces a deps.json and a runtimeconfig.json for one target framework, describing the project's
 * package and project dependencies with their on-disk images, versions and probing folders.
 * Generate is the entry point. It checks the project assets file and returns early when both
 * outputs are newer than it. Otherwise it parses the assets file, builds a DependencySet from it,
 * and merges that with sets read from an optional host deps.json and any additional deps.json
 * files. It then drops images that the runtime directory supplies in a newer assembly version and
 * serializes the result. Every JSON file is read by walking a JToken tree into small field-only
 * classes and written by building a JObject by hand. One stopwatch, shared across calls, adds up
 * the time spent reading version metadata from image files.
 */
using NuGet.Frameworks;
using NuGet.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PostSharp.Compiler.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Stateful per instance: the build client supplies every input path and the logger, and
    /// fileAccessStopwatch keeps adding up across calls, so timings logged by a second Generate
    /// call include the first.
    /// </summary>
    internal class DepsJsonBuilder
    {
        /// <summary>
        /// Started and stopped around each image version read in GetDependenciesFromTargetFramework
        /// and never reset, so Generate's "file access" log line reports the running total for this
        /// instance.
        /// </summary>
        private readonly Stopwatch fileAccessStopwatch = new Stopwatch();
        /// <summary>
        /// Source of the target framework, assets file path, intermediate and dependency
        /// directories, the semicolon-separated probing paths and additional deps files, the
        /// NoProjectAssetsFile flag and the logger.
        /// </summary>
        private readonly IBuildClient buildClient;

        /// <summary>
        /// Puts the cached runtimeconfig.json beside the project assets file when one is set,
        /// otherwise in the intermediate directory. The name embeds the framework's short folder
        /// name, so a TargetFramework of "netcoreapp3.1" gives a name ending in
        /// ".netcoreapp3.1.runtimeconfig.json".
        /// </summary>
        public string GetRuntimeConfigPath()
        {
            NuGetFramework nuGetFramework = NuGetFramework.Parse(buildClient.TargetFramework, DefaultFrameworkNameProvider.Instance);

            if ( buildClient.ProjectAssetsFile != null )
            {
                return Path.Combine(
                    Path.GetDirectoryName(buildClient.ProjectAssetsFile),
                    $"postsharp.{nuGetFramework?.GetShortFolderName()}.runtimeconfig.json");
            }
            else
            {
                return Path.Combine(
                    buildClient.IntermediateDirectory,
                    $"postsharp.{nuGetFramework?.GetShortFolderName()}.runtimeconfig.json" );
            }
        }

        /// <summary>
        /// Same placement rule as GetRuntimeConfigPath. Generate compares the write times of both
        /// outputs with the assets file, so both paths must keep depending on the same inputs.
        /// </summary>
        public string GetDepsJsonPath()
        {
            NuGetFramework nuGetFramework = NuGetFramework.Parse(buildClient.TargetFramework, DefaultFrameworkNameProvider.Instance);
            if (buildClient.ProjectAssetsFile != null)
            {
                return Path.Combine(
                    Path.GetDirectoryName(buildClient.ProjectAssetsFile),
                    $"postsharp.{nuGetFramework?.GetShortFolderName()}.deps.json");
            }
            else
            {
                return Path.Combine(
                    buildClient.IntermediateDirectory,
                    $"postsharp.{nuGetFramework?.GetShortFolderName()}.deps.json");
            }
        }

        /// <summary>
        /// Only stores the client; no path or file is touched until a method is called.
        /// </summary>
        public DepsJsonBuilder(IBuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Returns (false, false) on any error, (true, false) when no assets file exists but the
        /// client allows that and only a fallback runtimeconfig is written, and (true, true) when
        /// both outputs are up to date or were regenerated. targetFramework selects the section
        /// read from the assets and deps files, runtimeFramework names the target written out, and
        /// runtimeDirectory is where newer assemblies are looked for during pruning.
        /// </summary>
        public (bool Success, bool ToolsAccessible) Generate(
            string hostDepsFilePath,
            string runtimeDirectory,
            NuGetFramework runtimeFramework,
            NuGetFramework targetFramework)
        {
            // Measures the whole call; the finally block logs it on every return path, including
            // the early returns and the exception path.
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();
                buildClient.Logger.LogDiagnosticMessage("Generating *.deps.json and *.runtimeconfig.json.");
                buildClient.Logger.LogDiagnosticMessage($"Input project.assets.json path: {buildClient.ProjectAssetsFile}");
                buildClient.Logger.LogDiagnosticMessage($"Input host deps.json path: {hostDepsFilePath}");
                buildClient.Logger.LogDiagnosticMessage($"Input additional deps.json paths: {buildClient.AdditionalDepsFiles}");
                buildClient.Logger.LogDiagnosticMessage($"Input additional probe paths: {buildClient.AdditionalProbingPaths}");

                // Computed before any branch because the local fallback writer below captures this
                // path.
                var cachedRuntimeConfigJsonPath = GetRuntimeConfigPath();

                var depsJsonPath = GetDepsJsonPath();
                buildClient.Logger.LogDiagnosticMessage($"Output deps.json path: {depsJsonPath}");
                buildClient.Logger.LogDiagnosticMessage($"Output runtimeconfig.json path: {cachedRuntimeConfigJsonPath}");

                buildClient.Logger.LogDiagnosticMessage($"Using runtime framework {runtimeFramework.DotNetFrameworkName}.");

                // Declared ahead of the local function so the closure sees the value assigned a
                // few lines later; WriteFallbackRuntimeConfig is only called after that
                // assignment.
                string[] additionalProbePaths = null;
                {
                    // Builds a runtimeconfig with no assets data, so its probing paths are just
                    // the additional probing paths followed by the client's dependency directory.
                    // It writes without any timestamp check. When both are absent,
                    // CreateRuntimeConfigJsonFromAssetsJson logs an error and returns null, and
                    // only the directory gets created.
                    void WriteFallbackRuntimeConfig()
                    {
                        var runtimeConfigJsonFile = CreateRuntimeConfigJsonFromAssetsJson(
                            null,
                            buildClient.DependencyDirectory,
                            additionalProbePaths,
                            runtimeFramework);

                        // In the fallback case the path lies under the intermediate directory,
                        // which may not exist yet; CreateDirectory does nothing when it already
                        // does.
                        Directory.CreateDirectory(Path.GetDirectoryName(cachedRuntimeConfigJsonPath));
                        if (runtimeConfigJsonFile != null)
                            File.WriteAllText(cachedRuntimeConfigJsonPath, SerializeRuntimeConfigJson(runtimeConfigJsonFile));
                    }

                    // Split is done with no trimming, so "a;;b" yields an empty middle entry, and
                    // a whitespace-only setting leaves the array null.
                    if (!string.IsNullOrWhiteSpace(buildClient.AdditionalProbingPaths))
                        additionalProbePaths = buildClient.AdditionalProbingPaths.Split(';');

                    // A missing assets file is an error unless the client says the project has
                    // none. In that case only the fallback runtimeconfig is produced and the tuple
                    // reports tools as not accessible.
                    if (buildClient.ProjectAssetsFile == null || !File.Exists(buildClient.ProjectAssetsFile))
                    {
                        if (!buildClient.NoProjectAssetsFile)
                        {
                            buildClient.Logger.LogError("Project assets file is missing or not set.");
                            return (false, false);
                        }

                        WriteFallbackRuntimeConfig();
                        return (true, false);
                    }

                    buildClient.Logger.LogDiagnosticMessage($"Using target framework {targetFramework.DotNetFrameworkName}.");

                    // An output is regenerated when it is absent or was last written before the
                    // assets file; equal write times count as up to date. The two checks are
                    // independent, so only the stale file is rewritten.
                    var needsToWriteRuntimeConfigJson =
                        !File.Exists(cachedRuntimeConfigJsonPath) ||
                        File.GetLastWriteTimeUtc(cachedRuntimeConfigJsonPath) < File.GetLastWriteTimeUtc(buildClient.ProjectAssetsFile);

                    var needsToWriteDepsJson =
                        !File.Exists(depsJsonPath) || File.GetLastWriteTimeUtc(depsJsonPath) < File.GetLastWriteTimeUtc(buildClient.ProjectAssetsFile);

                    // Skips reading and parsing the assets file entirely when nothing needs
                    // rewriting.
                    if (!needsToWriteDepsJson && !needsToWriteRuntimeConfigJson)
                    {
                        buildClient.Logger.LogDiagnosticMessage($"Both *.deps.json and *.runtimeconfig.json are up to date.");
                        return (true, true);
                    }

                    // DeserializeAssetsJson turns any parse exception into a warning and a null
                    // result, which the version check below reports as an error.
                    var assetsJson = File.ReadAllText(buildClient.ProjectAssetsFile);
                    var assetsFile = DeserializeAssetsJson(assetsJson);

                    // Only format version 3 is accepted; the log shows the version found, or
                    // nothing when parsing failed.
                    if (assetsFile == null || assetsFile.Version != 3)
                    {
                        buildClient.Logger.LogError(
                            $"Unable to deserialize project assets file (file version if exists: {(assetsFile == null ? null : (int?)assetsFile.Version)}).");
                        return (false, false);
                    }

                    // An assets file with no targets section, or an empty one, can describe no
                    // dependencies, so it fails before any output is written.
                    if (assetsFile.Targets == null || assetsFile.Targets.Count == 0)
                    {
                        buildClient.Logger.LogError("Project assets file contains no target frameworks.");
                        return (false, false);
                    }

                    // No directory creation is needed here: with an assets file present, the
                    // output path lies in that file's own existing directory.
                    if (needsToWriteRuntimeConfigJson)
                    {
                        buildClient.Logger.LogDiagnosticMessage(
                            "*.runtimeconfig.json is not present or up-to-date, will generate it.");

                        // Probing paths here are the additional probing paths, then the assets
                        // file's package folders, then the dependency directory, in that order.
                        var runtimeConfigJsonFile = CreateRuntimeConfigJsonFromAssetsJson(
                            assetsFile,
                            buildClient.DependencyDirectory,
                            additionalProbePaths,
                            runtimeFramework);

                        File.WriteAllText(cachedRuntimeConfigJsonPath, SerializeRuntimeConfigJson(runtimeConfigJsonFile));
                    }

                    if (needsToWriteDepsJson)
                    {
                        buildClient.Logger.LogDiagnosticMessage(
                            "*.deps.json is not present or up-to-date, will generate it.");

                        // Order matters: the first set acts as primary in every merge below. The
                        // host deps.json comes first, then the assets-derived set, then each
                        // additional deps file in the order listed.
                        var dependencySets = new List<DependencySet>();

                        // The host deps file is optional. A missing file or one that fails to
                        // parse is skipped without an error.
                        if (hostDepsFilePath != null && File.Exists(hostDepsFilePath))
                        {
                            var hostDepsJson = File.ReadAllText(hostDepsFilePath);
                            var hostDepsFile = DeserializeDepsJson(hostDepsJson);

                            if (hostDepsFile != null)
                            {
                                // targetFramework is passed as the fallback used when the host
                                // file's runtimeTarget name is absent or does not parse.
                                var hostDependencies = GetDependenciesFromDepsJson(hostDepsFile, targetFramework);

                                if (hostDependencies != null)
                                    dependencySets.Add(hostDependencies);
                            }
                        }

                        // Null when the assets file lists no package folders, in which case only
                        // deps.json sources feed the result.
                        var targetFrameworkDependencies = GetDependenciesFromTargetFramework(assetsFile, targetFramework);
                        if (targetFrameworkDependencies != null)
                            dependencySets.Add(targetFrameworkDependencies);

                        // Blank entries and paths that do not exist are skipped silently, and
                        // files that fail to parse are dropped after the warning logged by
                        // DeserializeDepsJson.
                        if (buildClient.AdditionalDepsFiles != null)
                        {
                            var filePaths = buildClient.AdditionalDepsFiles.Split(';');
                            for (var i = 0; i < filePaths.Length; i++)
                            {
                                if (string.IsNullOrWhiteSpace(filePaths[i]))
                                    continue;

                                if (!File.Exists(filePaths[i]))
                                    continue;

                                var additionalDepsJson = File.ReadAllText(filePaths[i]);
                                var additionalDepsFile = DeserializeDepsJson(additionalDepsJson);

                                if (additionalDepsFile != null)
                                {
                                    var additionalDependencies = GetDependenciesFromDepsJson(additionalDepsFile, targetFramework);
                                    dependencySets.Add(additionalDependencies);
                                }
                            }
                        }

                        // The sets are folded left, as Merge(Merge(s0, s1), s2). For example, host
                        // {A 1.0} then assets {A 2.0, B 1.0} gives {A 2.0, B 1.0}, because a later
                        // set replaces an entry only with a strictly higher version or adds a new
                        // name.
                        var mergedDependencies = dependencySets[0];

                        for (var i = 1; i < dependencySets.Count; i++)
                            mergedDependencies = Merge(mergedDependencies, dependencySets[i]);

                        // We must not provide our customer with outdated assemblies. Prune those out of the dependency set.
                        PruneRuntimeAssemblies(mergedDependencies, runtimeDirectory);

                        // Pruning runs before this step, so the written file lists only the images
                        // that survived it.
                        var depsJsonFile = CreateDepsJsonFromDependencySet(mergedDependencies, runtimeFramework);
                        File.WriteAllText(depsJsonPath, SerializeDepsJson(depsJsonFile));
                    }

                    // Reached after either or both outputs have been regenerated.
                    return (true, true);
                }
            }
            catch (Exception e)
            {
                // Any exception, including I/O errors and missing dictionary keys during the
                // dependency walk, is logged with its full text and reported as a plain failure.
                buildClient.Logger.LogError($"Exception while generating deps.json: {e}");
                return (false, false);
            }
            finally
            {
                // Logs both timings whichever way the method exits.
                stopwatch.Stop();
                buildClient.Logger.LogDiagnosticMessage($"File access took in total {fileAccessStopwatch.ElapsedMilliseconds} ms.");
                buildClient.Logger.LogDiagnosticMessage($"Generating of deps.json finished after {stopwatch.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Probes each package folder in order for folder/name/normalizedVersion/relativePath and
        /// returns the first existing file, or null when none exists. For example, folder "/pkgs",
        /// "Foo", version 1.2 and "lib/netstandard2.0/Foo.dll" gives
        /// "/pkgs/Foo/1.2.0/lib/netstandard2.0/Foo.dll".
        /// </summary>
        private static string GetPackageAssemblyPath(string[] packageFolders, string packageName, SemanticVersion packageVersion, string relativePath)
        {
            string packageAbsolutePath = null;

            foreach (var folder in packageFolders)
            {
                var packageAssemblyPath = Path.Combine(folder, packageName, packageVersion.ToNormalizedString(), relativePath);

                if (File.Exists(packageAssemblyPath))
                {
                    packageAbsolutePath = packageAssemblyPath;
                    break;
                }
            }

            return packageAbsolutePath;
        }

        /// <summary>
        /// Ordinal, case-sensitive prefix tests. The first six prefixes end in a slash, so they
        /// match only a "name/version" key of exactly that package id. The remaining ten have no
        /// slash and match any id that starts with them, so "runtime.foo/1.0" and
        /// "NETStandard.Library.Extra/1.0" are both treated as implicit.
        /// </summary>
        private static bool IsDependencyImplicit(string dependencyName)
        {
            if (dependencyName.StartsWith("PostSharp/", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("PostSharp.Redist/", StringComparison.Ordinal))
                return true;
            else if ( dependencyName.StartsWith( "PostSharp.Compiler.Engine/", StringComparison.Ordinal ) )
                return true;
            else if ( dependencyName.StartsWith( "PostSharp.Compiler.Common/", StringComparison.Ordinal ) )
                return true;
            else if ( dependencyName.StartsWith( "PostSharp.Compiler.Hosting/", StringComparison.Ordinal ) )
                return true;
            else if ( dependencyName.StartsWith( "PostSharp.Compiler.Settings/", StringComparison.Ordinal ) )
                return true;

            // From here on the prefixes cover platform and runtime packages; any id starting with
            // these strings counts as implicit.
            if (dependencyName.StartsWith("runtime.", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("NETStandard.Library", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("Microsoft.NETCore.App", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("Microsoft.NETCore.Platforms", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("Microsoft.NETCore.DotNetAppHost", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("Microsoft.NETCore.DotNetHostPolicy", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("Microsoft.NETCore.DotNetHostResolver", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("Microsoft.WindowsDesktop.App", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("Microsoft.AspNetCore.App", StringComparison.Ordinal))
                return true;
            else if (dependencyName.StartsWith("Microsoft.AspNetCore.All", StringComparison.Ordinal))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds a DependencySet from the assets file section keyed by
        /// targetFramework.DotNetFrameworkName (for example ".NETCoreApp,Version=v3.1"). A missing
        /// section makes the lookup throw, which Generate reports as a failure. Each non-implicit
        /// project or package entry becomes a TargetDependency. Its images are located in the
        /// package folders, and their versions are read from the files on disk. Returns null when
        /// there are no package folders to look in.
        /// </summary>
        private DependencySet GetDependenciesFromTargetFramework(AssetsJsonFile assetsFile, NuGetFramework targetFramework)
        {
            Version GetFileVersion(string imageAbsolutePath)
            {
                fileAccessStopwatch.Start();
                var fileVersionString = FileVersionInfo.GetVersionInfo(imageAbsolutePath).FileVersion;
                if (fileVersionString is null || !Version.TryParse(fileVersionString.Split(' ')[0], out Version fileVersion))
                    fileVersion = new Version(0, 0, 0, 0);

                fileAccessStopwatch.Stop();
                return fileVersion;
            }

            // Reads the version from the image's assembly identity. Only managed images are passed
            // here; the native branch below asks for the file version alone.
            Version GetAssemblyVersion(string imageAbsolutePath)
            {
                fileAccessStopwatch.Start();
                var assemblyVersion = AssemblyName.GetAssemblyName(imageAbsolutePath)?.Version;
                fileAccessStopwatch.Stop();
                return assemblyVersion;
            }

            // Times only this method; the per-image reads also add to the shared
            // fileAccessStopwatch.
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();
                buildClient.Logger.LogDiagnosticMessage($"Getting dependencies from project assets file for {targetFramework}.");

                string[] packageFolders;

                {
                    // Only the keys of PackageFolders matter; they are the folder paths, and the
                    // deserializer stores null for every value.
                    packageFolders = assetsFile.PackageFolders?.Keys.ToArray();

                    if (packageFolders == null || packageFolders.Length == 0)
                    {
                        buildClient.Logger.LogVerbose("Assets file contains no package folders.");
                        return null;
                    }

                    // The assets file's own folders are probed before the additional probing
                    // paths. Unlike Generate, this only tests for null, so an empty setting
                    // contributes one empty entry.
                    if (buildClient.AdditionalProbingPaths != null)
                    {
                        var additionalProbePaths = buildClient.AdditionalProbingPaths.Split(';');
                        packageFolders = packageFolders.Concat(additionalProbePaths).ToArray();
                    }
                }

                var dependencyGraph = new DependencySet(targetFramework);

                // Keys in a target section have the form "name/version".
                foreach (var dependency in assetsFile.Targets[targetFramework.DotNetFrameworkName])
                {
                    buildClient.Logger.LogDiagnosticMessage($"Processing dependency \"{dependency.Key}\".");

                    // "Foo/1.2.3" splits into the name "Foo" and the version "1.2.3". An
                    // unparsable version only logs a warning, and processing continues with a null
                    // version.
                    var dependencyParts = dependency.Key.Split('/');
                    string dependencyName;
                    NuGetVersion dependencyVersion;
                    {
                        dependencyName = dependencyParts[0];

                        if (!NuGetVersion.TryParse(dependencyParts[1], out dependencyVersion))
                        {
                            buildClient.Logger.LogWarning($"Could not parse the dependency {dependency.Key}.");
                        }
                    }

                    // Parses the framework folder segment of an image path, such as
                    // "netstandard2.0". A null result logs a diagnostic warning and makes the
                    // caller skip only that image.
                    bool TryParseImageFramework(string relativePath, string folderName, out NuGetFramework imageFramework)
                    {
                        imageFramework = NuGetFramework.ParseFolder(folderName);

                        if (imageFramework == null)
                        {
                            buildClient.Logger.LogDiagnosticWarning($"Couldn't parse framework in dependency path: {dependencyName} {dependencyVersion} {relativePath}");
                            return false;
                        }

                        return true;
                    }

                    // Looks for the image under the package's folder in every probing location,
                    // using the relative path exactly as the assets file gives it. Failure skips
                    // only that image.
                    bool TryFindImagePath(string imageRelativePath, out string imageAbsolutePath)
                    {
                        imageAbsolutePath = GetPackageAssemblyPath(packageFolders, dependencyName, dependencyVersion, imageRelativePath);

                        if (imageAbsolutePath == null)
                        {
                            buildClient.Logger.LogDiagnosticWarning($"Couldn't locate image file: {dependencyName} {dependencyVersion} {imageRelativePath}");
                            return false;
                        }

                        return true;
                    }

                    // Stays null only on the paths that reach continue, so every entry added to
                    // the graph below is a real TargetDependency.
                    TargetDependency targetDependency = default;
                    {
                        // Implicit dependencies are left out completely: no entry, no images and
                        // no package dependency list.
                        if (IsDependencyImplicit(dependency.Key))
                        {
                            buildClient.Logger.LogVerbose("Skipping implicit dependency.");
                            continue;
                        }

                        // The library entry shares the target entry's "name/version" key; a
                        // missing entry throws and fails the whole generation.
                        var library = assetsFile.Libraries[dependency.Key];

                        // A project entry carries no path, hash or serviceable flag, and no images
                        // are collected for it, so only its package dependencies reach the output.
                        if (dependency.Value.Type == "project")
                        {
                            buildClient.Logger.LogVerbose("This is project dependency.");
                            targetDependency = new TargetDependency(
                                TargetDependencyKind.Project,
                                dependencyName,
                                dependencyVersion,
                                default,
                                false,
                                default,
                                default);

                            if (!string.IsNullOrWhiteSpace(dependency.Value.Framework))
                                NuGetFramework.ParseFrameworkName(dependency.Value.Framework, DefaultFrameworkNameProvider.Instance);
                        }
                        else if (dependency.Value.Type == "package")
                        {
                            buildClient.Logger.LogVerbose("This is package dependency.");
                            // Finds the first listed file ending in "nupkg.sha512", ignoring case,
                            // such as "foo.1.2.3.nupkg.sha512", or null when there is none.
                            // Package entries from this source are always marked serviceable.
                            var hashPath = library.Files.FirstOrDefault(x => x.EndsWith("nupkg.sha512", StringComparison.OrdinalIgnoreCase));
                            targetDependency = new TargetDependency(
                                TargetDependencyKind.Package,
                                dependencyName,
                                dependencyVersion,
                                library.Path,
                                true,
                                library.Sha512,
                                hashPath);

                            // Only keys of exactly three segments that start with "lib" are used;
                            // "_._" placeholder entries mark an empty folder and yield no image.
                            if (dependency.Value.Runtime != null)
                            {
                                foreach (var runtimeImage in dependency.Value.Runtime)
                                {
                                    buildClient.Logger.LogDiagnosticMessage($"Processing lib image {runtimeImage.Key}.");
                                    var parts = runtimeImage.Key.Split('/');

                                    // Example "lib/netcorapp3.1/_._" or "lib/netcoreapp3.1/foo.dll".
                                    if (parts.Length != 3 || parts[0] != "lib")
                                    {
                                        buildClient.Logger.LogDiagnosticWarning($"Encountered invalid dependency path: {dependencyName} {dependencyVersion} {runtimeImage.Key}");
                                        continue;
                                    }
                                    else if (parts[2] == "_._")
                                        continue;

                                    NuGetFramework imageFramework;
                                    string imageAbsolutePath;

                                    if (!TryParseImageFramework(runtimeImage.Key, parts[1], out imageFramework))
                                        continue;

                                    if (!TryFindImagePath(runtimeImage.Key, out imageAbsolutePath))
                                        continue;

                                    // Nothing in the assets entry is read for versions, so both
                                    // come from the file found on disk.
                                    var assemblyVersion = GetAssemblyVersion(imageAbsolutePath);
                                    var fileVersion = GetFileVersion(imageAbsolutePath);

                                    // Keys are the relative image paths from a JSON object, so
                                    // they are unique. A null runtime identifier makes the
                                    // serializer place this image under "runtime" instead of
                                    // "runtimeTargets".
                                    targetDependency.RuntimeDependencies.Add(
                                        runtimeImage.Key,
                                        new ImageDependency(runtimeImage.Key, fileVersion, assemblyVersion, imageFramework, null));
                                }
                            }

                            // Each runtimeTargets entry is handled by its assetType; values other
                            // than "runtime" and "native" are ignored.
                            if (dependency.Value.RuntimeTargets != null)
                            {
                                foreach (var runtimeTargetsLibrary in dependency.Value.RuntimeTargets)
                                {
                                    buildClient.Logger.LogDiagnosticMessage($"Processing runtime image {runtimeTargetsLibrary.Key}.");

                                    if (runtimeTargetsLibrary.Value.AssetType == "runtime")
                                    {
                                        // Example http://unix.foo.nuget.core.org/flatcontainer/tensorflow.redist.linux-arm64/1.15.2/runtimes/linux-arm64/lib/netcoreapp3.0/_._
                                        var pathParts = runtimeTargetsLibrary.Key.Split('/');

                                        if (pathParts.Length != 5 || pathParts[0] != "runtimes" || pathParts[2] != "lib")
                                            buildClient.Logger.LogDiagnosticWarning("Invalid dependency path: " + runtimeTargetsLibrary.Key);
                                        else if (pathParts[4] == "_._")
                                            buildClient.Logger.LogVerbose("This is a placeholder, skip.");
                                        else
                                        {
                                            NuGetFramework imageFramework;
                                            string imageAbsolutePath;

                                            if (!TryParseImageFramework(runtimeTargetsLibrary.Key, pathParts[3], out imageFramework))
                                                continue;

                                            if (!TryFindImagePath(runtimeTargetsLibrary.Key, out imageAbsolutePath))
                                                continue;

                                            // The rid is taken from the path, not from the entry's
                                            // rid field.
                                            var rid = pathParts[1];

                                            var assemblyVersion = GetAssemblyVersion(imageAbsolutePath);
                                            var fileVersion = GetFileVersion(imageAbsolutePath);

                                            targetDependency.RuntimeDependencies.Add(
                                                runtimeTargetsLibrary.Key,
                                                new ImageDependency(runtimeTargetsLibrary.Key, fileVersion, assemblyVersion, imageFramework, rid));
                                        }
                                    }
                                    else if (runtimeTargetsLibrary.Value.AssetType == "native")
                                    {
                                        // Example http://unix.foo.nuget.core.org/flatcontainer/tensorflow.redist.linux-arm64/1.15.2/runtimes/linux-arm64/native/libtensorflow.so
                                        // Example http://win7-x86.nuget.core.org/api/v2/package/Microsoft.ML.CpuMath/1.1.0/runtimes/win-x86/native/CpuMathNative.dll
                                        var pathParts = runtimeTargetsLibrary.Key.Split('/');
                                        if ( (pathParts.Length != 4 && pathParts.Length != 5) || pathParts[0] != "runtimes" || pathParts[2] != "native")
                                            buildClient.Logger.LogDiagnosticWarning("Invalid dependency path: " + runtimeTargetsLibrary.Key);
                                        else if ( (pathParts.Length == 4 ? pathParts[3] : pathParts[4]) == "_._")
                                            buildClient.Logger.LogVerbose("This is a placeholder, skip.");
                                        else
                                        {
                                            // Left null for the four-segment form; a null
                                            // framework or assembly version makes the serializer
                                            // write the image with asset type "native".
                                            NuGetFramework imageFramework = null;

                                            if ( pathParts.Length == 5 && !TryParseImageFramework(runtimeTargetsLibrary.Key, pathParts[3], out imageFramework) )
                                                continue;

                                            if (!TryFindImagePath(runtimeTargetsLibrary.Key, out var imageAbsolutePath))
                                                continue;

                                            var rid = pathParts[1];

                                            // No assembly version is read, because native images
                                            // carry no assembly identity.
                                            var fileVersion = GetFileVersion(imageAbsolutePath);

                                            targetDependency.RuntimeDependencies.Add(
                                                runtimeTargetsLibrary.Key,
                                                new ImageDependency(runtimeTargetsLibrary.Key, fileVersion, null, imageFramework, rid));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Entries of any other type are dropped, along with their dependency
                            // lists.
                            continue;
                        }

                        // Package dependencies that are implicit, or whose value does not parse as
                        // a single NuGetVersion, are dropped. Here the key is a bare package id
                        // with no version, so only the prefixes without a trailing slash in
                        // IsDependencyImplicit can match.
                        if (dependency.Value.Dependencies != null)
                        {
                            foreach (var package in dependency.Value.Dependencies)
                            {
                                if (IsDependencyImplicit(package.Key))
                                    continue;

                                if (!NuGetVersion.TryParse(package.Value, out NuGetVersion packageVersion))
                                    continue;

                                targetDependency.PackageDependencies.Add(
                                    package.Key,
                                    new PackageDependency(package.Key, packageVersion));
                            }
                        }
                    }

                    // Entries keep the order of the assets file's target section.
                    dependencyGraph.Dependencies.Add(targetDependency);
                }

                return dependencyGraph;
            }
            finally
            {
                stopwatch.Stop();
                buildClient.Logger.LogDiagnosticMessage($"Creating dependency set from target framework took {stopwatch.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Reads the framework from runtimeTarget.name, such as ".NETCoreApp,Version=v3.1", and
        /// falls back to the given framework when the name is missing or does not parse. That
        /// framework's DotNetFrameworkName must be a key in the targets section, or the lookup
        /// throws. Unlike the assets path, versions and metadata come from the file itself rather
        /// than from disk.
        /// </summary>
        private DependencySet GetDependenciesFromDepsJson(DepsJsonFile depsFile, NuGetFramework runtimeFramework)
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                NuGetFramework framework = null;

                // RuntimeTarget is never null here, because DeserializeDepsJson always creates it,
                // though its fields may be null.
                if (depsFile.RuntimeTarget.Name != null)
                    framework = NuGetFramework.ParseFrameworkName(depsFile.RuntimeTarget.Name, DefaultFrameworkNameProvider.Instance);

                if (framework == null)
                    framework = runtimeFramework;

                // The signature is kept so that Merge can carry the first non-null signature into
                // the written file.
                var dependencyGraph = new DependencySet(framework, depsFile.RuntimeTarget.Signature);

                foreach (var dependency in depsFile.Targets[framework.DotNetFrameworkName])
                {
                    // A target entry with no matching library cannot supply a type or hash, so it
                    // is skipped.
                    if (!depsFile.Libraries.TryGetValue(dependency.Key, out DepsJsonLibrary library))
                    {
                        buildClient.Logger.LogDiagnosticWarning($"Dependency \"{dependency.Key}\" in deps.json is missing in library section and will be skipped.");
                        continue;
                    }

                    TargetDependencyKind kind;
                    var type = library.Type;
                    // Only "project" and "package" libraries are kept; any other type value skips
                    // the entry without a warning.
                    switch (type)
                    {
                        case "project":
                            kind = TargetDependencyKind.Project;
                            break;

                        case "package":
                            kind = TargetDependencyKind.Package;
                            break;

                        default:
                            continue;
                    }

                    // The id must be exactly "name/version"; names that themselves contain a slash
                    // are rejected.
                    var depParts = dependency.Key.Split('/');
                    if (depParts.Length != 2)
                    {
                        buildClient.Logger.LogDiagnosticWarning($"Dependency \"{dependency.Key}\" in deps.json has invalid id and will be skipped.");
                        continue;
                    }
                    string name = depParts[0];

                    if (!NuGetVersion.TryParse(depParts[1], out NuGetVersion version))
                    {
                        buildClient.Logger.LogDiagnosticWarning($"Dependency \"{dependency.Key}\" in deps.json has invalid version and will be skipped.");
                        continue;
                    }

                    // Library metadata is copied as the file gives it, including its serviceable
                    // flag, whereas the assets path always sets packages to serviceable.
                    var targetDependency = new TargetDependency(kind, name, version, library.Path,
                        library.Serviceable, library.Sha512, library.HashPath);
                    dependencyGraph.Dependencies.Add(targetDependency);

                    // The deserializer always creates these dictionaries, so the loops below need
                    // no null checks.
                    foreach (var package in dependency.Value.Dependencies)
                    {
                        if (!NuGetVersion.TryParse(package.Value, out var packageVersion))
                        {
                            buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{dependency.Key}\" in deps.json has invalid package dependency \"{package.Key}\" version \"{package.Value}\" and will be skipped.");
                            continue;
                        }

                        targetDependency.PackageDependencies.Add(package.Key, new PackageDependency(package.Key, packageVersion));
                    }

                    foreach (var runtimeLibrary in dependency.Value.Runtime)
                    {
                        // Skip placeholders.
                        if (runtimeLibrary.Key.EndsWith("_._", StringComparison.Ordinal))
                            continue;

                        // Loose files from the hoskt deps.json should never be serviceable and do not require the versions.
                        // After all, they are on the disk, so nothing is preventing the user from using them as is.
                        if (!Version.TryParse(runtimeLibrary.Value.FileVersion, out Version fileVersion)
                            && kind != TargetDependencyKind.Project)
                        {
                            buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{dependency.Key}\" in deps.json has invalid \"{runtimeLibrary.Key}\" file version \"{runtimeLibrary.Value.FileVersion}\" and will be skipped.");
                            continue;
                        }

                        // Loose files from the hoskt deps.json should never be serviceable and do not require the versions.
                        // After all, they are on the disk, so nothing is preventing the user from using them as is.
                        if (!Version.TryParse(runtimeLibrary.Value.AssemblyVersion, out Version assemblyVersion)
                            && kind != TargetDependencyKind.Project)
                        {
                            buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{dependency.Key}\" in deps.json has invalid \"{runtimeLibrary.Key}\" file version \"{runtimeLibrary.Value.AssemblyVersion}\" and will be skipped.");
                            continue;
                        }

                        // For a project whose versions did not parse, both stay null.
                        // PruneRuntimeAssemblies skips a null assembly version, and the serializer
                        // writes null as an empty string. Framework and rid are null, so the image
                        // is written under "runtime".
                        var runtimeDependency = new ImageDependency(
                            runtimeLibrary.Key,
                            fileVersion,
                            assemblyVersion,
                            null,
                            null);
                        targetDependency.RuntimeDependencies.Add(runtimeLibrary.Key, runtimeDependency);
                    }

                    foreach (var runtimeTargetsLibrary in dependency.Value.RuntimeTargets)
                    {
                        // Skip placeholders.
                        if (runtimeTargetsLibrary.Key.EndsWith("_._", StringComparison.Ordinal))
                            continue;

                        // A runtimeTargets image always needs a valid file version, even for
                        // project entries.
                        if (!Version.TryParse(runtimeTargetsLibrary.Value.FileVersion, out Version runtimeTargetsFileVersion))
                        {
                            buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{dependency.Key}\" in deps.json has invalid \"{runtimeTargetsLibrary.Key}\" file version \"{runtimeTargetsLibrary.Value.FileVersion}\" and will be skipped.");
                            continue;
                        }

                        // An empty or missing assembly version is allowed and stays null, as is
                        // usual for native images; only a present but unparsable value drops the
                        // image.
                        Version runtimeTargetsAssemblyVersion = null;
                        if (!string.IsNullOrEmpty(runtimeTargetsLibrary.Value.AssemblyVersion)
                            && !Version.TryParse(runtimeTargetsLibrary.Value.AssemblyVersion, out runtimeTargetsAssemblyVersion))
                        {
                            buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{dependency.Key}\" in deps.json has invalid \"{runtimeTargetsLibrary.Key}\" file version \"{runtimeTargetsLibrary.Value.AssemblyVersion}\" and will be skipped.");
                            continue;
                        }

                        // The segment taken as the framework depends on the asset type and the
                        // number of path segments; any other combination drops the image with a
                        // warning.
                        string tfm = null;
                        var parts = runtimeTargetsLibrary.Key.Split('/');
                        if (runtimeTargetsLibrary.Value.AssetType == "runtime" && parts.Length == 5)
                            tfm = parts[3];
                        else if (runtimeTargetsLibrary.Value.AssetType == "native" && parts.Length == 4)
                            tfm = parts[2];
                        else if (runtimeTargetsLibrary.Value.AssetType == "native" && parts.Length == 5)
                            tfm = parts[3];
                        else
                        {
                            buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{dependency.Key}\" in deps.json has invalid path \"{runtimeTargetsLibrary.Key}\".");
                            continue;
                        }

                        // A framework segment that does not parse drops the image, so every image
                        // added from this loop has a framework.
                        var imageFramework = NuGetFramework.ParseFolder(tfm);
                        if (imageFramework == null)
                        {
                            buildClient.Logger.LogDiagnosticWarning(
                                $"Dependency \"{dependency.Key}\" in deps.json has invalid \"{runtimeTargetsLibrary.Key}\" tfm \"{tfm}\".");
                            continue;
                        }

                        // Here the rid comes from the entry's own rid field. A non-null assembly
                        // version makes the serializer emit asset type "runtime", otherwise
                        // "native".
                        var runtimeDependency = new ImageDependency(
                            runtimeTargetsLibrary.Key,
                            runtimeTargetsFileVersion,
                            runtimeTargetsAssemblyVersion,
                            imageFramework,
                            runtimeTargetsLibrary.Value.Rid);
                        targetDependency.RuntimeDependencies.Add(runtimeTargetsLibrary.Key, runtimeDependency);
                    }
                }

                return dependencyGraph;
            }
            finally
            {
                stopwatch.Stop();
                buildClient.Logger.LogDiagnosticMessage($"Creating dependency set from deps.json took {stopwatch.ElapsedMilliseconds} ms.");
            }
        }

        private static DependencySet GetDependenciesFromPackageList(AssetsJsonFile assetsFile, NuGetFramework runtimeFramework)
        {
            var dependencySet = new DependencySet(runtimeFramework);

            var nearestFramework = NuGetFrameworkUtility.GetNearest(
                assetsFile.Targets.Keys
                    .Select(x => NuGetFramework.ParseFrameworkName(x, DefaultFrameworkNameProvider.Instance))
                    .Where(x => x != null),
                runtimeFramework,
                x => x);

            foreach (var library in assetsFile.Libraries)
            {
                assetsFile.Targets[nearestFramework.DotNetFrameworkName].TryGetValue(library.Key, out _);
            }

            return dependencySet;
        }

        /// <summary>
        /// Matches entries by name. An entry from the secondary set is taken when its name is new
        /// or its version is strictly higher, and ties keep the primary. Names must be unique
        /// within each set, since ToDictionary throws on a repeat. Example: primary {A 1.0, B 2.0}
        /// and secondary {A 1.5, B 2.0, C 1.0} give [B 2.0, A 1.5, C 1.0], with kept primary
        /// entries first.
        /// </summary>
        private static DependencySet Merge(DependencySet primarySet, DependencySet secondarySet)
        {
            // The framework always comes from the primary set, and the signature from the first
            // set that has one.
            var mergedSet = new DependencySet(primarySet.Framework, primarySet.Signature ?? secondarySet.Signature);

            var primaryDependencies = primarySet.Dependencies.ToDictionary(x => x.Name, x => x);
            var secondaryDependencies = secondarySet.Dependencies.ToDictionary(x => x.Name, x => x);

            var dependenciesFromSecondary = new HashSet<string>();

            foreach (var secondaryDependency in secondaryDependencies.Values)
            {
                if (!primaryDependencies.TryGetValue(secondaryDependency.Name, out var primaryDependency))
                    dependenciesFromSecondary.Add(secondaryDependency.Name);
                else if (primaryDependency.Version < secondaryDependency.Version)
                    dependenciesFromSecondary.Add(secondaryDependency.Name);
            }

            foreach (var primaryDependency in primaryDependencies.Values)
            {
                if (!dependenciesFromSecondary.Contains(primaryDependency.Name))
                    mergedSet.Dependencies.Add(primaryDependency);
            }

            foreach (var secondaryDependency in secondaryDependencies.Values)
            {
                if (dependenciesFromSecondary.Contains(secondaryDependency.Name))
                    mergedSet.Dependencies.Add(secondaryDependency);
            }

            return mergedSet;
        }

        /// <summary>
        /// Maps to the "package" and "project" type strings when reading and writing deps.json.
        /// </summary>
        private enum TargetDependencyKind
        {
            Package,
            Project
        }

        /// <summary>
        /// An ordered list of library entries for one framework, plus an optional deps.json
        /// signature that is written back out, or written as "" when absent.
        /// </summary>
        private class DependencySet
        {
            public NuGetFramework Framework { get; }

            public string Signature { get; }

            public List<TargetDependency> Dependencies { get; }

            public DependencySet(NuGetFramework framework, string signature = null)
            {
                Framework = framework;
                Signature = signature;
                Dependencies = new List<TargetDependency>();
            }
        }

        /// <summary>
        /// One library entry. RuntimeDependencies is keyed by the image's relative path, so pruning
        /// can remove an image by key, and PackageDependencies is keyed by the dependency's package
        /// id.
        /// </summary>
        private class TargetDependency
        {
            public TargetDependencyKind Kind { get; }

            public string Name { get; }

            public NuGetVersion Version { get; }

            public string Path { get; }

            public bool Serviceable { get; }

            public string Sha512 { get; }

            public string HashPath { get; }

            public Dictionary<string, ImageDependency> RuntimeDependencies { get; }

            public Dictionary<string, PackageDependency> PackageDependencies { get; }

            public TargetDependency(TargetDependencyKind kind, string name, NuGetVersion version, string path,
                bool serviceable, string sha512, string hashPath)
            {
                Kind = kind;
                Name = name;
                Version = version;
                Path = path;
                Serviceable = serviceable;
                Sha512 = sha512;
                HashPath = hashPath;
                RuntimeDependencies = new Dictionary<string, ImageDependency>();
                PackageDependencies = new Dictionary<string, PackageDependency>();
            }
        }

        /// <summary>
        /// A dependency on another package by id and exact version; the version is written in
        /// normalized form.
        /// </summary>
        private class PackageDependency
        {
            public string Name { get; }

            public NuGetVersion Version { get; }

            public PackageDependency(string name, NuGetVersion version)
            {
                Name = name;
                Version = version;
            }
        }

        /// <summary>
        /// One image file of a library. A null RuntimeIdentifier means a plain runtime asset. With
        /// a rid, a non-null TargetFramework and AssemblyVersion mark a managed "runtime" asset;
        /// anything else is written as "native".
        /// </summary>
        private class ImageDependency
        {
            public string Path { get; }

            public Version FileVersion { get; }

            public Version AssemblyVersion { get; }

            public NuGetFramework TargetFramework { get; }

            public string RuntimeIdentifier { get; }

            public ImageDependency(string path, Version fileVersion, Version assemblyVersion, NuGetFramework targetFramework, string runtimeIdentifier)
            {
                Path = path;
                FileVersion = fileVersion;
                AssemblyVersion = assemblyVersion;
                TargetFramework = targetFramework;
                RuntimeIdentifier = runtimeIdentifier;
            }
        }

        // A project specification or build file.
        private class AssetsJsonFile
        {
            // File format version. We understand only @version 3.
            public int Version;

            // Packages by framework and id.
            public Dictionary<string, Dictionary<string, AssetsJsonTargetDependency>> Targets = new Dictionary<string, Dictionary<string, AssetsJsonTargetDependency>>();

            /// <summary>
            /// Keyed by the same "name/version" strings as the entries of each target section.
            /// </summary>
            public Dictionary<string, AssetsJsonLibrary> Libraries = new Dictionary<string, AssetsJsonLibrary>();

            /// <summary>
            /// Only the keys, which are folder paths, are used; the deserializer stores null for
            /// every value.
            /// </summary>
            public Dictionary<string, JObject> PackageFolders = new Dictionary<string, JObject>();
        }

        /// <summary>
        /// Type is "project" or "package" for the entries this code keeps. Runtime values are kept
        /// as raw objects, and only their keys, the relative image paths, are read.
        /// </summary>
        private class AssetsJsonTargetDependency
        {
            public string Type;

            public string Framework;

            public Dictionary<string, string> Dependencies = new Dictionary<string, string>();

            public Dictionary<string, JObject> Runtime = new Dictionary<string, JObject>();

            public Dictionary<string, AssetsJsonRuntimeTargetsLibrarySpec> RuntimeTargets = new Dictionary<string, AssetsJsonRuntimeTargetsLibrarySpec>();
        }

        /// <summary>
        /// AssetType selects the path layout the dependency walk expects; Rid is parsed but the
        /// walk takes the rid from the path.
        /// </summary>
        private class AssetsJsonRuntimeTargetsLibrarySpec
        {
            public string AssetType;

            public string Rid;
        }

        /// <summary>
        /// Files is the package's file list, searched for the hash file name; it is null when the
        /// "files" property is absent.
        /// </summary>
        private class AssetsJsonLibrary
        {
            public string Sha512;

            public string Type;

            public string Path;

            public bool HasTools;

            public string[] Files;
        }

        /// <summary>
        /// In-memory form of the runtimeconfig.json written by SerializeRuntimeConfigJson.
        /// </summary>
        private class RuntimeConfigJsonFile
        {
            public RuntimeConfigJsonRuntimeOptions RuntimeOptions;
        }

        /// <summary>
        /// Tfm is the short folder name, and AdditionalProbingPaths is written as a JSON array in
        /// the order gathered.
        /// </summary>
        private class RuntimeConfigJsonRuntimeOptions
        {
            public string Tfm;

            public RuntimeConfigJsonFramework Framework;

            public string[] AdditionalProbingPaths;
        }

        private class RuntimeConfigJsonFramework
        {
            public string Name;

            public string Version;
        }

        /// <summary>
        /// In-memory form of a deps.json, used both for files read in and for the file written out.
        /// </summary>
        private class DepsJsonFile
        {
            public DepsJsonRuntimeTarget RuntimeTarget;

            public Dictionary<string, Dictionary<string, DepsJsonDependency>> Targets = new Dictionary<string, Dictionary<string, DepsJsonDependency>>();

            public Dictionary<string, DepsJsonLibrary> Libraries = new Dictionary<string, DepsJsonLibrary>();
        }

        /// <summary>
        /// Name is the full framework name, such as ".NETCoreApp,Version=v3.1"; Signature is
        /// carried through unchanged.
        /// </summary>
        private class DepsJsonRuntimeTarget
        {
            public string Name;

            public string Signature;
        }

        /// <summary>
        /// Dependencies maps package ids to version strings; Runtime and RuntimeTargets are keyed
        /// by relative image paths.
        /// </summary>
        private class DepsJsonDependency
        {
            public Dictionary<string, string> Dependencies;

            public Dictionary<string, DepsJsonRuntimeLibrarySpec> Runtime;

            public Dictionary<string, DepsJsonRuntimeTargetsLibrarySpec> RuntimeTargets;
        }

        private class DepsJsonRuntimeLibrarySpec
        {
            public string AssemblyVersion;

            public string FileVersion;
        }

        /// <summary>
        /// Rid and AssetType apply only to runtimeTargets images, which are the ones tied to a
        /// runtime identifier.
        /// </summary>
        private class DepsJsonRuntimeTargetsLibrarySpec
        {
            public string Rid;

            public string AssetType;

            public string AssemblyVersion;

            public string FileVersion;
        }

        /// <summary>
        /// The attribute asks Newtonsoft.Json's serializer to use fields. The reader and writer
        /// here build JToken trees by hand and do not go through that serializer.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.Fields)]
        private class DepsJsonLibrary
        {
            public string Type;

            public bool Serviceable;

            public string Sha512;

            public string Path;

            public string HashPath;
        }

        /// <summary>
        /// Walks the parsed JSON by hand instead of deserializing it directly. Absent sections
        /// become empty dictionaries. Any exception while reading, such as malformed JSON or a
        /// section that is not an object, is logged as a diagnostic warning, and the method returns
        /// null.
        /// </summary>
        private AssetsJsonFile DeserializeAssetsJson(string fileContent)
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                var file = new AssetsJsonFile();
                var json = JToken.Parse(fileContent);

                file.Version = json["version"].Value<int>();

                file.Targets = new Dictionary<string, Dictionary<string, AssetsJsonTargetDependency>>();

                // Casting a missing token to JObject yields null, so "?? new JObject()" turns an
                // absent section into an empty loop; a present section of another JSON kind makes
                // the cast throw.
                foreach (var target in (JObject)json["targets"] ?? new JObject())
                {
                    file.Targets[target.Key] = new Dictionary<string, AssetsJsonTargetDependency>();

                    foreach (var dependency in (JObject)target.Value ?? new JObject())
                    {
                        // The entry is stored before it is filled, so the dictionary holds the
                        // same object that the following lines populate.
                        var targetDependency = file.Targets[target.Key][dependency.Key] = new AssetsJsonTargetDependency();

                        targetDependency.Type = dependency.Value["type"]?.Value<string>();
                        targetDependency.Framework = dependency.Value["framework"]?.Value<string>();

                        targetDependency.Dependencies = new Dictionary<string, string>();
                        foreach (var package in (JObject)dependency.Value?["dependencies"] ?? new JObject())
                            targetDependency.Dependencies[package.Key] = package.Value?.Value<string>();

                        targetDependency.Runtime = new Dictionary<string, JObject>();
                        foreach (var runtimeImage in (JObject)dependency.Value?["runtime"] ?? new JObject())
                            targetDependency.Runtime[runtimeImage.Key] = (JObject)runtimeImage.Value;

                        targetDependency.RuntimeTargets = new Dictionary<string, AssetsJsonRuntimeTargetsLibrarySpec>();
                        foreach (var runtimeTarget in (JObject)dependency.Value?["runtimeTargets"] ?? new JObject())
                        {
                            targetDependency.RuntimeTargets[runtimeTarget.Key] = new AssetsJsonRuntimeTargetsLibrarySpec
                            {
                                AssetType = runtimeTarget.Value?["assetType"]?.Value<string>(),
                                Rid = runtimeTarget.Value?["rid"]?.Value<string>()
                            };
                        }
                    }
                }

                file.Libraries = new Dictionary<string, AssetsJsonLibrary>();

                foreach (var library in (JObject)json["libraries"] ?? new JObject())
                {
                    // HasTools defaults to false when absent; Files stays null when the package
                    // lists no files.
                    file.Libraries[library.Key] = new AssetsJsonLibrary
                    {
                        Sha512 = library.Value?["sha512"]?.Value<string>(),
                        Type = library.Value?["type"]?.Value<string>(),
                        Path = library.Value?["path"]?.Value<string>(),
                        HasTools = library.Value?["hasTools"]?.Value<bool>() ?? false,
                        Files = library.Value?["files"]?.Value<JArray>()?.Select(t => t?.Value<string>()).ToArray()
                    };
                }

                file.PackageFolders = new Dictionary<string, JObject>();

                // Only the folder paths are needed, so each value is stored as null.
                foreach (var packageFolder in (JObject)json["packageFolders"] ?? new JObject())
                    file.PackageFolders[packageFolder.Key] = null;

                return file;
            }
            catch (Exception e)
            {
                buildClient.Logger.LogDiagnosticWarning($"Exception while deserializing assets.json: {e}");
                return null;
            }
            finally
            {
                stopwatch.Stop();
                buildClient.Logger.LogDiagnosticMessage($"Parsing assets.json took {stopwatch.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Mirrors DeserializeAssetsJson for deps.json. RuntimeTarget is always created, with null
        /// fields when absent, and every nested dictionary is created even for an empty section.
        /// Any exception leads to a diagnostic warning and a null result.
        /// </summary>
        private DepsJsonFile DeserializeDepsJson(string fileContent)
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                var file = new DepsJsonFile();
                var json = JToken.Parse(fileContent);

                // Both lookups tolerate a missing runtimeTarget object through the
                // null-conditional chain.
                file.RuntimeTarget = new DepsJsonRuntimeTarget
                {
                    Name = json["runtimeTarget"]?["name"]?.Value<string>(),
                    Signature = json["runtimeTarget"]?["signature"]?.Value<string>()
                };

                file.Targets = new Dictionary<string, Dictionary<string, DepsJsonDependency>>();

                foreach (var target in (JObject)json["targets"] ?? new JObject())
                {
                    file.Targets[target.Key] = new Dictionary<string, DepsJsonDependency>();

                    foreach (var dependency in (JObject)target.Value ?? new JObject())
                    {
                        var depsDependency = file.Targets[target.Key][dependency.Key] = new DepsJsonDependency();

                        depsDependency.Dependencies = new Dictionary<string, string>();
                        foreach (var package in (JObject)dependency.Value?["dependencies"] ?? new JObject())
                            depsDependency.Dependencies[package.Key] = package.Value?.Value<string>();

                        depsDependency.Runtime = new Dictionary<string, DepsJsonRuntimeLibrarySpec>();
                        foreach (var runtimeLibrary in (JObject)dependency.Value?["runtime"] ?? new JObject())
                        {
                            depsDependency.Runtime[runtimeLibrary.Key] = new DepsJsonRuntimeLibrarySpec
                            {
                                AssemblyVersion = runtimeLibrary.Value["assemblyVersion"]?.Value<string>(),
                                FileVersion = runtimeLibrary.Value["fileVersion"]?.Value<string>()
                            };
                        }

                        depsDependency.RuntimeTargets = new Dictionary<string, DepsJsonRuntimeTargetsLibrarySpec>();
                        foreach (var runtimeTargetsLibrary in (JObject)dependency.Value?["runtimeTargets"] ?? new JObject())
                        {
                            depsDependency.RuntimeTargets[runtimeTargetsLibrary.Key] = new DepsJsonRuntimeTargetsLibrarySpec
                            {
                                AssemblyVersion = runtimeTargetsLibrary.Value["assemblyVersion"]?.Value<string>(),
                                FileVersion = runtimeTargetsLibrary.Value["fileVersion"]?.Value<string>(),
                                AssetType = runtimeTargetsLibrary.Value?["assetType"]?.Value<string>(),
                                Rid = runtimeTargetsLibrary.Value?["rid"]?.Value<string>()
                            };
                        }
                    }
                }

                file.Libraries = new Dictionary<string, DepsJsonLibrary>();

                foreach (var library in (JObject)json["libraries"] ?? new JObject())
                {
                    // Serviceable defaults to false when the property is missing.
                    file.Libraries[library.Key] = new DepsJsonLibrary
                    {
                        Sha512 = library.Value?["sha512"]?.Value<string>(),
                        Type = library.Value?["type"]?.Value<string>(),
                        Path = library.Value?["path"]?.Value<string>(),
                        Serviceable = library.Value?["serviceable"]?.Value<bool>() ?? false,
                        HashPath = library.Value?["hashPath"]?.Value<string>()
                    };
                }

                return file;
            }
            catch (Exception e)
            {
                buildClient.Logger.LogDiagnosticWarning($"Exception while deserializing deps.json: {e}");
                return null;
            }
            finally
            {
                stopwatch.Stop();
                buildClient.Logger.LogDiagnosticMessage($"Parsing deps.json took {stopwatch.ElapsedMilliseconds} ms.");
            }
        }

        #region Creation

        /// <summary>
        /// Produces a single target keyed by the runtime framework's full name, with one target
        /// entry and one library entry per dependency, both keyed "name/version". Keys must be
        /// unique, since Add throws on a repeat; Merge leaves one entry per name. A missing
        /// signature is written as "".
        /// </summary>
        private DepsJsonFile CreateDepsJsonFromDependencySet(DependencySet dependencySet, NuGetFramework runtimeFramework)
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                var depsFile = new DepsJsonFile
                {
                    RuntimeTarget = new DepsJsonRuntimeTarget
                    {
                        Name = runtimeFramework.DotNetFrameworkName,
                        Signature = dependencySet.Signature ?? ""
                    },
                    Targets = new Dictionary<string, Dictionary<string, DepsJsonDependency>>()
                };

                var targetDependencies = new Dictionary<string, DepsJsonDependency>();
                depsFile.Targets.Add(runtimeFramework.DotNetFrameworkName, targetDependencies);

                foreach (var dependency in dependencySet.Dependencies)
                {
                    // Package dependency versions are written in normalized form, so a version
                    // parsed from "1.0" is written as "1.0.0".
                    var depsDependency = new DepsJsonDependency
                    {
                        Dependencies = dependency.PackageDependencies.Values.ToDictionary(x => x.Name, x => x.Version.ToNormalizedString()),
                        Runtime = new Dictionary<string, DepsJsonRuntimeLibrarySpec>(),
                        RuntimeTargets = new Dictionary<string, DepsJsonRuntimeTargetsLibrarySpec>()
                    };

                    foreach (var image in dependency.RuntimeDependencies.Values)
                    {
                        // Sorts images by their fields. For example, an image with no rid goes
                        // under "runtime". One with rid "linux-x64" but no framework or no
                        // assembly version goes under "runtimeTargets" as "native". One with rid,
                        // framework and assembly version goes under "runtimeTargets" as "runtime".
                        if (image.RuntimeIdentifier == null)
                        {
                            depsDependency.Runtime.Add(image.Path, new DepsJsonRuntimeLibrarySpec
                            {
                                FileVersion = image.FileVersion?.ToString(),
                                AssemblyVersion = image.AssemblyVersion?.ToString()
                            });
                        }
                        else if (image.TargetFramework == null || image.AssemblyVersion == null)
                        {
                            depsDependency.RuntimeTargets.Add(image.Path, new DepsJsonRuntimeTargetsLibrarySpec
                            {
                                Rid = image.RuntimeIdentifier,
                                AssetType = "native",
                                FileVersion = image.FileVersion?.ToString()
                            });
                        }
                        else
                        {
                            depsDependency.RuntimeTargets.Add(image.Path, new DepsJsonRuntimeTargetsLibrarySpec
                            {
                                Rid = image.RuntimeIdentifier,
                                AssetType = "runtime",
                                FileVersion = image.FileVersion?.ToString(),
                                AssemblyVersion = image.AssemblyVersion?.ToString()
                            });
                        }
                    }

                    // Kind maps back to its type string; a missing hash becomes "", and a project
                    // entry keeps a null path and hash path.
                    var library = new DepsJsonLibrary
                    {
                        Path = dependency.Path,
                        Serviceable = dependency.Serviceable,
                        Type = dependency.Kind == TargetDependencyKind.Package ? "package" : dependency.Kind == TargetDependencyKind.Project ? "project" : null,
                        Sha512 = dependency.Sha512 ?? "",
                        HashPath = dependency.HashPath
                    };

                    var key = $"{dependency.Name}/{dependency.Version}";
                    targetDependencies.Add(key, depsDependency);
                    depsFile.Libraries.Add(key, library);
                }

                return depsFile;
            }
            finally
            {
                stopwatch.Stop();
                buildClient.Logger.LogDiagnosticMessage($"Generating deps.json from dependency set took {stopwatch.ElapsedMilliseconds} ms.");
            }
        }

        private RuntimeConfigJsonFile CreateRuntimeConfigJsonFromAssetsJson(AssetsJsonFile assetsFile, string fallbackPackageDirectory, string[] additionalProbePaths, NuGetFramework runtimeFramework)
        {
            var probingPaths = Enumerable.Empty<string>();

            if (additionalProbePaths != null)
                probingPaths = probingPaths.Concat(additionalProbePaths);

            if (assetsFile?.PackageFolders != null)
                probingPaths = probingPaths.Concat(assetsFile.PackageFolders.Keys);

            if (fallbackPackageDirectory != null)
                probingPaths = probingPaths.Append(fallbackPackageDirectory);

            if (!probingPaths.Any())
            {
                buildClient.Logger.LogError("Assets file contains no package folders.");
                return null;
            }

            return new RuntimeConfigJsonFile
            {
                RuntimeOptions = new RuntimeConfigJsonRuntimeOptions
                {
                    Tfm = runtimeFramework.GetShortFolderName(),
                    Framework = new RuntimeConfigJsonFramework
                    {
                        Name = "Microsoft.NETCore.App",
                        Version = $"{runtimeFramework.Version.Major}.{runtimeFramework.Version.Minor}.{runtimeFramework.Version.Revision}"
                    },
                    AdditionalProbingPaths = probingPaths.ToArray()
                }
            };
        }

        /// <summary>
        /// Writes every section of every entry, even when it is empty. Null strings become "".
        /// JToken.ToString produces indented output.
        /// </summary>
        private string SerializeDepsJson(DepsJsonFile file)
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                var json = new JObject(
                    new JProperty("runtimeTarget", new JObject(
                        new JProperty("name", file.RuntimeTarget.Name),
                        new JProperty("signature", file.RuntimeTarget.Signature))),
                    new JProperty("targets", new JObject(
                        from target in file.Targets
                        select new JProperty(target.Key, new JObject(
                            from dependency in target.Value
                            select new JProperty(dependency.Key, new JObject(
                                new JProperty("dependencies", new JObject(
                                    from packageDependency in dependency.Value.Dependencies
                                    select new JProperty(packageDependency.Key, packageDependency.Value))),
                                new JProperty("runtime", new JObject(
                                    from runtimeLibrary in dependency.Value.Runtime
                                    select new JProperty(runtimeLibrary.Key, new JObject(
                                        new JProperty("assemblyVersion", runtimeLibrary.Value.AssemblyVersion ?? ""),
                                        new JProperty("fileVersion", runtimeLibrary.Value.FileVersion ?? ""))))),
                                new JProperty("runtimeTargets", new JObject(
                                    from runtimeTargetLibrary in dependency.Value.RuntimeTargets
                                    select new JProperty(runtimeTargetLibrary.Key, new JObject(
                                        new JProperty("rid", runtimeTargetLibrary.Value.Rid ?? ""),
                                        new JProperty("assetType", runtimeTargetLibrary.Value.AssetType ?? ""),
                                        new JProperty("assemblyVersion", runtimeTargetLibrary.Value.AssemblyVersion ?? ""),
                                        new JProperty("fileVersion", runtimeTargetLibrary.Value.FileVersion ?? ""))))))))))),
                    new JProperty("libraries", new JObject(
                        from library in file.Libraries
                        select new JProperty(library.Key, new JObject(
                            new JProperty("type", library.Value.Type ?? ""),
                            new JProperty("serviceable", library.Value.Serviceable),
                            new JProperty("sha512", library.Value.Sha512 ?? ""),
                            new JProperty("path", library.Value.Path ?? ""),
                            new JProperty("hashPath", library.Value.HashPath ?? ""))))));

                var jsonString = json.ToString();

                return jsonString;
            }
            finally
            {
                stopwatch.Stop();
                buildClient.Logger.LogDiagnosticMessage($"Generating deps.json took {stopwatch.ElapsedMilliseconds} ms.");
            }
        }
        /// <summary>
        /// Expects RuntimeOptions and its Framework to be set; the probing paths are written as a
        /// JSON array.
        /// </summary>
        private string SerializeRuntimeConfigJson(RuntimeConfigJsonFile file)
        {
            var stopwatch = new Stopwatch();

            try
            {
                stopwatch.Start();

                var json = new JObject(
                    new JProperty("runtimeOptions", new JObject(
                        new JProperty("tfm", file.RuntimeOptions.Tfm),
                        new JProperty("framework", new JObject(
                            new JProperty("name", file.RuntimeOptions.Framework.Name),
                            new JProperty("version", file.RuntimeOptions.Framework.Version))),
                        new JProperty("additionalProbingPaths", new JArray(file.RuntimeOptions.AdditionalProbingPaths.AsEnumerable())))));

                var jsonString = json.ToString();

                return jsonString;
            }
            finally
            {
                stopwatch.Stop();
                buildClient.Logger.LogDiagnosticMessage($"Generating runtimeconfig.json took {stopwatch.ElapsedMilliseconds} ms.");
            }
        }
        #endregion

        private void PruneRuntimeAssemblies(DependencySet dependencySet, string runtimeDirectory)
        {
            foreach (var dependency in dependencySet.Dependencies)
            {
                // Removals are collected first, because removing from a Dictionary while
                // enumerating it throws; the set is only allocated when something is removed.
                HashSet<string> imagesToRemove = null;

                foreach (var runtimeDependency in dependency.RuntimeDependencies)
                {
                    var imageRelativePath = runtimeDependency.Key;
                    var assemblyVersion = runtimeDependency.Value.AssemblyVersion;

                    if (assemblyVersion == null)
                        continue;

                    var imageName = Path.GetFileName(imageRelativePath);
                    // Only the file name is kept, so a package image from any lib or runtimes
                    // folder is compared against the runtime directory's copy of that name.
                    var absoluteImagePath = Path.Combine(runtimeDirectory, imageName);

                    if (!File.Exists(absoluteImagePath))
                        continue;

                    // Reading the identity of a file that is not a managed assembly throws, and
                    // the exception reaches Generate, which reports failure.
                    var assemblyName = AssemblyName.GetAssemblyName(absoluteImagePath);

                    if (!(assemblyVersion < assemblyName.Version))
                        continue;

                    if (imagesToRemove == null)
                        imagesToRemove = new HashSet<string>();

                    imagesToRemove.Add(imageRelativePath);
                }

                if (imagesToRemove != null)
                {
                    foreach (var imageToRemove in imagesToRemove)
                        dependency.RuntimeDependencies.Remove(imageToRemove);
                }
            }
        }
    }
}
