/*
 * Runs a compilation through a shared out-of-process pipe server. It finds the server by a name
 * built from the processor architecture and this assembly's version, and starts the server process
 * if none is running. It then connects, sends the working directory and arguments, and relays the
 * server's messages to the logger until an end packet supplies the exit code. Named mutexes and
 * events in PipeSync coordinate client processes: ServerRunningMutex tells whether a server holds
 * it, ServerStartingMutex lets one client do the start, and ClientConnectMutex admits one client
 * at a time to the connection step. Execute retries temporary failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;

namespace PostSharp.Compiler.Client.Pipe
{
    internal sealed class PipeClient
    {
        /// <summary>
        /// Counts retries after the first attempt, so Execute makes at most three attempts: with
        /// repeat at 0, 1 and 2, the third TemporaryError hits the limit and returns -1.
        /// </summary>
        internal const int ConnectionRetryLimit = 2;
        /// <summary>
        /// Timeout in milliseconds, 30 seconds, used for every wait on the shared mutexes and
        /// events.
        /// </summary>
        internal const int ConnectionWaitPeriod = 30000;
        private readonly string toolPath;
        private readonly string targetProcessorArchitecture;
        private readonly int pipeTimeout;
        private readonly ILogger logger;
        /// <summary>
        /// Process ID from the server's hello packet; it stays 0 until a hello arrives, and
        /// KillServerProcess uses it when the run is cancelled.
        /// </summary>
        private int serverProcessId;

        private readonly AutoResetEvent startedPipeServerExitedEvent = new AutoResetEvent( false );

        public PipeClient( ILogger logger, string toolPath, string targetProcessorArchitecture, int pipeTimeout )
        {
            this.logger = logger;
            this.targetProcessorArchitecture = targetProcessorArchitecture;
            this.pipeTimeout = pipeTimeout;
            this.toolPath = toolPath;
        }

        /// <summary>
        /// Returns the server's exit code after Success or PermanentError; that code is -1 when no
        /// end packet was received. After three temporary failures it returns -1. Cancellation
        /// mostly surfaces as OperationCanceledException from ThrowIfCancellationRequested, except
        /// where ExecuteCore logs it and returns PermanentError.
        /// </summary>
        public int Execute( string[] arguments, CancellationToken cancellationToken )
        {
            FileVersionInfo postSharpVersion = FileVersionInfo.GetVersionInfo( this.GetType().Assembly.Location );
            // Only the major, minor and build parts of the file version go into the endpoint name,
            // while StartServerProcess compares all four parts against the engine file.
            var pipeEndpointName = PipeEndpointName.Create( this.targetProcessorArchitecture, "Release", $"{postSharpVersion.FileMajorPart}.{postSharpVersion.FileMinorPart}.{postSharpVersion.FileBuildPart}" );
            using ( var sync = new PipeSync( pipeEndpointName ) )
            {
                try
                {
                    int repeat = 0;
                    int exitCode;

                    while ( true )
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        this.logger.LogVerbose( "Connecting to PostSharp pipe server '{0}'", pipeEndpointName.UniqueName );

                        var result = this.ExecuteCore( sync, pipeEndpointName, arguments, out exitCode, cancellationToken );

                        // Only TemporaryError is retried; Success and PermanentError both hand
                        // back the exit code set by ExecuteCore.
                        if ( result != PipeClientStatus.TemporaryError )
                        {
                            return exitCode;
                        }

                        if ( repeat >= ConnectionRetryLimit )
                        {
                            this.logger.LogError( "Error connecting to the pipe server. See previous warnings for details." );
                            return -1;
                        }
                        else
                        {
                            // Perhaps we connected while the server was shutting down.
                            // Let's try again.
                            this.logger.LogWarning( "Retrying to execute the pipe server." );
                        }

                        repeat++;
                    }
                }
                finally
                {
                    sync.Close();
                }
            }
        }

        /// <summary>
        /// Outcome of one attempt: TemporaryError makes Execute try again, and the other two end
        /// the run.
        /// </summary>
        private enum PipeClientStatus
        {
            Success = 0,
            PermanentError = 1,
            TemporaryError = 2,
        }

        /// <summary>
        /// Makes one connection attempt. exitCode starts at -1 and is overwritten only by an end
        /// packet. Any PipeException becomes TemporaryError. The finally block disposes the pipe
        /// and releases ServerRunningMutex if this client still holds it, however the attempt ends.
        /// </summary>
        private PipeClientStatus ExecuteCore( PipeSync sync, PipeEndpointName pipeEndpointName,
            string[] arguments, out int exitCode, CancellationToken cancellationToken )
        {
            exitCode = -1;
            PipeEndpoint pipe = null;
            // Four-part file version of this assembly, which the engine file must match before the
            // server is started.
            string libraryVersion = GetCurrentLibraryVersion();
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            bool serverRunningMutexHeld = false;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                #region Are we the first client ?
                // Is the server running?
                try
                {
                    // Taking ServerRunningMutex without waiting succeeds only when no other thread
                    // holds it, which this code reads as the server not running. An
                    // AbandonedMutexException also hands ownership to this thread, so it counts as
                    // acquired.
                    serverRunningMutexHeld = sync.ServerRunningMutex.WaitOne( 0 );
                }
                catch ( AbandonedMutexException )
                {
                    serverRunningMutexHeld = true;
                }

                // Repeats when a wait below finds that the server released ServerRunningMutex,
                // meaning it shut down; this client then holds that mutex and goes through the
                // start path again.
                while ( true )
                {
                    sync.ClientWaitingEvent.Set();

                    if ( serverRunningMutexHeld )
                    {
                        // It looks like we are the first ones to connect (here is a race condition)
                        // so we have to start  the PostSharp Pipe Server.

                        this.logger.LogVerbose(
                            "The pipe server '{0}' is not started, trying to synchronize with other clients.",
                            pipeEndpointName.UniqueName );


                        bool serverStartingMutexHeld = false;
                        try
                        {
                            // Only the client that gets ServerStartingMutex starts the server; the
                            // others wait on it below until the starter releases it.
                            serverStartingMutexHeld = sync.ServerStartingMutex.WaitOne( 0 );
                        }
                        catch ( AbandonedMutexException )
                        {
                            serverStartingMutexHeld = true;
                        }

                        // Loops only when the starter abandoned ServerStartingMutex and this
                        // client inherited it, in which case this client starts the server itself.
                        while ( true )
                        {
                            // Release the server running mutex so that the started server can acquire it.
                            if ( serverRunningMutexHeld )
                            {
                                // The flag is cleared at once, so this method's finally block does
                                // not release a mutex this thread no longer owns.
                                sync.ServerRunningMutex.ReleaseMutex();
                                serverRunningMutexHeld = false;
                            }

                            if ( serverStartingMutexHeld )
                            {
                                // Reset before the process starts, so only a signal given after
                                // this point ends the wait below.
                                sync.ServerStartedEvent.Reset();
                                try
                                {
                                    if ( !this.StartServerProcess( pipeEndpointName, libraryVersion ) )
                                    {
                                        return PipeClientStatus.PermanentError;
                                    }
                                    else
                                    {
                                        // WaitAny returns 0 when the server signals it started, 1
                                        // on cancellation, and WaitHandle.WaitTimeout after 30
                                        // seconds. Cancellation throws on the next line, so any
                                        // non-zero result left is the timeout, which is treated as
                                        // permanent.
                                        int waitResult = WaitHandle.WaitAny( new[] { sync.ServerStartedEvent, cancellationToken.WaitHandle },
                                            ConnectionWaitPeriod );
                                        cancellationToken.ThrowIfCancellationRequested();
                                        if ( waitResult != 0 )
                                        {
                                            this.logger.LogWarning( "Pipe server '{0}' did not start in due time.",
                                                pipeEndpointName.UniqueName
                                            );
                                            return PipeClientStatus.PermanentError;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                finally
                                {
                                    // Released on every path, including failure and cancellation,
                                    // so clients waiting on it are not held up.
                                    sync.ServerStartingMutex.ReleaseMutex();
                                }
                            }
                            else
                            {
                                this.logger.LogVerbose( "The pipe server will be started by another client, we will wait for that." );

                                try
                                {
                                    // Acquiring ServerStartingMutex here means the starting client
                                    // released it after its start attempt ended. This client
                                    // releases it straight away because it only needed to know the
                                    // start was over.
                                    int waitResult = WaitHandle.WaitAny( new[] { sync.ServerStartingMutex, cancellationToken.WaitHandle },
                                        ConnectionWaitPeriod );

                                    cancellationToken.ThrowIfCancellationRequested();

                                    if ( waitResult != 0 )
                                    {
                                        this.logger.LogVerbose( "Other client did not start the server in due time." );
                                        return PipeClientStatus.TemporaryError;
                                    }
                                    else
                                    {
                                        this.logger.LogVerbose( "Other client finished starting the server." );
                                        sync.ServerStartingMutex.ReleaseMutex();
                                        break;
                                    }
                                }
                                catch ( AbandonedMutexException )
                                {
                                    // We are the sole client becase we got the mutex after another client
                                    // abandoned it.
                                    this.logger.LogVerbose( "Other client did not start the server in due time." );
                                    // AbandonedMutexException means this thread now owns the
                                    // mutex; with the flag set, the loop repeats and this client
                                    // starts the server.
                                    serverStartingMutexHeld = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        this.logger.LogVerbose( "The pipe server is already started: ServerRunningMutex is held." );
                    }
                    #endregion

                    #region Wait for the server to get ready

                    this.logger.LogVerbose( "Synchronizing with other clients for pipe server '{0}' access.",
                        pipeEndpointName.UniqueName
                    );

                    int handleIndex;

                    try
                    {
                        // ClientConnectMutex lets one client at a time through the connection
                        // step. Index 1 means ServerRunningMutex was acquired, so the server
                        // exited while this client waited, and index 2 is cancellation. An
                        // abandoned mutex is still acquired, and its index is taken from the
                        // exception so the switch treats it like a normal wake-up.
                        handleIndex = WaitHandle.WaitAny( new[] { sync.ClientConnectMutex, sync.ServerRunningMutex, cancellationToken.WaitHandle },
                            ConnectionWaitPeriod );
                    }
                    catch ( AbandonedMutexException ex )
                    {
                        handleIndex = ex.MutexIndex;
                    }

                    switch ( handleIndex )
                    {
                        case 1:
                            // There is almost a race condition here.
                            this.logger.LogWarning( "The server shut down while waiting for ClientConnectSemaphore." );

                            // We now hold serverRunningMutex.
                            serverRunningMutexHeld = true;

                            // We have to repeat the loop.
                            continue;
                        // Cancellation here is logged and returned as PermanentError, so Execute
                        // returns -1.
                        case 2:
                            this.logger.LogError( "The task was canceled by the user." );
                            return PipeClientStatus.PermanentError;
                    }

                    // The switch has no case for 0, so any value other than WaitTimeout that
                    // reaches this test means ClientConnectMutex is now held.
                    if ( handleIndex == WaitHandle.WaitTimeout )
                    {
                        this.logger.LogWarning( "Couldn't synchronize with other clients waiting for pipe server '{0}' in due time.", pipeEndpointName.UniqueName );
                        return PipeClientStatus.TemporaryError;
                    }

                    #endregion

                    #region Wait for a pipe to be available

                    // The finally block releases ClientConnectMutex on every exit from here,
                    // including continue, return and exceptions, so the next waiting client can
                    // proceed.
                    try
                    {
                        sync.ClientWaitingEvent.Set();

                        this.logger.LogVerbose( "Waiting for pipe server '{0}' to prepare a new pipe.", pipeEndpointName.UniqueName );

                        // Wait for the server to say it is ready for a new connection
                        try
                        {
                            // Uses the same indexes as the wait above: 0 means the server has a
                            // pipe ready, 1 means the server exited and this client now owns
                            // ServerRunningMutex, and 2 is cancellation.
                            handleIndex = WaitHandle.WaitAny(
                                new[] { sync.PipeAvailableEvent, sync.ServerRunningMutex, cancellationToken.WaitHandle },
                                ConnectionWaitPeriod
                            );
                        }
                        catch ( AbandonedMutexException ex )
                        {
                            handleIndex = ex.MutexIndex;
                        }

                        switch ( handleIndex )
                        {
                            case 1:
                                // Server shut down in the meantime,
                                // start a new one and try again.
                                this.logger.LogWarning( "The server shut down while waiting for PipeAvailableEvent." );

                                // We now hold serverRunningMutex.
                                serverRunningMutexHeld = true;

                                // continue passes through the finally, so ClientConnectMutex is
                                // released before the outer loop starts the server again.
                                continue;
                            case 2:
                                this.logger.LogError( "The task was canceled by the user." );
                                return PipeClientStatus.PermanentError;
                        }

                        if ( handleIndex == WaitHandle.WaitTimeout )
                        {
                            this.logger.LogWarning( "Couldn't synchronize with servers for a pipe in due time.", pipeEndpointName.UniqueName );
                            return PipeClientStatus.TemporaryError;
                        }

                        // So a pipe is available, let's connect to it.
                        this.ConnectToServer( arguments, cancellationToken, pipeEndpointName, stopwatch, out pipe );
                        break;
                    }
                    finally
                    {
                        // Allow other clients to get to the critical section added on server side
                        sync.ClientConnectMutex.ReleaseMutex();
                    }
                    #endregion
                }

                return this.ProcessMessages( pipe, ref exitCode, cancellationToken );
            }
            catch ( PipeException ex )
            {
                // Any pipe failure during connection or message reading counts as temporary, so
                // Execute retries the whole attempt.
                this.logger.LogWarning( "Pipe error on the client: {0}.", ex );
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // ProcessMessages disposes the pipe itself; this call covers failures that happen
                // before message reading.
                if ( pipe != null )
                {
                    pipe.Dispose();
                }
                if ( serverRunningMutexHeld )
                {
                    sync.ServerRunningMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Returns true once the server process has been launched and has not exited at once. It
        /// returns false for a missing file, a version mismatch, a launch exception or an immediate
        /// exit, which ExecuteCore reports as PermanentError.
        /// </summary>
        private bool StartServerProcess( PipeEndpointName pipeEndpointName, string libraryVersion )
        {
            Process process = null;

            try
            {
                this.logger.LogVerbose( "Starting pipe server '{0}'.", pipeEndpointName.UniqueName );

                var consoleHostPath = Path.Combine( Path.GetDirectoryName( this.toolPath ), "PostSharp.Compiler.Engine.dll" );

                if ( !File.Exists( this.toolPath ) || !File.Exists( consoleHostPath ) )
                {
                    this.logger.LogError( "File not found: {0}; {1}.", this.toolPath, consoleHostPath );
                    return false;
                }

                var consoleVersion = GetFileVersion( consoleHostPath);
                if ( consoleVersion != libraryVersion )
                {
                    this.logger.LogError( "Version of file \"{0}\" is {1}, but version {2} was expected.", consoleHostPath, consoleVersion, libraryVersion );
                    return false;
                }

                // The server's only argument is /tp followed by the quoted endpoint name.
                this.logger.LogVerbose( "Starting the pipe server: {0}.", this.toolPath );

                // Start the process we're going to be talking to.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = this.toolPath,
                    Arguments = $"/tp \"{pipeEndpointName.UniqueName}\"",
                    UseShellExecute = true,
                };

                this.logger.LogMessage( "Starting the pipe server: \"{0} {1}\". The current process ID is {2}.",
                    startInfo.FileName,
                    startInfo.Arguments,
                    Process.GetCurrentProcess().Id
                );

                try
                {
                    process = Process.Start( startInfo );
                }
                catch ( Exception ex )
                {
                    this.logger.LogException( ex );
                    return false;
                }

                // OnPipeProcessExited logs a non-zero exit code if the Exited event is raised.
                process.Exited += this.OnPipeProcessExited;
                process.EnableRaisingEvents = true;

                // There is a risk that the process has already stopped. (Unlikely in practice.)
                if ( process.HasExited )
                {
                    this.logger.LogError( "Could not start the pipe server \"{0} {1}\": exit code {2}.",
                        startInfo.FileName,
                        startInfo.Arguments,
                        process.ExitCode
                    );

                    return false;
                }
                else
                {
                    return true;
                }
            }
            finally
            {
                // Disposing the Process object releases this process's handle to it; it does not
                // stop the server.
                if ( process != null )
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens the client end and reads the server's hello packet to learn its process ID. It
        /// then sends the working directory and arguments in a start packet and reads one reply
        /// packet that is not inspected. The cast throws InvalidCastException if the first packet
        /// is not a hello.
        /// </summary>
        private void ConnectToServer( string[] arguments, CancellationToken cancellationToken, PipeEndpointName pipeEndpointName, Stopwatch stopwatch, out PipeEndpoint pipe )
        {
            int retryCount = 0;
            while ( true )
            {
                pipe = PipeEndpoint.OpenClient( pipeEndpointName, this.pipeTimeout, -1, cancellationToken );

                try
                {
                    PipeHelloPacket hello = (PipeHelloPacket) pipe.ReadPacket();
                    this.serverProcessId = hello.ProcessId;

                    this.logger.LogVerbose( "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}", arguments.Length, string.Join("; ", arguments ), stopwatch.ElapsedMilliseconds );

                    pipe.WritePacket( new PipeStartPacket( Environment.CurrentDirectory, arguments ) );

                    pipe.ReadPacket();
                }
                catch ( PipeException ex )
                {
                    // Error code 233 is retried up to 10 times, 20 ms apart, with a new endpoint
                    // each time, so there are at most 11 attempts. Any other PipeException, or the
                    // 11th failure, is rethrown and ExecuteCore treats it as temporary.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // HACK: Workaround for ERROR_PIPE_BUSY that sometimes happens despite that we've
                    //       checked and the client server handshake should have made sure it doesn't.
                    if ( retryCount < 10 && ex.ErrorCode == 233 )
                    {
                        Thread.Sleep( 20 );
                    }
                    else
                    {
                        throw;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    retryCount++;
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Relays message packets to the logger until an end packet arrives, the read returns null,
        /// or it throws. Ending without an end packet gives TemporaryError; otherwise exit code 0
        /// gives Success and any other code gives PermanentError.
        /// </summary>
        private PipeClientStatus ProcessMessages( PipeEndpoint pipe, ref int exitCode, CancellationToken cancellationToken )
        {
            // While packets are read, cancelling the token kills the server process through the ID
            // taken from its hello packet.
            using ( cancellationToken.Register( this.KillServerProcess ) )
            {
                try
                {
                    bool finished = false;

                    try
                    {
                        PipePacket packet;

                        while ( ( packet = pipe.ReadPacket() ) != null )
                        {
                            // Packet kinds other than Message and End are read and ignored.
                            switch ( packet.Kind )
                            {
                                case PipePacketKind.Message:
                                    var messagePacket = (PipeMessagePacket) packet;
                                    this.logger.LogMessage( messagePacket.Message );
                                    break;

                                case PipePacketKind.End:
                                    var endPacket = (PipeEndPacket) packet;
                                    exitCode = endPacket.ReturnCode;
                                    finished = true;
                                    break;
                            }

                            cancellationToken.ThrowIfCancellationRequested();

                            if ( finished )
                            {
                                break;
                            }
                        }
                    }
                    catch ( PipeException )
                    {
                        // Pipe closed.
                    }

                    // Reached when the read returned null or threw before an end packet; Execute
                    // then retries, which sends the arguments to a server again.
                    if ( !finished )
                    {
                        this.logger.LogWarning( "Connection unexpectedly closed by the server." );
                        return PipeClientStatus.TemporaryError;
                    }
                    return exitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
                finally
                {
                    pipe.Dispose();
                    // Runs after the result is computed, so a cancelled token turns even a
                    // completed run into OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested(); // Operation canceled, so we should consider the operation failed with an error.
                }
            }
        }

        /// <summary>
        /// Any exception, for example when no process with that ID is running, is swallowed so the
        /// cancellation callback does not throw.
        /// </summary>
        private void KillServerProcess()
        {
            try
            {
                if ( this.serverProcessId != 0 )
                {
                    var process = Process.GetProcessById( this.serverProcessId );
                    process?.Kill();
                }
            }
            catch
            {
                // Was unable to kill the server process for some reason.
            }
        }

        /// <summary>
        /// Logs an error only when the launched server exits with a non-zero code.
        /// </summary>
        private void OnPipeProcessExited( object sender, EventArgs e )
        {
            Process process = (Process) sender;
            if ( process.ExitCode != 0 )
            {
                this.logger.LogError( "The pipe server prematurely exited with code {0}.", process.ExitCode );
            }
        }

        /// <summary>
        /// Four-part version of the assembly that holds PipeClient, compared with the engine file
        /// in StartServerProcess.
        /// </summary>
        public static string GetCurrentLibraryVersion() => GetFileVersion(typeof(PipeClient).Assembly.Location);

        public static string GetFileVersion( string path )
        {
            FileVersionInfo libraryVersion = FileVersionInfo.GetVersionInfo( path );
            // Joins the four file version parts into a string such as 1.2.3.4.
            return $"{libraryVersion.FileMajorPart}.{libraryVersion.FileMinorPart}.{libraryVersion.FileBuildPart}.{libraryVersion.FilePrivatePart}";
        }
    }
}
