/*
 * Runs an external compiler tool over the input assembly as one build step, using settings that
 * the caller assigns to this object's properties. Execute checks the inputs and extracts the
 * tools. It then either starts the .NET Framework executable directly, with up to three attempts,
 * or, when the tools target NetCoreApp, resolves the SDK and runtime, restores dependencies,
 * builds a deps file and a runtime directory, and runs the tool through "dotnet exec". Both paths
 * get their arguments from GetCommandLineArguments, which writes a generated project file into
 * IntermediateDirectory. For the .NET Framework tool, MergeAppConfig must run first, because the
 * config path it stores in hostAppConfig later becomes the /config switch.
 */
using NuGet.Frameworks;
using NuGet.Versioning;
using PostSharp.Compiler.Client;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.MSBuild.NetCore;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Acts as both the runner and the settings bag. It hands itself to BuildToolsHelper,
    /// NetCoreResolver and the other builders, so they read these properties at the moment they are
    /// called, not when they are constructed.
    /// </summary>
    internal sealed class BuildClient : IBuildClient, IBuildSettingsProvider
    {
        /// <summary>
        /// Whitespace trimmed from trace, benchmark and message entries before they become
        /// switches. Vertical tab is not in the set, so it survives trimming.
        /// </summary>
        private static readonly char[] trimmableChars = { ' ', '\t', '\f', '\n', '\r' };
        /// <summary>
        /// Compared with OrdinalIgnoreCase, so "Foo.DLL" matches ".dll". GetItems uses this set to
        /// keep only assembly files from project references and other references.
        /// </summary>
        private static readonly HashSet<string> assemblyExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".winmd", ".winmdobj" };
        /// <summary>
        /// Each instance gets a fresh GUID, so separate builds do not share the name. The same name
        /// is passed to cancellationProvider.Create in Execute and to the tool as
        /// "/cancel:&lt;name&gt;", which links the build's token to the child process.
        /// </summary>
        private readonly string cancellationSemaphoreName = $"Local\\postsharp-cancel-{Guid.NewGuid()}";
        /// <summary>
        /// Exit code that makes the .NET Framework retry loop in Execute start the next attempt
        /// with /noavdet.
        /// </summary>
        internal const int AntivirusDetectedErrorCode = 156519911;
        /// <summary>
        /// Exit code that Execute turns into an error about a missing compatible .NET Framework
        /// runtime, on either tool path.
        /// </summary>
        internal const int InvalidNetFrameworkRuntimeErrorCode = 156352786;

        /// <summary>
        /// An error code that indicates failures in LR and SRE executing, which are
        /// intermittent but should be recoverable by a subsequent run of the compiler.
        /// </summary>
        internal const int IntermittentRuntimeFailureErrorCode = 15;

        internal static readonly NuGetFramework CompilerNetFrameworkTargetFramework = new NuGetFramework(FrameworkConstants.FrameworkIdentifiers.Net, new Version(4, 7, 2));
        internal static readonly NuGetFramework CompilerNetCoreTargetFramework = new NuGetFramework(FrameworkConstants.FrameworkIdentifiers.NetCoreApp, new Version(6, 0, 0));

        private readonly ILogger logger;
        private readonly BuildToolsHelper buildToolsHelper;

        /// <summary>
        /// Filled through the out parameter of isProcessUnattended's initializer, once per process
        /// during type initialization. Execute writes its text to the verbose log.
        /// </summary>
        private static readonly string? isProcessUnattendedLog;
        private static readonly bool isProcessUnattended = ProcessUtilities.DetectUnattendedProcess(out isProcessUnattendedLog);

        /// <summary>
        /// Path that GetCommandLineArguments passes as "/config". Only MergeAppConfig sets it, so
        /// on the NetCoreApp path it stays null and no /config switch is emitted.
        /// </summary>
        private string? hostAppConfig;

        public BuildClient(ILogger logger)
        {
            this.logger = logger;
            this.buildToolsHelper = new BuildToolsHelper(this);
            // Default of 600000 ms (10 minutes), passed to PipeClient when the pipe server is
            // used.
            this.PipeTimeout = (int) TimeSpan.FromMinutes(10).TotalMilliseconds;

            // Properties and the lists start empty so the loops in GetCommandLineArguments and
            // CreateProjectFile work without setup. The setters can still assign null, which those
            // loops check for. StartupPath is not initialized here.
            this.Properties = new Dictionary<string, string>();
            this.TraceCategories = new List<string>();
            this.BenchmarkCategories = new List<string>();
            ExpectedMessages = new List<string>();
            DisabledMessages = new List<string>();
            EscalatedMessages = new List<string>();
        }

        public bool IgnoreError { get; set; }

        public int ExitCode { get; private set; }

        public List<string> ExpectedMessages { get; set; }

        public List<string> DisabledMessages { get; set; }

        public List<string> EscalatedMessages { get; set; }

        public bool FailOnUnexpectedMessage { get; set; }

        public string? InputAssembly { get; set; }

        public string? InputReferenceDirectory { get; set; }

        public string[]? Projects { get; set; }

        public Item[]? KnownFrameworkReferences { get; set; }

        public Item[]? FrameworkReferences { get; set; }

        public Item[]? ResolvedTargetingPacks { get; set; }

        public Item[]? WindowsSdkVersions { get; set; }

        public Item[]? ProjectReferences { get; set; }

        public Item[]? OtherReferences { get; set; }

        /// <summary>
        /// May be null. MergeAppConfig creates it on demand, and each non-blank entry becomes a
        /// "/path &lt;dir&gt;" pair.
        /// </summary>
        public List<string> StartupPath { get; set; }

        public bool DependencyRestoreDisabled { get; set; }

        public string? ToolsDirectory { get; set; }

        public string? BinaryDirectory { get; set; }

        public string? CacheDirectory { get; set; }

        public string? SpoolDirectory { get; set; }

        public string? DependencyDirectory { get; set; }

        public string? ConfigDirectory { get; set; }

        public string? UserConfigDirectory { get; set; }

        public string? TempDirectory { get; set; }

        public string? LogDirectory { get; set; }

        public string? VsixVersion { get; set; }

        public string? TargetFramework { get; set; }

        public ILogger Logger
        {
            get { return this.logger; }
        }

        public Dictionary<string, string> Properties { get; set; }

        public List<string> TraceCategories { get; set; }

        public List<string> BenchmarkCategories { get; set; }

        public string? BenchmarkKind { get; set; }

        public string? BenchmarkOutputFile { get; set; }

        public bool NoLogo { get; set; }

        public bool AttachDebugger { get; set; }

        public string? IntermediateDirectory { get; set; }

        public bool UsePipeServer { get; set; }

        public int PipeTimeout { get; set; }

        public int MutexTimeout { get; set; }

        public string? License { get; set; }

        public string[]? AddIns { get; set; }

        public string? ProjectDirectory { get; set; }

        public string? ProcessorArchitecture { get; set; }

        /// <summary>
        /// Round-trips through NuGet short folder names, for example "net472" parses to the Net
        /// framework, version 4.7.2. The getter requires ToolsFramework to be set.
        /// </summary>
        public string? ToolsFrameworkString
        {
            get => this.ToolsFramework.GetShortFolderName();
            set => this.ToolsFramework = NuGet.Frameworks.NuGetFramework.ParseFolder(value);
        }

        public NuGet.Frameworks.NuGetFramework? ToolsFramework { get; set; }

        public string? ToolsRuntimeVersion { get; set; }

        public string? ToolsRuntimeOptions { get; set; }

        public string? CompatibilityLevel { get; set; }

        public string? MetricsFile { get; set; }

        public string[]? HostConfigurationFiles { get; set; }

        public bool RequiresVsix { get; set; }

        public bool AllowRemoteExecution { get; set; }

        public string? SolutionBuildId { get; set; }

        public string? AppDomainKey { get; set; }

        public string? NetCoreRoot { get; set; }

        public string? NetCoreSdkVersion { get; set; }

        public string? NetCoreSdkDirectory { get; set; }

        public string? NetCoreSdkRuntimeIdentifier { get; set; }

        public bool ReadyToRunDisabled { get; set; }

        public bool ReadyToRunCrossgen2Disabled { get; set; }

        public string? ProjectAssetsFile { get; set; }

        public bool NoProjectAssetsFile { get; set; }

        public string? AdditionalDepsFiles { get; set; }

        public string? AdditionalProbingPaths { get; set; }

        public bool UnsupportedSdkWarningDisabled { get; set; }

        public bool UseLinksIfPossible { get; set; }

        /// <summary>
        /// Checks the operating system architecture, not the current process's, so a 32-bit process
        /// on a 64-bit OS still reports X64 here.
        /// </summary>
        private static bool IsAmd64()
        {
            return ArchitectureHelper.GetOSArchitecture() == Architecture.X64;
        }

        private static bool IsArm64()
        {
            return ArchitectureHelper.GetOSArchitecture() == Architecture.Arm64;
        }

        /// <summary>
        /// True only for a 32-bit process on a 64-bit OS. For example, PROCESSOR_ARCHITECTURE=x86
        /// with PROCESSOR_ARCHITEW6432=AMD64 lowercases to "amd64" and returns true. An unset
        /// variable yields null, which gives false.
        /// </summary>
        private static bool IsWow64()
        {
            var isWow64 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")?.ToLowerInvariant() == "x86";
            if (isWow64)
            {
                var arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")?.ToLowerInvariant();
                isWow64 = arch == "amd64" || arch == "arm64";
            }

            return isWow64;
        }

        /// <summary>
        /// Lowercase hex of at most the first 8 bytes. For example, {0x0A, 0xFF} gives "0aff", null
        /// gives "null" and an empty array gives "". LoadDependenciesFile and the project-reference
        /// query in MergeAppConfig must both use this formatting so their "name,token" keys and
        /// token comparisons line up.
        /// </summary>
        private static string FormatHex(byte[]? hash)
        {
            if (hash == null)
            {
                return "null";
            }

            var sb = new StringBuilder(hash.Length * 2);

            for (var i = 0; i < Math.Min(8, hash.Length); i++)
            {
                var b = hash[i];
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0:x2}", (int) b);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each line is parsed as an assembly display name and keyed "Name,token", for example
        /// "System.Foo,0aff". The comparer is case-insensitive, so tokens written in upper case in
        /// a config still match. A missing file throws from ReadAllLines, and two lines with the
        /// same name and token make ToDictionary throw.
        /// </summary>
        private Dictionary<string, AssemblyName> LoadDependenciesFile(string dependenciesFilePath)
        {
            return File.ReadAllLines(dependenciesFilePath)
                .Select(l => new AssemblyName(l))
                .ToDictionary(a => a.Name + "," + FormatHex(a.GetPublicKeyToken()), l => l, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides which config file the .NET Framework tool receives and stores it in
        /// hostAppConfig. With a pipe server and a build id, no merge happens. With no host files,
        /// the tool's own config is used. Otherwise the host files' dependentAssembly entries are
        /// merged into a copy saved under IntermediateDirectory. The result is false only when the
        /// source lacks an assemblyBinding node.
        /// </summary>
        private bool MergeAppConfig(string sourceFile, Dictionary<string, AssemblyName> dependencies)
        {
            // In this mode the first host file is used as is, and hostAppConfig keeps its previous
            // value when there are no host files.
            if (this.UsePipeServer && !string.IsNullOrEmpty(this.SolutionBuildId))
            {
                if (this.HostConfigurationFiles != null && this.HostConfigurationFiles.Length > 0)
                {
                    this.hostAppConfig = this.HostConfigurationFiles[0];
                }

                return true;
            }

            if (this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0)
            {
                this.hostAppConfig = sourceFile;
                return true;
            }

            // IntermediateDirectory must already exist here, because XmlDocument.Save does not
            // create directories. CreateProjectFile, which creates the directory, runs later.
            this.hostAppConfig = Path.Combine(this.IntermediateDirectory!, "postsharp.merged.app.config");

            var nameTable = new NameTable();
            var namespaceManager = new XmlNamespaceManager(nameTable);
            // The binding elements live in this namespace, so the XPath queries need the "a"
            // prefix mapped. Unprefixed names would match nothing.
            namespaceManager.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");

            var document = new XmlDocument(nameTable);
            document.Load(sourceFile);

            var assemblyBinding = (XmlElement?) document.SelectSingleNode("/configuration/runtime/a:assemblyBinding", namespaceManager);
            if (assemblyBinding == null)
            {
                this.logger.LogError("File '{0}' does not contain a node /configuration/runtime/assemblyBinding.", sourceFile);

                return false;
            }

            // Host files are processed in array order, and each one's surviving entries are
            // appended after whatever the tool config and earlier files already contain.
            foreach (var hostConfigurationFile in this.HostConfigurationFiles!)
            {
                this.logger.LogMessage("Merging assembly binding policy file {0}.", hostConfigurationFile);
                var document1 = new XmlDocument(nameTable);
                document1.Load(hostConfigurationFile);
                var appendedCount = 0;

                foreach (XmlElement dependentAssembly in document1.SelectNodes(
                             "/configuration/runtime/a:assemblyBinding/a:dependentAssembly",
                             namespaceManager)!)
                {
                    // Entries are copied by default. That covers those without assemblyIdentity,
                    // those not listed in dependencies.txt, those whose newVersion is missing or
                    // unparsable, and every entry when ProjectReferences is null.
                    var append = true;

                    var identity = (XmlElement?) dependentAssembly["assemblyIdentity"];
                    if (identity != null && this.ProjectReferences != null)
                    {
                        // If an assembly is both referenced and part of the .NET runtime, and references in PostSharp tools are redirected, references in projects must be redirected too.
                        var assemblyName = identity.GetAttribute("name");
                        if (assemblyName != null)
                        {
                            var publicKeyToken = identity.GetAttribute("publicKeyToken");
                            // Builds the same "name,token" key as LoadDependenciesFile, taking the
                            // token text straight from the publicKeyToken attribute.
                            if (dependencies.TryGetValue(assemblyName + "," + publicKeyToken,
                                    out var dependencyAssemblyName))
                            {
                                var newVersionString = dependentAssembly["bindingRedirect"]?.GetAttribute("newVersion");

                                if (newVersionString != null && Version.TryParse(newVersionString, out var newVersion))
                                {
                                    if (newVersion > dependencyAssemblyName.Version)
                                    {
                                        this.logger.LogVerbose("The project uses a system assembly of higher version: {0}.", assemblyName);

                                        List<Item> items = (from item in this.ProjectReferences
                                            where item.Metadata.TryGetValue("FusionName", out var fusionName) &&
                                                  fusionName.StartsWith(assemblyName + ",",
                                                      StringComparison.OrdinalIgnoreCase)
                                                  && new AssemblyName(fusionName) is var itemAssemblyName &&
                                                  itemAssemblyName != null &&
                                                  string.Equals(itemAssemblyName.Name, assemblyName,
                                                      StringComparison.OrdinalIgnoreCase) &&
                                                  string.Equals(FormatHex(itemAssemblyName.GetPublicKeyToken()),
                                                      publicKeyToken, StringComparison.OrdinalIgnoreCase) &&
                                                  itemAssemblyName.Version == newVersion
                                            select item).ToList();

                                        // Only a warning. append stays true, so the redirect is
                                        // still merged even though no directory is added to the
                                        // startup path.
                                        if (!items.Any())
                                        {
                                            this.logger.LogWarning(
                                                "A binding redirection was found for a system assembly '{0}, Version={1}, PublicKeyToken={2}', but no reference was found in the project.",
                                                assemblyName, newVersionString, publicKeyToken);
                                        }
                                        else
                                        {
                                            if (this.StartupPath == null)
                                            {
                                                this.StartupPath = new List<string>();
                                            }

                                            foreach (var item in items)
                                            {
                                                // Adds one directory per matching reference, so
                                                // several matches can add the same directory more
                                                // than once. Each entry later becomes its own /path
                                                // switch.
                                                this.StartupPath.Add(Path.GetDirectoryName(item.Value));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        append = false;
                                    }
                                }
                            }
                        }
                    }

                    if (append)
                    {
                        // ImportNode makes a deep copy owned by the target document. A node from
                        // document1 cannot be appended to document directly.
                        assemblyBinding.AppendChild(document.ImportNode(dependentAssembly, true));
                        appendedCount++;
                    }
                }

                this.logger.LogVerbose("Merged {0} dependentAssembly element(s) from {1}.", appendedCount,
                    hostConfigurationFile);
            }

            this.logger.LogVerbose("Saving merge file '{0}'.", this.hostAppConfig);
            // Overwrites any merged file left from an earlier build.
            document.Save(this.hostAppConfig);

            return true;
        }

        /// <summary>
        /// Lazy iterator that labels every item with its category, in this order:
        /// KnownFrameworkReference, WindowsSdkVersion, FrameworkReference, ResolvedTargetingPack,
        /// ProjectReference, OtherReference. Null arrays are skipped. Only the last two categories
        /// are filtered by file extension, so a value with no extension, or with ".lib", is dropped
        /// there.
        /// </summary>
        private IEnumerable<KeyValuePair<string, Item>> GetItems()
        {
            if (this.KnownFrameworkReferences != null)
            {
                foreach (var item in this.KnownFrameworkReferences)
                {
                    yield return new KeyValuePair<string, Item>("KnownFrameworkReference", item);
                }
            }

            if (this.WindowsSdkVersions != null)
            {
                foreach (var item in this.WindowsSdkVersions)
                {
                    yield return new KeyValuePair<string, Item>("WindowsSdkVersion", item);
                }
            }

            if (this.FrameworkReferences != null)
            {
                foreach (var item in this.FrameworkReferences)
                {
                    yield return new KeyValuePair<string, Item>("FrameworkReference", item);
                }
            }

            if (this.ResolvedTargetingPacks != null)
            {
                foreach (var item in this.ResolvedTargetingPacks)
                {
                    yield return new KeyValuePair<string, Item>("ResolvedTargetingPack", item);
                }
            }

            if (this.ProjectReferences != null)
            {
                foreach (var item in this.ProjectReferences)
                {
                    if (assemblyExtensions.Contains(Path.GetExtension(item.Value)))
                    {
                        // Only keep assemblies because PostSharp can't handle native ProjectReferences.
                        yield return new KeyValuePair<string, Item>("ProjectReference", item);
                    }
                }
            }

            if (this.OtherReferences != null)
            {
                foreach (var item in this.OtherReferences)
                {
                    if (assemblyExtensions.Contains(Path.GetExtension(item.Value)))
                    {
                        // Only keep assemblies because PostSharp can't handle native ProjectReferences.
                        yield return new KeyValuePair<string, Item>("OtherReference", item);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when IgnoreError is set or ExitCode is 0. A missing ToolsDirectory or
        /// InputAssembly throws ArgumentException. A cancelled token throws
        /// OperationCanceledException at the explicit checkpoints. Other failures log an error and
        /// return false. The order matters: extract tools, merge the config, set implicit
        /// properties, then build arguments and run.
        /// </summary>
        public bool Execute(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(this.ToolsDirectory))
            {
                throw new ArgumentException("The ToolDirectory property has not been specified.");
            }

            if (string.IsNullOrWhiteSpace(this.InputAssembly))
            {
                throw new ArgumentException("The InputAssembly property has not been specified.");
            }

            // Probes the running runtime for the generic WeakReference type. If it is absent, the
            // build stops with an error before anything is extracted.
            if (Type.GetType("System.WeakReference`1", false) == null)
            {
                this.logger.LogError("You need to have .NET Framework 4.5 or later installed in order to run PostSharp 4.0.");
                return false;
            }

            if (!buildToolsHelper.Extract(cancellationToken))
            {
                return false;
            }

            var toolPath = buildToolsHelper.GetToolPath(UsePipeServer, ProcessorArchitecture);

            // ToolsFramework must be set by now. Only a tool that does not target NetCoreApp gets
            // the app.config merge and the architecture checks.
            if (this.ToolsFramework!.Framework != FrameworkConstants.FrameworkIdentifiers.NetCoreApp)
            {
                // dependencies.txt is read from the tool's own folder and lists the assembly
                // versions the tool itself was built against.
                var dependenciesPath = Path.Combine(Path.GetDirectoryName(toolPath)!, "dependencies.txt");
                var dependencies = this.LoadDependenciesFile(dependenciesPath);

                // The tool's config is the executable path plus ".config", for example "tool.exe"
                // becomes "tool.exe.config".
                if (!this.MergeAppConfig(toolPath + ".config", dependencies))
                {
                    return false;
                }

                // The switch works on the upper-cased value, so "x64", "X64" and "x64" spelled in
                // any case all hit the same case. A value such as "Itanium" reaches the default
                // branch and fails the build.
                switch (this.ProcessorArchitecture?.ToUpperInvariant())
                {
                    case "X86":
                        // 32-bit version can always be launched
                        break;

                    case "" or null or "ANYCPU":
                        // AnyCpu
                        // We are returning 64-bit version since 32-bit version can always be launched
                        break;

                    case "X64":
                        // An x64 project can be built when the process runs under WOW64 or the OS
                        // is X64 or Arm64. Only a plain 32-bit OS is rejected.
                        if (!IsWow64() && !IsAmd64() && !IsArm64())
                        {
                            this.logger.LogError("Cannot build x64 projects on a 32-bit operating system.");
                            return false;
                        }

                        break;

                    case "ARM64":
                        if (!IsArm64())
                        {
                            this.logger.LogError("Cannot build ARM64 projects on non-ARM64 operating system.");
                            return false;
                        }

                        break;

                    default:
                        this.logger.LogError(
                            "Invalid value for task property ProcessorArchitecture. Valid values are: 'x86', 'x64', 'arm64',  ''.");
                        return false;
                }
            }

            // Must run before GetCommandLineArguments, because CreateProjectFile writes
            // Properties, including the values set here, into the generated project file.
            this.SetImplicitProjectProperties(cancellationToken);

            this.logger.LogVerbose(isProcessUnattendedLog ?? string.Empty);
            // The flag is cleared in both branches, and the verbose message records whether
            // unattended detection was the reason. The cleared value feeds the later GetToolPath
            // call and the pipe-only switches.
            if (UsePipeServer)
            {
                if (isProcessUnattended)
                {
                    this.logger.LogVerbose("PostSharp pipe server disabled because the build is unattended.");
                    UsePipeServer = false;
                }
                else
                {
                    this.logger.LogVerbose(
                        "PostSharp pipe server disabled because it is supported on .NET Framework only.");
                    UsePipeServer = false;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            var cancellationProvider = SystemServiceLocator.GetService<ISystemCancellationProvider>(true);

            // Usings dispose in reverse order, so the token registration is removed before the
            // named cancellation object is disposed. Until then, cancelling the token signals the
            // object that the child process watches through /cancel.
            using (var cancellation = cancellationProvider.Create(this.cancellationSemaphoreName))
            using (cancellationToken.Register(() => cancellation.Cancel()))
            {
                if (UsePipeServer)
                {
                    using (var client = new PipeClient(this.logger, toolPath, this.ProcessorArchitecture, this.PipeTimeout))
                    {
                        this.ExitCode = client.Execute(this.GetCommandLineArguments().ToArray(), cancellationToken);
                    }
                }
                else
                {
                    // Recomputed because UsePipeServer may have changed since the first
                    // GetToolPath call.
                    toolPath = buildToolsHelper.GetToolPath(UsePipeServer, ProcessorArchitecture);
                    var toolFolder = Path.GetDirectoryName(toolPath)!;

                    int exitCode;

                    // Each resolver check returns false on failure, and Execute returns false
                    // right after it. The stopwatch is never reset, so every "Elapsed" message
                    // shows the total time since this point, not the time of one step.
                    if (this.ToolsFramework?.Framework == FrameworkConstants.FrameworkIdentifiers.NetCoreApp)
                    {
                        Stopwatch stopwatch = new Stopwatch();
                        stopwatch.Start();

                        var netCoreResolver = new NetCoreResolver(this);

                        if (!netCoreResolver.EnsureProcessorArchitectureCompatible())
                        {
                            return false;
                        }

                        if (!netCoreResolver.EnsureRuntimePlatformCompatible())
                        {
                            return false;
                        }

                        var netCoreRoot = netCoreResolver.GetDotNetRoot();

                        if (!netCoreResolver.GetNetCoreSdkVersion(out var netCoreSdkVersion, cancellationToken))
                        {
                            Logger.LogError($"Unable to detect version of .NET Core SDK ({netCoreResolver.GetRuntimeIdentifier()}). " +
                                $"PostSharp supports .NET Core SDK {NetCoreConstants.MinimumSupportedSdkVersion} or later. ");
                            return false;
                        }

                        Logger.LogDiagnosticMessage($"Detected .NET Core SDK: {netCoreSdkVersion}");

                        if (!netCoreResolver.EnsureTargetNetCoreSdkInstalled(netCoreSdkVersion, cancellationToken))
                        {
                            return false;
                        }

                        if (!netCoreResolver.EnsureSdkCompatible(netCoreSdkVersion))
                        {
                            return false;
                        }

                        // Parsed with the default name provider. An unrecognized moniker yields a
                        // framework marked IsUnsupported, which stops the build here.
                        var parsedTargetFramework = NuGet.Frameworks.NuGetFramework.Parse(this.TargetFramework, NuGet.Frameworks.DefaultFrameworkNameProvider.Instance);
                        if (parsedTargetFramework == null || parsedTargetFramework.IsUnsupported)
                        {
                            Logger.LogError("Unable to start PostSharp due to unsupported target framework: " + this.TargetFramework);
                            return false;
                        }

                        if (!netCoreResolver.EnsureTargetFrameworkCompatible(parsedTargetFramework))
                        {
                            return false;
                        }

                        if (!netCoreResolver.GetRuntimeFrameworkNames(out var frameworkNames))
                        {
                            logger.LogError("Unable to start PostSharp due to previous error encountered while determining .NET Core runtime name.");
                            return false;
                        }

                        // Besides success, this yields the list of installed frameworks, used
                        // later for the deps file, and the roll-forward kind, used later for the
                        // dotnet arguments.
                        if (!netCoreResolver.GetRuntimeFrameworkVersion(netCoreSdkVersion, frameworkNames, out var otherFrameworks, out var netCoreRollForward, cancellationToken))
                        {
                            logger.LogError("Unable to start PostSharp due to previous error encountered while determining Microsoft.NETCore.App runtime version.");
                            return false;
                        }

                        if (!netCoreResolver.GetPrimaryBuildRuntime(otherFrameworks, out var buildFramework))
                        {
                            logger.LogError("Unable to start PostSharp due to inability to determine primary .NET Core runtime name.");
                            return false;
                        }

                        var runtimeIdentifier = netCoreResolver.GetRuntimeIdentifier();

                        Logger.LogDiagnosticMessage($"Elapsed {stopwatch.ElapsedMilliseconds} ms (netcore resolution)");

                        // Each runtime is logged as "{Name; Version; Directory  }" on its own
                        // indented line.
                        Logger.LogDiagnosticMessage("Detected .NET Core runtimes:\n    " + string.Join("\n    ", otherFrameworks.Select(x => $"{{{x.Name}; {x.Version}; {x.Directory}  }}")));

                        var nativeFramework = netCoreResolver.ResolveNativeFramework(buildFramework, netCoreSdkVersion);
                        logger.LogVerbose("Detected native framework: " + nativeFramework.GetShortFolderName());

                        // Override native framework if necessary
                        if (!DefaultCompatibilityProvider.Instance.IsCompatible(nativeFramework, parsedTargetFramework) &&
                            nativeFramework.HasPlatform && parsedTargetFramework.HasPlatform && StringComparer.Ordinal.Equals(nativeFramework.Platform, parsedTargetFramework.Platform) &&
                            parsedTargetFramework.Framework == FrameworkConstants.FrameworkIdentifiers.NetCoreApp &&
                            // Environment variable that allows overriding behavior to fall back to default logic
                            !StringComparer.OrdinalIgnoreCase.Equals(Environment.GetEnvironmentVariable("POSTSHARPHOST_DISABLE_NATIVE_FRAMEWORK_OVERRIDE"), "True"))
                        {
                            var targetedNativeFramework = new NuGetFramework(
                                nativeFramework.Framework,
                                nativeFramework.Version < parsedTargetFramework.Version ? parsedTargetFramework.Version : nativeFramework.Version,
                                nativeFramework.Platform,
                                nativeFramework.PlatformVersion < parsedTargetFramework.PlatformVersion
                                    ? parsedTargetFramework.PlatformVersion
                                    : nativeFramework.PlatformVersion);

                            // Only the warning is controlled by this second variable; the override
                            // itself still applies.
                            if (!StringComparer.OrdinalIgnoreCase.Equals(Environment.GetEnvironmentVariable("POSTSHARPHOST_DISABLE_NATIVE_FRAMEWORK_OVERRIDE_WARNING"), "True"))
                            {
                                logger.LogDiagnosticWarning(
                                    $"Native framework {nativeFramework} is not compatible with target framework {parsedTargetFramework}. " +
                                    $"Overriding native framework to {targetedNativeFramework}. The build may fail if your aspect code " +
                                    $"executes Windows API that is not available on the current machine");
                            }

                            nativeFramework = targetedNativeFramework;
                        }

                        var dependencyRestorer = new BuildTimeDependencyRestorer(
                            this, netCoreResolver.GetDotNetCliCommand(),
                            new IBuildTimeDependencySource[]
                            {
                                new CompilerDependencySource(this)
                            });

                        // On success, fallbackPackageDirectory is produced, which the runtime
                        // directory builder later consumes.
                        if (!dependencyRestorer.Restore(
                                netCoreSdkVersion, runtimeIdentifier!, toolFolder,
                                nativeFramework, out var fallbackPackageDirectory, cancellationToken))
                        {
                            logger.LogError(
                                "Unable to start PostSharp due to previous error encountered while creating fallback package directory.");
                            return false;
                        }

                        Logger.LogDiagnosticMessage(
                            $"Elapsed {stopwatch.ElapsedMilliseconds} ms (dependency restore)");

                        // These monikers overwrite any caller-supplied values under the same keys.
                        // They are stored after SetImplicitProjectProperties but before the
                        // arguments are built, so they still reach the project file.
                        var nativeFrameworkMoniker = nativeFramework.DotNetFrameworkName;
                        var nativePlatformMoniker = nativeFramework.DotNetPlatformName;
                        logger.LogVerbose("Overriding project property: NativeFrameworkMoniker={0}", nativeFrameworkMoniker);
                        logger.LogVerbose("Overriding project property: NativePlatformMoniker={0}", nativePlatformMoniker);

                        this.Properties["NativeFrameworkMoniker"] = nativeFrameworkMoniker;
                        this.Properties["NativePlatformMoniker"] = nativePlatformMoniker;

                        var projectDepsBuilder = new ProjectDepsBuilder(this);
                        string toolDepsPath = buildToolsHelper.GetToolDepsPath();

                        // Produces the project-specific version and deps.json file, both handed to
                        // CompilerRuntimeDirectoryBuilder.Build.
                        if (!projectDepsBuilder.Build(otherFrameworks, toolDepsPath,
                                nativeFramework, parsedTargetFramework, out var projectSpecificVersion,
                                out var projectSpecificDepsJsonFile, cancellationToken))
                        {
                            logger.LogError(
                                "Unable to start PostSharp due to previous error encountered while generating compiler's deps.json.");
                            return false;
                        }

                        Logger.LogDiagnosticMessage(
                            $"Elapsed {stopwatch.ElapsedMilliseconds} ms (project deps build)");
                        // The target of "dotnet exec" is the tool's file name inside
                        // IntermediateDirectory, not the extracted toolPath.
                        var intermediateOutput = Path.Combine(this.IntermediateDirectory!,
                            Path.GetFileName(toolPath));

                        var runtimeDirectoryBuilder = new CompilerRuntimeDirectoryBuilder(this);
                        if (!runtimeDirectoryBuilder.Build(netCoreSdkVersion, runtimeIdentifier!, nativeFramework,
                                toolDepsPath, fallbackPackageDirectory, projectSpecificDepsJsonFile,
                                projectSpecificVersion, toolFolder, toolPath, cancellationToken))
                        {
                            logger.LogError("Compiler runtime folder was not successfully built in \"" +
                                            this.IntermediateDirectory + "\".");
                            return false;
                        }

                        Logger.LogDiagnosticMessage($"Elapsed {stopwatch.ElapsedMilliseconds} ms (runtime directory build)");

                        var argsString = this.GenerateDotNetCliArgsString(
                            netCoreSdkVersion, netCoreRoot, netCoreRollForward, intermediateOutput);
                        // The trace categories reach the child through an environment variable,
                        // joined with ";" and not trimmed, for example ["A","B"] gives "A;B".
                        // InvokeTool returning false ends the build regardless of IgnoreError.
                        if (!ToolInvocationHelper.InvokeTool(logger, netCoreResolver.GetDotNetCliCommand(), argsString,
                                null, cancellationToken, out exitCode,
                                new (string Key, string Value)[]
                                {
                                    ("POSTSHARP_ENVIRONMENT_TRACE", string.Join(";", this.TraceCategories)),
                                }))
                        {
                            return false;
                        }

                        Logger.LogDiagnosticMessage($"Elapsed {stopwatch.ElapsedMilliseconds} ms (compiler)");

                        // A non-zero code is only logged here. Whether the build fails is decided
                        // by the final return.
                        if (exitCode != 0)
                        {
                            this.logger.LogMessage("The process {0} exited with code {1}.", netCoreResolver.GetDotNetCliCommand(),
                                exitCode);
                        }
                    }
                    else
                    {
                        // Runs up to three attempts. /allowrecovery is passed on attempts 1 and 2
                        // only. For example: attempt 1 exits with 15, so it retries; attempt 2
                        // exits with the antivirus code, so attempt 3 runs with /noavdet and
                        // without /allowrecovery. Attempt 3's code is final whatever it is. Each
                        // attempt rebuilds the arguments, which rewrites the project file.
                        bool disableAntivirusDetection = false;
                        exitCode = -1;
                        for (int attempt = 1; attempt <= 3; attempt++)
                        {
                            bool canRestartOnIntermittentFailure = attempt < 3;
                            string argsString = this.GenerateCompilerCommandLineArgsString(
                                null, canRestartOnIntermittentFailure, disableAntivirusDetection);

                            if (!ToolInvocationHelper.InvokeTool(logger, toolPath, argsString, null, cancellationToken,
                                    out exitCode,
                                    new (string Key, string Value)[]
                                    {
                                        ("POSTSHARP_ENVIRONMENT_TRACE", string.Join(";", this.TraceCategories)),
                                    }))
                            {
                                return false;
                            }

                            if (exitCode == IntermittentRuntimeFailureErrorCode)
                            {
                                logger.LogWarning(
                                    "Encountered intermittent runtime failure... attempting to restart.");
                            }
                            else if (exitCode == BuildClient.AntivirusDetectedErrorCode)
                            {
                                // Stays true for every later attempt once set.
                                disableAntivirusDetection = true;
                                logger.LogWarning(
                                    "Encountered antivirus detection error code... attempting to restart with detection disabled.");
                                logger.LogWarning("Please consider adding an exception rule for \"" + toolPath + "\".");
                            }
                            else
                            {
                                if (exitCode != 0)
                                {
                                    logger.LogMessage(
                                        "The process {0} exited with code {1}.", toolPath, exitCode);
                                }

                                break;
                            }
                        }
                    }

                    this.ExitCode = exitCode;
                }

                // Checked after either tool path, so a NetCoreApp run returning this code also
                // logs the runtime error.
                if (this.ExitCode == BuildClient.InvalidNetFrameworkRuntimeErrorCode)
                {
                    this.logger.LogError(
                        "Unable to detect compatible .NET Framework runtime version to execute PostSharp. " +
                        "Please make sure .NET Framework 4.7.2 or later is installed on the machine.");
                }
            }

            return this.IgnoreError || ExitCode == 0;
        }

        /// <summary>
        /// VsixVersion is added only when the caller did not already provide it, while
        /// IntermediateDirectory is always overwritten. InstalledFrameworksFilePath is whatever
        /// path InstalledFrameworksFileBuilder.Build returns.
        /// </summary>
        private void SetImplicitProjectProperties(CancellationToken cancellationToken)
        {
            if (!this.Properties.ContainsKey("VsixVersion") && this.VsixVersion != null)
            {
                this.Properties["VsixVersion"] = this.VsixVersion;
            }

            this.Properties["IntermediateDirectory"] = this.IntermediateDirectory!;
            this.Properties["InstalledFrameworksFilePath"] = new InstalledFrameworksFileBuilder(this).Build(cancellationToken);
        }

        /// <summary>
        /// Splits the arguments in two. "/config" and "/path", each with the one value after it,
        /// plus the extra switches go first; everything else goes after. For example, [in.dll,
        /// p.config, /NoLogo, /config, c.config, /path, d1] gives "/config c.config /path d1 /ctdir
        /// &lt;dir&gt; in.dll p.config /NoLogo".
        /// </summary>
        private string GenerateCompilerCommandLineArgsString(Dictionary<string, string>? additionalProperties = null,
            bool allowIntermittentFailureRecovery = false,
            bool disableAntivirusDetection = false)
        {
            var invocationCommand = new CommandLineBuilder();
            var appendedCommand = new CommandLineBuilder();

            var isFollowedByPath = false;
            foreach (var arg in this.GetCommandLineArguments())
            {
                // Migrate to Compiler 6.8 that doesn't support paths after /path switch due to CommandLineParser shortcomings
                var argExpectsPathAfterItSwitch = string.Equals(arg, "/config", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(arg, "/path", StringComparison.OrdinalIgnoreCase);
                // && binds tighter than ||, so an argument starting with "@" always goes to the
                // trailing part, even right after /config or /path.
                if (!argExpectsPathAfterItSwitch && !isFollowedByPath || arg.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                {
                    appendedCommand.Append(arg);
                }
                else
                {
                    invocationCommand.Append(arg);
                }
                // Looks only one argument ahead, so each of these switches is assumed to take
                // exactly one value.
                isFollowedByPath = argExpectsPathAfterItSwitch;
            }

            if (additionalProperties != null)
            {
                foreach (var kvp in additionalProperties)
                {
                    // Each extra property becomes "/P:Key=Value" with no quoting of its own.
                    invocationCommand.Append("/P:" + kvp.Key + "=" + kvp.Value);
                }
            }

            if (allowIntermittentFailureRecovery)
            {
                invocationCommand.Append("/allowrecovery");
            }

            if (disableAntivirusDetection)
            {
                invocationCommand.Append("/noavdet");
            }

            // This is here for consistency; it's defaulted by the client code already if not passed.
            invocationCommand.Append("/ctdir");
            // Passes the grandparent directory of this assembly's location. For example,
            // ".../tools/net472/Client.dll" gives ".../tools".
            invocationCommand.Append(Path.GetDirectoryName(Path.GetDirectoryName(
                this.GetType().GetTypeInfo().Assembly.Location)!)!);

            string invocationCommandStr = invocationCommand.ToString(" ", true);
            string appendedCommandStr = appendedCommand.ToString(" ", true);

            // The invocation part always comes first, separated from the rest by one space.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", invocationCommandStr, appendedCommandStr);
        }

        /// <summary>
        /// Builds the full "dotnet" argument string. A non-null root override becomes a single
        /// "/P:NetCoreRootOverride=&lt;root&gt;" property through a one-element dictionary. The
        /// result is "exec", then the roll-forward option, then ToolsRuntimeOptions verbatim, then
        /// the quoted tool path, then the compiler arguments.
        /// </summary>
        private string GenerateDotNetCliArgsString(NuGetVersion netCoreSdkVersion, string? netCoreRootOverride,
            NetCoreRollForwardKind? rollForwardBehavior, string finalToolPath)
        {
            var argsString = this.GenerateCompilerCommandLineArgsString(
                netCoreRootOverride != null
                    ? new[]
                    {
                        new
                        {
                            Name = "NetCoreRootOverride",
                            Value = netCoreRootOverride
                        }
                    }.ToDictionary(x => x.Name, x => x.Value)
                    : null);

            var builder = new List<string>(8);
            builder.Add("exec");

            if (rollForwardBehavior != null)
            {
                // SDKs below 3.0 get the numeric option. "3.0.0-a" sorts before other 3.0.0
                // prereleases such as "3.0.0-preview", so those already use "--roll-forward". For
                // example, SDK 2.2.402 with Major gives "--roll-forward-on-no-candidate-fx 2", and
                // Disable or other kinds give 0.
                if ((netCoreSdkVersion as SemanticVersion) < NuGetVersion.Parse("3.0.0-a"))
                {
                    var rollForwardOnNoCandidateFxBehavior = rollForwardBehavior switch
                    {
                        NetCoreRollForwardKind.Minor or NetCoreRollForwardKind.LatestMinor => 1,
                        NetCoreRollForwardKind.Major or NetCoreRollForwardKind.LatestMajor => 2,
                        _ => 0,
                    };
                    builder.Add("--roll-forward-on-no-candidate-fx");
                    builder.Add(rollForwardOnNoCandidateFxBehavior.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    builder.Add("--roll-forward");
                    // Uses the enum member name, for example "--roll-forward LatestMinor".
                    builder.Add(rollForwardBehavior.ToString()!);
                }
            }

            if (!string.IsNullOrEmpty(ToolsRuntimeOptions))
            {
                builder.Add(ToolsRuntimeOptions);
            }

            builder.Add("\"" + finalToolPath + "\"");
            builder.Add(argsString);

            return string.Join(" ", builder);
        }

        /// <summary>
        /// Walks from ProjectDirectory up to the root, where GetDirectoryName returns null. Each
        /// found postsharp.config is inserted at index 0, so the outermost ancestor comes first.
        /// For example, configs in C:\a and C:\a\b give [C:\a\postsharp.config,
        /// C:\a\b\postsharp.config]. Explicit Projects are appended after them.
        /// </summary>
        private List<string> GetProjects()
        {
            var projectConfigFiles = new List<string>();

            if (this.ProjectDirectory != null)
            {
                string directory = this.ProjectDirectory;
                while (directory != null)
                {
                    var configFilePath = Path.Combine(directory, "postsharp.config");
                    if (File.Exists(configFilePath))
                    {
                        projectConfigFiles.Insert(0, configFilePath);
                    }

                    directory = Path.GetDirectoryName(directory)!;
                }
            }

            if (this.Projects != null)
            {
                foreach (var project in this.Projects)
                {
                    projectConfigFiles.Add(project);
                }
            }

            return projectConfigFiles;
        }

        /// <summary>
        /// Doubles braces, so "a{b}" becomes "a{{b}}". It is applied to property and item values
        /// only, not to metadata or Using file paths.
        /// </summary>
        private static string EscapeProjectAttribute(string value)
        {
            return value.Replace("{", "{{").Replace("}", "}}");
        }

        /// <summary>
        /// Writes the generated XML project into IntermediateDirectory and returns its full path.
        /// Properties with blank values are skipped. Items carry their category as Name, and their
        /// metadata become attributes. Add-ins come before the discovered config files in the Using
        /// list. Any previous file at that path is overwritten.
        /// </summary>
        private string CreateProjectFile()
        {
            var project = new XDocument(
                new XElement(
                    XName.Get("Project", "http://schemas.postsharp.org/1.0/configuration"),
                    new XAttribute(XName.Get("OverridesDefaultProject"), "true")
                    ));

            if (this.ProjectDirectory != null)
            {
                project.Root!.SetAttributeValue(XName.Get("ReferenceDirectory"), this.ProjectDirectory);
            }

            if (this.Properties != null)
            {
                foreach (var property in this.Properties)
                {
                    if (!string.IsNullOrWhiteSpace(property.Value))
                    {
                        project.Root!.Add(new XElement(
                            XName.Get("Property", "http://schemas.postsharp.org/1.0/configuration"),
                            new XAttribute(XName.Get("Name"), property.Key),
                            new XAttribute(XName.Get("Value"), EscapeProjectAttribute(property.Value))));
                    }
                }
            }

            foreach (var item in this.GetItems())
            {
                var element =
                    new XElement(
                        XName.Get("Item", "http://schemas.postsharp.org/1.0/configuration"));
                element.SetAttributeValue(XName.Get("Name"), item.Key);
                element.SetAttributeValue(XName.Get("Value"), EscapeProjectAttribute(item.Value.Value));

                foreach (var metadata in item.Value.Metadata)
                {
                    // SetAttributeValue replaces an existing attribute, so metadata named "Name"
                    // or "Value" would overwrite the two just set. Keys must also be valid XML
                    // names.
                    element.SetAttributeValue(XName.Get(metadata.Key), metadata.Value);
                }

                project.Root!.Add(element);
            }

            if (this.AddIns != null)
            {
                foreach (var addIn in this.AddIns)
                {
                    project.Root!.Add(
                        new XElement(XName.Get("Using", "http://schemas.postsharp.org/1.0/configuration"),
                            new XAttribute(XName.Get("File"), addIn)));
                }
            }

            foreach (var configPath in this.GetProjects())
            {
                project.Root!.Add(
                    new XElement(XName.Get("Using", "http://schemas.postsharp.org/1.0/configuration"),
                        new XAttribute(XName.Get("File"),
                            configPath)));
            }

            var projectFilePath = Path.GetFullPath(Path.Combine(this.IntermediateDirectory!, "postsharp.config"));
            var projectFileContent = project.ToString();
            this.Logger.LogVerbose("Generated the following project file in " + projectFilePath + ":\n" +
                                   projectFileContent);

            if (!Directory.Exists(this.IntermediateDirectory))
            {
                // Creates all missing parent directories as well.
                Directory.CreateDirectory(this.IntermediateDirectory!);
            }

            File.WriteAllText(projectFilePath, projectFileContent);
            return projectFilePath;
        }

        /// <summary>
        /// Builds the full argument list. The input assembly comes first and the generated project
        /// file second. Value switches are emitted as separate pairs, and "/cancel:&lt;name&gt;" is
        /// always last. Calling this method has a side effect: CreateProjectFile rewrites the
        /// project file each time.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            var args = new List<string>(16);
            // The position of input assembly must be consistent with PostSharp' `CommandDispatcher.ExtractNamedParameters()`.
            args.Add(this.InputAssembly!);

            args.Add(this.CreateProjectFile());

            if (this.AllowRemoteExecution)
            {
                args.Add("/AllowRemote");
            }

            if (this.NoLogo)
            {
                args.Add("/NoLogo");
            }

            if (this.AttachDebugger)
            {
                args.Add("/Attach");
            }

            if (this.RequiresVsix)
            {
                args.Add("/RequiresVsix");

                if (!string.IsNullOrEmpty(this.VsixVersion))
                {
                    args.Add("/VsixVersion:" + this.VsixVersion);
                }
            }

            if (!string.IsNullOrEmpty(this.License))
            {
                // The license text has all whitespace removed before becoming "/L:<text>".
                args.Add(string.Format(CultureInfo.InvariantCulture, "/L:{0}",
                    CleanLicenseString(this.License!)));
            }

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
            {
                args.Add(string.Format(CultureInfo.InvariantCulture, "/C:{0}", this.CompatibilityLevel));
            }

            if (this.TraceCategories != null)
            {
                foreach (var trace in this.TraceCategories)
                {
                    // Example: " Foo\n" becomes "/T:Foo". An entry that is only whitespace still
                    // yields "/T:".
                    var t = trace.Trim(trimmableChars);

                    args.Add(string.Format(CultureInfo.InvariantCulture, "/T:{0}", t));
                }
            }

            if (this.BenchmarkCategories != null)
            {
                foreach (var benchmark in this.BenchmarkCategories)
                {
                    var b = benchmark.Trim(trimmableChars);

                    args.Add(string.Format(CultureInfo.InvariantCulture, "/B:{0}", b));
                }
            }

            if (!string.IsNullOrEmpty(this.BenchmarkKind))
            {
                args.Add("/bk");
                args.Add(this.BenchmarkKind!);
            }

            if (!string.IsNullOrEmpty(this.BenchmarkOutputFile))
            {
                args.Add("/bo");
                args.Add(this.BenchmarkOutputFile!);
            }

            if (this.BinaryDirectory != null)
            {
                args.Add("/dbin");
                args.Add(this.BinaryDirectory);
            }

            if (this.CacheDirectory != null)
            {
                args.Add("/dcch");
                args.Add(this.CacheDirectory);
            }

            if (this.SpoolDirectory != null)
            {
                args.Add("/dspl");
                args.Add(this.SpoolDirectory);
            }

            if (this.ConfigDirectory != null)
            {
                args.Add("/dcfg");
                args.Add(this.ConfigDirectory);
            }

            if (this.UserConfigDirectory != null)
            {
                args.Add("/ducfg");
                args.Add(this.UserConfigDirectory);
            }

            if (this.TempDirectory != null)
            {
                args.Add("/dtmp");
                args.Add(this.TempDirectory);
            }

            if (this.LogDirectory != null)
            {
                args.Add("/dlog");
                args.Add(this.LogDirectory);
            }

            if (this.DependencyDirectory != null)
            {
                args.Add("/ddep");
                args.Add(this.DependencyDirectory);
            }

            if (this.FailOnUnexpectedMessage)
            {
                args.Add("/u");
            }

            if (this.ExpectedMessages != null)
            {
                foreach (var message in this.ExpectedMessages)
                {
                    // The doubled braces print literal braces, so message "X1" logs as "{X1}".
                    this.logger.LogVerbose("Message {{{0}}} will be expected.", message.Trim(trimmableChars));
                    args.Add(string.Format(CultureInfo.InvariantCulture, "/E:{0}", message.Trim(trimmableChars)));
                }
            }

            if (this.DisabledMessages != null)
            {
                foreach (var message in this.DisabledMessages)
                {
                    args.Add(string.Format(CultureInfo.InvariantCulture, "/D:{0}",
                        message.Trim(trimmableChars)));
                }
            }

            if (this.EscalatedMessages != null)
            {
                foreach (var message in this.EscalatedMessages)
                {
                    args.Add(string.Format(CultureInfo.InvariantCulture, "/S:{0}", message.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.MetricsFile))
            {
                args.Add(string.Format(CultureInfo.InvariantCulture, "/M:{0}", this.MetricsFile));
            }

            // Set only by MergeAppConfig, so only the .NET Framework path can emit this pair.
            if (!string.IsNullOrEmpty(this.hostAppConfig))
            {
                args.Add(string.Format(CultureInfo.InvariantCulture, "/config"));
                args.Add(this.hostAppConfig!);
            }

            // The build id and app-domain key are sent only while the pipe server is still
            // enabled.
            if (this.UsePipeServer)
            {
                if (!string.IsNullOrEmpty(this.SolutionBuildId))
                {
                    args.Add("/buildId");
                    args.Add(this.SolutionBuildId!);
                }

                if (!string.IsNullOrEmpty(this.AppDomainKey))
                {
                    args.Add("/appDomainKey");
                    args.Add(this.AppDomainKey!);
                }
            }

            if (this.StartupPath != null)
            {
                foreach (var path in this.StartupPath)
                {
                    // Blank or whitespace-only entries are skipped, so no "/path" is left without
                    // a value.
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        args.Add("/path");
                        args.Add(path);
                    }
                }
            }

            args.Add("/cancel:" + this.cancellationSemaphoreName);

            return args;
        }

        /// <summary>
        /// Removes every character that char.IsWhiteSpace accepts, including line breaks. For
        /// example, "AB CD\r\nEF" becomes "ABCDEF".
        /// </summary>
        private static string CleanLicenseString(string s)
        {
            var builder = new StringBuilder(s.Length);

            foreach (var c in s)
            {
                if (!char.IsWhiteSpace(c))
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }
    }
}
