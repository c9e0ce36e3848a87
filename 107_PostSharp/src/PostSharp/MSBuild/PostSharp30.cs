using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Pipe;
using PostSharp.Sdk.User;

namespace PostSharp.MSBuild
{
    using Debugger = System.Diagnostics.Debugger;
    using Directory = System.IO.Directory;
    using File = System.IO.File;
    using Path = System.IO.Path;

    /// <summary>
    /// Contains the MSBUILD task for PostSharp 3.0.
    /// </summary>
    /// <remarks>
    /// <para>Unless you use a customized targets file for your project, all properties are expected to have values.
    /// If you use a default MSBUILD targets file provided, all properties has default values specified by this assembly.</para>
    /// <para>However, in special cases when you invoke this task directly from your on targets file (or a simple
    /// MSBUILD script) all properties are <b>optional</b> unless they are decorate with <b>Required</b> attribute.</para>
    /// </remarks>
    public sealed class PostSharp30 : ToolTask
    {
        internal const string Build = "Release";
        readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent(false);
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string hostAppConfig;

        static PostSharp30()
        {
            isProcessUnattended = ProcessUtilities.DetectUnattendedProcess(out isProcessUnattendedLog);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PostSharp30"/> task.
        /// </summary>
        public PostSharp30()
        {
            this.PipeTimeout = -1;
        }

        /// <summary>
        /// Overrides <see cref="ToolTask.HandleTaskExecutionErrors"/> so that the build ignore errors if \"IgnoreError\" property is <c>true</c>.
        /// </summary>
        /// <returns></returns>
        protected override bool HandleTaskExecutionErrors()
        {
            return this.IgnoreError || base.HandleTaskExecutionErrors();
        }

        /// <summary>
        /// Gets or sets a value indicating whether build shall not fail when the <see cref="ToolTask"/> fails.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Gets or sets the exit code.
        /// </summary>
        [Output]
        public int ExitCode { get; set; }

        /// <summary>
        /// Gets or sets a semicolon-separated list of message IDs that PostSharp shall expect during execution
        /// and treat as warnings.
        /// </summary>
        /// <remarks>Identical to the <b>/E</b> command-line option.</remarks>
        public string ExpectedMessages { get; set; }

        /// <summary>
        /// Gets or sets a semicolon-separated list of message IDs that shall be disabled. Disabled messages
        /// are silently omitted.
        /// </summary>
        /// <remarks>Identical to the <b>/D</b> command-line.</remarks>
        public string DisabledMessages { get; set; }

        /// <summary>
        /// Gets or sets a semicolon-separated list of message IDs that shall always be treated as errors.
        /// </summary>
        /// <remarks>Identical to the <b>/S</b> command-line option.</remarks>
        public string EscalatedMessages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PostSharp shall fail when encountering unexpected log messages.
        /// Use the <see cref="ExpectedMessages"/> to specify messages to expect.
        /// </summary>
        /// <remarks>Identical to the <b>/U</b> command-line option.</remarks>
        public bool FailOnUnexpectedMessage { get; set; }

        /// <summary>
        /// Gets or sets the input assembly file path.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <b>Required.</b> Identical to the <b>Input</b> command-line argument.</para>
        /// </remarks>
        [Required] 
        public string Input { get; set; }

        /// <summary>
        /// Gets or sets the input reference directory.
        /// </summary>
        /// <remarks>
        /// Identical to the <b>Reference-Directory</b> property.
        /// </remarks>
        public string InputReferenceDirectory { get; set; }

        /// <summary>
        /// Gets or sets the PostSharp project configuration files.
        /// </summary>
        /// <remarks>
        /// Identical to the <b>Project</b> property. For compatibility with PostSharp 1.0, shall not be used anymore.
        /// </remarks>
        [Obsolete]
        public string Project
        {
            get { if (this.Projects.Length > 1) throw new NotSupportedException(); return this.Projects.Length == 0 ? null : this.Projects[0].ItemSpec; }
            set { if (this.Projects == null) this.Projects = new ITaskItem[1]; if (this.Projects.Length > 1) throw new NotSupportedException(); this.Projects[0] = new TaskItem(value); }
        }

        /// <summary>
        /// Gets or sets the collection of PostSharp project configuration file items.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Corresponds to the <b>/X</b> PostSharp command-line argument.</para>
        /// </remarks>
        public ITaskItem[] Projects { get; set; }

        /// <summary>
        /// Gets or sets PostSharp property assignments as name-value pairs, separated by semicolons.
        /// </summary>
        /// <remarks>
        /// <para>Identical to the PostSharp <b>/P</b> command-line option.</para>
        /// </remarks>
        public string Properties { get; set; }

        /// <summary>
        /// Gets or sets the optional list of activities to trace.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Corresponds to the <b>/T</b> PostSharp command-line option.</para>
        /// </remarks>
        public string TraceCategories { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PostSharp shall suppress its logo.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Corresponds to the <b>/NoLogo</b> PostSharp command-line option.</para>
        /// </remarks>
        public bool NoLogo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the PostSharp process shall launch its debugger.
        /// </summary>
        /// <remarks>
        /// <para>Corresponds to the <b>/Attach</b> PostSharp command-line option.</para></remarks>
        public bool AttachDebugger { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the current process (MSBuild task) shall launch its
        /// debugger.
        /// </summary>
        public bool ClientAttachDebugger { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PostSharp reflection shall be disabled.
        /// </summary>
        /// <remarks>
        /// <para>Corresponds to the <b>/NoReflection</b> PostSharp command-line argument.</para>
        /// </remarks>
        public bool DisableReflection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the processing of System Binding Policies
        /// by PostSharp shall be disabled.
        /// </summary>
        /// <remarks>
        /// <para>Corresponds to the <b>/NoSystemBindingPolicies</b> PostSharp command-line argument.</para>
        /// </remarks>
        public bool DisableSystemBindingPolicies { get; set; }

        /// <summary>
        /// Gets or sets the host running the PostSharp executable.
        /// </summary>
        /// <remarks>
        /// <para><b>Managed</b> is the slowest but most robust method and induces numerous garbage collection; ;
        /// <b>Native</b> is quicker but not so robust. <b>PipesServer</b> gives the minimum processing time, but most costly to use
        /// and should be only used after successfull tests using Native.</para>
        /// </remarks>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the number of milliseconds to wait for the server to respond.
        /// </summary>
        public int PipeTimeout { get; set; }

        /// <summary>
        /// Gets or sets the license string (obsolete argument, kept for backward compatibility).
        /// </summary>
        /// <remarks>
        /// <para>
        /// Corresponds to the <b>/L</b> PostSharp command-line option.</para>
        /// </remarks>
        public string License { get; set; }

        /// <summary>
        /// Gets or sets the additional add-in items.
        /// </summary>
        public ITaskItem[] AddIns { get; set; }

        public string MSBuildProjectFile { get; set; }
        
        /// <remarks>
        /// <para>Can be set to <b>4.0-x86</b> or <b>4.0-x64</b>.</para>
        /// </remarks>
        [Required]
        public string TargetPlatform { get; set; }

        /// <summary>
        /// Gets or sets the PostSharp compatibility level.
        /// </summary>
        public string CompatibilityLevel { get; set; }

        /// <summary>
        /// Gets or sets the metrics file.
        /// </summary>
        /// <remarks>Identical to the <b>/M</b> command-line argument.</remarks>
        public string MetricsFile { get; set; }

        /// <summary>
        /// Gets or sets the collection of configuration files whose policy bindings must
        /// be integrated in the assembly-local configuration file.
        /// </summary>
        public ITaskItem[] HostConfigurationFiles { get; set; }

        /// <summary>
        /// Generates a full path to the <see cref="ToolTask"/>.
        /// </summary>
        /// <returns>
        /// <para>Musty return the full path to the <see cref="ToolTask"/> to be executed by the
        /// current task. This method willl throw an exception is the <see cref="ToolTask"/> is
        /// not found or is unaccessible.</para>
        /// </returns>
        protected override string GenerateFullPathToTool()
        {
            string directory = Path.GetFullPath(this.ToolDirectory ?? Path.GetDirectoryName(typeof(PostSharp30).Assembly.Location));

            // On 64-bit system in WOW64, the default ApplicationData directory for a 32-bit process can be Program Files (x86)
            // while the ToolDirectory property has been specified in the contect of 64-bit process, hence refering to Program Files.
            // In such case, we make the ToolDirectory again.
            if (IsWow64())
            {
                string programFiles64 = Environment.GetEnvironmentVariable("ProgramW6432");
                string programFiles32 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

                Log.LogMessage(MessageImportance.Low, "Detected WOW64. Environment variables: ProgramW6432='{0}', ProgramFiles(x86)='{1}'.",
                    programFiles64, programFiles32);

                if (!string.IsNullOrEmpty(programFiles64) && !string.IsNullOrEmpty(programFiles32))
                {
                    programFiles64 = programFiles64.TrimEnd('\\') + '\\';
                    programFiles32 = programFiles32.TrimEnd('\\') + '\\';


                    if (directory.StartsWith(programFiles64, StringComparison.OrdinalIgnoreCase))
                    {
                        directory = Path.Combine(programFiles32, directory.Substring(programFiles64.Length));
                        Log.LogMessage(MessageImportance.Low, "ToolDirectory rewrote to '{0}' because of WOW64.", directory);
                    }
                }
            }
            
            string path = Path.Combine(directory, ToolName);

            return path;
        }

        private static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }

        private static bool IsWow64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86"
                && Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "AMD64"; 
        }

        private static string FormatHex(byte[] hash)
        {
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < 8; i++)
            {
                byte b = hash[i];
                sb.AppendFormat("{0:x2}", (int)b);
            }
            return sb.ToString();
        }

        private bool MergeAppConfig(string sourceFile)
        {
            // Process the case where there's nothing to do.
            if (HostConfigurationFiles == null || HostConfigurationFiles.Length == 0)
            {
                hostAppConfig = sourceFile;
                return true;
            }

            // Get the location of the touch zone
            string cacheZone = Path.Combine(Path.GetTempPath(), "PostSharp");

            Log.LogMessage("Merging assembly binding policy files.");
            
            StringBuilder keyBuilder = new StringBuilder( Path.GetFullPath(sourceFile).ToLowerInvariant() );
            DateTime maxDate = File.GetLastWriteTimeUtc(sourceFile);

            foreach (ITaskItem hostConfigurationFile in HostConfigurationFiles)
            {
                keyBuilder.Append(';');
                keyBuilder.Append(Path.GetFullPath(hostConfigurationFile.ItemSpec).ToLowerInvariant());

                if (!File.Exists(hostConfigurationFile.ItemSpec))
                {
                    Log.LogError("File {0} does not exist.", hostConfigurationFile.ItemSpec);
                    return false;
                }

                DateTime fileDate = File.GetLastWriteTimeUtc(hostConfigurationFile.ItemSpec);
                Log.LogMessage(MessageImportance.Low, "File '{0}' has been modified on {1}.", hostConfigurationFile.ItemSpec, fileDate);

                if (fileDate > maxDate)
                    maxDate = fileDate;
            }

            
            if (!Directory.Exists(cacheZone))
                Directory.CreateDirectory(cacheZone);
           
            // Compute a file name by hashing the file names.
            string touchPath;
            using (MD5 md5 = MD5.Create())
            {
                touchPath = Path.Combine(cacheZone, FormatHex(md5.ComputeHash(Encoding.UTF8.GetBytes(keyBuilder.ToString()))) + ".touch");
            }

            // If the touch file already exists, we check if it is not too old. If it exists and fresh, we don't need
            // to merge anything anymore.
            if (File.Exists(touchPath))
            {
                Log.LogMessage(MessageImportance.Low, "Found merge touch file '{0}'.", touchPath);

                DateTime touchFileDate = File.GetLastWriteTimeUtc(touchPath);
                Log.LogMessage(MessageImportance.Low, "Touch file has been modified on {0}.", touchFileDate);

                if (touchFileDate >= maxDate)
                {
                    Log.LogMessage(MessageImportance.Low, "Merge touch file '{0}' is fresh.", touchPath);
                    hostAppConfig = File.ReadAllText(touchPath);

                    if (File.Exists(hostAppConfig))
                    {
                        Log.LogMessage(MessageImportance.Low, "Policy binding merging skipped because '{0}' is up to date.", hostAppConfig);
                        return true;
                    }
                    
                    Log.LogMessage(MessageImportance.Low, "Merge file '{0}' does not exist.", hostAppConfig);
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

            XmlNameTable nameTable = new NameTable();
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nameTable);
            namespaceManager.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");
            
            // Load the source file.

            
            XmlDocument outputDocument = new XmlDocument(nameTable);
            outputDocument.Load(sourceFile);



            

            // Find the assemblyBinding element.
            XmlElement outputAssemblyBindingElement
                = (XmlElement)outputDocument.SelectSingleNode( "/configuration/runtime/a:assemblyBinding", namespaceManager );
            if (outputAssemblyBindingElement == null)
            {
                Log.LogError("File '{0}' does not contain a node /configuration/runtime/assemblyBinding.", sourceFile);
                return false;
            }

            // For each configuration file to add, obtained dependentAssembly elements and add them.
            foreach (ITaskItem item in HostConfigurationFiles)
            {
                XmlDocument inputDocument = new XmlDocument( nameTable );
                inputDocument.Load(item.ItemSpec);

                int countImport = 0;
                foreach (XmlElement dependentAssemblyElement in inputDocument.SelectNodes(
                    "/configuration/runtime/a:assemblyBinding/a:dependentAssembly", namespaceManager))
                {
                    outputAssemblyBindingElement.AppendChild( outputDocument.ImportNode( dependentAssemblyElement, true ) );
                    countImport ++;
                }

                Log.LogMessage(MessageImportance.Low, "Merged {0} dependentAssembly element(s) from {1}.", countImport, item.ItemSpec);
            }

          
            // Compute a unique file name by hashing the content.
            MemoryStream outputStream = new MemoryStream();
            outputDocument.Save(outputStream);
            outputStream.Seek(0, SeekOrigin.Begin);
            using (MD5 md5 = MD5.Create())
            {
                hostAppConfig = Path.Combine(
                    cacheZone,
                    FormatHex(md5.ComputeHash(outputStream)) + Path.GetExtension(sourceFile));
            }

            Log.LogMessage(MessageImportance.Low, "Saving merge touch file '{0}'.", touchPath);
            File.WriteAllText(touchPath, hostAppConfig);

            Log.LogMessage(MessageImportance.Low, "Saving merge file '{0}'.", hostAppConfig);
            outputDocument.Save(hostAppConfig);
            
            return true;
        }

        /// <summary>
        /// Runs the task.
        /// </summary>
        /// <returns>Returns <c>true</c> if the task was successful, <c>false</c> otherwise.</returns>
        public override bool Execute()
        {
            // Launch the client debugger.
            if (ClientAttachDebugger)
                Debugger.Launch();

            switch (this.TargetPlatform.ToLowerInvariant())
            {
                case "4.0-x86":
                    break;

                case "4.0-x64":
                    if (IsWow64() || IsAmd64())
                        break;
                    Log.LogError("Cannot build x64 projects on a 32-bit operating system.");
                    return false;

                default:
                    Log.LogError("Invalid value for task property TargetPlatform. Valid values are: '2.0-x86', '2.0-x64', '4.0-x86', '4.0-x64'.");
                    return false;

            }

            if (string.IsNullOrEmpty(this.Host))
                this.Host = "pipeserver";

            // Parse the properties string.
            foreach (KeyValuePair<string, string> property in this.ParseNameValuePairs(this.Properties, "property"))
                this.properties.Add(property.Key, property.Value);

            // Locate the current assembly.
            string fullPath = this.GenerateFullPathToTool();

            // Merge the policy binding config files

            if (!this.MergeAppConfig(fullPath+".config"))
            {
                return false;
            }

            Log.LogMessage(MessageImportance.Low, isProcessUnattendedLog);

 

            switch (this.Host.ToLowerInvariant())
            {
                case "managed":
                case "native":
                    break;

                case "pipeserver":
                    if (!isProcessUnattended)
                        break;
                    Log.LogMessage(MessageImportance.Low, "PostSharp pipe server disabled because the build is unattended.");
                    Host = "Native";
                    break;

                default:
                    Log.LogError("Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'.");
                    break;
            }

            bool result = false;

            // Execute locally.
            if (this.Host.Equals("pipeserver", StringComparison.OrdinalIgnoreCase))
            {
                int retry = 0;
                
                while (true)
                {
                    PipeClientStatus status = this.ExecutePipeClient();
                    
                    if (status == PipeClientStatus.TemporaryError)
                    {
                        if (retry < 2)
                        {
                            this.Log.LogWarning( "Retrying to execute the pipe server." );
                        }
                        else
                        {
                            this.Log.LogError("Error connecting to the pipe server. See previous warnings for details.");
                            break;
                        }
                    }
                    else
                    {
                        result = status == PipeClientStatus.Success;
                        break;
                    }
                    
                    retry++;
                }
            }
            else
            {
                result = base.Execute();
                this.ExitCode = base.ExitCode;
            }

            return this.IgnoreError || result;
        }

        private PipeClientStatus ExecutePipeClient()
        {
            // Get the string PostSharp version.
            string expectedWorkingLibraryVersion = GetCurrentLibraryVersion();

            // Get the file version.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(typeof(PostSharp30).Assembly.Location);

            // Generate the pipe name.
            PipeEndpointName pipeName = PipeEndpointName.Create( 
                this.TargetPlatform,
                Build,
                string.Format(
                    "{0}.{1}.{2}",
                    versionInfo.FileMajorPart,
                    versionInfo.FileMinorPart,
                    versionInfo.FileBuildPart ),
                    this.hostAppConfig);

            this.Log.LogMessage(MessageImportance.Low, "Connecting to PostSharp pipe server '{0}'", pipeName.UniqueName);

            // Get the wait handle that will be signaled when the pipe server is available.
            EventWaitHandle pipeAvailable = PipeEndpoint.GetPipeAvailableWaitHandle(pipeName); 

            Process pipeServerProcess = null;

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                // If the event is not set, the server is down and we need to start it.
                if (!pipeAvailable.WaitOne(0))
                {
                    this.Log.LogMessage(MessageImportance.Low,
                                        "The pipe server is not started: event '{0}' is not set.",
                                        pipeName.UniqueName);

                    // We need a second mutex to prevent another client to start the server
                    // between the event unsetting but the process launch.

                    string mutexName = pipeName.UniqueName + "-starting";

                    bool isNewMutex;

                    using (new Mutex(true, mutexName, out isNewMutex))
                    {
                        List<WaitHandle> waitHandles = new List<WaitHandle>(2);
                        waitHandles.Add( pipeAvailable);

                        if (isNewMutex)
                        {
                            // Get the version of the server assembly.
                            string toolAssemblyPath = this.GenerateFullPathToTool();
                            string sdkAssemblyPath = Path.Combine(Path.GetDirectoryName(toolAssemblyPath), "PostSharp.Sdk.dll");

                            if ( !File.Exists(toolAssemblyPath) || !File.Exists(sdkAssemblyPath))
                            {
                                this.Log.LogError( "File not found: {0}; {1}.", toolAssemblyPath, sdkAssemblyPath );
                                return PipeClientStatus.PermanentError;
                            }

                      

                            string workingLibraryVersion = GetFileVersion(sdkAssemblyPath);

                            if (workingLibraryVersion != expectedWorkingLibraryVersion)
                            {
                                this.Log.LogError("Version of file \"{0}\" is {1}, but version {2} was expected.", sdkAssemblyPath, workingLibraryVersion, expectedWorkingLibraryVersion);
                                return PipeClientStatus.PermanentError;
                            }

                            this.Log.LogMessage(MessageImportance.Low, "Starting the pipe server: {0}.", toolAssemblyPath);


                            ProcessStartInfo startInfo = new ProcessStartInfo();
                            startInfo.FileName = toolAssemblyPath;
                            startInfo.Arguments =
                                string.Format("/tp \"{0}\" /config \"{1}\"", pipeName.UniqueName, hostAppConfig);
                            startInfo.UseShellExecute = true;

                            this.Log.LogMessage(MessageImportance.Normal, "Starting the pipe server: \"{0} {1}\". The current process ID is {2}.", startInfo.FileName, startInfo.Arguments, Process.GetCurrentProcess().Id);
                            try
                            {
                                pipeServerProcess = Process.Start(startInfo);
                                pipeServerProcess.EnableRaisingEvents = true;
                                pipeServerProcess.Exited += this.OnPipeProcessExited;
                            }
                            catch ( Exception e )
                            {
                                Log.LogErrorFromException(e);
                                return PipeClientStatus.PermanentError;
                            }

                            waitHandles.Add(this.pipeServerExitedEvent);
                        }
                        else
                        {
                            this.Log.LogMessage(
                                "The pipe server will be started by another client: mutex '{0}' was acquired by another thread or process.",
                                mutexName);
                        }

                        this.Log.LogMessage(MessageImportance.Low, "Waiting for the pipe server.");
                        int waitResult = WaitHandle.WaitAny( waitHandles.ToArray(), 60000 );

                        switch (waitResult)
                        {
                            // Wait succeeded.
                            case 0:
                                break;

                                // Server shut down.
                            case 1:
                                if (pipeServerProcess.WaitForExit(1000))
                                    this.Log.LogWarning("The pipe server exited with code {0}.", pipeServerProcess.ExitCode);
                                else
                                    this.Log.LogWarning("The pipe server disconnected but did not exit.");
                                return PipeClientStatus.TemporaryError;

                                // Timeout.
                            case 258:
                                this.Log.LogWarning("The pipe server '{0}' failed to start in due time.", pipeName.UniqueName);
                                return PipeClientStatus.TemporaryError;
                        }
                    }
                }
                else
                {
                    this.Log.LogMessage(MessageImportance.Low,
                                        "The pipe server is already started: event '{0}' is set.",
                                        pipeName.UniqueName);
                }

                this.Log.LogMessage(MessageImportance.Low, "Connecting to the pipe server.");

                PipeEndpoint pipe;
                int reconnectCount = 0;
                while (true)
                {
                    pipe = PipeEndpoint.OpenClient(pipeName, this.PipeTimeout, -1);
                    try
                    {
                        // Expect a hello packet.
                        pipe.ReadPacket();

                        // Send a start packet.
                        string[] arguments = this.GetCommandLineArguments().ToArray();
                        this.Log.LogMessage(MessageImportance.Low, "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}", arguments.Length, string.Join( "; ", arguments ), stopwatch.ElapsedMilliseconds );
                        pipe.WritePacket(new PipeStartPacket(Environment.CurrentDirectory, arguments));

                        // Expect a start packet.
                        pipe.ReadPacket();

                        break;
                    }
                    catch (PipeException e)
                    {
                        if (reconnectCount < 10 && e.ErrorCode == 233)
                        {
                            // The pipe is closed by the pipe server (we have been put to sleep)
                            Thread.Sleep(20);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    reconnectCount++;
                }

                try
                {
                    // Read the packets sent by the server.
                    bool isExitPacketReceived = false;
                    PipePacket packet;
                    while ((packet = pipe.ReadPacket()) != null)
                    {
                        switch (packet.Kind)
                        {
                            case PipePacketKind.Message:
                                this.PrintMessage((PipeMessagePacket) packet);
                                break;

                            case PipePacketKind.End:
                                this.ExitCode = ((PipeEndPacket) packet).ReturnCode;
                                isExitPacketReceived = true;
                                break;
                        }
                    }

                    if (!isExitPacketReceived)
                    {
                        this.Log.LogWarning("Connection unexpectly closed by the server.");
                        return PipeClientStatus.TemporaryError;
                    }

                    return this.ExitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
                finally
                {
                    pipe.Dispose();
                }
            }
            catch (PipeException e)
            {
                this.Log.LogWarning("Pipe error on the client: {0}.", e);
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                if (pipeServerProcess != null)
                {
                    pipeServerProcess.EnableRaisingEvents = false;
                    pipeServerProcess.Exited -= this.OnPipeProcessExited;
                    pipeServerProcess.Dispose();
                }

                pipeAvailable.Close();
            }
        }

        /// <summary>
        /// Gets the string version of the current library.
        /// </summary>
        /// <returns>A string containing four integers separated by dots.</returns>
        public static string GetCurrentLibraryVersion()
        {
            return GetFileVersion(typeof (PostSharp30).Assembly.Location);
        }

        /// <summary>
        /// Gets the string version of a given file.
        /// </summary>
        /// <param name="path">File system path of the file that version is queried.</param>
        /// <returns>A string containing four integers separated by dots.</returns>
        public static string GetFileVersion(string path)
        {
            // Get the file version.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo( path );

            string stringVersion = string.Format("{0}.{1}.{2}.{3}",
                                                 versionInfo.FileMajorPart,
                                                 versionInfo.FileMinorPart,
                                                 versionInfo.FileBuildPart,
                                                 versionInfo.FilePrivatePart);
            return stringVersion;
        }

        private void OnPipeProcessExited(object sender, EventArgs e)
        {
            this.pipeServerExitedEvent.Set();
        }

        private void PrintMessage(PipeMessagePacket message)
        {
            string filePath;
            this.properties.TryGetValue("MSBuildProjectFullPath", out filePath);

            string locationFile = !string.IsNullOrEmpty(message.LocationFile) ? message.LocationFile : (filePath ?? "POSTSHARP");
            int startLine = message.LocationStartLine;
            int startColumn = message.LocationStartColumn;
            int endLine = message.LocationEndLine;
            int endColumn = message.LocationEndColumn;

            switch (message.Severity)
            {
                case PipeMessageSeverity.Error:
                case PipeMessageSeverity.Fatal:
                    this.Log.LogError(
                        "postsharp",
                        message.MessageId,
                        message.HelpLink,
                        locationFile,
                        startLine,
                        startColumn,
                        endLine,
                        endColumn,
                        message.MessageText ?? "");
                    break;

                case PipeMessageSeverity.Warning:
                    this.Log.LogWarning(
                        "postsharp",
                        message.MessageId,
                        message.HelpLink,
                        locationFile,
                        startLine,
                        startColumn,
                        endLine,
                        endColumn,
                        message.MessageText ?? "");
                    break;

                default:
                    string format;

                    if (endColumn != 0)
                        format = "{0}({1},{2}-{3},{4}): {5} {6}: {7}";
                    else if (endLine != 0 && startColumn == 0)
                        format = "{0}({1}-{3}): {5} {6}: {7}";
                    else if (startColumn != 0)
                        format = "{0}({1},{2}): {5} {6}: {7}";
                    else if (startLine != 0)
                        format = "{0}({1}): {5} {6}: {7}";
                    else if (!string.IsNullOrEmpty(locationFile))
                        format = "{0}: {5} {6}: {7}";
                    else
                        format = "{5} {6}: {7}";

                    string severity = message.Severity == PipeMessageSeverity.ImportantInfo
                                          ? "message"
                                          : message.Severity.ToString().ToLowerInvariant();
                    string actualMessage = string.Format(
                        format,
                        message.LocationFile,
                        startLine,
                        startColumn,
                        endLine,
                        endColumn,
                        severity,
                        message.MessageId,
                        message.MessageText ?? "");

                    switch (message.Severity)
                    {
                        case PipeMessageSeverity.ImportantInfo:
                            this.Log.LogMessage(MessageImportance.High, actualMessage);
                            break;

                        case PipeMessageSeverity.Info:
                            this.Log.LogMessage(MessageImportance.Normal, actualMessage);
                            break;

                        case PipeMessageSeverity.Debug:
                        case PipeMessageSeverity.Verbose:
                            this.Log.LogMessage(MessageImportance.Low, actualMessage);
                            break;

                        case PipeMessageSeverity.CommandLine:
                            this.Log.LogCommandLine(MessageImportance.Normal, actualMessage);
                            break;
                    }
                    break;
            }
        }


        private IEnumerable<KeyValuePair<string, string>> ParseNameValuePairs(string s, string name)
        {
            if (s != null)
            {
                foreach (string item in s.Split(';'))
                {
                    string trimmedItem = item.Trim(trimmableChars);
                    if (trimmedItem.Length == 0)
                        continue;

                    this.Log.LogMessage(MessageImportance.Low, "Parsing {1}: {{{0}}}.", trimmedItem, name);

                    int indexOfEqualSign = trimmedItem.IndexOf('=');
                    string key, value;
                    if (indexOfEqualSign < 0)
                    {
                        key = trimmedItem;
                        value = "";
                    }
                    else
                    {
                        key = trimmedItem.Substring(0, indexOfEqualSign);
                        value = trimmedItem.Substring(indexOfEqualSign + 1);
                    }

                    yield return new KeyValuePair<string, string>(key, value);
                }
            }
        }

        private List<string> GetProjects()
        {
            List<string> projects = new List<string>();

            // Look for postsharp.config in upper directories.
            if ( this.MSBuildProjectFile != null )
            {
                for (string directory = Path.GetDirectoryName( Path.GetFullPath( this.MSBuildProjectFile ) ); directory != null; directory = Path.GetDirectoryName(directory))
                {
                    string filePath = Path.Combine(directory, "postsharp.config");
                    if (File.Exists(filePath))
                        projects.Insert(0, filePath);
                }
            }


            // Add project files specified by users in the Input msbuild file.
            if (this.Projects != null)
            {
                foreach (ITaskItem taskItem in this.Projects)
                    projects.Add(taskItem.ItemSpec);
            }

            return projects;
        }

        private List<string> GetCommandLineArguments()
        {
            List<string> arguments = new List<string>(16);

            arguments.Add(this.Input);


            foreach (string project in this.GetProjects())
            {
                this.Log.LogMessage(MessageImportance.Low, "Using PostSharp configuration file: \"{0}\".", project);
                arguments.Add(string.Format("/X:{0}", project));
            }

            // Append other arguments.
            if (this.NoLogo)
                arguments.Add("/NoLogo");

            if (this.AttachDebugger)
                arguments.Add("/Attach");

            if (this.DisableReflection)
                arguments.Add("/NoReflection");

            if (this.DisableSystemBindingPolicies)
                arguments.Add("/NoSystemBindingPolicies");

            


            if (!string.IsNullOrEmpty(this.License))
                arguments.Add(string.Format("/L:{0}", CleanLicenseString(this.License)));

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
                arguments.Add(string.Format("/C:{0}", this.CompatibilityLevel));


            foreach (KeyValuePair<string, string> property in properties)
                arguments.Add(string.Format("/P:{0}={1}", property.Key, property.Value));


            if (this.AddIns != null)
            {
                foreach (ITaskItem addIn in this.AddIns)
                {
                    string path = addIn.GetMetadata("FullPath");

                    arguments.Add(string.Format("/A:\"{0}\"", path));
                }
            }

            if (this.TraceCategories != null)
            {
                foreach (
                    string category in this.TraceCategories.Split(';'))
                {
                    this.Log.LogMessage(MessageImportance.Low, "Trace category {{{0}}} shall be enabled.",
                                        category.Trim(trimmableChars));
                    arguments.Add(string.Format("/T:{0}", category.Trim(trimmableChars)));
                }
            }

            if (this.FailOnUnexpectedMessage)
                arguments.Add("/u");

            if (!string.IsNullOrEmpty(this.ExpectedMessages))
            {
                foreach (string message in this.ExpectedMessages.Split(';'))
                {
                    this.Log.LogMessage(MessageImportance.Low, "Message {{{0}}} shall be expected.", message.Trim(trimmableChars));
                    arguments.Add(string.Format("/E:{0}", message.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.DisabledMessages))
            {
                foreach (string message in this.DisabledMessages.Split(';'))
                    arguments.Add(string.Format("/D:{0}", message.Trim(trimmableChars)));
            }

            if (!string.IsNullOrEmpty(this.EscalatedMessages))
            {
                foreach (string message in this.EscalatedMessages.Split(';'))
                    arguments.Add(string.Format("/S:{0}", message.Trim(trimmableChars)));
            }

            if (!string.IsNullOrEmpty(this.MetricsFile))
            {
               arguments.Add(string.Format("/M:{0}", this.MetricsFile));
            }


            if ( string.Equals(this.Host, "Native", StringComparison.OrdinalIgnoreCase )
                && !string.IsNullOrEmpty(this.hostAppConfig))
            {
                arguments.Add(string.Format("/config"));
                arguments.Add( this.hostAppConfig);
            }
           


            return arguments;
        }

        private static readonly char[] trimmableChars = new[] {' ', '\t', '\f', '\n', '\r'};
        private static readonly Regex allowedUnquoted = new Regex("^[a-z\\\\/:0-9\\._+\\-=]*$", RegexOptions.IgnoreCase);

        protected override string GenerateCommandLineCommands()
        {
            StringBuilder commands = new StringBuilder();
            List<string> arguments = this.GetCommandLineArguments();

            for (int i = 0; i < arguments.Count; ++i)
            {
                if (i > 0)
                {
                    commands.Append(' ');
                }

                bool isQuoted = !allowedUnquoted.IsMatch(arguments[i]);
                if (isQuoted)
                    commands.Append('"');
                commands.Append(arguments[i]);
                if (isQuoted && arguments[i].EndsWith("\\"))
                    commands.Append(' ');
                if (isQuoted)
                    commands.Append('"');
            }

            return commands.ToString();
        }

        /// <summary>
        /// Gets or sets the optional ToolDirectory property; when specified, PostSharp binaries
        /// are searched for in this directory.
        /// </summary>
        /// <remarks>
        /// By default, the directory containing both this MSBUILD task assembly and the
        /// PostSharp executable is used.
        /// </remarks>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Gets the <c>Tool</c> property, overriden to return the file name of the PostSharp compiler.
        /// </summary>
        protected override string ToolName
        {
            get
            {
                string runtime;
                string suffix;

                switch (this.Host.ToLowerInvariant())
                {
                    case "managed":
                        runtime = "postsharp.";
                        suffix = "-cil";
                        break;

                    case "native":
                        runtime = "postsharp.";
                        suffix = "";
                        break;

                    case "pipeserver":
                        runtime = "postsharp.srv.";
                        suffix = "";
                        break;

                    default:
                        throw new Exception("Invalid value for property Host.");
                }

                return runtime + this.TargetPlatform + suffix + ".exe";
            }
        }

        private static string CleanLicenseString(string s)
        {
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

        private static readonly bool isProcessUnattended;
        private static readonly string isProcessUnattendedLog;

        internal static bool IsUnattended()
        {
            return isProcessUnattended;
        }


        enum PipeClientStatus
        {
            Success,
            PermanentError,
            TemporaryError,
        }
    }
}
