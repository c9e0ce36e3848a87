/*
 * Drives one run of the compiler tool from build properties. Execute checks the inputs and has
 * BuildToolsHelper extract the tools. It then resolves the host kind from TargetPlatform and the
 * unattended check, writes a shared installed-frameworks XML file and prepares the host
 * configuration file. Finally it runs the tool through Pipe.PipeClient or as a separate process.
 * The tool's inputs travel in a generated postsharp.config project file and a command line from
 * GetCommandLineArguments; Execute's steps must stay in order because that method reads state the
 * earlier steps leave behind (mustInstallVsix, hostAppConfig, Host and Properties entries).
 * Cancellation reaches the tool both through the CancellationToken and through a named semaphore
 * whose name is passed on the command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Win32;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Per-run settings arrive through public properties; Execute is meant to be called after they
    /// are set, and it mutates Host, Properties and ExitCode as it runs.
    /// </summary>
    public sealed class BuildClient
    {
        /// <summary>
        /// Compared against VsixVersion in GetMustInstallVsix, where only its major and minor parts
        /// take part in the comparison.
        /// </summary>
        private const string PackageVersion = "5.1.6.0";

        private readonly ILogger logger;
        /// <summary>
        /// Owns tool extraction and tool-path lookup; ArchiveFile, MutexTimeout, ToolDirectory and
        /// ProgramDataDirectory forward to it, so setting them here configures the helper.
        /// </summary>
        private readonly BuildToolsHelper buildToolsHelper;

        // it will be true when a prompt to install a new vsix should be displayed
        private bool mustInstallVsix;

        public BuildClient(ILogger logger)
        {
            this.logger = logger;

            this.buildToolsHelper = new BuildToolsHelper(logger);

            // Ten minutes, i.e. 600000 milliseconds, passed to Pipe.PipeClient when the pipe
            // server host is used.
            this.PipeTimeout = (int)TimeSpan.FromMinutes(10).TotalMilliseconds;

            // The collections start empty rather than null so Execute can call ContainsKey and the
            // indexer on Properties directly; GetCommandLineArguments still tolerates a caller
            // replacing the message and trace lists with null.
            this.Properties = new Dictionary<string, string>();
            this.TraceCategories = new List<string>();
            this.ExpectedMessages = new List<string>();
            this.DisabledMessages = new List<string>();
            this.EscalatedMessages = new List<string>();
        }

        public bool IgnoreError { get; set; }

        /// <summary>
        /// Set only by Execute, from the pipe client result or the process exit code; stays 0 when
        /// Execute returns before the tool runs.
        /// </summary>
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

        public Item[] ProjectReferences { get; set; }

        public Item[] OtherReferences { get; set; }

        public List<string> StartupPath { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public List<string> TraceCategories { get; set; }

        public bool NoLogo { get; set; }

        public bool AttachDebugger { get; set; }

        public bool ClientAttachDebugger { get; set; }

        public bool TraceLicensing { get; set; }

        public string IntermediateDirectory { get; set; }

        public HostKind Host { get; set; }

        public int PipeTimeout { get; set; }

        /// <summary>
        /// Forwarded to the build tools helper; CreateInstalledFrameworksFile also uses it as the
        /// lock wait, in milliseconds.
        /// </summary>
        public int MutexTimeout
        {
            get { return this.buildToolsHelper.MutexTimeout; }
            set { this.buildToolsHelper.MutexTimeout = value; }
        }
        
        public string License { get; set; }

        public string[] AddIns { get; set; }

        public string ProjectDirectory { get; set; }
        
        public string TargetPlatform { get; set; }
        
        public string CompatibilityLevel { get; set; }
        
        public string MetricsFile { get; set; }

        public string[] HostConfigurationFiles { get; set; }

        #region ArchiveFile helper

        public string ArchiveFile
        {
            get { return this.buildToolsHelper.ArchiveFile; }
            set { this.buildToolsHelper.ArchiveFile= value; }
        }

        #endregion
        
        public bool RequiresVsix { get; set; }

        public bool AllowRemoteExecution { get; set; }

        public string SolutionBuildId { get; set; }

        public string AppDomainKey { get; set; }

        /// <summary>
        /// Stripped from both ends of trace categories and message identifiers before they become
        /// /T:, /E:, /D: and /S: arguments; inner whitespace is kept.
        /// </summary>
        private static readonly char[] trimmableChars = { ' ', '\t', '\f', '\n', '\r' };

        /// <summary>
        /// Computed once per process by the static constructor; Execute logs the text on every run,
        /// and the flag makes it switch a pipe server host to Native.
        /// </summary>
        static readonly bool isProcessUnattended;
        static readonly string isProcessUnattendedLog;
        /// <summary>
        /// Path handed to the tool with /config; set by MergeAppConfig and read by
        /// GetCommandLineArguments, so it stays empty unless MergeAppConfig ran first.
        /// </summary>
        string hostAppConfig;

        static BuildClient()
        {
            isProcessUnattended = ProcessUtilities.DetectUnattendedProcess(out isProcessUnattendedLog);
        }

        private bool GetMustInstallVsix()
        {
            if (!this.RequiresVsix)
            {
                return false;
            }

            Version vsixVersion;
            if (Version.TryParse(this.VsixVersion, out vsixVersion))
            {
                Version packageVersion = Version.Parse(PackageVersion);
                if (vsixVersion.Major < packageVersion.Major || (vsixVersion.Major == packageVersion.Major && vsixVersion.Minor < packageVersion.Minor))
                {
                    this.logger.LogWarning("The version of PostSharp Tools for Visual Studio ({0}) is older than the version of the PostSharp NuGet package ({1}) in this project.", this.VsixVersion, PackageVersion);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Used for the non-pipe hosts: a configured bootstrapper replaces the tool as the program
        /// started, and GenerateCommandLineArgs then puts the real tool path first among the
        /// arguments.
        /// </summary>
        private string GenerateFullPathToTool()
        {
            if(!string.IsNullOrEmpty(this.BootstrapperFile))
            {
                return this.BootstrapperFile;
            }

            return this.buildToolsHelper.GetToolPath(this.Host, this.TargetPlatform);
        }
        
        /// <summary>
        /// Reads the current process architecture; a 32-bit process on 64-bit Windows sees x86
        /// here, which IsWow64 covers by also checking PROCESSOR_ARCHITEW6432.
        /// </summary>
        private static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }

        private static bool IsWow64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86"
                    && Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "AMD64";
        }

        /// <summary>
        /// Returns a string hex representation of the hash
        /// </summary>
        private static String FormatHex(Byte[] hash)
        {
            // Only the first eight bytes are formatted, each as two lowercase hex digits, so the
            // output is always 16 characters and hash must hold at least eight bytes; only half of
            // a 16-byte MD5 digest appears in the name.
            StringBuilder builder = new StringBuilder(hash.Length*2);
            for (Int32 i = 0; i < 8; i++)
            {
                Byte num = hash[i];
                builder.AppendFormat("{0:x2}", (Int32) num);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Merges two application configuration files if appropriate compiler hosts are requested to use a merged configuration file and if needed.
        /// </summary>
        /// <param name="sourceFile">Path to original application configuration file that has a valid 
        /// /configuration/runtime/a:assemblyBinding subnode. Must not be null nor an empty string.</param>
        private bool MergeAppConfig(string sourceFile)
        {
            // The chosen path is left in hostAppConfig, and false is returned only for a missing
            // host configuration file or a source without an assemblyBinding node. With the pipe
            // server host and a SolutionBuildId no merge happens: the first host configuration
            // file, if any, is used as is, otherwise hostAppConfig keeps its previous value.
            if (this.Host == HostKind.PipeServer && !string.IsNullOrEmpty(this.SolutionBuildId))
            {
                if(this.HostConfigurationFiles != null && this.HostConfigurationFiles.Length > 0)
                {
                    this.hostAppConfig = this.HostConfigurationFiles[0];
                }

                return true;
            }

            // With no host configuration files there is nothing to merge, so the tool's own
            // configuration file is passed unchanged.
            if (this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0)
            {
                this.hostAppConfig = sourceFile;

                return true;
            }

            // Merged files are cached under the temporary directory and shared across builds and
            // processes, keyed by the set of input files.
            string programDataLocation = Path.Combine(Path.GetTempPath(), "PostSharp");

            this.logger.LogMessage("Merging assembly binding policy files.");

            //associate hash is generated from target and bindings with full path
            StringBuilder sb = new StringBuilder(Path.GetFullPath(sourceFile).ToLowerInvariant());
            // The cache key is the lowercased full paths joined by semicolons, source first, e.g.
            // c:\tools\t.exe.config;c:\a\host.config, so the same files in the same order reuse
            // one merged file; lastModified ends as the newest write time among all inputs.
            DateTime lastModified = File.GetLastWriteTimeUtc(sourceFile);
            foreach (string file in this.HostConfigurationFiles)
            {
                sb.Append(';');
                sb.Append(Path.GetFullPath(file).ToLowerInvariant());

                // A missing host file stops the merge with an error before any configuration file
                // is read or written.
                if (!File.Exists(file))
                {
                    this.logger.LogError("File {0} does not exist.", file);
                    return false;
                }

                DateTime fileLastModified = File.GetLastWriteTimeUtc(file);
                this.logger.LogVerbose("File '{0}' has been modified on {1}.", file, fileLastModified);
                if (fileLastModified > lastModified)
                    lastModified = fileLastModified;
            }

            if (!Directory.Exists(programDataLocation))
            {
                Directory.CreateDirectory(programDataLocation);
            }

            // The merged file name is the sixteen hex digits FormatHex makes from the hash of the
            // key's UTF-8 bytes, followed by the source's extension, e.g. .config.
            using (var md5 = new MD5Managed())
            {
                this.hostAppConfig = Path.Combine(programDataLocation,
                    FormatHex(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())))+Path.GetExtension(sourceFile));
            }

            // The cached merge is reused when it is at least as new as every input; touching the
            // source or any host file forces a rebuild.
            if (File.Exists(this.hostAppConfig))
            {
                this.logger.LogVerbose("Found merge file '{0}'.", this.hostAppConfig);
                DateTime mergedConfigFileLastModified = File.GetLastWriteTimeUtc(this.hostAppConfig);

                this.logger.LogVerbose("Merge file has been modified on {0}.", mergedConfigFileLastModified);

                if (mergedConfigFileLastModified >= lastModified)
                {
                    this.logger.LogVerbose("Policy binding merging skipped because '{0}' is up to date.", this.hostAppConfig);
                    return true;
                }

                this.logger.LogVerbose("Merge file '{0}' is not up to date.", hostAppConfig);

            }
            else
            {
                this.logger.LogVerbose("Merge file '{0}' was not found.", this.hostAppConfig);
            }

            // One name table is shared by the namespace manager and both documents so the a
            // prefix, bound to the asm.v1 binding namespace, resolves in every XPath query.
            XmlNameTable nameTable = new NameTable();
            XmlNamespaceManager mgr = new XmlNamespaceManager(nameTable);
            mgr.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");

            XmlDocument doc = new XmlDocument(nameTable);

            doc.Load(sourceFile);

            // Entries are appended into the source's first assemblyBinding element in memory; the
            // source file on disk is not modified, only the copy saved to hostAppConfig.
            XmlElement assemblyElt = (XmlElement)doc.SelectSingleNode("/configuration/runtime/a:assemblyBinding", mgr);

            if (assemblyElt == null)
            {
                this.logger.LogError("File '{0}' does not contain a node /configuration/runtime/assemblyBinding.", sourceFile);
                return false;
            }

            // Each host file contributes its dependentAssembly elements, deep-imported in file
            // order after the source's own children; a host file without such elements adds
            // nothing and the merge still succeeds.
            foreach (string file in this.HostConfigurationFiles)
            {
                XmlDocument doc2 = new XmlDocument(nameTable);


                doc2.Load(file);


                int mergeCount = 0;
                foreach (XmlElement node in doc2.SelectNodes("/configuration/runtime/a:assemblyBinding/a:dependentAssembly", mgr))
                {
                    assemblyElt.AppendChild(doc.ImportNode(node, true));
                    mergeCount++;
                }
                this.logger.LogVerbose("Merged {0} dependentAssembly element(s) from {1}.", mergeCount, file);
            }

            this.logger.LogVerbose("Saving merge file '{0}'.", this.hostAppConfig);

            // Overwrites any stale merge file at the cached path.
            doc.Save(this.hostAppConfig);


            return true;
        }

        #region GetItems helper

        /// <summary>
        /// Yields project references before other references, tagged ProjectReference and
        /// OtherReference for the project file's Item elements. A value is kept only when its
        /// extension exactly matches a listed one; the comparison is case-sensitive, so a value
        /// ending in .DLL is skipped. Null arrays yield nothing.
        /// </summary>
        private IEnumerable<KeyValuePair<string, Item>> GetItems()
        {
            string[] extensions = new string[] { ".exe", ".dll",".winmd", ".winmdobj"};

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

        #endregion

        #region ExecuteDirect helper

        /// <summary>
        /// Per-instance name of a named semaphore in the session-local namespace; the GUID keeps
        /// concurrent builds apart, and the name reaches the tool through the /cancel: argument.
        /// </summary>
        private readonly string cancellationSemaphoreName = $"Local\\postsharp-cancel-{Guid.NewGuid()}";

        /// <summary>
        /// Returns true when the tool succeeded or IgnoreError is set. Validation, extraction,
        /// platform and launch failures return false regardless of IgnoreError. A blank
        /// ToolDirectory, TargetPlatform or InputAssembly throws ArgumentException.
        /// </summary>
        public bool Execute(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.ClientAttachDebugger)
                Debugger.Launch();

            if (string.IsNullOrWhiteSpace(this.ToolDirectory))
                throw new ArgumentException("The ToolDirectory property has not been specified.");

            if (string.IsNullOrWhiteSpace(this.TargetPlatform))
                throw new ArgumentException("The TargetPlatform property has not been specified.");

            if (string.IsNullOrWhiteSpace(this.InputAssembly))
                throw new ArgumentException("The InputAssembly property has not been specified.");

            // WeakReference<T> first appeared in .NET Framework 4.5, so failing to resolve it
            // identifies an older runtime.
            if (null == Type.GetType("System.WeakReference`1", false))
            {
                this.logger.LogError("You need to have .NET Framework 4.5 or later installed in order to run PostSharp 4.0.");
                return false;
            }

            // Tools must be extracted before any tool path is looked up below.
            if (!this.buildToolsHelper.Extract(cancellationToken))
            {
                return false;
            }

            // Computed before GetCommandLineArguments runs so that /InstallVsx can be added.
            this.mustInstallVsix = this.GetMustInstallVsix();
            
            // Matching is case-insensitive, so 4.0-X86 is accepted. x86 and netcore pick a host
            // only when none was chosen; x64 only checks for a 64-bit operating system and leaves
            // the host to the default below.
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
                    if (this.Host == HostKind.Default)
                        this.Host = HostKind.PipeServer;
                    break;
                case "netcore":
                    if (this.Host == HostKind.Default)
                        this.Host = HostKind.NetCore;
                    break;
                default:
                    this.logger.LogError("Invalid value for task property TargetPlatform. Valid values are: '4.0-x86', '4.0-x64',  'netcore'.");
                    return false;
            }

            // Any platform that left Host at Default, which here means 4.0-x64, ends up with the
            // pipe server.
            if (this.Host == HostKind.Default)
                this.Host = HostKind.PipeServer;

            // Values already in Properties win over these helper values. IntermediateDirectory
            // always overwrites, and a null or blank value is dropped later when the project file
            // is written.
            if (!this.Properties.ContainsKey("ProgramDataDirectory") && this.ProgramDataDirectory != null)
                this.Properties["ProgramDataDirectory"] = this.ProgramDataDirectory;

            if (!this.Properties.ContainsKey("ToolDirectory") && this.ToolDirectory != null)
                this.Properties["ToolDirectory"] = this.ToolDirectory;

            if (!this.Properties.ContainsKey("VsixVersion") && this.VsixVersion != null)
                this.Properties["VsixVersion"] = this.VsixVersion;

            this.Properties["IntermediateDirectory"] = this.IntermediateDirectory;

            // Must run before the project file is created, since it adds
            // InstalledFrameworksFilePath to Properties.
            this.CreateInstalledFrameworksFile( cancellationToken );

            // The configuration merged is always the real tool's .config, even when
            // BootstrapperFile replaces the program that is started.
            string fullPathToTool = this.buildToolsHelper.GetToolPath(this.Host, this.TargetPlatform);

            // Runs before GetCommandLineArguments so hostAppConfig is ready for /config; it sees
            // Host as it was before the unattended fallback below.
            if (!this.MergeAppConfig(fullPathToTool + ".config"))
            {
                return false;
            }

            // Written on every run, even when the host is not the pipe server.
            this.logger.LogVerbose(isProcessUnattendedLog);
            // An unattended build falls back from the resident server to a native process. The
            // NetCore host is accepted as is and the tool runs through dotnet.
            switch (this.Host)
            {
                case HostKind.PipeServer:
                    if (isProcessUnattended)
                    {
                        this.logger.LogVerbose("PostSharp pipe server disabled because the build is unattended.");
                        this.Host = HostKind.Native;
                    }
                    break;
                    
                case HostKind.Managed:
                case HostKind.Native:
                case HostKind.NetCore:
                    break;

                default:
                    this.logger.LogError("Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'.");
                    break;



            }

            cancellationToken.ThrowIfCancellationRequested();

            
            // Created with no free slots and a maximum of one; cancellation releases it once, and
            // the registration ends with the using block after the tool has finished.
            Semaphore cancelSemaphore = new Semaphore(0, 1, this.cancellationSemaphoreName);
            using (cancellationToken.Register(() => cancelSemaphore.Release()))
            {
                if (this.Host == HostKind.PipeServer)
                {
                    Pipe.PipeClient pipeClient = new Pipe.PipeClient(this.logger, fullPathToTool, this.TargetPlatform, this.PipeTimeout);

                    // GetCommandLineArguments also writes postsharp.config into
                    // IntermediateDirectory, so this call touches the file system.
                    this.ExitCode = pipeClient.Execute(this.GetCommandLineArguments().ToArray(), cancellationToken);
                }
                else
                {
                    string cmdExe = GenerateFullPathToTool();
                    // Arguments are split into two groups; see GenerateCommandLineArgs.
                    string commandLineArgs = this.GenerateCommandLineArgs();

                    // For the NetCore host, the tool or bootstrapper path becomes dotnet's first
                    // argument, e.g. dotnet C:\tools\t.dll followed by the generated arguments.
                    if (this.Host == HostKind.NetCore)
                    {
                        commandLineArgs = cmdExe + " " + commandLineArgs;
                        cmdExe = "dotnet";
                    }

                    int exitCode;
                    // A false result from InvokeTool fails Execute without setting ExitCode, even
                    // when IgnoreError is set.
                    if (!ToolInvocationHelper.InvokeTool(this.logger, cmdExe, commandLineArgs, null, cancellationToken, out exitCode))
                    {
                        return false;
                    }

                    if (exitCode != 0)
                        this.logger.LogMessage("The process {0} exited with code {1}.", cmdExe, exitCode);

                    this.ExitCode = exitCode;
                }
            }


            // Non-short-circuit OR; with IgnoreError true any exit code counts as success, e.g.
            // exit code 2 still returns true.
            return this.IgnoreError | this.ExitCode == 0;
        }

        /// <summary>
        /// The first group gets the real tool path when a bootstrapper is used, the bootstrapper
        /// arguments, every positional argument, and /config with its value; all other slash or @
        /// switches go to the second. For example, a.dll, obj\postsharp.config, /NoLogo, /config,
        /// x.config, /cancel:n gives a.dll obj\postsharp.config /config x.config and then /NoLogo
        /// /cancel:n, joined by one space.
        /// </summary>
        private string GenerateCommandLineArgs()
        {
            CommandLineBuilder mscorCommandLineBuilder = new CommandLineBuilder();
            CommandLineBuilder argCommandLineBuilder = new CommandLineBuilder();

            if (!string.IsNullOrEmpty(this.BootstrapperFile))
            {
                mscorCommandLineBuilder.Append(this.buildToolsHelper.GetToolPath(this.Host, this.TargetPlatform));
            }

            if (!string.IsNullOrEmpty(this.BootstrapperArguments))
            {
                mscorCommandLineBuilder.Append(this.BootstrapperArguments);
            }

            // Tracks the previous argument so the value after /config stays in the first group
            // even if it starts with a slash.
            var previousArgument = "";

            foreach (var argument in this.GetCommandLineArguments())
            {
                if (argument == "/config" || previousArgument == "/config" || (!argument.StartsWith("/") && !argument.StartsWith("@")))
                {
                    mscorCommandLineBuilder.Append(argument);
                }
                else
                {
                    argCommandLineBuilder.Append(argument);
                }

                previousArgument = argument;
            }

            var mscorargs = mscorCommandLineBuilder.ToString(" ", true);
            var args = argCommandLineBuilder.ToString(" ", true);

            return string.Format("{0} {1}", mscorargs, args);
        }

        /// <summary>
        /// Collects postsharp.config files from ProjectDirectory up to the root, outermost first.
        /// For C:\s\p, where both C:\postsharp.config and C:\s\p\postsharp.config exist, the list
        /// is C:\postsharp.config then C:\s\p\postsharp.config. Explicit Projects follow in their
        /// given order, and duplicates are not removed.
        /// </summary>
        private List<string> GetProjects()
        {
            List<string> projects = new List<string>();

            // Attempt to find projects in hierarchy.
            if (this.ProjectDirectory != null)
            {
                string directory = this.ProjectDirectory;
                while (directory != null)
                {
                    string projectCandidate = Path.Combine(directory, "postsharp.config");
                    if (File.Exists(projectCandidate))
                    {
                        projects.Insert(0, projectCandidate);
                    }

                    // GetDirectoryName returns null at the root, which ends the loop.
                    directory = Path.GetDirectoryName(directory);
                }
            }

            if (this.Projects != null)
            {
                foreach (string projectFile in this.Projects)
                {
                    projects.Add(projectFile);
                }
            }

            return projects;
        }

        /// <summary>
        /// Doubles braces, e.g. a{b}c becomes a{{b}}c; applied to property and item values but not
        /// to metadata, directory or file attributes.
        /// </summary>
        private static string EscapeProjectAttribute(string value)
        {
            return value.Replace("{", "{{").Replace("}", "}}");
        }

        /// <summary>
        /// Builds the project file the tool gets as its second positional argument: properties,
        /// reference items, add-ins and discovered project files, all in the configuration
        /// namespace. Returns the file's full path. Every call overwrites
        /// IntermediateDirectory\postsharp.config, so IntermediateDirectory must be set.
        /// </summary>
        private string CreateProjectFile()
        {
            XDocument doc = new XDocument(new XElement(XName.Get("Project", "http://schemas.postsharp.org/1.0/configuration"),
                                                        new XAttribute("OverridesDefaultProject", "true")));


            if (this.ProjectDirectory != null)
            {
                doc.Root.SetAttributeValue("ReferenceDirectory", this.ProjectDirectory);
            }

            if (this.Properties != null)
            {
                foreach (var property in this.Properties)
                {
                    // Blank values are skipped, so a property cannot be passed as an empty string
                    // this way.
                    if (string.IsNullOrWhiteSpace(property.Value)) continue;

                    doc.Root.Add(new XElement(XName.Get("Property", "http://schemas.postsharp.org/1.0/configuration"),
                                              new XAttribute("Name", property.Key),
                                              new XAttribute("Value", EscapeProjectAttribute(property.Value)))
                        );
                }
            }

            foreach (var item in this.GetItems())
            {
                XElement xitem = new XElement(XName.Get("Item", "http://schemas.postsharp.org/1.0/configuration"));
                xitem.SetAttributeValue("Name", item.Key);
                xitem.SetAttributeValue("Value", EscapeProjectAttribute(item.Value.Value));

                // Each metadata entry becomes an attribute named after its key; a key of Name or
                // Value would replace the attribute set just above.
                foreach (var metadata in item.Value.Metadata)
                {
                    xitem.SetAttributeValue(metadata.Key, metadata.Value);
                }

                doc.Root.Add(xitem);
            }

            // Add-ins are written as Using elements before the hierarchy and explicit project
            // files, keeping that order in the document.
            if (this.AddIns != null)
            {
                foreach (string addin in this.AddIns)
                {
                    doc.Root.Add(new XElement(XName.Get("Using", "http://schemas.postsharp.org/1.0/configuration"),
                                              new XAttribute("File", addin)));
                }
            }

            foreach (string project in this.GetProjects())
            {
                doc.Root.Add(new XElement(XName.Get("Using", "http://schemas.postsharp.org/1.0/configuration"),
                                          new XAttribute("File", project)));
            }

            // Made absolute so the tool receives a full path whatever its own working directory.
            string configFile = Path.GetFullPath(Path.Combine(this.IntermediateDirectory, "postsharp.config"));
            using (Stream stream = File.Create(configFile))
            {
                doc.Save(stream);
            }
            return configFile;
        }

        /// <summary>
        /// The input assembly and project file come first as positional arguments, and
        /// GenerateCommandLineArgs relies on them not starting with / or @. Flags follow in a fixed
        /// order, then /config, the pipe-only /buildId and /appDomainKey pairs, and /cancel: last.
        /// Each call writes the project file again through CreateProjectFile.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            List<string> arguments = new List<string>(16)
					{
						this.InputAssembly,
						this.CreateProjectFile()
					};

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
                // All whitespace is removed, including inner spaces and line breaks, so " AB CD"
                // with a trailing newline gives /L:ABCD.
                arguments.Add(String.Format("/L:{0}", CleanLicenseString(this.License)));
            }

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
            {
                arguments.Add(String.Format("/C:{0}", this.CompatibilityLevel));
            }

            if (this.TraceCategories != null)
            {
                foreach (string category in this.TraceCategories)
                {
                    // The triple braces print literal braces around the name, e.g. {MyCategory}.
                    this.logger.LogVerbose("Trace category {{{0}}} shall be enabled.", category.Trim(trimmableChars));
                    arguments.Add("/T:" + category.Trim(trimmableChars));
                }
            }

            if (this.FailOnUnexpectedMessage)
            {
                arguments.Add("/u");
            }

            if (this.ExpectedMessages != null)
            {
                foreach (string message in this.ExpectedMessages)
                {
                    this.logger.LogVerbose("Message {{{0}}} shall be expected.", message.Trim(trimmableChars));
                    arguments.Add("/E:" + message.Trim(trimmableChars));
                }
            }

            if (this.DisabledMessages != null)
            {
                foreach (string message in this.DisabledMessages)
                {
                    arguments.Add("/D:" + message.Trim(trimmableChars));
                }
            }

            if (this.EscalatedMessages != null)
            {
                foreach (string message in this.EscalatedMessages)
                {
                    arguments.Add("/S:" + message.Trim(trimmableChars));
                }
            }

            if (!string.IsNullOrEmpty(this.MetricsFile))
            {
                arguments.Add("/M:" + this.MetricsFile);
            }

            // Empty when MergeAppConfig has not set a path, in which case no /config pair is sent.
            if (!string.IsNullOrEmpty(this.hostAppConfig))
            {
                arguments.Add("/config");
                arguments.Add(this.hostAppConfig);
            }

            // Read after Execute's unattended fallback, so a build switched to Native sends
            // neither /buildId nor /appDomainKey.
            if (this.Host == HostKind.PipeServer && !string.IsNullOrEmpty(this.SolutionBuildId))
            {
                arguments.Add("/buildId");
                arguments.Add(this.SolutionBuildId);
            }
            
            if (this.Host == HostKind.PipeServer && !string.IsNullOrEmpty(this.AppDomainKey))
            {
                arguments.Add("/appDomainKey");
                arguments.Add(this.AppDomainKey);
            }

            arguments.Add("/cancel:" + this.cancellationSemaphoreName );
            
            return arguments;
        }

        #endregion
        
        #region ToolDirectoryHelper

        /// <summary>
        /// Backed by the build tools helper; Execute rejects a blank value and copies it into
        /// Properties when absent there.
        /// </summary>
        public string ToolDirectory
        {
            get { return this.buildToolsHelper.ToolDirectory; }
            set { this.buildToolsHelper.ToolDirectory = value; }
        }

        public string ProgramDataDirectory
        {
            get { return this.buildToolsHelper.ProgramDataDirectory; }
            set { this.buildToolsHelper.ProgramDataDirectory= value; }
        }

        /// <summary>
        /// Parsed by GetMustInstallVsix and copied into Properties by Execute when not already
        /// present.
        /// </summary>
        public string VsixVersion { get; set; }

        #endregion

        #region CleanLicenseString HeLper

        /// <summary>
        /// Drops every whitespace character, not just leading and trailing ones.
        /// </summary>
        private static string CleanLicenseString(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (!Char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }

            }

            return sb.ToString();
        }

        #endregion

        #region CreateInstalledFrameworksFile

        /// <summary>
        /// Static, so shared by all instances in the process: the installed-frameworks XML text and
        /// its hash are computed once and reused by later builds.
        /// </summary>
        private static string cachedDocumentString;
        private static string cachedDocumentHash;


        /// <summary>
        /// Writes an XML description of the installed target frameworks to a file named after the
        /// document hash under ProgramDataDirectory\InstalledFrameworks, and stores its path in
        /// Properties as InstalledFrameworksFilePath. The same machine state yields the same hash,
        /// so builds share one file.
        /// </summary>
        private void CreateInstalledFrameworksFile( CancellationToken cancellationToken )
        {
            if (cachedDocumentString == null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // Each distinct supported framework becomes a Framework element. Frameworks
                // without reference assembly directories are dropped. The PlatformSDK and
                // MicrosoftSDK children are null when their location is empty, so LINQ to XML
                // omits them.
                var installedFrameworksBuilder = 
                        from frameworkNameString in ToolLocationHelper.GetSupportedTargetFrameworks().Distinct()
                        let frameworkName = new FrameworkName(frameworkNameString)
                        let platformSDKLocation = ToolLocationHelper.GetPlatformSDKLocation( frameworkName.Identifier, frameworkName.Version )
                        let microsoftSdkLocation = GetMicrosoftSdkLocation( frameworkName.Identifier, frameworkName.Version )
                        let referenceAssemblyDirectories = ToolLocationHelper.GetPathToReferenceAssemblies(frameworkName)
                        where referenceAssemblyDirectories.Any()
                        select new XElement("Framework",
                                new XAttribute( "Identifier", frameworkName.Identifier ),
                                new XAttribute( "Version", frameworkName.Version ),
                                new XElement( "ReferenceAssemblies", referenceAssemblyDirectories.Select(
                                    path => new XElement( "Directory", new XAttribute( "Location", path ) ) ) ),
                                string.IsNullOrEmpty( platformSDKLocation )
                                    ? null
                                    : new XElement( "PlatformSDK",
                                        new XAttribute( "Location", platformSDKLocation ),
                                        new XElement( "ReferenceAssemblies", ToolLocationHelper.GetSDKReferenceFolders( platformSDKLocation ).Select(
                                            path => new XElement( "Directory", new XAttribute( "Location", path ) ) ) ) ),
                                string.IsNullOrEmpty( microsoftSdkLocation )
                                    ? null
                                    : new XElement( "MicrosoftSDK",
                                        new XAttribute( "Location", microsoftSdkLocation ),
                                        new XElement( "ReferenceAssemblies", GetPathToMicrosoftSdkReferenceAssemblies( frameworkName.Identifier, frameworkName.Version ).Select(
                                            path => new XElement( "Directory", new XAttribute( "Location", path ) ) ) ) )
                                )
                    ;

                var xd = new XDocument( new XElement( "InstalledFrameworks", installedFrameworksBuilder ) );
                cachedDocumentString = xd.ToString();
                cachedDocumentHash = HashHelper.GetStringHash( cachedDocumentString );
            }

            var installedFrameworksFolder = Path.Combine( this.ProgramDataDirectory, "InstalledFrameworks" );
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory( installedFrameworksFolder );
            var installedFrameworksFilename = Path.Combine( installedFrameworksFolder, cachedDocumentHash + ".xml" );


            // Existence is checked again inside the lock keyed by the hash, so concurrent builds
            // that both saw the file missing write it only once.
            if ( !File.Exists( installedFrameworksFilename ) )
            {
                using ( new MyGlobalLockHelper(logger, this.ProgramDataDirectory).AcquireExclusiveAccess( cancellationToken,  TimeSpan.FromMilliseconds(MutexTimeout), cachedDocumentHash ) )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if ( !File.Exists( installedFrameworksFilename ) )
                    {
                        File.WriteAllText( installedFrameworksFilename, cachedDocumentString );
                    }
                }
            }

            // A caller may have replaced Properties with null, so it is recreated before the path
            // is stored.
            if (this.Properties == null)
            {
                this.Properties = new Dictionary<string, string>();
            }
            this.Properties["InstalledFrameworksFilePath"] = installedFrameworksFilename;
        }
        
        /// <summary>
        /// Reads the Install Path value from a key whose path also ends in Install Path, under
        /// Wow6432Node. For example, identifier Silverlight and version 5.0 give ...\Microsoft
        /// SDKs\Silverlight\v5.0\Install Path. Returns null when the key is missing or holds no
        /// non-empty string value.
        /// </summary>
        private static string GetMicrosoftSdkLocation(string frameworkIdentifier, Version frameworkVersion )
        {
            RegistryKey subKey = Registry.LocalMachine.OpenSubKey(
                string.Format("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SDKs\\{0}\\v{1}\\Install Path",
                    frameworkIdentifier ,frameworkVersion));
            if ( subKey != null )
            {
                string installPath = subKey.GetValue("Install Path" ) as string;
                if ( !string.IsNullOrEmpty( installPath ) ) return installPath;
            }

            return null;
        }

        /// <summary>
        /// Yields at most one folder, read from the default value of an AssemblyFoldersEx key, and
        /// only for the Silverlight and WindowsPhone identifiers; any other framework gets an empty
        /// sequence.
        /// </summary>
        private static IEnumerable<string> GetPathToMicrosoftSdkReferenceAssemblies(string frameworkIdentifier, Version frameworkVersion )
        {
            if ( frameworkIdentifier == "Silverlight" )
            {
                // AssemblyFoldersEx registry key ensures that these assembly folders are searched.  Key order determines probing order.
                RegistryKey subKey = Registry.LocalMachine.OpenSubKey(
                    string.Format("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SDKs\\Silverlight\\v{0}\\AssemblyFoldersEx\\Silverlight SDK Client Libraries",
                                    frameworkVersion ));
                if ( subKey != null )
                {
                    string silverlightSDKPath = subKey.GetValue( null ) as string;
                    if ( !string.IsNullOrEmpty( silverlightSDKPath ) )
                    {
                        yield return silverlightSDKPath;
                    }
                }
            }

            if ( frameworkIdentifier == "WindowsPhone" )
            {
                // AssemblyFoldersEx registry key ensures that these assembly folders are searched.  Key order determines probing order.
                RegistryKey subKey = Registry.LocalMachine.OpenSubKey(
                    string.Format("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SDKs\\WindowsPhone\\v{0}\\AssemblyFoldersEx\\Windows Phone",
                    frameworkVersion ));
                if ( subKey != null )
                {
                    string windowsPhoneSDKPath = subKey.GetValue( null ) as string;
                    if ( !string.IsNullOrEmpty( windowsPhoneSDKPath ) )
                    {
                        yield return windowsPhoneSDKPath;
                    }
                }
            }
        }

        #endregion
    }
}
