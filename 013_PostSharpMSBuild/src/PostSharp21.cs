/*
 * Implements an MSBuild task that runs an external post-compilation tool on a built assembly,
 * either by launching the tool executable through ToolTask or by sending the request to a
 * long-lived pipe server process. Execute validates TargetPlatform and Host, then takes one of two
 * paths. For the pipe server it calls ExecutePipeClient up to three times. Otherwise base.Execute
 * calls back into GenerateFullPathToTool, ToolName and GenerateCommandLineCommands. Both paths
 * build the same argument list in GetCommandLineArguments from the task properties, and messages
 * streamed back by the server are turned into MSBuild errors, warnings and messages by
 * PrintMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Pipe;
using Process = System.Diagnostics.Process;
using System.Linq;


namespace PostSharp.MSBuild
{


    /// <summary>
    /// MSBuild task that runs PostSharp. Build = Diag.
    /// </summary>
    public sealed class PostSharp21 : ToolTask
    {
        /// <summary>
        /// Combined with TargetPlatform and the tool version to name the pipe, its availability
        /// wait handle and the start mutex, so a client only meets a server started for the same
        /// platform, build flavor and version.
        /// </summary>
        internal const string Build = "Diag";

        /// <summary>
        /// Outcome of one pipe attempt: Execute retries only on TemporaryError, while Success and
        /// PermanentError end the loop and decide the result.
        /// </summary>
        enum PipeClientStatus
        {
            Success,
            PermanentError,
            TemporaryError
        }

        /// <summary>
        /// True when the task runs on the Mono runtime, which changes how the tool path and command
        /// line are produced; it stays false if the type probe throws.
        /// </summary>
        private static readonly bool isMono;

        static PostSharp21()
        {
            try
            {
                // The probe looks for a runtime type that only exists under Mono; passing false
                // makes GetType return null instead of throwing when the type is absent.
                isMono = Type.GetType("System.MonoType", false) != null;
            }
            catch { }
        }

        public PostSharp21()
        {
            // -1 means wait forever, both in WaitHandle.WaitAny and when opening the pipe client,
            // unless the project sets a timeout in milliseconds.
            this.PipeTimeout = -1;

            // Optional callback read from an AppDomain data slot; it is null when the slot is
            // empty or holds another type, and PrintMessage then skips location resolution.
            this.codeLocationResolver = AppDomain.CurrentDomain.GetData("PostSharp21.CodeLocationResolver") as Action<Object[]>;
        }

        /// <summary>
        /// When true, tool failures are still logged but Execute and HandleTaskExecutionErrors
        /// report success.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Return code of the tool, copied from ToolTask on the process path or taken from the
        /// server's end packet on the pipe path.
        /// </summary>
        [Output]
        public int ExitCode { get; set; }



        #region Tool properties

        /// <summary>
        /// Semicolon-separated message identifiers, each trimmed and passed as its own /E:
        /// argument; DisabledMessages and EscalatedMessages below map the same way to /D: and /S:.
        /// </summary>
        public string ExpectedMessages { get; set; }

        public string DisabledMessages { get; set; }

        public string EscalatedMessages { get; set; }

        public bool FailOnUnexpectedMessage { get; set; }

        [Required]
        public string Input { get; set; }

        public string InputReferenceDirectory { get; set; }

        [Required]
        public string Project { get; set; }

        /// <summary>
        /// Semicolon-separated Name=Value list, parsed by ParseNameValuePairs into /P: arguments.
        /// </summary>
        public string Properties { get; set; }

        /// <summary>
        /// Semicolon-separated categories, each trimmed and sent as a /T: argument.
        /// </summary>
        public string TraceCategories { get; set; }

        public bool NoLogo { get; set; }

        public bool AttachDebugger { get; set; }

        /// <summary>
        /// Launches a debugger in the MSBuild process at the start of Execute, whereas
        /// AttachDebugger only adds /Attach for the tool.
        /// </summary>
        public bool ClientAttachDebugger { get; set; }

        public bool DisableReflection { get; set; }

        public bool DisableSystemBindingPolicies { get; set; }

        /// <summary>
        /// One of Managed, Native or PipeServer, compared case-insensitively; empty means
        /// PipeServer. Execute may replace it with Native, and ToolName reads it to pick the
        /// executable.
        /// </summary>
        public string Host { get; set; }

        public int PipeTimeout { get; set; }

        /// <summary>
        /// Passed as /L: with all whitespace removed, and masked in the pipe client's log.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Each item's full path is passed as a quoted /A: argument.
        /// </summary>
        public ITaskItem[] AddIns { get; set; }

        /// <summary>
        /// Accepted values are 2.0-x86, 2.0-x64, 4.0-x86 and 4.0-x64 in any casing; the value forms
        /// part of the executable name and of the pipe names.
        /// </summary>
        [Required]
        public string TargetPlatform { get; set; }

        public string CompatibilityLevel { get; set; }

        public string MetricsFile { get; set; }

        #endregion Tool properties

        #region Overrideables

        /// <summary>
        /// Lets IgnoreError override ToolTask's failure handling when the tool process reports an
        /// error.
        /// </summary>
        protected override bool HandleTaskExecutionErrors()
        {
            return (this.IgnoreError || base.HandleTaskExecutionErrors());
        }

        /// <summary>
        /// On Mono the process ToolTask starts is the current runtime executable itself, and
        /// GenerateCommandLineCommands puts the real tool path first among its arguments.
        /// </summary>
        protected override string GenerateFullPathToTool()
        {
            if (isMono)
            {
                return Process.GetCurrentProcess().MainModule.FileName;
            }
            else
            {
                return this.GenerateFullPathToToolImpl();
            }
        }

        /// <summary>
        /// Uses ToolDirectory when set, else the folder of this task's assembly, applies the WOW64
        /// folder rewrite, then appends ToolName.
        /// </summary>
        private string GenerateFullPathToToolImpl()
        {
            string directory = Path.GetFullPath(this.ToolDirectory ?? Path.GetDirectoryName(typeof(PostSharp21).Assembly.Location));

            // Do WOW64 re routing.
            if (IsWow64())
            {
                string programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");
                string programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

                this.Log.LogMessage(MessageImportance.Low,
                                    "Detected WOW64. Environment variables: ProgramW6432='{0}', ProgramFiles(x86)='{1}'.",
                                    programW6432, programFilesX86);
                // Example: ProgramW6432 'C:\Program Files', ProgramFiles(x86) 'C:\Program Files
                // (x86)' and directory 'C:\Program Files\Tools\bin' give 'C:\Program Files
                // (x86)\Tools\bin'. Directories outside the 64-bit program folder are left alone.
                if (!string.IsNullOrEmpty(programW6432) && !string.IsNullOrEmpty(programFilesX86))
                {


                    // Ending each prefix with exactly one backslash makes the test match whole
                    // folder names, so 'C:\Program FilesX' is not taken as lying inside
                    // 'C:\Program Files'.
                    programW6432 = programW6432.TrimEnd('\\') + '\\';
                    programFilesX86 = programFilesX86.TrimEnd('\\') + '\\';

                    if (directory.StartsWith(programW6432, StringComparison.OrdinalIgnoreCase))
                    {
                        directory = Path.Combine(programFilesX86, directory.Substring(programW6432.Length));
                        this.Log.LogMessage(MessageImportance.Low,
                            "ToolDirectory rewrote to '{0}' because of WOW64.", directory);
                    }
                }
            }

            return Path.Combine(directory, this.ToolName);
        }

        /// <summary>
        /// True for a 64-bit process on 64-bit Windows.
        /// </summary>
        static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "AMD64";
        }

        /// <summary>
        /// A 32-bit process on 64-bit Windows sees x86 in PROCESSOR_ARCHITECTURE and the real
        /// architecture in PROCESSOR_ARCHITEW6432.
        /// </summary>
        static bool IsWow64()
        {
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") == "x86"
                   && Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == "AMD64";
        }


        /// <summary>
        /// Validates TargetPlatform before any tool work, so an invalid or unsupported platform
        /// fails without starting a process.
        /// </summary>
        public override bool Execute()
        {
            if (this.ClientAttachDebugger)
            {
                Debugger.Launch();
            }

            // x64 targets need a 64-bit OS, detected either from a 64-bit process or through
            // WOW64; x86 targets run anywhere.
            switch (this.TargetPlatform.ToLowerInvariant())
            {
                case "2.0-x86":
                case "4.0-x86":
                    break;

                case "2.0-x64":
                case "4.0-x64":
                    if (!(IsWow64() || IsAmd64()))
                    {
                        this.Log.LogError("Cannot build x64 projects on a 32-bit operating system.");
                        return false;
                    }
                    break;

                default:
                    this.Log.LogError("Invalid value for task property TargetPlatform. Valid values are: '2.0-x86', '2.0-x64', '4.0-x86', '4.0-x64'.");
                    return false;
            }


            if (string.IsNullOrEmpty(this.Host))
            {
                this.Host = "pipeserver";
            }


            switch (this.Host.ToLowerInvariant())
            {
                case "managed":
                case "native":
                    break;
                case "pipeserver":
                    // The pipe server is kept only for interactive builds outside session 0;
                    // otherwise the task falls back to launching the native executable directly.
                    if (Environment.UserInteractive && Process.GetCurrentProcess().SessionId != 0)
                    {
                        break;
                    }
                    // If the build is unattended, do not use the pipe server.
                    this.Log.LogMessage(MessageImportance.Low, "PostSharp pipe server disabled because the build is unattended.");
                    this.Host = "Native";
                    break;
                default:
                    this.Log.LogError(
                        "Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'.");
                    break;
            }

            bool success = false;


            // Each pass starts or reuses a server and sends one request. With count going 0, 1, 2
            // there are at most three attempts: the first two temporary failures log a warning and
            // retry, the third logs an error and stops.
            if (this.Host.Equals("pipeserver", StringComparison.OrdinalIgnoreCase))
            {
                int count = 0;
                while (true)
                {
                    PipeClientStatus status = this.ExecutePipeClient();

                    if (status != PipeClientStatus.TemporaryError)
                    {
                        success = status == PipeClientStatus.Success;
                        break;
                    }
                    else if (count < 2)
                    {
                        this.Log.LogWarning("Retrying to execute the pipe server.");
                    }
                    else
                    {
                        this.Log.LogError("Error connecting to the pipe server. See previous warnings for details.");
                        break;
                    }

                    count++;
                }
            }
            else
            {
                // ToolTask starts the executable from GenerateFullPathToTool with the arguments
                // from GenerateCommandLineCommands and waits for it to exit.
                success = base.Execute();
                this.ExitCode = base.ExitCode;
            }

            return this.IgnoreError || success;
        }

        /// <summary>
        /// Set by OnPipeProcessExited; being auto-reset, one wait consumes the signal. It joins the
        /// wait list only when this client launched the server itself.
        /// </summary>
        readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Runs one request over the pipe. If no server signals availability, the client that
        /// creates the named start mutex launches one and waits. Then the client connects, sends
        /// its arguments and relays packets until the server closes the pipe. Pipe errors and early
        /// disconnections return TemporaryError so Execute can retry.
        /// </summary>
        private PipeClientStatus ExecutePipeClient()
        {
            this.Log.LogMessage(MessageImportance.Low, "Connecting to PostSharp pipe server. TargetPlatform={0}, Build={1}.", this.TargetPlatform, Build);

            // The tool version keys the pipe names, so a task never reuses a server belonging to
            // another version.
            string toolVersion = GetToolVersion();


            EventWaitHandle availableEvent =
                PipeEndpoint.GetPipeAvailableWaitHandle(this.TargetPlatform.ToString(), Build, toolVersion);

            Process serverProcess = null;

            Stopwatch timer = new Stopwatch();
            timer.Start();

            try
            {
                // Wait until a client is available or we have the right to start a new server.
                if (!availableEvent.WaitOne(0))
                {
                    // Non-blocking wait for server-less startup mutex.
                    bool mutexCreated;
                    // Creating the mutex with initial ownership shows who got there first:
                    // mutexCreated is true only for the creator, which alone starts a server,
                    // while other clients just wait on availableEvent.
                    using (
                        Mutex startMutex =
                            new Mutex(true,
                                      PipeEndpoint.GetEndpointUniqueName(this.TargetPlatform.ToString(), Build, toolVersion) + "-starting",
                                      out mutexCreated))
                    {
                        // Index 0 is always availableEvent and index 1, when present, is the exit
                        // event; the switch on WaitAny's result relies on this order.
                        List<WaitHandle> waitHandles = new List<WaitHandle>(2);
                        waitHandles.Add(availableEvent);

                        if (mutexCreated)
                        {
                            // ToolPath, if set, wins over the computed path, which here resolves
                            // to the server executable because Host is PipeServer.
                            string pipeServerPath = string.IsNullOrEmpty(this.ToolPath)
                                                        ? this.GenerateFullPathToTool()
                                                        : this.ToolPath;

                            if (!File.Exists(pipeServerPath))
                            {
                                this.Log.LogError("File not found: {0}.", pipeServerPath);
                                return PipeClientStatus.PermanentError;
                            }

                            this.Log.LogMessage(MessageImportance.Low, "Starting the pipe server: {0}.", pipeServerPath);

                            // Start the server process.
                            string pipeName = PipeEndpoint.GetPipeName(this.TargetPlatform.ToString(), Build, toolVersion);

                            ProcessStartInfo startInfo = new ProcessStartInfo();
                            startInfo.FileName = pipeServerPath;
                            // The server receives only the pipe name here; the build arguments
                            // travel later in the start packet.
                            startInfo.Arguments = "/tp " + pipeName;
                            try
                            {
                                serverProcess = Process.Start(startInfo);
                                // Required for the Exited event to fire, which in turn sets
                                // pipeServerExitedEvent.
                                serverProcess.EnableRaisingEvents = true;

                                // We need to keep the output and error streams otherwise the whole MSBuild fails.
                                serverProcess.OutputDataReceived +=
                                    (this.OnPipeServerOutputDataReceived);
                                serverProcess.ErrorDataReceived +=
                                    (this.OnPipeServerErrorDataReceived);
                                serverProcess.Exited +=
                                    (this.OnPipeProcessExited);
                            }
                            catch (Exception x)
                            {
                                this.Log.LogErrorFromException(x);
                                return PipeClientStatus.PermanentError;
                            }

                            waitHandles.Add(this.pipeServerExitedEvent);
                        }

                        // Wait for either the process to exit or for the pipe to become available.
                        this.Log.LogMessage(MessageImportance.Low, "Waiting for the pipe server.");
                        // Returns the index of the first signalled handle, or WaitTimeout once
                        // PipeTimeout milliseconds pass; -1 waits indefinitely.
                        int waitResult = WaitHandle.WaitAny(waitHandles.ToArray(), this.PipeTimeout);

                        switch (waitResult)
                        {
                            case WaitHandle.WaitTimeout:
                                this.Log.LogError(
                                    "The pipe server failed to start in due time. TargetPlatform={0}, Build={1}.",
                                    this.TargetPlatform, Build);
                                return PipeClientStatus.PermanentError;

                            case 0:
                                // Pipe available.
                                break;

                            // Only reachable when this client started the server, so serverProcess
                            // is set. The one-second wait tells a finished process, whose exit
                            // code can be read, apart from one that has not exited.
                            case 1:
                                // Process exited.
                                if (serverProcess.WaitForExit(1000))
                                {
                                    this.Log.LogWarning("The pipe server exited with code {0}.",
                                                        serverProcess.ExitCode);

                                }
                                else
                                {
                                    this.Log.LogWarning("The pipe server disconnected but did not exit.");
                                }
                                // Treated as temporary so Execute tries again, possibly starting a
                                // fresh server.
                                return PipeClientStatus.TemporaryError;
                        }
                    }
                }

                this.Log.LogMessage(MessageImportance.Low, "Connecting to the pipe server.");

                // Connect to the pipe.
                int connectRetryCount = 0;
                PipeEndpoint client;
                while (true)
                {
                    // A new client is opened on every retry of this loop, using PipeTimeout for
                    // the connection.
                    client = PipeEndpoint.OpenClient(this.TargetPlatform.ToString(), Build, toolVersion, this.PipeTimeout, -1);
                    try
                    {
                        // Make sure we are connected to the server by sending a hello message.
                        client.ReadPacket();


                        // The arguments are the same list the process path uses, only without the
                        // shell quoting added by GenerateCommandLineCommands.
                        string[] commandLine = this.GetCommandLineArguments().ToArray();
                        // Only the license argument is masked, so the log shows the rest of the
                        // request as sent.
                        string[] loggedCommandLine = Array.ConvertAll(commandLine,
                            a => a.StartsWith("/L:", StringComparison.OrdinalIgnoreCase) ? "/L:***" : a);

                        this.Log.LogMessage(MessageImportance.Low,
                                            "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}",
                                            commandLine.Length, String.Join("; ", loggedCommandLine), timer.ElapsedMilliseconds);

                        // The working directory travels with the arguments, so the server can
                        // resolve relative paths as a directly started tool would.
                        client.WritePacket(new PipeStartPacket(System.Environment.CurrentDirectory, commandLine));

                        client.ReadPacket();
                        break;
                    }
                    catch (PipeException x)
                    {
                        // Only error code 233 is retried, up to ten times with 20 ms pauses,
                        // giving at most eleven connection attempts; any other pipe error reaches
                        // the outer handler and becomes TemporaryError.
                        if (connectRetryCount < 10 && x.ErrorCode == 233)
                        {
                            // Pipe endpoint disconnected
                            Thread.Sleep(20);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    connectRetryCount++;
                }


                try
                {
                    bool endReceived = false;
                    PipePacket packet;
                    // ReadPacket returning null ends the loop; packets of kinds other than Message
                    // and End are ignored.
                    while ((packet = client.ReadPacket()) != null)
                    {
                        switch (packet.Kind)
                        {
                            case PipePacketKind.Message:
                                this.PrintMessage((PipeMessagePacket)packet);
                                break;

                            case PipePacketKind.End:
                                this.ExitCode = ((PipeEndPacket)packet).ReturnCode;
                                endReceived = true;
                                break;
                        }
                    }

                    // A close without an End packet means the request never finished, so it is
                    // retried rather than reported as a build failure.
                    if (!endReceived)
                    {
                        this.Log.LogWarning("Connection unexpectly closed by the server.");
                        return PipeClientStatus.TemporaryError;
                    }
                    else
                    {
                        // Any nonzero return code from the server is final and is not retried.
                        return (this.ExitCode == 0) ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                    }
                }
                finally
                {
                    client.Dispose();
                }
            }
            catch (PipeException px)
            {
                this.Log.LogWarning("Pipe error on the client: {0}.", px);
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // Turning off events and detaching the handler before disposing stops later exit
                // notifications from reaching this task; disposing the Process object does not
                // stop the server.
                if (serverProcess != null)
                {
                    serverProcess.EnableRaisingEvents = false;
                    serverProcess.Exited -= this.OnPipeProcessExited;
                    serverProcess.Dispose();
                }

                availableEvent.Close();

            }
        }

        public static string GetToolVersion()
        {
            FileVersionInfo projectVersion = FileVersionInfo.GetVersionInfo(typeof(PostSharp21).Assembly.Location);
            string toolVersion = string.Format("{0}.{1}.{2}.{3}", projectVersion.FileMajorPart, projectVersion.FileMinorPart,
                                               projectVersion.FileBuildPart, projectVersion.FilePrivatePart);

            return toolVersion;
        }

        private void OnPipeServerOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Empty lines are skipped, including the null data raised when a stream ends.
            if (!String.IsNullOrEmpty(e.Data))
            {
                this.Log.LogError("PipeServer", "PIPESERVER", null, null, 0, 0, 0, 0, e.Data);
            }
        }

        private void OnPipeServerErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                this.Log.LogMessage(MessageImportance.High, e.Data);
            }
        }

        /// <summary>
        /// Only signals the event that ExecutePipeClient waits on.
        /// </summary>
        private void OnPipeProcessExited(object sender, EventArgs e)
        {
            this.pipeServerExitedEvent.Set();
        }

        /// <summary>
        /// Set once in the constructor and null when the host supplied no resolver.
        /// </summary>
        Action<Object[]> codeLocationResolver;

        /// <summary>
        /// Picks a source location for a server message and forwards it to the MSBuild log with a
        /// level matching its severity.
        /// </summary>
        private void PrintMessage(PipeMessagePacket message)
        {
            string file = null;
            int fileLine = 0;
            int fileColumn = 0;

            // The resolver uses a four-slot array: slot 0 holds the code element on input, and the
            // resolver fills slots 1 to 3 with file, line and column, leaving slot 1 null when it
            // finds nothing.
            if (!string.IsNullOrEmpty(message.LocationCodeElement) && (codeLocationResolver != null))
            {
                object[] resolution = new object[4];
                resolution[0] = message.LocationCodeElement;
                this.codeLocationResolver(resolution);
                if (resolution[1] != null)
                {
                    file = (string)resolution[1];
                    fileLine = (int)resolution[2];
                    fileColumn = (int)resolution[3];
                }
            }



            // Without a resolved location, the packet's own file, line and column are used, with a
            // fixed placeholder file name when the packet has none.
            if (file == null)
            {
                file = string.IsNullOrEmpty(message.LocationFile) ? "POSTSHARP" : message.LocationFile;
                fileLine = message.LocationLine;
                fileColumn = message.LocationColumn;
            }

            switch (message.Severity)
            {
                // Errors and fatal messages both become MSBuild errors carrying the message id and
                // help link.
                case PipeMessageSeverity.Error:
                case PipeMessageSeverity.Fatal:
                    this.Log.LogError("postsharp", message.MessageId, message.HelpLink, file, fileLine, fileColumn, 0,
                                      0,
                                      message.MessageText ?? "");
                    break;
                case PipeMessageSeverity.Warning:
                    this.Log.LogWarning("postsharp", message.MessageId, message.HelpLink, file, fileLine, fileColumn, 0,
                                        0,
                                        message.MessageText ?? "");
                    break;
                default:
                    string pattern;
                    if (fileColumn != 0)
                    {
                        pattern = "{0}({1},{2}): {3} {4}: {5}";
                    }
                    else if (fileLine != 0)
                    {
                        pattern = "{0}({1}): {3} {4}: {5}";
                    }
                    else if (!string.IsNullOrEmpty(file))
                    {
                        pattern = "{0}: {3} {4}: {5}";
                    }
                    else
                    {
                        pattern = "{3} {4}: {5}";
                    }

                    // ImportantInfo is printed as 'message'; every other severity uses its
                    // lowercase enum name.
                    string severity = message.Severity == PipeMessageSeverity.ImportantInfo
                                          ? "message"
                                          : message.Severity.ToString().ToLowerInvariant();

                    string formattedMessage = string.Format(pattern, message.LocationFile, fileLine, fileColumn,
                                                            severity, message.MessageId, message.MessageText ?? "");

                    // Severities not listed here are formatted but not logged.
                    switch (message.Severity)
                    {
                        case PipeMessageSeverity.ImportantInfo:
                            this.Log.LogMessage(MessageImportance.High, formattedMessage);
                            break;

                        case PipeMessageSeverity.Info:
                            this.Log.LogMessage(MessageImportance.Normal, formattedMessage);
                            break;

                        case PipeMessageSeverity.Debug:
                        case PipeMessageSeverity.Verbose:
                            this.Log.LogMessage(MessageImportance.Low, formattedMessage);
                            break;

                        case PipeMessageSeverity.CommandLine:
                            this.Log.LogCommandLine(MessageImportance.Normal, formattedMessage);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Splits on semicolons, trims whitespace, skips empty entries and splits each entry at its
        /// first equals sign. Example: 'A=1; B ;C=x=y' yields (A,1), (B,empty) and (C,x=y). Because
        /// it is an iterator, nothing is parsed or logged until the caller enumerates it.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ParseNameValuePairs(string s, string name)
        {
            if (s != null)
            {
                foreach (
                    string item in
                        s.Split(new[] { ';' }))
                {
                    string buildItem = item.Trim(trimmableChars);
                    if (buildItem.Length == 0)
                    {
                        continue;
                    }

                    Log.LogMessage(MessageImportance.Low, "Parsing {1}: {{{0}}}.", buildItem, name);

                    string property;
                    string value;

                    int pos = buildItem.IndexOf('=');
                    if (pos < 0)
                    {
                        property = buildItem;
                        value = "";
                    }
                    else
                    {
                        property = buildItem.Substring(0, pos);
                        value = buildItem.Substring(pos + 1);
                    }


                    yield return new KeyValuePair<string, string>(property, value);
                }
            }
        }

        /// <summary>
        /// Builds the argument list in a fixed order, the input assembly first and the project
        /// second, then switches for the properties that are set; both the pipe request and the
        /// process command line use it.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            // Under Mono the input argument is prefixed with '@'; elsewhere it is passed
            // unchanged.
            string atAllowance = isMono ? "@" : "";


            List<string> commandLine = new List<string>(16);
            commandLine.Add(atAllowance + this.Input);
            commandLine.Add("/X:" + this.Project);

            List<string> arguments = commandLine;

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
                // Whitespace anywhere in the license string is dropped, so a value wrapped over
                // several lines in the project file still forms one argument.
                arguments.Add(string.Format("/L:{0}", CleanLicenseString(this.License)));
            }

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
            {
                arguments.Add(string.Format("/C:{0}", this.CompatibilityLevel));
            }

            foreach (var prop in ParseNameValuePairs(this.Properties, "property"))
            {
                arguments.Add(string.Format("/P:{0}={1}", prop.Key, prop.Value));
            }

            if (this.AddIns != null)
            {
                foreach (ITaskItem addIn in AddIns)
                {
                    // FullPath is the MSBuild well-known metadata, so relative item paths come out
                    // rooted.
                    string addInFullPath = addIn.GetMetadata("FullPath");
                    arguments.Add(string.Concat("/A:\"", addInFullPath, "\""));
                }
            }

            if (this.TraceCategories != null)
            {
                foreach (string category in this.TraceCategories.Split(';'))
                {
                    Log.LogMessage(MessageImportance.Low, "Trace category {{{0}}} shall be enabled.",
                                   category.Trim(trimmableChars));
                    arguments.Add(string.Format("/T:{0}", category.Trim(trimmableChars)));
                }
            }


            if (this.FailOnUnexpectedMessage)
            {
                arguments.Add("/u");
            }

            if (!string.IsNullOrEmpty(this.ExpectedMessages))
            {
                foreach (
                    string message in
                        this.ExpectedMessages.Split(';'))
                {
                    Log.LogMessage(MessageImportance.Low, "Message {{{0}}} shall be expected.",
                                   message.Trim(trimmableChars));
                    arguments.Add(string.Format("/E:{0}", message.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.DisabledMessages))
            {
                foreach (
                    string message in
                        this.DisabledMessages.Split(';'))
                {
                    arguments.Add(string.Format("/D:{0}", message.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.EscalatedMessages))
            {
                foreach (
                    string message in
                        this.EscalatedMessages.Split(';'))
                {
                    arguments.Add(string.Format("/S:{0}", message.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.MetricsFile))
            {
                arguments.Add(string.Format("/M:{0}", this.MetricsFile));
            }

            return arguments;
        }

        /// <summary>
        /// Only used on the process path. Joins the arguments with single spaces and quotes any
        /// argument that contains characters outside allowedUnquoted.
        /// </summary>
        protected override string GenerateCommandLineCommands()
        {
            StringBuilder commandLine = new StringBuilder();
            if (isMono)
            {
                // Matches the Mono branch of GenerateFullPathToTool: the runtime is started and
                // receives the tool path as its first argument.
                commandLine.Append(this.GenerateFullPathToToolImpl());
                commandLine.Append(' ');
            }

            List<string> arguments = this.GetCommandLineArguments();


            for (int i = 0; i < arguments.Count; i++)
            {
                if (i > 0)
                {
                    commandLine.Append(' ');
                }


                // Example: /X:proj.csproj stays bare, while an input path containing a space is
                // wrapped in double quotes.
                bool quote = !allowedUnquoted.IsMatch(arguments[i]);
                if (quote)
                {
                    commandLine.Append('"');
                }
                commandLine.Append(arguments[i]);
                // A backslash right before the closing quote would escape it under the usual
                // Windows argument parsing, so a space is inserted; C:\Out Dir\ becomes "C:\Out
                // Dir\ ".
                if (quote && arguments[i].EndsWith(@"\"))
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
        /// Letters, digits, backslash, slash, colon, dot, underscore, plus, minus and equals may
        /// appear unquoted; an empty argument also matches and is emitted without quotes.
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex(@"^[a-z\\/:0-9\._+\-=]*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Characters trimmed from list entries: space, tab, form feed and line breaks.
        /// </summary>
        private static readonly char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };

        /// <summary>
        /// Replaces the folder of this task's assembly as the base for the tool path; the WOW64
        /// rewrite still applies to it.
        /// </summary>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Example: with TargetPlatform 4.0-x86, Managed appends -cil, Native uses the platform
        /// alone and PipeServer inserts srv, each name ending in .exe. Any other Host value throws.
        /// </summary>
        protected override string ToolName
        {
            get
            {
                string architecture;
                switch (this.Host.ToLowerInvariant())
                {
                    case "managed":
                        architecture = "postsharp." + this.TargetPlatform + "-cil";
                        break;

                    case "native":
                        architecture = "postsharp." + this.TargetPlatform;
                        break;

                    case "pipeserver":
                        architecture = "postsharp.srv." + this.TargetPlatform;
                        break;

                    default:
                        throw new Exception("Invalid value for property Host.");
                }

                return architecture + ".exe";
            }
        }
        #endregion

        /// <summary>
        /// Removes every whitespace character, not just leading and trailing ones; the caller only
        /// passes non-empty strings.
        /// </summary>
        private static string CleanLicenseString(string s)
        {
            StringBuilder result = new StringBuilder(s.Length);

            foreach (char c in s)
            {
                if (!char.IsWhiteSpace(c))
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }
    }
}
