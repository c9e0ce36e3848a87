/*
 * Runs a build through a pipe server process shared between clients, starting that server when
 * none is running. Execute builds the endpoint name, opens the shared named mutexes and events in
 * PipeSync, and retries ExecuteCore on temporary errors. ExecuteCore uses those handles so that
 * only one client starts a server and clients connect one at a time, then ConnectToServer sends
 * the start request and ProcessMessages relays server messages until an End packet gives the exit
 * code. A failure before the End packet is temporary and leads to a retry; a server that cannot be
 * started or a cancellation is permanent.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace PostSharp.Compiler.Client.Pipe
{
    internal sealed class PipeClient
    {
        /// <summary>
        /// Number of retries after the first attempt, so Execute makes at most three attempts.
        /// </summary>
        internal const int ConnectionRetryLimit = 2;
        /// <summary>
        /// Milliseconds (30 seconds) used as the timeout of each wait on a mutex or event in
        /// ExecuteCore.
        /// </summary>
        internal const int ConnectionWaitPeriod = 30000;

        private readonly string toolPath;

        private readonly string targetPlatform;

        /// <summary>
        /// Passed to PipeEndpoint.OpenClient as the timeout for opening the client pipe.
        /// </summary>
        private readonly int pipeTimeout;

        private readonly ILogger logger;

        /// <summary>
        /// Auto-reset event that OnPipeProcessExited sets.
        /// </summary>
        private readonly AutoResetEvent startedPipeServerExitedEvent = new AutoResetEvent( false );

        /// <summary>
        /// TemporaryError makes Execute retry; Success and PermanentError both end the retry loop
        /// and return the exit code.
        /// </summary>
        private enum PipeClientStatus
        {
            Success = 0,
            PermanentError = 1,
            TemporaryError = 2
        }

        /// <summary>
        /// Creates a new <see cref="PipeClient" />.
        /// </summary>
        public PipeClient( ILogger logger, string toolPath, string targetPlatform, int pipeTimeout )
        {
            this.logger = logger;
            this.targetPlatform = targetPlatform;
            this.pipeTimeout = pipeTimeout;
            this.toolPath = toolPath;
        }

        /// <summary>
        /// Returns the exit code from the server's End packet, -1 when no End packet arrived before
        /// a permanent error, or -1 after all retries failed.
        /// </summary>
        public int Execute( string[] arguments, CancellationToken cancellationToken )
        {

            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(this.GetType().Assembly.Location);
            // The endpoint name uses only major.minor.build of this assembly, so clients and
            // servers of the same build share a pipe and its synchronization objects whatever the
            // private part.
            PipeEndpointName pipeEndpointName = PipeEndpointName.Create(this.targetPlatform, "Release", String.Format("{0}.{1}.{2}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart));
            int status;
            // One PipeSync serves every attempt, so all retries use the same named handles.
            using ( PipeSync pipeSync = new PipeSync( pipeEndpointName ) )
            {
                try
                {
                    // Trace: attempts run with retryCount 0, 1 and 2; after a third
                    // TemporaryError, 2 >= 2 holds and Execute returns -1.
                    int retryCount = 0;
                    do
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int exitCode;
                        this.logger.LogVerbose( "Connecting to PostSharp pipe server '{0}'", pipeEndpointName.UniqueName );
                        // exitCode stays -1 unless ProcessMessages received an End packet.
                        var status1 = this.ExecuteCore( pipeSync, pipeEndpointName, arguments, out exitCode, cancellationToken );

                        if ( status1 == PipeClientStatus.TemporaryError )
                        {
                            // Most probably the server crashed before communicating the status to the client.
                            if ( retryCount >= ConnectionRetryLimit )
                            {
                                this.logger.LogError( "Error connecting to the pipe server. See previous warnings for details." );
                                return -1;
                            }
                            this.logger.LogWarning( "Retrying to execute the pipe server." );
                        }
                        else
                        {
                            // A PermanentError raised before the End packet reaches here with
                            // exitCode -1.
                            status = exitCode;
                            break;
                        }

                        ++retryCount;
                    } while ( true );
                }
                finally
                {
                    pipeSync.Close();
                }
            }

            return status;
        }

        /// <summary>
        /// Establishes a server that is running, wins ClientConnectMutex, waits for a server to
        /// signal a free pipe, connects, and then processes messages. Whenever ServerRunningMutex
        /// is obtained in a wait, no server holds it and the loop goes back to start one. Every
        /// wait times out after ConnectionWaitPeriod.
        /// </summary>
        private PipeClientStatus ExecuteCore( PipeSync sync, PipeEndpointName pipeEndpointName, string[] arguments,
            out int exitCode, CancellationToken cancellationToken )
        {
            // Default exit code for any return before an End packet is read.
            exitCode = -1;

            // Four-part version that the engine next to the tool must match before a server is
            // started.
            var libraryVersion = GetCurrentLibraryVersion();

            /////////////////////////////////////////
            // Connect to running server.

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            bool serverStartingMutexAcquired = false;
            bool serverRunningMutexAcquired = false;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Check if the server is already running.
                try
                {
                    // A zero timeout only tests the mutex: obtaining it means no server currently
                    // holds it.
                    serverRunningMutexAcquired = sync.ServerRunningMutex.WaitOne( 0 );
                }
                catch ( AbandonedMutexException )
                {
                    // An abandoned mutex still passes ownership to this thread, so it counts as
                    // acquired.
                    serverRunningMutexAcquired = true;
                }

                PipeEndpoint pipe;

                // Repeated each time a wait shows the server has shut down, with
                // serverRunningMutexAcquired set to true.
                while ( true )
                {
                    // We require exclusive access, so signal that this (client) process is waiting.
                    sync.ClientWaitingEvent.Set();

                    // No other instance is running. Synchronize with other clients about starting
                    // a new intance.
                    if (serverRunningMutexAcquired)
                    {
                        this.logger.LogVerbose(
                            "The pipe server '{0}' is not started, trying to synchronize with other clients.",
                            pipeEndpointName.UniqueName );
                        try
                        {
                            // Only one client obtains ServerStartingMutex without waiting; the
                            // others wait for it below.
                            serverStartingMutexAcquired = sync.ServerStartingMutex.WaitOne(0);
                        }
                        catch ( AbandonedMutexException )
                        {
                            serverStartingMutexAcquired = true;
                        }

                        while (true)
                        {
                            if (serverRunningMutexAcquired)
                            {
                                // ServerRunningMutex is given up before starting or waiting for a
                                // server, so it is free for the server process and the outer
                                // finally does not release it twice.
                                sync.ServerRunningMutex.ReleaseMutex();
                                serverRunningMutexAcquired = false;
                            }

                            if ( serverStartingMutexAcquired )
                            {
                                // This client is first, so start a new server.
                                sync.ServerStartedEvent.Reset();
                                try
                                {
                                    // A missing file, an engine version mismatch or a failed
                                    // Process.Start is not retried.
                                    if (!this.StartServerProcess( pipeEndpointName, libraryVersion ))
                                    {
                                        return PipeClientStatus.PermanentError;
                                    }

                                    // Wait until the process signals that it has started.
                                    if ( !sync.ServerStartedEvent.WaitOne( ConnectionWaitPeriod ) )
                                    {
                                        this.logger.LogWarning(
                                            "Pipe server '{0}' did not start in due time.",
                                            pipeEndpointName.UniqueName );
                                        return PipeClientStatus.PermanentError;
                                    }
                                    // the pipe server should be started.
                                    break;

                                }
                                finally
                                {
                                    // Released on every path, which wakes clients waiting below
                                    // for the starter to finish.
                                    sync.ServerStartingMutex.ReleaseMutex();
                                }
                            }
                            this.logger.LogVerbose(
                                "The pipe server will be started by another client, we will wait for that.");
                            // Wait until another client has started a new instance.
                            try
                            {
                                // The starting client holds this mutex until its server signals or
                                // fails, so obtaining it means that starting is over.
                                if ( !sync.ServerStartingMutex.WaitOne( ConnectionWaitPeriod ) )
                                {
                                    this.logger.LogVerbose(
                                        "Other client did not start the server in due time." );
                                    return PipeClientStatus.TemporaryError;
                                }
                                this.logger.LogVerbose( "Other client finished starting the server." );
                                // The mutex serves only as a barrier here, so it is released at
                                // once.
                                sync.ServerStartingMutex.ReleaseMutex();
                                // the server should be started now.
                                break;
                            }
                            catch (AbandonedMutexException)
                            {
                                // The starting client ended while holding the mutex; this thread
                                // now owns it, so the next loop iteration starts the server
                                // itself.
                                this.logger.LogVerbose( "Other client did not start the server in due time." );
                                // Take over.
                                serverStartingMutexAcquired = true;
                            }
                        }
                    }
                    else
                    {
                        // the server is running.
                        this.logger.LogVerbose( "The pipe server is already started: ServerRunningMutex is held." );
                    }

                    // Now, we are sure that ServerRunningMutex is locked by _someone_ (us or another client or another server).

                    int waitHandleIndex;
                    this.logger.LogVerbose( "Synchronizing with other clients for pipe server '{0}' access.",
                        pipeEndpointName.UniqueName );
                    // We will first compete with other clients to get the pipe for us.
                    // First wait until this client can process the request.
                    // We should be able to take the client connect mutex or be signalled that the
                    // server has died.
                    try
                    {
                        // Index 0 grants ClientConnectMutex, index 1 means ServerRunningMutex was
                        // free, so no server is running, and index 2 is cancellation; WaitAny
                        // reports the lowest index when several are signaled.
                        waitHandleIndex = WaitHandle.WaitAny(
                            new WaitHandle[]
                            {sync.ClientConnectMutex, sync.ServerRunningMutex, cancellationToken.WaitHandle},
                            ConnectionWaitPeriod );
                    }
                    catch ( AbandonedMutexException exception )
                    {
                        // MutexIndex names the abandoned mutex, whose ownership this thread now
                        // holds as in a normal wait.
                        waitHandleIndex = exception.MutexIndex;
                    }

                    switch ( waitHandleIndex )
                    {
                        case 1:

                            // the server shut down, start the process again.
                            this.logger.LogWarning( "The server shut down while waiting for ClientConnectSemaphore." );
                            // This thread now owns ServerRunningMutex, so the start path runs
                            // again with it.
                            serverRunningMutexAcquired = true;
                            continue;
                        case 2:

                            // Cancellation
                            this.logger.LogError( "The task was canceled by the user." );
                            // ClientConnectMutex was not obtained in this case, so nothing needs
                            // releasing before the return.
                            return PipeClientStatus.PermanentError;
                    }

                    if ( waitHandleIndex == WaitHandle.WaitTimeout )
                    {
                        this.logger.LogWarning(
                            "Couldn't synchronize with other clients waiting for pipe server '{0}' in due time.",
                            pipeEndpointName.UniqueName );

                        // No other mutex is held here, since ServerRunningMutex was released and
                        // ClientConnectMutex was not obtained.
                        return PipeClientStatus.TemporaryError;
                    }

                    // From here ClientConnectMutex is owned, and the finally releases it on every
                    // exit, including the continue below.
                    try
                    {
                        sync.ClientWaitingEvent.Set();
                        this.logger.LogVerbose( "Waiting for pipe server '{0}' to prepare a new pipe.",
                            pipeEndpointName.UniqueName );


                        // Wait until a server notifies us that it has a connection waiting.
                        try
                        {
                            // PipeAvailableEvent is auto-reset, so each Set by a server releases
                            // exactly one waiting client.
                            waitHandleIndex = WaitHandle.WaitAny(
                                new WaitHandle[]
                                {sync.PipeAvailableEvent, sync.ServerRunningMutex, cancellationToken.WaitHandle},
                                ConnectionWaitPeriod );
                        }
                        catch ( AbandonedMutexException exception )
                        {
                            waitHandleIndex = exception.MutexIndex;
                        }

                        switch ( waitHandleIndex )
                        {
                            case 1:

                                // the server shut down, start the build again
                                this.logger.LogWarning( "The server shut down while waiting for PipeAvailableEvent." );
                                // The finally releases ClientConnectMutex before the loop returns
                                // to the start path.
                                serverRunningMutexAcquired = true;
                                continue;

                            case 2:

                                // Cancellation
                                this.logger.LogError( "The task was canceled by the user." );
                                return PipeClientStatus.PermanentError;
                        }

                        if ( waitHandleIndex == WaitHandle.WaitTimeout )
                        {
                            this.logger.LogWarning( "Couldn't synchronize with servers for a pipe in due time.",
                                pipeEndpointName.UniqueName );

                            // The extra argument has no placeholder in the message, so it does not
                            // appear in the log.
                            return PipeClientStatus.TemporaryError;
                        }

                        // Connect to the server.
                        this.ConnectToServer( arguments, cancellationToken, pipeEndpointName, stopwatch, out pipe );
                        break;
                    }
                    finally
                    {
                        sync.ClientConnectMutex.ReleaseMutex();
                    }
                }

                // ClientConnectMutex is already released, so another client can connect while this
                // one receives messages.
                return this.ProcessMessages( pipe, ref exitCode );
            }
            catch ( PipeException ex )
            {
                // Pipe operation failed.
                this.logger.LogWarning( "Pipe error on the client: {0}.", ex );
                // Any pipe failure, whether during connection or message processing, leads to a
                // retry in Execute.
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // If we did not call Release from the usual flow.
                if ( serverRunningMutexAcquired )
                {
                    // Reached with the flag set only when ServerRunningMutex is still owned, such
                    // as after a return from the start path before it was released.
                    sync.ServerRunningMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Returns false, with an error logged, when the tool or the engine next to it is missing,
        /// the engine version differs from libraryVersion, or the process cannot be started.
        /// </summary>
        private bool StartServerProcess( PipeEndpointName pipeEndpointName, string libraryVersion )
        {
            Process process = null;
            try
            {
                this.logger.LogVerbose( "Starting pipe server '{0}'.", pipeEndpointName.UniqueName );

                // The engine assembly must sit in the same directory as the tool executable.
                string engine = Path.Combine( Path.GetDirectoryName( this.toolPath ), "PostSharp.Compiler.Engine.dll" );
                if ( !File.Exists( this.toolPath ) || !File.Exists( engine ) )
                {
                    this.logger.LogError( "File not found: {0}; {1}.", this.toolPath, engine );
                    return false;
                }

                string engineVersion = GetFileVersion( engine );
                if ( engineVersion != libraryVersion )
                {
                    logger.LogError( "Version of file \"{0}\" is {1}, but version {2} was expected.", engine,
                        engineVersion, libraryVersion );
                    return false;
                }

                this.logger.LogVerbose( "Starting the pipe server: {0}.", this.toolPath );
                // The server receives the endpoint's unique name after /tp, so it opens the same
                // pipe and synchronization objects.
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = this.toolPath,
                    Arguments = string.Format( "/tp \"{0}\"", pipeEndpointName.UniqueName ),
                    UseShellExecute = true
                };
                this.logger.LogMessage(
                    "Starting the pipe server: \"{0} {1}\". The current process ID is {2}.",
                    processStartInfo.FileName,
                    processStartInfo.Arguments,
                    Process.GetCurrentProcess().Id );

                // start should return false if it reusues an existing process,
                // but I find that Internet hearsay suggests this is broken on Windows.
                try
                {
                    process = Process.Start( processStartInfo );
                }
                catch ( Exception ex )
                {
                    this.logger.LogException( ex );
                    return false;
                }

                return true;
            }
            finally
            {
                if ( process != null )
                {
                    // Disposing the Process object only releases its handle; the started server
                    // keeps running.
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens the client pipe, reads the server's first packet, sends the working directory and
        /// arguments in a PipeStartPacket, then reads one reply packet whose kind is not checked.
        /// </summary>
        private void ConnectToServer( string[] arguments, CancellationToken cancellationToken,
            PipeEndpointName pipeEndpointName, Stopwatch stopwatch, out PipeEndpoint pipe )
        {
            int connectionRetryCount = 0;

            do
            {
                // An operation timeout of -1 is passed, while pipeTimeout bounds only the opening.
                pipe = PipeEndpoint.OpenClient(
                    pipeEndpointName,
                    this.pipeTimeout,
                    -1,
                    cancellationToken );

                try
                {
                    // You can get PipeHelloPacket as a 0.1-sec delayed response of PipeEndpoint.CreateServerPipe.
                    // So you may wait inside next Read.
                    pipe.ReadPacket();

                    // The elapsed time counts from the start of ExecuteCore, including any server
                    // start-up.
                    this.logger.LogVerbose(
                        "Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}",
                        arguments.Length, string.Join( "; ", arguments ), stopwatch.ElapsedMilliseconds );
                    pipe.WritePacket( new PipeStartPacket( Environment.CurrentDirectory, arguments ) );

                    // Returns only once a reply arrives, which confirms that the server accepted
                    // the start request.
                    pipe.ReadPacket();

                    break;
                }
                catch ( PipeException exception )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The server may be starting, we create and release connections continuously, and the server
                    // sometimes refuses to accept a client.

                    if ( connectionRetryCount < 10 && exception.ErrorCode == 233 )
                    {
                        // Error code 233 is retried while the count is below 10: counts 0 to 9
                        // sleep 20 ms, and at count 10 the exception is rethrown, so at most 11
                        // attempts are made.
                        Thread.Sleep( 20 );
                    }
                    else
                    {
                        // Any other error code, or the eleventh failure, propagates to
                        // ExecuteCore.
                        throw;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                ++connectionRetryCount;
            } while ( true );
        }

        /// <summary>
        /// Reads packets until an End packet or the end of the stream; Message packets are logged
        /// and other kinds are ignored.
        /// </summary>
        private PipeClientStatus ProcessMessages( PipeEndpoint pipe, ref int exitCode )
        {
            try
            {
                bool receivedEndPacket = false;

                // Receive messages.
                PipePacket packet;
                // ReadPacket returning null means that the server closed the connection.
                while ( ( packet = pipe.ReadPacket() ) != null )
                {
                    switch ( packet.Kind )
                    {
                        case PipePacketKind.Message:
                            this.logger.LogMessage( ( (PipeMessagePacket) packet ).Message );
                            break;

                        case PipePacketKind.End:
                            // The End packet's return code becomes the exit code that Execute
                            // returns.
                            exitCode = ( (PipeEndPacket) packet ).ReturnCode;
                            receivedEndPacket = true;
                            break;
                    }

                    if ( receivedEndPacket )
                    {
                        break;
                    }
                }

                // Treated as a server crash, which Execute retries.
                if ( !receivedEndPacket )
                {
                    this.logger.LogWarning( "Connection unexpectedly closed by the server." );
                    return PipeClientStatus.TemporaryError;
                }

                // A non-zero return code is permanent, so the build is not retried.
                return exitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
            }
            finally
            {
                // The pipe is disposed even when reading throws.
                pipe.Dispose();
            }
        }

        /// <summary>
        /// Signals startedPipeServerExitedEvent when a server process exits.
        /// </summary>
        private void OnPipeProcessExited( object sender, EventArgs e )
        {
            this.startedPipeServerExitedEvent.Set();
        }

        /// <summary>
        /// Gets the version of the current PostSharp assembly.
        /// </summary>
        public static string GetCurrentLibraryVersion()
        {
            // Four-part file version of the assembly that contains PipeClient.
            return GetFileVersion( typeof(PipeClient).Assembly.Location );
        }

        /// <summary>
        /// Gets the version of a given .NET assembly, including the build number and the build revision.
        /// </summary>
        public static string GetFileVersion( string path )
        {
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo( path );
            return string.Format( "{0}.{1}.{2}.{3}", fileVersion.FileMajorPart, fileVersion.FileMinorPart,
                fileVersion.FileBuildPart, fileVersion.FilePrivatePart );
        }
    }
}
