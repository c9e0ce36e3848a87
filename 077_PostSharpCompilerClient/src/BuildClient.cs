/*
 * Runs one build step of an external compiler tool. Execute validates the inputs and the processor
 * architecture and fills build properties. It then merges assembly-binding config files into a
 * cached temp file, writes a project XML file into IntermediateDirectory and builds the argument
 * list. Finally it runs the tool either through a pipe client or as a child process; for
 * netcoreapp tool frameworks the child process runs under dotnet.exe with a chosen runtime
 * version. Execute must set mustInstallVsix and hostAppConfig before GetCommandLineArguments reads
 * them. A static cache shares detected runtime versions across instances, and a per-instance named
 * semaphore, whose name is passed as /cancel:, carries cancellation to the tool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using NuGet.Versioning;
using PostSharp.Compiler.Client.Pipe;
using Version = System.Version;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Each instance builds one input assembly. ExitCode and the generated files reflect the last
    /// call to Execute.
    /// </summary>
    public sealed class BuildClient
    {
        /// <summary>
        /// Maps a TargetFramework string such as "netcoreapp2.1" to the runtime version detected
        /// for it. It is static, so every instance in the process reuses a detection, and it is
        /// concurrent because instances may run on several threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> netCoreRuntimeCache =
            new ConcurrentDictionary<string, string>();

        private const string dotNetCliExecutable = "dotnet.exe";
        private const string dotNetCliListRuntimes = "--list-runtimes";
        private const string netCoreAppFrameworkPrefix = "netcoreapp";
        private const string netCoreBuildRuntimeName = "Microsoft.NETCore.App";
        private const string PostSharpConfigurationNamespace = "http://schemas.example/1.0/configuration";

        private readonly ILogger logger;

        /// <summary>
        /// Set by Execute through GetMustInstallVsix and read by GetCommandLineArguments, where
        /// true adds the /InstallVsx switch.
        /// </summary>
        private bool mustInstallVsix;
        /// <summary>
        /// Stripped from both ends of trace categories and message IDs before they are turned into
        /// switches.
        /// </summary>
        private static readonly char[] trimmableChars = { ' ', '\t', '\f', '\n', '\r' };

        /// <summary>
        /// Returns false when RequiresVsix is off or VsixVersion parses as a version. A parsed
        /// version only triggers a warning when its major.minor is below 6.0. For example, "5.9"
        /// warns, while "6.0.1" does not because build and revision are ignored. It returns true
        /// only when a VSIX is required and VsixVersion is null or unparsable.
        /// </summary>
        private bool GetMustInstallVsix()
        {
            if (!this.RequiresVsix)
            {
                return false;
            }

            if (Version.TryParse(this.VsixVersion, out Version vsixVersion))
            {
                Version productVersion = Version.Parse("6.0.11.0");

                if (vsixVersion.Major < productVersion.Major || (vsixVersion.Major == productVersion.Major && vsixVersion.Minor < productVersion.Minor))

                {
                    this.logger.LogWarning("The version of PostSharp Tools for Visual Studio ({0}) is older than the version of the PostSharp NuGet package ({1}) in this project.", this.VsixVersion, "6.0.11.0");
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Computed once per AppDomain by the static constructor. When true, Execute turns off the
        /// pipe server.
        /// </summary>
        private static readonly bool isProcessUnattended;
        /// <summary>
        /// Explanation produced by the detection, logged verbosely in every Execute call.
        /// </summary>
        private static readonly string isProcessUnattendedLog;

        static BuildClient()
        {
            isProcessUnattended = ProcessUtilities.DetectUnattendedProcess(out isProcessUnattendedLog);
        }

        // Client-side cancellation semaphore name
        private readonly string cancellationSemaphoreName = $"Local\\postsharp-cancel-{Guid.NewGuid()}";

        /// <summary>
        /// Lists start empty rather than null, but all are settable. GetCommandLineArguments checks
        /// each list for null before use.
        /// </summary>
        public BuildClient(ILogger logger)
        {
            this.logger = logger;
            // 10 minutes expressed in milliseconds, 600,000, which is the unit PipeClient
            // receives.
            this.PipeTimeout = (int)TimeSpan.FromMinutes(10).TotalMilliseconds;
            this.Properties = new Dictionary<string, string>();
            this.TraceCategories = new List<string>();
            this.ExpectedMessages = new List<string>();
            this.DisabledMessages = new List<string>();
            this.EscalatedMessages = new List<string>();
        }

        public bool IgnoreError { get; set; }

        /// <summary>
        /// Set by Execute from either the pipe client or the child process. When Execute returns
        /// early it keeps its previous value.
        /// </summary>
        public int ExitCode { get; private set; }

        public List<string> ExpectedMessages { get; set; }

        public List<string> DisabledMessages { get; set; }

        public List<string> EscalatedMessages { get; set; }

        public bool FailOnUnexpectedMessage { get; set; }

        public string InputAssembly { get; set; }

        public string InputReferenceDirectory { get; set; }

        public string[] Projects { get; set; }

        /// <summary>
        /// Only entries whose file extension passes the filter in GetItems reach the project file,
        /// under the item name "ProjectReference".
        /// </summary>
        public Item[] ProjectReferences { get; set; }

        public Item[] OtherReferences { get; set; }

        public List<string> StartupPath { get; set; }

        public string ProgramDataDirectory { get; set; }

        public string VsixVersion { get; set; }

        public string TargetFramework { get; set; }

        internal ILogger Logger => this.logger;

        public Dictionary<string, string> Properties { get; set; }

        public List<string> TraceCategories { get; set; }

        public bool NoLogo { get; set; }

        public bool AttachDebugger { get; set; }

        public bool ClientAttachDebugger { get; set; }

        public bool TraceLicensing { get; set; }

        public string IntermediateDirectory { get; set; }

        public bool UsePipeServer { get; set; }

        /// <summary>
        /// Milliseconds handed to PipeClient. The constructor default is 10 minutes.
        /// </summary>
        public int PipeTimeout { get; set; }

        public int MutexTimeout { get; set; }

        public string License { get; set; }

        public string[] AddIns { get; set; }

        public string ProjectDirectory { get; set; }

        public string ProcessorArchitecture { get; set; }

        public string ToolsFramework { get; set; }

        /// <summary>
        /// When non-empty, GetToolsRuntimeVersion returns it as-is and skips all detection.
        /// </summary>
        public string ToolsRuntimeVersion { get; set; }

        public string CompatibilityLevel { get; set; }

        public string MetricsFile { get; set; }

        /// <summary>
        /// Binding files whose dependentAssembly elements MergeAppConfig appends to the tool's
        /// config file.
        /// </summary>
        public string[] HostConfigurationFiles { get; set; }

        public bool RequiresVsix { get; set; }

        public bool AllowRemoteExecution { get; set; }

        /// <summary>
        /// With the pipe server, a non-empty value makes MergeAppConfig skip merging and is passed
        /// as /buildId.
        /// </summary>
        public string SolutionBuildId { get; set; }

        public string AppDomainKey { get; set; }

        // Path to the host app.config file. Typically, either the single source app.config file or a file whose
        // content is a merge of the source app.config and the inputs from the config sources. 
        private string hostAppConfig;

        /// <summary>
        /// True when the process itself runs as 64-bit x64.
        /// </summary>
        private static bool IsAmd64() => Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";

        /// <summary>
        /// A 32-bit process on a 64-bit OS reports x86 and exposes the real architecture in
        /// PROCESSOR_ARCHITEW6432. Together with IsAmd64 this decides whether x64 builds are
        /// possible.
        /// </summary>
        private static bool IsWow64() =>
            Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86" &&
            Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "AMD64";

        /// <summary>
        /// Writes only the first 8 bytes as lowercase two-digit hex, so the result is always 16
        /// characters; for example, byte 0x0A becomes "0a". A hash shorter than 8 bytes throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string FormatHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < 8; i++)
            {
                byte b = hash[i];
                // ReSharper disable once StringLiteralTypo
                builder.AppendFormat("{0:x2}", (int)b);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Sets hostAppConfig, which later becomes the /config argument. There are three outcomes:
        /// the pipe server with a build id uses the first host file, having no host files uses the
        /// source file, and otherwise a merged copy is built in the temp folder. It returns false
        /// only when a host file is missing or the source lacks an assemblyBinding node.
        /// </summary>
        private bool MergeAppConfig(string sourceFile)
        {
            if (this.UsePipeServer && !string.IsNullOrEmpty(this.SolutionBuildId))
            {
                // If we are using the pipe and we know the solution build id, we assume that the
                // pipe server is already smart enough to merge the configuration files.
                if (this.HostConfigurationFiles != null && this.HostConfigurationFiles.Length > 0)
                {
                    // Only the first host file is forwarded. With no host files hostAppConfig
                    // stays unset and no /config pair is emitted.
                    this.hostAppConfig = this.HostConfigurationFiles[0];
                }

                return true;
            }

            if (this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0)
            {
                // There are no files in the config search path, so we can use the source app.config file directly.
                this.hostAppConfig = sourceFile;
                return true;
            }

            // There are config sources so we have to merge. 

            // The target file is created in the temp directory
            string tempDirectory = Path.Combine(Path.GetTempPath(), "PostSharp");

            this.logger.LogMessage("Merging assembly binding policy files.");

            // The file name is computed as a MD5 hash of list of source files.
            StringBuilder formula = new StringBuilder(Path.GetFullPath(sourceFile).ToLowerInvariant());

            // Tracks the newest write time among the source and all host files. The merged file
            // must be at least this recent to be reused.
            DateTime lastWriteTime = File.GetLastWriteTimeUtc(sourceFile);

            foreach (string binding in this.HostConfigurationFiles)
            {
                formula.Append(';');
                formula.Append(Path.GetFullPath(binding).ToLowerInvariant());

                // A missing host file aborts the merge before any file is created, and Execute
                // then returns false.
                if (!File.Exists(binding))
                {
                    this.logger.LogError("File {0} does not exist.", binding);
                    return false;
                }

                DateTime bindingDate = File.GetLastWriteTimeUtc(binding);
                this.logger.LogVerbose("File '{0}' has been modified on {1}.", binding, bindingDate);

                if (bindingDate > lastWriteTime)
                {
                    lastWriteTime = bindingDate;
                }
            }

            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            using (MD5Managed md5 = new MD5Managed())
            {
                // The name is 16 hex characters plus the source's extension, for example
                // ".config", placed in a folder under the temp path.
                this.hostAppConfig = Path.Combine(
                    tempDirectory,
                    FormatHex(md5.ComputeHash(Encoding.UTF8.GetBytes(formula.ToString()))) +
                    Path.GetExtension(sourceFile));
            }

            // If the target file already exists and is up to date, there is nothing to do.

            if (File.Exists(this.hostAppConfig))
            {
                this.logger.LogVerbose("Found merge file '{0}'.", this.hostAppConfig);

                DateTime targetDate = File.GetLastWriteTimeUtc(this.hostAppConfig);

                this.logger.LogVerbose("Merge file has been modified on {0}.", targetDate);

                // The comparison is >=, so a merged file stamped at the same instant as the newest
                // input counts as up to date.
                if (targetDate >= lastWriteTime)
                {
                    this.logger.LogVerbose("Policy binding merging skipped because '{0}' is up to date.", this.hostAppConfig);
                    return true;
                }
                else
                {
                    this.logger.LogVerbose("Merge file '{0}' is not up to date.", this.hostAppConfig);
                }
            }
            else
            {
                this.logger.LogVerbose("Merge file '{0}' was not found.", this.hostAppConfig);
            }

            // One name table is shared by the target document and every binding document, which
            // lets ImportNode and the XPath prefix resolve names consistently.
            XmlNameTable nameTable = new NameTable();

            XmlNamespaceManager manager = new XmlNamespaceManager(nameTable);
            // assemblyBinding and dependentAssembly live in this namespace, so the XPath needs the
            // "a" prefix for them, while configuration and runtime are unqualified.
            manager.AddNamespace("a", @"urn:schemas-microsoft-com:asm.v1");

            XmlDocument document = new XmlDocument(nameTable);
            document.Load(sourceFile);
            // The first matching assemblyBinding in the source receives all imported elements.
            XmlElement assemblyBinding = (XmlElement)document.SelectSingleNode("/configuration/runtime/a:assemblyBinding", manager);
            if (assemblyBinding == null)
            {
                this.logger.LogError("File '{0}' does not contain a node /configuration/runtime/assemblyBinding.", sourceFile);
                return false;
            }

            foreach (string binding in this.HostConfigurationFiles)
            {
                XmlDocument bindingDocument = new XmlDocument(nameTable);
                bindingDocument.Load(binding);

                int count = 0;
                // Each dependentAssembly is deep-imported and appended. Entries for the same
                // assembly from several files are all kept, and a file without that path
                // contributes zero.
                foreach (XmlElement dependentAssembly in bindingDocument.SelectNodes("/configuration/runtime/a:assemblyBinding/a:dependentAssembly", manager))
                {
                    assemblyBinding.AppendChild(document.ImportNode(dependentAssembly, true));
                    count++;
                }

                this.logger.LogVerbose("Merged {0} dependentAssembly element(s) from {1}.", count, binding);
            }

            this.logger.LogVerbose("Saving merge file '{0}'.", this.hostAppConfig);

            // Overwrites any stale merged file with the same name.
            document.Save(this.hostAppConfig);

            return true;
        }

        /// <summary>
        /// Lazily yields references whose extension exactly matches one of the four listed.
        /// Array.IndexOf uses case-sensitive string equality, so "a.dll" passes while "a.DLL" and
        /// "a.pdb" do not. Project references come first, and the key becomes the item's Name
        /// attribute in the project file.
        /// </summary>
        private IEnumerable<KeyValuePair<string, Item>> GetItems()
        {
            string[] extensions = new[]
            {
                ".exe", ".dll", ".winmd", ".winmdobj"
            };

            if (this.ProjectReferences != null)
            {
                foreach (Item item in this.ProjectReferences)
                {
                    if (Array.IndexOf(extensions, Path.GetExtension(item.Value)) >= 0)
                    {
                        yield return new KeyValuePair<string, Item>("ProjectReference", item);
                    }
                }
            }

            if (this.OtherReferences != null)
            {
                foreach (Item item in this.OtherReferences)
                {
                    if (Array.IndexOf(extensions, Path.GetExtension(item.Value)) >= 0)
                    {
                        yield return new KeyValuePair<string, Item>("OtherReference", item);
                    }
                }
            }
        }

        /// <summary>
        /// The order of steps matters. Property setup and the frameworks file must exist before the
        /// project file is written, and MergeAppConfig must run before GetCommandLineArguments so
        /// that /config is included. It returns true when the tool's exit code is 0 or IgnoreError
        /// is set.
        /// </summary>
        public bool Execute(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.ClientAttachDebugger)
            {
                // Attaches a debugger to this client process, unlike AttachDebugger, which only
                // adds /Attach for the tool.
                Debugger.Launch();
            }

            if (string.IsNullOrWhiteSpace(this.InputAssembly))
            {
                throw new ArgumentException("The InputAssembly property has not been specified.");
            }

            // Uses the presence of the generic WeakReference type as a runtime-version probe. When
            // the type is absent, no tool is started.
            if (Type.GetType("System.WeakReference`1", false) == null)
            {
                this.logger.LogError("You need to have .NET Framework 4.5 or later installed in order to run PostSharp 4.0.", new object[0]);
                return false;
            }

            // Must precede GetCommandLineArguments, which reads the field to decide on
            // /InstallVsx.
            this.mustInstallVsix = this.GetMustInstallVsix();

            // The match is case-insensitive. Null, empty and "x86" pass without checks, "x64"
            // requires a 64-bit OS, and anything else, such as "AnyCPU", is an error.
            switch (this.ProcessorArchitecture?.ToLowerInvariant())
            {
                case "x86":
                case null:
                case "":
                    break;

                case "x64":
                    if (!IsWow64() && !IsAmd64())
                    {
                        this.logger.LogError(
                            "Cannot build x64 projects on a 32-bit operating system.");
                        return false;
                    }
                    break;

                default:
                    this.logger.LogError(
                        "Invalid value for task property TargetPlatform. Valid values are: 'x86', 'x64',  ''.");
                    return false;
            }

            // Keys already present in Properties win over the ProgramDataDirectory and VsixVersion
            // properties.
            if (!this.Properties.ContainsKey("ProgramDataDirectory") && this.ProgramDataDirectory != null)
            {
                this.Properties["ProgramDataDirectory"] = this.ProgramDataDirectory;
            }

            if (!this.Properties.ContainsKey("VsixVersion") && this.VsixVersion != null)
            {
                this.Properties["VsixVersion"] = this.VsixVersion;
            }

            // Always overwritten, even with null. CreateProjectFile later skips properties whose
            // values are blank.
            this.Properties["IntermediateDirectory"] = this.IntermediateDirectory;

            if (this.Properties == null)
            {
                this.Properties = new Dictionary<string, string>();
            }

            // The returned path travels to the tool as a Property element in the generated project
            // file.
            this.Properties["InstalledFrameworksFilePath"] = new InstalledFrameworksFileBuilder(this).Build(cancellationToken);

            // The config file merged below is the tool path with ".config" appended.
            var toolsPath = BuildToolsHelper.GetToolPath(
                this.ToolsFramework, this.UsePipeServer, this.ProcessorArchitecture);

            // A failed merge stops the build before any tool runs.
            if (!this.MergeAppConfig(toolsPath + ".config"))
            {
                return false;
            }

            this.logger.LogVerbose(isProcessUnattendedLog);

            // Unattended builds always run the tool as a child process.
            if (this.UsePipeServer && isProcessUnattended)
            {
                this.logger.LogVerbose("PostSharp pipe server disabled because the build is unattended.");
                this.UsePipeServer = false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The semaphore starts at 0 with a maximum of 1, and its name is sent to the tool via
            // /cancel:. Cancelling the token releases it once.
            var cancelSemaphore = new Semaphore(0, 1, this.cancellationSemaphoreName);
            // Disposing the registration when the run ends stops later cancellations from
            // releasing the semaphore.
            using (cancellationToken.Register(() => cancelSemaphore.Release()))
            {
                if (this.UsePipeServer)
                {
                    var pipeClient = new PipeClient(this.logger, toolsPath, this.ProcessorArchitecture,
                        this.PipeTimeout);
                    // The pipe client receives the argument list as-is, without the
                    // positional/switch regrouping done by GenerateCommandLineArgs.
                    this.ExitCode = pipeClient.Execute(this.GetCommandLineArguments().ToArray(), cancellationToken);
                }
                else
                {
                    toolsPath = BuildToolsHelper.GetToolPath(
                        this.ToolsFramework, this.UsePipeServer, this.ProcessorArchitecture);
                    string args = this.GenerateCommandLineArgs();

                    int exitCode;

                    // netcoreapp tool frameworks are launched through the dotnet host rather than
                    // started directly.
                    if (this.ToolsFramework.StartsWith(netCoreAppFrameworkPrefix))
                    {
                        string args1;
                        string runtimeVersion;
                        try
                        {
                            // A false result, or an exception caught below, leaves runtimeVersion
                            // null, and the tool then runs on the host's default runtime.
                            if (!this.GetToolsRuntimeVersion(cancellationToken, out runtimeVersion))
                            {
                                this.logger.LogMessage("Unable to detect compatible .NET Core runtime version, falling back to default runtime.");
                            }
                        }
                        catch (Exception ex)
                        {
                            this.logger.LogWarning("Critical error while detecting compatible .NET Core runtime version, falling back to default runtime.\n{0}",
                                ex.ToString());
                            runtimeVersion = null;
                        }

                        // For example, runtime "2.1.5" yields --fx-version 2.1.5 "toolsPath" args,
                        // which pins the runtime. A null or empty version omits the option.
                        args1 = !string.IsNullOrEmpty(runtimeVersion)
                            ? $"--fx-version {runtimeVersion} \"{toolsPath}\" {args}" 
                            : $"\"{toolsPath}\" {args}";

                        // A failed launch returns false without touching ExitCode. A non-zero exit
                        // is only logged here and decided at the end of Execute.
                        if (!ToolInvocationHelper.InvokeTool(this.logger, dotNetCliExecutable, args1,
                            cancellationToken: cancellationToken, exitCode: out exitCode))
                        {
                            return false;
                        }

                        if (exitCode != 0)
                        {
                            this.logger.LogMessage("The process {0} exited with code {1}.", dotNetCliExecutable,
                                exitCode);
                        }
                    }
                    else
                    {
                        if (!ToolInvocationHelper.InvokeTool(this.logger, toolsPath, args,
                            cancellationToken: cancellationToken, exitCode: out exitCode))
                        {
                            return false;
                        }

                        if (exitCode != 0)
                        {
                            this.logger.LogMessage("The process {0} exited with code {1}.", toolsPath, exitCode);
                        }
                    }

                    this.ExitCode = exitCode;
                }
            }

            // IgnoreError turns a failing exit code into success, but not a failed launch or
            // invalid input.
            return this.IgnoreError || this.ExitCode == 0;
        }

        /// <summary>
        /// Detection runs in this order: the user override, then a non-netcoreapp target, which
        /// returns true with null, then the static cache, then parsing `dotnet --list-runtimes`.
        /// Any exception, for example from NuGetVersion.Parse, propagates to Execute, which falls
        /// back to the default runtime.
        /// </summary>
        private bool GetToolsRuntimeVersion(CancellationToken cancellationToken, out string runtimeVersion)
        {
            this.logger.LogVerbose("Detecting tools runtime version.");

            if (!string.IsNullOrEmpty(this.ToolsRuntimeVersion))
            {
                this.logger.LogVerbose("User override: {0}.", this.ToolsRuntimeVersion);
                runtimeVersion = this.ToolsRuntimeVersion;
                return true;
            }

            if (!this.TargetFramework.StartsWith(netCoreAppFrameworkPrefix))
            {
                this.logger.LogVerbose("Target framework is not .NETCoreApp.", this.ToolsRuntimeVersion);
                runtimeVersion = null;
                return true;
            }

            // A cached value skips the external process for every later build with the same
            // TargetFramework.
            if (netCoreRuntimeCache.TryGetValue(this.TargetFramework, out string cachedVersion))
            {
                this.logger.LogMessage("Using cached runtime {0}.", cachedVersion);
                runtimeVersion = cachedVersion;
                return true;
            }

            this.logger.LogVerbose("Getting list of installed runtimes.");

            // If the listing cannot be run, false is returned and nothing is cached.
            if (!ToolInvocationHelper.InvokeTool(dotNetCliExecutable, dotNetCliListRuntimes, cancellationToken: cancellationToken,
                exitCode: out int exitCode, stdout: out string output))
            {
                this.logger.LogVerbose(
                    "Invocation of \"{0} {1}\" failed with exit code {2}.", dotNetCliExecutable, dotNetCliListRuntimes, exitCode);
                runtimeVersion = null;
                return false;
            }

            // Matches lines like "Microsoft.NETCore.App 2.1.5 [dir]". Group 1 is the runtime name,
            // group 2 the version and group 3 the bracketed directory.
            Regex regex = new Regex("([^ ]*) ([^ ]*) \\[([^\\]]*)\\]");
            var detectedVersions = new HashSet<NuGetVersion>();

            // Lines are split only on '\n'. A trailing '\r' sits after the closing bracket,
            // outside the match, and empty lines fail the match and are just logged.
            string[] lines = output.Split(new[] { '\n' });
            foreach (string line in lines)
            {
                Match match = regex.Match(line);

                if (!match.Success)
                {
                    this.logger.LogVerbose("Unknown runtime line: {0}", line);
                    continue;
                }

                string runtimeName = match.Groups[1].Value;
                string version = match.Groups[2].Value;
                string path = match.Groups[3].Value;
                this.logger.LogVerbose("Detected {0} runtime version {1} under \"{2}\".", runtimeName, version, path);

                // Only the base runtime counts; other shared frameworks listed by dotnet are
                // ignored.
                if (runtimeName != netCoreBuildRuntimeName)
                {
                    continue;
                }

                NuGetVersion runtime = NuGetVersion.Parse(version);

                if (runtime.Major < 2)
                {
                    // Runtime 1.* is incompatible with .NetCoreApp 2.0
                    continue;
                }

                detectedVersions.Add(runtime);
            }

            // For example, "netcoreapp2.1" gives 2.1.0, and "netcoreapp1.1" is raised to 2.0.0
            // below.
            NuGetVersion targetVersion = NuGetVersion.Parse(this.TargetFramework.Substring(netCoreAppFrameworkPrefix.Length));
            if (targetVersion.Major < 2)
            {
                targetVersion = new NuGetVersion(2, 0, 0); // .NetCoreApp 1.* can be run using newer runtime provided by .NetCoreApp 2.0
            }
            // For target 2.1.0 this is 2.1.0-0, the lowest prerelease of 2.1.0, so previews of
            // that release fall within the range.
            NuGetVersion targetMinVersion = new NuGetVersion(targetVersion.Major, targetVersion.Minor, 0, "0"); // prereleases are lower than the stable version
            // This value is the exclusive upper bound of the first two ranges. The first range is
            // stable [2.1.0, 2.2.0), the second is [2.1.0-0, 2.2.0), which admits previews, and
            // the third is any version from 2.1.0-0 upward. FindBestMatch returns null when
            // nothing matches, so bestVersion can be null.
            NuGetVersion nextVersion = new NuGetVersion(targetVersion.Major, targetVersion.Minor + 1, 0);

            // The first one found is the latest and greatest, because NuGetVersion compares according to SemVer 2.0

            var bestVersion = new VersionRange(targetVersion, true, nextVersion, false, floatRange: new FloatRange(NuGetVersionFloatBehavior.Major)).FindBestMatch(detectedVersions) ??
                              new VersionRange(targetMinVersion, true, nextVersion, false, floatRange: new FloatRange(NuGetVersionFloatBehavior.Prerelease)).FindBestMatch(detectedVersions) ??
                              new VersionRange(targetMinVersion, true, null, true, floatRange: new FloatRange(NuGetVersionFloatBehavior.AbsoluteLatest)).FindBestMatch(detectedVersions);

            this.logger.LogVerbose("Target version {0}.", targetVersion);
            this.logger.LogVerbose("Target prerelease version {0}.", targetMinVersion);
            this.logger.LogVerbose("Next version {0}.", nextVersion);
            this.logger.LogVerbose("Best version {0}.", bestVersion);

            // Only a successful detection is cached, so a failure is retried on the next build.
            string toolRuntimeVersion = bestVersion?.ToString();
            if (toolRuntimeVersion != null)
            {
                this.logger.LogMessage("Detected runtime version {0}.", toolRuntimeVersion);
                netCoreRuntimeCache[this.TargetFramework] = toolRuntimeVersion;
            }

            runtimeVersion = toolRuntimeVersion;
            return toolRuntimeVersion != null;
        }

        /// <summary>
        /// Splits the arguments into two groups: positional values plus the /config pair, then the
        /// other switches and @ arguments. For example, "in.dll", "obj\x.config", "/NoLogo",
        /// "/config", "m.config" become "in.dll obj\x.config /config m.config" followed by
        /// "/NoLogo".
        /// </summary>
        private string GenerateCommandLineArgs()
        {
            CommandLineBuilder arguments = new CommandLineBuilder();
            CommandLineBuilder responseFileArguments = new CommandLineBuilder();

            string last = "";

            foreach (string a in this.GetCommandLineArguments())
            {
                // last lets the value that follows /config stay next to it in the first group,
                // even though a value starting with "/" would otherwise move.
                if ((a == "/config" || last == "/config") || (!a.StartsWith("/") && !a.StartsWith("@")))
                {
                    arguments.Append(a);
                }
                else
                {
                    responseFileArguments.Append(a);
                }

                last = a;
            }

            string command = arguments.ToString(useQuotes: true);
            string cl = responseFileArguments.ToString(useQuotes: true);
            return $"{command} {cl}";
        }

        /// <summary>
        /// Walks from ProjectDirectory up to the root, collecting the fixed-name config file found
        /// in each directory; GetDirectoryName returns null at the root, ending the loop. Explicit
        /// Projects entries are appended after those files.
        /// </summary>
        private List<string> GetProjects()
        {
            var list = new List<string>();

            if (this.ProjectDirectory != null)
            {
                var directory = this.ProjectDirectory;
                while (directory != null)
                {
                    var projectFile = Path.Combine(directory, "postsharp.config");

                    if (File.Exists(projectFile))
                    {
                        list.Insert(0, projectFile); // Must be inserted in from-the-root-to-leaf order.
                    }
                    
                    directory = Path.GetDirectoryName(directory);
                }
            }

            if (this.Projects != null)
            {
                foreach (var project in this.Projects)
                {
                    list.Add(project);
                }
            }

            return list;
        }

        /// <summary>
        /// Doubles braces, for example "a{b}" becomes "a{{b}}". It is applied to property and item
        /// values but not to metadata.
        /// </summary>
        private static string EscapeProjectAttribute(string value)
        {
            return value.Replace("{", "{{").Replace("}", "}}");
        }

        /// <summary>
        /// Writes a project XML file whose root overrides the default project. It contains
        /// non-blank properties, reference items with their metadata, and Using elements, first for
        /// add-ins and then for config files in root-to-leaf order. The file is recreated on every
        /// call, and its full path is returned.
        /// </summary>
        private string CreateProjectFile()
        {
            var document = new XDocument(new XElement(
                XName.Get("Project", PostSharpConfigurationNamespace),
                new XAttribute("OverridesDefaultProject", "true")
            ));

            if (this.ProjectDirectory != null)
            {
                document.Root.SetAttributeValue("ReferenceDirectory", this.ProjectDirectory);
            }

            if (this.Properties != null)
            {
                foreach (var property in this.Properties)
                {
                    if (!string.IsNullOrWhiteSpace(property.Value))
                    {
                        document.Root.Add(new XElement(
                            XName.Get("Property", PostSharpConfigurationNamespace),
                            new XAttribute("Name", property.Key),
                            new XAttribute("Value", EscapeProjectAttribute(property.Value))));
                    }
                }
            }

            foreach (var item in this.GetItems())
            {
                var element = new XElement(XName.Get("Item", PostSharpConfigurationNamespace));

                element.SetAttributeValue("Name", item.Key);
                element.SetAttributeValue("Value", EscapeProjectAttribute(item.Value.Value));

                // Each metadata pair becomes an attribute; SetAttributeValue replaces an attribute
                // of the same name.
                foreach (var metadata in item.Value.Metadata)
                {
                    element.SetAttributeValue(metadata.Key, metadata.Value);
                }

                document.Root.Add(element);
            }

            if (this.AddIns != null)
            {
                foreach (var file in this.AddIns)
                {
                    document.Root.Add(new XElement(XName.Get("Using", PostSharpConfigurationNamespace), new XAttribute("File", file)));
                }
            }

            var configFiles = this.GetProjects();

            foreach (var configFile in configFiles)
            {
                document.Root.Add(new XElement(XName.Get("Using", PostSharpConfigurationNamespace), new XAttribute("File", configFile)));
            }
            
            // A fixed name under IntermediateDirectory, so concurrent builds sharing that
            // directory write the same file.
            var path = Path.GetFullPath(Path.Combine(this.IntermediateDirectory, "postsharp.config"));
            
            using (var stream = File.Create(path))
            {
                document.Save(stream);
            }

            return path;
        }

        /// <summary>
        /// Writes the project file as a side effect. The input assembly and the project file path
        /// come first as positional arguments, and the cancel switch is always last.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            var arguments = new List<string>(16) { this.InputAssembly };

            arguments.Add(this.CreateProjectFile());
            
            if (this.AllowRemoteExecution)
            {
                arguments.Add("/AllowRemote");
            }

            if (this.NoLogo)
            {
                arguments.Add("/NoLogo");
            }

            if (this.AttachDebugger)
            {
                arguments.Add("/Attach");
            }

            if (this.TraceLicensing)
            {
                arguments.Add("/TraceLicensing");
            }

            if (this.mustInstallVsix)
            {
                arguments.Add("/InstallVsx");
            }

            if (!string.IsNullOrEmpty(this.License))
            {
                // Whitespace is stripped so that a license pasted with spaces or line breaks
                // becomes a single token.
                arguments.Add($"/L:{CleanLicenseString(this.License)}");
            }

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
            {
                arguments.Add($"/C:{this.CompatibilityLevel}");
            }

            if (this.TraceCategories != null)
            {
                foreach (var category in this.TraceCategories)
                {
                    // In this format string, the doubled braces print as literal braces around the
                    // category.
                    this.logger.LogVerbose("Trace category {{{0}}} shall be enabled.", category.Trim(trimmableChars));
                    arguments.Add($"/T:{category.Trim(trimmableChars)}");
                }
            }

            if (this.FailOnUnexpectedMessage)
            {
                arguments.Add("/u");
            }

            if (this.ExpectedMessages != null)
            {
                foreach (var messageId in this.ExpectedMessages)
                {
                    this.logger.LogVerbose("Message {{{0}}} shall be expected.", messageId.Trim(trimmableChars));
                    arguments.Add($"/E:{messageId.Trim(trimmableChars)}");
                }
            }

            if (this.DisabledMessages != null)
            {
                foreach (var messageId in this.DisabledMessages)
                {
                    arguments.Add($"/D:{messageId.Trim(trimmableChars)}");
                }
            }

            if (this.EscalatedMessages != null)
            {
                foreach (var messageId in this.EscalatedMessages)
                {
                    arguments.Add($"/S:{messageId.Trim(trimmableChars)}");
                }
            }

            if (!string.IsNullOrEmpty(this.MetricsFile))
            {
                arguments.Add($"/M:{this.MetricsFile}");
            }

            // Empty when MergeAppConfig ran with the pipe server and no host files; in that case
            // the pair is left out.
            if (!string.IsNullOrEmpty(this.hostAppConfig))
            {
                // The switch and its value must stay adjacent because GenerateCommandLineArgs keys
                // on the argument before the value.
                arguments.Add($"/config");
                arguments.Add(this.hostAppConfig);
            }

            // Build id and app domain key only apply to pipe-server runs.
            if (this.UsePipeServer)
            {
                if (!string.IsNullOrEmpty(this.SolutionBuildId))
                {
                    arguments.Add("/buildId");
                    arguments.Add(this.SolutionBuildId);
                }

                if (!string.IsNullOrEmpty(this.AppDomainKey))
                {
                    arguments.Add("/appDomainKey");
                    arguments.Add(this.AppDomainKey);
                }
            }

            // Always added, so the tool can wait on the same named semaphore that cancellation
            // releases.
            arguments.Add("/cancel:" + this.cancellationSemaphoreName);

            return arguments;
        }

        /// <summary>
        /// Drops every character that char.IsWhiteSpace accepts, for example "AB CD\r\nEF" becomes
        /// "ABCDEF".
        /// </summary>
        private static string CleanLicenseString(string s)
        {
            StringBuilder builder = new StringBuilder(s.Length);

            foreach (char c in s)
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
