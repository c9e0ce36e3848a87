/*
 * An MSBuild task that runs an external code post-processor on the compiled input assembly. It
 * either launches the tool as an ordinary process through the ToolTask base (Managed or Native
 * host) or hands the job to a long-lived pipe server process (PipeServer host, the default).
 * Execute validates TargetPlatform and Host, then picks the path, and GetCommandLineArguments
 * turns the task properties into one argument list that both paths share. On the pipe path,
 * ExecutePipeClient starts the server if no other client has, waits for it, sends the working
 * directory and arguments, and relays each returned message into the MSBuild log through
 * PrintMessage until an end packet carries the exit code. Execute retries temporary pipe failures
 * for up to three attempts in all, while permanent errors and nonzero exit codes end the run at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Each instance serves one task invocation; static state is limited to the runtime check and
    /// two read-only tables, while the exit event and the location resolver belong to the instance.
    /// </summary>
    public sealed class PostSharp21 : ToolTask
    {
        /// <summary>
        /// Build flavour passed, together with the target platform and this assembly's file
        /// version, to every endpoint-naming call, so a client only meets a server whose three
        /// values match exactly.
        /// </summary>
        internal const string Build = "Release";

        /// <summary>
        /// True when running on Mono; it changes the executable launched, puts the tool path first
        /// on the command line, and prefixes the input path with '@'.
        /// </summary>
        private static readonly bool isMono;

        #region Initialization

        static PostSharp21()
        {
            try
            {
                // The type name resolves only on the Mono runtime; passing false makes a missing
                // type return null instead of throwing, and any other failure is swallowed so the
                // flag stays false.
                isMono = Type.GetType("System.MonoType", false) != null;
            }
            catch
            {
            }
        }

        #endregion
        #region Fields.

        /// <summary>
        /// Set by OnPipeProcessExited when a server this client launched exits; it is the second
        /// handle in the startup wait, so index 1 there means the server died before signalling
        /// availability.
        /// </summary>
        private readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Optional callback read from the AppDomain data slot; the 'as' cast leaves it null when
        /// the slot is empty or holds another type, and PrintMessage then uses the message's own
        /// file location.
        /// </summary>
        private readonly Action<object[]> codeLocationResolver;

        #endregion;

        #region Construction

        /// <summary>
        /// Sets PipeTimeout to -1, which WaitHandle.WaitAny treats as an infinite wait, and
        /// captures the resolver once so every message from this run goes through the same
        /// callback.
        /// </summary>
        public PostSharp21()
        {
            // Initialize properties with default values.

            this.PipeTimeout = -1;
            this.codeLocationResolver = AppDomain.CurrentDomain.GetData("PostSharp21.CodeLocationResolver") as Action<object[]>;
        }

        #endregion

        #region Properties

        #region ToolTask's properties

        /// <summary>
        /// Gets or sets a value indicating whether the task should report a failure to the host and make it
        /// possible to continue with the postbuild task or not.
        /// </summary>
        public bool IgnoreError { get; set; }

        /// <summary>
        /// Gets or sets the directory containing PostSharp.
        /// </summary>
        public string ToolDirectory { get; set; }

        /// <summary>
        /// Exit code returned by PostSharp, or -1 if no code was returned.
        /// </summary>
        [Output]
        public int ExitCode { get; set; }

        #endregion

        #region Options

        /// <summary>
        /// List of expected and required messages with complete ID, like "CAT####". Multiple
        /// message IDs are separated with semicolons.
        /// </summary>
        public string ExpectedMessages { get; set; }

        /// <summary>
        /// List of disabled messages with complete ID, like "CAT####". Multiple
        /// message IDs are separated with semicolons.
        /// </summary>
        public string DisabledMessages { get; set; }

        /// <summary>
        /// List of escalated messages with complete ID, like "CAT####". Multiple
        /// message IDs are separated with semicolons.
        /// </summary>
        public string EscalatedMessages { get; set; }

        /// <summary>
        /// If set to <b>True</b>, PostSharp will fail if any unexpected message is
        /// emitted.
        /// </summary>
        public bool FailOnUnexpectedMessage { get; set; }

        #endregion

        #region Project parameters

        /// <summary>
        /// Gets or sets the full path to the input assembly.
        /// </summary>
        [Required]
        public string Input { get; set; }

        /// <summary>
        /// Gets or sets the path, separated with semicolons if many directories are
        /// required, to directories that contain input assemblies.
        /// </summary>
        public string InputReferenceDirectory { get; set; }

        /// <summary>
        /// File name of the PostSharp project that must be applied to this assembly.
        /// </summary>
        [Required]
        public string Project { get; set; }

        /// <summary>
        /// Project properties (<c>name=value</c> pairs), separated by semicolons.
        /// </summary>
        public string Properties { get; set; }

        /// <summary>
        /// Trace categories to be enabled, separated by semicolons.
        /// </summary>
        public string TraceCategories { get; set; }

        #endregion

        #region Processing

        /// <summary>
        /// Gets or sets a value indicating whether the initial logo should be hidden.
        /// </summary>
        public bool NoLogo { get; set; }

        /// <summary>
        /// If set to <b>True</b>, a debugger is attached to PostSharp at the beginning of execution.
        /// </summary>
        public bool AttachDebugger { get; set; }

        /// <summary>
        /// If set to <b>True</b>, a managed debugger is attached to the task at the beginning of execution.
        /// </summary>
        public bool ClientAttachDebugger { get; set; }

        /// <summary>
        /// If set to <b>True</b>, PostSharp will not use the pluggable reflection engine.
        /// </summary>
        public bool DisableReflection { get; set; }

        /// <summary>
        /// If set to <b>True</b>, PostSharp will not use assembly remapping in the binding policy file.
        /// </summary>
        public bool DisableSystemBindingPolicies { get; set; }

        /// <summary>
        /// What should be used to host PostSharp (Managed, Native or PipeServer)?
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Timeout, in milliseconds, of the pipe clients.
        /// </summary>
        public int PipeTimeout { get; set; }

        #endregion

        #region PostSharp enterprise options

        /// <summary>
        /// Enterprise license key.
        /// </summary>
        public string License { get; set; }

        /// <summary>
        /// List of add-ins.
        /// </summary>
        public ITaskItem[] AddIns { get; set; }

        #endregion;

        #region Platform

        /// <summary>
        /// .NET Framework version and platform.
        /// </summary>
        [Required]
        public string TargetPlatform { get; set; }

        /// <summary>
        /// Specifies if the input assembly is .NET 2.0 or .NET 4.0 (or higher). If the input assembly
        /// is in .NET 4 then, PostSharp and all its framework modules are loaded in .NET 4 framework.
        /// Should be set to #### 4 ####  for CLR Mixed-mode assemblies.
        /// </summary>
        public string CompatibilityLevel { get; set; }

        #endregion

        #region Metrics

        /// <summary>
        /// Specifies a file into which to dump metrics (advanced users only).
        /// </summary>
        public string MetricsFile { get; set; }

        #endregion

        #endregion;

        #region Execution

        /// <summary>
        /// ToolTask consults this when the tool process exits with a nonzero code; with IgnoreError
        /// set it returns true without calling the base, so the base handling is skipped and the
        /// task is not failed.
        /// </summary>
        protected override bool HandleTaskExecutionErrors()
        {
            return this.IgnoreError || base.HandleTaskExecutionErrors();
        }

        /// <summary>
        /// Returns the full path to the tool, or, in case of pipe server, the full path to the server.
        /// </summary>
        protected override string GenerateFullPathToTool()
        {
            // On Mono the launched executable is the main module of the process hosting this
            // build, and GenerateCommandLineCommands puts the real tool path first in the
            // arguments so that host runs it.
            if ( isMono )
            {
                return Process.GetCurrentProcess().MainModule.FileName;
            }

            return this.GenerateFullPathToToolImpl();
        }

        /// <summary>
        /// Resolves the tool as ToolDirectory, or this task assembly's folder when that is unset,
        /// joined with ToolName; the file name therefore depends on Host and TargetPlatform.
        /// </summary>
        private string GenerateFullPathToToolImpl()
        {
            string toolDirectory = Path.GetFullPath( this.ToolDirectory ?? Path.GetDirectoryName( this.GetType().Assembly.Location ) );


            // When a 32-bit process runs on 64-bit Windows, a tool folder under the 64-bit Program
            // Files root is moved under the x86 root. With ProgramW6432='C:\Program Files' and
            // ProgramFiles(x86)='C:\Program Files (x86)', 'C:\Program Files\Tool\bin' becomes
            // 'C:\Program Files (x86)\Tool\bin'; the rewrite is skipped if either variable is
            // empty.
            if ( IsWow64() )
            {
                // Rewrite Program Files.

                string program6432 = Environment.GetEnvironmentVariable( "ProgramW6432" );
                string programx86 = Environment.GetEnvironmentVariable( "ProgramFiles(x86)" );

                base.Log.LogMessage( MessageImportance.Low, "Detected WOW64. Environment variables: ProgramW6432='{0}', ProgramFiles(x86)='{1}'.", program6432, programx86 );

                if ( !string.IsNullOrEmpty( program6432 ) && !string.IsNullOrEmpty( programx86 ) )
                {
                    // Both roots get exactly one trailing backslash, so the prefix test matches
                    // whole folder names ('C:\Program FilesX' does not match) and the remainder
                    // has no leading separator for Path.Combine.
                    program6432 = program6432.TrimEnd( '\\' ) + '\\';
                    programx86 = programx86.TrimEnd( '\\' ) + '\\';

                    if ( toolDirectory.StartsWith( program6432, StringComparison.OrdinalIgnoreCase ) )
                    {
                        toolDirectory = Path.Combine( programx86, toolDirectory.Substring( program6432.Length ) );
                        base.Log.LogMessage( MessageImportance.Low, "ToolDirectory rewrote to '{0}' because of WOW64.", toolDirectory );
                    }
                }
            }



            return Path.Combine( toolDirectory, this.ToolName );
        }


        /// <summary>
        /// True only for a native 64-bit process; a 32-bit process on a 64-bit OS reports x86 here
        /// and is detected by IsWow64 instead.
        /// </summary>
        private static bool IsAmd64()
        {
            return Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" ) == "AMD64";
        }

        /// <summary>
        /// A 32-bit process on a 64-bit OS sees PROCESSOR_ARCHITECTURE as x86 and the real
        /// architecture in PROCESSOR_ARCHITEW6432.
        /// </summary>
        private static bool IsWow64()
        {
            return Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE" ) == "x86" &&
                   Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITEW6432" ) == "AMD64";
        }


        /// <summary>
        /// Method executed by MSBuild to start PostSharp.
        /// </summary>
        /// <returns>True on success.</returns>
        public override bool Execute()
        {
            // Launching the debugger before validation lets the task's own code be stepped from
            // the start; AttachDebugger is different and is passed to the tool as /Attach.
            if ( this.ClientAttachDebugger )
            {
                Debugger.Launch();
            }

            // Matching ignores case, but the original casing of TargetPlatform is kept in ToolName
            // and in endpoint names. An x86 target builds on any OS; an x64 target needs a native
            // 64-bit process or WOW64, otherwise the task fails before launching anything.
            switch ( this.TargetPlatform.ToLowerInvariant() )
            {
                case "2.0-x86":
                case "4.0-x86":
                    // OK.
                    break;

                case "2.0-x64":
                case "4.0-x64":
                    if ( !IsWow64() && !IsAmd64() )
                    {
                        base.Log.LogError( "Cannot build x64 projects on a 32-bit operating system." );
                        return false;
                    }
                    break;

                default:
                    base.Log.LogError(
                         "Invalid value for task property TargetPlatform. Valid values are: '2.0-x86', '2.0-x64', '4.0-x86', '4.0-x64'." );
                    return false;
            }

            // An unset or empty Host defaults to the pipe server.
            if ( string.IsNullOrEmpty( this.Host ) )
            {
                this.Host = "pipeserver";
            }

            switch ( this.Host.ToLowerInvariant() )
            {
                case "managed":
                case "native":
                    // OK
                    break;

                // The pipe server is kept only for an interactive process outside session 0; a
                // service or scheduled build falls back to the Native tool launched through
                // ToolTask.
                case "pipeserver":
                    // Pipe Server won't work when the build is in unattended mode.
                    if (Environment.UserInteractive && Process.GetCurrentProcess().SessionId != 0)
                    {
                        break;
                    }
                    base.Log.LogMessage(MessageImportance.Low, "PostSharp pipe server disabled because the build is unattended.");
                    this.Host = "Native";
                    break;

                default:
                    base.Log.LogError(
                         "Invalid value for task property Host. Valid values are: 'Managed', 'Native', 'PipeServer'." );
                    break;
            }


            bool success = false;

            // Retry trace: the first temporary error has retries 0 and warns, the second has
            // retries 1 and warns, and the third has retries 2, logs an error and stops. Success
            // or PermanentError ends the loop at once.
            if ( this.Host.Equals( "pipeserver", StringComparison.OrdinalIgnoreCase ) )
            {
                // Case of the pipe server.
                int retries = 0;
                for ( ; ; )
                {
                    var pipeResult = this.ExecutePipeClient();

                    if ( pipeResult != PipeClientStatus.TemporaryError )
                    {
                        // A permanent error, including a nonzero tool exit code, leaves success
                        // false and is not retried.
                        success = pipeResult == PipeClientStatus.Success;
                        break;
                    }
                    else if ( retries < 2 )
                    {
                        base.Log.LogWarning( "Retrying to execute the pipe server." );
                    }
                    else
                    {
                        base.Log.LogError( "Error connecting to the pipe server. See previous warnings for details." );
                        break;
                    }

                    retries++;

                }
            }
            else
            {
                // Case of managed or native host.
                success = base.Execute();
                // Copied so the [Output] ExitCode property carries the tool's code on this path
                // too; the pipe path sets it from the end packet instead.
                this.ExitCode = base.ExitCode;
            }

            // Non-short-circuit OR: IgnoreError turns any returned result into success, though
            // errors already logged stay in the build log.
            return this.IgnoreError | success;
        }

        /// <summary>
        /// Outcome of one pipe attempt; only TemporaryError makes Execute try again.
        /// </summary>
        private enum PipeClientStatus
        {
            Success,
            PermanentError,
            TemporaryError,
        }

        /// <summary>
        /// Runs one attempt over the pipe: checks the availability event, starts the server if no
        /// one else is doing so, waits, connects with quick retries, streams messages and maps the
        /// result to a status. A PipeException anywhere inside becomes TemporaryError; other
        /// exceptions propagate to MSBuild.
        /// </summary>
        private PipeClientStatus ExecutePipeClient()
        {
            // The client's own file version is part of every endpoint name, so it only talks to a
            // server of the same version.
            string version = GetCurrentLibraryVersion();

            string name = PostSharp.Pipe.PipeEndpoint.GetEndpointUniqueName( this.TargetPlatform.ToString( CultureInfo.InvariantCulture ), Build, version );

            base.Log.LogMessage( MessageImportance.Low, "Endpoint unique name = {0}", name );


            string startedEventName;
            // Availability is signalled through a named wait handle; startedEventName comes back
            // only for logging, and the outer finally closes the handle.
            EventWaitHandle pipeAvailable =
                PostSharp.Pipe.PipeEndpoint.GetPipeAvailableWaitHandle( this.TargetPlatform.ToString( CultureInfo.InvariantCulture ), Build, version, out startedEventName );

            Process pipeServerProcess = null;
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // Check is the pipe is already started.
                if ( !pipeAvailable.WaitOne( 0 ) )
                {
                    // The pipe server is not started.
                    base.Log.LogMessage( MessageImportance.Low, "The pipe server is not started: event '{0}' is not set.", startedEventName );

                    // Create a global mutex that corresponds to the intent to start the pipe
                    // server only if it is not created already.
                    string startingMutexName = name + "-starting";

                    // Creating the named mutex with initial ownership reports whether this call
                    // created it. The first client to get there starts the server, and later
                    // clients that find it existing only wait on the availability event. The mutex
                    // lives until the wait ends, so clients arriving during startup do not launch
                    // a second server.
                    bool weStartThePipeHost;
                    using ( Mutex startingMutex = new Mutex( true, startingMutexName, out weStartThePipeHost ) )
                    {
                        // Index 0 is always the availability event; the exit event is added as
                        // index 1 only by the client that launches the server, since only that
                        // client can observe the process exiting.
                        List<WaitHandle> waitHandles = new List<WaitHandle>( 2 );
                        waitHandles.Add( pipeAvailable );

                        if ( weStartThePipeHost )
                        {
                            // This client will start the pipe server.

                            // Check the presence of PostSharp.exe and PostSharp.Sdk.dll.
                            string postSharpPath = string.IsNullOrEmpty( this.ToolPath ) ? this.GenerateFullPathToTool() : this.ToolPath;
                            // The SDK library must sit beside the executable; a missing file is a
                            // PermanentError because retrying cannot make it appear.
                            string postSharpSdkPath = Path.Combine( Path.GetDirectoryName( postSharpPath ), "PostSharp.Sdk.dll" );
                            if ( !File.Exists( postSharpPath ) || !File.Exists( postSharpSdkPath ) )
                            {
                                this.Log.LogError( "File not found: {0}; {1}.",
                                    postSharpPath,
                                    postSharpSdkPath );
                                return PipeClientStatus.PermanentError;
                            }

                            // Check the version.
                            string sdkVersion = GetFileVersion( postSharpSdkPath );
                            if ( sdkVersion != version )
                            {
                                this.Log.LogError( "Version of file \"{0}\" is {1}, but version {2} was expected.",
                                    postSharpSdkPath, sdkVersion, version );
                                return PipeClientStatus.PermanentError;
                            }

                            // Start the process.
                            base.Log.LogMessage( MessageImportance.Low, "Starting the pipe server: {0}.", postSharpPath );

                            // The server gets the pipe name derived from the same platform, build
                            // and version that the client uses, so OpenClient later reaches it.
                            string pipeName = PostSharp.Pipe.PipeEndpoint.GetPipeName(
                                this.TargetPlatform.ToString( CultureInfo.InvariantCulture ),
                                Build, version );

                            ProcessStartInfo startInfo = new ProcessStartInfo
                            {
                                FileName = postSharpPath,
                                Arguments = "/tp " + pipeName
                            };

                            try
                            {
                                pipeServerProcess = Process.Start( startInfo );
                                // EnableRaisingEvents is needed for the Exited event to fire and
                                // set pipeServerExitedEvent.
                                pipeServerProcess.EnableRaisingEvents = true;
                                pipeServerProcess.OutputDataReceived += OnPipeServerOutputDataReceived;
                                pipeServerProcess.ErrorDataReceived += OnPipeServerErrorDataReceived;
                                pipeServerProcess.Exited += OnPipeProcessExited;
                            }
                            catch ( Exception ex )
                            {
                                // A failed start is logged as the task error and is not retried.
                                this.Log.LogErrorFromException( ex );
                                return PipeClientStatus.PermanentError;
                            }

                            waitHandles.Add( this.pipeServerExitedEvent );
                        }
                        else
                        {
                            // Logged at normal importance, whereas the other startup messages are
                            // low.
                            base.Log.LogMessage( "The pipe server will be started by another client: mutex '{0}' was acquired by another thread or process.", startingMutexName );
                        }

                        // Wait for the pipe server to be available.
                        this.Log.LogMessage( MessageImportance.Low, "Waiting for the pipe server." );
                        // Returns the index of the first signalled handle, or
                        // WaitHandle.WaitTimeout (258) once PipeTimeout elapses; index 0 is not
                        // listed below and falls through to the connection code.
                        int signaledHandle = WaitHandle.WaitAny( waitHandles.ToArray(), this.PipeTimeout );

                        switch ( signaledHandle )
                        {
                            // Waiting up to one second lets the process finish exiting so its
                            // ExitCode can be read; either way the attempt is temporary, and
                            // Execute may start a fresh server.
                            case 1:
                                // Pipe server process exited
                                if ( pipeServerProcess.WaitForExit( 1000 ) )
                                {
                                    this.Log.LogWarning( "The pipe server exited with code {0}.", pipeServerProcess.ExitCode );
                                }
                                else
                                {
                                    this.Log.LogWarning( "The pipe server disconnected but did not exit." );
                                }
                                return PipeClientStatus.TemporaryError;

                            // WaitHandle.WaitTimeout: the server did not signal within
                            // PipeTimeout, which is treated as permanent so Execute does not wait
                            // again.
                            case 258:
                                this.Log.LogError( "The pipe server '{0}' failed to start in due time.", name );
                                return PipeClientStatus.PermanentError;

                        }
                    }
                }
                else
                {
                    // Already available: no mutex is taken and no process is started, so
                    // pipeServerProcess stays null and the finally has no process to clean up.
                    this.Log.LogMessage( "The pipe server is already started: event '{0}' is set.", startedEventName );
                }



                // Pipe is available, so let's connect.
                this.Log.LogMessage( MessageImportance.Low, "Connecting to the pipe server." );

                // Bounds the retries for the specific pipe error code handled below, with a 20 ms
                // sleep between them, before the exception is rethrown to the outer catch.
                const int maxRetry = 10;

                PostSharp.Pipe.PipeEndpoint endpoint;

                for ( int retry = 0; ; retry++ )
                {
                    // Each retry opens a fresh endpoint with PipeTimeout; the handshake reads one
                    // packet, sends the start packet and reads one more before the message stream
                    // begins.
                    endpoint = PostSharp.Pipe.PipeEndpoint.OpenClient(
                        this.TargetPlatform.ToString( CultureInfo.InvariantCulture ), Build, version, this.PipeTimeout, -1 );
                    try
                    {
                        // The first packet from the server is read and discarded before any
                        // request is sent.
                        endpoint.ReadPacket();

                        // The same argument list as the process path, sent as an array along with
                        // the client's current directory, so no quoting is applied.
                        string[] args = this.GetCommandLineArguments().ToArray();

                        this.Log.LogMessage( MessageImportance.Low,
                            "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}",
                            args.Length, string.Join( "; ", args ), stopWatch.ElapsedMilliseconds );

                        endpoint.WritePacket( new PostSharp.Pipe.PipeStartPacket( Environment.CurrentDirectory,
                            args ) );

                        endpoint.ReadPacket();

                        break;
                    }
                    catch ( PostSharp.Pipe.PipeException ex )
                    {
                        // Only error code 233 below the limit is retried; with retry starting at
                        // 0, attempts 0 to 9 sleep and retry, and the eleventh failure is
                        // rethrown.
                        if ( retry < maxRetry && ex.ErrorCode == 233 )
                        {
                            // The pipe server is busy or shutting down.
                            Thread.Sleep( 20 );
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                try
                {
                    bool gotEnd = false;
                    PostSharp.Pipe.PipePacket packet;

                    // A null packet ends the stream; Message packets are logged as they arrive, an
                    // End packet records the tool's return code, and any other kind is ignored.
                    // Reading continues after End until the stream closes.
                    while ( ( packet = endpoint.ReadPacket() ) != null )
                    {
                        switch ( packet.Kind )
                        {
                            case PostSharp.Pipe.PipePacketKind.Message:
                                this.PrintMessage( (PostSharp.Pipe.PipeMessagePacket)packet );
                                break;

                            case PostSharp.Pipe.PipePacketKind.End:
                                this.ExitCode = ( (PostSharp.Pipe.PipeEndPacket)packet ).ReturnCode;
                                gotEnd = true;
                                break;
                        }
                    }

                    // Without an End packet this attempt did not update ExitCode, so the result
                    // cannot be judged and Execute gets a temporary status.
                    if ( !gotEnd )
                    {
                        // If this happens, it probably means that bad data was sent over the pipe. It might be a bug, lets retry.
                        this.Log.LogWarning( "Connection unexpectly closed by the server." );
                        return PipeClientStatus.TemporaryError;
                    }

                    // A nonzero return code is a permanent failure: the tool ran and reported
                    // errors, so repeating would not change the result.
                    return this.ExitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
                finally
                {
                    // Runs for every return and exception after the handshake, so the connected
                    // endpoint is always disposed.
                    endpoint.Dispose();
                }
            }
            catch ( PostSharp.Pipe.PipeException ex )
            {
                // Catches PipeExceptions from the startup wait, the rethrown connection errors and
                // the packet stream alike; each one becomes a warning and a temporary status.
                this.Log.LogWarning( "Pipe error on the client: {0}.", ex );
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // Runs on every exit from the attempt, including the returns inside the mutex
                // block. Unhooking Exited and turning events off keep a later exit of the server
                // from setting this task's event; Dispose only releases the handle and leaves the
                // server process running.
                if ( pipeServerProcess != null )
                {
                    // Cleanup the pipe server process.
                    pipeServerProcess.EnableRaisingEvents = false;
                    pipeServerProcess.Exited -= this.OnPipeProcessExited;
                    pipeServerProcess.Dispose();
                }

                // Closes this client's handle to the named availability event.
                pipeAvailable.Close();
            }
        }

        /// <summary>
        /// Version of the file this task was loaded from; it goes into every endpoint name and is
        /// compared with the SDK library's version.
        /// </summary>
        public static string GetCurrentLibraryVersion()
        {
            return GetFileVersion( typeof (PostSharp21).Assembly.Location );
        }

        public static string GetFileVersion( string path )
        {
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo( path );
            return string.Format( "{0}.{1}.{2}.{3}",
                fileVersion.FileMajorPart,
                fileVersion.FileMinorPart,
                fileVersion.FileBuildPart,
                fileVersion.FilePrivatePart );
        }

        private void OnPipeServerOutputDataReceived( object sender, DataReceivedEventArgs e )
        {
            if ( !string.IsNullOrEmpty( e.Data ) )
            {
                this.Log.LogError( "PipeServer", "PIPESERVER", null, null, 0, 0, 0, 0, e.Data );
            }
        }

        private void OnPipeServerErrorDataReceived( object sender, DataReceivedEventArgs e )
        {
            if ( !string.IsNullOrEmpty( e.Data ) )
            {
                this.Log.LogMessage( MessageImportance.High, e.Data );
            }
        }

        /// <summary>
        /// Raised on a background thread when the launched server exits; it only sets the event
        /// that the startup wait observes.
        /// </summary>
        private void OnPipeProcessExited( object sender, EventArgs e )
        {
            this.pipeServerExitedEvent.Set();
        }

        /// <summary>
        /// Maps one message packet to MSBuild logging. The resolver contract is an object[4]: slot
        /// 0 carries the code element in, and on success slot 1 holds a string file and slots 2 and
        /// 3 hold boxed ints for line and column; a non-null file with non-int slots throws
        /// InvalidCastException.
        /// </summary>
        private void PrintMessage( PostSharp.Pipe.PipeMessagePacket message )
        {
            string locationFile = null;
            int locationLine = 0;
            int locationColumn = 0;
            var args = new object[4];

            if ( !string.IsNullOrEmpty( message.LocationCodeElement ) && this.codeLocationResolver != null )
            {
                // Resolve the local code location into a filesystem location.

                args[0] = message.LocationCodeElement;

                this.codeLocationResolver( args );

                if ( args[1] != null )
                {
                    locationFile = (string)args[1];
                    locationLine = (int)args[2];
                    locationColumn = (int)args[3];
                }

            }

            // If no resolver ran, or it left slot 1 null, the packet's own location is used, with
            // a fixed placeholder file name when the packet has none.
            if ( locationFile == null )
            {
                // Two cases: resolution was not necessary, or resolution has failed.

                locationFile = string.IsNullOrEmpty( message.LocationFile ) ? "POSTSHARP" : message.LocationFile;
                locationLine = message.LocationLine;
                locationColumn = message.LocationColumn;
            }



            // Error and Fatal messages go to LogError and warnings to LogWarning with the resolved
            // location, so they show in the error list; other severities are written as
            // preformatted text lines.
            switch ( message.Severity )
            {
                case PostSharp.Pipe.PipeMessageSeverity.Error:
                case PostSharp.Pipe.PipeMessageSeverity.Fatal:
                    this.Log.LogError( "postsharp", message.MessageId, message.HelpLink, locationFile, locationLine, locationColumn, 0, 0, message.MessageText ?? "" );
                    break;

                case PostSharp.Pipe.PipeMessageSeverity.Warning:
                    this.Log.LogWarning( "postsharp", message.MessageId, message.HelpLink, locationFile, locationLine, locationColumn, 0, 0, message.MessageText ?? "" );
                    break;

                default:
                    string format;

                    if ( locationColumn != 0 )
                    {
                        format = "{0}({1},{2}): {3} {4}: {5}";
                    }
                    else if ( locationLine != 0 )
                    {
                        format = "{0}({1}): {3} {4}: {5}";
                    }
                    else if ( !string.IsNullOrEmpty( locationFile ) )
                    {
                        format = "{0}: {3} {4}: {5}";
                    }
                    else
                    {
                        format = "{3} {4}: {5}";
                    }

                    // ImportantInfo prints as 'message'; other severities print their enum name in
                    // lower case, so Verbose becomes 'verbose'.
                    string severityString = message.Severity == PostSharp.Pipe.PipeMessageSeverity.ImportantInfo ? "message" : message.Severity.ToString().ToLowerInvariant();


                    string messageLine = string.Format( format,
                        message.LocationFile,
                        locationLine,
                        locationColumn,
                        severityString,
                        message.MessageId,
                        message.MessageText ?? "" );

                    // Importance follows severity: ImportantInfo is high, Info normal, and Debug
                    // and Verbose low, while CommandLine goes to LogCommandLine; any other
                    // severity is formatted but not logged.
                    switch ( message.Severity )
                    {
                        case PostSharp.Pipe.PipeMessageSeverity.ImportantInfo:
                            this.Log.LogMessage( MessageImportance.High, messageLine );
                            break;

                        case PostSharp.Pipe.PipeMessageSeverity.Info:
                            this.Log.LogMessage( MessageImportance.Normal, messageLine );
                            break;

                        case PostSharp.Pipe.PipeMessageSeverity.Debug:
                        case PostSharp.Pipe.PipeMessageSeverity.Verbose:
                            this.Log.LogMessage( MessageImportance.Low, messageLine );
                            break;

                        case PostSharp.Pipe.PipeMessageSeverity.CommandLine:
                            this.Log.LogCommandLine( MessageImportance.Normal, messageLine );
                            break;
                    }

                    break;
            }


        }
        #endregion

        #region ToolTask Overridables.

        /// <summary>
        /// Parses a string in the <c>name=value</c> format.
        /// </summary>
        /// <param name="s">String to be parsed.</param>
        /// <param name="name">Tag name of the element in which the string appeared.</param>
        /// <returns>Parsed list of <c>name=value</c> pairs.</returns>
        private IEnumerable<KeyValuePair<string, string>> ParseNameValuePairs(string s, string name)
        {
            // A null string yields an empty sequence. As an iterator, the body and its
            // low-importance log lines run only while the caller enumerates.
            if ( s != null )
            {
                // Splits on ';', trims each segment at its ends, drops empty segments and splits
                // at the first '='. For example, ' a=1 ; b ;; c=x=y' yields (a,'1'), (b,'') and
                // (c,'x=y'); spaces next to '=' are kept, so 'a = 1' gives name 'a ' and value '
                // 1'.
                string[] splittedProperties = s.Split( ';' );
                foreach ( string splittedProperty in splittedProperties )
                {
                    string p = splittedProperty.Trim( trimmableChars );
                    if ( p.Length != 0 )
                    {
                        this.Log.LogMessage( MessageImportance.Low, "Parsing {1}: {{{0}}}.", p, name );

                        // The property can be specified as /p:property=value or
                        // /p:property

                        string propertyName, propertyValue;
                        int p1 = p.IndexOf( '=' );
                        if ( p1 < 0 )
                        {
                            propertyName = p;
                            propertyValue = "";
                        }
                        else
                        {
                            propertyName = p.Substring( 0, p1 );
                            propertyValue = p.Substring( p1 + 1 );
                        }

                        yield return new KeyValuePair<string, string>( propertyName, propertyValue );
                    }
                }
            }
        }

        /// <summary>
        /// Builds the argument list shared by both hosts in a fixed order: input, /X: project,
        /// switches, license, compatibility level, /P: properties, /A: add-ins, /T: traces, /u, the
        /// /E:, /D: and /S: message lists, and /M: metrics. Values are not quoted here;
        /// GenerateCommandLineCommands quotes them for the process path.
        /// </summary>
        private List<string> GetCommandLineArguments()
        {
            string atSign = isMono ? "@" : "";

            // Prepare arguments
            List<string> args = new List<string>(16);
            args.Add(atSign + this.Input);
            args.Add("/X:" + this.Project);
            List<string> arguments = args;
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

            if ( !string.IsNullOrEmpty( this.License ) )
            {
                // Whitespace is stripped from the key, so a key pasted across several lines still
                // forms a single argument.
                arguments.Add( string.Format( "/L:{0}", CleanLicenseString( this.License ) ) );
            }


            if ( !string.IsNullOrEmpty( this.CompatibilityLevel ) )
            {
                arguments.Add( string.Format( "/C:{0}", this.CompatibilityLevel ) );
            }


            // Properties.
            foreach ( KeyValuePair<string, string> pair in this.ParseNameValuePairs( this.Properties, "property" ) )
            {
                // A bare name becomes '/P:name=' because its value is the empty string.
                arguments.Add( string.Format( "/P:{0}={1}", pair.Key, pair.Value ) );
            }


            // Add-ins
            if ( this.AddIns != null )
            {
                foreach ( ITaskItem plugin in this.AddIns )
                {
                    // FullPath is MSBuild well-known item metadata, so each add-in is passed as an
                    // absolute path wrapped in literal quotes.
                    string path = plugin.GetMetadata( "FullPath" );
                    arguments.Add( string.Format( "/A:\"{0}\"", path ) );
                }
            }


            // Processing options.

            if ( this.TraceCategories != null )
            {
                // Each segment is trimmed and becomes one argument, so 'a; b' gives '/T:a' and
                // '/T:b'.
                foreach ( string p in this.TraceCategories.Split( ';' ) )
                {
                    this.Log.LogMessage( MessageImportance.Low, "Trace category {{{0}}} shall be enabled.",
                        p.Trim( trimmableChars ) );
                    arguments.Add( string.Format( "/T:{0}", p.Trim( trimmableChars ) ) );
                }
            }

            if ( this.FailOnUnexpectedMessage )
            {
                arguments.Add( "/u" );
            }

            if ( !string.IsNullOrEmpty( this.ExpectedMessages ) )
            {
                foreach ( string p in this.ExpectedMessages.Split( ';' ) )
                {
                    this.Log.LogMessage( MessageImportance.Low, "Message {{{0}}} shall be expected.",
                        p.Trim( trimmableChars ) );
                    arguments.Add( string.Format( "/E:{0}", p.Trim( trimmableChars ) ) );
                }
            }

            if ( !string.IsNullOrEmpty( this.DisabledMessages ) )
            {
                foreach ( string p in this.DisabledMessages.Split( ';' ) )
                {
                    arguments.Add( string.Format( "/D:{0}", p.Trim( trimmableChars ) ) );
                }
            }

            if ( !string.IsNullOrEmpty( this.EscalatedMessages ) )
            {
                foreach ( string p in this.EscalatedMessages.Split( ';' ) )
                {
                    arguments.Add( string.Format( "/S:{0}", p.Trim( trimmableChars ) ) );
                }
            }


            // Metrics
            if ( !string.IsNullOrEmpty( this.MetricsFile ) )
            {
                arguments.Add( string.Format( "/M:{0}", this.MetricsFile ) );
            }

            return arguments;
        }

        /// <summary>
        /// Used only when ToolTask launches the process. Arguments are joined with single spaces,
        /// and any argument with a character outside allowedUnquoted is wrapped in quotes, so
        /// '/X:my proj.psproj' is written as "/X:my proj.psproj". On Mono the real tool path comes
        /// first.
        /// </summary>
        protected override string GenerateCommandLineCommands()
        {
            StringBuilder commandLine = new StringBuilder();

            if ( isMono )
            {
                commandLine.Append( this.GenerateFullPathToToolImpl() );
                commandLine.Append( ' ' );
            }

            var arguments = this.GetCommandLineArguments();

            for (var i = 0; i < arguments.Count; ++i)
            {
                if (i > 0)
                {
                    commandLine.Append(' ');
                }

                var mustQuote = !allowedUnquoted.IsMatch(arguments[i]);

                if (mustQuote) commandLine.Append('"');
                commandLine.Append(arguments[i]);
                // For example, 'C:\My Dir\' is written as "C:\My Dir\ ".
                if (mustQuote && arguments[i].EndsWith("\\")) commandLine.Append(' '); // cannot be followed by a " otherwise escaped
                if (mustQuote) commandLine.Append('"');
            }


            return commandLine.ToString();
        }

        /// <summary>
        /// Letters of either case, digits, backslash, slash, colon, dot, underscore, plus, minus
        /// and equals need no quoting; the empty string also matches, so an empty argument adds
        /// nothing after its separator.
        /// </summary>
        private static readonly Regex allowedUnquoted = new Regex("^[a-z\\\\/:0-9\\._+\\-=]*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Derived from Host and TargetPlatform with TargetPlatform's casing kept. For '4.0-x86',
        /// the names end in '4.0-x86-cil.exe' for Managed, '4.0-x86.exe' for Native and
        /// 'srv.4.0-x86.exe' for PipeServer, after the shared prefix. Any other Host value throws.
        /// </summary>
        protected override string ToolName
        {
            get
            {
                string prefix, suffix;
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

                return prefix + this.TargetPlatform + suffix + ".exe";
            }
        }

        /// <summary>
        /// Removes whitespace from the license string.
        /// </summary>
        private static string CleanLicenseString( string license )
        {
            // For example, 'AB CD\r\nEF' becomes 'ABCDEF'; char.IsWhiteSpace also removes tabs and
            // other Unicode spaces. The only caller checks IsNullOrEmpty first.
            StringBuilder cleanedLicense = new StringBuilder( license.Length );
            foreach ( char c in license )
            {
                if ( !char.IsWhiteSpace( c ) )
                {
                    cleanedLicense.Append( c );
                }
            }

            return cleanedLicense.ToString();
        }

        /// <summary>
        /// Characters trimmed from the ends of each semicolon-separated segment; other Unicode
        /// whitespace is left in place.
        /// </summary>
        private static readonly char[] trimmableChars = new[] {' ', '\t', '\f', '\n', '\r'};

        #endregion


    }
}
