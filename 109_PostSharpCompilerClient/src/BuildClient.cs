/*
 * Runs an external post-compilation engine on one input assembly as a build step, and reports
 * whether the build should continue. Execute checks the settings and makes sure the engine
 * binaries are in a tool directory, extracting an archive under a cross-process lock if they are
 * missing. It then checks an IDE extension, writes a shared XML list of the installed target
 * frameworks, and merges binding-policy config files into a cached config. Finally it either
 * passes the argument list to a PipeClient or starts an executable chosen by Host and
 * TargetPlatform. Earlier steps fill the binDirectory and hostAppConfig fields and later steps
 * read them, so the private helpers depend on the order of calls in Execute.
 */
namespace PostSharp.Compiler.Client
{
    using PostSharp.Compiler.Client.Pipe;
    using PostSharp.Extensibility;
    using PostSharp.Extensibility.Extensions;
    using PostSharp.HQ.Vsx;
    using PostSharp.Sdk.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Set the public properties, then call Execute; ExitCode holds the engine's result afterwards.
    /// Static fields are shared by every instance in the process.
    /// </summary>
    public sealed class BuildClient
    {
        readonly ILogger logger;
        /// <summary>
        /// Stays null until InitializeBinDirectory runs, so the tool-path helpers give a usable
        /// path only after Execute has made that call.
        /// </summary>
        string binDirectory = null;

        /// <summary>
        /// Returns true when the engine DLL is found either directly in ToolDirectory or in its
        /// bin.Release subfolder. Otherwise it runs the archive and returns that run's result. For
        /// example, with ToolDirectory C:\Data\T it first checks
        /// C:\Data\T\PostSharp.Compiler.Engine.dll, then
        /// C:\Data\T\bin.Release\PostSharp.Compiler.Engine.dll.
        /// </summary>
        bool InitializeBinDirectory(string archivePath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(this.ToolDirectory))
            {
                throw new ArgumentException("The ToolDirectory property has not been specified.");
            }

            string toolDirectory = Path.GetFullPath(this.ToolDirectory);
            string checkFile = Path.Combine(toolDirectory, "PostSharp.Compiler.Engine.dll");

            // Check if we are using pre-extracted distribution.
            if (File.Exists(Path.GetFullPath(checkFile)))
            {
                // A pre-extracted layout keeps the binaries in the tool directory itself, so no
                // bin subfolder is used.
                this.logger.LogVerbose("File \"{0}\" already exists, we are using pre-extracted distribution.", checkFile);
                this.binDirectory = toolDirectory;
                return true;
            }

            // binDirectory is set to the subfolder before extraction, so later path helpers point
            // into it whether or not extraction is still needed.
            this.binDirectory = Path.Combine(toolDirectory, string.Format("bin.{0}", "Release"));
            string verifyFile = Path.Combine(this.binDirectory, "PostSharp.Compiler.Engine.dll");

            if (!File.Exists(Path.GetFullPath(verifyFile)))
            {
                if (string.IsNullOrWhiteSpace(archivePath))
                {
                    throw new ArgumentException("The ArchivePath property has not been specified.");
                }

                // Double-checked locking: the lock is keyed on the full tool directory, so
                // concurrent builds that share it extract only once. The second check inside the
                // lock sees files written by whichever process held the lock first. The wait is
                // capped at MutexTimeout milliseconds and can be cancelled.
                using (new MyGlobalLockHelper(this.logger, this.ProgramDataDirectory).AcquireExclusiveAccess(cancellationToken, TimeSpan.FromMilliseconds(this.MutexTimeout), Path.GetFullPath(toolDirectory)))
                {
                    if (!File.Exists(Path.GetFullPath(verifyFile)))
                    {
                        this.logger.LogMessage("File \"{0}\" does not exist, starting to extract PostSharp tools.", verifyFile);

                        if (!Directory.Exists(toolDirectory))
                        {
                            this.logger.LogMessage("Output directory \"{0}\" does not exist, creating it.", toolDirectory);
                            Directory.CreateDirectory(toolDirectory);
                        }

                        // If both checks failed, we are using raw bundle.
                        CommandLineBuilder argBuilder = new CommandLineBuilder();
                        // The archive is run as a program, with the tool directory in an -o switch
                        // followed by -y.
                        argBuilder.Append("-o\"{0}\"", toolDirectory);
                        argBuilder.Append("-y");
                        cancellationToken.ThrowIfCancellationRequested();
                        // The working directory is the archive's own folder. The tool's success
                        // flag becomes this method's result, and the verify file is not checked
                        // again afterwards.
                        return ToolInvocationHelper.InvokeTool(this.logger, archivePath, argBuilder.ToString(), Path.GetDirectoryName(archivePath));
                    }
                    else
                    {
                        this.logger.LogVerbose("File \"{0}\" already exists, no need to extract PostSharp tools.", verifyFile);
                        return true;
                    }
                }
            }
            else
            {
                this.logger.LogVerbose("File \"{0}\" already exists, no need to extract PostSharp tools.", verifyFile);
                return true;
            }
        }

        /// <summary>
        /// Returns false only when the extension must be installed or enabled. In that case it logs
        /// an error and, if the setup program exists, starts it without waiting. An older installed
        /// extension version only produces a warning.
        /// </summary>
        private bool InstallVsix()
        {
            if (!this.RequiresVsix)
            {
                return true;
            }

            // Unattended builds skip the check entirely, because nothing interactive can be
            // launched there.
            if (isProcessUnattended)
            {
                this.logger.LogVerbose("Don't install VSX because the build is unattended.");
                return true;
            }

            VsxUtilities vsxUtilities = new VsxUtilities();

            if (vsxUtilities.MustInstallVsx())
            {
                this.logger.LogError("The PostSharp Tools for Visual Studio is not installed, is disabled, or must be updated.");

                // The setup program is looked up in binDirectory, so InitializeBinDirectory must
                // already have run; Execute calls it first.
                string setupFile = Path.Combine(this.GeneratePathToToolCoreDirectory(), "PostSharp.Hq.v3.0.exe");
                if (!File.Exists(setupFile))
                {
                    this.logger.LogError("Cannot find the file \"{0}\".", setupFile);
                }
                else
                {
                    this.logger.LogMessage("Launching '{0}'.", setupFile);
                    Process.Start(setupFile, "/first-setup");
                }

                return false;
            }

            string[] installedVersions;
            // installedVersions is filled even when the check fails, so the warning can list the
            // versions found.
            if (!vsxUtilities.CheckInstalledVsxVersions("4.3.4.0", out installedVersions))
            {
                this.logger.LogWarning("The version of PostSharp Tools for Visual Studio({1}) is older than the version of the PostSharp NuGet package in this project ({0}).", "4.3.4.0", string.Join(", ", installedVersions));
            }

            return true;
        }

        /// <summary>
        /// Whitespace stripped from both ends of trace categories and message identifiers before
        /// they become switches.
        /// </summary>
        readonly static char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };
        /// <summary>
        /// Computed once per process by the static constructor. isProcessUnattendedLog holds the
        /// detection details, which Execute writes to the verbose log.
        /// </summary>
        readonly static bool isProcessUnattended;
        readonly static string isProcessUnattendedLog;

        static BuildClient()
        {
            isProcessUnattended = ProcessUtilities.DetectUnattendedProcess(out isProcessUnattendedLog);
        }

        /// <summary>
        /// The pipe and mutex timeouts both default to 10 minutes, which is 600000 ms. Properties
        /// starts as an empty dictionary, and Execute calls ContainsKey on it directly, so callers
        /// must not set it to null.
        /// </summary>
        public BuildClient(ILogger logger)
        {
            this.logger = logger;
            this.PipeTimeout = (int)TimeSpan.FromMinutes(10).TotalMilliseconds;
            this.MutexTimeout = (int)TimeSpan.FromMinutes(10).TotalMilliseconds; ;
            this.Properties = new Dictionary<string, string>();
            this.TraceCategories = new List<string>();
            this.ExpectedMessages = new List<string>();
            this.DisabledMessages = new List<string>();
            this.EscalatedMessages = new List<string>();
            this.ProgramDataDirectory = FileSystemHelper.GetProgramDataDirectory();
            this.ToolDirectory = Path.Combine(this.ProgramDataDirectory, "4.3.4.0");
        }

        /// <summary>
        /// When true, a nonzero engine exit code is logged as a warning instead of an error, and
        /// Execute still returns true.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Set by Execute from either the pipe client's result or the process exit code; it stays 0
        /// if Execute returns before that point.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Each entry is trimmed and sent as an /E: switch.
        /// </summary>
        public List<string> ExpectedMessages { get; set; }

        /// <summary>
        /// Each entry is trimmed and sent as a /D: switch.
        /// </summary>
        public List<string> DisabledMessages { get; set; }

        /// <summary>
        /// Each entry is trimmed and sent as an /S: switch.
        /// </summary>
        public List<string> EscalatedMessages { get; set; }

        /// <summary>
        /// Adds the /u switch when true.
        /// </summary>
        public bool FailOnUnexpectedMessage { get; set; }

        public string InputAssembly { get; set; }

        public string InputReferenceDirectory { get; set; }

        /// <summary>
        /// When set, this file is started instead of the engine executable, and the engine path
        /// becomes its first argument.
        /// </summary>
        public string BootstrapperFile { get; set; }

        public string BootstrapperArguments { get; set; }

        /// <summary>
        /// Passed as /X: switches after any postsharp.config files that GetProjects finds above
        /// ProjectDirectory.
        /// </summary>
        public string[] Projects { get; set; }

        /// <summary>
        /// Each pair becomes a /P:key=value switch. Execute also adds ProgramDataDirectory (unless
        /// the caller set it) and InstalledFrameworksFilePath.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }

        public List<string> TraceCategories { get; set; }

        public bool NoLogo { get; set; }

        /// <summary>
        /// Sends /Attach to the engine. ClientAttachDebugger instead launches a debugger in this
        /// process at the start of Execute.
        /// </summary>
        public bool AttachDebugger { get; set; }

        public bool ClientAttachDebugger { get; set; }

        [Obsolete]
        public bool DisableReflection { get; set; }

        public bool DisableSystemBindingPolicies { get; set; }

        /// <summary>
        /// Execute turns Default into PipeServer, and PipeServer into Native when the process is
        /// unattended. The final value picks the executable suffix and whether /config is passed.
        /// </summary>
        public HostKind Host { get; set; }

        /// <summary>
        /// Timeout in milliseconds handed to PipeClient.
        /// </summary>
        public int PipeTimeout { get; set; }

        /// <summary>
        /// Timeout in milliseconds used for both global lock acquisitions.
        /// </summary>
        public int MutexTimeout { get; set; }

        /// <summary>
        /// All whitespace is removed before it is sent as /L:.
        /// </summary>
        public string License { get; set; }

        public string[] AddIns { get; set; }

        /// <summary>
        /// Starting folder for the upward search for postsharp.config files.
        /// </summary>
        public string ProjectDirectory { get; set; }

        /// <summary>
        /// Only "4.0-x86" and "4.0-x64" are accepted, in any letter case.
        /// </summary>
        public string TargetPlatform { get; set; }

        public string CompatibilityLevel { get; set; }

        public string MetricsFile { get; set; }

        /// <summary>
        /// The dependentAssembly elements of these files are merged into the engine's config by
        /// MergeAppConfig.
        /// </summary>
        public string[] HostConfigurationFiles { get; set; }

        /// <summary>
        /// Run only when the engine binaries are not found under ToolDirectory.
        /// </summary>
        public string ArchiveFile { get; set; }

        public bool RequiresVsix { get; set; }
        
        public bool AllowRemoteExecution { get; set; }

        /// <summary>
        /// Picks the executable to start when no pipe server is used.
        /// </summary>
        private string GenerateFullPathToTool()
        {
            if (!String.IsNullOrEmpty(this.BootstrapperFile))
            {
                return this.BootstrapperFile;
            }
            else
            {
                return this.GenerateFullPathToToolCore();
            }
        }

        /// <summary>
        /// Within Execute, ToolDirectory has been checked as non-blank, so binDirectory is used.
        /// The assembly-location fallback applies only when ToolDirectory is null.
        /// </summary>
        private string GeneratePathToToolCoreDirectory()
        {
            string directory;

            if (this.ToolDirectory != null)
            {
                directory = this.binDirectory;
            }
            else
            {
                directory = Path.GetFullPath(Path.GetDirectoryName(typeof(BuildClient).Assembly.Location));
            }

            return directory;
        }

        private string GenerateFullPathToToolCore()
        {
            return Path.Combine(this.GeneratePathToToolCoreDirectory(), this.GetToolName());
        }

        /// <summary>
        /// True when the current process itself runs as 64-bit on x64.
        /// </summary>
        private static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }

        /// <summary>
        /// True for a 32-bit process under WOW64 on a 64-bit x64 system. Together with IsAmd64 this
        /// tests whether an x64 OS is present.
        /// </summary>
        private static bool IsWow64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86" && Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "AMD64";
        }

        /// <summary>
        /// The loop runs a fixed 8 times, so the result is always 16 lowercase hex characters from
        /// the first 8 bytes, whatever the hash length. For example, bytes 0A FF 01 ... give
        /// "0aff01...". The input must hold at least 8 bytes.
        /// </summary>
        static string FormatHex(byte[] hash)
        {
            StringBuilder stringBuilder = new StringBuilder(hash.Length * 2);
            for (int num = 0; num < 8; num++)
            {
                byte value = hash[num];
                stringBuilder.AppendFormat("{0:x2}", value);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Path of the config file the engine host should use. It is either the engine's own
        /// .config or a merged file in the temp folder. PipeClient receives it, and Native hosts
        /// get it through /config.
        /// </summary>
        string hostAppConfig;

        /// <summary>
        /// Without host files the source config is used unchanged. Otherwise the merged result is
        /// cached in the temp folder: a touch file named after the set of input paths stores the
        /// merged file's path. Regeneration happens only when an input is newer than the touch file
        /// or the merged file has disappeared. Returns false when a host file is missing or the
        /// source lacks an assemblyBinding node.
        /// </summary>
        private bool MergeAppConfig(string sourceFile)
        {
            if (this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0)
            {
                this.hostAppConfig = sourceFile;
                return true;
            }

            // Compute the hash value of the source file plus all host files.
            // Store the hash value on a "touch file". 
            // If the touch file is fresh, use the previously generated full merged config files.
            // Any process that has the same set of source config file will produce the same
            // merged config file.
            // Also store date of the resulting config in the touch file.

            string tempDirectory = Path.Combine(Path.GetTempPath(), "PostSharp");

            this.logger.LogMessage("Merging assembly binding policy files.");
            // The state string is the lowercase full paths joined by ';', for example
            // "c:\t\engine.exe.config;c:\a\host.config". Order matters, so the same files listed
            // in a different order get a different touch file.
            StringBuilder stateStringBuilder = new StringBuilder(Path.GetFullPath(sourceFile).ToLowerInvariant());

            // maxDate ends up as the newest UTC write time among the source and all host files.
            DateTime maxDate = File.GetLastWriteTimeUtc(sourceFile);

            foreach (string hostFile in this.HostConfigurationFiles)
            {


                stateStringBuilder.Append(';');
                stateStringBuilder.Append(Path.GetFullPath(hostFile).ToLowerInvariant());

                // The path was already appended, but a missing host file stops the merge and fails
                // the build.
                if (!File.Exists(hostFile))
                {
                    this.logger.LogError("File {0} does not exist.", hostFile);
                    return false;
                }
                else
                {
                    DateTime fileDate = File.GetLastWriteTimeUtc(hostFile);
                    this.logger.LogVerbose("File '{0}' has been modified on {1}.", hostFile, fileDate);
                    if (fileDate > maxDate)
                        maxDate = fileDate;
                }
            }


            string stateString = stateStringBuilder.ToString();


            if (!Directory.Exists(tempDirectory))
                Directory.CreateDirectory(tempDirectory);

            string mergeTouchFile;
            using (MD5Managed md5 = new MD5Managed())
            {
                // The touch file name comes from an MD5 of the state string, cut to 16 hex
                // characters by FormatHex.
                mergeTouchFile = Path.Combine(tempDirectory,
                    FormatHex(md5.ComputeHash(Encoding.UTF8.GetBytes(stateString))) + ".touch");
            }

            if (File.Exists(mergeTouchFile))
            {
                this.logger.LogVerbose("Found merge touch file '{0}'.", mergeTouchFile);
                DateTime touchDate = File.GetLastWriteTimeUtc(mergeTouchFile);
                this.logger.LogVerbose("Touch file has been modified on {0}.", touchDate);
                // The touch file is fresh when it was written at or after the newest change to any
                // input.
                if (touchDate >= maxDate)
                {
                    this.logger.LogVerbose("Merge touch file '{0}' is fresh.", mergeTouchFile);

                    this.hostAppConfig = File.ReadAllText(mergeTouchFile);
                    // The merged file may have been deleted after the touch file was written. In
                    // that case control falls through and the merge runs again.
                    if (File.Exists(this.hostAppConfig))
                    {
                        this.logger.LogVerbose("Policy binding merging skipped because '{0}' is up to date.", this.hostAppConfig);
                        return true;
                    }  
                    else
                    {
                        this.logger.LogVerbose("Merge file '{0}' does not exist.", this.hostAppConfig);
                    }                      
                }
                else
                {
                    this.logger.LogVerbose("Merge touch file '{0}' is dirty.", mergeTouchFile);
                }
            }
            else
            {
                this.logger.LogVerbose("Merge touch file '{0}' not found.", mergeTouchFile);
            }


            // If the touch file is not fresh, merge the files.

            XmlNameTable nameTable = new NameTable();
            // The "a" prefix maps the asm.v1 namespace that assemblyBinding and dependentAssembly
            // live in; without it the XPath queries below would match nothing.
            XmlNamespaceManager nsManager = new XmlNamespaceManager(nameTable);
            nsManager.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");

            XmlDocument mergedDocument = new XmlDocument(nameTable);
            // With no resolver, external DTDs and entities are not fetched while loading.
            mergedDocument.XmlResolver = null;
            mergedDocument.Load(sourceFile);

            XmlElement assemblyBindingNode = (XmlElement)mergedDocument.SelectSingleNode("/configuration/runtime/a:assemblyBinding", nsManager);
            if (assemblyBindingNode == null)
            {
                this.logger.LogError("File '{0}' does not contain a node /configuration/runtime/assemblyBinding.", sourceFile);
                return false;
            }

            foreach (string hostFile in this.HostConfigurationFiles)
            {
                XmlDocument hostDocument = new XmlDocument(nameTable);
                hostDocument.XmlResolver = null;
                hostDocument.Load(hostFile);
                int count = 0;
                // Every dependentAssembly element is copied after the existing children of the
                // source's assemblyBinding. No entries are compared or removed.
                foreach (XmlElement dependentAssemblyNode in hostDocument.SelectNodes("/configuration/runtime/a:assemblyBinding/a:dependentAssembly", nsManager))
                {
                    assemblyBindingNode.AppendChild(mergedDocument.ImportNode(dependentAssemblyNode, true));
                    count++;
                }

                this.logger.LogVerbose("Merged {0} dependentAssembly element(s) from {1}.", count, hostFile);
            }

            // Saving to memory first lets the merged file be named by a hash of its content, so
            // identical merges from any process map to the same file name.
            MemoryStream stream = new MemoryStream();

            mergedDocument.Save(stream);
            stream.Seek(0, SeekOrigin.Begin);

            using (MD5Managed md5 = new MD5Managed())
            {
                this.hostAppConfig = Path.Combine(tempDirectory, 
                    FormatHex(md5.ComputeHash(stream)) + Path.GetExtension(sourceFile));
            }

            // Store the name of the merged file.
            this.logger.LogVerbose("Saving merge touch file '{0}'.", mergeTouchFile);
            // The touch file is written before the merged file. If the second write never happens,
            // the existence check above catches the missing file on the next run.
            File.WriteAllText(mergeTouchFile, this.hostAppConfig);

            this.logger.LogVerbose("Saving merge file '{0}'.", this.hostAppConfig);
            mergedDocument.Save(this.hostAppConfig);

            return true;
        }

        /// <summary>
        /// Returns true when the build may continue: the engine succeeded or IgnoreError is set. It
        /// throws ArgumentException for missing required properties and honors cancellation between
        /// the main steps.
        /// </summary>
        public bool Execute(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.ClientAttachDebugger)
            {
                Debugger.Launch();
            }

            if (string.IsNullOrWhiteSpace(this.ToolDirectory))
            {
                throw new ArgumentException("The ToolDirectory property has not been specified.");
            }

            if (string.IsNullOrWhiteSpace(this.TargetPlatform))
            {
                throw new ArgumentException("The TargetPlatform property has not been specified.");
            }

            if (string.IsNullOrWhiteSpace(this.InputAssembly))
            {
                throw new ArgumentException("The InputAssembly property has not been specified.");
            }

            // WeakReference<T> first appeared in .NET Framework 4.5, so its presence is used to
            // detect that runtime.
            if (Type.GetType("System.WeakReference`1", false) == null)
            {
                this.logger.LogError("You need to have .NET Framework 4.5 or later installed in order to run PostSharp 4.0.");
                return false;
            }

            // Initialize the binDirectory.
            if (!this.InitializeBinDirectory(this.ArchiveFile, cancellationToken))
            {
                return false;
            }

            if (!this.InstallVsix())
                return false;

            switch (this.TargetPlatform.ToLowerInvariant())
            {
                case "4.0-x86":
                    break;
                case "4.0-x64":
                    // An x64 target needs a 64-bit OS, whether this process is 64-bit itself or
                    // runs under WOW64.
                    if (!IsWow64() && !IsAmd64())
                    {
                        this.logger.LogError("Cannot build x64 projects on a 32-bit operating system.");
                        return false;
                    }
                    break;
                default:
                    this.logger.LogError("Invalid value for task property TargetPlatform. Valid values are: '4.0-x86', '4.0-x64'.");
                    return false;
            }


            if (this.Host == HostKind.Default)
            {
                // Default is resolved here, before GetToolName runs, because GetToolName throws
                // for Default.
                this.Host = HostKind.PipeServer;
            }

            if (!this.Properties.ContainsKey("ProgramDataDirectory") && this.ProgramDataDirectory != null)
            {
                // A caller-supplied ProgramDataDirectory property takes precedence.
                this.Properties["ProgramDataDirectory"] = this.ProgramDataDirectory;
            }

            // Adds InstalledFrameworksFilePath to Properties, so it has to run before the argument
            // list is built.
            this.CreateInstalledFrameworksFile(cancellationToken);

            // This is computed before the unattended downgrade below. The merged config therefore
            // always starts from the config next to the executable for the Host value at this
            // point.
            var engineFilePath = this.GenerateFullPathToToolCore();            

            if (!this.MergeAppConfig(engineFilePath + ".config"))
            {
                return false;
            }

            // Detect runtime environments that prevent the named pipe host from running properly.
            this.logger.LogVerbose(isProcessUnattendedLog);
            
            switch (this.Host)
            {
                case HostKind.PipeServer:
                    // The pipe server host is not used in unattended builds; the engine runs as a
                    // native process instead.
                    if (isProcessUnattended)
                    {
                        this.logger.LogVerbose("PostSharp pipe server disabled because the build is unattended.");
                        this.Host = HostKind.Native;
                    }
                    break;

                case HostKind.Managed:
                case HostKind.Native:
                    // Always fine.
                    break;

                default:
                    this.logger.LogError("Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'.");
                    break;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The pipe path passes the argument list as an array, so no command-line length limit
            // or response file is involved.
            if (this.Host == HostKind.PipeServer)
            {
               
                PipeClient client = new PipeClient(
                    this.logger,
                    engineFilePath,
                    this.hostAppConfig,
                    this.TargetPlatform,
                    this.PipeTimeout);

                this.ExitCode = client.Execute(this.GetCommandLineArguments().ToArray(), cancellationToken);
            }
            else
            {
                string fullPath = this.GenerateFullPathToTool();

                string commandLine, argsFilePath;
                this.GenerateCommandLine(out commandLine, out argsFilePath);

                try
                {
                    int exitCode;
                    // A false result means the process could not be run at all. Execute returns
                    // false without setting ExitCode.
                    if (!ToolInvocationHelper.InvokeTool(this.logger, fullPath, commandLine, null, out exitCode))
                    {
                        return false;
                    }

                    if (exitCode != 0)
                    {
                        if (this.IgnoreError)
                        {
                            this.logger.LogWarning("The process {0} exited with code {1}.", fullPath, exitCode);
                        }
                        else
                        {
                            this.logger.LogError("The process {0} exited with code {1}.", fullPath, exitCode);
                        }
                    }

                    this.ExitCode = exitCode;
                }
                finally
                {
                    // The response file is deleted even when the invocation throws.
                    if (argsFilePath != null)
                    {
                        File.Delete(argsFilePath);
                    }
                }
            }

            return this.IgnoreError || this.ExitCode == 0;
        }

        /// <summary>
        /// Puts non-option arguments, such as the input assembly, on the command line, and collects
        /// options (starting with "/" or "@") plus the value after /config into a separate argument
        /// text. Example: [C:\a.dll, /NoLogo, /config, C:\t\x.config] leaves C:\a.dll on the
        /// command line and gathers "/NoLogo /config C:\t\x.config". If both parts together exceed
        /// the maximum length, the options go to a temp file that is passed as @"path"; otherwise
        /// they are appended inline.
        /// </summary>
        private void GenerateCommandLine(out string commandLineArgs, out string argsFilePath)
        {
            CommandLineBuilder commandLine = new CommandLineBuilder();
            CommandLineBuilder argsFile = new CommandLineBuilder();

            // With a bootstrapper, the real engine path is its first argument, followed by any
            // bootstrapper arguments.
            if (!string.IsNullOrEmpty(this.BootstrapperFile))
                commandLine.Append(this.GenerateFullPathToToolCore());

            if (!string.IsNullOrEmpty(this.BootstrapperArguments))
                commandLine.Append(this.BootstrapperArguments);

            string previousArg = "";

            foreach (string arg in this.GetCommandLineArguments())
            {
                if (previousArg == "/config" || arg.StartsWith("/") || arg.StartsWith("@"))
                {
                    // Options must be sent through argsFile in order to support quoting file paths.
                    argsFile.Append(arg);
                }
                else
                {
                    commandLine.Append(arg);
                }

                previousArg = arg;
            }

            commandLineArgs = commandLine.ToString();

            string commandLineArgsFile = argsFile.ToString();

            if (commandLineArgs.Length + commandLineArgsFile.Length + 1 > ToolInvocationHelper.GetMaxCommandLineLength())
            {
                // The file is named from the temp folder and the current process id, for example
                // %TEMP%\1234.psargs.tmp. Execute deletes it after the run.
                argsFilePath = String.Format("{0}{1}.psargs.tmp", Path.GetTempPath(), Process.GetCurrentProcess().Id);
                File.WriteAllText(argsFilePath, commandLineArgsFile, Encoding.UTF8);
                commandLineArgs = String.Format("{0} @\"{1}\"", commandLineArgs, argsFilePath);
            }
            else
            {
                argsFilePath = null;
                commandLineArgs = String.Format("{0} {1}", commandLineArgs, commandLineArgsFile);
            }
        }

        /// <summary>
        /// Walks from ProjectDirectory up to the root, where Path.GetDirectoryName returns null,
        /// inserting each postsharp.config at the front so outer folders come first. Example: files
        /// in C:\src and C:\src\app give [C:\src\postsharp.config, C:\src\app\postsharp.config],
        /// followed by Projects.
        /// </summary>
        private List<string> GetProjects()
        {
            List<string> list = new List<string>();

            if (this.ProjectDirectory != null)
            {
                for (string directory = this.ProjectDirectory; directory != null; directory = Path.GetDirectoryName(directory))
                {
                    var candidateFile = Path.Combine(directory, "postsharp.config");
                    if (File.Exists(candidateFile))
                    {
                        list.Insert(0, candidateFile);
                    }
                }
            }

            if (this.Projects != null)
            {
                foreach (string project in this.Projects)
                {
                    list.Add(project);
                }
            }

            return list;
        }

        private List<string> GetCommandLineArguments()
        {
            List<string> list = new List<string>(16);
            // The input assembly must come first and must not start with "/" or "@", so that
            // GenerateCommandLine keeps it on the plain command line.
            list.Add(this.InputAssembly);

            if (this.AllowRemoteExecution)
            {
                list.Add("/AllowRemote");
            }

            foreach (string file in this.GetProjects())
            {
                this.logger.LogVerbose("Using PostSharp configuration file: \"{0}\".", file);
                list.Add(String.Format("/X:{0}", file));
            }

            if (this.NoLogo)
                list.Add("/NoLogo");

            if (this.AttachDebugger)
                list.Add("/Attach");

            if (this.DisableReflection)
                list.Add("/NoReflection");

            if (this.DisableSystemBindingPolicies)
                list.Add("/NoSystemBindingPolicies");

            if (!String.IsNullOrEmpty(this.License))
                list.Add(String.Format("/L:{0}", CleanLicenseString(this.License)));

            if (!String.IsNullOrEmpty(this.CompatibilityLevel))
                list.Add(String.Format("/C:{0}", this.CompatibilityLevel));

            if (this.Properties != null)
            {
                foreach (KeyValuePair<string, string> property in this.Properties)
                {
                    list.Add(String.Format("/P:{0}={1}", property.Key, property.Value));
                }
            }

            if (this.AddIns != null)
            {
                foreach (string multicastAttribute in this.AddIns)
                {
                    // Add-in values are wrapped in quotes inside the switch.
                    list.Add(String.Format("/A:\"{0}\"", multicastAttribute));
                }
            }

            if (this.TraceCategories != null)
            {
                foreach (string traceCategory in this.TraceCategories)
                {
                    this.logger.LogVerbose("Trace category {{{0}}} shall be enabled.", traceCategory.Trim(trimmableChars));
                    list.Add(String.Format("/T:{0}", traceCategory.Trim(trimmableChars)));
                }
            }

            if (this.FailOnUnexpectedMessage)
            {
                list.Add("/u");
            }

            if (this.ExpectedMessages != null)
            {
                foreach (string message in this.ExpectedMessages)
                {
                    this.logger.LogVerbose("Message {{{0}}} shall be expected.", message.Trim(trimmableChars));
                    list.Add(String.Format("/E:{0}", message.Trim(trimmableChars)));
                }
            }

            if (this.DisabledMessages != null)
            {
                foreach (string message in this.DisabledMessages)
                {
                    list.Add(String.Format("/D:{0}", message.Trim(trimmableChars)));
                }
            }

            if (this.EscalatedMessages != null)
            {
                foreach (string message in this.EscalatedMessages)
                {
                    list.Add(String.Format("/S:{0}", message.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.MetricsFile))
            {
                list.Add(String.Format("/M:{0}", this.MetricsFile));
            }

            // Only the Native host gets the config path as an argument; the pipe server receives
            // it through PipeClient instead. GenerateCommandLine sends the value after /config to
            // the options text.
            if (this.Host == HostKind.Native && !string.IsNullOrEmpty(this.hostAppConfig))
            {
                list.Add(String.Format("/config"));
                list.Add(this.hostAppConfig);
            }

            return list;
        }

        public string ToolDirectory { get; set; }

        public string ProgramDataDirectory { get; set; }

        /// <summary>
        /// Builds the executable name from the host kind and the platform. For example, Native with
        /// "4.0-X64" gives "postsharp-net40-x64-native.exe". It throws for any other Host or
        /// TargetPlatform value.
        /// </summary>
        private string GetToolName()
        {
            string prefix, processor, suffix;

            switch (this.Host)
            {
                case HostKind.Managed:
                    prefix = "postsharp-";
                    suffix = "-cil";
                    break;
                case HostKind.Native:
                    prefix = "postsharp-";
                    suffix = "-native";
                    break;
                case HostKind.PipeServer:
                    prefix = "postsharp-";
                    suffix = "-srv";
                    break;
                default:
                    throw new Exception("Invalid value for property Host.");
            }

            switch (this.TargetPlatform.ToLowerInvariant())
            {
                case "4.0-x64":
                    processor = "net40-x64";
                    break;
                case "4.0-x86":
                    processor = "net40-x86";
                    break;
                default:
                    throw new Exception("Invalid value for property TargetPlatform.");
            }

            return prefix + processor + suffix + ".exe";
        }

        /// <summary>
        /// Removes every whitespace character, including inner ones, so "AB CD\nEF" becomes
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


        /// <summary>
        /// Builds an XML list of each supported target framework that has reference assembly
        /// folders, adding PlatformSDK and MicrosoftSDK elements when their locations are found.
        /// The document and its hash are built once per process and cached in static fields. The
        /// file is named by that hash and written at most once, under a lock keyed on the hash. Its
        /// path is then passed to the engine as the InstalledFrameworksFilePath property.
        /// </summary>
        private void CreateInstalledFrameworksFile(CancellationToken cancellationToken)
        {

            // Later calls in the same process reuse this document, even if installed frameworks
            // change meanwhile.
            if (cachedDocumentString == null)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Compose the XML document.
                XDocument document = new XDocument(
                    new XElement("InstalledFrameworks",
                        from frameworkName in Microsoft.Build.Utilities.ToolLocationHelper.GetSupportedTargetFrameworks().Distinct().Select(frameworkNameString => new
                        {
                            frameworkNameString,
                            frameworkName = new FrameworkName(frameworkNameString)
                        })
                        let platformSdkLocation = Microsoft.Build.Utilities.ToolLocationHelper.GetPlatformSDKLocation(frameworkName.frameworkName.Identifier, frameworkName.frameworkName.Version)
                        let microsoftSdkLocation = GetMicrosoftSdkLocation(frameworkName.frameworkName.Identifier, frameworkName.frameworkName.Version)
                        let referenceAssemblyDirectories = Microsoft.Build.Utilities.ToolLocationHelper.GetPathToReferenceAssemblies(frameworkName.frameworkName)
                        where referenceAssemblyDirectories.Any()
                        select new XElement("Framework",
                            new XAttribute("Identifier", frameworkName.frameworkName.Identifier),
                            new XAttribute("Version", frameworkName.frameworkName.Version),
                            new XElement("ReferenceAssemblies",
                                from path in referenceAssemblyDirectories
                                select new XElement("Directory", new XAttribute("Location", path))),
                            string.IsNullOrEmpty(platformSdkLocation)
                                ? null
                                : new XElement("PlatformSDK",
                                    new XAttribute("Location", platformSdkLocation),
                                    new XElement("ReferenceAssemblies",
                                        from path in Microsoft.Build.Utilities.ToolLocationHelper.GetSDKReferenceFolders(platformSdkLocation)
                                        select new XElement("Directory", new XAttribute("Location", path)))),
                          string.IsNullOrEmpty(microsoftSdkLocation)
                              ? null
                              : new XElement("MicrosoftSDK",
                                  new XAttribute("Location", microsoftSdkLocation),
                                  new XElement("ReferenceAssemblies",
                                  from path in GetPathToMicrosoftSdkReferenceAssemblies(frameworkName.frameworkName.Identifier, frameworkName.frameworkName.Version)
                                            select new XElement("Directory", new XAttribute("Location", path)))))));

                // Null SDK elements are simply left out by LINQ to XML, and Distinct drops
                // repeated framework names before they are parsed.
                cachedDocumentString = document.ToString();
                cachedDocumentHash = HashHelper.GetStringHash(cachedDocumentString);
            }

            // Check if the file is already there.
            string targetDirectory = Path.Combine(this.ProgramDataDirectory, "InstalledFrameworks");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(targetDirectory);
            string targetFilePath = Path.Combine(targetDirectory, cachedDocumentHash + ".xml");

            if (!File.Exists(targetFilePath))
            {
                // Double-checked write: another process may have created the same hash-named file
                // while this one waited for the lock.
                using (new MyGlobalLockHelper(this.logger, this.ProgramDataDirectory).AcquireExclusiveAccess(cancellationToken, TimeSpan.FromMilliseconds(this.MutexTimeout), cachedDocumentHash))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!File.Exists(targetFilePath))
                    {
                        File.WriteAllText(targetFilePath, cachedDocumentString);
                    }
                }
            }

            if (this.Properties == null)
                this.Properties = new Dictionary<string, string>();
            // Overwrites any caller value, so the engine always gets the file just checked or
            // written.
            this.Properties["InstalledFrameworksFilePath"] = targetFilePath;


        }

        private static string cachedDocumentString = null;
        private static string cachedDocumentHash = null;

        /// <summary>
        /// Reads the 32-bit registry view through the Wow6432Node path. For example, identifier
        /// Silverlight with version 5.0 opens "...\Microsoft SDKs\Silverlight\v5.0\Install Path"
        /// and reads its "Install Path" value. Returns null when the key or value is missing or
        /// empty.
        /// </summary>
        private static string GetMicrosoftSdkLocation(string frameworkIdentifier, Version frameworkVersion)
        {
#pragma warning disable CA1416 // Validate platform compatibility
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\{0}\v{1}\Install Path", frameworkIdentifier, frameworkVersion));
            if (key != null)
            {
                string result = key.GetValue("Install Path") as string;
                if (!string.IsNullOrEmpty(result))
                    return result;
            }

            return null;
#pragma warning restore CA1416 // Validate platform compatibility
        }

        /// <summary>
        /// Only the Silverlight and WindowsPhone identifiers can yield anything, and each yields at
        /// most one folder read from the key's default value. Other identifiers give an empty
        /// sequence. As an iterator, it reads the registry only when the frameworks document
        /// enumerates it.
        /// </summary>
        private static IEnumerable<string> GetPathToMicrosoftSdkReferenceAssemblies(string frameworkIdentifier, Version frameworkVersion)
        {
            // Special case: Silverlight requires finding the path to Silverlight Client API assemblies in the registry.
            if (frameworkIdentifier == "Silverlight")
            {
#pragma warning disable CA1416 // Validate platform compatibility
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\Silverlight\v{0}\AssemblyFoldersEx\Silverlight SDK Client Libraries", frameworkVersion));
                if (key != null)
                {
                    string result = key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(result))
                        yield return result;
                }
#pragma warning restore CA1416 // Validate platform compatibility
            }
            // Special case: Windows Phone 8 requires finding the path to Windows Phone API assemblies in the registry.
            else if (frameworkIdentifier == "WindowsPhone")
            {
#pragma warning disable CA1416 // Validate platform compatibility
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\WindowsPhone\v{0}\AssemblyFoldersEx\Windows Phone", frameworkVersion));
                if (key != null)
                {
                    string result = key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(result))
                        yield return result;
                }
#pragma warning restore CA1416 // Validate platform compatibility
            }
        }
    }
}
