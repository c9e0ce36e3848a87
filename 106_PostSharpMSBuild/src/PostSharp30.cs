/*
 * Implements an MSBuild tool task that runs the weaver either as a console process, through the
 * ToolTask base (hosts "Managed" and "Native"), or by handing the job to a shared, long-lived pipe
 * server process (host "PipeServer"). Execute checks TargetPlatform and Host, parses Properties
 * into a dictionary, and merges any HostConfigurationFiles binding redirects into a cached
 * app.config. It then either calls base.Execute or retries ExecutePipeClient up to three times.
 * ExecutePipeClient starts the server if needed, sends the argument list from
 * GetCommandLineArguments, and relays the server's messages to the MSBuild log. The hostAppConfig
 * path set by MergeAppConfig is reused by the pipe name, the server launch arguments and the
 * Native /config switch, so MergeAppConfig must run before either path.
 */
namespace PostSharp.MSBuild
{
    #region Using Clauses

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using Microsoft.Build.Framework;
    using Microsoft.Build.Utilities;
    using PostSharp.Pipe;

    #endregion

    /// <summary>
    /// MSBuild task that executes <b>PostSharp</b> (more precisely, the <b>PostSharp</b> process, a console
    /// application).
    /// </summary>
    public sealed class PostSharp30 : ToolTask
    {
        /// <summary>
        /// Build configuration of the pipe server.
        /// </summary>
        internal const string Build = "Release";

        #region Private Fields

        /// <summary>
        /// Regular expression to determine if a string is a valid value to expose on the
        /// command line without quotes.
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex("^[a-z\\\\/:0-9\\._+\\-=]*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Set of characters that should be trimmed from command line elements.
        /// </summary>
        private static readonly char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };
        /// <summary>
        /// Detected once per AppDomain by the static constructor; when true, Execute falls back
        /// from the pipe server to the Native host.
        /// </summary>
        private static readonly bool isProcessUnattended;

        /// <summary>
        /// Explanatory text produced by the same detection; Execute writes it to the log at low
        /// importance on every run.
        /// </summary>
        private static readonly string isProcessUnattendedLog;
        /// <summary>
        /// Path of the configuration file the weaver host should use: either the tool's own .config
        /// file or a merged copy in the temp directory. It is set by MergeAppConfig.
        /// </summary>
        private string hostAppConfig;
        private static bool? isUnattended;

        /// <summary>
        /// Runs the unattended detection a single time for all task instances, so every build in
        /// the process gets the same answer.
        /// </summary>
        static PostSharp30()
        {
            isProcessUnattended = PostSharp.Sdk.User.ProcessUtilities.DetectUnattendedProcess(out isProcessUnattendedLog);
        }

        /// <summary>
        /// Wait-handle that is triggered when the pipe server process exits.
        /// </summary>
        private readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Dictionary of properties defined using the <see cref="Properties"/> property.
        /// </summary>
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PostSharp30"/> class.
        /// </summary>
        public PostSharp30()
        {
            // Timeout in seconds; ExecutePipeClient multiplies it by 1000, so the default 600
            // becomes 600000 ms for both pipe timeouts.
            this.PipeTimeout = 600;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether to ignore any errors from the task.
        /// </summary>
        /// <remarks>
        /// If this is set to true, the non-zero process exit codes and error exceptions can be examined via
        /// ExitCode and Exception properties inside the built project.
        /// </remarks>
        public bool IgnoreError
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the return code of <b>PostSharp.exe</b>.
        /// </summary>
        [Output]
        public int ExitCode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of /E argument of <b>PostSharp</b>.
        /// </summary>
        public string ExpectedMessages
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of /D argument of <b>PostSharp</b>.
        /// </summary>
        public string DisabledMessages
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value of /S argument of <b>PostSharp</b>.
        /// </summary>
        public string EscalatedMessages
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether <b>PostSharp</b> should fail on unexpected messages.
        /// Corresponds to the /U argument of <b>PostSharp</b>.
        /// </summary>
        public bool FailOnUnexpectedMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets file names of assemblies to weave.
        /// </summary>
        [Required]
        public string Input
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of assembly references that must be taken in account during assembly weaving
        /// in order to resolve references.
        /// </summary>
        public string InputReferenceDirectory
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the project file <b>postsharp.config</b>.
        /// </summary>
        [Obsolete]
        public string Project
        {
            get
            {
                // Single-item view over Projects: null for an empty array, the one ItemSpec for
                // one item, and NotSupportedException when there are several.
                if (this.Projects.Length > 1)
                {
                    throw new NotSupportedException();
                }
                else if (this.Projects.Length == 0)
                {
                    return null;
                }
                else
                {
                    return this.Projects[0].ItemSpec;
                }
            }

            // Writes into slot 0, allocating a one-element array first when Projects is null, and
            // refuses when more than one project is already set.
            set
            {
                if (this.Projects == null)
                {
                    this.Projects = new ITaskItem[1];
                }

                if (this.Projects.Length > 1)
                {
                    throw new NotSupportedException();
                }

                this.Projects[0] = new TaskItem(value);
            }
        }

        /// <summary>
        /// Explicit configuration files; GetProjects appends them after the postsharp.config files
        /// found above the project directory.
        /// </summary>
        public ITaskItem[] Projects
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of semi-colon separated, name-value expressions that must be
        /// passed as custom properties to the project file (see <see cref="Project"/>).
        /// This is equivalent to the <b>/P</b> argument of the <b>PostSharp</b> process.
        /// </summary>
        public string Properties
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of semi-colon separated trace categories that must be enabled.
        /// This is equivalent to the <b>/T</b> argument of the <b>PostSharp</b> process.
        /// </summary>
        public string TraceCategories
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to suppress the PostSharp startup banner
        /// and copyright messages.
        /// </summary>
        public bool NoLogo
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating that the PostSharp process should be halted at
        /// startup to enable the user to attach the debugger.
        /// </summary>
        public bool AttachDebugger
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating that the PostSharp client (this MSBuild process) should be halted at
        /// startup to enable the user to attach the debugger.
        /// </summary>
        public bool ClientAttachDebugger
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating that the PostSharp process does not have to
        /// resolve type inheritance and [ReflectionBinding] attributes.
        /// </summary>
        public bool DisableReflection
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the binding policies should be disabled.
        /// </summary>
        public bool DisableSystemBindingPolicies { get; set; }


        /// <summary>
        /// Gets or sets the host process to be used to run PostSharp.
        /// </summary>
        public string Host
        {
            get;
            set;
        }

        /// <summary>
        /// Pipe read/write timeout in seconds, passed to PipeEndpoint.OpenClient after conversion
        /// to milliseconds.
        /// </summary>
        public int PipeTimeout { get; set; }

        /// <summary>
        /// Gets or sets the license string that shall be used to run PostSharp.
        /// </summary>
        public string License
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of files that contain add-ins for the assemblies that are processed.
        /// </summary>
        public ITaskItem[] AddIns
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of files in which an up-to-date mapping between reference and
        /// reference implementations is described.
        /// </summary>
        public ITaskItem[] ReferenceMapFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of files in which an up-to-date mapping between reference and
        /// reference implementations is described.
        /// </summary>
        public ITaskItem[] DirectReflectionMapFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the list of directories in which an up-to-date mapping between reference and
        /// reference implementations is described.
        /// </summary>
        public ITaskItem[] InverseReflectionMapDirectories
        {
            get;
            set;
        }

        /// <summary>
        /// When set, GetProjects searches this file's directory and every parent directory for
        /// postsharp.config.
        /// </summary>
        public string MSBuildProjectFile { get; set; }

        /// <summary>
        /// Expected values are "4.0-x86" or "4.0-x64" (case-insensitive); the value also becomes
        /// part of the tool file name and of the pipe name.
        /// </summary>
        [Required()]
        public string TargetPlatform { get; set; }

        /// <summary>
        /// Passed through as /C: when not empty.
        /// </summary>
        public string CompatibilityLevel { get; set; }

        /// <summary>
        /// Gets or sets the name of the file where weaving metrics must be written.
        /// </summary>
        public string MetricsFile { get; set; }

        /// <summary>
        /// Gets or sets the list of host configuration to merge files {framework, servicemodel}.
        /// </summary>
        public ITaskItem[] HostConfigurationFiles { get; set; }

        #endregion

        #region Microsof.Build.Utilities.ToolTask Implementation

        /// <summary>
        /// Logs the <b>PostSharp</b> tool output. 
        /// </summary>
        /// <returns>
        /// <b>true</b> when task execution succeeded and <b>false</b> otherwise.
        /// </returns>
        protected override bool HandleTaskExecutionErrors()
        {
            // When IgnoreError is true, the task reports success even if the tool returned a
            // non-zero exit code.
            return this.IgnoreError || base.HandleTaskExecutionErrors();
        }

        /// <summary>
        /// Gets the full path to the <b>PostSharp</b> process.
        /// </summary>
        /// <returns>
        /// The full path to the <b>PostSharp</b> process.
        /// </returns>
        protected override string GenerateFullPathToTool()
        {
            // Uses ToolDirectory when set, and otherwise the directory of the assembly holding
            // this task.
            string toolPath = Path.GetFullPath(this.ToolDirectory ?? Path.GetDirectoryName(typeof(PostSharp30).Assembly.Location));

            // The rewrite below runs only for a 32-bit process on 64-bit Windows, as IsWow64
            // detects from the environment.
            if (IsWow64())
            {
                // We are running a 32-bit process on 64-bit Windows: a path under the 64-bit program files
                // directory is mapped to the 32-bit program files directory.
                string programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
                // Both variables must be non-empty for the rewrite to happen; otherwise toolPath
                // is kept as it is.
                string programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

                Log.LogMessage(MessageImportance.Low, "Detected WOW64. Environment variables: ProgramW6432='{0}', ProgramFiles(x86)='{1}'.", programW6432, programFiles);

                if (!String.IsNullOrEmpty(programW6432) && !String.IsNullOrEmpty(programFiles))
                {
                    // Normalizing both to a single trailing backslash makes the prefix test match
                    // whole directory names only, so "C:\Program Files" does not match "C:\Program
                    // Files Extra".
                    programW6432 = programW6432.TrimEnd('\\') + '\\';
                    programFiles = programFiles.TrimEnd('\\') + '\\';

                    // Example: ProgramW6432 "C:\Program Files\", ProgramFiles(x86) "C:\Program
                    // Files (x86)\", toolPath "C:\Program Files\Tools\bin" becomes "C:\Program
                    // Files (x86)\Tools\bin".
                    if (toolPath.StartsWith(programW6432, StringComparison.OrdinalIgnoreCase))
                    {
                        toolPath = Path.Combine(programFiles, toolPath.Substring(programW6432.Length));
                        Log.LogMessage(MessageImportance.Low, "ToolDirectory rewrote to '{0}' because of WOW64.", toolPath);
                    }
                }
            }

            // ToolName depends on Host and TargetPlatform, so the resulting path changes if Host
            // is changed between calls.
            return Path.Combine(toolPath, ToolName);
        }


        /// <summary>
        /// True only for a native 64-bit process on AMD64; a 32-bit process on 64-bit Windows
        /// reports "x86" here and is caught by IsWow64 instead.
        /// </summary>
        private static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows sees PROCESSOR_ARCHITECTURE "x86" plus
        /// PROCESSOR_ARCHITEW6432 "AMD64"; both must match.
        /// </summary>
        private static bool IsWow64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86" &&
                   Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "AMD64";
        }

        /// <summary>
        /// Writes only the first eight bytes of the array as lowercase two-digit hex, so the result
        /// is always 16 characters long, whatever the array length.
        /// </summary>
        private static string FormatHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length*2);
            // The loop bound is fixed at 8 rather than hash.Length, so an input of 20 bytes still
            // yields 16 characters.
            for (int i = 0; i < 8; i++)
            {
                byte b = hash[i];
                builder.AppendFormat("{0:x2}", (int) b);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Produces the config file for the weaver host and stores its path in hostAppConfig. It
        /// returns false only after logging an error. With no HostConfigurationFiles, the source
        /// file is used unchanged. Otherwise it appends the dependentAssembly elements of every
        /// extra file to the source's assemblyBinding element and saves the result under
        /// %TEMP%\PostSharp. A ".touch" file keyed on the input paths records the merged file's
        /// path, so later builds can skip the merge while it is still fresh.
        /// </summary>
        private bool MergeAppConfig(string sourceFile)
        {
            // Null and empty are both treated as having nothing to merge.
            if (this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0)
            {
                this.hostAppConfig = sourceFile;
                return true;
            }

            string tempDirectory = Path.Combine(Path.GetTempPath(), "PostSharp");

            this.Log.LogMessage("Merging assembly binding policy files.");
            // Key for the touch file: full, lowercased paths joined by ';', source first, e.g.
            // "c:\tools\x.exe.config;c:\a.config;c:\b.config". Reordering the files therefore
            // gives a different key.
            StringBuilder paths = new StringBuilder(Path.GetFullPath(sourceFile).ToLowerInvariant());
            // Ends up holding the newest UTC write time among the source and all extra files; a
            // touch file older than this counts as dirty.
            DateTime sourceDate = File.GetLastWriteTimeUtc(sourceFile);
            foreach (var path in this.HostConfigurationFiles)
            {
                paths.Append(';');
                paths.Append(Path.GetFullPath(path.ItemSpec).ToLowerInvariant());
                // A missing file stops the task before any merging, because its timestamp would be
                // meaningless and Load would fail later anyway.
                if (!File.Exists(path.ItemSpec))
                {
                    Log.LogError("File {0} does not exist.", path.ItemSpec);
                    return false;
                }

                DateTime date = File.GetLastWriteTimeUtc(path.ItemSpec);
                Log.LogMessage(MessageImportance.Low, "File '{0}' has been modified on {1}.", path.ItemSpec, date);
                if (date > sourceDate)
                {
                    sourceDate = date;
                }
            }

            // Checking the last date.
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }

            // Name of the marker file whose content is the path of the last merged output for this
            // exact list of inputs.
            string touchPath;
            using (PostSharp.Sdk.Utilities.g crc = new PostSharp.Sdk.Utilities.g())
            {
                // The joined path string is encoded as UTF-8 and passed to ComputeHash; FormatHex
                // turns the returned bytes into the touch file's base name.
                byte[] hashedBytes = crc.ComputeHash(Encoding.UTF8.GetBytes(paths.ToString()));
                touchPath = Path.Combine(tempDirectory, FormatHex(hashedBytes) + ".touch");
            }

            // Reuse requires three things: the touch file exists, it is at least as new as every
            // input, and the merged file it names still exists. Failing any of them falls through
            // to a full merge.
            if (File.Exists(touchPath))
            {
                Log.LogMessage(MessageImportance.Low, "Found merge touch file '{0}'.", touchPath);
                DateTime touchDate = File.GetLastWriteTimeUtc(touchPath);
                Log.LogMessage(MessageImportance.Low, "Touch file has been modified on {0}.", touchDate);
                if (touchDate >= sourceDate)
                {
                    Log.LogMessage(MessageImportance.Low, "Merge touch file '{0}' is fresh.", touchPath);
                    // The touch file stores only the path of the merged configuration, not its
                    // contents.
                    this.hostAppConfig = File.ReadAllText(touchPath);

                    if (File.Exists(this.hostAppConfig))
                    {
                        Log.LogMessage(MessageImportance.Low, "Policy binding merging skipped because '{0}' is up to date.", hostAppConfig);
                        return true;
                    }
                    // A fresh touch file pointing to a deleted merged file drops through to a full
                    // merge.
                    Log.LogMessage(MessageImportance.Low, "Merge file '{0}' does not exist.", this.hostAppConfig);
                }
                else
                {
                    Log.LogMessage(MessageImportance.Low, "Merge touch file '{0}' is dirty.", touchPath);
                }
            }
            else
            {
                Log.LogMessage(MessageImportance.Low, "Merge touch file '{0}' not found.", touchPath);
            }


            // A shared name table lets the source and the extra documents be combined with
            // ImportNode, and lets XPath queries use the "a" prefix.
            XmlNameTable nameTable = new NameTable();
            XmlNamespaceManager ns = new XmlNamespaceManager(nameTable);
            // Binding redirects live in this namespace, so XPath queries without the prefix would
            // find nothing under runtime.
            ns.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");

            XmlDocument sourceDocument = new XmlDocument(nameTable);
            // With a null resolver, no external DTDs or entities are fetched while loading.
            sourceDocument.XmlResolver = null;
            sourceDocument.Load(sourceFile);

            XmlElement sourceAssemblyBindingElement =
                (XmlElement) sourceDocument.SelectSingleNode("/configuration/runtime/a:assemblyBinding", ns);
            // The merge target must already exist in the source file; this method does not create
            // it.
            if (sourceAssemblyBindingElement == null)
            {
                Log.LogError("File '{0}' does not contain a node /configuration/runtime/assemblyBinding.",
                             sourceFile);
                return false;
            }

            foreach (var path in this.HostConfigurationFiles)
            {
                XmlDocument document = new XmlDocument(nameTable);
                document.XmlResolver = null;
                document.Load(path.ItemSpec);

                int mergedElements = 0;

                // Only dependentAssembly elements are copied; other children of assemblyBinding in
                // the extra files are ignored. Entries are appended in file order after the
                // source's own entries.
                foreach (XmlElement element in document.SelectNodes("/configuration/runtime/a:assemblyBinding/a:dependentAssembly", ns))
                {
                    // ImportNode with deep=true copies the whole subtree into the source document
                    // so it can be appended there.
                    sourceAssemblyBindingElement.AppendChild(sourceDocument.ImportNode(element, true));
                    mergedElements++;
                }

                Log.LogMessage(MessageImportance.Low, "Merged {0} dependentAssembly element(s) from {1}.", mergedElements, path.ItemSpec);

            }

            // The merged document is serialized to memory first, so the output file name can be
            // derived from its content before anything is written.
            MemoryStream stream = new MemoryStream();
            sourceDocument.Save(stream);
            stream.Seek(0, SeekOrigin.Begin);

            using (PostSharp.Sdk.Utilities.g crc2 = new PostSharp.Sdk.Utilities.g())
            {
                // Name is FormatHex of ComputeHash over the serialized bytes plus the source
                // extension (e.g. ".config"), so identical merged content maps to the same file.
                hostAppConfig = Path.Combine(tempDirectory, FormatHex(crc2.ComputeHash(stream)) +
                                                            Path.GetExtension(sourceFile));
            }

            Log.LogMessage(MessageImportance.Low, "Saving merge touch file '{0}'.", touchPath);
            // The touch file is written before the merged file. Its write time is then newer than
            // every input, which makes it fresh on the next run.
            File.WriteAllText(touchPath, this.hostAppConfig);
            Log.LogMessage(MessageImportance.Low, "Saving merge file '{0}'.", this.hostAppConfig);
            sourceDocument.Save(hostAppConfig);
            return true;
        }

        /// <summary>
        /// Checks TargetPlatform, defaults and validates Host, loads Properties, and builds the
        /// host config. It then runs either the pipe client with retries or the ToolTask base. When
        /// IgnoreError is set it returns true even after a failure.
        /// </summary>
        public override bool Execute()
        {
            // Lets a debugger attach to the MSBuild process itself before any work is done.
            if (this.ClientAttachDebugger)
            {
                Debugger.Launch();
            }

            // TargetPlatform is required, and only the two 4.0 values pass; anything else logs an
            // error and fails the task.
            switch (this.TargetPlatform.ToLowerInvariant())
            {
                case "4.0-x86":
                    break;

                // A 64-bit target needs a 64-bit OS, seen either natively (IsAmd64) or from a
                // 32-bit process (IsWow64).
                case "4.0-x64":
                    if (!IsWow64() && !IsAmd64())
                    {
                        this.Log.LogError("Cannot build x64 projects on a 32-bit operating system.");
                        return false;
                    }
                    break;

                default:
                    this.Log.LogError(
                        "Invalid value for task property TargetPlatform. Valid values are: '2.0-x86', '2.0-x64', '4.0-x86', '4.0-x64'.");
                    return false;
            }

            // Set the default.
            if (string.IsNullOrEmpty(this.Host))
            {
                // An empty Host selects the pipe server; ToolName and the switch below both
                // compare case-insensitively.
                this.Host = "pipeserver";
            }

            // Later duplicates overwrite earlier ones, and keys compare case-insensitively, so
            // "a=1;A=2" leaves a single entry a=2.
            foreach (KeyValuePair<string, string> pair in this.ParseNameValuePairs(this.Properties, "property"))
            {
                this.properties[pair.Key] = pair.Value;
            }

            // Computed with the Host value set so far, so the config file is taken from the tool
            // named for that host.
            string path = this.GenerateFullPathToTool();

            // MergeAppConfig has already logged the reason, so this just stops the task.
            if (!this.MergeAppConfig(path + ".config"))
            {
                return false;
            }

            // The text produced by the static unattended detection is logged here on every
            // Execute.
            this.Log.LogMessage(MessageImportance.Low, isProcessUnattendedLog);

            switch (this.Host.ToLowerInvariant())
            {
                case "managed":
                case "native":
                    break;

                case "pipeserver":
                    // In an unattended process the pipe server is replaced by a Native launch
                    // through base.Execute; the later ToolName call then selects the non-server
                    // executable.
                    if (isProcessUnattended)
                    {
                        this.Log.LogMessage(MessageImportance.Low, "PostSharp pipe server disabled because the build is unattended.");
                        this.Host = "Native";
                    }
                    break;

                default:
                    this.Log.LogError("Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'.");
                    break;
            }

            bool success = false;

            // The pipe path never calls base.Execute; ExitCode comes from the End packet that
            // ExecutePipeClient receives.
            if (this.Host.Equals("pipeserver", StringComparison.OrdinalIgnoreCase))
            {
                // Only TemporaryError is retried. With i = 0 and 1 a warning is logged and the
                // loop tries again; at i = 2 an error is logged, giving at most three attempts.
                for (int i = 0; ; i++)
                {
                    PipeClientStatus status = this.ExecutePipeClient();
                    if (status != PipeClientStatus.TemporaryError)
                    {
                        success = status == PipeClientStatus.Success;
                        break;
                    }

                    if (i < 2)
                    {
                        this.Log.LogWarning("Retrying to execute the pipe server.");
                    }
                    else
                    {
                        this.Log.LogError("Error connecting to the pipe server. See previous warnings for details.");
                        break;
                    }
                }
            }
            else
            {
                // ToolTask launches the executable from GenerateFullPathToTool with
                // GenerateCommandLineCommands, and its exit code is copied to the output property.
                success = base.Execute();
                this.ExitCode = base.ExitCode;
            }

            return this.IgnoreError || success;
        }

        /// <summary>
        /// Runs one attempt against the pipe server. It finds or starts the server process, waits
        /// until the server signals that its pipe is available, sends the working directory and
        /// arguments, and then streams packets until an End packet arrives. TemporaryError marks
        /// failures worth retrying: the server exited, a start timeout, a pipe exception, or a
        /// connection closed without End. PermanentError marks missing files, a version mismatch, a
        /// failed launch or a non-zero weaver return code.
        /// </summary>
        private PipeClientStatus ExecutePipeClient()
        {
            // Four-part file version of this task assembly; a newly started server's
            // PostSharp.Sdk.dll must report exactly this string.
            string expectedVersion = GetCurrentLibraryVersion();


            FileVersionInfo pipeServerVersion = FileVersionInfo.GetVersionInfo(typeof(PostSharp30).Assembly.Location);

            // The endpoint name combines platform, build configuration, this assembly's
            // major.minor.build version and the host config path. Builds that differ in any of
            // these get separate servers.
            PipeEndpointName pipeName = PipeEndpointName.Create(
                this.TargetPlatform,
                Build,
                string.Format("{0}.{1}.{2}",
                              pipeServerVersion.FileMajorPart,
                              pipeServerVersion.FileMinorPart,
                              pipeServerVersion.FileBuildPart
                              ),

                this.hostAppConfig);

            this.Log.LogMessage(MessageImportance.Low, "Connecting to PostSharp pipe server '{0}'", pipeName.UniqueName);

            // An event tied to the pipe name; when it is set, a server for this name is ready to
            // accept clients.
            EventWaitHandle pipeAvailableEvent = PipeEndpoint.GetPipeAvailableWaitHandle(pipeName);

            Process pipeProcess = null;

            Stopwatch watch = new Stopwatch();
            watch.Start();

            try
            {
                // WaitOne(0) tests the event without blocking; a set event skips the whole
                // start-up section.
                if (!pipeAvailableEvent.WaitOne(0))
                {
                    this.Log.LogMessage(MessageImportance.Low, "The pipe server is not started: event '{0}' is not set.", pipeName.UniqueName);
                    // Named per pipe, so concurrent builds across processes agree on which one
                    // launches the server.
                    string mutexName = pipeName.UniqueName + "-starting";
                    bool createdNew;
                    // createdNew is true only for the caller that created the named mutex; only
                    // that caller starts the server, and the others just wait for the available
                    // event.
                    using (Mutex createPipeMutex = new Mutex(true, mutexName, out createdNew))
                    {
                        // Index 0 is always the available event; index 1, the exit event, is added
                        // only when this call started the process. The WaitAny result is read with
                        // that order in mind.
                        List<WaitHandle> waitHandles = new List<WaitHandle>(2) { pipeAvailableEvent };

                        if (createdNew)
                        {
                            // Check paths.
                            string fullPath = this.GenerateFullPathToTool();
                            string pathToSdkDll = Path.Combine(Path.GetDirectoryName(fullPath), "PostSharp.Sdk.dll");

                            // The server executable and PostSharp.Sdk.dll must both sit in the
                            // tool directory; their absence is reported as permanent, because
                            // retrying would not change it.
                            if (!File.Exists(fullPath) || !File.Exists(pathToSdkDll))
                            {
                                this.Log.LogError("File not found: {0}; {1}.", fullPath, pathToSdkDll);
                                return PipeClientStatus.PermanentError;
                            }

                            // Compares four-part version strings, e.g. "a.b.c.d" from the DLL
                            // against the same format from this assembly; any difference fails
                            // permanently.
                            string actualVersion = GetFileVersion(pathToSdkDll);
                            if (actualVersion != expectedVersion)
                            {
                                this.Log.LogError("Version of file \"{0}\" is {1}, but version {2} was expected.", pathToSdkDll, actualVersion, expectedVersion);
                                return PipeClientStatus.PermanentError;
                            }

                            this.Log.LogMessage(MessageImportance.Low, "Starting the pipe server: {0}.", fullPath);

                            // The server is given its pipe name through /tp and the merged host
                            // config through /config, and it is started through the shell.
                            ProcessStartInfo psi = new ProcessStartInfo
                            {
                                FileName = fullPath,
                                Arguments = string.Format("/tp \"{0}\" /config \"{1}\"", pipeName.UniqueName, this.hostAppConfig),
                                UseShellExecute = true,
                            };

                            this.Log.LogMessage(MessageImportance.Normal, "Starting the pipe server: \"{0} {1}\".",
                                psi.FileName, psi.Arguments);

                            try
                            {
                                pipeProcess = Process.Start(psi);
                                // EnableRaisingEvents must be set for Exited to fire; the handler
                                // sets pipeServerExitedEvent, which wakes the WaitAny below.
                                pipeProcess.EnableRaisingEvents = true;
                                pipeProcess.Exited += this.OnPipeProcessExited;
                            }
                            catch (Exception exception)
                            {
                                this.Log.LogErrorFromException(exception);
                                return PipeClientStatus.PermanentError;
                            }
                                 
                            // Shares the instance AutoResetEvent, which is reset automatically
                            // when WaitAny consumes it.
                            waitHandles.Add(this.pipeServerExitedEvent);
                        }

                        else
                        {
                            // Another caller holds the start-up mutex, so this one waits only on
                            // the available event, with the same 60-second limit.
                            this.Log.LogMessage("The pipe server will be started by another client: mutex '{0}' was acquired by another thread or process.", mutexName);
                        }

                        this.Log.LogMessage(MessageImportance.Low, "Waiting for the pipe server.");

                        // Waits at most 60000 ms for whichever comes first: the server becoming
                        // available or the started process exiting.
                        switch (WaitHandle.WaitAny(waitHandles.ToArray(), 60000))
                        {
                            case 0:
                                break;

                            // Reachable only when this call started the process, so pipeProcess is
                            // set. The one-second WaitForExit tells a real exit, with its code,
                            // apart from a signal without exit.
                            case 1:
                                if (pipeProcess.WaitForExit(1000))
                                {
                                    this.Log.LogWarning("The pipe server exited with code {0}.", pipeProcess.ExitCode);
                                }
                                else
                                {
                                    this.Log.LogWarning("The pipe server disconnected but did not exit.");
                                }
                                return PipeClientStatus.TemporaryError;

                            // A timeout returns TemporaryError, so Execute may try again and
                            // possibly start another server.
                            case WaitHandle.WaitTimeout:
                                this.Log.LogWarning("The pipe server '{0}' failed to start in due time.", pipeName.UniqueName);
                                return PipeClientStatus.TemporaryError;
                        }
                    }
                }
                else
                {
                    this.Log.LogMessage(MessageImportance.Low, "The pipe server is already started: event '{0}' is set.", pipeName.UniqueName);
                }

                this.Log.LogMessage(MessageImportance.Low, "Connecting to the pipe server.");

                PipeEndpoint pipeClient;
                // Up to ten extra attempts with a 20 ms pause are made, only for PipeException
                // code 233; any other pipe error, or an eleventh failure, propagates to the outer
                // catch as TemporaryError.
                for (int retryCount = 0; ; retryCount++)
                {
                    // Start the client
                    pipeClient = PipeEndpoint.OpenClient(pipeName, this.PipeTimeout * 1000, this.PipeTimeout * 1000);
                    try
                    {
                        // The server sends a packet first; it is read and discarded before the
                        // request is written.
                        pipeClient.ReadPacket();

                        // The same argument list used for a command line, sent as a separate
                        // array, so GenerateCommandLineCommands quoting is not applied here.
                        var args = this.GetCommandLineArguments().ToArray();
                        this.Log.LogMessage(MessageImportance.Low, "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}", args.Length, string.Join("; ", args), watch.ElapsedMilliseconds);
                        // The server receives this process's current directory, so relative paths
                        // in the arguments resolve as they would for a launched tool.
                        pipeClient.WritePacket(new PipeStartPacket(Environment.CurrentDirectory, args));
                        // Reads the server's reply to the start packet before the message loop
                        // starts.
                        pipeClient.ReadPacket();
                        break;
                    }
                    catch (PipeException ex)
                    {
                        if (retryCount < 10 && ex.ErrorCode == 233)  
                        {
                            // No process is on the other end.

                            // We've had cases when we get this error occasionnally.

                            Thread.Sleep(20);
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // The client endpoint is disposed on every exit from this block, including
                // returns.
                using (pipeClient)
                {
                    // Progressively receive packets.
                    bool isEnd = false;
                    for (; ; )
                    {
                        // A null packet ends the stream; End sets ExitCode and isEnd but does not
                        // leave the loop, which keeps reading until null.
                        PipePacket packet = pipeClient.ReadPacket();
                        if (packet == null)
                        {
                            break;
                        }

                        // Packet kinds other than Message and End are read and ignored.
                        switch (packet.Kind)
                        {
                            case PipePacketKind.Message:
                                this.PrintMessage((PipeMessagePacket)packet);
                                break;

                            case PipePacketKind.End:
                                this.ExitCode = ((PipeEndPacket)packet).ReturnCode;
                                isEnd = true;
                                break;
                        }
                    }

                    // A stream that ends without an End packet is treated as a server-side failure
                    // and may be retried.
                    if (!isEnd)
                    {
                        this.Log.LogWarning("Connection unexpectly closed by the server.");
                        return PipeClientStatus.TemporaryError;
                    }

                    // Success only for return code 0; any other code is a weaving failure that
                    // retrying would not fix.
                    return this.ExitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
            }
            catch (PipeException ex)
            {
                // Pipe failures at any stage after the wait, including those rethrown from the
                // connect loop, count as temporary.
                this.Log.LogWarning("Pipe error on the client: {0}.", ex);
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // pipeProcess is set only when this call launched the server. Detaching the
                // handler and disposing keeps a later exit from signalling a later attempt, while
                // the server keeps running for other clients.
                if (pipeProcess != null)
                {
                    pipeProcess.EnableRaisingEvents = false;
                    pipeProcess.Exited -= this.OnPipeProcessExited;
                    pipeProcess.Dispose();
                }

                // Closes this call's handle to the available event; each attempt opens its own
                // through GetPipeAvailableWaitHandle.
                pipeAvailableEvent.Close();
            }
        }

        /// <summary>
        /// Four-part file version of the assembly that contains this task, used as the expected
        /// PostSharp.Sdk.dll version.
        /// </summary>
        public static string GetCurrentLibraryVersion()
        {
            return GetFileVersion(typeof(PostSharp30).Assembly.Location);
        }

        public static string GetFileVersion(string path)
        {
            var fileVerInfo = FileVersionInfo.GetVersionInfo(path);
            string expectedVersion = string.Format("{0}.{1}.{2}.{3}", fileVerInfo.FileMajorPart,
                fileVerInfo.FileMinorPart, fileVerInfo.FileBuildPart, fileVerInfo.FilePrivatePart);
            return expectedVersion;
        }

        /// <summary>
        /// Raised by Process when the started pipe server exits, because EnableRaisingEvents was
        /// set.
        /// </summary>
        private void OnPipeProcessExited(object sender, EventArgs e)
        {
            this.pipeServerExitedEvent.Set();
        }

        /// <summary>
        /// Writes one server message to the MSBuild log. Errors and fatals become MSBuild errors
        /// and warnings become warnings, both with code, help link and location. All other
        /// severities are formatted into a single text line at an importance that matches the
        /// severity.
        /// </summary>
        private void PrintMessage(PipeMessagePacket message)
        {
            string projectPath;
            // The Properties dictionary is checked for MSBuildProjectFullPath to give messages
            // without a location a file to point at.
            this.properties.TryGetValue("MSBuildProjectFullPath", out projectPath);


            // Fallback order: the message's own file, then the project path, then the literal
            // "POSTSHARP".
            string file = !string.IsNullOrEmpty(message.LocationFile) ? message.LocationFile : (projectPath ?? "POSTSHARP");
            
            int line = message.LocationLine;
            int column = message.LocationColumn;
            
            // Error and Fatal both become MSBuild errors; the last two arguments (end line and end
            // column) are always 0.
            switch (message.Severity)
            {
                case PipeMessageSeverity.Error:
                case PipeMessageSeverity.Fatal:
                    this.Log.LogError("postsharp", message.MessageId, message.HelpLink, file, line, column, 0, 0,
                        message.MessageText ?? "");
                    break;

                    
                case PipeMessageSeverity.Warning:
                    this.Log.LogWarning("postsharp", message.MessageId, message.HelpLink, file, line, column, 0, 0,
                        message.MessageText ?? "");
                    break;

                // The format's detail depends on the location. A non-zero column gives
                // "file(line,col): severity id: text", e.g. "a.cs(3,7): info PS0001: text". A
                // non-zero line alone drops the column, and neither drops both.
                default:
                    string format;

                    if (column != 0)
                    {
                        format = "{0}({1},{2}): {3} {4}: {5}";
                    }
                    else if (line != 0)
                    {
                        format = "{0}({1}): {3} {4}: {5}";
                    }
                    else if (!string.IsNullOrEmpty(file))
                    {
                        format = "{0}: {3} {4}: {5}";
                    }
                    else
                    {
                        format = "{3} {4}: {5}";
                    }

                    // ImportantInfo is shown as "message"; every other severity uses its lowercase
                    // enum name, such as "info" or "verbose".
                    string severity = message.Severity == PipeMessageSeverity.ImportantInfo
                        ? "message"
                        : message.Severity.ToString().ToLowerInvariant();

                    // The text uses message.LocationFile, not the fallback file name chosen above.
                    string text = string.Format(format, message.LocationFile, line, column, severity, message.MessageId,
                                                 message.MessageText ?? "");

                    // ImportantInfo is logged at high importance, Info at normal, Debug and
                    // Verbose at low, and CommandLine as a command-line entry. Any other severity
                    // reaching here produces no log entry.
                    switch (message.Severity)
                    {
                        case PipeMessageSeverity.ImportantInfo:
                            this.Log.LogMessage(MessageImportance.High, text);
                            break;

                        case PipeMessageSeverity.Info:
                            this.Log.LogMessage(MessageImportance.Normal, text);
                            break;

                        case PipeMessageSeverity.Debug:
                        case PipeMessageSeverity.Verbose:
                            this.Log.LogMessage(MessageImportance.Low, text);
                            break;

                        case PipeMessageSeverity.CommandLine:
                            this.Log.LogCommandLine(MessageImportance.Normal, text);
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Lazily splits a ';' list into name/value pairs; parsing and its log messages happen only
        /// as the caller enumerates. A null string yields nothing.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ParseNameValuePairs(string s, string name)
        {
            if (s != null)
            {
                // name is just used to produce more explicit log messages.

                string[] properties = s.Split(';');
                // Example: "A=1; B ;;C=x=y" yields (A,"1"), (B,""), (C,"x=y"): blanks are skipped,
                // and only the first '=' splits.
                foreach (string pair in properties)
                {
                    // Only the whole segment is trimmed; spaces around '=' stay in the name and
                    // the value.
                    string trimmedPair = pair.Trim(trimmableChars);
                    if (trimmedPair.Length == 0)
                    {
                        continue;
                    }

                    this.Log.LogMessage(MessageImportance.Low, "Parsing {1}: {{{0}}}.", trimmedPair, name);

                    int equalIndex = trimmedPair.IndexOf('=');
                    string propertyName;
                    string propertyValue;
                    // A segment without '=' becomes a name with an empty value, not null.
                    if (equalIndex < 0)
                    {
                        propertyName = trimmedPair;
                        propertyValue = "";
                    }
                    else
                    {
                        propertyName = trimmedPair.Substring(0, equalIndex);
                        propertyValue = trimmedPair.Substring(equalIndex + 1);
                    }

                    yield return new KeyValuePair<string, string>(propertyName, propertyValue);
                }
            }
        }


        /// <summary>
        /// Lists the configuration files to pass as /X: switches. The automatic postsharp.config
        /// files come first, ordered from the drive root down to the project directory, followed by
        /// the explicit Projects items.
        /// </summary>
        private List<string> GetProjects()
        {
            List<string> list = new List<string>();

            if (this.MSBuildProjectFile != null)
            {
                // The search starts in the directory of the project file, after making its path
                // absolute.
                string directory = Path.GetDirectoryName(Path.GetFullPath(this.MSBuildProjectFile));

                // Add the postsharp.config from all directories in which we find the project up to the drive root.
                while (directory != null)
                {
                    string projectFile = Path.Combine(directory, "postsharp.config");
                    if (File.Exists(projectFile))
                    {
                        // Inserting at the front while walking upward puts the outermost file
                        // first. For C:\a\b\p.csproj with files in C:\ and C:\a\b, the list is
                        // C:\postsharp.config, then C:\a\b\postsharp.config.
                        list.Insert(0, projectFile);
                    }

                    // GetDirectoryName returns null at the root, which ends the loop.
                    directory = Path.GetDirectoryName(directory);
                }
            }

            // Explicit items are appended after the discovered files and are not deduplicated
            // against them.
            if (this.Projects != null)
            {
                foreach (var item in this.Projects)
                {
                    list.Add(item.ItemSpec);
                }
            }

            return list;
        }

        /// <summary>
        /// Builds the ordered, unquoted argument list shared by both paths. ExecutePipeClient sends
        /// it as an array in the start packet, and GenerateCommandLineCommands quotes and joins it
        /// for a process launch. Optional switches appear only when their property is set.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            List<string> arguments = new List<string>(16);
            // The input assembly is always the first, positional argument.
            arguments.Add(this.Input);

            foreach (string project in this.GetProjects())
            {
                this.Log.LogMessage(MessageImportance.Low, "Using PostSharp configuration file: \"{0}\".", project);
                arguments.Add(string.Format("/X:{0}", project));
            }

            if (this.NoLogo)
            {
                arguments.Add("/NoLogo");
            }

            if (this.AttachDebugger)
            {
                arguments.Add("/Attach");
            }

            if (this.DisableReflection)
            {
                arguments.Add("/NoReflection");
            }

            if (this.DisableSystemBindingPolicies)
            {
                arguments.Add("/NoSystemBindingPolicies");
            }

            if (!string.IsNullOrEmpty(this.License))
            {
                arguments.Add(string.Format("/L:{0}", CleanLicenseString(this.License)));
            }

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
            {
                arguments.Add(string.Format("/C:{0}", this.CompatibilityLevel));
            }

            // Each entry of the parsed Properties dictionary becomes its own /P:name=value switch.
            foreach (KeyValuePair<string, string> pair in this.properties)
            {
                arguments.Add(string.Format("/P:{0}={1}", pair.Key, pair.Value));
            }

            if (this.AddIns != null)
            {
                foreach (ITaskItem item in this.AddIns)
                {
                    // FullPath metadata turns relative item specs into absolute paths. Add-in
                    // paths get literal quotes, unlike the map file switches below.
                    string path = item.GetMetadata("FullPath");
                    arguments.Add(string.Format("/A:\"{0}\"", path));
                }
            }

            if (this.ReferenceMapFiles != null)
            {
                foreach (ITaskItem item in this.ReferenceMapFiles)
                {
                    string path = item.GetMetadata("FullPath");
                    arguments.Add(string.Format("/MR:{0}", path));
                }
            }

            if (this.DirectReflectionMapFiles != null)
            {
                foreach (ITaskItem item in this.DirectReflectionMapFiles)
                {
                    string path = item.GetMetadata("FullPath");
                    arguments.Add(string.Format("/MD:{0}", path));
                }
            }

            if (this.InverseReflectionMapDirectories != null)
            {
                foreach (ITaskItem item in this.InverseReflectionMapDirectories)
                {
                    string path = item.GetMetadata("FullPath");
                    arguments.Add(string.Format("/MI:{0}", path));
                }
            }

            // Each ';' segment becomes its own switch after trimming.
            if (this.TraceCategories != null)
            {
                foreach (string category in this.TraceCategories.Split(';'))
                {
                    this.Log.LogMessage(MessageImportance.Low, "Trace category {{{0}}} shall be enabled.", category.Trim(trimmableChars));
                    arguments.Add(string.Format("/T:{0}", category.Trim(trimmableChars)));
                }
            }

            if (this.FailOnUnexpectedMessage)
            {
                arguments.Add("/u");
            }

            if (!string.IsNullOrEmpty(this.ExpectedMessages))
            {
                foreach (string expectedMessage in this.ExpectedMessages.Split(';'))
                {
                    this.Log.LogMessage(MessageImportance.Low, "Message {{{0}}} shall be expected.",
                                        expectedMessage.Trim(trimmableChars));
                    arguments.Add(string.Format("/E:{0}", expectedMessage.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.DisabledMessages))
            {
                foreach (string disabledMessage in this.DisabledMessages.Split(';'))
                {
                    arguments.Add(string.Format("/D:{0}", disabledMessage.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.EscalatedMessages))
            {
                foreach (string escalatedMessage in this.EscalatedMessages.Split(';'))
                {
                    arguments.Add(string.Format("/S:{0}", escalatedMessage.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.MetricsFile))
            {
                arguments.Add(string.Format("/M:{0}", this.MetricsFile));
            }

            // Only a Native launch receives the host config on its command line; the pipe server
            // already got it through /config when it was started.
            if (string.Equals(this.Host, "Native", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(this.hostAppConfig))
            {
                arguments.Add("/config");
                arguments.Add(this.hostAppConfig);
            }

            return arguments;
        }

        /// <summary>
        /// Gets the command line arguments that are passed to the tool.
        /// The set of arguments is common to all operating systems.
        /// </summary>
        /// <comments>
        /// We override this method instead of implementing the <see cref="GenerateResponseFileCommands"/> method
        /// because we need to apply specifig quoting rules.
        /// </comments>
        protected override string GenerateCommandLineCommands()
        {
            // Joins the arguments with single spaces. Any argument containing characters outside
            // the regex's set (letters, digits, \ / : . _ + - =) is wrapped in double quotes.
            StringBuilder commandLine = new StringBuilder();

            List<string> arguments = this.GetCommandLineArguments();

            for (int i = 0; i < arguments.Count; i++)
            {
                if (i > 0)
                {
                    commandLine.Append(' ');
                }

                // The regex ignores case and allows an empty string, so empty arguments stay
                // unquoted.
                bool quote = !allowedUnquoted.IsMatch(arguments[i]);
                if (quote)
                {
                    commandLine.Append('"');
                }

                commandLine.Append(arguments[i]);
                // A trailing backslash directly before the closing quote would escape it, so a
                // space is inserted. For example, C:\My Dir\ becomes "C:\My Dir\ ".
                if (quote && arguments[i].EndsWith("\\"))
                {
                    commandLine.Append(' ');
                }

                if (quote)
                {
                    commandLine.Append('"');
                }
            }

            return commandLine.ToString();
        }

        /// <summary>
        /// Name of the <b>PostSharp</b> process.
        /// </summary>
        protected override string ToolName
        {
            get
            {
                string prefix;
                string suffix;
                // Builds the executable name from Host and TargetPlatform. PipeServer with
                // "4.0-x86" gives "postsharp.srv.4.0-x86.exe", Native gives
                // "postsharp.4.0-x86.exe" and Managed gives "postsharp.4.0-x86-cil.exe". Any other
                // Host throws.
                switch (this.Host.ToLowerInvariant())
                {
                    case "managed":
                        prefix = "postsharp.";
                        suffix = "-cil";
                        break;

                    case "native":
                        prefix = "postsharp.";
                        suffix = "";
                        break;

                    case "pipeserver":
                        prefix = "postsharp.srv.";
                        suffix = "";
                        break;

                    default:
                        throw new Exception("Invalid value for property Host.");
                }

                // TargetPlatform is inserted as given, without changing its case.
                return prefix + this.TargetPlatform + suffix + ".exe";
            }
        }

        #endregion
        /// <summary>
        /// Optional override used by GenerateFullPathToTool in place of this assembly's directory.
        /// </summary>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Removes every whitespace character, including inner spaces and line breaks, so "AB
        /// CD\nEF" becomes "ABCDEF" before it is passed as /L:.
        /// </summary>
        private static string CleanLicenseString( string s )
        {
            StringBuilder builder = new StringBuilder( s.Length );
            foreach ( char c in s )
            {
                if ( !char.IsWhiteSpace( c ) )
                    builder.Append( c );
            }

            return builder.ToString();
        }

        /// <summary>
        /// Exposes the result the static constructor computed once for the whole AppDomain.
        /// </summary>
        internal static bool IsUnattended()
        {
            return isProcessUnattended;
        }

        /// <summary>
        /// Result of one ExecutePipeClient attempt; Execute retries only on TemporaryError and
        /// treats only Success as success.
        /// </summary>
        private enum PipeClientStatus
        {
            Success,
            PermanentError,
            TemporaryError
        }
    }
}
