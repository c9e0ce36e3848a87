/*
 * Runs PostSharp on an input assembly as an MSBuild ToolTask, in one of two ways: it starts an
 * executable directly (Managed or Native host), or it hands the work to a long-running server
 * process over a named pipe. Execute first checks TargetPlatform and defaults the host to the pipe
 * server. It then resolves the executable path and calls MergeAppConfig, which sets hostAppConfig.
 * That field names the pipe endpoint, is passed to the server at launch and is added to the Native
 * command line, so the merge must run before any connection or argument building. On the pipe
 * path, ExecutePipeClient finds or starts the server, sends the list from GetCommandLineArguments
 * and relays the server's packets to the MSBuild log through PrintMessage. The direct path sends
 * the same list through GenerateCommandLineCommands.
 */
using System.Text.RegularExpressions;

namespace PostSharp.MSBuild
{
    using System;
    using System.Text;
    using Microsoft.Build.Utilities;
    using Microsoft.Build.Framework;
    using System.IO;
    using PostSharp.Pipe;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Diagnostics;
    using System.Threading;
    using System.Security.Cryptography;
    using System.Xml;

// ReSharper disable InconsistentNaming

    /// <summary>
    /// MSBuild task for PostSharp 3.0.
    /// </summary>
    public sealed class PostSharp30 : ToolTask
// ReSharper restore InconsistentNaming
    {
        /// <summary>
        /// Set by OnPipeProcessExited when a server process started by this task exits.
        /// ExecutePipeClient waits on it together with the pipe-ready handle, so a server that dies
        /// before it is ready ends the wait. Being auto-reset, it clears itself when WaitAny
        /// releases on it.
        /// </summary>
        private readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Passed to PipeEndpointName.Create as one part of the endpoint identity, so clients built
        /// with different values look for different servers.
        /// </summary>
        internal const string Build = "Release";
        /// <summary>
        /// Arguments made only of letters, digits, slashes, colon, dot, underscore, plus, minus and
        /// equals are written bare. For example, "/X:a.psproj" stays as it is, while a path
        /// containing a space is quoted. An empty string also matches because of the "*".
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex(@"^[a-z\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Characters stripped from each entry of the semicolon-separated property, trace,
        /// expected, disabled and escalated lists.
        /// </summary>
        private static readonly char[] trimmableChars = new[] {' ', '\t', '\f', '\n', '\r'};
        /// <summary>
        /// Config file used by the PostSharp host. MergeAppConfig sets it either to the tool's own
        /// .config or to a merged copy in the temp directory, and it stays null until
        /// MergeAppConfig has run.
        /// </summary>
        private string hostAppConfig;

        /// <summary>
        /// Initializes a new <see cref="PostSharp30"/> instance.
        /// </summary>
        public PostSharp30()
        {
            // WaitHandle.WaitAny treats -1 as an infinite wait, so by default the client waits for
            // the pipe server with no time limit.
            this.PipeTimeout = -1;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to ignore error codes.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Gets a value indicating the exit code.
        /// </summary>
        [Output]
        public int ExitCode { get; set; }

        /// <summary>
        /// Gets or sets the list of expected messages.
        /// </summary>
        public string ExpectedMessages { get; set; }

        /// <summary>
        /// Gets or sets the list of disabled messages.
        /// </summary>
        public string DisabledMessages { get; set; }

        /// <summary>
        /// Gets or sets the list of escalated messages.
        /// </summary>
        public string EscalatedMessages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to fail on unexpected messages.
        /// </summary>
        public bool FailOnUnexpectedMessage { get; set; }

        /// <summary>
        /// Gets or sets the input assembly.
        /// </summary>
        [Required]
        public string Input { get; set; }

        /// <summary>
        /// Gets or sets the directory for resolving input file names.
        /// </summary>
        public string InputReferenceDirectory { get; set; }

        /// <summary>
        /// Gets or sets the postsharp projec file.
        /// </summary>
        [Required]
        public string Project { get; set; }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        public string Properties { get; set; }

        /// <summary>
        /// Semicolon separated list of trace categories to enable.
        /// </summary>
        public string TraceCategories { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to omit the source logo.
        /// </summary>
        public bool NoLogo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PostSharp should wait until a debugger is attached before continuing processing.
        /// </summary>
        public bool AttachDebugger { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the client process should wait until a debugger is attached before calling the engine.
        /// </summary>
        public bool ClientAttachDebugger { get; set; }

        /// <summary>
        /// Gets or sets a value indicating if PostSharp should disable the emission of
        /// public reflection methods that are required by NClass, ExtensibleClass, etc.
        /// </summary>
        public bool DisableReflection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether bindings in system.* assemblies must be disabled.
        /// </summary>
        public bool DisableSystemBindingPolicies { get; set; }

        /// <summary>
        /// Gets a value indicating the PostSharp host (Managed, Native or PipeServer).
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Gets a value indicating the timeout of the pipe server.
        /// </summary>
        public int PipeTimeout { get; set; }

        /// <summary>
        /// Gets or sets the PostSharp license key.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Gets or sets an array of add-ins which will be imported during the execution of PostSharp.
        /// </summary>
        public ITaskItem[] AddIns { get; set; }

        /// <summary>
        /// Gets or sets an array of reference map files.
        /// </summary>
        public ITaskItem[] ReferenceMapFiles { get; set; }

        /// <summary>
        /// Gets or sets an array of direct reflection map files.
        /// </summary>
        public ITaskItem[] DirectReflectionMapFiles { get; set; }

        /// <summary>
        /// Gets or sets an array of inverse reflection map directories.
        /// </summary>
        public ITaskItem[] InverseReflectionMapDirectories { get; set; }

        /// <summary>
        /// Gets the execution platform.
        /// </summary>
        [Required]
        public string TargetPlatform { get; set; }

        /// <summary>
        /// Sets the API compatibility level.
        /// </summary>
        public string CompatibilityLevel { get; set; }

        /// <summary>
        /// Gets the name of the metrics text file.
        /// </summary>
        public string MetricsFile { get; set; }

        /// <summary>
        /// Gets or sets the host assembly configuration files.
        /// </summary>
        public ITaskItem[] HostConfigurationFiles { get; set; }


        /// <summary>
        /// Gets the directory in which to search for the <b>PostSharp.exe</b> executable.
        /// </summary>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Returns <b>true</b> if the <see cref="IgnoreError"/> property is set or if the base class returns <b>true</b>, <b>false</b> otherwise.
        /// </summary>
        protected override bool HandleTaskExecutionErrors()
        {
            // Returning true makes ToolTask treat a failing tool run as handled, so with
            // IgnoreError set a non-zero exit of the executable does not fail base.Execute.
            return IgnoreError || base.HandleTaskExecutionErrors();
        }

        /// <summary>
        /// Gets the tool executable (<b>PostSharp.exe</b>) with a full path.
        /// </summary>
        /// <returns>Full path of the PostSharp executable.</returns>
        protected override string GenerateFullPathToTool()
        {
            // Falls back to the directory of this task's own assembly. GetFullPath normalizes the
            // path so the Program Files prefix comparison below works on a canonical path.
            string executingDirectory = Path.GetFullPath(this.ToolDirectory ?? Path.GetDirectoryName(typeof(PostSharp30).Assembly.Location));

            // In a 32-bit process on 64-bit Windows, a directory under the native Program Files is
            // rebased under ProgramFiles(x86). For example, "C:\Program Files\X\bin" with
            // ProgramW6432 "C:\Program Files" becomes "C:\Program Files (x86)\X\bin".
            if (IsWow64())
            {
                string amd64ProgramFiles = Environment.GetEnvironmentVariable("ProgramW6432");
                string i386ProgramFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

                this.Log.LogMessage( MessageImportance.Low, "Detected WOW64. Environment variables: ProgramW6432='{0}', ProgramFiles(x86)='{1}'.", amd64ProgramFiles, i386ProgramFiles);

                if (!string.IsNullOrEmpty( amd64ProgramFiles ) && !string.IsNullOrEmpty( i386ProgramFiles ))
                {
                    // A single trailing backslash is forced so the prefix matches only whole
                    // directory names. "C:\Program Files\" does not match "C:\Program Files
                    // (x86)\...", and Substring then leaves a relative remainder for Path.Combine.
                    amd64ProgramFiles = amd64ProgramFiles.TrimEnd('\\') + '\\';
                    i386ProgramFiles = i386ProgramFiles.TrimEnd('\\') + '\\';

                    if (executingDirectory.StartsWith(amd64ProgramFiles, StringComparison.OrdinalIgnoreCase))
                    {
                        executingDirectory = Path.Combine(i386ProgramFiles, executingDirectory.Substring( amd64ProgramFiles.Length ));
                        this.Log.LogMessage( MessageImportance.Low, "ToolDirectory rewrote to '{0}' because of WOW64.", executingDirectory);
                    }
                }
            }

            // ToolName depends on Host and TargetPlatform, so Host must already hold a valid
            // value; Execute sets it before calling here.
            return Path.Combine(executingDirectory, this.ToolName);
        }
        
        /// <summary>
        /// True only when the process itself runs natively as AMD64.
        /// </summary>
        private static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }

        /// <summary>
        /// A 32-bit process under WOW64 reports x86 in PROCESSOR_ARCHITECTURE and the native
        /// architecture in PROCESSOR_ARCHITEW6432. Execute accepts either this case or IsAmd64 for
        /// x64 targets.
        /// </summary>
        private static bool IsWow64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86" &&
                   Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "AMD64";
        }

        /// <summary>
        /// Formats only the first 8 bytes, giving 16 lowercase hex characters, even though the
        /// builder is sized for the whole hash. A hash shorter than 8 bytes would throw; MD5 always
        /// yields 16.
        /// </summary>
        private static string FormatHex( byte[] hash )
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < 8; i++)
            {
                byte b = hash[i];
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns false after logging an error, and true once hostAppConfig is set. Merges are
        /// cached. A touch file, named by a hash of every input path, stores the path of the last
        /// merged file. That file is reused when the touch file is at least as new as every input
        /// and the merged file still exists. The merged file is named by a hash of its own content,
        /// so identical merges share one file.
        /// </summary>
        private bool MergeAppConfig( string sourceFile )
        {
            // With no host files, the tool's own config is used unchanged and the temp directory
            // is never touched.
            if (this.HostConfigurationFiles == null || this.HostConfigurationFiles.Length == 0)
            {
                this.hostAppConfig = sourceFile;
                return true;
            }

            string postSharpTempDir = Path.Combine( Path.GetTempPath(), "PostSharp" );

            this.Log.LogMessage( "Merging assembly binding policy files." );

            // The cache key is the lowercase full paths of the source and each host file, joined
            // with ';' in item order. Listing the same files in another order gives another key,
            // and so another touch file.
            StringBuilder allPaths = new StringBuilder( Path.GetFullPath(sourceFile).ToLowerInvariant() );

            // Holds the newest write time among the source and host files; the touch file must be
            // at least this new to count as fresh.
            DateTime lastUsableBuild = File.GetLastWriteTimeUtc(sourceFile);

            foreach (ITaskItem hostConfigurationFile in this.HostConfigurationFiles)
            {
                allPaths.Append(';');
                allPaths.Append( Path.GetFullPath(hostConfigurationFile.ItemSpec).ToLowerInvariant() );

                // A missing host file stops the whole task with an error rather than being
                // skipped.
                if ( !File.Exists( hostConfigurationFile.ItemSpec ) )
                {
                    this.Log.LogError("File {0} does not exist.", hostConfigurationFile.ItemSpec);
                    return false;
                }

                DateTime dt = File.GetLastWriteTimeUtc(hostConfigurationFile.ItemSpec);
                
                this.Log.LogMessage(MessageImportance.Low, "File '{0}' has been modified on {1}.", hostConfigurationFile.ItemSpec, dt);

                if ( dt > lastUsableBuild )
                    lastUsableBuild = dt;
            }

            if (!Directory.Exists( postSharpTempDir ))
                Directory.CreateDirectory( postSharpTempDir );
            
            string touchFile;
            using (MD5 md5 = MD5.Create())
            {
                // The touch file name is 16 hex characters of the MD5 of the key string plus
                // ".touch", placed in %TEMP%\PostSharp.
                touchFile = Path.Combine(postSharpTempDir, FormatHex(md5.ComputeHash(Encoding.UTF8.GetBytes(allPaths.ToString()))) + ".touch");
            }

            if (File.Exists( touchFile ))
            {
                this.Log.LogMessage(MessageImportance.Low, "Found merge touch file '{0}'.", touchFile );

                DateTime touchFileDate = File.GetLastWriteTimeUtc( touchFile );
                this.Log.LogMessage(MessageImportance.Low, "Touch file has been modified on {0}.", touchFileDate );
                
                // Uses ">=", so a touch file with the same timestamp as the newest input still
                // counts as fresh.
                if (touchFileDate >= lastUsableBuild)
                {
                    this.Log.LogMessage(MessageImportance.Low, "Merge touch file '{0}' is fresh.", touchFile);
                    // The touch file's content is the full path of the merged config written by an
                    // earlier run.
                    this.hostAppConfig = File.ReadAllText(touchFile);
                    if (File.Exists( this.hostAppConfig ))
                    {
                        this.Log.LogMessage(MessageImportance.Low, "Policy binding merging skipped because '{0}' is up to date.", hostAppConfig);
                        return true;
                    }
                    else
                    {
                        // Falls through to a fresh merge, which rewrites both files.
                        this.Log.LogMessage(MessageImportance.Low, "Merge file '{0}' does not exist.", hostAppConfig);
                    }
                }
                else
                {
                    this.Log.LogMessage(MessageImportance.Low, "Merge touch file '{0}' is dirty.", touchFile );
                }
            }
            else
            {
                this.Log.LogMessage(MessageImportance.Low, "Merge touch file '{0}' not found.", touchFile );
            }


            
            // The namespace manager and both documents share one name table, which lets ImportNode
            // move nodes between them.
            XmlNameTable nameTable = new NameTable();
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nameTable);
            namespaceManager.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");

            XmlDocument xmlDocument = new XmlDocument( nameTable );
            // With no resolver, Load does not fetch external resources such as DTDs referenced by
            // the file.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load( sourceFile );

            // Binding elements live in the asm.v1 namespace, so XPath needs the "a" prefix for
            // them. Merged entries go into the first matching assemblyBinding of the source file.
            XmlElement assemblyBinding = (XmlElement) xmlDocument.SelectSingleNode("/configuration/runtime/a:assemblyBinding", namespaceManager);

            if (assemblyBinding == null)
            {
                this.Log.LogError("File '{0}' does not contain a node /configuration/runtime/assemblyBinding.", sourceFile);
                return false;
            }

            // Only dependentAssembly elements in asm.v1 under each host file's assemblyBinding are
            // copied. They are appended in item order after the source's own entries, and
            // duplicates are kept. ImportNode makes a deep copy because the nodes belong to
            // another document.
            foreach (ITaskItem hostConfigurationFile in this.HostConfigurationFiles)
            {
                XmlDocument xmlDocument2 = new XmlDocument(nameTable);
                xmlDocument2.XmlResolver = null;
                xmlDocument2.Load(hostConfigurationFile.ItemSpec);

                int n = 0;
                foreach (XmlElement node in xmlDocument2.SelectNodes("/configuration/runtime/a:assemblyBinding/a:dependentAssembly", namespaceManager))
                {
                    assemblyBinding.AppendChild(xmlDocument.ImportNode(node, true));
                    n++;
                }

                this.Log.LogMessage(MessageImportance.Low, "Merged {0} dependentAssembly element(s) from {1}.", n, hostConfigurationFile.ItemSpec);
            }

            // The merged document is serialized to memory first so its bytes can be hashed; the
            // result is named by that hash plus the source's extension.
            MemoryStream hostFactoryAppConfigStream = new MemoryStream();
            xmlDocument.Save(hostFactoryAppConfigStream);
            hostFactoryAppConfigStream.Seek(0, SeekOrigin.Begin);

            using (MD5 md5 = MD5.Create())
            {
                this.hostAppConfig = Path.Combine(postSharpTempDir, FormatHex(md5.ComputeHash(hostFactoryAppConfigStream)) + Path.GetExtension(sourceFile));
            }
            this.Log.LogMessage(MessageImportance.Low, "Saving merge touch file '{0}'.", touchFile);
            // The touch file records the merged file's path, which the freshness check above reads
            // back on the next run.
            File.WriteAllText( touchFile, this.hostAppConfig );

            this.Log.LogMessage(MessageImportance.Low, "Saving merge file '{0}'.", hostAppConfig);
            xmlDocument.Save( this.hostAppConfig );

            return true;
        }

        /// <summary>
        /// Runs the tool and returns a value indicating whether it worked.
        /// </summary>
        /// <returns>
        /// <b>true</b> if PostSharp worked successfully; otherwise, <b>false</b>.
        /// </returns>
        public override bool Execute()
        {
            // Launch the debugger if needed.
            if (this.ClientAttachDebugger)
                Debugger.Launch();

            // Only "4.0-x86" and "4.0-x64" are accepted, compared case-insensitively. x64 also
            // requires a 64-bit OS, seen either natively or through WOW64.
            switch (this.TargetPlatform.ToLowerInvariant())
            {
                case "4.0-x86":
                    break;

                case "4.0-x64":
                    if (IsWow64() || IsAmd64())
                        break;
                    else
                    {
                        this.Log.LogError("Cannot build x64 projects on a 32-bit operating system.");
                        return false;
                    }


                default:
                    this.Log.LogError("Invalid value for task property TargetPlatform. Valid values are: '2.0-x86', '2.0-x64', '4.0-x86', '4.0-x64'.");
                    return false;
            }

            // The host defaults to the pipe server when the property is unset or empty.
            if (string.IsNullOrEmpty(this.Host))
                this.Host = "pipeserver";

            // The path is computed with the Host value chosen so far. Its ".config" sibling
            // becomes the base file for MergeAppConfig.
            string hostFactory = this.GenerateFullPathToTool();

            if (!MergeAppConfig(hostFactory + ".config"))
                return false;

            switch (this.Host.ToLowerInvariant())
            {
                case "managed":
                case "native":
                    break;

                case "pipeserver":
                    // Builds that run as a service, or in a non-interactive session, use the
                    // Native executable instead of a shared server.
                    if (IsUnattended())
                    {
                        Log.LogMessage(MessageImportance.Low, "PostSharp pipe server disabled because the build is unattended.");
                        this.Host = "Native";
                    }

                    break;

                default:
                    this.Log.LogError("Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'.");
                    break;
            }

            bool success = false;

            // TemporaryError is retried. retryCount goes 0 then 1 with a warning each time, and at
            // 2 an error is logged, so there are at most three attempts. Any other status ends the
            // loop at once.
            if ( this.Host.Equals("pipeserver", StringComparison.OrdinalIgnoreCase) )
            {
                int retryCount = 0;
                
                for( ;; )
                {
                    PipeClientStatus status = this.ExecutePipeClient();

                    if ( status != PipeClientStatus.TemporaryError )
                    {
                        success = ( status == PipeClientStatus.Success );
                        break;
                    }
                    else if ( retryCount < 2 )
                    {
                        this.Log.LogWarning( "Retrying to execute the pipe server.");
                    }
                    else
                    {
                        this.Log.LogError("Error connecting to the pipe server. See previous warnings for details.");
                        break;
                    }

                    retryCount++;
                }
            }
            else
            {
                // ToolTask runs the executable named by ToolName with the arguments from
                // GenerateCommandLineCommands, and its exit code is copied to the Output property.
                success = base.Execute();
                this.ExitCode = base.ExitCode;
            }

            // IgnoreError makes the task report success whatever the outcome.
            return this.IgnoreError | success;
        }

        /// <summary>
        /// Determines if the build process is unattended, i.e. if the build computer runs in service mode.
        /// </summary>
        public static bool IsUnattended()
        {
            // Session 0 is the Windows services session, so a process there or a non-interactive
            // process counts as unattended.
            return !Environment.UserInteractive || Process.GetCurrentProcess().SessionId == 0;
        }

        /// <summary>
        /// Returns Success only when the server sends an End packet with return code 0.
        /// PermanentError covers missing files, a version mismatch, a failed launch, a start
        /// timeout and a non-zero return code. TemporaryError covers pipe exceptions, a server exit
        /// before it is ready and a stream that ends without an End packet.
        /// </summary>
        private PipeClientStatus ExecutePipeClient()
        {
            // Four-part file version of this assembly; the server's PostSharp.Sdk.dll must report
            // exactly the same string.
            string toolVersion = GetCurrentLibraryVersion();

            // Compute the well-known pipe name.
            FileVersionInfo assemblyFileVersionInfo = FileVersionInfo.GetVersionInfo( typeof(PostSharp30).Assembly.Location );
            // The identity combines platform, build configuration, the three-part file version of
            // this assembly and the config path. Clients that differ in any of these, including
            // the merged config, connect to different servers.
            PipeEndpointName pipeEndpoint
                = PipeEndpointName.Create(
                    this.TargetPlatform,
                    PostSharp30.Build,
                    string.Format("{0}.{1}.{2}", assemblyFileVersionInfo.FileMajorPart, assemblyFileVersionInfo.FileMinorPart, assemblyFileVersionInfo.FileBuildPart),                
                    hostAppConfig);

            // Write wait info message.
            this.Log.LogMessage(MessageImportance.Low, "Connecting to PostSharp pipe server '{0}'", pipeEndpoint.UniqueName);

            // The handle is signalled once a server for this endpoint is ready. WaitOne(0) below
            // only polls it, without blocking.
            using ( EventWaitHandle pipeReady = PipeEndpoint.GetPipeAvailableWaitHandle( pipeEndpoint ))
            {
                Process hostProcess = null;
                Stopwatch timer = new Stopwatch();
                timer.Start();

                try
                {
                    if (!pipeReady.WaitOne(0))
                    {
                        this.Log.LogMessage(MessageImportance.Low, "The pipe server is not started: event '{0}' is not set.", pipeEndpoint.UniqueName);
                        
                        // The event is not set, so we have to start the server.
                        // Use a named mutex to prevent multiple clients from launching multiple server instances.
                        string startingMutexUniqueName = pipeEndpoint.UniqueName + "-starting";
                        bool startingMutexCreated;
                        // With initiallyOwned true, a thread that creates the named mutex owns it.
                        // Only that client launches the server, while clients that find the mutex
                        // already present just wait on pipeReady.
                        using (Mutex startingMutex = new Mutex(true, startingMutexUniqueName, out startingMutexCreated))
                        {
                            // The order of the handles matters: index 0 is pipe-ready and index 1
                            // is server-exited, matching the cases of the switch on WaitAny's
                            // result.
                            List<WaitHandle> waitHandles = new List<WaitHandle>( 2 );
                            waitHandles.Add( pipeReady );

                            if ( startingMutexCreated )
                            {
                                // Start the server.
                                string fullPathToTool = GenerateFullPathToTool();
                                string sdkAssemblyPath = Path.Combine(Path.GetDirectoryName(fullPathToTool), "PostSharp.Sdk.dll");

                                // Check that the file exists.
                                if ( !File.Exists( fullPathToTool ) || !File.Exists( sdkAssemblyPath ) )
                                {
                                    this.Log.LogError("File not found: {0}; {1}.", fullPathToTool, sdkAssemblyPath);
                                    return PipeClientStatus.PermanentError;
                                }
                    
                                // Check that the version number of the server matches the version number of the client.
                                string sdkFileVersion = GetFileVersion( sdkAssemblyPath );

                                // The string comparison is exact, so a mismatch in any of the four
                                // parts stops the build rather than starting a server of another
                                // version.
                                if ( sdkFileVersion != toolVersion )
                                {
                                    this.Log.LogError("Version of file \"{0}\" is {1}, but version {2} was expected.", sdkAssemblyPath, sdkFileVersion, toolVersion);
                                    return PipeClientStatus.PermanentError;
                                }

                                this.Log.LogMessage(MessageImportance.Low, "Starting the pipe server: {0}.", fullPathToTool);

                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.FileName = fullPathToTool;
                                // The server gets the endpoint name and the config produced by
                                // MergeAppConfig, both quoted.
                                startInfo.Arguments = string.Format("/tp \"{0}\" /config \"{1}\"", pipeEndpoint.UniqueName, this.hostAppConfig);


                                this.Log.LogMessage(MessageImportance.Normal, "Starting the pipe server: \"{0} {1}\".", startInfo.FileName, startInfo.Arguments);
                                
                                try
                                {
                                    hostProcess = Process.Start(startInfo);
                                    // Exited is raised only when EnableRaisingEvents is true. The
                                    // handler sets pipeServerExitedEvent so the wait below can
                                    // notice a crash.
                                    hostProcess.EnableRaisingEvents = true;
                                    hostProcess.Exited += this.OnPipeProcessExited;
                                }
                                catch (Exception e)
                                {
                                    this.Log.LogErrorFromException(e);
                                    return PipeClientStatus.PermanentError;
                                }
                                                        
                                // Only the launching client watches for the server's exit; other
                                // clients rely on pipeReady and the timeout.
                                waitHandles.Add( this.pipeServerExitedEvent );     // If the pipe server exited, this is an error.
                            }
                            else
                            {
                                this.Log.LogMessage("The pipe server will be started by another client: mutex '{0}' was acquired by another thread or process.", startingMutexUniqueName);            
                            }


                            // Wait
                            this.Log.LogMessage(MessageImportance.Low, "Waiting for the pipe server.");

                            // WaitAny returns the index of the signalled handle, or
                            // WaitHandle.WaitTimeout (258) once PipeTimeout milliseconds pass.
                            int result = WaitHandle.WaitAny( waitHandles.ToArray(), this.PipeTimeout );
                            switch (result)
                            {
                                case 0:
                                    break;

                                case 1:
                                    // Waits up to one second so the process has fully exited and
                                    // its ExitCode can be read.
                                    if (hostProcess.WaitForExit(1000))
                                        this.Log.LogWarning("The pipe server exited with code {0}.", hostProcess.ExitCode);
                                    else
                                        this.Log.LogWarning("The pipe server disconnected but did not exit.");
                                    return PipeClientStatus.TemporaryError; // When we're this far, a professional build box shall retry.


                                case 258:
                                    this.Log.LogError("The pipe server '{0}' failed to start in due time.", pipeEndpoint.UniqueName);
                                    return PipeClientStatus.PermanentError;
                            }  
                        }
                    }
                    else
                    {
                        this.Log.LogMessage(MessageImportance.Low, "The pipe server is already started: event '{0}' is set.", pipeEndpoint.UniqueName);
                    }

                    
                    this.Log.LogMessage(MessageImportance.Low, "Connecting to the pipe server." );

                    // Create the client after the WaitHandle, because Pigeon locks on the first object. We want to lock on the WaitHandle.
                    PipeEndpoint pipe;

                    // A connection that fails with PipeException error code 233 is retried after
                    // 20 ms. retryCount runs 0 to 9 for retries, and at 10 the exception is
                    // rethrown, so there are at most 11 attempts. Other pipe errors reach the
                    // outer catch and become TemporaryError.
                    int retryCount = 0;
                    for ( ; ; )
                    {
                        pipe = PipeEndpoint.OpenClient(pipeEndpoint, this.PipeTimeout, -1);

                        try
                        {
                            // The handshake reads one packet from the server, sends the working
                            // directory and arguments, then reads one more packet before the
                            // message loop. The contents of both read packets are ignored.
                            pipe.ReadPacket();
                            string[] args = this.GetCommandLineArguments().ToArray();
                            this.Log.LogMessage(MessageImportance.Low, "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}", args.Length, string.Join("; ", args ), timer.ElapsedMilliseconds );
                            pipe.WritePacket(new PipeStartPacket(Environment.CurrentDirectory, args));

                            pipe.ReadPacket();
                            break;
                        }
                        catch ( PipeException pipeException )
                        {
                            if ( retryCount < 10 && pipeException.ErrorCode == 233 )
                            {
                                Thread.Sleep(20);
                            }
                            else
                            {
                                throw;
                            }
                        }

                        retryCount++;
                    } 

                    try
                    {
                        // Read messages and dispatch them.
                        bool exiting = false;
                        PipePacket packet;
                        // Reading continues until ReadPacket returns null. An End packet records
                        // the return code, but the loop still drains the stream. Packet kinds
                        // other than Message and End are ignored.
                        while ((packet = pipe.ReadPacket()) != null)
                        {
                            switch (packet.Kind)
                            {
                                case PipePacketKind.Message:
                                    this.PrintMessage((PipeMessagePacket) packet);
                                    break;

                                case PipePacketKind.End:
                                    this.ExitCode = ((PipeEndPacket) packet).ReturnCode;
                                    exiting = true;
                                    break;
                            }
                        }

                        // A stream that ends without an End packet is treated as retryable, so
                        // Execute reconnects and the server is started again if needed.
                        if (!exiting)
                        {
                            this.Log.LogWarning("Connection unexpectly closed by the server.");
                            return PipeClientStatus.TemporaryError;
                        }
                        else
                        {
                            return this.ExitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                        }
                    }
                    finally
                    {
                        // The pipe is disposed on every exit path of the message loop, including
                        // exceptions.
                        pipe.Dispose();
                    }
                }
                catch ( PipeException e )
                {
                    this.Log.LogWarning("Pipe error on the client: {0}.", e);
                    return PipeClientStatus.TemporaryError;
                }
                finally
                {
                    // Unhooking the handler keeps this process's later exit from setting the
                    // shared event during another call. Dispose frees the Process object but does
                    // not terminate the server.
                    if ( hostProcess != null )
                    {
                        hostProcess.EnableRaisingEvents = false;
                        hostProcess.Exited -= this.OnPipeProcessExited;
                        hostProcess.Dispose();
                    }

                    pipeReady.Close();
                }
            }
        }

        /// <summary>
        /// Gets the version of the current PostSharp component (which may be different than the concrete tool being executed). 
        /// </summary>
        public static string GetCurrentLibraryVersion()
        {
            // Version of this task's assembly, which ExecutePipeClient compares against the
            // server's SDK assembly.
            return GetFileVersion(typeof (PostSharp30).Assembly.Location);
        }

        /// <summary>
        /// Gets the version of a given file.
        /// </summary>
        /// <param name="path">Path of the file to inquire.</param>
        /// <returns>File version.</returns>
        public static string GetFileVersion(string path)
        {
            // Formatted as major.minor.build.private from the file version resource, so all four
            // parts take part in any comparison.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo( path );
            string toolVersion = string.Format(
                "{0}.{1}.{2}.{3}",
                fileVersionInfo.FileMajorPart,
                fileVersionInfo.FileMinorPart,
                fileVersionInfo.FileBuildPart,
                fileVersionInfo.FilePrivatePart);
            
            return toolVersion;
        }

        private void OnPipeProcessExited( object sender, EventArgs e )
        {
            // Runs on a thread-pool thread when the process exits; the event wakes the WaitAny in
            // ExecutePipeClient.
            this.pipeServerExitedEvent.Set();
        }

        

        /// <summary>
        /// Transforms a <see cref="PipeMessagePacket"/> and writes it to the MSBuild log.
        /// </summary>
        /// <param name="message"></param>
        private void PrintMessage( PipeMessagePacket message )
        {
            // Resolve the location.

            string locationFile = null;
            int locationLine = 0, locationColumn = 0;

            if ( !string.IsNullOrEmpty(message.LocationCodeElement))
            {
                object[] arguments = new object[4];
                arguments[0] = message.LocationCodeElement;
                if ( arguments[1] != null )
                {
                    locationFile = (string) arguments[ 1 ];
                    locationLine = (int) arguments[ 2 ]; 
                    locationColumn = (int) arguments[ 3 ];
                }
            }
            
            // The location falls back to the packet's own file, line and column. "POSTSHARP"
            // stands in as the file so MSBuild has an origin to print.
            if ( locationFile == null )
            {
                locationFile = string.IsNullOrEmpty( message.LocationFile ) ? "POSTSHARP" : message.LocationFile;
                locationLine = message.LocationLine;
                locationColumn = message.LocationColumn;
            }

            // Log the message.

            switch (message.Severity)
            {
                // Errors and fatal messages go to MSBuild as structured errors with subcategory
                // "postsharp", the message id as code and the help link; end line and column are
                // 0.
                case PipeMessageSeverity.Error:
                case PipeMessageSeverity.Fatal:
                    this.Log.LogError("postsharp", message.MessageId, message.HelpLink, locationFile, locationLine, locationColumn, 0, 0, message.MessageText ?? "" );
                    break;


                case PipeMessageSeverity.Warning:
                    this.Log.LogWarning("postsharp", message.MessageId, message.HelpLink, locationFile, locationLine, locationColumn, 0, 0, message.MessageText ?? "");
                    break;

                default:
                    string format;
                    if ( locationColumn != 0 )
                        format = "{0}({1},{2}): {3} {4}: {5}";
                    else if ( locationLine != 0 )
                        format = "{0}({1}): {3} {4}: {5}";
                    else if ( !string.IsNullOrEmpty(locationFile) )
                        format = "{0}: {3} {4}: {5}";
                    else
                        format = "{3} {4}: {5}";


                    // ImportantInfo is labelled "message"; other severities use their lowercase
                    // enum name, so Verbose prints as "verbose".
                    string severity = message.Severity == PipeMessageSeverity.ImportantInfo ? "message" : message.Severity.ToString().ToLowerInvariant();

                    string text = string.Format( format, message.LocationFile, locationLine, locationColumn, severity, message.MessageId, message.MessageText ?? "" );

                    // Sets the MSBuild importance for each severity. CommandLine text goes through
                    // LogCommandLine, and any severity not listed here produces no log entry.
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
                            this.Log.LogCommandLine(MessageImportance.Normal, text );
                            break;
                    }
                    break;
            }
        }


        /// <summary>
        /// A lazy iterator, so its log messages appear only as the caller enumerates. It splits on
        /// ';', trims each entry, skips blank entries and splits at the first '='. For example,
        /// "A=1; B ;C=x=y" yields (A,"1"), (B,"") and (C,"x=y"); spaces around '=' are kept in key
        /// and value.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ParseNameValuePairs(string s, string name)
        {
            if (s == null)
                yield break;

            string[] values = s.Split(';');

            foreach (string value in values)
            {
                string trimmedString = value.Trim( trimmableChars );

                if ( trimmedString.Length == 0 ) // skip empty strings
                    continue;
                
                this.Log.LogMessage(MessageImportance.Low, "Parsing {1}: {{{0}}}.", trimmedString, name);

                int split = trimmedString.IndexOf('=');
                string key, val;
                if (split < 0)
                {
                    key = trimmedString;
                    val = "";
                }
                else
                {
                    key = trimmedString.Substring(0, split);
                    val = trimmedString.Substring(split + 1);
                }

                yield return new KeyValuePair<string, string>(key, val);
            }    
        }

        

        /// <summary>
        /// Builds the unquoted argument list in a fixed order: input, /X project, flags, license,
        /// compatibility level, properties, add-ins, map files, trace categories, message options,
        /// metrics and Native config. The pipe path sends the list as an array, while
        /// GenerateCommandLineCommands quotes it into one string. Both read hostAppConfig, so
        /// MergeAppConfig must run first.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            List<string> tokens = new List<string>(16);

            // Add the required tokens.
            tokens.Add(this.Input);
            tokens.Add("/X:" + this.Project);

            // args and tokens refer to the same list, so the two required tokens stay first.
            List<string> args = tokens;

            // Check optional boolean tokens.
            if (this.NoLogo)
                args.Add("/NoLogo");
            if (this.AttachDebugger)
                args.Add("/Attach");
            if (this.DisableReflection)
                args.Add("/NoReflection");
            
            if (this.DisableSystemBindingPolicies)
                args.Add("/NoSystemBindingPolicies");

            // All whitespace is removed from the license key before it is passed as /L.
            if (!string.IsNullOrEmpty(this.License))
                args.Add(string.Format("/L:{0}", CleanLicenseString(this.License)));

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
                args.Add(string.Format("/C:{0}", this.CompatibilityLevel));
            
            // Add properties, add-ins and mapping files.
            foreach (KeyValuePair<string, string> property in this.ParseNameValuePairs(this.Properties, "property"))
            {
                // Each Properties pair becomes "/P:key=value"; an entry without '=' becomes
                // "/P:key=".
                args.Add(string.Format("/P:{0}={1}", property.Key, property.Value));
            }

            if (AddIns != null)
            {
                foreach (ITaskItem item in this.AddIns)
                {
                    // FullPath is the well-known MSBuild metadata giving the item's absolute path.
                    string addInPath = item.GetMetadata("FullPath");
                    // Add-in paths carry their own quotes inside the argument, while map file and
                    // directory paths below do not.
                    args.Add(string.Format("/A:\"{0}\"", addInPath));
                }
            }

            if (ReferenceMapFiles != null)
            {
                foreach (ITaskItem item in this.ReferenceMapFiles)
                {
                    string assemblyRefMap = item.GetMetadata("FullPath");
                    args.Add(string.Format("/MR:{0}", assemblyRefMap));
                }
            }

            if (DirectReflectionMapFiles != null)
            {
                foreach (ITaskItem item in this.DirectReflectionMapFiles)
                {
                    string assemblyRefMap = item.GetMetadata("FullPath");
                    args.Add(string.Format("/MD:{0}", assemblyRefMap));
                }
            }

            if (InverseReflectionMapDirectories != null)
            {
                foreach (ITaskItem item in this.InverseReflectionMapDirectories)
                {
                    string assemblyRefMap = item.GetMetadata("FullPath");
                    args.Add(string.Format("/MI:{0}", assemblyRefMap));
                }
            }

            // Add tracing categories.
            if (this.TraceCategories != null)
            {
                // Unlike the message lists below, this one is not checked for emptiness. An empty
                // TraceCategories, or an empty entry between semicolons, yields a bare "/T:".
                string[] enabled = this.TraceCategories.Split(new char[] {';'});
                foreach (string e in enabled)
                {
                    this.Log.LogMessage(MessageImportance.Low, "Trace category {{{0}}} shall be enabled.", e.Trim(trimmableChars));
                    args.Add(string.Format("/T:{0}", e.Trim(trimmableChars)));
                }
            }


            // Exception handling mode
            if (this.FailOnUnexpectedMessage)
                args.Add("/u");

            // Expected errors
            if ( !string.IsNullOrEmpty(this.ExpectedMessages) )
            {
                // Each entry is trimmed but not skipped when blank, so "A;;B" yields "/E:A", "/E:"
                // and "/E:B". The disabled and escalated lists below behave the same way.
                string[] expectedMessages = this.ExpectedMessages.Split(new char[] {';'});
                foreach (string expectedMessage in expectedMessages)
                {
                    this.Log.LogMessage(MessageImportance.Low, "Message {{{0}}} shall be expected.", expectedMessage.Trim(trimmableChars));
                    args.Add(string.Format("/E:{0}", expectedMessage.Trim(trimmableChars)));
                }
            }


            if (!string.IsNullOrEmpty(this.DisabledMessages))
            {
                string[] disabledMessages = this.DisabledMessages.Split(new char[] {';'});
                foreach (string disabledMessage in disabledMessages)
                {
                    args.Add(string.Format("/D:{0}", disabledMessage.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.EscalatedMessages))
            {
                string[] escalatedMessages = this.EscalatedMessages.Split(new char[] { ';' });
                foreach (string escalatedMessage in escalatedMessages)
                {
                    args.Add(string.Format("/S:{0}", escalatedMessage.Trim(trimmableChars)));
                }
            }

            // Add metrics option
            if (!string.IsNullOrEmpty(this.MetricsFile))
            {
                args.Add(string.Format("/M:{0}", MetricsFile));
            }

            // For the Native host the merged config goes on the command line as two separate
            // arguments. The pipe server instead receives it through its own launch arguments.
            if (string.Equals(this.Host, "Native", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(this.hostAppConfig) )
            {
                args.Add( string.Format("/config" ) );
                args.Add( this.hostAppConfig );
            }

            return args;
        }


        /// <summary>
        /// Builds the command line.
        /// </summary>
        /// <returns>
        /// Command line.
        /// </returns>
        protected override string GenerateCommandLineCommands()
        {
            // Joins the arguments with single spaces and wraps those that do not match
            // allowedUnquoted in double quotes.
            StringBuilder sb = new StringBuilder();
            List<string> args = this.GetCommandLineArguments();

            for (int i = 0; i < args.Count; i++)
            {
                if (i > 0)
                    sb.Append(' ');

                bool needsQuotation = !allowedUnquoted.IsMatch(args[i]);

                if (needsQuotation)
                    sb.Append('"');

                sb.Append(args[i]);

                // A space is inserted before the closing quote of a quoted argument ending in a
                // backslash, so "C:\a b\" becomes "C:\a b\ " and the backslash cannot escape the
                // quote.
                if (needsQuotation && args[i].EndsWith( @"\" ))
                    sb.Append(' ');

                if (needsQuotation)
                    sb.Append('"');
            }
                                    

            return sb.ToString();
        }


        /// <summary>
        /// When overridden in a derived class, gets the name of the executable file to run.
        /// </summary>
        protected override string ToolName
        {
            get
            {
                string prefix, suffix;

                // The name is built from the host and the TargetPlatform text as given. For
                // example, pipeserver with "4.0-x86" gives "postsharp.srv.4.0-x86.exe", and
                // managed gives "postsharp.4.0-x86-cil.exe".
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
                        // Any host other than the three known values throws here, whenever the
                        // tool path is built.
                        throw new Exception("Invalid value for property Host.");


                }

                return prefix + this.TargetPlatform + suffix + ".exe";
            }

        }

        /// <summary>
        /// Cleans a license string by eliminating all white-space characters.
        /// </summary>
        /// <param name="s">License string.</param>
        /// <returns>Cleaned license string.</returns>
        private static string CleanLicenseString(string s)
        {
            // Removes every whitespace character, including those inside the key, so "AB CD\nEF"
            // becomes "ABCDEF".
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Execute retries only TemporaryError; PermanentError and Success both end the attempt
        /// loop.
        /// </summary>
        private enum PipeClientStatus
        {
            Success,
            PermanentError,
            TemporaryError
        }
    }
}
