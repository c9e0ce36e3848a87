/*
 * Finds the crossgen tool and JIT for one SDK, framework, runtime version and runtime identifier,
 * then uses them to compile assemblies into ReadyToRun native images cached on disk. Initialize
 * must run first. It checks versions and input files, resolves the tool paths through a cached
 * MSBuild probe, and fills the fields read later: the runtime's own assembly directories and file
 * names, the dependency directories, and the dependency files that match the project's.
 * GetNativeImagePath reuses those fields to build each crossgen command line. Both cache writers
 * work under a SystemLock on their folder and mark a finished entry with a .touch file.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.ProjectModel;
using NuGet.Versioning;
using PostSharp.Compiler.Client;

namespace PostSharp.MSBuild.NetCore
{
    internal class NativeImageManager
    {
        private readonly IBuildClient    buildClient;
        
        private readonly NuGetFramework  runtimeFramework;
        private readonly NuGetVersion    runtimeVersion;
        private readonly NuGetVersion    sdkVersion;
        
        private readonly string          runtimeIdentifier;
        
        private readonly string          compilerDepsJsonFilePath;
        private readonly string          compilerAssetsJsonFilePath;
        private readonly string          projectDepsJsonFilePath;

        /// <summary>
        /// Both are set by GetCrossGenPaths during Initialize; they are null before that or after a
        /// failed probe.
        /// </summary>
        private string                     crossgenPath;
        private string                     clrjitPath;
        /// <summary>
        /// Two directories under the runtime pack root, runtimes/&lt;rid&gt;/lib/&lt;tfm&gt; and
        /// runtimes/&lt;rid&gt;/native, passed to crossgen as platform assembly paths.
        /// </summary>
        private string[]                   nativeAssemblyDirectories;
        /// <summary>
        /// Distinct directories holding the compiler's resolved dependency files, appended after
        /// the input's own directory in crossgen's app paths.
        /// </summary>
        private string[]                   depenendencyAssemblyPaths;
        /// <summary>
        /// Full paths of compiler dependency files whose file name, assembly version and file
        /// version match a runtime file of the project.
        /// </summary>
        private string[]                   crossgenableDependencyAssemblies;
        /// <summary>
        /// File names of the DLLs found in nativeAssemblyDirectories, compared case-insensitively;
        /// any dependency file with one of these names counts as supplied by the runtime and is
        /// skipped.
        /// </summary>
        private HashSet<string>            nativeAssemblies;

        /// <summary>
        /// True once Initialize has run, whether or not it succeeded; only Initialize's return
        /// value tells success.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Uses the target framework's own Version as the runtime version; the other constructor
        /// takes an explicit runtime version instead.
        /// </summary>
        public NativeImageManager(IBuildClient buildClient, NuGetVersion sdkVersion, NuGetFramework runtimeFramework, string runtimeIdentifier, string compilerDepsJsonFilePath, string compilerAssetsJsonFilePath, string projectDepsJsonFilePath)
            : this(buildClient, sdkVersion, runtimeFramework, new NuGetVersion(runtimeFramework.Version), runtimeIdentifier, compilerDepsJsonFilePath, compilerAssetsJsonFilePath, projectDepsJsonFilePath)
        {
        }

        public NativeImageManager(IBuildClient buildClient, NuGetVersion sdkVersion, NuGetFramework runtimeFramework, NuGetVersion runtimeVersion, string runtimeIdentifier, string compilerDepsJsonFilePath, string compilerAssetsJsonFilePath, string projectDepsJsonFilePath)
        {
            this.buildClient               = buildClient;
            this.sdkVersion                = sdkVersion;
            this.runtimeFramework          = runtimeFramework;
            this.runtimeVersion            = runtimeVersion;
            this.runtimeIdentifier         = runtimeIdentifier;
            this.compilerDepsJsonFilePath  = compilerDepsJsonFilePath;
            this.compilerAssetsJsonFilePath = compilerAssetsJsonFilePath;
            this.projectDepsJsonFilePath   = projectDepsJsonFilePath;
        }

        /// <summary>
        /// Returns a runtime dependencies of the target that we know can be compiled to ReadyToRun image.
        /// The intention is to provide these to the compiler, so that it will compile those with higher priority
        /// than non-R2R assemblies (which is the case with .json <tt>"readytorun": 1</tt>).
        /// </summary>
        public string[] GetCrossgenableDependencyAssemblies()
        {
            // Null until Initialize has got through the crossgenable-dependency step.
            return crossgenableDependencyAssemblies;
        }

        /// <summary>
        /// Runs the checks and setup steps in a fixed order, logs the reason at the first one that
        /// fails, and returns false there. The tool probe must come first because
        /// InitializeNativeAssemblyDirectories derives its folders from clrjitPath. The two later
        /// steps rely on the nativeAssemblies set built in that step.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // Compares the System.Version parts, so for example a 3.0.x runtime or a 2.2.x SDK
                // stops here; GetNativeImagePath repeats the same test.
                if (this.runtimeVersion.Version < new Version(3, 1) || sdkVersion.Version < new Version(3, 1))
                {
                    buildClient.Logger.LogDiagnosticMessage("Native images won't be used because of unsupported SDK or runtime (supported from .NET Core 3.1 onward).");
                    return false;
                }
                
                if (string.IsNullOrEmpty(this.compilerDepsJsonFilePath) || !File.Exists(this.compilerDepsJsonFilePath))
                {
                    buildClient.Logger.LogDiagnosticWarning("Native images won't be used because compiler deps.json file is not available.");
                    return false;
                }

                if (string.IsNullOrEmpty(this.compilerAssetsJsonFilePath) || !File.Exists(this.compilerAssetsJsonFilePath))
                {
                    buildClient.Logger.LogDiagnosticWarning("Native images won't be used because compiler assets.json file is not available.");
                    return false;
                }
                
                if (string.IsNullOrEmpty(this.projectDepsJsonFilePath) || !File.Exists(this.projectDepsJsonFilePath))
                {
                    buildClient.Logger.LogDiagnosticWarning("Native images won't be used because compiler runtime.config.json file is not available.");
                    return false;
                }

                // This call sits outside the inner try, so an exception from it is not turned into
                // a warning; only the finally block runs.
                if (!this.GetCrossGenPaths(out this.crossgenPath, out this.clrjitPath))
                {
                    return false;
                }

                // A parse failure, or a missing runtime folder (Directory.EnumerateFiles throws on
                // it), lands in the catch below and becomes a warning plus false.
                try
                {
                    // All three files are parsed before any step runs, so a malformed file fails
                    // the whole setup before any field is filled.
                    DepsFile compilerDeps = DepsFile.Deserialize(this.compilerDepsJsonFilePath);
                    AssetsFile compilerAssets = AssetsFile.Deserialize(this.compilerAssetsJsonFilePath);
                    DepsFile projectDeps = DepsFile.Deserialize(this.projectDepsJsonFilePath);
                    
                    if (!this.InitializeNativeAssemblyDirectories())
                    {
                        return false;
                    }

                    if (!this.InitializeCrossgenableDependencyAssemblies(compilerDeps, compilerAssets, projectDeps))
                    {
                        return false;
                    }

                    if (!this.InitializeDependencyDirectories(compilerDeps, compilerAssets))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    buildClient.Logger.LogDiagnosticWarning($"Failed to initialize native images: {e}");
                    return false;
                }
                
                return true;
            }
            finally
            {
                // Mark this object as initialized even if initialization failed, so that we try it only once.
                Initialized = true;
            }
        }

        /// <summary>
        /// Climbs four directory levels from the JIT to the runtime pack root. For example,
        /// P/runtimes/win-x64/native/clrjit.dll goes to .../native, .../win-x64, .../runtimes and
        /// then P, which gives P/runtimes/win-x64/lib/&lt;tfm&gt; and P/runtimes/win-x64/native.
        /// </summary>
        private bool InitializeNativeAssemblyDirectories()
        {
            string netFolder = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(this.clrjitPath))));
            string nativeAssemblyFolder1 = Path.Combine(netFolder, "runtimes", this.runtimeIdentifier, "lib", this.runtimeFramework.GetShortFolderName());
            string nativeAssemblyFolder2 = Path.Combine(netFolder, "runtimes", this.runtimeIdentifier, "native");
            this.nativeAssemblyDirectories = new[] { nativeAssemblyFolder1, nativeAssemblyFolder2 };

            // Case-insensitive, so System.Runtime.dll and system.runtime.dll count as the same
            // runtime assembly.
            this.nativeAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in this.nativeAssemblyDirectories)
            {
                foreach (string file in Directory.EnumerateFiles(folder, "*.dll"))
                {
                    // Only file names are kept, because the later lookups match dependency keys by
                    // file name alone.
                    this.nativeAssemblies.Add(Path.GetFileName(file));
                }
            }

            // Always true; a failure here shows up as an exception from EnumerateFiles instead.
            return true;
        }

        /// <summary>
        /// First maps each project runtime file that the runtime does not supply to its versions.
        /// It then walks the compiler's runtime files and keeps those whose name and both versions
        /// match an entry in that map. For each match it looks for the file on disk under the
        /// package folders, so the result lists only existing paths.
        /// </summary>
        private bool InitializeCrossgenableDependencyAssemblies( DepsFile compilerDeps, AssetsFile compilerAssets, DepsFile projectDeps )
        {
            HashSet<string> paths = new HashSet<string>();

            // We will prefer PostSharp.Engine implementation only if everything matches runtime dependency in project.

            if (!projectDeps.Targets.TryGetValue(this.runtimeFramework, out var projectTarget))
            {
                buildClient.Logger.LogDiagnosticWarning($"Project deps file {this.projectDepsJsonFilePath} does not contain target for {this.runtimeFramework}.");
                return false;
            }

            // Keyed by file name only, so if two project packages ship a file with the same name,
            // the one enumerated later wins.
            Dictionary<string, (Version AssemblyVersion, string FileVersion)> projectRuntimeAssemblies = new();
            foreach (KeyValuePair<NameVersionPair, DepsFileDependency> dependency in projectTarget!.Dependencies)
            {
                if (dependency.Value.Runtime != null)
                {
                    foreach (KeyValuePair<string, DepsFileRuntimeLibrarySpec> fileDependency in dependency.Value.Runtime)
                    {
                        // If this is a file marker.
                        if (fileDependency.Key.EndsWith("_._", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        string name = Path.GetFileName(fileDependency.Key);

                        // This runtime dependency is not implemented by runtime itself.
                        if (!this.nativeAssemblies.Contains(name))
                        {
                            projectRuntimeAssemblies[name] = (fileDependency.Value.AssemblyVersion, fileDependency.Value.FileVersion);
                        }
                    }
                }
            }

            // Takes whichever target the dictionary enumerates first. An empty Targets gives a
            // default pair whose Value is null, which is caught just below.
            DepsFileTarget? target = compilerDeps.Targets.FirstOrDefault().Value;

            if (target == null)
            {
                buildClient.Logger.LogDiagnosticWarning("Cannot obtain compiler dependencies from " + this.compilerDepsJsonFilePath + ".");
                return false;
            }

            // Package roots are probed in the order assets.json lists them, and the first one
            // holding the file wins.
            string[] packageFolders = compilerAssets.PackageFolders.ToArray();
            foreach (KeyValuePair<NameVersionPair, DepsFileDependency> dependency in target.Dependencies)
            {
                NameVersionPair dependencyPackage = dependency.Key;

                if (dependency.Value.Runtime != null)
                {
                    foreach (KeyValuePair<string, DepsFileRuntimeLibrarySpec> dependencyFile in dependency.Value.Runtime)
                    {
                        // If this is a file marker.
                        if (dependencyFile.Key.EndsWith("_._", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (this.nativeAssemblies.Contains(Path.GetFileName(dependencyFile.Key)))
                        {
                            continue;
                        }

                        string name = Path.GetFileName(dependencyFile.Key);

                        // A match needs the same file name, equal AssemblyVersion values (both
                        // null also counts) and ordinal-equal FileVersion strings; any mismatch
                        // leaves the file out.
                        if (projectRuntimeAssemblies.TryGetValue(name, out var versions) 
                            && EqualityComparer<Version>.Default.Equals(versions.AssemblyVersion, dependencyFile.Value.AssemblyVersion)
                            && StringComparer.Ordinal.Equals(versions.FileVersion, dependencyFile.Value.FileVersion))
                        {
                            // Builds root/lowercased package id/normalized version/relative key.
                            // For example, package My.Lib 1.2.0 with key
                            // lib/netstandard2.0/My.Lib.dll gives
                            // root/my.lib/1.2.0/lib/netstandard2.0/My.Lib.dll.
                            string? dependencyPath = packageFolders
                                .Select(folder => Path.Combine(folder, dependencyPackage.Name.ToLowerInvariant(), dependencyPackage.Version.ToNormalizedString(), dependencyFile.Key))
                                .Where(x => File.Exists(x))
                                .FirstOrDefault();

                            // A file found in no package folder is skipped without a message.
                            if (dependencyPath != null)
                            {
                                paths.Add(dependencyPath);
                            }
                        }
                    }
                }
            }

            // The HashSet drops duplicate paths before they are stored as an array.
            this.crossgenableDependencyAssemblies = paths.ToArray();

            return true;
        }

        /// <summary>
        /// Uses the same first-target and package-folder probe as the previous method. It also
        /// includes RuntimeTargets files and keeps no version matching, so every resolvable
        /// non-runtime file contributes the directory it sits in.
        /// </summary>
        public bool InitializeDependencyDirectories(DepsFile compilerDeps, AssetsFile compilerAssets)
        {
            HashSet<string>  directories = new HashSet<string>();

            DepsFileTarget? target = compilerDeps.Targets.FirstOrDefault().Value;

            if (target == null)
            {
                buildClient.Logger.LogDiagnosticWarning("Cannot obtain compiler dependencies from " + this.compilerDepsJsonFilePath + ".");
                return false;
            }

            string[] packageFolders = compilerAssets.PackageFolders.ToArray();

            // This is the whole point of .deps.json -- the directory structure of dependencies that the runtime will consume.
            foreach (KeyValuePair<NameVersionPair, DepsFileDependency> dependency in target.Dependencies)
            {
                var dependencyPackage = dependency.Key;
                // When Runtime exists, this gives its keys followed by the RuntimeTargets keys.
                // When Runtime is absent it gives the RuntimeTargets keys alone, and null when
                // both are absent.
                IEnumerable<string>? dependencyFiles = dependency.Value.Runtime?.Keys.Concat(dependency.Value.RuntimeTargets?.Keys ?? Enumerable.Empty<string>()) ?? dependency.Value.RuntimeTargets?.Keys;

                if (dependencyFiles == null)
                {
                    continue;
                }
                
                foreach (string dependencyFile in dependencyFiles)
                {
                    if (dependencyFile.EndsWith("_._", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (this.nativeAssemblies.Contains(Path.GetFileName(dependencyFile)))
                    {
                        continue;
                    }

                    string? dependencyPath = packageFolders
                        .Select(folder => Path.Combine(folder, dependencyPackage.Name.ToLowerInvariant(), dependencyPackage.Version.ToNormalizedString(), dependencyFile.ToString()))
                        .Where(x => File.Exists(x))
                        .FirstOrDefault();

                    if (dependencyPath != null)
                    {
                        // Only the containing directory is kept, and the HashSet collapses files
                        // from one folder into a single entry.
                        directories.Add(Path.GetDirectoryName(dependencyPath));
                    }
                }
            }

            this.depenendencyAssemblyPaths = directories.ToArray();

            return true;
        }

        /// <summary>
        /// Asks the SDK itself where crossgen and the JIT live by running a small generated MSBuild
        /// project. Its two-line answer is cached in a folder specific to the SDK, framework,
        /// runtime and RID. A cached answer counts only while its touch file exists and both listed
        /// files are still present.
        /// </summary>
        private bool GetCrossGenPaths(out string crossgenPath, out string clrjitPath)
        {
            string runtimeVersion = this.runtimeVersion.ToNormalizedString();

            // For example, SDK 3.1.100, netcoreapp3.1, runtime 3.1.0 and win-x64 give the folder
            // CrossGenPaths/sdk3.1.100-netcoreapp3.1-r3.1.0-win-x64 under the cache directory.
            string folder = Path.Combine(Path.Combine(this.buildClient.CacheDirectory, "CrossGenPaths"),
                "sdk" + this.sdkVersion.ToNormalizedString() + "-" + this.runtimeFramework.GetShortFolderName() + "-r" + runtimeVersion + "-" + this.runtimeIdentifier);

            string crossgenProjectFilePath = Path.Combine(folder, "CrossGen.proj");
            string crossgenGlobalJsonFilePath = Path.Combine(folder, "global.json");
            string crossgenPathOutputFilePath = Path.Combine(folder, "CrossGen.txt");
            string crossgenPathOutputTouchFilePath = Path.Combine(folder, "CrossGen.txt.touch");

            if (File.Exists(crossgenPathOutputFilePath) && File.Exists(crossgenPathOutputTouchFilePath))
            {
                string[] lines = File.ReadAllLines(crossgenPathOutputFilePath);
                // The first line is the crossgen path and the second the JIT path, the order in
                // which the WriteLinesToFile task below writes them.
                crossgenPath = lines[0];
                clrjitPath = lines[1];

                // If either listed file has gone missing, control falls through to a fresh probe
                // under the lock.
                if (File.Exists(crossgenPath) && File.Exists(clrjitPath))
                {
                    return true;
                }
            }

            // Regenerating and running the probe happens only while holding the lock on this
            // folder, so concurrent builds do not rewrite the same project and output files at
            // once.
            using (SystemLock.Acquire(this.buildClient.Logger, folder, TimeSpan.FromMilliseconds(this.buildClient.MutexTimeout), CancellationToken.None))
            {
                // Clean up status file on entry. We will check it for references when filling cache entries during any CreateReadyToRun.
                if (File.Exists(crossgenPathOutputTouchFilePath))
                {
                    File.Delete(crossgenPathOutputTouchFilePath);
                }

                // The generated project is a RID-specific, ReadyToRun-enabled executable. Its
                // GetCrossGenPath target restores and resolves framework references, then runs the
                // SDK's PrepareForReadyToRunCompilation task to obtain the CrossgenTool item. It
                // writes that item's identity and JitPath metadata as two lines to
                // CrossgenPathOutput.
                XDocument doc = new XDocument(
                    new XElement("Project", 
                        new XAttribute("Sdk", "Microsoft.NET.Sdk"),
                        new XElement("PropertyGroup", 
                            new XElement("OutputType", "Exe"),
                            new XElement("TargetFramework", this.runtimeFramework.GetShortFolderName()),
                            new XElement("RuntimeIdentifier", this.runtimeIdentifier),
                            new XElement("RuntimeFrameworkVersion", runtimeVersion),
                            new XElement("PublishReadyToRun", "True")),
                        new XElement("Target", 
                            new XAttribute("Name", "GetCrossGenPath"),
                            new XAttribute("DependsOnTargets", "Restore;ResolveFrameworkReferences"),
                            new XElement("PrepareForReadyToRunCompilation",
                                new XAttribute("RuntimePacks", "@(ResolvedRuntimePack)"),
                                new XAttribute("RuntimeGraphPath", "$(BundledRuntimeIdentifierGraphFile)"),
                                this.sdkVersion >= new NuGetVersion(3, 1, 0) 
                                    ? new XAttribute("TargetingPacks", "@(ResolvedTargetingPack)")
                                    : new XAttribute("KnownFrameworkReferences", "@(KnownFrameworkReference)"),
                                new XAttribute("NETCoreSdkRuntimeIdentifier", "$(NETCoreSdkRuntimeIdentifier)"),
                                new XAttribute("OutputPath", "$(MSBuildThisProjectFile)\\tmp"),
                                new XAttribute("IncludeSymbolsInSingleFile", "false"),
                                new XElement("Output",
                                    new XAttribute("TaskParameter", "CrossgenTool"),
                                    new XAttribute("ItemName", "CrossgenTool")
                                )),
                            new XElement("WriteLinesToFile", 
                                new XAttribute("File", "$(CrossgenPathOutput)"),
                                new XAttribute("Lines", "%(CrossgenTool.Identity);%(CrossgenTool.JitPath)"))
                        )));

                // Creates the cache folder on first use before the project file is saved into it.
                Directory.CreateDirectory(Path.GetDirectoryName(crossgenProjectFilePath));
                doc.Save(crossgenProjectFilePath);

                // Pins the probe to the requested SDK version, so dotnet msbuild run in this
                // folder uses that SDK.
                File.WriteAllText(crossgenGlobalJsonFilePath, "{ \"sdk\": { \"version\" : \"" + this.sdkVersion.ToNormalizedString() + "\" } }");

                // A probe the SDK cannot run (its ReadyToRun tasks take other parameters) leaves native images off.
                if (!ToolInvocationHelper.InvokeTool(this.buildClient.Logger, "dotnet", $"msbuild {Path.GetFileName(crossgenProjectFilePath)} /t:GetCrossGenPath /p:CrossgenPathOutput={crossgenPathOutputFilePath}", Path.GetDirectoryName(crossgenProjectFilePath), out int probeExitCode, out string probeOutput)
                    || probeExitCode != 0)
                {
                    // Both out values are set to null so that no partial result is passed back to
                    // Initialize.
                    buildClient.Logger.LogDiagnosticWarning("Native images won't be used because crossgen was not found: {0}", probeOutput);
                    crossgenPath = null;
                    clrjitPath = null;
                    return false;
                }

                // Assumes the successful probe wrote both lines; the touch file is written only
                // after both have been read.
                string[] paths = File.ReadAllLines(crossgenPathOutputFilePath);

                crossgenPath = paths[0];
                clrjitPath = paths[1];

                // Touch our files on successful exit, so client will know that CrossGen cached entry is properly closed.
                File.WriteAllText(crossgenPathOutputTouchFilePath, "");
                return true;
            }
        }
        
        /// <summary>
        /// Returns the cached ReadyToRun image for an assembly, building it with crossgen when it
        /// is missing, unfinished or older than the source. Returns null when the versions are
        /// unsupported, the tools are missing or crossgen fails.
        /// </summary>
        public string GetNativeImagePath(string path, CancellationToken cancellationToken)
        {
            // The minimum supported version is 3.1 (both for the SDK and the runtime).
            if (this.runtimeVersion.Version < new Version(3,1) || sdkVersion.Version < new Version(3,1))
            {
                return null;
            }

            string runtimeVersion = this.runtimeVersion.ToNormalizedString();
            // Root of the native image cache; the fixed segment is used as given, and images are
            // further split by framework, runtime version and RID.
            string folder = Path.Combine(Path.Combine(this.buildClient.CacheDirectory, "NativeImages"), "6.5.1.0-2f116ae-Release");
            string nativeImageFolder = Path.Combine(folder, this.runtimeFramework.GetShortFolderName(), runtimeVersion, this.runtimeIdentifier);

            // For an input such as C:\a\Foo.dll this gives Foo.ni.dll, and the next line gives
            // Foo.ni.dll.touch, both in nativeImageFolder.
            string nativeImagePath = Path.Combine(nativeImageFolder, Path.GetFileNameWithoutExtension(path) + ".ni" + Path.GetExtension(path));
            string nativeImageTouchPath = Path.Combine(nativeImageFolder, Path.GetFileNameWithoutExtension(path) + ".ni" + Path.GetExtension(path) + ".touch");

            // This is a shortcut implementation. Create first then lock a named mutex if needed.
            if (File.Exists(nativeImagePath) && File.Exists(nativeImageTouchPath) && File.GetLastWriteTimeUtc(path) < File.GetLastWriteTimeUtc(nativeImagePath))
            {
                this.buildClient.Logger.LogDiagnosticMessage("Native image for " + path + " is up-to-date.");
                return nativeImagePath;
            }

            // The lock is taken on the shared cache root rather than nativeImageFolder, so image
            // builds for every framework, runtime and RID under it run one at a time.
            using (SystemLock.Acquire(this.buildClient.Logger, folder, TimeSpan.FromMilliseconds(this.buildClient.MutexTimeout), cancellationToken))
            {
                // Check that another process didn't recreated the native image in the meantime.
                if (File.Exists(nativeImagePath) && File.Exists(nativeImageTouchPath) && File.GetLastWriteTimeUtc(path) < File.GetLastWriteTimeUtc(nativeImagePath))
                {
                    this.buildClient.Logger.LogDiagnosticMessage("Native image for " + path + " is up-to-date.");
                    return nativeImagePath;
                }
                
                // Clean up status file on entry. We will check it for references when filling cache entries during any CreateReadyToRun.
                if (File.Exists(nativeImageTouchPath))
                {
                    File.Delete(nativeImageTouchPath);
                }

                // crossgenPath is null if Initialize never resolved it, and File.Exists returns
                // false for null, so that case also ends here with null.
                if (!File.Exists(this.crossgenPath))
                {
                    this.buildClient.Logger.LogDiagnosticWarning("crossgen.exe not found, will not create native images.");
                    return null;
                }

                if (!File.Exists(this.clrjitPath))
                {
                    this.buildClient.Logger.LogDiagnosticWarning("clrjit.dll not found, will not create native images.");
                    return null;
                }

                CommandLineBuilder arguments = new CommandLineBuilder();

                // Explicitly create the directory structure.
                if (!Directory.Exists(Path.GetDirectoryName(nativeImagePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(nativeImagePath));
                }

                // crossgen's path-list options use the platform's list separator, a semicolon on
                // Windows and a colon elsewhere.
                string pathSeparator = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ";" : ":";
                
                // Emits options in the order -readytorun, -out <image>, -platform_assemblies_paths
                // <runtime folders>, -jitpath <JIT> and -app_paths <folders>, followed by the
                // input assembly.
                arguments.Append("-readytorun");
                arguments.Append("-out");
                arguments.Append(nativeImagePath);
                arguments.Append("-platform_assemblies_paths");
                arguments.Append(string.Join(pathSeparator, this.nativeAssemblyDirectories) ?? "");
                arguments.Append("-jitpath");
                arguments.Append(this.clrjitPath);
                arguments.Append("-app_paths");

                // See https://github.com/dotnet/coreclr/issues/24387. We cannot add every assembly itself, since dependencies must be in the directory list instead.
                // This set of directories is hopefully needed only when compiling dependency-less self-sufficient applications (i.e. command line consoles) when path C:\Some\Path\Assembly.dll is provided.
                // Then we need to provide paths only to what is in relative path resolution from the input path, e.g. runtime/(runtimes/win-x64/(lib/net5.0/System.Runtime.dll|native/System.Runtime.dll)).
                arguments.Append(Path.GetDirectoryName(path) + pathSeparator + string.Join(pathSeparator, this.depenendencyAssemblyPaths));
                
                arguments.Append(path);
                
                // Runs in the intermediate directory. A false result is logged as a recoverable
                // error and yields null, and because the touch file was deleted above, the next
                // call tries again.
                if (!ToolInvocationHelper.InvokeTool(this.buildClient.Logger, this.crossgenPath, arguments.ToString(" ", true), this.buildClient.IntermediateDirectory, out int exitCode, out string errorOutput))
                {
                    this.buildClient.Logger.LogRecoverableError($"Failed to create native image for {path} (exit code {exitCode}:\n{errorOutput}");
                    return null;
                }

                // OK, we've created this native image. Touch (create a file with name + touch extension) it so that cached native image set is closed.
                File.WriteAllText(nativeImageTouchPath, "");
                this.buildClient.Logger.LogDiagnosticMessage("Successfully created native image for " + path + " into " + nativeImagePath + ".");

                return nativeImagePath;
            }
        }
    }
}
