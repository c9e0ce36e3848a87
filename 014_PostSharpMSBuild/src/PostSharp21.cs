/*
 * Runs PostSharp from MSBuild in one of two ways: by launching a PostSharp executable through the
 * standard ToolTask machinery, or by sending the request to a long-lived pipe server process that
 * the task starts when none is available. Execute validates TargetPlatform and Host. For the
 * pipe-server host it calls ExecutePipeClient up to three times while each attempt reports a
 * temporary failure. Other hosts go through base.Execute, which relies on GenerateFullPathToTool,
 * ToolName and GenerateCommandLineCommands. Both paths build the same argument list in
 * GetCommandLineArguments. Messages returned over the pipe are turned into MSBuild errors,
 * warnings and messages by PrintMessage, and PostSharp's exit code ends up in ExitCode.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Pipe;
using System.Text.RegularExpressions;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// MSBuild task starting PostSharp 2.1, which is implemented as a <see cref="ToolTask"/>.
    /// </summary>
    [SuppressMessage( "Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "" )]
    public sealed class PostSharp21 : ToolTask
    {
        /// <summary>
        /// Build flavor passed with TargetPlatform to PipeEndpoint to name the pipe, its
        /// availability event and the starting mutex. The shutdown task enumerates this value among
        /// others, so a client and a server only meet when both use the same platform and this
        /// string.
        /// </summary>
        internal const string Build = "Release";
        /// <summary>
        /// Set by OnPipeProcessExited when a pipe server started by this task exits.
        /// ExecutePipeClient waits on it alongside the pipe-available event, so a server that dies
        /// during start-up ends the wait instead of leaving the task blocked. Auto-reset, so one
        /// Set releases one wait.
        /// </summary>
        private readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent( false );
        /// <summary>
        /// True when the runtime can load the type System.MonoType. It switches the tool path, the
        /// argument prefix and the command-line layout.
        /// </summary>
        private static readonly bool isMono;
        /// <summary>
        /// Arguments made only of letters, digits and the characters \ / : . _ + - = (or empty) are
        /// written unquoted. Anything else, for example a path containing a space, is wrapped in
        /// double quotes by GenerateCommandLineCommands.
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex( "^[a-z\\\\/:0-9\\._+\\-=]*$", RegexOptions.IgnoreCase );
        /// <summary>
        /// Whitespace stripped from each semicolon-separated entry of the list-valued properties.
        /// </summary>
        private static readonly char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };

        /// <summary>
        /// Any exception raised while probing for the type is swallowed, which leaves isMono false.
        /// </summary>
        static PostSharp21()
        {
            try
            {
                isMono = Type.GetType( "System.MonoType", false ) != null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Initializes a new <see cref="PostSharp21"/> task.
        /// </summary>
        public PostSharp21()
        {
            // -1 is the infinite time-out for WaitHandle waits, so by default the task waits for
            // the pipe server without limit.
            this.PipeTimeout = -1;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the build must not break if PostSharp fails.
        /// </summary>
        public bool IgnoreError { get; set; }


        /// <summary>
        /// Gets or sets the exit code returned by PostSharp (0 for success).
        /// </summary>
        [Output]
        public int ExitCode { get; set; }


        /// <summary>
        /// Gets or sets the set of messages expected by PostSharp.
        /// </summary>
        public string ExpectedMessages { get; set; }

        /// <summary>
        /// Gets or sets the set of messages that must be disabled in PostSharp (and should not be output).
        /// </summary>
        public string DisabledMessages { get; set; }

        /// <summary>
        /// Gets or sets the set of message in PostSharp that must be escalated as errors.
        /// </summary>
        public string EscalatedMessages { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PostSharp must fail if it emits a warning that is not in <see cref="ExpectedMessages"/>.
        /// </summary>
        public bool FailOnUnexpectedMessage { get; set; }

        /// <summary>
        /// Gets or sets the input file for PostSharp.
        /// </summary>
        [Required]
        public string Input { get; set; }

        /// <summary>
        /// Gets the directory in which input files should be searched.
        /// </summary>
        public string InputReferenceDirectory { get; set; }

        /// <summary>
        /// Gets or sets the PostSharp project file for PostSharp.
        /// </summary>
        [Required]
        public string Project { get; set; }

        /// <summary>
        /// Gets or sets PostSharp properties, separated by semicolons, each
        /// one being in the <c>object.property=value</c> format.
        /// </summary>
        public string Properties { get; set; }

        /// <summary>
        /// Trace categories to enable, separated by semicolons.
        /// </summary>
        public string TraceCategories { get; set; }

        /// <summary>
        /// Whether PostSharp's logo must be hidden.
        /// </summary>
        public bool NoLogo { get; set; }

        /// <summary>
        /// Gets a value indicating to PostSharp that it should break on load so Visual Studio
        /// can attach the debugger.
        /// </summary>
        public bool AttachDebugger { get; set; }

        /// <summary>
        /// Gets a value indicating whether the MSBuild task instance should call <see cref="Debugger.Launch"/>
        /// at the beginning of the task.
        /// </summary>
        public bool ClientAttachDebugger { get; set; }


        /// <summary>
        /// Disables the use of the .NET reflection for resolving of the PostSharp project references.
        /// </summary>
        public bool DisableReflection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PostSharp should run in process or out of process.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Gets or sets the time-out in milliseconds when connecting to the pipe server 
        /// (by default, no time-out).
        /// </summary>
        public int PipeTimeout { get; set; }


        /// <summary>
        /// Gets or sets the license key.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Gets or sets the target platform (for instance <c>4.0-x86</c>).
        /// </summary>
        [Required]
        public string TargetPlatform { get; set; }

        /// <summary>
        /// Gets or sets the compatibility level.
        /// </summary>
        public string CompatibilityLevel { get; set; }


        /// <summary>
        /// ToolTask calls this when the tool reports failure. With IgnoreError set, the failure
        /// counts as success and the build continues.
        /// </summary>
        protected override bool HandleTaskExecutionErrors()
        {
            return this.IgnoreError || base.HandleTaskExecutionErrors();
        }

        /// <summary>
        /// On Mono, the launched executable is the running process's own main module, and
        /// GenerateCommandLineCommands places the real PostSharp executable path before the
        /// arguments. Elsewhere the PostSharp executable is launched directly.
        /// </summary>
        protected override string GenerateFullPathToTool()
        {
            if ( isMono )
            {
                return Process.GetCurrentProcess().MainModule.FileName;
            }
            else
            {
                return this.GenerateFullPathToToolImpl();
            }
        }

        /// <summary>
        /// PostSharp executables are looked up in the directory of the assembly containing this
        /// task, under the name chosen by ToolName. For example, the pipe server on 4.0-x86 is
        /// postsharp.srv.4.0-x86.exe.
        /// </summary>
        private string GenerateFullPathToToolImpl()
        {
            string binariesDirectory = Path.GetDirectoryName( typeof(PostSharp21).Assembly.Location );
            return Path.Combine( binariesDirectory, this.ToolName );
        }

        /// <summary>
        /// Invalid TargetPlatform or Host values are logged as errors, but execution continues. The
        /// returned value is true whenever IgnoreError is set; otherwise it reflects the outcome of
        /// the chosen host.
        /// </summary>
        public override bool Execute()
        {
            if ( this.ClientAttachDebugger )
            {
                Debugger.Launch();
            }

            // The comparison is case-insensitive, so 4.0-X86 is accepted. TargetPlatform is marked
            // Required, so MSBuild assigns it before Execute runs.
            switch ( this.TargetPlatform.ToLowerInvariant() )
            { 
                case "2.0-x64":
                case "2.0-x86":
                case "4.0-x64":
                case "4.0-x86":
                    break;
                default:
                    this.Log.LogError( "Invalid value for task property TargetPlatform. Valid values are: '2.0-x86', '2.0-x64', '4.0-x86', '4.0-x64'." );
                    break;
            }

            // An empty or missing Host selects the pipe server, which also makes ToolName use the
            // postsharp.srv. prefix.
            if (string.IsNullOrEmpty(this.Host))
            {
                this.Host = "pipeserver";
            }

            switch ( this.Host.ToLowerInvariant() )
            {
                case "managed":
                case "native":
                case "pipeserver":
                    break;
                default:
                    this.Log.LogError( "Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'." );
                    break;
            }

            
            bool success = false;
            // Only TemporaryError leads to another attempt. With i counting from 0, the first two
            // temporary failures log a warning and retry, and the third logs an error and stops,
            // so ExecutePipeClient runs at most three times. Success or PermanentError ends the
            // loop at once.
            if (this.Host.Equals("pipeserver", StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 0; ; i++)
                {
                    PipeClientStatus status = this.ExecutePipeClient();
                    if (status != PipeClientStatus.TemporaryError)
                    {
                        success = (status == PipeClientStatus.Success);
                        break;
                    }
                    else
                    {
                        if ( i < 2 )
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
            }
            else
            {
                // Out-of-process run through ToolTask. ExitCode is copied from the base class so
                // the Output property holds the tool's exit code.
                success = base.Execute();
                this.ExitCode = base.ExitCode;
            }

            // ExitCode keeps the real code even when IgnoreError turns the result into success.
            return this.IgnoreError | success;

        }

        /// <summary>
        /// Outcome of one pipe-server attempt. TemporaryError covers pipe exceptions, a server that
        /// exits while starting, and a connection closed before the End packet; only this value
        /// makes Execute retry. PermanentError covers a missing executable, a failed process start,
        /// a start time-out and a nonzero PostSharp exit code.
        /// </summary>
        private enum PipeClientStatus
        {
            Success,
            PermanentError,
            TemporaryError
        }

        /// <summary>
        /// Runs one request against the pipe server for TargetPlatform and Build. If the
        /// availability event is not yet signalled, the task that creates the named starting mutex
        /// launches the server, and each waiting task blocks until the pipe becomes available, the
        /// server exits, or the time-out passes. It then connects, sends the current directory and
        /// arguments, and relays packets until the server closes the pipe. The started process and
        /// the availability event are released in the outer finally on every return path.
        /// </summary>
        private PipeClientStatus ExecutePipeClient()
        {
            this.Log.LogMessage(MessageImportance.Low, "Connecting to PostSharp pipe server. TargetPlatform={0}, Build={1}.", this.TargetPlatform, Build);

            // Named event signalled while a server for this platform and build accepts
            // connections. Because the name is shared between processes, a server started by
            // another build is reused.
            EventWaitHandle pipeAvailableEvent = PipeEndpoint.GetPipeAvailableWaitHandle(this.TargetPlatform.ToString(), Build);

            Process pipeServerProcess = null;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {

                // A zero time-out only tests the current state without waiting. When the event is
                // already signalled, the whole start-up block is skipped.
                if (!pipeAvailableEvent.WaitOne(0))
                {
                    // The pipe is not available. Perhaps nobody has started the PostSharp server
                    // (PostSharp.Srv.exe).


                    bool firstServer;

                    // The mutex is requested with initial ownership, and firstServer is true only
                    // for the caller that created it. Among concurrent tasks, only that one
                    // launches the server; the others only wait on the availability event. The
                    // name exists only while the using block is open.
                    using (Mutex startingMutex =
                        new Mutex(true, PipeEndpoint.GetEndpointUniqueName(this.TargetPlatform.ToString(), Build) + "-starting",
                        out firstServer))
                    {
                        List<WaitHandle> waitHandles = new List<WaitHandle>( 2 );
                        waitHandles.Add( pipeAvailableEvent );


                        if (firstServer)
                        {
                            // We created the named mutex, therefore we're the first task to try executing the 
                            // pipe server, and we should start it.

                            string pipeServerPath = string.IsNullOrEmpty( this.ToolPath ) ? this.GenerateFullPathToTool() : this.ToolPath;
                            if ( !File.Exists( pipeServerPath ) )
                            {
                                this.Log.LogError( "File not found: {0}.", pipeServerPath );
                                return PipeClientStatus.PermanentError;
                            }

                            this.Log.LogMessage(MessageImportance.Normal,
                                "Starting the pipe server: {0}.", pipeServerPath );
                            // The server is told with /tp which pipe to listen on. The name
                            // derives from the same platform and build as the event the client
                            // waits on.
                            string pipeName = PipeEndpoint.GetPipeName(this.TargetPlatform.ToString(), Build);
                            ProcessStartInfo psi = new ProcessStartInfo
                            {
                                FileName = pipeServerPath,
                                Arguments = "/tp " + pipeName
                            };
                            try
                            {
                                pipeServerProcess = Process.Start(psi);
                                // EnableRaisingEvents is required for Exited to fire. The handlers
                                // route the server's output events to this task's log and its exit
                                // to pipeServerExitedEvent.
                                pipeServerProcess.EnableRaisingEvents = true;
                                pipeServerProcess.OutputDataReceived += this.OnPipeServerOutputDataReceived;
                                pipeServerProcess.ErrorDataReceived += this.OnPipeServerErrorDataReceived;
                                pipeServerProcess.Exited += this.OnPipeProcessExited;
                            }
                            catch (Exception e)
                            {
                                this.Log.LogErrorFromException(e);
                                return PipeClientStatus.PermanentError;
                            }

                            // Only a task that started the server waits on its exit, so WaitAny
                            // can return 1 only in that case.
                            waitHandles.Add(this.pipeServerExitedEvent);
                        }
                        

                        this.Log.LogMessage(MessageImportance.Low, "Waiting for the pipe server.");

                        // Index 0 means the pipe became available, 1 means the server this task
                        // started has exited, and WaitTimeout means PipeTimeout elapsed. With the
                        // default -1, the wait never times out.
                        int signalledHandle = WaitHandle.WaitAny(waitHandles.ToArray(), this.PipeTimeout);
                        switch (signalledHandle)
                        {
                            // A server that died during start-up is treated as temporary, so
                            // Execute can try again, possibly starting a new server.
                            case 1:
                                this.Log.LogWarning("The pipe server exited with code {0}.", pipeServerProcess.ExitCode );
                                return PipeClientStatus.TemporaryError;

                            case WaitHandle.WaitTimeout:
                                this.Log.LogError("The pipe server failed to start in due time. TargetPlatform={0}, Build={1}.", this.TargetPlatform, Build);
                                return PipeClientStatus.PermanentError;

                            // Index 0: the pipe is available, so execution continues with
                            // connecting.
                            default:
                                break;
                        }
                    }
                    
                }

                this.Log.LogMessage(MessageImportance.Low, "Connecting to the pipe server.");

                // Counts retries of the connect-and-start exchange below.
                int counter = 0;
                PipeEndpoint pipeEndpoint;
                while (true)
                {
                    // A new client connection is opened on each attempt, with PipeTimeout as the
                    // first time-out argument.
                    pipeEndpoint = PipeEndpoint.OpenClient(this.TargetPlatform.ToString(), Build, this.PipeTimeout, -1);

                    try
                    {
                        // The first packet from the server is read and discarded before the
                        // request is sent.
                        pipeEndpoint.ReadPacket();

                        string[] arguments = this.GetCommandLineArguments().ToArray();
                        this.Log.LogMessage(MessageImportance.Normal, "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}",
                            arguments.Length, string.Join("; ", arguments), stopwatch.ElapsedMilliseconds);
                        // The server receives this process's working directory and the same
                        // argument list used by the command-line host. The reply that follows is
                        // read and discarded before the relay loop.
                        pipeEndpoint.WritePacket(
                            new PipeStartPacket(Environment.CurrentDirectory, arguments));
                        pipeEndpoint.ReadPacket();
                        break;
                    }
                    catch (PipeException exception)
                    {
                        // Allows up to 10 retries 20 ms apart, roughly 200 ms of extra waiting in
                        // total.
                        if (counter < 10 && exception.ErrorCode == 233) // ERROR_NO_PROCESS_ON_OTHER_END
                        {
                            Thread.Sleep(20);
                            counter++;
                            continue;
                        }

                        // Any other pipe error, or this error on the eleventh attempt, reaches the
                        // outer catch and becomes a TemporaryError.
                        throw;
                    }

                }
                try
                {
                    bool isComplete = false;
                    PipePacket incomingPacket;
                    // ReadPacket returns null once the server closes the connection. Packets of
                    // kinds other than Message and End are ignored.
                    while ((incomingPacket = pipeEndpoint.ReadPacket()) != null)
                    {
                        switch (incomingPacket.Kind)
                        {
                            case PipePacketKind.Message:
                                this.PrintMessage((PipeMessagePacket)incomingPacket);
                                break;
                            case PipePacketKind.End:
                                this.ExitCode = ((PipeEndPacket)incomingPacket).ReturnCode;
                                isComplete = true;
                                break;

                        }
                    }

                    // A closed pipe without an End packet means the run did not finish, so the
                    // attempt is reported as temporary and may be repeated.
                    if (!isComplete)
                    {
                        this.Log.LogWarning("Connection unexpectly closed by the server.");
                        return PipeClientStatus.TemporaryError;
                    }

                    // ExitCode keeps the code from the End packet either way. Any nonzero code is
                    // permanent and is not retried.
                    return this.ExitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
                finally
                {
                    pipeEndpoint.Dispose();
                }
            }
            catch (PipeException e)
            {
                // The full exception text goes into a warning; whether to retry is decided by
                // Execute.
                this.Log.LogWarning("Pipe error on the client: {0}.", e );
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // Runs on every exit path, including the early returns. Detaching the Exited
                // handler and disabling events before disposal keeps a later exit of this server
                // from setting pipeServerExitedEvent.
                if (pipeServerProcess != null)
                {
                    pipeServerProcess.EnableRaisingEvents = false;
                    pipeServerProcess.Exited -= this.OnPipeProcessExited;
                    pipeServerProcess.Dispose();
                }

                pipeAvailableEvent.Close();
            }
        }

        /// <summary>
        /// Non-empty lines arriving through this handler are logged as errors with code PIPESERVER.
        /// Empty lines, and the null that ends the stream, are skipped.
        /// </summary>
        private void OnPipeServerOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                this.Log.LogError( "PipeServer", "PIPESERVER", null, null, 0, 0, 0, 0, e.Data );
            }
        }

        /// <summary>
        /// Non-empty lines arriving through this handler are logged as high-importance messages.
        /// </summary>
        private void OnPipeServerErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                this.Log.LogMessage(MessageImportance.High, e.Data);
            }
        }

        private void OnPipeProcessExited(object sender, EventArgs e)
        {
            this.pipeServerExitedEvent.Set();
        }


        /// <summary>
        /// Maps one message packet from PostSharp onto the MSBuild logger. Errors and asserts
        /// become MSBuild errors, and warnings become warnings, each carrying the message id, help
        /// link and location. Other severities are formatted into a single text line and logged at
        /// an importance chosen from the severity.
        /// </summary>
        private void PrintMessage( PipeMessagePacket message )
        {
            // A message without a file is attributed to POSTSHARP, so errors and warnings still
            // show a source in MSBuild.
            string file = string.IsNullOrEmpty( message.LocationFile ) ? "POSTSHARP" : message.LocationFile;
            switch ( message.Severity )
            {
                case PipeMessageSeverity.Error:
                case PipeMessageSeverity.Assert:
                    this.Log.LogError( "postsharp", 
                        message.MessageId, message.HelpLink, file, message.LocationLine, message.LocationColumn, 0, 0,
                        message.MessageText ?? "" );
                    break;

                case PipeMessageSeverity.Warning:
                    this.Log.LogWarning( "postsharp",
                        message.MessageId, message.HelpLink, file, message.LocationLine, message.LocationColumn, 0, 0, message.MessageText ?? "" );
                    break;

                default:
                    // Give the logger something in a format its regular expressions
                    // might be able to deal with.

                    string format;
                    if (message.LocationColumn != 0)
                    {
                        format = "{0}({1},{2}): {3} {4}: {5}";
                    }
                    else if (message.LocationLine != 0)
                    {
                        format = "{0}({1}): {3} {4}: {5}";
                    }
                    else if ( !string.IsNullOrEmpty( message.LocationFile ) )
                    {
                        format = "{0}: {3} {4}: {5}";
                    }
                    else
                    {
                        format = "{3} {4}: {5}";
                    }

                    // Notification is shown as "message"; every other severity uses its enum name
                    // in lower case, so Verbose becomes "verbose".
                    var symbolicSeverity = message.Severity == PipeMessageSeverity.Notification
                                          ? "message"
                                          : message.Severity.ToString().ToLowerInvariant();

                    var logText = string.Format(format, message.LocationFile, message.LocationLine, message.LocationColumn,
                        symbolicSeverity, message.MessageId, message.MessageText ?? "");

                    switch ( message.Severity )
                    {
                        case PipeMessageSeverity.Notification:
                            this.Log.LogMessage( MessageImportance.High, logText );
                            break;
                        case PipeMessageSeverity.Debug:
                        case PipeMessageSeverity.Verbose:
                            this.Log.LogMessage( MessageImportance.Low, logText );
                            break;

                        case PipeMessageSeverity.BeginExecution:
                            this.Log.LogCommandLine( MessageImportance.Normal, logText );
                            break;
                        // EndExecution messages are not logged, and severities not listed in this
                        // switch log nothing either.
                        case PipeMessageSeverity.EndExecution:
                            break;
                        case PipeMessageSeverity.Info:
                            this.Log.LogMessage( MessageImportance.Normal, logText );
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Lazily splits a semicolon-separated list of name=value entries. Each entry is trimmed
        /// and skipped when empty, then split at its first equals sign; an entry without one yields
        /// an empty value. Example: "a.b=1; c ;;d=x=y" yields (a.b, 1), (c, empty) and (d, x=y). A
        /// null list yields nothing.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ParseNameValuePairs(string s, string name)
        {
            if (s != null)
            {
                foreach (string substring in s.Split(';'))
                {
                    string nvp = substring.Trim(trimmableChars);
                    if (nvp.Length > 0)
                    {
                        this.Log.LogMessage(MessageImportance.Low, "Parsing {1}: {{{0}}}.", nvp, name);
                        int equalIndex = nvp.IndexOf('=');
                        string propertyName;
                        string propertyValue;
                        if ( equalIndex < 0 )
                        {
                            propertyName = nvp;
                            propertyValue = "";
                        }
                        else
                        {
                            propertyName = nvp.Substring( 0, equalIndex );
                            propertyValue = nvp.Substring( equalIndex + 1 );
                        }
                        
                        yield return new KeyValuePair<string, string>( propertyName, propertyValue );
                    }
                }
            }
        }

        /// <summary>
        /// Builds the PostSharp argument list shared by the pipe request and the command line.
        /// Input and Project always come first, followed by switches for the boolean options, the
        /// license and the compatibility level. Then come one /P: per property, one /T: per trace
        /// category, and the message options. Values are not quoted here; quoting happens only in
        /// GenerateCommandLineCommands.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            // On Mono, the input and project paths are prefixed with @.
            string filePrefix = isMono ? "@" : "";

            List<string> commandLine = new List<string>(16);

            // General options.
            commandLine.Add(filePrefix + this.Input);

            // PostSharp configuration file.
            commandLine.Add("/X:" + filePrefix + this.Project);

            // General options.
            if (this.NoLogo)
            {
                commandLine.Add("/NoLogo");
            }

            if (this.AttachDebugger)
            {
                commandLine.Add("/Attach");
            }

            if (this.DisableReflection)
            {
                commandLine.Add("/NoReflection");
            }

            if (!string.IsNullOrEmpty(this.License))
            {
                // Only the letters, digits and hyphens of the license are passed (see
                // CleanLicenseString).
                commandLine.Add(string.Format("/L:{0}", CleanLicenseString(this.License)));
            }

            if (!string.IsNullOrEmpty(this.CompatibilityLevel))
            {
                commandLine.Add(string.Format("/C:{0}", this.CompatibilityLevel));
            }

            // Properties.
            foreach (KeyValuePair<string, string> property in this.ParseNameValuePairs(this.Properties, "property"))
            {
                // An entry without an equals sign produces /P:name= with an empty value.
                commandLine.Add(string.Format("/P:{0}={1}", property.Key, property.Value));
            }

            // Categories.
            if (this.TraceCategories != null)
            {
                // Unlike Properties, empty entries are not filtered here, so a trailing semicolon
                // adds a /T: switch with no category.
                foreach (string substring in this.TraceCategories.Split(';'))
                {
                    this.Log.LogMessage(MessageImportance.Low, "Trace category {{{0}}} shall be enabled.",
                                        substring.Trim(trimmableChars));
                    commandLine.Add(string.Format("/T:{0}", substring.Trim(trimmableChars)));
                }
            }

            // Messages extra options.
            if (this.FailOnUnexpectedMessage)
            {
                // Corresponds to FailOnUnexpectedMessage.
                commandLine.Add("/u");
            }

            // ExpectedMessages, DisabledMessages and EscalatedMessages each become one /E:, /D: or
            // /S: switch per semicolon-separated entry, after trimming.
            if (!string.IsNullOrEmpty(this.ExpectedMessages))
            {
                foreach (string message in this.ExpectedMessages.Split(';'))
                {
                    this.Log.LogMessage(MessageImportance.Low, "Message {{{0}}} shall be expected.",
                                        message.Trim(trimmableChars));
                    commandLine.Add(string.Format("/E:{0}", message.Trim(trimmableChars)));
                }


            }

            if (!string.IsNullOrEmpty(this.DisabledMessages))
            {
                foreach (string message in this.DisabledMessages.Split(';'))
                {
                    commandLine.Add(string.Format("/D:{0}", message.Trim(trimmableChars)));
                }
            }

            if (!string.IsNullOrEmpty(this.EscalatedMessages))
            {
                foreach (string message in this.EscalatedMessages.Split(';'))
                {
                    commandLine.Add(string.Format("/S:{0}", message.Trim(trimmableChars)));
                }
            }

            return commandLine;
        }

        /// <summary>
        /// Command line for the ToolTask host. On Mono, the PostSharp executable path comes first
        /// because the launched program is the current process's main module. The arguments from
        /// GetCommandLineArguments follow, separated by single spaces, and each is quoted when it
        /// does not match allowedUnquoted.
        /// </summary>
        protected override string GenerateCommandLineCommands()
        {

            // Generates the command line is the properties are read.
            StringBuilder commandLine = new StringBuilder();

            if (isMono)
            {
                commandLine.Append(this.GenerateFullPathToToolImpl());
                commandLine.Append(' ');
            }

           List<string> commandLineArguments = this.GetCommandLineArguments();
            for (int i = 0; i < commandLineArguments.Count; i++)
            {
                if (i > 0)
                {
                    commandLine.Append(' ');
                }

                // If the argument contains non-trivial characters, it needs to be quoted.
                bool quoted = !allowedUnquoted.IsMatch(commandLineArguments[i]);

                if (quoted)
                {
                    commandLine.Append('"');
                }
                commandLine.Append(commandLineArguments[i]);
                // Example: the argument C:\My Dir\ is quoted because of the space and written as
                // "C:\My Dir\ ", so the closing quote is not read as escaped.
                if (quoted && commandLineArguments[i].EndsWith("\\"))
                {
                    // If the argument contains \, the Windows command-line parser thinks about escaping, 
                    // so we need to add an additional space at the end of the argument (it will be trimmed
                    // by the command-line parser).
                    commandLine.Append(' ');
                }
                if (quoted)
                {
                    commandLine.Append('"');
                }
            }

            return commandLine.ToString();
        }

        /// <summary>
        /// The executable name is built from Host and TargetPlatform. managed gives
        /// postsharp.&lt;platform&gt;-cil.exe, native gives postsharp.&lt;platform&gt;.exe, and
        /// pipeserver gives postsharp.srv.&lt;platform&gt;.exe; for example, pipeserver with
        /// 4.0-x86 gives postsharp.srv.4.0-x86.exe. Any other Host throws.
        /// </summary>
        protected override string ToolName
        {
            get 
            {
                string prefix;
                string suffix;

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

                // TargetPlatform is used as given, without lower-casing.
                return prefix + this.TargetPlatform + suffix + ".exe";
            }
        }

        /// <summary>
        /// Keeps only letters, digits and hyphens, in their original order; for example, " AB-12
        /// \n" becomes AB-12. The caller checks for an empty license before calling.
        /// </summary>
        private static string CleanLicenseString( string s )
        {
            StringBuilder clean = new StringBuilder( s.Length );

            foreach ( char c in s )
            {
                if ( char.IsLetterOrDigit( c ) || c == '-' )
                {
                    clean.Append( c );
                }
            }

            return clean.ToString();
        }


    }
}
