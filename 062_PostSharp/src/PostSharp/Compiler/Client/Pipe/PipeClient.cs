/*
 * Runs a build request through a shared, per-user pipe server process. Execute derives the
 * endpoint name from this assembly's major.minor.build version and repeats ExecuteCore while it
 * reports a temporary error. ExecuteCore coordinates with other clients through the named wait
 * handles of PipeSync: one client starts the server, one client at a time takes a pipe, and
 * acquiring ServerRunningMutex sends a client back to start the server again. ConnectToServer
 * performs the Hello, Start and Ack exchange. ProcessMessages then relays Message packets to the
 * logger until the End packet supplies the exit code, and cancellation kills the server process
 * recorded from the Hello packet, if any.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    internal sealed class PipeClient : IDisposable
    {
        /// <summary>
        /// Number of retries Execute allows after temporary errors. Attempts 1 and 2 may fail
        /// temporarily and be retried; a third temporary failure makes retryCount 3, which is above
        /// the limit, so Execute logs an error and returns -1.
        /// </summary>
        internal const int ConnectionRetryLimit = 2;
        /// <summary>
        /// Timeout in milliseconds (30 seconds) applied to every WaitAny in ExecuteCore; the
        /// WaitOne(0) probes do not use it.
        /// </summary>
        internal const int ConnectionWaitPeriod = 30 * 1000;
        /// <summary>
        /// Server exit code that ExecuteCore treats as antivirus detection: it warns, sets
        /// disableAntivirusDetection and returns a temporary error so that Execute retries.
        /// </summary>
        private const int AntivirusDetectedExitCode = 156519911;
        /// <summary>
        /// Error code on which ConnectToServer retries when a PipeException carries it.
        /// </summary>
        private const int ErrorNoProcess = 233;
        private readonly string toolPath;
        private readonly string targetProcessorArchitecture;
        private readonly int pipeTimeout;
        private readonly ILogger logger;
        /// <summary>
        /// Set by OnPipeProcessExited only when a server started by this client exits with a
        /// nonzero code. ExecuteCore waits on it alongside ServerStartedEvent to detect a crash
        /// during startup. Because it is auto-reset, each wait consumes one signal.
        /// </summary>
        private readonly AutoResetEvent startedPipeServerExitedEvent = new AutoResetEvent( false );
        /// <summary>
        /// Process id taken from the Hello packet in ConnectToServer; KillServerProcess does
        /// nothing while it is 0.
        /// </summary>
        private int serverProcessId;
        /// <summary>
        /// Once set after an antivirus exit code, it stays set, and every later server start by
        /// this client adds /noavdet to the arguments.
        /// </summary>
        private volatile bool disableAntivirusDetection;

        public PipeClient( ILogger logger, string toolPath, string targetProcessorArchitecture, int pipeTimeout )
        {
            this.logger = logger;
            this.targetProcessorArchitecture = targetProcessorArchitecture;
            this.pipeTimeout = pipeTimeout;
            this.toolPath = toolPath;
        }

        /// <summary>
        /// Returns the exit code produced by the final ExecuteCore attempt, or -1 once temporary
        /// errors exceed ConnectionRetryLimit. Cancellation surfaces as OperationCanceledException
        /// from ThrowIfCancellationRequested.
        /// </summary>
        public int Execute( string[] arguments, CancellationToken cancellationToken )
        {
            var version = FileVersionInfo.GetVersionInfo( this.GetType().Assembly.Location );
            var pipeEndpointName = PipeEndpointName.Create( this.targetProcessorArchitecture, "Release", string.Format( CultureInfo.InvariantCulture, "{0}.{1}.{2}", version.FileMajorPart, version.FileMinorPart, version.FileBuildPart ) );

            using ( var sync = new PipeSync( pipeEndpointName ) )
            {
                try
                {
                    int retryCount = 0;
                    while ( true )
                    {
                        // Checked before each attempt, so a cancellation between retries stops the
                        // loop.
                        cancellationToken.ThrowIfCancellationRequested();
                        this.logger.LogVerbose( "Connecting to PostSharp pipe server '{0}'", pipeEndpointName.UniqueName);
                        int exitCode;
                        PipeClientStatus status = this.ExecuteCore( sync, pipeEndpointName, arguments, out exitCode, cancellationToken );

                        switch ( status )
                        {
                            case PipeClientStatus.TemporaryError:
                                retryCount++;
                                if ( retryCount <= ConnectionRetryLimit )
                                {
                                    this.logger.LogWarning( "Retrying to execute the pipe server.");
                                }
                                else
                                {
                                    this.logger.LogError( "Error connecting to the pipe server. See previous warnings for details.");
                                    return -1;
                                }
                                break;

                            default:
                                return exitCode;
                        }
                    }
                }
                finally
                {
                    sync.Close();
                }
            }
        }

        /// <summary>
        /// Runs one connection attempt. It returns Success or PermanentError according to the
        /// server's return code, PermanentError when setup fails or a wait sees cancellation, and
        /// TemporaryError when a wait times out, the connection closes early or a PipeException
        /// occurs. exitCode stays -1 unless the server reported a code or the started process
        /// exited during startup.
        /// </summary>
        private PipeClientStatus ExecuteCore( PipeSync sync, PipeEndpointName pipeEndpointName, string[] arguments, out int exitCode, CancellationToken cancellationToken )
        {
            exitCode = -1;
            // This assembly's four-part version; the engine file must match it before a server is
            // started.
            string libraryVersion = GetCurrentLibraryVersion();
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            bool serverRunning = false;
            PipeEndpoint pipe = null;
            Process pipeServerProcess = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // See if a server is already running.
                try
                {
                    // WaitOne(0) only probes. Success means no other process held
                    // ServerRunningMutex, and the code treats that as no server running. This
                    // client then owns the mutex and must release it, which the finally block does
                    // while serverRunning is true.
                    serverRunning = sync.ServerRunningMutex.WaitOne( 0 );
                }
                catch ( AbandonedMutexException )
                {
                    // Acquiring an abandoned mutex still gives this thread ownership, so the case
                    // is handled like a normal acquisition.
                    serverRunning = true;
                }

                // Inside this loop, continue restarts the sequence when a later wait acquires
                // ServerRunningMutex, and break follows a successful connection.
                while (true) // When the server crashes, we re-try. We break the loop when there is no crash.
                {
                    // Tell the server we're starting to work.
                    sync.ClientWaitingEvent.Set();

                    if ( serverRunning )
                    {
                        this.logger.LogVerbose("The pipe server '{0}' is not started, trying to synchronize with other clients.", pipeEndpointName.UniqueName);

                        // Let's enter the ServerStartingMutex.
                        bool startingPipeServer = false;
                        try
                        {
                            // Only the client that acquires ServerStartingMutex starts the server;
                            // the others wait in the else branch for it to be released.
                            startingPipeServer = sync.ServerStartingMutex.WaitOne( 0 );
                        }
                        catch ( AbandonedMutexException )
                        {
                            startingPipeServer = true;
                        }

                        while (true) // We also re-try in this loop.
                        {
                            if ( serverRunning )
                            {
                                // Released before any start, so this client no longer owns it.
                                // From here on, acquiring it in a later wait is read as the server
                                // having shut down.
                                sync.ServerRunningMutex.ReleaseMutex();
                                serverRunning = false;
                            }

                            if ( startingPipeServer )
                            {
                                // Reset first, so a signal left from an earlier start is not taken
                                // to mean that this server has started.
                                sync.ServerStartedEvent.Reset();
                                try
                                {
                                    // A missing or version-mismatched file, or a failure to
                                    // launch, is a permanent error; the finally block still
                                    // releases ServerStartingMutex.
                                    if (!this.StartServerProcess( pipeEndpointName, libraryVersion, out pipeServerProcess ))
                                        return PipeClientStatus.PermanentError;

                                    // Wait for the server to be started. Break as soon as the server crashed.
                                    int index = WaitHandle.WaitAny(
                                        new[] { sync.ServerStartedEvent, this.startedPipeServerExitedEvent, cancellationToken.WaitHandle },
                                        ConnectionWaitPeriod );
                                    cancellationToken.ThrowIfCancellationRequested();
                                    switch ( index )
                                    {
                                        // Index 1 is the exited event. An antivirus exit code
                                        // becomes a temporary error, so the retry in Execute
                                        // restarts the server with /noavdet; any other exit code
                                        // leads to a permanent error below.
                                        case 1: // Server crashed
                                            exitCode = pipeServerProcess.ExitCode;
                                            if (exitCode == AntivirusDetectedExitCode)
                                            {
                                                this.logger.LogWarning("Pipe server detected antivirus in-process monitoring upon start. This may cause a build error or a deadlock. Please make sure you've added \"" + this.toolPath + "\" to antivirus exception rules.");
                                                this.disableAntivirusDetection = true;
                                                return PipeClientStatus.TemporaryError;
                                            }
                                            this.logger.LogWarning("Pipe server exited prematurely with exit code {0}.", exitCode);
                                            break;

                                        case 2:
                                            this.logger.LogWarning("Pipe server '{0}' did not start in due time.", pipeEndpointName.UniqueName);
                                            break;
                                    }

                                    if ( index == 1 || index == 2 )
                                    {
                                        return PipeClientStatus.PermanentError;
                                    }
                                }
                                finally
                                {
                                    // Released whether the start succeeded or not, which lets
                                    // clients waiting in the else branch acquire it and continue.
                                    sync.ServerStartingMutex.ReleaseMutex();
                                }

                                // After starting the server, this client leaves the retry loop and
                                // synchronizes for a pipe like any other client.
                                break;
                            }
                            else
                            {
                                this.logger.LogVerbose( "The pipe server will be started by another client, we will wait for that." );

                                try
                                {
                                    // Acquiring ServerStartingMutex here means the starting client
                                    // has released it. This client releases it again at once,
                                    // because it only uses it as a signal.
                                    int index = WaitHandle.WaitAny(
                                        new[] { sync.ServerStartingMutex, cancellationToken.WaitHandle },
                                        ConnectionWaitPeriod );
                                    cancellationToken.ThrowIfCancellationRequested();
                                    if ( index != 0 )
                                    {
                                        this.logger.LogVerbose( "Other client did not start the server in due time." );
                                        // Cancellation has already thrown above, so reaching this
                                        // point means the 30-second wait timed out.
                                        return PipeClientStatus.TemporaryError;
                                    }

                                    this.logger.LogVerbose( "Other client finished starting the server.");
                                    sync.ServerStartingMutex.ReleaseMutex();
                                    break;
                                }
                                catch ( AbandonedMutexException )
                                {
                                    this.logger.LogVerbose( "Other client did not start the server in due time." );
                                    // The starting client ended while holding the mutex. This
                                    // client now owns it and starts the server itself on the next
                                    // pass of the loop.
                                    startingPipeServer = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        this.logger.LogVerbose( "The pipe server is already started: ServerRunningMutex is held." );
                    }

                    // Synchronize with other clients.
                    this.logger.LogVerbose( "Synchronizing with other clients for pipe server '{0}' access.", pipeEndpointName.UniqueName );
                    int waitResult;
                    try
                    {
                        // Index 0 grants ClientConnectMutex, so only one client at a time asks the
                        // server for a pipe. Index 1 means ServerRunningMutex was acquired, which
                        // the code treats as the server being gone.
                        waitResult = WaitHandle.WaitAny( new[]
                                                         {
                                                             sync.ClientConnectMutex,
                                                             sync.ServerRunningMutex,
                                                             cancellationToken.WaitHandle
                                                         }, ConnectionWaitPeriod );
                    }
                    catch ( AbandonedMutexException e )
                    {
                        // MutexIndex gives the position of the abandoned mutex, which this thread
                        // now owns, so the switch handles it as a normal acquisition.
                        waitResult = e.MutexIndex;
                    }
                    switch ( waitResult )
                    {
                        case 1:
                            this.logger.LogWarning("The server shut down while waiting for ClientConnectSemaphore.");
                            // This client now owns ServerRunningMutex. Setting serverRunning makes
                            // the next pass start a new server, and the finally block releases the
                            // mutex if the method leaves first.
                            serverRunning = true;
                            continue;

                        case 2: // Task was canceled by the user.
                            this.logger.LogError("The task was canceled by the user.");
                            return PipeClientStatus.PermanentError;

                        case WaitHandle.WaitTimeout:
                            this.logger.LogWarning("Couldn't synchronize with other clients waiting for pipe server '{0}' in due time.", pipeEndpointName.UniqueName);
                            return PipeClientStatus.TemporaryError;
                    }

                    
                    // From here the client owns ClientConnectMutex. The finally block releases it
                    // on every exit, including the continue in case 1 and any thrown exception, so
                    // the next client can proceed.
                    try
                    {
                        // Notify the server that we want a connection and wait for it.
                        sync.ClientWaitingEvent.Set();

                        this.logger.LogVerbose( "Waiting for pipe server '{0}' to prepare a new pipe.", pipeEndpointName.UniqueName );

                        int index;
                        try
                        {
                            index = WaitHandle.WaitAny(new[]
                                                       {
                                                           sync.PipeAvailableEvent, sync.ServerRunningMutex, cancellationToken.WaitHandle
                                                       }, ConnectionWaitPeriod);
                        }
                        catch ( AbandonedMutexException e )
                        {
                            index = e.MutexIndex;
                        }
                        switch ( index )
                        {
                            case 1:
                                this.logger.LogWarning("The server shut down while waiting for PipeAvailableEvent.");
                                serverRunning = true;
                                continue;

                            case 2: // Task was canceled by the user.
                                this.logger.LogError("The task was canceled by the user.");
                                return PipeClientStatus.PermanentError;

                            case WaitHandle.WaitTimeout:
                                this.logger.LogWarning("Couldn't synchronize with servers for a pipe in due time.", pipeEndpointName.UniqueName);
                                return PipeClientStatus.TemporaryError;
                        }

                        // Connects before ClientConnectMutex is released in the finally block, so
                        // only one client at a time connects after a PipeAvailableEvent signal.
                        this.ConnectToServer( arguments, pipeEndpointName, stopwatch, out pipe, cancellationToken );
                        break;
                    }
                    finally
                    {
                        sync.ClientConnectMutex.ReleaseMutex();
                    }
                }

                // Reached only after the connection succeeded; the result of the message exchange
                // becomes the status of this attempt.
                return this.ProcessMessages( pipe, ref exitCode, cancellationToken );
            }
            catch ( PipeException ex )
            {
                // A pipe failure anywhere in the attempt is reported as temporary, so Execute
                // retries.
                this.logger.LogWarning( "Pipe error on the client: {0}.", ex );
                return PipeClientStatus.TemporaryError;
            }
            finally 
            {
                // This cleanup runs on every exit path, and ServerRunningMutex is released only if
                // this client still owns it.
                if ( pipeServerProcess != null )
                    pipeServerProcess.Dispose();
                if ( pipe != null )
                    pipe.Dispose();
                if ( serverRunning )
                {
                    sync.ServerRunningMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Returns false, with pipeServerProcess null, when the tool or engine file is missing, the
        /// engine version differs from libraryVersion, the launch throws, or the process has
        /// already exited with a code other than the antivirus one.
        /// </summary>
        private bool StartServerProcess(PipeEndpointName pipeEndpointName, string libraryVersion, out Process pipeServerProcess)
        {
            this.logger.LogVerbose( "Starting pipe server '{0}'.", pipeEndpointName.UniqueName);

            // The engine file is looked up in the tool's own directory.
            var pipeServerProcessPath = Path.Combine( Path.GetDirectoryName(this.toolPath), "PostSharp.Compiler.Engine.dll" );
            if (!File.Exists(this.toolPath) || !File.Exists(pipeServerProcessPath))
            {
                this.logger.LogError( "File not found: {0}; {1}.", this.toolPath, pipeServerProcessPath );
                pipeServerProcess = null;
                return false;
            }
            else
            {
                string assemblyVersion = GetFileVersion(pipeServerProcessPath);
                if (assemblyVersion != libraryVersion)
                {
                    this.logger.LogError( "Version of file \"{0}\" is {1}, but version {2} was expected.", pipeServerProcessPath, assemblyVersion, libraryVersion );
                    pipeServerProcess = null;
                    return false;
                }
            }

            this.logger.LogVerbose( "Starting the pipe server: {0}.", this.toolPath );
            // The arguments are /tp followed by the quoted unique endpoint name, plus /noavdet
            // once an antivirus exit has been seen.
            var startInfo = new ProcessStartInfo
                {
                    FileName = this.toolPath,
                    Arguments = string.Format( CultureInfo.InvariantCulture, "/tp \"{0}\"", pipeEndpointName.UniqueName ) + (this.disableAntivirusDetection ? " /noavdet" : ""),
                    UseShellExecute = true
                };

            this.logger.LogMessage( "Starting the pipe server: \"{0} {1}\". " + 
                "The current process ID is {2}.", startInfo.FileName, startInfo.Arguments, Process.GetCurrentProcess().Id);

            try
            {
                
                pipeServerProcess = new Process();
                pipeServerProcess.StartInfo = startInfo;
                // EnableRaisingEvents is set before Start, so OnPipeProcessExited runs even for a
                // process that exits immediately.
                pipeServerProcess.EnableRaisingEvents = true;
                pipeServerProcess.Exited += ( s, ea ) =>
                                            OnPipeProcessExited( (Process) s );
                pipeServerProcess.Start();
            }
            catch ( Exception e )
            {
                this.logger.LogException( e );
                pipeServerProcess = null;
                return false;
            }



            // An immediate exit with the antivirus code still returns true, so that ExecuteCore's
            // wait, which also watches the exited event, handles it.
            if ( pipeServerProcess.HasExited )
            {
                if ( pipeServerProcess.ExitCode == AntivirusDetectedExitCode )
                {
                    // ignore, will retry
                    return true;
                }

                this.logger.LogError( "Could not start the pipe server \"{0} {1}\": exit code {2}.", startInfo.FileName, startInfo.Arguments, pipeServerProcess.ExitCode );
                pipeServerProcess = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the client end and performs the handshake: read Hello, record the server process
        /// id, send Start with the current directory and arguments, then read Ack. A null packet,
        /// which PipePacket.Read returns on timeout or disconnection, reopens the pipe and tries
        /// again.
        /// </summary>
        private void ConnectToServer( string[] arguments, PipeEndpointName pipeEndpointName, Stopwatch stopwatch, out PipeEndpoint pipe, CancellationToken cancellationToken )
        {
            int retryCount = 0;
            while ( true )
            {
                // -1 is passed as the operation timeout, while pipeTimeout bounds only the opening
                // of the pipe.
                pipe = PipeEndpoint.OpenClient( pipeEndpointName, this.pipeTimeout, -1, cancellationToken );
                try
                {
                    var helloPacket = (PipeHelloPacket) pipe.ReadPacket();
                    if ( helloPacket == null )
                    {
                        retryCount++;
                        continue;
                    }

                    this.serverProcessId = helloPacket.ProcessId;

                    this.logger.LogVerbose( "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}", arguments.Length, string.Join( "; ", arguments ), stopwatch.ElapsedMilliseconds );
                    pipe.WritePacket( new PipeStartPacket( Environment.CurrentDirectory, arguments ) );
                    var ackPacket = (PipeAckPacket)pipe.ReadPacket();
                    if ( ackPacket == null )
                    {
                        retryCount++;
                        continue;
                    }

                    break;
                }
                catch ( PipeException ex )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // (.NET Bug) If we have ERROR_NO_PROCESS on the server, this may be due to the fact that the ClientConnectMutex is released too early (or the client grabbed
                    // the unused pipe). We don't know that the write did fail, so we may try rerunning. Let's wait a bit because this could be caused by the .NET bug that
                    // NamedPipeClientStream may pass before the server actually opens its pipe.
                    bool shouldRetryWrite = retryCount < 10 && ex.ErrorCode == ErrorNoProcess;
                    // retryCount counts both null-packet retries and error retries, so once 10 of
                    // them have happened, an error with code ErrorNoProcess is rethrown. Each
                    // permitted retry waits 20 ms, and any other error code is rethrown at once.
                    if ( shouldRetryWrite )
                    {
                        Thread.Sleep(20);
                    }
                    else
                    {
                        throw;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    retryCount++;
                }
            }
        }

        /// <summary>
        /// Reads until an End packet arrives or Read returns null; Message packets are logged and
        /// other kinds are ignored. A PipeException is swallowed, so a missing End packet gives
        /// TemporaryError. Return code 0 gives Success and any other code gives PermanentError.
        /// </summary>
        private PipeClientStatus ProcessMessages( PipeEndpoint pipe, ref int exitCode, CancellationToken cancellationToken )
        {

            // While reading, cancellation kills the server process; the registration is removed
            // when the using block ends.
            using (cancellationToken.Register(KillServerProcess))
            {
                try
                {
                    bool gotEndPacket = false;
                    try
                    {
                        PipePacket packet;
                        while ((packet = pipe.ReadPacket()) != null)
                        {
                            switch (packet.Kind)
                            {
                                case PipePacketKind.Message:
                                    this.logger.LogMessage(((PipeMessagePacket)packet).Message);
                                    break;

                                case PipePacketKind.End:
                                    exitCode = ((PipeEndPacket)packet).ReturnCode;
                                    gotEndPacket = true;
                                    break;
                            }
                            cancellationToken.ThrowIfCancellationRequested();
                            if (gotEndPacket)
                                break;
                        }
                    }
                    catch (PipeException)
                    {
                        // ignore
                    }

                    if (!gotEndPacket)
                    {
                        this.logger.LogWarning("Connection unexpectedly closed by the server.");

                        return PipeClientStatus.TemporaryError;
                    }

                    return exitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
                finally
                {
                    // Client should disconnect now
                    pipe.Dispose(); // The caller asserts the disconnect in a finally block.
                    // If cancellation was requested, this throws after the pipe is disposed and
                    // replaces any status returned above.
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Best effort: if the process no longer exists, GetProcessById or Kill throws, and the
        /// catch ignores it.
        /// </summary>
        private void KillServerProcess()
        {
            try
            {
                if (this.serverProcessId != 0)
                {
                    var serverProcess = Process.GetProcessById(this.serverProcessId);
                    serverProcess?.Kill();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// A zero exit code is not treated as a crash, so it does not wake ExecuteCore's wait.
        /// </summary>
        private void OnPipeProcessExited( Process process )
        {
            if ( process.ExitCode != 0 )
            {
                this.startedPipeServerExitedEvent.Set();
            }
        }

        public static string GetCurrentLibraryVersion()
        {
            return GetFileVersion( typeof( PipeClient ).Assembly.Location );
        }

        public static string GetFileVersion( string path )
        {
            var version = FileVersionInfo.GetVersionInfo( path );
            return String.Format( CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart );
        }

        /// <summary>
        /// Only the exited event is owned here; pipes and processes are disposed per attempt in
        /// ExecuteCore.
        /// </summary>
        public void Dispose()
        {
            this.startedPipeServerExitedEvent.Dispose();
        }

        /// <summary>
        /// Result of one ExecuteCore attempt; Execute retries only TemporaryError.
        /// </summary>
        private enum PipeClientStatus
        {
            /// <summary>
            /// Returned only when an End packet arrived with return code 0.
            /// </summary>
            Success,
            /// <summary>
            /// Permanent error indicates that the error should cause a build error.
            /// </summary>
            PermanentError, 
            /// <summary>
            /// Temporary error indicates that the operation (connection) can be retried.
            /// </summary>
            TemporaryError
        }
    }
}
