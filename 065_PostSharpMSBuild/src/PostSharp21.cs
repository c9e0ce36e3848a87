/*
 * Runs the PostSharp 2.1 post-compilation tool from an MSBuild build, either as a child process
 * through ToolTask or by sending a request over a named pipe to a long-lived pipe server process.
 * Execute checks TargetPlatform and Host and switches the pipe server host to Native for
 * unattended builds. It then either calls base.Execute, which relies on ToolName,
 * GenerateFullPathToTool and GenerateCommandLineCommands, or calls ExecutePipeClient up to three
 * times. ExecutePipeClient starts a server when none is listening, using a named mutex so only one
 * process starts it. It then sends the arguments from GetCommandLineArguments and passes message
 * packets to the MSBuild log through PrintMessage until an End packet sets ExitCode. Both paths
 * build their arguments in GetCommandLineArguments, so a new task property only needs to be mapped
 * there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Text;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Pipe;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// MSBuild task for PostSharp 2.1.
    /// </summary>
    public sealed class PostSharp21 : ToolTask
    {
        /// <summary>
        /// Set once by the static constructor: true when the Mono runtime type resolves. It changes
        /// the tool path, the command line and the prefix of the input argument.
        /// </summary>
        private static readonly bool isMono;
        /// <summary>
        /// Configuration name passed to every PipeEndpoint call together with the platform and tool
        /// version, so the client looks up the endpoint for this configuration.
        /// </summary>
        internal const string Build = "Release";

        static PostSharp21()
        {
            // Any exception while probing is swallowed and leaves isMono false, so a type-loading
            // problem cannot stop the task type from initializing.
            try
            {
                isMono = Type.GetType( "System.MonoType", false ) != null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Signalled by OnPipeProcessExited when a server started by this task exits.
        /// ExecutePipeClient waits on it at index 1, next to the availability handle. Because it is
        /// an AutoResetEvent, each Set releases a single wait.
        /// </summary>
        private readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent( false );

        public PostSharp21()
        {
            // -1 is an infinite wait for WaitHandle.WaitAny, so by default the client waits for
            // the server to start with no time limit.
            this.PipeTimeout = -1;
            // Optional resolver read from the AppDomain under a fixed key. When it is absent,
            // PrintMessage uses the file and position carried by the packet.
            this.codeLocationResolver = AppDomain.CurrentDomain.GetData( "PostSharp21.CodeLocationResolver" ) as Action<object[]>;
        }

        /// <summary>
        /// When true, both HandleTaskExecutionErrors and Execute report success whatever the tool
        /// returned.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Filled from base.ExitCode on the process path, or from the End packet's return code on
        /// the pipe path.
        /// </summary>
        [Output]
        public int ExitCode { get; set; }

        /// <summary>
        /// Gets or sets a semi-colon delimited list of names of messages expected in 'PostSharp:' lines present in your code.
        /// </summary>
        public string ExpectedMessages { get; set; }

        /// <summary>
        /// Gets or sets a semi-colon delimited list of names of messages that will be disabled.
        /// </summary>
        public string DisabledMessages { get; set; }

        /// <summary>
        /// Gets or sets a semi-colon delimited list of names of messages that will be escalated to error.
        /// </summary>
        public string EscalatedMessages { get; set; }

        /// <summary>
        /// Fails whenever an unexpected message is emitted at any severity level.
        /// </summary>
        public bool FailOnUnexpectedMessage { get; set; }

        /// <summary>
        /// Gets or sets the path to de input assembly.
        /// </summary>
        [Required]
        public string Input
        {
            get;
            set;
        }

        public string InputReferenceDirectory { get; set; }
        /// <summary>
        /// Gets or sets the PostSharp project specification.
        /// </summary>
        [Required]
        public string Project { get; set; }

        /// <summary>
        /// Gets or sets a semi-colon delimited list of variable definitions <code>name1=value1;...;nameN=valueN</code>.
        /// </summary>
        public string Properties { get; set; }

        /// <summary>
        /// Gets or sets a semi-colon delimited list of names of categories for which the trace is enabled.
        /// </summary>
        public string TraceCategories { get; set; }

        /// <summary>
        /// Disables the PostSharp logo.
        /// </summary>
        public bool NoLogo { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the debugger should be attached
        /// at the beginning of the execution of PostSharp 2.1.
        /// </summary>
        public bool AttachDebugger { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether the debugger should be attached
        /// at the beginning of the execution of the client MSBuild task.
        /// </summary>
        public bool ClientAttachDebugger { get; set; }

        /// <summary>
        /// Disables indirect methods and fields, and the System.Reflection namespace.
        /// </summary>
        public bool DisableReflection { get; set; }

        /// <summary>
        /// When true, /NoSystemBindingPolicies is added to the arguments.
        /// </summary>
        public bool DisableSystemBindingPolicies { get; set; }

        /// <summary>
        /// Gets or sets the kind of host that runs PostSharp: Managed, Native or PipeServer.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Milliseconds to wait for a started server to listen, also passed to
        /// PipeEndpoint.OpenClient. The constructor sets it to -1.
        /// </summary>
        public int PipeTimeout { get; set; }

        /// <summary>
        /// Passed as /L: after CleanLicenseString removes all whitespace from it.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// Gets or sets a semi-colon delimited list of add-in files.
        /// </summary>
        public ITaskItem[] AddIns { get; set; }

        /// <summary>
        /// Gets or sets the target platform of the PostSharp tool that should run.
        /// </summary>
        [Required]
        public string TargetPlatform { get; set; }

        /// <summary>
        /// Passed as /C: when not empty.
        /// </summary>
        public string CompatibilityLevel { get; set; }

        /// <summary>
        /// Passed as /M: when not empty.
        /// </summary>
        public string MetricsFile { get; set; }

        /// <summary>
        /// Gets or sets the directory containing the PostSharp tool.
        /// </summary>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Lets ToolTask count a failed run as success when IgnoreError is set.
        /// </summary>
        protected override bool HandleTaskExecutionErrors()
        {
            return this.IgnoreError || base.HandleTaskExecutionErrors();
        }


        protected override string GenerateFullPathToTool()
        {
            // On Mono the process started is the runtime executable hosting this process.
            // GenerateCommandLineCommands then puts the real tool path first on the command line.
            if ( isMono )
            {
                return Process.GetCurrentProcess().MainModule.FileName;   
            }
            else
            {
                return GenerateFullPathToToolImpl();
            }
        }

        private string GenerateFullPathToToolImpl()
        {
            // Without ToolDirectory, the tool is looked for in the directory of this task's
            // assembly.
            string toolDirectory = this.ToolDirectory ?? Path.GetDirectoryName( typeof( PostSharp21 ).Assembly.Location );
            return Path.Combine( toolDirectory, this.ToolName );

        }

        /// <summary>
        /// Gets the name of the tool EXE file.
        /// </summary>
        protected override string ToolName
        {
            get
            {
                string prefix;
                string suffix;



                // Host is lowercased, so any casing is accepted, and an unrecognised value throws.
                switch ( this.Host.ToLowerInvariant() )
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
                        throw new Exception( "Invalid value for property Host." );
                }

                // Example: Host Managed with TargetPlatform 4.0-x86 gives
                // postsharp.4.0-x86-cil.exe, while PipeServer gives postsharp.srv.4.0-x86.exe.
                return prefix + this.TargetPlatform + suffix + ".exe";
            }
        }

        /// <summary>
        /// Outcome of one pipe session; Execute retries only on TemporaryError.
        /// </summary>
        private enum PipeClientStatus
        {
            Success = 0,
            PermanentError = 1,
            TemporaryError = 2,
        }

        public override bool Execute()
        {
            if ( ClientAttachDebugger )
            {
                Debugger.Launch();
            }
            
            // Checked after lowercasing, so 4.0-X86 is accepted as well.
            string[] validTargetPlatforms = new[] { "2.0-x64", "2.0-x86", "4.0-x64", "4.0-x86" };
            if ( !validTargetPlatforms.Contains( this.TargetPlatform.ToLowerInvariant() ) )
            {
                this.Log.LogError( "Invalid value for task property TargetPlatform. Valid values are: '2.0-x86', '2.0-x64', '4.0-x86', '4.0-x64'." );
            }

            // An empty Host defaults to the pipe server.
            if ( string.IsNullOrEmpty( this.Host ) )
            {
                this.Host = "pipeserver";
            }

            switch ( this.Host.ToLowerInvariant() )
            {
                case "managed":
                case "native":
                    break;

                case "pipeserver":
                    // The pipe server is kept only for an interactive process outside session 0.
                    // Otherwise Host becomes Native and the tool runs as an ordinary child
                    // process.
                    if ( Environment.UserInteractive && Process.GetCurrentProcess().SessionId != 0 )
                    {
                        // If we are attached to a console and we are not session 0, we trust that the build agent is not in unattened mode.
                        break;
                    }
                    else
                    {
                        this.Log.LogMessage( MessageImportance.Normal, "PostSharp pipe server disabled because the build is unattended.");
                        this.Host = "Native";
                        break;
                    }
                default:
                    this.Log.LogError( "Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'." );
                    break;
            }

            bool success = false;
            // Compared ignoring case because Host may still carry the user's casing, such as
            // PipeServer.
            if ( this.Host.Equals( "pipeserver", StringComparison.OrdinalIgnoreCase ) )
            {
                // retries counts temporary failures. Attempts 0 and 1 log a warning and loop, and
                // a third temporary failure logs an error, so ExecutePipeClient runs at most three
                // times.
                for ( int retries = 0; ; retries++ )
                {
                    PipeClientStatus status = this.ExecutePipeClient();

                    if ( status != PipeClientStatus.TemporaryError )
                    {
                        success = status == PipeClientStatus.Success;
                        break;
                    }
                    else if ( retries < 2 )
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
                // ToolTask runs the executable from GenerateFullPathToTool with
                // GenerateCommandLineCommands. Its exit code is copied so ExitCode is set on both
                // paths.
                success = base.Execute();
                this.ExitCode = base.ExitCode;
            }
            return this.IgnoreError || success;
        }

        /// <summary>
        /// Runs one client session: makes sure a server is listening, connects, sends the start
        /// request and relays the server's packets. Pipe errors and early server exits return
        /// TemporaryError so Execute can retry. A missing tool, a failed start or a start timeout
        /// returns PermanentError.
        /// </summary>
        private PipeClientStatus ExecutePipeClient()
        {
            this.Log.LogMessage(MessageImportance.Normal, "Connecting to PostSharp pipe server. TargetPlatform={0}, Build={1}.", this.TargetPlatform, Build);

            // The file version of this assembly is part of the endpoint identity, together with
            // the platform and Build.
            string toolVersion = GetToolVersion();

            // Signalled while a server is listening on this endpoint; closed in the outer finally.
            var availableWaitHandle = PipeEndpoint.GetPipeAvailableWaitHandle( this.TargetPlatform.ToString(), Build, toolVersion );
            Process process = null;
            // Measures the time until the connection succeeds, which is reported in the connected
            // log message.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {

                // Determine whether a process is already listening.
                if (!availableWaitHandle.WaitOne(0))
                {

                    // No process is listening, start a new one. Use a mutex to prevent that several processes start simultaneously.
                    bool mutexInitiallyOwned;
                    // The mutex name is derived from the endpoint name. Only the creator that
                    // receives initial ownership starts a server; other clients just wait on the
                    // availability handle.
                    using ( Mutex mutex = new Mutex( true, PipeEndpoint.GetEndpointUniqueName( this.TargetPlatform.ToString(), Build, toolVersion ) + "-starting", out mutexInitiallyOwned ) )
                    {


                        // Index 0 is always the availability handle. Index 1, the exit event, is
                        // added only when this process starts the server, and the switch on
                        // handleIndex relies on that order.
                        List<WaitHandle> waitHandles = new List<WaitHandle>( 2 ) { availableWaitHandle };

                        if ( mutexInitiallyOwned )
                        {
                            // The process is not already starting. 
                            string toolPath = string.IsNullOrEmpty( ToolPath ) ? GenerateFullPathToTool() : ToolPath;
                            if ( !File.Exists( toolPath ) )
                            {
                                this.Log.LogError( "File not found: {0}.", toolPath );
                                return PipeClientStatus.PermanentError;
                            }

                            this.Log.LogMessage( MessageImportance.Normal, "Starting the pipe server: {0}.", toolPath );
                            
                            string pipeName = PipeEndpoint.GetPipeName( this.TargetPlatform.ToString(), Build, toolVersion );
                            
                            // The server receives the pipe name through the /tp argument.
                            ProcessStartInfo startInfo = new ProcessStartInfo { FileName = toolPath, Arguments = "/tp " + pipeName };

                            try
                            {
                                process = Process.Start( startInfo );
                                // EnableRaisingEvents must be true for Exited to fire and signal
                                // pipeServerExitedEvent.
                                process.EnableRaisingEvents = true;
                                process.OutputDataReceived += new DataReceivedEventHandler( OnPipeServerOutputDataReceived );
                                process.ErrorDataReceived += new DataReceivedEventHandler(OnPipeServerErrorDataReceived);
                                process.Exited += OnPipeProcessExited;
                            }
                            catch ( Exception e )
                            {
                                this.Log.LogErrorFromException( e );
                                return PipeClientStatus.PermanentError;
                            }

                            waitHandles.Add( this.pipeServerExitedEvent );
                        }

                        
                        // Wait for the process to be listening on the pipe.
                        this.Log.LogMessage (MessageImportance.Low, "Waiting for the pipe server.");
                        
                        
                        // Returns 0 when the server is listening, 1 when the server this task
                        // started exited first, or WaitTimeout after PipeTimeout milliseconds.
                        int handleIndex = WaitHandle.WaitAny( waitHandles.ToArray(), this.PipeTimeout );

                        switch ( handleIndex )
                        {
                            case 0:
                                // PostSharp.Pipe.Server process is now running.

                                break;

                            // Both outcomes return TemporaryError, so Execute retries and may
                            // start a fresh server.
                            case 1:
                                // The PostSharp.Pipe.Server process exited before accepting client connections.
                                if ( process.WaitForExit( 1000 ) )
                                {
                                    // This is a real process exit.
                                    this.Log.LogWarning( "The pipe server exited with code {0}.", process.ExitCode );
                                }
                                else
                                {
                                    // This is just an artifact of the program that tries to establish the pipe server.
                                    this.Log.LogWarning( "The pipe server disconnected but did not exit." );
                                }

                                return PipeClientStatus.TemporaryError;

                            // A start timeout is final and is not retried.
                            case WaitHandle.WaitTimeout:
                                // Time out.
                                this.Log.LogError( "The pipe server failed to start in due time. TargetPlatform={0}, Build={1}.", this.TargetPlatform, Build );
                                return PipeClientStatus.PermanentError;
                        }
                    }
                }


                // Now we are sure that the server is running, connect to it.

                this.Log.LogMessage(MessageImportance.Low, "Connecting to the pipe server.");

                PipeEndpoint pipe;
                for ( int connectionAttempt = 0 ; ; connectionAttempt++ )
                {
                    // Each attempt opens a new endpoint, with PipeTimeout as the first timeout and
                    // an infinite second timeout.
                    pipe = PipeEndpoint.OpenClient( this.TargetPlatform.ToString(), Build, toolVersion, PipeTimeout, System.Threading.Timeout.Infinite );
                    try
                    {
                        // Read the server's handshake packet.
                        pipe.ReadPacket();

                        // The arguments are built only after the handshake packet has been read.
                        string[] arguments = this.GetCommandLineArguments().ToArray();
                        this.Log.LogMessage( MessageImportance.Low, "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}", arguments.Length, string.Join( "; ", arguments ), stopwatch.ElapsedMilliseconds );
                        // The server receives this process's working directory along with the
                        // arguments.
                        pipe.WritePacket( new PipeStartPacket( Environment.CurrentDirectory, arguments ) );
                        // Reads the server's reply to the start packet before the message loop
                        // begins.
                        pipe.ReadPacket();
                        break;
                    }
                    catch ( PipeException pipeException )
                    {
                        // Only a PipeException with error code 233 is retried, up to ten times
                        // with 20 ms pauses. Any other error, or an eleventh failure, reaches the
                        // outer catch and becomes TemporaryError.
                        if ( connectionAttempt < 10 && pipeException.ErrorCode == 233)
                        {
                            // Wait a bit before retrying.
                            Thread.Sleep( 20 );
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                try
                {

                    // Now that we are connected, wait for the response.

                    bool finished = false;

                    PipePacket packet;

                    // Reading goes on until ReadPacket returns null; packet kinds other than
                    // Message and End are ignored.
                    while ( ( packet = pipe.ReadPacket() ) != null )
                    {
                        switch ( packet.Kind )
                        {
                            case PipePacketKind.Message:
                                this.PrintMessage( (PipeMessagePacket) packet );
                                break;

                            case PipePacketKind.End:
                                this.ExitCode = ( (PipeEndPacket) packet ).ReturnCode;
                                finished = true;
                                break;
                        }
                    }

                    // If the stream closes without an End packet, the session is treated as a
                    // server failure that is worth retrying.
                    if ( !finished )
                    {
                        this.Log.LogWarning( "Connection unexpectly closed by the server." );
                        return PipeClientStatus.TemporaryError;
                    }

                    // A nonzero return code from the server is final and is not retried.
                    return this.ExitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
                finally
                {
                    pipe.Dispose();
                }
            }
            catch ( PipeException e )
            {
                this.Log.LogWarning( "Pipe error on the client: {0}.", e );
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // Runs on every return. It detaches the exit handler so a later exit does not
                // signal pipeServerExitedEvent, and releases the Process object without stopping
                // the server.
                if (process != null)
                {

                    process.EnableRaisingEvents = false;
                    process.Exited -= OnPipeProcessExited;
                    process.Dispose();
                    process = null;
                }

                availableWaitHandle.Close();
            }
        }

        /// <summary>
        /// Formats this assembly's four file version parts as Major.Minor.Build.Private, for
        /// example 2.1.5.0. PostSharp21Shutdown uses it to address the same endpoints.
        /// </summary>
        public static string GetToolVersion()
        {
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo( typeof( PostSharp21 ).Assembly.Location );
            
            string deploymentTag = string.Format(
                "{0}.{1}.{2}.{3}",
                versionInfo.FileMajorPart,
                versionInfo.FileMinorPart,
                versionInfo.FileBuildPart,
                versionInfo.FilePrivatePart );

            return deploymentTag;
        }

        /// <summary>
        /// Each non-empty line is logged as an error with subcategory PipeServer and code
        /// PIPESERVER.
        /// </summary>
        private void OnPipeServerOutputDataReceived( object sender, DataReceivedEventArgs e )
        {
            if ( !string.IsNullOrEmpty( e.Data ) )
            {
                // Data on the redirected output is generally used for pre-command-line parsing error.
                this.Log.LogError( "PipeServer", "PIPESERVER", null, null, 0, 0, 0, 0, e.Data );
            }
        }

        /// <summary>
        /// Each non-empty line is logged at high importance.
        /// </summary>
        private void OnPipeServerErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if ( !string.IsNullOrEmpty( e.Data  ))
            {
                // Data on the redirected error is used for user logs and debugging.
                this.Log.LogMessage(MessageImportance.High, e.Data);
            }
        }

        /// <summary>
        /// Signals the event that ExecutePipeClient waits on at index 1.
        /// </summary>
        private void OnPipeProcessExited(object sender, EventArgs e)
        {
            this.pipeServerExitedEvent.Set();
        }

        /// <summary>
        /// Called with an array whose element 0 holds the code element. The resolver fills the
        /// file, line and column into elements 1 to 3, and leaving element 1 null means it found
        /// nothing.
        /// </summary>
        Action<object[]> codeLocationResolver;
        
        /// <summary>
        /// Turns one message packet into an MSBuild log entry. Errors and warnings use the
        /// structured overloads carrying code, help keyword and location; other severities are
        /// formatted into a single text line.
        /// </summary>
        private void PrintMessage( PipeMessagePacket message )
        {
            string file = null;
            int line = 0;
            int column = 0;

            if ( !string.IsNullOrEmpty( message.LocationCodeElement ) && this.codeLocationResolver != null )
            {
                object[] parameters = new object[4];
                parameters[0] = message.LocationCodeElement;
                this.codeLocationResolver( parameters );

                // Line and column are read only when a file was returned, and must then be boxed
                // ints or the casts throw.
                if ( parameters[1] != null )
                {
                    file = (string) parameters[1];
                    line = (int) parameters[2];
                    column = (int) parameters[3];
                }

            }

            // Falls back to the packet's own location. An empty file name becomes POSTSHARP so the
            // entry still names a source.
            if ( file == null )
            {
                file = string.IsNullOrEmpty( message.LocationFile ) ? "POSTSHARP" : message.LocationFile;
                line = message.LocationLine;
                column = message.LocationColumn;
            }

            switch ( message.Severity )
            {
                // Unhandled exceptions are logged as errors as well.
                case PipeMessageSeverity.Error:
                case PipeMessageSeverity.UnhandledException:
                    // If it is an error, we use the MSBuild error logging method, that allow us to control things like
                    // the error category (useful for user builds) or the warning hyperlink (if a URL exists).
                    //
                    // MSDN now calls it <subcategory> and it must appear before the code.
                    this.Log.LogError (
                        "postsharp",    // <subcategory>
                        message.MessageId,  // <code>
                        message.HelpLink,   // <helpkeyword>
                        file,  // <file>
                        line,            // <line>
                        column,         // <column>
                        0,              // <endLine>
                        0,              // <endColumn>
                        message.MessageText ?? "" );  //<message>
                    break;

                case PipeMessageSeverity.Warning:
                    // Same as above.
                    this.Log.LogWarning (
                        "postsharp",        // <subcategory>
                        message.MessageId,  // <code>
                        message.HelpLink,   // <helpkeyword>
                        file,               // <file>
                        line,               // <line>
                        column,             // <column>
                        0,                  // <endLine>
                        0,                  // <endColumn>
                        message.MessageText ?? "" );    //<message>
                    break;

                default:
                    string messageFormat;
                    if ( column != 0 )
                    {
                        messageFormat = "{0}({1},{2}): {3} {4}: {5}";
                    }
                    else if (line != 0)
                    {
                        messageFormat = "{0}({1}): {3} {4}: {5}";
                    }
                    else if ( !string.IsNullOrEmpty( file ) )
                    {
                        messageFormat = "{0}: {3} {4}: {5}";
                    }
                    else
                    {
                        messageFormat = "{3} {4}: {5}";
                    }

                    // Output is shown as message; every other severity shows its lowercased enum
                    // name.
                    string severity = message.Severity == PipeMessageSeverity.Output ? "message" : message.Severity.ToString().ToLowerInvariant();


                    string evenMoreFormattedMessage = string.Format( messageFormat, message.LocationFile, line, column, severity, message.MessageId, message.MessageText ?? "" );

                    // A severity not listed here is formatted but never logged.
                    switch ( message.Severity )
                    {
                        case PipeMessageSeverity.Output:
                            this.Log.LogMessage( MessageImportance.High , evenMoreFormattedMessage );
                            break;
                        
                        case PipeMessageSeverity.Info:
                            this.Log.LogMessage( MessageImportance.Normal, evenMoreFormattedMessage );
                            break;

                        case PipeMessageSeverity.Debug:
                        case PipeMessageSeverity.Default:
                            this.Log.LogMessage( MessageImportance.Low, evenMoreFormattedMessage );
                            break;

                        case PipeMessageSeverity.RawOutput:
                            // RawOutput goes through LogCommandLine rather than LogMessage.
                            this.Log.LogCommandLine( MessageImportance.Normal, evenMoreFormattedMessage );
                            break;
                    }
                    break;

            }
        }

        /// <summary>
        /// Lazily splits s on semicolons into name and value pairs, trimming each entry and
        /// skipping empty ones; a null s yields nothing. Only the first = separates, so ' A=1; B
        /// ;C=x=y' yields (A,1), (B,empty) and (C,x=y). Text on either side of = is not trimmed
        /// further.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ParseNameValuePairs( string s, string name )
        {

            if ( s != null )
            {
                string[] variables = s.Split( ';' );
                foreach ( string variable in variables )
                {


                    string trimmedVariable = variable.Trim( trimmableChars );
                    if ( trimmedVariable.Length == 0 ) continue;

                    this.Log.LogMessage( MessageImportance.Low, "Parsing {1}: {{{0}}}.", trimmedVariable, name );

                    int variableLength = trimmedVariable.IndexOf( '=' );
                    string variableName;
                    string variableValue;
                    if ( variableLength < 0 )
                    {
                        variableName = trimmedVariable;
                        variableValue = "";
                    }
                    else
                    {
                        variableName = trimmedVariable.Substring( 0, variableLength );
                        variableValue = trimmedVariable.Substring( variableLength + 1 );
                    }


                    yield return new KeyValuePair<string, string>( variableName, variableValue );
                }
            }
        }

        /// <summary>
        /// Builds the argument list shared by both paths: input and project first, then flags,
        /// license, compatibility level, properties, add-ins, trace categories, message options and
        /// the metrics file, in that fixed order. Arguments are left unquoted here:
        /// GenerateCommandLineCommands quotes them for the process path, and the pipe path sends
        /// them as they are.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            // On Mono the input path is prefixed with @.
            string notExpanded = isMono ? "@" : "";

            List<string> arguments = new List<string>( 16 ) { notExpanded + this.Input, "/X:" + this.Project };

            if ( this.NoLogo )
            {
                arguments.Add( "/NoLogo" );
            }


            if ( this.AttachDebugger )
            {
                arguments.Add( "/Attach" );
            }

            if ( this.DisableReflection )
            {
                arguments.Add( "/NoReflection" );
            }

            if ( this.DisableSystemBindingPolicies )
            {
                arguments.Add( "/NoSystemBindingPolicies" );
            }

            if ( !string.IsNullOrEmpty( this.License ) )
            {
                arguments.Add( string.Format( "/L:{0}", CleanLicenseString( this.License ) ) );
            }

            if ( !string.IsNullOrEmpty( this.CompatibilityLevel ) )
            {
                arguments.Add( string.Format( "/C:{0}", this.CompatibilityLevel ) );
            }

            foreach ( KeyValuePair<string, string> variable in this.ParseNameValuePairs( this.Properties, "property" ) )
            {
                arguments.Add( string.Format( "/P:{0}={1}", variable.Key, variable.Value ) );
            }

            if ( this.AddIns != null )
            {
                foreach ( ITaskItem addIn in this.AddIns )
                {
                    // FullPath metadata gives an absolute path, which is wrapped in literal quotes
                    // inside the argument.
                    string filePath = addIn.GetMetadata( "FullPath" );
                    arguments.Add( string.Format( "/A:\"{0}\"", filePath ) );
                }
            }

            // Checked only for null, so each semicolon-separated entry, including an empty one,
            // becomes a trimmed /T: argument.
            if ( TraceCategories != null )
            {
                foreach ( string traceCategory in this.TraceCategories.Split( ';' ) )
                {
                    this.Log.LogMessage( MessageImportance.Low, "Trace category {{{0}}} shall be enabled.", traceCategory.Trim( trimmableChars ) );
                    arguments.Add( string.Format( "/T:{0}", traceCategory.Trim( trimmableChars ) ) );
                }
            }

            if ( FailOnUnexpectedMessage )
            {
                arguments.Add( "/u" );
            }

            // Each entry becomes a trimmed /E: argument; empty entries between semicolons are kept
            // as empty names.
            if ( !string.IsNullOrEmpty( this.ExpectedMessages ) )
            {
                foreach ( string expected in this.ExpectedMessages.Split( ';' ) )
                {
                    this.Log.LogMessage( MessageImportance.Low, "Message {{{0}}} shall be expected.", expected.Trim( trimmableChars ) );
                    arguments.Add( string.Format( "/E:{0}", expected.Trim( trimmableChars ) ) );
                }
            }

            // Each entry becomes a trimmed /D: argument.
            if ( !string.IsNullOrEmpty( this.DisabledMessages ) )
            {
                foreach ( string disabled in this.DisabledMessages.Split( ';' ) )
                {
                    arguments.Add( string.Format( "/D:{0}", disabled.Trim( trimmableChars ) ) );
                }
            }

            // Each entry becomes a trimmed /S: argument.
            if ( !string.IsNullOrEmpty( this.EscalatedMessages ) )
            {
                foreach ( string escalated in this.EscalatedMessages.Split( ';' ) )
                {
                    arguments.Add( string.Format( "/S:{0}", escalated.Trim( trimmableChars ) ) );
                }
            }

            if ( !string.IsNullOrEmpty( this.MetricsFile ) )
            {
                arguments.Add( string.Format( "/M:{0}", this.MetricsFile ) );
            }

            return arguments;
        }

        /// <summary>
        /// Arguments made only of letters, digits, backslash, slash, colon, dot, underscore, plus,
        /// minus and equals stay unquoted. Anything else, such as a space, forces quotes, while an
        /// empty argument matches and stays bare.
        /// </summary>
        private static readonly Regex allowedUnquoted
            = new Regex( "^[a-z\\\\/:0-9\\._+\\-=]*$", RegexOptions.IgnoreCase );

        /// <summary>
        /// Whitespace trimmed from both ends of each list entry.
        /// </summary>
        private static readonly char[] trimmableChars = new[] { ' ', '\t', '\f', '\n', '\r' };

        /// <summary>
        /// Removes every whitespace character anywhere in the string, not only at the ends, so 'AB
        /// CD\r\nEF' becomes 'ABCDEF'.
        /// </summary>
        private static string CleanLicenseString( string s )
        {
            StringBuilder sb = new StringBuilder( s.Length );

            foreach ( char c in s )
            {
                if ( !char.IsWhiteSpace( c ) )
                {
                    sb.Append( c );
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins the arguments with single spaces and quotes any argument that allowedUnquoted
        /// rejects. On Mono the real tool path comes first, because GenerateFullPathToTool returns
        /// the runtime executable.
        /// </summary>
        protected override string GenerateCommandLineCommands()
        {
            StringBuilder builder = new StringBuilder();
            if (isMono)
            {
                builder.Append(GenerateFullPathToToolImpl());
                builder.Append(' ');
            }

            List<string> arguments = GetCommandLineArguments();
            for (int i = 0; i < arguments.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(' ');
                }

                // Example: /X:my project.psproj contains a space, so it is written as "/X:my
                // project.psproj".
                bool mustBeQuoted = !allowedUnquoted.IsMatch(arguments[i]);

                if (mustBeQuoted)
                    builder.Append('"');

                builder.Append(arguments[i]);

                if (mustBeQuoted && arguments[i].EndsWith("\\"))
                {
                    // The argument is quoted, and it ends with a backslash, we add a space
                    // at the end, not to have the quote escaped.
                    builder.Append(' ');
                }

                if (mustBeQuoted)
                    builder.Append('"');
            }

            return builder.ToString();
        }
    }

}
