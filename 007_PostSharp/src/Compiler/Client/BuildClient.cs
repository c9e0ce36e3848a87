/*
 * Drives one post-compilation run: a caller fills the properties, then Execute validates them,
 * extracts the build tools, writes a shared description of the installed target frameworks, merges
 * host binding-policy files into one configuration file, and runs the chosen host. The steps pass
 * state to each other through fields and properties. CreateInstalledFrameworksFile adds a
 * property, MergeAppConfig sets hostAppConfig and GetMustInstallVsix sets mustInstallVsix, and
 * GetCommandLineArguments reads all three, so those calls must come before it. With the
 * pipe-server host the argument list goes to a PipeClient; any other host gets a process command
 * line from GenerateCommandLine, with switches moved into a temporary response file when the line
 * is too long.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Build.Utilities;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.HQ.Vsx;
using PostSharp.Sdk.Utilities;
using Environment = System.Environment;

namespace PostSharp.Compiler.Client
{
    public sealed class BuildClient
    {
        /// <summary>
        /// Receives every diagnostic; it is also handed to BuildToolsHelper, so tool extraction and
        /// path lookup report to the same sink.
        /// </summary>
        private readonly ILogger logger;
        /// <summary>
        /// Owns the tool, program-data and archive directories and the mutex timeout; several
        /// public properties below only forward to it.
        /// </summary>
        private readonly BuildToolsHelper buildToolsHelper;
        /// <summary>
        /// Characters stripped from both ends of trace categories and message identifiers. Unlike
        /// CleanLicenseString, this covers only these five ASCII characters, and only at the ends.
        /// </summary>
        private static readonly char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };

        /// <summary>
        /// Set once per Execute by GetMustInstallVsix and read later by GetCommandLineArguments to
        /// add /InstallVsx.
        /// </summary>
        private bool mustInstallVsix;
        /// <summary>
        /// Returns true only when RequiresVsix is set, the process is not unattended, and the
        /// package checker reports that the package must be installed. A version check that fails
        /// only logs a warning and still returns false.
        /// </summary>
        private bool GetMustInstallVsix()
        {
            if (!this.RequiresVsix) return false;

            if (isProcessUnattended)
            {
                this.logger.LogVerbose("Don't install PostSharp Tools for Visual Studio because the build is unattended.");
                return false;
            }

            VsxPackageChecker vsxUtilities = new VsxPackageChecker();
            if (vsxUtilities.MustInstallVsx())
                return true;

            string[] installedVersions;
            // On failure, installedVersions lists what is installed; the warning prints the
            // expected version as {0} and that list as {1}.
            if (!vsxUtilities.CheckInstalledVsxVersions("4.3.27.0", out installedVersions))
            {
                logger.LogWarning(
                    "The version of PostSharp Tools for Visual Studio ({1}) is older than the version of the " +
                    "PostSharp NuGet package in this project ({0}).",
                    "4.3.27.0", string.Join(", ", installedVersions));
            }

            return false;
        }

        /// <summary>
        /// Computed once per process by the static constructor, so every instance and every Execute
        /// call sees the same result.
        /// </summary>
        private static readonly bool isProcessUnattended;
        /// <summary>
        /// Explanation text produced by the detection; Execute logs it verbosely so the reason for
        /// the unattended decision shows in the build log.
        /// </summary>
        private static readonly string isProcessUnattendedLog;

        static BuildClient()
        {
            isProcessUnattended = ProcessUtilities.DetectUnattendedProcess(out isProcessUnattendedLog);
        }

        /// <summary>
        /// The lists start empty rather than null, but their setters accept null, which is why
        /// GetCommandLineArguments null-checks each one.
        /// </summary>
        public BuildClient(ILogger logger)
        {
            this.logger = logger;
            this.buildToolsHelper = new BuildToolsHelper(logger);

            // 10 minutes is 600000 milliseconds; PipeClient receives this value as its timeout.
            this.PipeTimeout = (int)(TimeSpan.FromMinutes(10).TotalMilliseconds);
            this.Properties = new Dictionary<string, string>();
            this.TraceCategories = new List<string>();
            this.ExpectedMessages = new List<string>();
            this.DisabledMessages = new List<string>();
            this.EscalatedMessages = new List<string>();
        }

        public bool IgnoreError { get; set; }
        public int ExitCode { get; private set; }

        public List<string> ExpectedMessages { get; set; }
        public List<string> DisabledMessages { get; set; }
        public List<string> EscalatedMessages { get; set; }
        public bool FailOnUnexpectedMessage { get; set; }

        public string InputAssembly { get; set; }
        public string InputReferenceDirectory { get; set; }
        public string BootstrapperFile { get; set; }
        public string BootstrapperArguments { get; set; }
        public string[] Projects { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> TraceCategories { get; set; }
        public bool NoLogo { get; set; }
        public bool AttachDebugger { get; set; }
        public bool ClientAttachDebugger { get; set; }
        public bool TraceLicensing { get; set; }
        [Obsolete]
        public bool DisableReflection { get; set; }
        public bool DisableSystemBindingPolicies { get; set; }
        public HostKind Host { get; set; }
        /// <summary>
        /// Milliseconds, passed unchanged to PipeClient.
        /// </summary>
        public int PipeTimeout { get; set; }

        /// <summary>
        /// Also used in milliseconds by CreateInstalledFrameworksFile as the wait for the global
        /// lock.
        /// </summary>
        public int MutexTimeout
        {
            get { return this.buildToolsHelper.MutexTimeout; }
            set { this.buildToolsHelper.MutexTimeout = value; }
        }

        public string License { get; set; }
        public string[] AddIns { get; set; }
        public string ToolDirectory
        {
            get { return this.buildToolsHelper.ToolDirectory; }
            set { this.buildToolsHelper.ToolDirectory = value; }
        }

        public string ProgramDataDirectory
        {
            get { return this.buildToolsHelper.ProgramDataDirectory; }
            set { this.buildToolsHelper.ProgramDataDirectory = value; }
        }

        public string ProjectDirectory { get; set; }
        public string TargetPlatform { get; set; }
        public string CompatibilityLevel { get; set; }
        public string MetricsFile { get; set; }
        public string[] HostConfigurationFiles { get; set; }

        public string ArchiveFile
        {
            get { return this.buildToolsHelper.ArchiveFile; }
            set { this.buildToolsHelper.ArchiveFile = value; }
        }

        public bool RequiresVsix { get; set; }
        public bool AllowRemoteExecution { get; set; }
        public string SolutionBuildId { get; set; }
        public string AppDomainKey { get; set; }

        /// <summary>
        /// A configured bootstrapper takes the place of the real tool as the process to start;
        /// GenerateCommandLine then passes the real tool path as the bootstrapper's first argument.
        /// </summary>
        private string GenerateFullPathToTool()
        {
            if (!string.IsNullOrEmpty(this.BootstrapperFile))
                return this.BootstrapperFile;

            return this.buildToolsHelper.GetToolPath(this.Host, this.TargetPlatform);
        }

        #region Target platform detection
        // Helper methods for target platform detection code below
        private static bool IsAmd64()
        {
            // A native 64-bit process on a 64-bit Windows sees AMD64 here.
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }

        private static bool IsWow64()
        {
            // A 32-bit process on 64-bit Windows sees x86 in PROCESSOR_ARCHITECTURE, and the real
            // architecture appears in PROCESSOR_ARCHITEW6432.
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86"
                && Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "AMD64";
        }
        #endregion


        /// <summary>
        /// Writes only the first eight bytes, two lowercase hex digits each, so the result is
        /// always 16 characters long and the input must hold at least eight bytes.
        /// </summary>
        private static string FormatHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length * 2);

            for (int i = 0; i < 8; i++)
            {
                byte b = hash[i];
                builder.AppendFormat("{0:x2}", (int)b);
            }

            return builder.ToString();
        }



        /// <summary>
        /// Path to the configuration file the host should use, passed through /config. It is set by
        /// MergeAppConfig, and while it is null or empty the switch is left out.
        /// </summary>
        private string hostAppConfig;

        /// <summary>
        /// Chooses the host configuration file and stores it in hostAppConfig. When extra files are
        /// configured, their dependentAssembly elements are merged into a copy of sourceFile kept
        /// in the temporary folder. Returns false only when a file is missing or the source has no
        /// assemblyBinding node.
        /// </summary>
        private bool MergeAppConfig(string sourceFile)
        {
            // A shared pipe server, identified by SolutionBuildId, gets no merge: the first
            // configured file is used as it stands, and with none configured hostAppConfig is left
            // unchanged.
            if (this.Host == HostKind.PipeServer && !string.IsNullOrEmpty(this.SolutionBuildId))
            {
                // If we are using a shared pipe server, always use the first host configuration file
                if (this.HostConfigurationFiles != null && this.HostConfigurationFiles.Length > 0)
                    this.hostAppConfig = this.HostConfigurationFiles[0];

                return true;
            }

            // With nothing to merge, the tool's own configuration file is used directly.
            if (this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0)
            {
                this.hostAppConfig = sourceFile;
                return true;
            }

            string tempDir = Path.Combine(Path.GetTempPath(), "PostSharp");

            this.logger.LogMessage("Merging assembly binding policy files.");

            // Compute the hash of the names
            StringBuilder builder = new StringBuilder(Path.GetFullPath(sourceFile).ToLowerInvariant());

            // Tracks the newest UTC write time of the source and all input files; the cached merge
            // file is reused only if it is at least this recent.
            DateTime lastWriteTime = File.GetLastWriteTimeUtc(sourceFile);

            foreach (string file in this.HostConfigurationFiles)
            {
                // The path is appended before the existence check, but a missing file returns
                // false before the key is used.
                builder.Append(';');
                builder.Append(Path.GetFullPath(file).ToLowerInvariant());

                if (!File.Exists(file))
                {
                    logger.LogError("File {0} does not exist.", file);
                    return false;
                }

                DateTime fileModificationTime = File.GetLastWriteTimeUtc(file);
                this.logger.LogVerbose("File '{0}' has been modified on {1}.", file, fileModificationTime);
                if (fileModificationTime > lastWriteTime)
                    lastWriteTime = fileModificationTime;
            }

            // Ensure the directory exists
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            using (MD5Managed hash = new MD5Managed())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(builder.ToString());
                // The name is the 16-hex-digit prefix of the MD5 hash plus the source extension,
                // ".config" here.
                this.hostAppConfig = Path.Combine(tempDir, FormatHex(hash.ComputeHash(bytes)) + Path.GetExtension(sourceFile));
            }

            if (File.Exists(this.hostAppConfig))
            {
                this.logger.LogVerbose("Found merge file '{0}'.", this.hostAppConfig);
                DateTime mergeFileTime = File.GetLastWriteTimeUtc(this.hostAppConfig);
                this.logger.LogVerbose("Merge file has been modified on {0}.", mergeFileTime);

                // A merge file written after every input changed is reused as is; an input edited
                // afterwards forces a rebuild.
                if (mergeFileTime >= lastWriteTime)
                {
                    this.logger.LogVerbose("Policy binding merging skipped because '{0}' is up to date.", this.hostAppConfig);
                    return true;
                }
                this.logger.LogVerbose("Merge file '{0}' is not up to date.", this.hostAppConfig);
            }
            else
            {
                this.logger.LogVerbose("Merge file '{0}' was not found.", this.hostAppConfig);
            }

            NameTable nt = new NameTable();
            XmlNamespaceManager xmlns = new XmlNamespaceManager(nt);
            // Binding redirects live in this namespace, so every XPath step under assemblyBinding
            // needs the "a" prefix or it would match nothing.
            xmlns.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");

            XmlDocument mainDocument = new XmlDocument(nt);
            // With no resolver, loading does not fetch external DTDs or entities referenced by the
            // file.
            mainDocument.XmlResolver = null;
            mainDocument.Load(sourceFile);

            XmlElement mainAssemblyBinding = (XmlElement)mainDocument.SelectSingleNode(
                        "/configuration/runtime/a:assemblyBinding", xmlns);

            if (mainAssemblyBinding == null)
            {
                this.logger.LogError("File '{0}' does not contain a node /configuration/runtime/assemblyBinding.",
                               sourceFile);
                return false;
            }

            // Sharing the NameTable lets all documents reuse the same atomized names.
            foreach (string file in this.HostConfigurationFiles)
            {
                XmlDocument document = new XmlDocument(nt);
                document.XmlResolver = null;
                document.Load(file);

                int mergedCount  = 0;
                foreach (
                    XmlElement childNode in
                        document.SelectNodes("/configuration/runtime/a:assemblyBinding/a:dependentAssembly", xmlns))
                {
                    // ImportNode copies the element into mainDocument; appending a node owned by
                    // another document would throw. Elements are appended in file order with no
                    // check for duplicates.
                    mainAssemblyBinding.AppendChild(mainDocument.ImportNode(childNode, true));
                    mergedCount++;
                }

                this.logger.LogVerbose("Merged {0} dependentAssembly element(s) from {1}.", mergedCount, file);
            }

            this.logger.LogVerbose("Saving merge file '{0}'.", this.hostAppConfig);
            // Saving under the hash name is what makes the up-to-date check above succeed on the
            // next run with the same inputs.
            mainDocument.Save(this.hostAppConfig);
            return true;
        }

        /// <summary>
        /// Order matters: tool extraction must come before the path lookups,
        /// CreateInstalledFrameworksFile must add its property before the arguments are built, and
        /// MergeAppConfig must set hostAppConfig before then. Throws ArgumentException for missing
        /// required properties and OperationCanceledException on cancellation; other failures are
        /// logged and return false.
        /// </summary>
        public bool Execute(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Launched before any validation so that every later step of this client can be
            // debugged.
            if (this.ClientAttachDebugger)
                Debugger.Launch();

            if (string.IsNullOrWhiteSpace(this.ToolDirectory))
                throw new ArgumentException("The ToolDirectory property has not been specified.");

            if (string.IsNullOrWhiteSpace(this.TargetPlatform))
                throw new ArgumentException("The TargetPlatform property has not been specified.");

            if (string.IsNullOrWhiteSpace(this.InputAssembly))
                throw new ArgumentException("The InputAssembly property has not been specified.");

            // Check that .NET 4.5 or later is installed.
            if (Type.GetType("System.WeakReference`1", false) == null)
            {
                this.logger.LogError(
                    "You need to have .NET Framework 4.5 or later installed in order to run PostSharp 4.0.");
                return false;
            }

            if (!this.buildToolsHelper.Extract(cancellationToken))
                return false;

            // Must run after Extract and before GetCommandLineArguments, which reads the stored
            // result.
            this.mustInstallVsix = this.GetMustInstallVsix();


            // Validate the target platform
            switch (this.TargetPlatform.ToLowerInvariant())
            {
                case "4.0-x64":
                    if (!IsWow64() && !IsAmd64())
                    {
                        this.logger.LogError("Cannot build x64 projects on a 32-bit operating system.");
                        return false;
                    }
                    break;
                case "4.0-x86":
                    break;
                default:
                    this.logger.LogError(
                        "Invalid value for task property TargetPlatform. Valid values are: '4.0-x86', '4.0-x64'.");
                    return false;
            }

            // The pipe server and the native host are native Windows programs; elsewhere the managed host runs.
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            // A Host still at the enum's default value is replaced by the default for this
            // operating system.
            if (this.Host == default(HostKind)) this.Host = isWindows ? HostKind.PipeServer : HostKind.Managed;

            if (!isWindows && (this.Host == HostKind.PipeServer || this.Host == HostKind.Native))
            {
                this.logger.LogError("The host {0} is a native Windows program; on this system use the managed host (/Host:Managed).", this.Host);
                return false;
            }

            // Existing entries win: a value the caller already placed in Properties is not
            // overwritten.
            if (!this.Properties.ContainsKey("ProgramDataDirectory") && this.ProgramDataDirectory != null)
                Properties["ProgramDataDirectory"] = this.ProgramDataDirectory;

            if (!this.Properties.ContainsKey("ToolDirectory") && this.ToolDirectory != null)
                Properties["ToolDirectory"] = this.ToolDirectory;

            // Adds InstalledFrameworksFilePath to Properties, which GetCommandLineArguments then
            // turns into a /P: switch.
            this.CreateInstalledFrameworksFile(cancellationToken);

            // The path is taken from the Host value as it stands now, before the unattended check
            // below may change it.
            string executablePath = buildToolsHelper.GetToolPath(this.Host, this.TargetPlatform);

            // The tool's own ".config" is the base document for merging binding policies.
            if (!this.MergeAppConfig(executablePath + ".config"))
            {
                return false;
            }

            logger.LogVerbose(isProcessUnattendedLog);

            switch (Host)
            {
                case HostKind.PipeServer:
                    // Unattended builds do not use the pipe server and fall back to the native
                    // host.
                    if (isProcessUnattended)
                    {
                        logger.LogVerbose("PostSharp pipe server disabled because the build is unattended.");
                        Host = HostKind.Native;
                    }
                    break;
                case HostKind.Managed:
                case HostKind.Native:
                    break;
                default:
                    logger.LogError(
                        "Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'.");
                    break;
            }

            // This is the last cancellation check before the host runs; after this point
            // cancellation is only seen by PipeClient.
            cancellationToken.ThrowIfCancellationRequested();

            if (Host == HostKind.PipeServer)
            {
                PipeClient client = new PipeClient(this.logger, executablePath, this.TargetPlatform, this.PipeTimeout);
                // The pipe client receives the raw argument list rather than a command line, so no
                // quoting or response file is involved.
                this.ExitCode = client.Execute(this.GetCommandLineArguments().ToArray(), cancellationToken);
            }
            else
            {
                // May be the bootstrapper instead of the real tool; see GenerateFullPathToTool.
                string fullPathToTool = this.GenerateFullPathToTool();

                string commandLineArgs;
                string argsFilePath;
                this.GenerateCommandLine(out commandLineArgs, out argsFilePath);

                try
                {
                    int exitCode;
                    // A false result means the process could not be run, and Execute returns false
                    // even when IgnoreError is set.
                    if (!ToolInvocationHelper.InvokeTool(logger, fullPathToTool, commandLineArgs, null, out exitCode))
                        return false;

                    // IgnoreError only lowers a non-zero exit code from an error to a warning; the
                    // code is still stored in ExitCode.
                    if (exitCode != 0)
                    {
                        if (this.IgnoreError)
                            this.logger.LogWarning("The process {0} exited with code {1}.", fullPathToTool, exitCode);
                        else
                            this.logger.LogError("The process {0} exited with code {1}.", fullPathToTool, exitCode);
                    }

                    this.ExitCode = exitCode;
                }

                finally
                {
                    // Clean up the args file to not leave nasty temp files.
                    if (argsFilePath != null)
                        File.Delete(argsFilePath);
                }
            }

            // Pipe-server runs are judged here too, by the exit code the client returned.
            return this.IgnoreError || this.ExitCode == 0;
        }

        /// <summary>
        /// Splits the argument list into positional values and switches. Positional values stay on
        /// the command line; switches go either inline after them or, when the whole line would
        /// exceed the length limit, into a temporary response file passed with @. argsFilePath is
        /// non-null only in the second case, and Execute deletes it.
        /// </summary>
        private void GenerateCommandLine(out string commandLineArgs, out string argsFilePath)
        {
            CommandLineBuilder builder = new CommandLineBuilder();
            CommandLineBuilder optionsBuilder = new CommandLineBuilder();

            // With a bootstrapper as the process, the real tool path becomes its first argument.
            if (!string.IsNullOrEmpty(this.BootstrapperFile))
                builder.Append(this.buildToolsHelper.GetToolPath(this.Host, this.TargetPlatform));


            if (!string.IsNullOrEmpty(this.BootstrapperArguments))
                builder.Append(this.BootstrapperArguments);

            string previousArg = "";
            foreach (string arg in this.GetCommandLineArguments())
            {
                // Arguments starting with / or @ count as switches, except /config and the value
                // after it, which stay together among the positional values. For example, [a.dll,
                // /NoLogo, /config, x.config] puts a.dll /config x.config on the line and /NoLogo
                // among the options.
                if ( arg != "/config" && previousArg != "/config" && ( arg.StartsWith("/") || arg.StartsWith("@") ))
                {
                    optionsBuilder.Append(arg);
                }
                else
                {
                    builder.Append(arg);
                }

                previousArg = arg;

            }

            commandLineArgs = builder.ToString();
            string options = optionsBuilder.ToString();

            // The +1 counts the space that joins the two parts. If the total exceeds the limit,
            // only the options move to the file and the positional part stays inline.
            if (commandLineArgs.Length + options.Length + 1 > ToolInvocationHelper.GetMaxCommandLineLength())
            {
                // the command line is too long, so we must write the arguments in a file.
                argsFilePath = string.Format("{0}{1}.psargs.tmp", Path.GetTempPath(),
                    Process.GetCurrentProcess().Id);
                File.WriteAllText(argsFilePath, options, Encoding.UTF8);
                commandLineArgs = string.Format("{0} @\"{1}\"", commandLineArgs, argsFilePath);
            }
            else
            {

                argsFilePath = null;
                commandLineArgs = string.Format("{0} {1}", commandLineArgs, options);
            }
        }

        /// <summary>
        /// Collects configuration files with the most general first: postsharp.config files from
        /// the file-system root down to ProjectDirectory, then the explicit Projects in their given
        /// order. For ProjectDirectory C:\a\b with files in C:\ and C:\a\b, the result is
        /// C:\postsharp.config, C:\a\b\postsharp.config, then Projects.
        /// </summary>
        private List<string> GetProjects()
        {
            List<string> allConfigs = new List<string>();

            // Favor project-specific configuration, but always also include higher-level ones.

            if (this.ProjectDirectory != null)
            {
                // Path.GetDirectoryName returns null at the root, which ends the walk upward.
                for (string dir = this.ProjectDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                {
                    string file = Path.Combine(dir, @"postsharp.config");
                    if (File.Exists(file))
                        allConfigs.Insert(0, file);
                }
            }

            if (this.Projects != null)
            {
                foreach (string item in Projects)
                {
                    allConfigs.Add(item);
                }
            }

            return allConfigs;
        }

        /// <summary>
        /// Builds the host's argument list. InputAssembly is always first and the only positional
        /// value except for the /config, /buildId and /appDomainKey values, each of which follows
        /// its switch as a separate entry. Reads mustInstallVsix, hostAppConfig and the properties
        /// added by Execute, so it must run after them.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            List<string> args = new List<string>(16);


            args.Add(this.InputAssembly);

            if (this.AllowRemoteExecution)
                args.Add("/AllowRemote");

            foreach (string file in this.GetProjects())
            {
                this.logger.LogVerbose("Using PostSharp configuration file: \"{0}\".", file);
                args.Add(string.Format("/X:{0}", file));
            }


            if (this.NoLogo)
                args.Add("/NoLogo");

            if (this.AttachDebugger)
                args.Add("/Attach");

            if (this.TraceLicensing)
                args.Add("/TraceLicensing");

            if (this.DisableReflection)
                args.Add("/NoReflection");

            // The managed host (the command line of the newest line) applies no system binding policies and takes no
            // switch for them.
            if (this.DisableSystemBindingPolicies && this.Host != HostKind.Managed)
                args.Add("/NoSystemBindingPolicies");

            if (this.mustInstallVsix)
                args.Add("/InstallVsx");

            if (!string.IsNullOrEmpty(this.License))
                args.Add(string.Format("/L:{0}", CleanLicenseString(this.License)));

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
                args.Add(string.Format("/C:{0}", this.CompatibilityLevel));

            if (this.Properties != null)
            {
                foreach (KeyValuePair<string, string> kvp in this.Properties)
                {
                    // No quoting is applied, so a value containing spaces is passed exactly as
                    // stored.
                    args.Add(string.Format("/P:{0}={1}", kvp.Key, kvp.Value));
                }
            }

            if (this.AddIns != null)
            {
                foreach (string file in this.AddIns)
                {
                    // Add-in paths are quoted so paths with spaces survive the command line.
                    args.Add(string.Format("/A:\"{0}\"", file));
                }
            }

            if (this.TraceCategories != null)
            {
                foreach (string trace in this.TraceCategories)
                {
                    this.logger.LogVerbose("Trace category {{{0}}} shall be enabled.", trace.Trim(trimmableChars));
                    args.Add(string.Format("/T:{0}", trace.Trim(trimmableChars)));
                }
            }

            if (this.FailOnUnexpectedMessage)
                args.Add("/u");

            if (this.ExpectedMessages != null)
            {
                foreach (string s in this.ExpectedMessages)
                {
                    this.logger.LogVerbose("Message {{{0}}} shall be expected.", s.Trim(trimmableChars));
                    args.Add(string.Format("/E:{0}", s.Trim(trimmableChars)));
                }
            }

            if (this.DisabledMessages != null)
            {
                foreach (string s in this.DisabledMessages)
                {
                    args.Add(string.Format("/D:{0}", s.Trim(trimmableChars)));
                }
            }

            if (this.EscalatedMessages != null)
            {
                foreach (string s in this.EscalatedMessages)
                {
                    args.Add(string.Format("/S:{0}", s.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.MetricsFile))
                args.Add(string.Format("/M:{0}", this.MetricsFile));

            // Merge application configuration file
            if (!string.IsNullOrEmpty(this.hostAppConfig))
            {
                // Emitted as two separate entries; GenerateCommandLine relies on this pairing to
                // keep the path beside its switch.
                args.Add(string.Format("/config"));
                args.Add(this.hostAppConfig);
            }

            // These two pairs are only for the pipe server, which goes through PipeClient rather
            // than GenerateCommandLine.
            if ( Host == HostKind.PipeServer && !string.IsNullOrEmpty(this.SolutionBuildId) )
            {
                args.Add("/buildId");
                args.Add(this.SolutionBuildId);
            }

            if ( Host == HostKind.PipeServer && !string.IsNullOrEmpty(this.AppDomainKey))
            {
                args.Add("/appDomainKey");
                args.Add(this.AppDomainKey);
            }
            

            return args;
        }

        /// <summary>
        /// Drops every character that char.IsWhiteSpace accepts, wherever it occurs; "AB CD\nEF"
        /// becomes "ABCDEF".
        /// </summary>
        private static string CleanLicenseString(string s)
        {
            StringBuilder builder = new StringBuilder(s.Length);

            foreach (char c in s)
            {
                if (!char.IsWhiteSpace(c))
                    builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Static, so the frameworks document is built at most once per process and then shared by
        /// every instance.
        /// </summary>
        private static string cachedDocumentString;
        /// <summary>
        /// Hash of cachedDocumentString; it names the output file and the global lock.
        /// </summary>
        private static string cachedDocumentHash;

        /// <summary>
        /// Writes an XML description of the installed target frameworks into ProgramDataDirectory
        /// and records its path in Properties under InstalledFrameworksFilePath. The file name
        /// comes from the content hash, so builds that see the same frameworks share one file and a
        /// different set produces a new one.
        /// </summary>
        private void CreateInstalledFrameworksFile(CancellationToken cancellationToken)
        {
            // Multiple build nodes (e.g. multiple Visual Studio instances) can target multiple target frameworks.
            // Thus, files are cached to the program data directory under a name derived from their content.

            if (cachedDocumentString == null)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each "into a" step wraps the previous anonymous object, which is why later steps
                // reach the framework name through a.a.a.a. A framework with no reference assembly
                // directories is left out, and an SDK element becomes null, which XElement
                // ignores, when its location is empty.
                cachedDocumentString =
                    new XDocument(
                        new XElement("InstalledFrameworks",
                            from frameworkName in ToolLocationHelper.GetSupportedTargetFrameworks().Distinct()
                            select new
                            {
                                frameworkName = new FrameworkName(frameworkName)
                            } into a
                            select new
                            {
                                a,
                                platformSdkLocation = ToolLocationHelper.GetPlatformSDKLocation(a.frameworkName.Identifier, a.frameworkName.Version)
                            } into a
                            select new
                            {
                                a,
                                microsoftSdkLocation = GetMicrosoftSdkLocation(a.a.frameworkName.Identifier, a.a.frameworkName.Version)
                            } into a
                            select new
                            {
                                a,
                                referenceAssemblyDirectories = ToolLocationHelper.GetPathToReferenceAssemblies(a.a.a.frameworkName)
                            } into a
                            where a.referenceAssemblyDirectories.Any()
                            select new XElement("Framework",
                                new XAttribute("Identifier", a.a.a.a.frameworkName.Identifier),
                                new XAttribute("Version", a.a.a.a.frameworkName.Version),
                                new XElement("ReferenceAssemblies",
                                    from path in a.referenceAssemblyDirectories
                                    select new XElement("Directory",
                                        new XAttribute("Location", path))),
                                string.IsNullOrEmpty(a.a.a.platformSdkLocation) ? null :
                                new XElement("PlatformSDK",
                                    new XAttribute("Location", a.a.a.platformSdkLocation),
                                    new XElement("ReferenceAssemblies",
                                        from path in ToolLocationHelper.GetSDKReferenceFolders(a.a.a.platformSdkLocation)
                                        select new XElement("Directory",
                                            new XAttribute("Location", path)))),
                                string.IsNullOrEmpty(a.a.microsoftSdkLocation) ? null :
                                new XElement("MicrosoftSDK",
                                    new XAttribute("Location", a.a.microsoftSdkLocation),
                                    new XElement("ReferenceAssemblies",
                                        from path in GetPathToMicrosoftSdkReferenceAssemblies(a.a.a.a.frameworkName.Identifier, a.a.a.a.frameworkName.Version)
                                        select new XElement("Directory",
                                            new XAttribute("Location", path))))))) .ToString();

                cachedDocumentHash = HashHelper.GetStringHash(cachedDocumentString);
            }

            // ProgramDataDirectory must already be set, since Path.Combine cannot take a null
            // path.
            var sharedDataPath = Path.Combine(this.ProgramDataDirectory, "InstalledFrameworks");

            Directory.CreateDirectory(sharedDataPath);

            string outputPath = Path.Combine(sharedDataPath, cachedDocumentHash + ".xml");

            // Checked once without the lock to avoid waiting, then again inside it, so concurrent
            // build nodes write the file at most once between them.
            if (!File.Exists(outputPath))
            {
                // The lock is keyed by the content hash, so only writers of the same document wait
                // for each other.
                using (new MyGlobalLockHelper(logger, ProgramDataDirectory)
                       .AcquireExclusiveAccess(cancellationToken, TimeSpan.FromMilliseconds(MutexTimeout), cachedDocumentHash))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!File.Exists(outputPath))
                        File.WriteAllText(outputPath, cachedDocumentString);
                }
            }

            if (Properties == null)
            {
                // Properties has a public setter and may have been set to null after construction.
                Properties = new Dictionary<string, string>();
            }

            Properties["InstalledFrameworksFilePath"] = outputPath;
        }

        /// <summary>
        /// Reads the "Install Path" value from a key that ends in "Install Path", under the 32-bit
        /// registry view. For identifier Silverlight and version 5.0 the key is ...\Microsoft
        /// SDKs\Silverlight\v5.0\Install Path. Returns null when the key or value is missing or
        /// empty.
        /// </summary>
        private static string GetMicrosoftSdkLocation(string frameworkIdentifier, Version frameworkVersion)
        {
            using (var keyAmd64 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\{0}\v{1}\Install Path", frameworkIdentifier, frameworkVersion)))
            {
                if (keyAmd64 != null)
                {
                    string location = keyAmd64.GetValue("Install Path") as string;
                    if (!string.IsNullOrEmpty(location))
                        return location;
                }
            }

            return null;
        }

        /// <summary>
        /// An iterator, so the registry is read only when the query above enumerates it. It yields
        /// at most one directory, from the key's default value, and only for Silverlight or
        /// WindowsPhone; any other identifier yields nothing.
        /// </summary>
        private static IEnumerable<string> GetPathToMicrosoftSdkReferenceAssemblies(string frameworkIdentifier, Version frameworkVersion)
        {
            if (frameworkIdentifier == "Silverlight")
            {
                using (var keyAmd64 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\Silverlight\v{0}\AssemblyFoldersEx\Silverlight SDK Client Libraries", frameworkVersion)))
                {
                    if (keyAmd64 != null)
                    {
                        string location = keyAmd64.GetValue(null) as string;
                        if (!string.IsNullOrEmpty(location))
                            yield return location;
                    }
                }
            }
            if (frameworkIdentifier == "WindowsPhone")
            {
                using (var keyAmd64 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\WindowsPhone\v{0}\AssemblyFoldersEx\Windows Phone", frameworkVersion)))
                {
                    if (keyAmd64 != null)
                    {
                        string location = keyAmd64.GetValue(null) as string;
                        if (!string.IsNullOrEmpty(location))
                            yield return location;
                    }
                }
            }
        }
    }
}
