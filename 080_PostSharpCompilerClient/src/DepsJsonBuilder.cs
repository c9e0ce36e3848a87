/*
 * Builds a .NET host deps.json and runtimeconfig.json pair from a NuGet project.assets.json file,
 * an optional host deps.json and any extra deps.json files. Generate is the only entry point that
 * does the whole job. It rebuilds an output only when that output is missing or older than the
 * assets file. The inputs are parsed by hand into the private model classes below, each turned
 * into a DependencySet, folded together by Merge and then written back out as JSON. Image versions
 * are read from package files on disk, and the fileAccessStopwatch field adds up the time spent on
 * those reads.
 */
using Microsoft.Build.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.Versioning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PostSharp.Compiler.Client
{
    internal class DepsJsonBuilder
    {
        private const int algorithmVersion = 1;

        /// <summary>
        /// One resolved dependency graph for a single framework. Generate builds one from each
        /// input and Merge folds them together. The optional Signature is carried into the
        /// runtimeTarget section of the written deps.json.
        /// </summary>
        private class DependencySet
        {
            public NuGetFramework Framework { get; }
            public string? Signature { get; }
            public List<TargetDependency> Dependencies { get; }

            public DependencySet(NuGetFramework framework, string? signature = null)
            {
                this.Framework = framework;
                this.Signature = signature;
                this.Dependencies = new List<TargetDependency>();
            }
        }

        private enum TargetDependencyKind
        {
            Package,
            Project
        }

        /// <summary>
        /// A package or project entry in a DependencySet. It holds the library metadata that
        /// becomes a deps.json "libraries" entry, and the runtime images and package references
        /// that become its "targets" entry.
        /// </summary>
        private class TargetDependency
        {
            public TargetDependencyKind Kind { get; }
            public string Name { get; }
            public NuGetVersion Version { get; }
            public string? Path { get; }
            public bool Serviceable { get; }
            public string? Sha512 { get; }
            public string? HashPath { get; }
            /// <summary>
            /// Keyed by the image path relative to the package root, such as
            /// "lib/netstandard2.0/X.dll". A second image with the same path makes Add throw.
            /// </summary>
            public Dictionary<string, ImageDependency> RuntimeDependencies { get; }
            /// <summary>
            /// Keyed by the referenced package id. Implicit platform packages and references whose
            /// version fails to parse are never added.
            /// </summary>
            public Dictionary<string, PackageDependency> PackageDependencies { get; }

            public TargetDependency(TargetDependencyKind kind, string name, NuGetVersion version, string? path, bool serviceable, string? sha512, string? hashPath)
            {
                this.Kind = kind;
                this.Name = name;
                this.Version = version;
                this.Path = path;
                this.Serviceable = serviceable;
                this.Sha512 = sha512;
                this.HashPath = hashPath;
                this.RuntimeDependencies = new Dictionary<string, ImageDependency>();
                this.PackageDependencies = new Dictionary<string, PackageDependency>();
            }
        }

        /// <summary>
        /// A name and exact version reference from one dependency to another. It is written as the
        /// "dependencies" map of a deps.json target entry.
        /// </summary>
        private class PackageDependency
        {
            public string Name { get; }
            public NuGetVersion Version { get; }

            public PackageDependency(string name, NuGetVersion version)
            {
                this.Name = name;
                this.Version = version;
            }
        }

        /// <summary>
        /// One file shipped by a dependency. A null RuntimeIdentifier puts it in the deps.json
        /// "runtime" section. A non-null one puts it under "runtimeTargets", as native when
        /// TargetFramework or AssemblyVersion is null and as runtime otherwise.
        /// </summary>
        private class ImageDependency
        {
            public string Path { get; }
            public Version? FileVersion { get; }
            public Version? AssemblyVersion { get; }
            public NuGetFramework? TargetFramework { get; }
            public string? RuntimeIdentifier { get; }

            public ImageDependency(string path, Version? fileVersion, Version? assemblyVersion, NuGetFramework? targetFramework, string? runtimeIdentifier)
            {
                this.Path = path;
                this.FileVersion = fileVersion;
                this.AssemblyVersion = assemblyVersion;
                this.TargetFramework = targetFramework;
                this.RuntimeIdentifier = runtimeIdentifier;
            }
        }

        /// <summary>
        /// In-memory form of the parts of project.assets.json that are read here: the format
        /// version, the per-framework "targets", the "libraries" and the "packageFolders".
        /// DeserializeAssetsJson fills it by hand.
        /// </summary>
        private class AssetsJsonFile
        {
            public int Version;
            /// <summary>
            /// Outer key is a framework name as written in the assets file, such as
            /// ".NETCoreApp,Version=v6.0". Inner key is a "Name/Version" library id.
            /// </summary>
            public Dictionary<string, Dictionary<string, AssetsJsonTargetDependency>> Targets = new Dictionary<string, Dictionary<string, AssetsJsonTargetDependency>>();
            public Dictionary<string, AssetsJsonLibrary> Libraries = new Dictionary<string, AssetsJsonLibrary>();
            /// <summary>
            /// Only the keys (folder paths) are used. DeserializeAssetsJson stores null for every
            /// value.
            /// </summary>
            public Dictionary<string, JObject> PackageFolders = new Dictionary<string, JObject>();
        }

        /// <summary>
        /// One library entry under a target framework in the assets file. Type is "package" or
        /// "project" for entries that get processed, and Runtime and RuntimeTargets are keyed by
        /// package-relative file paths.
        /// </summary>
        private class AssetsJsonTargetDependency
        {
            public string? Type;
            public string? Framework;
            public Dictionary<string, string> Dependencies = new Dictionary<string, string>();
            public Dictionary<string, JObject> Runtime = new Dictionary<string, JObject>();
            public Dictionary<string, AssetsJsonRuntimeTargetsLibrarySpec> RuntimeTargets = new Dictionary<string, AssetsJsonRuntimeTargetsLibrarySpec>();
        }

        private class AssetsJsonRuntimeTargetsLibrarySpec
        {
            public string? AssetType;
            public string? Rid;
        }

        /// <summary>
        /// Library-level metadata from the assets "libraries" section. Files is the package file
        /// list, which is searched for the "*.nupkg.sha512" hash file.
        /// </summary>
        private class AssetsJsonLibrary
        {
            public string? Sha512;
            public string? Type;
            public string? Path;
            public bool      HasTools;
            public string[] Files = null!;
        }

        /// <summary>
        /// Model for the written runtimeconfig.json. It holds only the tfm, one framework reference
        /// and the probing path list.
        /// </summary>
        private class RuntimeConfigJsonFile
        {
            public RuntimeConfigJsonRuntimeOptions RuntimeOptions = null!;
        }

        private class RuntimeConfigJsonRuntimeOptions
        {
            public string Tfm = null!;
            public RuntimeConfigJsonFramework Framework = null!;
            public string[] AdditionalProbingPaths = null!;
        }

        private class RuntimeConfigJsonFramework
        {
            public string Name = null!;
            public string Version = null!;
        }

        /// <summary>
        /// Model for both deps.json input and output. The same classes are used for files read by
        /// DeserializeDepsJson and for the file built by CreateDepsJsonFromDependencySet.
        /// </summary>
        private class DepsJsonFile
        {
            public DepsJsonRuntimeTarget RuntimeTarget = null!;
            public Dictionary<string, Dictionary<string, DepsJsonDependency>> Targets = new Dictionary<string, Dictionary<string, DepsJsonDependency>>();
            public Dictionary<string, DepsJsonLibrary> Libraries = new Dictionary<string, DepsJsonLibrary>();
        }

        private class DepsJsonRuntimeTarget
        {
            public string Name = null!;
            public string Signature = null!;
        }

        private class DepsJsonDependency
        {
            public Dictionary<string, string> Dependencies = null!;
            public Dictionary<string, DepsJsonRuntimeLibrarySpec> Runtime = null!;
            public Dictionary<string, DepsJsonRuntimeTargetsLibrarySpec> RuntimeTargets = null!;
        }

        private class DepsJsonRuntimeLibrarySpec
        {
            public string AssemblyVersion = null!;
            public string FileVersion = null!;
        }

        private class DepsJsonRuntimeTargetsLibrarySpec
        {
            public string Rid = null!;
            public string AssetType = null!;
            public string AssemblyVersion = null!;
            public string FileVersion = null!;
        }

        /// <summary>
        /// Tells Json.NET to serialize fields rather than properties. SerializeDepsJson builds its
        /// JSON by hand, so this only matters to reflection-based Json.NET serialization.
        /// </summary>
        [JsonObject(MemberSerialization = MemberSerialization.Fields)]
        private class DepsJsonLibrary
        {
            public string Type = null!;
            public bool Serviceable;
            public string Sha512 = null!;
            public string Path = null!;
            public string HashPath = null!;
        }

        /// <summary>
        /// Supplies every path and setting read here, such as the assets file, target framework,
        /// intermediate directory, probing paths, extra deps files and NoProjectAssetsFile, plus
        /// the logger.
        /// </summary>
        private BuildClient buildClient;

        /// <summary>
        /// The runtimeconfig.json path goes in the assets file's directory when an assets file is
        /// set, otherwise in IntermediateDirectory. The file name embeds the target framework's
        /// short folder name, so TargetFramework "net6.0" gives a name ending in
        /// ".net6.0.runtimeconfig.json".
        /// </summary>
        public string GetRuntimeConfigPath()
        {
            NuGetFramework? fw = NuGetFramework.Parse(this.buildClient.TargetFramework, DefaultFrameworkNameProvider.Instance);
            if (this.buildClient.ProjectAssetsFile != null)
            {
                return Path.Combine(Path.GetDirectoryName(this.buildClient.ProjectAssetsFile)!, $"postsharp.{fw?.GetShortFolderName()}.runtimeconfig.json");
            }

            return Path.Combine(this.buildClient.IntermediateDirectory, $"postsharp.{fw?.GetShortFolderName()}.runtimeconfig.json");
        }

        /// <summary>
        /// Chooses the directory the same way as GetRuntimeConfigPath, with a ".deps.json" suffix.
        /// The two outputs always end up side by side.
        /// </summary>
        public string GetDepsJsonPath()
        {
            NuGetFramework? fw = NuGetFramework.Parse(this.buildClient.TargetFramework, DefaultFrameworkNameProvider.Instance);
            if (this.buildClient.ProjectAssetsFile != null)
            {
                return Path.Combine(Path.GetDirectoryName(this.buildClient.ProjectAssetsFile)!, $"postsharp.{fw?.GetShortFolderName()}.deps.json");
            }

            return Path.Combine(this.buildClient.IntermediateDirectory, $"postsharp.{fw?.GetShortFolderName()}.deps.json");
        }

        public DepsJsonBuilder(BuildClient buildClient)
        {
            this.buildClient = buildClient;
        }

        /// <summary>
        /// Shared across all Generate calls on this instance. GetFileVersion and GetAssemblyVersion
        /// start and stop it around each read, so it adds up total image-read time rather than
        /// timing one call.
        /// </summary>
        private Stopwatch fileAccessStopwatch = new Stopwatch();

        /// <summary>
        /// Returns (success, dependenciesAvailable). It gives (false, false) on error, (true,
        /// false) when no assets file is allowed and only a fallback runtimeconfig was written, and
        /// (true, true) when both outputs exist and are current. Any exception is logged and turned
        /// into (false, false), so callers see no throw.
        /// </summary>
        public (bool success, bool dependenciesAvailable) Generate(string? hostDepsFilePath, string runtimeDirectory, NuGetFramework runtimeFramework, NuGetFramework targetFramework, string? compilerPackageFallbackDirectory)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();

                buildClient.Logger.LogDiagnosticMessage("Generating *.deps.json and *.runtimeconfig.json.");
                buildClient.Logger.LogDiagnosticMessage("Input project.assets.json path: " + this.buildClient.ProjectAssetsFile);
                buildClient.Logger.LogDiagnosticMessage("Input host deps.json path: " + hostDepsFilePath);
                buildClient.Logger.LogDiagnosticMessage("Input additional deps.json paths: " + this.buildClient.AdditionalDepsFiles);
                buildClient.Logger.LogDiagnosticMessage("Input additional probe paths: " + this.buildClient.AdditionalProbingPaths);

                string cachedRuntimeConfigJsonPath = GetRuntimeConfigPath();
                string cachedDepsJsonPath =  GetDepsJsonPath();

                buildClient.Logger.LogDiagnosticMessage("Output deps.json path: " + cachedDepsJsonPath);
                buildClient.Logger.LogDiagnosticMessage("Output runtimeconfig.json path: " + cachedRuntimeConfigJsonPath);
                buildClient.Logger.LogDiagnosticMessage("Using runtime framework " + runtimeFramework.DotNetFrameworkName + ".");

                string[]? additionalProbePaths = null;

                // Writes a runtimeconfig.json without an assets file, from probing paths and the
                // fallback directory only. It captures additionalProbePaths, so it must run after
                // that variable is filled below. Nothing is written when
                // CreateRuntimeConfigJsonFromAssetsJson returns null.
                void WriteFallbackRuntimeConfig()
                {
                    RuntimeConfigJsonFile? outputRuntimeJson = this.CreateRuntimeConfigJsonFromAssetsJson(null, compilerPackageFallbackDirectory, additionalProbePaths, runtimeFramework);
                    if (outputRuntimeJson != null)
                    {
                        File.WriteAllText(cachedRuntimeConfigJsonPath, this.SerializeRuntimeConfigJson(outputRuntimeJson));
                    }
                }

                // The split keeps empty entries, so "a;;b" gives three paths, one of them empty.
                // These probing paths end up in runtimeconfig.json as they are.
                if (!string.IsNullOrWhiteSpace(this.buildClient.AdditionalProbingPaths))
                {
                    additionalProbePaths = this.buildClient.AdditionalProbingPaths.Split(';');
                }

                // A missing or unset assets file is an error unless NoProjectAssetsFile allows it.
                // In that case only the fallback runtimeconfig is written and the deps.json step
                // is skipped entirely.
                if (this.buildClient.ProjectAssetsFile == null || !File.Exists(this.buildClient.ProjectAssetsFile))
                {
                    if (!buildClient.NoProjectAssetsFile)
                    {
                        this.buildClient.Logger.LogError("Project assets file is missing or not set.");
                        return (false, false);
                    }

                    WriteFallbackRuntimeConfig();

                    return (true, false);
                }

                this.buildClient.Logger.LogDiagnosticMessage("Using target framework " + targetFramework.DotNetFrameworkName + ".");

                // Staleness is judged by last-write time only. An output is rebuilt when it is
                // missing or older than project.assets.json, so touching the assets file forces
                // both outputs to be rebuilt.
                bool regenerateRuntimeConfigJson = !File.Exists(cachedRuntimeConfigJsonPath) || File.GetLastWriteTimeUtc(cachedRuntimeConfigJsonPath) < File.GetLastWriteTimeUtc(this.buildClient.ProjectAssetsFile);
                bool regenerateDepsJson = !File.Exists(cachedDepsJsonPath) || File.GetLastWriteTimeUtc(cachedDepsJsonPath) < File.GetLastWriteTimeUtc(this.buildClient.ProjectAssetsFile);

                // Returns before the assets file is even parsed, which is the cheap path for
                // repeated builds.
                if (!regenerateDepsJson && !regenerateRuntimeConfigJson)
                {
                    buildClient.Logger.LogDiagnosticMessage("Both *.deps.json and *.runtimeconfig.json are up to date.");
                    return (true, true);
                }

                // DeserializeAssetsJson returns null instead of throwing on bad JSON or a missing
                // "version". That case falls into the error branch below.
                AssetsJsonFile? assetsFile = this.DeserializeAssetsJson(File.ReadAllText(this.buildClient.ProjectAssetsFile));

                // Only assets format version 3 is accepted. For example, a file with "version": 2
                // is rejected and the log shows that number.
                if (assetsFile == null || assetsFile.Version != 3)
                {
                    this.buildClient.Logger.LogError($"Unable to deserialize project assets file (file version if exists: {assetsFile?.Version}).");
                    return (false, false);
                }

                if (assetsFile.Targets == null || assetsFile.Targets.Count == 0)
                {
                    this.buildClient.Logger.LogError("Project assets file contains no target frameworks.");
                    return (false, false);
                }

                if (regenerateRuntimeConfigJson)
                {
                    this.buildClient.Logger.LogDiagnosticMessage("*.runtimeconfig.json is not present or up-to-date, will generate it.");

                    // Probing paths come from the additional probe paths, then the assets package
                    // folders, then the fallback directory.
                    RuntimeConfigJsonFile? outputRuntimeJson = this.CreateRuntimeConfigJsonFromAssetsJson(assetsFile, compilerPackageFallbackDirectory, additionalProbePaths, runtimeFramework);
                    File.WriteAllText(cachedRuntimeConfigJsonPath, this.SerializeRuntimeConfigJson(outputRuntimeJson));
                }

                if (regenerateDepsJson)
                {
                    this.buildClient.Logger.LogDiagnosticMessage("*.deps.json is not present or up-to-date, will generate it.");

                    // Order matters, because each Merge treats the running result as primary. The
                    // host deps.json comes first, then the assets file graph, then each extra deps
                    // file in the order listed.
                    List<DependencySet> dependenciesToMerge = new List<DependencySet>();

                    // A missing host path or an unreadable host file is silently left out. Only a
                    // file that parses adds a set.
                    if (hostDepsFilePath != null && File.Exists(hostDepsFilePath))
                    {
                        string fileContent = File.ReadAllText(hostDepsFilePath);
                        DepsJsonFile? depsFile = this.DeserializeDepsJson(fileContent);
                        if (depsFile != null)
                        {
                            DependencySet? hostSet = this.GetDependenciesFromDepsJson(depsFile, targetFramework);
                            if (hostSet != null)
                            {
                                dependenciesToMerge.Add(hostSet);
                            }
                        }
                    }

                    // Returns null when the assets file has no package folders, and then only the
                    // deps.json inputs are merged.
                    DependencySet? targetFrameworkSet = GetDependenciesFromTargetFramework(assetsFile, targetFramework);
                    if (targetFrameworkSet != null)
                    {
                        dependenciesToMerge.Add(targetFrameworkSet);
                    }

                    // Blank entries and paths that do not exist are skipped. An extra file that
                    // fails to parse is also skipped, since DeserializeDepsJson then returns null.
                    if (this.buildClient.AdditionalDepsFiles != null)
                    {
                        string[] additionalDepsFiles = this.buildClient.AdditionalDepsFiles.Split(';');
                        for (int i = 0; i < additionalDepsFiles.Length; i++)
                        {
                            if (!string.IsNullOrWhiteSpace(additionalDepsFiles[i]) && File.Exists(additionalDepsFiles[i]))
                            {
                                string fileContent = File.ReadAllText(additionalDepsFiles[i]);
                                DepsJsonFile? depsFile = this.DeserializeDepsJson(fileContent);
                                if (depsFile != null)
                                {
                                    DependencySet? additionalSet = this.GetDependenciesFromDepsJson(depsFile, targetFramework);
                                    // GetDependenciesFromDepsJson either returns a set or throws,
                                    // for example when its framework has no "targets" entry, so
                                    // the null-forgiving add holds. A throw here is caught below
                                    // and fails the whole call.
                                    dependenciesToMerge.Add(additionalSet!);
                                }
                            }
                        }
                    }

                    // A left fold. For inputs A, B and C the result is Merge(Merge(A, B), C). If
                    // no input produced a set the list is empty, indexing it throws, and the catch
                    // turns that into (false, false).
                    DependencySet resultDependencySet = dependenciesToMerge[0];
                    for (int i = 1; i < dependenciesToMerge.Count; i++)
                    {
                        resultDependencySet = this.Merge(resultDependencySet, dependenciesToMerge[i]);
                    }

                    // The written runtime target always uses runtimeFramework, whatever framework
                    // the merged inputs carried.
                    DepsJsonFile result = this.CreateDepsJsonFromDependencySet(resultDependencySet, runtimeFramework);
                    File.WriteAllText(cachedDepsJsonPath, this.SerializeDepsJson(result));
                }

                return (true, true);
            }
            catch (Exception e)
            {
                this.buildClient.Logger.LogError($"Exception while generating deps.json: {e}");
                return (false, false);
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions. It logs the
                // total time and the image-read time added up in fileAccessStopwatch.
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"File access took in total {this.fileAccessStopwatch.ElapsedMilliseconds} ms.");
                this.buildClient.Logger.LogMessage($"Generating of deps.json finished after {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Probes each folder in order and returns the first existing
        /// &lt;folder&gt;/&lt;name&gt;/&lt;normalized version&gt;/&lt;relativePath&gt;, or null
        /// when none exists. For example, version 1.0 normalizes to "1.0.0" in the folder name, and
        /// the package name is used with its casing unchanged.
        /// </summary>
        private string? GetPackageAssemblyPath(string[] packageFolders, string packageName, NuGetVersion packageVersion, string relativePath)
        {
            string? result = null;
            foreach (string packageFolder in packageFolders)
            {
                string filePath = Path.Combine(packageFolder, packageName, packageVersion.ToNormalizedString(), relativePath);
                if (File.Exists(filePath))
                {
                    result = filePath;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Prefix tests on the id. Ids starting with "runtime." and platform, host and
        /// shared-framework packages count as implicit and are left out of the generated graph. A
        /// prefix match also catches longer names, so "Microsoft.NETCore.App.Ref/6.0.0" and any
        /// "runtime.&lt;rid&gt;.&lt;package&gt;" id are implicit too.
        /// </summary>
        private bool IsDependencyImplicit(string dependencyName)
        {
            if (dependencyName.StartsWith("runtime."))
            {
                return true;
            }

            if (dependencyName.StartsWith("NETStandard.Library"))
            {
                return true;
            }

            if (dependencyName.StartsWith("Microsoft.NETCore.App"))
            {
                return true;
            }

            if (dependencyName.StartsWith("Microsoft.NETCore.Platforms"))
            {
                return true;
            }

            if (dependencyName.StartsWith("Microsoft.NETCore.DotNetAppHost"))
            {
                return true;
            }

            if (dependencyName.StartsWith("Microsoft.NETCore.DotNetHostPolicy"))
            {
                return true;
            }

            if (dependencyName.StartsWith("Microsoft.NETCore.DotNetHostResolver"))
            {
                return true;
            }

            if (dependencyName.StartsWith("Microsoft.WindowsDesktop.App"))
            {
                return true;
            }

            if (dependencyName.StartsWith("Microsoft.AspNetCore.App"))
            {
                return true;
            }

            if (dependencyName.StartsWith("Microsoft.AspNetCore.All"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the graph for one framework from project.assets.json. Package images are located
        /// on disk under the package folders so their assembly and file versions can be read.
        /// Returns null when the assets file lists no package folders. It throws, and so fails
        /// Generate, when the framework has no "targets" entry or a non-implicit entry has no
        /// matching library.
        /// </summary>
        private DependencySet? GetDependenciesFromTargetFramework(AssetsJsonFile assetsFile, NuGetFramework targetFramework)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();

                this.buildClient.Logger.LogDiagnosticMessage($"Getting dependencies from project assets file for {targetFramework}.");

                string[]? packageFolders = assetsFile.PackageFolders?.Keys.ToArray();

                if (packageFolders == null || packageFolders.Length == 0)
                {
                    this.buildClient.Logger.LogDiagnosticWarning("Assets file contains no package folders.");
                    return null;
                }

                // Extra probing paths are appended after the assets package folders, so an image
                // found in both places resolves to the assets folder copy.
                if (this.buildClient.AdditionalProbingPaths != null)
                {
                    var additionalProbingPaths = this.buildClient.AdditionalProbingPaths.Split(';');
                    packageFolders = packageFolders.Concat(additionalProbingPaths).ToArray();
                }

                var result = new DependencySet(targetFramework);
                // Keyed by the long framework name, for example ".NETCoreApp,Version=v6.0". A
                // targetFramework with no matching key throws KeyNotFoundException.
                foreach (KeyValuePair<string, AssetsJsonTargetDependency> dependency in assetsFile.Targets![targetFramework.DotNetFrameworkName])
                {
                    this.buildClient.Logger.LogDiagnosticMessage("Processing dependency \"" + dependency.Key + "\".");

                    // Assets ids have the form "Name/Version", for example
                    // "Newtonsoft.Json/13.0.1". A version that fails to parse leaves
                    // dependencyVersion null without stopping processing.
                    var dependencyNameAndVersion = dependency.Key.Split('/');
                    string dependencyName;
                    NuGetVersion dependencyVersion;
                    dependencyName = dependencyNameAndVersion[0];
                    NuGetVersion.TryParse(dependencyNameAndVersion[1], out dependencyVersion);

                    TargetDependency? targetDependency = null;

                    // The check uses the full "Name/Version" key. That works because every
                    // implicit rule is a prefix of the name.
                    if (this.IsDependencyImplicit(dependency.Key))
                    {
                        this.buildClient.Logger.LogDiagnosticMessage("Skipping implicit dependency.");
                    }
                    else
                    {
                        // Indexed rather than looked up with TryGetValue, so a target entry whose
                        // id is absent from "libraries" throws.
                        AssetsJsonLibrary assetsLibrary = assetsFile.Libraries![dependency.Key];
                        // Project references carry no path, hash or serviceable flag and get no
                        // runtime images from this method. They keep only their package
                        // references.
                        if (dependency.Value.Type == "project")
                        {
                            this.buildClient.Logger.LogDiagnosticMessage("This is project dependency.");
                            targetDependency = new TargetDependency(TargetDependencyKind.Project, dependencyName, dependencyVersion, null, false, null, null);

                            // project can have Framework
                            if (!string.IsNullOrWhiteSpace(dependency.Value.Framework))
                            {
                                NuGetFramework.ParseFrameworkName(dependency.Value.Framework, DefaultFrameworkNameProvider.Instance);
                            }
                        }
                        else if (dependency.Value.Type == "package")
                        {
                            this.buildClient.Logger.LogDiagnosticMessage("This is package dependency.");
                            // The hash path is the first listed file ending with "nupkg.sha512",
                            // or null when there is none. Package entries are always marked
                            // serviceable.
                            var hashPath = assetsLibrary.Files.FirstOrDefault(x => x.EndsWith("nupkg.sha512"));
                            targetDependency = new TargetDependency(TargetDependencyKind.Package, dependencyName, dependencyVersion, assetsLibrary.Path, true, assetsLibrary.Sha512, hashPath);

                            if (dependency.Value.Runtime != null)
                            {
                                foreach (KeyValuePair<string, JObject> runtimeImage in dependency.Value.Runtime)
                                {
                                    this.buildClient.Logger.LogDiagnosticMessage("Processing lib image " + runtimeImage.Key + ".");
                                    string[] runtimeImageParts = runtimeImage.Key.Split('/');
                                    if (runtimeImageParts.Length != 3 || runtimeImageParts[0] != "lib")
                                    {
                                        this.buildClient.Logger.LogDiagnosticWarning($"Encountered invalid dependency path: {dependencyName} {dependencyVersion} {runtimeImage.Key}");
                                        continue;
                                    }

                                    // "_._" is the NuGet placeholder for an empty framework
                                    // folder. There is no file to add.
                                    if (runtimeImageParts[2] == "_._")
                                    {
                                        continue;
                                    }

                                    if (!TryParseImageFramework(runtimeImage.Key, runtimeImageParts[1], out NuGetFramework? imageFramework, ref dependencyName, ref dependencyVersion))
                                    {
                                        continue;
                                    }

                                    // Skips images that are not found under any package folder.
                                    // Only files that exist on disk get versions and an entry.
                                    if (!TryLocateImage(runtimeImage.Key, out var imageAbsolutePath, ref packageFolders, ref dependencyName, ref dependencyVersion))
                                    {
                                        continue;
                                    }

                                    // A "lib" image gets no runtime identifier, so
                                    // CreateDepsJsonFromDependencySet writes it under "runtime".
                                    Version? imageAssemblyVersion = GetAssemblyVersion(imageAbsolutePath!);
                                    Version? imageFileVersion = GetFileVersion(imageAbsolutePath!);
                                    targetDependency.RuntimeDependencies.Add(runtimeImage.Key, new ImageDependency(runtimeImage.Key, imageFileVersion, imageAssemblyVersion, imageFramework, null));
                                }
                            }

                            if (dependency.Value.RuntimeTargets != null)
                            {
                                foreach (KeyValuePair<string, AssetsJsonRuntimeTargetsLibrarySpec> runtimeTargetImage in dependency.Value.RuntimeTargets)
                                {
                                    this.buildClient.Logger.LogDiagnosticMessage("Processing runtime image " + runtimeTargetImage.Key + ".");
                                    // Only "runtime" and "native" asset types are handled. Any
                                    // other assetType entry is ignored without a log message.
                                    if (runtimeTargetImage.Value.AssetType == "runtime")
                                    {
                                        string[] runtimeTargetImageKeys = runtimeTargetImage.Key.Split('/');
                                        if (runtimeTargetImageKeys.Length != 5 || runtimeTargetImageKeys[0] != "runtimes" || runtimeTargetImageKeys[2] != "lib")
                                        {
                                            this.buildClient.Logger.LogDiagnosticWarning("Invalid dependency path: " + runtimeTargetImage.Key);
                                            continue;
                                        }

                                        if (runtimeTargetImageKeys[4] == "_._")
                                        {
                                            this.buildClient.Logger.LogDiagnosticMessage("This is a placeholder, skip.");
                                            continue;
                                        }

                                        NuGetFramework? imageFramework;
                                        if (!TryParseImageFramework(runtimeTargetImage.Key, runtimeTargetImageKeys[3], out imageFramework, ref dependencyName, ref dependencyVersion))
                                        {
                                            continue;
                                        }

                                        if (!TryLocateImage(runtimeTargetImage.Key, out var imageAbsolutePath, ref packageFolders, ref dependencyName, ref dependencyVersion))
                                        {
                                            continue;
                                        }

                                        string runtimeIdentifier = runtimeTargetImageKeys[1];
                                        Version? imageAssemblyVersion = GetAssemblyVersion(imageAbsolutePath!);
                                        Version? imageFileVersion = GetFileVersion(imageAbsolutePath!);
                                        targetDependency.RuntimeDependencies.Add(runtimeTargetImage.Key, new ImageDependency(runtimeTargetImage.Key, imageFileVersion, imageAssemblyVersion, imageFramework, runtimeIdentifier));
                                    }
                                    else if (runtimeTargetImage.Value.AssetType == "native")
                                    {
                                        string[] runtimeTargetImageParts = runtimeTargetImage.Key.Split('/');
                                        if (runtimeTargetImageParts.Length is not (4 or 5) || runtimeTargetImageParts[0] != "runtimes" || runtimeTargetImageParts[2] != "native")
                                        {
                                            this.buildClient.Logger.LogDiagnosticWarning("Invalid dependency path: " + runtimeTargetImage.Key);
                                            continue;
                                        }

                                        // The last segment is the file name, for example "x.so" in
                                        // "runtimes/linux-x64/native/x.so".
                                        var imageName = runtimeTargetImageParts.Length is 4 ? runtimeTargetImageParts[3] : runtimeTargetImageParts[4];
                                        if (imageName == "_._")
                                        {
                                            this.buildClient.Logger.LogDiagnosticMessage("This is a placeholder, skip.");
                                            continue;
                                        }

                                        // Stays null for the four-segment form. A null framework
                                        // is one of the things that makes the writer label this
                                        // image "native".
                                        NuGetFramework? imageFramework = null;
                                        if (runtimeTargetImageParts.Length == 5 && !TryParseImageFramework(runtimeTargetImage.Key, runtimeTargetImageParts[3], out imageFramework, ref dependencyName, ref dependencyVersion))
                                        {
                                            continue;
                                        }

                                        if (!TryLocateImage(runtimeTargetImage.Key, out var imageAbsolutePath, ref packageFolders, ref dependencyName, ref dependencyVersion))
                                        {
                                            continue;
                                        }

                                        string runtimeIdentifier = runtimeTargetImageParts[1];
                                        // Native images get a file version only. The null assembly
                                        // version keeps them in the native branch when written.
                                        Version? imageFileVersion = GetFileVersion(imageAbsolutePath!);
                                        targetDependency.RuntimeDependencies.Add(runtimeTargetImage.Key, new ImageDependency(runtimeTargetImage.Key, imageFileVersion, null, imageFramework, runtimeIdentifier));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Library types other than "project" and "package" are dropped. The
                            // skip also leaves out their package references.
                            continue;
                        }

                        // Only non-implicit references with a parseable version are kept. A value
                        // that NuGetVersion.TryParse rejects is skipped.
                        if (dependency.Value.Dependencies != null)
                        {
                            foreach (KeyValuePair<string, string> packageDependency in dependency.Value.Dependencies!)
                            {
                                if (!IsDependencyImplicit(packageDependency.Key))
                                {
                                    NuGetVersion.TryParse(packageDependency.Value, out var packageDependencyVersion);
                                    if (packageDependencyVersion == null)
                                    {
                                        continue;
                                    }

                                    targetDependency!.PackageDependencies.Add(packageDependency.Key, new PackageDependency(packageDependency.Key, packageDependencyVersion));
                                }
                            }
                        }

                        // Projects and packages reach this line even when every image was skipped,
                        // so a library can appear with empty runtime maps.
                        result.Dependencies.Add(targetDependency!);
                    }
                }

                return result;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Creating dependency set from target framework took {sw.ElapsedMilliseconds} ms.");
            }

            Version? GetFileVersion(string imageAbsolutePath)
            {
                fileAccessStopwatch.Start();
                string? imageFileVersionString = FileVersionInfo.GetVersionInfo(imageAbsolutePath).FileVersion;
                Version imageFileVersion;
                if (imageFileVersionString != null)
                {
                    Version.TryParse(imageFileVersionString.Split(' ')[0], out imageFileVersion);
                }
                else
                {
                    imageFileVersion = new Version(0, 0, 0, 0);
                }

                fileAccessStopwatch.Stop();
                return imageFileVersion;
            }

            // GetAssemblyName loads only the assembly's metadata name. It throws for files that
            // are not managed assemblies, which is why native images never call it.
            Version? GetAssemblyVersion(string imageAbsolutePath)
            {
                fileAccessStopwatch.Start();
                var imageAssemblyVersion = AssemblyName.GetAssemblyName(imageAbsolutePath)?.Version;
                fileAccessStopwatch.Stop();
                return imageAssemblyVersion;
            }
        }

        /// <summary>
        /// Converts a parsed deps.json into a DependencySet for the framework named in its
        /// runtimeTarget. Entries with a missing library record, an unknown type, a malformed id or
        /// a bad version are logged and skipped. Images get versions from the file itself, not from
        /// disk.
        /// </summary>
        private DependencySet? GetDependenciesFromDepsJson(DepsJsonFile depsFile, NuGetFramework runtimeFramework)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();

                NuGetFramework? targetFx = null;
                // A runtimeTarget name that fails to parse, or is absent, falls back to the
                // framework passed in. Generate passes its targetFramework.
                if (depsFile.RuntimeTarget.Name != null)
                {
                    targetFx = NuGetFramework.ParseFrameworkName(depsFile.RuntimeTarget.Name, DefaultFrameworkNameProvider.Instance);
                }

                if (targetFx == null)
                {
                    targetFx = runtimeFramework;
                }

                DependencySet result = new DependencySet(targetFx, depsFile.RuntimeTarget.Signature);
                // Throws KeyNotFoundException when "targets" has no section under that framework's
                // long name. The exception reaches Generate's catch.
                foreach (KeyValuePair<string, DepsJsonDependency> targetDependency in depsFile.Targets[targetFx.DotNetFrameworkName])
                {
                    if (!depsFile.Libraries.TryGetValue(targetDependency.Key, out DepsJsonLibrary? depsLibrary))
                    {
                        this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json is missing in library section and will be skipped.");
                        continue;
                    }

                    TargetDependencyKind kind;
                    // Only "package" and "project" libraries are kept. Other library types are
                    // skipped together with all their images and references.
                    switch (depsLibrary.Type)
                    {
                        case "package":
                            kind = TargetDependencyKind.Package;
                            break;
                        case "project":
                            kind = TargetDependencyKind.Project;
                            break;
                        default:
                            continue;
                    }

                    // Ids must be exactly "Name/Version". "A/B/C" or an id with no slash is
                    // skipped.
                    string[] dependencyIdParts = targetDependency.Key.Split('/');
                    if (dependencyIdParts.Length != 2)
                    {
                        this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid id and will be skipped.");
                        continue;
                    }

                    string name = dependencyIdParts[0];
                    if (!NuGetVersion.TryParse(dependencyIdParts[1], out NuGetVersion? version))
                    {
                        this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid version and will be skipped.");
                        continue;
                    }

                    // Serviceable, hash and path come straight from the deps.json library record,
                    // unlike the assets path, which always sets serviceable for packages.
                    var target = new TargetDependency(kind, name, version, depsLibrary.Path, depsLibrary.Serviceable, depsLibrary.Sha512, depsLibrary.HashPath);
                    result.Dependencies.Add(target);

                    foreach (var packageDependency in targetDependency.Value.Dependencies)
                    {
                        if (!NuGetVersion.TryParse(packageDependency.Value, out var packageDependencyVersion))
                        {
                            this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid package dependency \"" + packageDependency.Key + "\" version \"" + packageDependency.Value + "\" and will be skipped.");
                            continue;
                        }

                        target.PackageDependencies.Add(packageDependency.Key, new PackageDependency(packageDependency.Key, packageDependencyVersion!));
                    }

                    // Placeholder "_._" entries are skipped. For projects an unparseable file or
                    // assembly version is tolerated and stored as null. For packages it drops that
                    // image.
                    foreach (KeyValuePair<string, DepsJsonRuntimeLibrarySpec> item in targetDependency.Value.Runtime)
                    {
                        if (item.Key.EndsWith("_._"))
                        {
                            continue;
                        }

                        if (!Version.TryParse(item.Value.FileVersion, out Version? fileVersion) && kind != TargetDependencyKind.Project)
                        {
                            this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid \"" + item.Key + "\" file version \"" + item.Value.FileVersion + "\" and will be skipped.");
                            continue;
                        }

                        if (!Version.TryParse(item.Value.AssemblyVersion, out Version? assemblyVersion) && kind != TargetDependencyKind.Project)
                        {
                            this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid \"" + item.Key + "\" file version \"" + item.Value.AssemblyVersion + "\" and will be skipped.");
                            continue;
                        }

                        ImageDependency dependency = new ImageDependency(item.Key, fileVersion, assemblyVersion, null, null);
                        target.RuntimeDependencies.Add(item.Key, dependency);
                    }

                    // RID-specific images need a valid file version. An empty assembly version is
                    // allowed, since native files have none, but a non-empty one must parse.
                    foreach (KeyValuePair<string, DepsJsonRuntimeTargetsLibrarySpec> item in targetDependency.Value.RuntimeTargets)
                    {
                        if (item.Key.EndsWith("_._"))
                        {
                            continue;
                        }

                        if (!Version.TryParse(item.Value.FileVersion, out Version? fileVersion))
                        {
                            this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid \"" + item.Key + "\" file version \"" + item.Value.FileVersion + "\" and will be skipped.");
                            continue;
                        }

                        Version? assemblyVersion = null;
                        if (!string.IsNullOrEmpty(item.Value.AssemblyVersion) && !Version.TryParse(item.Value.AssemblyVersion, out assemblyVersion))
                        {
                            this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid \"" + item.Key + "\" file version \"" + item.Value.AssemblyVersion + "\" and will be skipped.");
                            continue;
                        }

                        string? tfmString = null;
                        string[] pathParts = item.Key.Split('/');
                        // Picks the framework folder out of the path by asset type and segment
                        // count. For example, "runtimes/win/lib/net6.0/X.dll" as runtime gives
                        // "net6.0". A four-segment native path takes segment 2, and any other
                        // shape is logged and skipped.
                        switch (item.Value.AssetType)
                        {
                            case "runtime" when pathParts.Length == 5:
                                tfmString = pathParts[3];
                                break;
                            case "native" when pathParts.Length == 4:
                                tfmString = pathParts[2];
                                break;
                            case "native" when pathParts.Length == 5:
                                tfmString = pathParts[3];
                                break;
                            default:
                                this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid path \"" + item.Key + "\".");
                                continue;
                        }

                        NuGetFramework? dependencyFramework = NuGetFramework.ParseFolder(tfmString!);
                        if (dependencyFramework == null)
                        {
                            this.buildClient.Logger.LogDiagnosticWarning("Dependency \"" + targetDependency.Key + "\" in deps.json has invalid \"" + item.Key + "\" tfm \"" + tfmString + "\".");
                            continue;
                        }

                        // Keeps the RID from the file, so the writer puts this image back under
                        // "runtimeTargets".
                        ImageDependency dependency = new ImageDependency(item.Key, fileVersion, assemblyVersion, dependencyFramework, item.Value.Rid);
                        target.RuntimeDependencies.Add(item.Key, dependency);
                    }
                }

                return result;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Creating dependency set from deps.json took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Starts an empty set for runtimeFramework and selects the assets target whose framework
        /// NuGet's compatibility rules rank nearest to runtimeFramework.
        /// </summary>
        private static DependencySet GetDependenciesFromPackageList(AssetsJsonFile assetsFile, NuGetFramework runtimeFramework)
        {
            DependencySet result = new DependencySet(runtimeFramework);
            NuGetFramework targetFx = NuGetFrameworkUtility.GetNearest(assetsFile.Targets.Keys
                                                                       .Select(x => NuGetFramework.ParseFrameworkName(x, DefaultFrameworkNameProvider.Instance))
                                                                       .Where(x => x != null)!,
                                                                       runtimeFramework,
                                                                       x => x);

            foreach (KeyValuePair<string, AssetsJsonLibrary> library in assetsFile.Libraries)
            {
                assetsFile.Targets[targetFx.DotNetFrameworkName].TryGetValue(library.Key, out var target);
            }

            return result;
        }

        /// <summary>
        /// Unions two sets by dependency name. Names found only in secondary are added, and for
        /// names in both the higher version wins, with ties going to primary. For example, primary
        /// Foo 1.0 and secondary Foo 2.0 give secondary's Foo 2.0 entry. Primary keeps its
        /// framework, and primary's signature is used unless it is null.
        /// </summary>
        private DependencySet Merge(DependencySet primarySet, DependencySet secondarySet)
        {
            DependencySet result = new DependencySet(primarySet.Framework, primarySet.Signature ?? secondarySet.Signature);

            // ToDictionary throws on duplicate names, so each input set must list a given
            // dependency name only once.
            Dictionary<string, TargetDependency> primaryDependencies = primarySet.Dependencies.ToDictionary(x => x.Name, x => x);
            Dictionary<string, TargetDependency> secondaryDependencies = secondarySet.Dependencies.ToDictionary(x => x.Name, x => x);

            var secondaryDependenciesToRemove = new HashSet<string>();

            // Marks the secondary names that should win: those missing from primary and those with
            // a strictly higher version than primary's.
            foreach (TargetDependency secondaryDependency in secondaryDependencies.Values)
            {
                if (!primaryDependencies.TryGetValue(secondaryDependency.Name, out TargetDependency? primaryDependency))
                {
                    secondaryDependenciesToRemove.Add(secondaryDependency.Name);
                }
                else
                {
                    if (primaryDependency.Version < secondaryDependency.Version)
                    {
                        secondaryDependenciesToRemove.Add(secondaryDependency.Name);
                    }
                }
            }

            // Primary entries come first in the result order, minus those whose name secondary
            // wins.
            foreach (var primaryDependency in primaryDependencies.Values)
            {
                if (secondaryDependenciesToRemove.Contains(primaryDependency.Name))
                {
                    continue;
                }

                result.Dependencies.Add(primaryDependency);
            }

            // Appends the winning secondary entries after the kept primary entries.
            foreach (var secondaryDependency in secondaryDependencies.Values)
            {
                if (secondaryDependenciesToRemove.Contains(secondaryDependency.Name))
                {
                    result.Dependencies.Add(secondaryDependency);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the deps.json model with one target keyed by runtimeFramework's long name. Every
        /// dependency gets one "targets" entry and one "libraries" entry under the same id. Two
        /// dependencies that format to the same id make Add throw.
        /// </summary>
        private DepsJsonFile CreateDepsJsonFromDependencySet(DependencySet dependencySet, NuGetFramework runtimeFramework)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();

                // A null signature is written as an empty string.
                DepsJsonFile result = new DepsJsonFile
                {
                    RuntimeTarget = new DepsJsonRuntimeTarget
                    {
                        Name = runtimeFramework.DotNetFrameworkName,
                        Signature = dependencySet.Signature ?? ""
                    },
                    Targets = new Dictionary<string, Dictionary<string, DepsJsonDependency>>()
                };

                Dictionary<string, DepsJsonDependency> resultTarget = new Dictionary<string, DepsJsonDependency>();
                result.Targets.Add(runtimeFramework.DotNetFrameworkName, resultTarget);

                foreach (TargetDependency dependency in dependencySet.Dependencies)
                {
                    DepsJsonDependency targetFrameworkDependency = new DepsJsonDependency();
                    // Package reference versions are written in normalized form, for example 1.0
                    // as "1.0.0".
                    targetFrameworkDependency.Dependencies = dependency.PackageDependencies.Values.ToDictionary(x => x.Name, x => x.Version.ToNormalizedString());
                    targetFrameworkDependency.Runtime = new Dictionary<string, DepsJsonRuntimeLibrarySpec>();
                    targetFrameworkDependency.RuntimeTargets = new Dictionary<string, DepsJsonRuntimeTargetsLibrarySpec>();
                    foreach (ImageDependency runtimeDependency in dependency.RuntimeDependencies.Values)
                    {
                        // Images without a RID go to "runtime". RID images go to "runtimeTargets"
                        // as native when they lack a framework or assembly version, and as runtime
                        // otherwise. This matches how the two readers set those fields.
                        if (runtimeDependency.RuntimeIdentifier == null)
                        {
                            targetFrameworkDependency.Runtime.Add(runtimeDependency.Path, new DepsJsonRuntimeLibrarySpec
                            {
                                FileVersion = runtimeDependency.FileVersion?.ToString(),
                                AssemblyVersion = runtimeDependency.AssemblyVersion?.ToString()
                            });
                        }
                        else if (runtimeDependency.TargetFramework == null || runtimeDependency.AssemblyVersion == null)
                        {
                            targetFrameworkDependency.RuntimeTargets.Add(runtimeDependency.Path, new DepsJsonRuntimeTargetsLibrarySpec
                            {
                                Rid = runtimeDependency.RuntimeIdentifier,
                                AssetType = "native",
                                FileVersion = runtimeDependency.FileVersion?.ToString(),
                            });
                        }
                        else
                        {
                            targetFrameworkDependency.RuntimeTargets.Add(runtimeDependency.Path, new DepsJsonRuntimeTargetsLibrarySpec
                            {
                                Rid = runtimeDependency.RuntimeIdentifier,
                                AssetType = "runtime",
                                AssemblyVersion = runtimeDependency.AssemblyVersion?.ToString(),
                                FileVersion = runtimeDependency.FileVersion?.ToString(),
                            });
                        }
                    }

                    DepsJsonLibrary depsLibrary = new DepsJsonLibrary();
                    depsLibrary.Path = dependency.Path!;
                    depsLibrary.Serviceable = dependency.Serviceable;
                    // Only the two defined kinds map to a type string. The null branch is written
                    // as "" by SerializeDepsJson.
                    depsLibrary.Type = dependency.Kind == TargetDependencyKind.Package ? "package" :
                        dependency.Kind == TargetDependencyKind.Project ? "project" :
                        null!;
                    depsLibrary.Sha512 = dependency.Sha512 ?? "";
                    depsLibrary.HashPath = dependency.HashPath!;
                    // The id uses NuGetVersion's ToString, which keeps the version text as parsed
                    // rather than normalizing it. For example, "Foo/13.0.1".
                    string dependencyId = $"{dependency.Name}/{dependency.Version}";
                    resultTarget.Add(dependencyId, targetFrameworkDependency);
                    result.Libraries.Add(dependencyId, depsLibrary);
                }

                return result;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Generating deps.json from dependency set took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Gathers probing folders in a fixed order: additional probe paths, assets package
        /// folders, then the fallback directory. assetsFile may be null, as in the fallback path,
        /// and then only the other two sources count. Returns null and logs an error when no folder
        /// is left.
        /// </summary>
        private RuntimeConfigJsonFile? CreateRuntimeConfigJsonFromAssetsJson(AssetsJsonFile? assetsFile, string? fallbackPackageDirectory, string[]? additionalProbePaths, NuGetFramework runtimeFramework)
        {
            IEnumerable<string>? packageFolders = Enumerable.Empty<string>();
            if (additionalProbePaths != null)
            {
                packageFolders = packageFolders.Concat(additionalProbePaths);
            }

            if (assetsFile?.PackageFolders != null)
            {
                packageFolders = packageFolders.Concat(assetsFile.PackageFolders.Keys);
            }

            if (fallbackPackageDirectory != null)
            {
                packageFolders = packageFolders.Append(fallbackPackageDirectory);
            }

            if (packageFolders == null || !packageFolders.Any())
            {
                this.buildClient.Logger.LogError("Assets file contains no package folders.");
                return null;
            }

            RuntimeConfigJsonFile result = new RuntimeConfigJsonFile
            {
                RuntimeOptions = new RuntimeConfigJsonRuntimeOptions
                {
                    Tfm = runtimeFramework.GetShortFolderName()!,
                    Framework = new RuntimeConfigJsonFramework
                    {
                        Name = "Microsoft.NETCore.App",
                        Version = $"{runtimeFramework.Version.Major}.{runtimeFramework.Version.Minor}.{runtimeFramework.Version.Revision}"
                    },
                    AdditionalProbingPaths = packageFolders.ToArray()

                }
            };

            return result;
        }

        /// <summary>
        /// Hand-walks the JSON with JToken instead of binding it to the model. Missing "targets",
        /// "libraries" and "packageFolders" sections become empty dictionaries. Any exception,
        /// including a missing "version", is logged as a warning and returns null.
        /// </summary>
        private AssetsJsonFile? DeserializeAssetsJson(string fileContent)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();

                AssetsJsonFile result = new AssetsJsonFile();
                JToken json = JToken.Parse(fileContent);
                // The null-forgiving index means a missing "version" throws here, which the catch
                // turns into a null result.
                result.Version = json["version"]!.Value<int>();

                result.Targets = new Dictionary<string, Dictionary<string, AssetsJsonTargetDependency>>();
                if (((JObject?)json["targets"]) is { } jsonTargets)
                {
                    foreach (KeyValuePair<string, JToken> target in jsonTargets)
                    {
                        result.Targets[target.Key] = new Dictionary<string, AssetsJsonTargetDependency>();
                        // A JSON null target value is treated as an empty object. Each
                        // dependency's sub-sections use the same fallback.
                        foreach (KeyValuePair<string, JToken> dependency in (JObject?)target.Value ?? new JObject())
                        {
                            AssetsJsonTargetDependency assetsDependency = result.Targets[target.Key][dependency.Key] = new AssetsJsonTargetDependency();
                            assetsDependency.Type = dependency.Value["type"]?.Value<string>();
                            assetsDependency.Framework = dependency.Value["framework"]?.Value<string>();
                            assetsDependency.Dependencies = new Dictionary<string, string>();

                            foreach (KeyValuePair<string, JToken> targetDependency in (JObject?)dependency.Value?["dependencies"] ?? new JObject())
                            {
                                assetsDependency.Dependencies[targetDependency.Key] = targetDependency.Value?.Value<string>()!;
                            }

                            assetsDependency.Runtime = new Dictionary<string, JObject>();

                            foreach (KeyValuePair<string, JToken> runtimeImage in (JObject?)dependency.Value?["runtime"] ?? new JObject())
                            {
                                // The cast throws when a runtime entry is not a JSON object. The
                                // object's contents are never read later; only the key (the file
                                // path) is used.
                                assetsDependency.Runtime[runtimeImage.Key] = (JObject)runtimeImage.Value!;
                            }

                            assetsDependency.RuntimeTargets = new Dictionary<string, AssetsJsonRuntimeTargetsLibrarySpec>();
                            foreach (KeyValuePair<string, JToken> runtimeImage in (JObject?)dependency.Value?["runtimeTargets"] ?? new JObject())
                            {
                                assetsDependency.RuntimeTargets[runtimeImage.Key] = new AssetsJsonRuntimeTargetsLibrarySpec
                                {
                                    AssetType = (string?)runtimeImage.Value?["assetType"],
                                    Rid = (string?)runtimeImage.Value?["rid"],
                                };
                            }

                            result.Targets[target.Key][dependency.Key] = assetsDependency;
                        }
                    }
                }

                result.Libraries = new Dictionary<string, AssetsJsonLibrary>();
                if (((JObject?)json["libraries"]) is { } jsonLibraries)
                {
                    foreach (KeyValuePair<string, JToken> assetLibrary in jsonLibraries)
                    {
                        // A missing "hasTools" defaults to false. A missing "files" leaves Files
                        // null, which the hash lookup later dereferences.
                        result.Libraries[assetLibrary.Key] = new AssetsJsonLibrary
                        {
                            Sha512 = (string?)assetLibrary.Value?["sha512"],
                            Type = (string?)assetLibrary.Value?["type"],
                            Path = (string?)assetLibrary.Value?["path"],
                            HasTools = assetLibrary.Value?["hasTools"]?.Value<bool>() ?? false,
                            Files = assetLibrary.Value?["files"]?.Value<JArray>()?.Select(t => t?.Value<string>()!)?.ToArray()!
                        };
                    }
                }

                // Only folder paths matter, so each value is stored as null.
                result.PackageFolders = new Dictionary<string, JObject>();
                if (json["packageFolders"] is { } jsonPackageFolders)
                {
                    foreach (KeyValuePair<string, JToken?> folder in (JObject?)jsonPackageFolders ?? new JObject())
                    {
                        result.PackageFolders[folder.Key] = null!;
                    }
                }

                return result;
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
        /// Same hand-walking approach as DeserializeAssetsJson, for deps.json. Absent sections
        /// become empty collections, and any exception, such as a non-object where an object is
        /// expected, is logged as a warning and returns null.
        /// </summary>
        private DepsJsonFile? DeserializeDepsJson(string fileContent)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();
                var result = new DepsJsonFile();
                var json = JToken.Parse(fileContent);

                result.RuntimeTarget = new DepsJsonRuntimeTarget();
                // A missing runtimeTarget leaves Name and Signature null.
                // GetDependenciesFromDepsJson then falls back to the framework it is given.
                result.RuntimeTarget.Name = (string?)json["runtimeTarget"]?["name"];
                result.RuntimeTarget.Signature = (string?)json["runtimeTarget"]?["signature"];

                result.Targets = new Dictionary<string, Dictionary<string, DepsJsonDependency>>();
                if (((JObject?)json["targets"]) is { } jsonTargets)
                {
                    foreach (var target in jsonTargets)
                    {
                        result.Targets[target.Key] = new Dictionary<string, DepsJsonDependency>();

                        foreach (var dependency in (JObject?)target.Value ?? new JObject())
                        {
                            var depsDependency = result.Targets[target.Key][dependency.Key] = new DepsJsonDependency();

                            depsDependency.Dependencies = new Dictionary<string, string>();
                            foreach (var targetDependency in (JObject?)dependency.Value?["dependencies"] ?? new JObject())
                            {
                                depsDependency.Dependencies[targetDependency.Key] = targetDependency.Value?.Value<string>()!;
                            }

                            depsDependency.Runtime = new Dictionary<string, DepsJsonRuntimeLibrarySpec>();

                            // Version strings are copied as text and parsed later by
                            // GetDependenciesFromDepsJson, which skips entries whose versions fail
                            // to parse.
                            foreach (var runtimeImage in (JObject?)dependency.Value?["runtime"] ?? new JObject())
                            {
                                depsDependency.Runtime[runtimeImage.Key] = new DepsJsonRuntimeLibrarySpec
                                {
                                    AssemblyVersion = (string?)runtimeImage.Value["assemblyVersion"],
                                    FileVersion = (string?)runtimeImage.Value["fileVersion"]
                                };
                            }

                            depsDependency.RuntimeTargets = new Dictionary<string, DepsJsonRuntimeTargetsLibrarySpec>();
                            foreach (var runtimeImage in (JObject?)dependency.Value?["runtimeTargets"] ?? new JObject())
                            {
                                depsDependency.RuntimeTargets[runtimeImage.Key] = new DepsJsonRuntimeTargetsLibrarySpec
                                {
                                    AssemblyVersion = (string?)runtimeImage.Value["assemblyVersion"],
                                    FileVersion = (string?)runtimeImage.Value["fileVersion"],
                                    AssetType = (string?)runtimeImage.Value?["assetType"],
                                    Rid = (string?)runtimeImage.Value?["rid"]
                                };
                            }

                            result.Targets[target.Key][dependency.Key] = depsDependency;
                        }
                    }
                }

                result.Libraries = new Dictionary<string, DepsJsonLibrary>();
                if (((JObject?)json["libraries"]) is { } jsonLibraries)
                {
                    foreach (var assetLibrary in jsonLibraries)
                    {
                        // A missing "serviceable" value defaults to false. The other fields stay
                        // null when absent.
                        DepsJsonLibrary dependency = new DepsJsonLibrary
                        {
                            Sha512 = (string?)assetLibrary.Value?["sha512"],
                            Type = (string?)assetLibrary.Value?["type"],
                            Path = (string?)assetLibrary.Value?["path"],
                            Serviceable = assetLibrary.Value?["serviceable"]?.Value<bool>() ?? false,
                            HashPath = (string?)assetLibrary.Value?["hashPath"]
                        };

                        result.Libraries[assetLibrary.Key] = dependency;
                    }
                }

                return result;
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
        /// Writes the deps.json layout by hand. The "dependencies", "runtime" and "runtimeTargets"
        /// objects are always present, even when empty. Null strings inside runtime and library
        /// entries are written as "", while runtimeTarget name and signature go out as they are.
        /// </summary>
        private string SerializeDepsJson(DepsJsonFile file)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();
                // JObject.ToString produces indented JSON. The property order here fixes the order
                // of sections in the output file.
                string json = new JObject
                {
                    new JProperty("runtimeTarget", new JObject{
                        new JProperty("name", file.RuntimeTarget.Name),
                        new JProperty("signature", file.RuntimeTarget.Signature),
                    }),
                    new JProperty("targets", new JObject(file.Targets.Select(target => new JProperty(target.Key, new JObject(target.Value.Select(dependency => new JProperty(dependency.Key, new JObject {
                        new JProperty("dependencies", new JObject(dependency.Value.Dependencies.Select(packageDependency => new JProperty(packageDependency.Key, packageDependency.Value)))),
                        new JProperty("runtime", new JObject(dependency.Value.Runtime.Select(runtimeLibrary => new JProperty(runtimeLibrary.Key, new JObject {
                            new JProperty("assemblyVersion", runtimeLibrary.Value.AssemblyVersion ?? ""),
                            new JProperty("fileVersion", runtimeLibrary.Value.FileVersion ?? "")
                        })))),
                        new JProperty("runtimeTargets", new JObject(dependency.Value.RuntimeTargets.Select(runtimeTargetLibrary => new JProperty(runtimeTargetLibrary.Key, new JObject {
                            new JProperty("rid", runtimeTargetLibrary.Value.Rid ?? ""),
                            new JProperty("assetType", runtimeTargetLibrary.Value.AssetType ?? ""),
                            new JProperty("assemblyVersion", runtimeTargetLibrary.Value.AssemblyVersion ?? ""),
                            new JProperty("fileVersion", runtimeTargetLibrary.Value.FileVersion ?? "")
                        })))),
                    }))))))),
                    new JProperty("libraries", new JObject(file.Libraries.Select(library => new JProperty(library.Key, new JObject {
                        new JProperty("type", library.Value.Type ?? ""),
                        new JProperty("serviceable", library.Value.Serviceable),
                        new JProperty("sha512", library.Value.Sha512 ?? ""),
                        new JProperty("path", library.Value.Path ?? ""),
                        new JProperty("hashPath", library.Value.HashPath ?? "")
                    })))),
                }.ToString();

                return json;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Generating deps.json took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Emits {"runtimeOptions": {tfm, framework {name, version}, additionalProbingPaths}}. A
        /// null RuntimeConfigJsonFile or null nested field throws here, and Generate's catch
        /// handles it.
        /// </summary>
        private string SerializeRuntimeConfigJson(RuntimeConfigJsonFile file)
        {
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();

                string json = new JObject(new JProperty("runtimeOptions",
                        new JObject {
                            new JProperty("tfm", file.RuntimeOptions.Tfm),
                            new JProperty("framework", new JObject {
                                new JProperty("name", file.RuntimeOptions.Framework.Name),
                                new JProperty("version", file.RuntimeOptions.Framework.Version)
                            }),
                            new JProperty("additionalProbingPaths", new JArray(file.RuntimeOptions.AdditionalProbingPaths.AsEnumerable()))
                        })).ToString();

                return json;
            }
            finally
            {
                sw.Stop();
                this.buildClient.Logger.LogDiagnosticMessage($"Generating runtimeconfig.json took {sw.ElapsedMilliseconds} ms.");
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance and thread. ConcurrentDictionary allows
        /// concurrent access to it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<string>> runtimeFilesCache = new ConcurrentDictionary<string, HashSet<string>>();

        /// <summary>
        /// Parses a NuGet folder name such as "net6.0" or "netstandard2.0" into a framework. The
        /// ref name and version are only read, for the warning text. On failure it logs the path
        /// and returns false so the caller skips the image.
        /// </summary>
        private bool TryParseImageFramework(string relativePath, string folderName, out NuGetFramework? imageFramework, ref string dependencyName, ref NuGetVersion dependencyVersion)
        {
            imageFramework = NuGetFramework.ParseFolder(folderName);
            if (imageFramework == null)
            {
                this.buildClient.Logger.LogDiagnosticWarning($"Couldn't parse framework in dependency path: {dependencyName} {dependencyVersion} {relativePath}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps GetPackageAssemblyPath with a warning when the image is not found in any package
        /// folder. The ref parameters are only read; imageAbsolutePath is non-null whenever this
        /// returns true.
        /// </summary>
        private bool TryLocateImage(string imageRelativePath, out string? imageAbsolutePath, ref string[] packageFolders, ref string dependencyName, ref NuGetVersion dependencyVersion)
        {
            imageAbsolutePath = this.GetPackageAssemblyPath(packageFolders, dependencyName, dependencyVersion, imageRelativePath);
            if (imageAbsolutePath == null)
            {
                this.buildClient.Logger.LogDiagnosticWarning($"Couldn't locate image file: {dependencyName} {dependencyVersion} {imageRelativePath}");
                return false;
            }

            return true;
        }
    }
}
