using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using PostSharp.Compiler.Client;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.Platform;
using PostSharp.Sdk;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    /// <summary>
    /// Handles all the complexity of managing a pipe and the logic between different threads.
    /// </summary>
    internal sealed class PipeServer : IDisposable
    {
        private readonly PipeServerOptions options;

        // The following reference is used for cancellation of accepts.
        private volatile PipeStream blockedPipeStream;

        private volatile int workingThreadCount;

        private volatile int runningThreadCount;

        private readonly PipeEndpointName pipeEndpointName;

        /// <summary>
        /// True if the pipe server is shutting down.
        /// </summary>
        private volatile bool shuttingDown;

        private readonly ManualResetEvent hasClientEvent = new ManualResetEvent( false );

        private readonly ManualResetEvent noThreadRunningEvent = new ManualResetEvent( true );

        private readonly ManualResetEvent shutdownEvent = new ManualResetEvent( false );

        /// <summary>
        /// Serializes transitions and other operations on the thread counters
        /// and the request queue. The lock is always acquired and released
        /// inside one method.
        /// </summary>
        private SpinLock transitionLock;

        private readonly ConcurrentQueue<PipeServerConnection> requestQueue =
            new ConcurrentQueue<PipeServerConnection>();

        /// <summary>
        /// Initializes a new <see cref="PipeServer"/>.
        /// </summary>
        public PipeServer( PipeServerOptions options )
        {
            if ( options == null )
                throw new ArgumentNullException( nameof(options) );

            if ( options.Actuator == null )
                throw new ArgumentException( "The actuator is required.", nameof(options) );

            var processArchitecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

            this.options = options;
            this.pipeEndpointName = PipeEndpointName.Create(
                processArchitecture,
                ApplicationInfo.Build,
                ApplicationInfo.Version.ToString( 3 ),
                options.EndpointDiscriminator );
        }

        internal PipeServerOptions Options => this.options;

        internal IPipeServerActuator Actuator => this.options.Actuator;

        internal string EndpointUniqueName => this.pipeEndpointName.UniqueName;

        internal PipeEndpointName EndpointName => this.pipeEndpointName;

        internal int RunningThreadCount => this.runningThreadCount;

        internal int WorkingThreadCount => this.workingThreadCount;

        internal int QueuedRequestCount => this.requestQueue.Count;

        /// <summary>
        /// Tries to start a new worker thread, respecting the configured parallelism.
        /// </summary>
        public bool TryStartWorker()
        {
            var lockTaken = false;

            try
            {
                this.transitionLock.Enter( ref lockTaken );

                if ( this.shuttingDown || this.runningThreadCount >= this.options.MaxParallelism )
                    return false;

                if ( Interlocked.Increment( ref this.runningThreadCount ) == 1 )
                {
                    this.noThreadRunningEvent.Reset();
                }

                return true;
            }
            finally
            {
                if ( lockTaken )
                    this.transitionLock.Exit();
            }
        }

        /// <summary>
        /// Decides whether a worker thread should stop. The decision and, in case of
        /// a stopping worker, the release of its reservation are performed together
        /// under the transition lock.
        /// </summary>
        /// <param name="working">
        /// True if the calling thread is currently counted as a working thread.
        /// </param>
        /// <returns>
        /// True if the worker should stop; false if the worker is allowed to continue.
        /// </returns>
        public bool TryStopWorker( ref bool working )
        {
            var lockTaken = false;

            try
            {
                this.transitionLock.Enter( ref lockTaken );

                if ( !this.shuttingDown && this.runningThreadCount <= this.options.MaxParallelism )
                    return false;

                if ( working )
                {
                    working = false;
                    Interlocked.Decrement( ref this.workingThreadCount );
                }

                if ( Interlocked.Decrement( ref this.runningThreadCount ) == 0 )
                {
                    this.noThreadRunningEvent.Set();
                }

                return true;
            }
            finally
            {
                if ( lockTaken )
                    this.transitionLock.Exit();
            }
        }

        /// <summary>
        /// Called when a worker thread terminates because of an unexpected error.
        /// Releases the reservation of the worker and restarts the server if requests are queued.
        /// </summary>
        internal void RetireWorker( ref bool working )
        {
            var startServerRequested = false;
            var lockTaken = false;

            try
            {
                this.transitionLock.Enter( ref lockTaken );

                if ( working )
                {
                    working = false;
                    Interlocked.Decrement( ref this.workingThreadCount );
                }

                if ( Interlocked.Decrement( ref this.runningThreadCount ) == 0 )
                {
                    this.noThreadRunningEvent.Set();
                }

                startServerRequested = !this.shuttingDown && !this.requestQueue.IsEmpty;
            }
            finally
            {
                if ( lockTaken )
                    this.transitionLock.Exit();
            }

            if ( startServerRequested )
            {
                this.StartThreadIfNeeded();
            }
        }

        /// <summary>
        /// Waits for a pipe in the client queue or signals to stop working.
        /// </summary>
        /// <param name="working">
        /// This variable should be local per <see cref="PipeServerWorker" />.
        /// It indicates whether the current <see cref="PipeServerWorker" /> is considered working
        /// as per <see cref="PipeServer.workingThreadCount" />.
        /// </param>
        /// <returns>The new pipe or null if the worker should stop.</returns>
        public PipeServerConnection WaitPipe( ref bool working )
        {
            while ( true )
            {
                PipeServerConnection connection = null;

                // If there is no connection waiting in the queue, we stop working.
                var lockTaken = false;

                try
                {
                    this.transitionLock.Enter( ref lockTaken );

                    if ( this.requestQueue.TryDequeue( out var dequeuedConnection ) )
                    {
                        if ( this.requestQueue.IsEmpty )
                        {
                            this.hasClientEvent.Reset();
                        }

                        if ( !working )
                        {
                            working = true;
                            Interlocked.Increment( ref this.workingThreadCount );
                        }

                        connection = dequeuedConnection;
                    }
                    else if ( working )
                    {
                        working = false;
                        Interlocked.Decrement( ref this.workingThreadCount );
                    }
                }
                finally
                {
                    if ( lockTaken )
                        this.transitionLock.Exit();
                }

                if ( connection != null )
                    return connection;

                // We've requested to stop working. Wait for a while and then do it.
                var waitResult = WaitHandle.WaitAny(
                    new[] { this.shutdownEvent, this.hasClientEvent },
                    this.options.WorkerTimeout );

                switch ( waitResult )
                {
                    case 0: // shutdownEvent
                            // Shutdown has been requested.
                        return null;
                    case 1: // hasClientEvent
                                // New connections are expected.
                        break;

                    case WaitHandle.WaitTimeout: // == 258
                        // Didn't have any connections in queue. Stop working.
                        return null;
                }
            }
        }

        public void Start()
        {
            using ( var sync = new PipeSync( this.pipeEndpointName ) )
            {
                var running = false;

                try
                {
                    try
                    {
                        if ( !sync.ServerRunningMutex.WaitOne( this.options.Timeout ) )
                        {
                            PipeServerErrorReporting.Log(
                                "ERROR(1): Pipe server could not obtain ServerRunningMutex in due time." );

                            return;
                        }
                    }
                    catch ( AbandonedMutexException )
                    {
                        // Another server died and abandoned the mutex. We may continue.
                    }

                    running = true;
                    sync.ServerStartedEvent.Set();

                    var args = Environment.GetCommandLineArgs();
                    if ( args.Length >= 3 &&
                         string.Equals( args[1].ToLowerInvariant(), "/tp", StringComparison.OrdinalIgnoreCase ) )
                    {
                        if ( !string.Equals( args[2], this.pipeEndpointName.UniqueName,
                                StringComparison.OrdinalIgnoreCase ) )
                        {
                            PipeServerErrorReporting.Log(
                                "The pipe server is expected to bind to '{0}', but would bind to '{1}'.\n", args[2],
                                this.pipeEndpointName.UniqueName );

                            Environment.Exit( 1 );
                        }
                    }

                    // Start the worker thread.
                    this.StartThreadIfNeeded();

                    while ( true )
                    {
                        var serverPipe =
                            PipeEndpoint.CreateServerPipe( this.pipeEndpointName,
                                (int)this.options.Timeout.TotalMilliseconds );

                        try
                        {
                            try
                            {
                                this.blockedPipeStream = serverPipe;

                                if ( this.shutdownEvent.WaitOne( 0 ) )
                                {
                                    return;
                                }

                                // Don't wait forever, because forever > Timeout; we could wait for a new client to connect.
                                var startWaitingSucceeded =
                                    serverPipe.Listen( () => sync.PipeAvailableEvent.Set() );

                                if ( !startWaitingSucceeded )
                                {
                                    sync.PipeAvailableEvent.Reset();

                                    if ( this.shuttingDown )
                                    {
                                        // This means that the server is about to exit.
                                        return;
                                    }

                                    var serverPipeEmpty = false;
                                    var lockTaken = false;

                                    try
                                    {
                                        this.transitionLock.Enter( ref lockTaken );

                                        if ( this.workingThreadCount == 0 && this.requestQueue.IsEmpty )
                                        {
                                            serverPipeEmpty = true;
                                        }
                                    }
                                    finally
                                    {
                                        if ( lockTaken )
                                            this.transitionLock.Exit();
                                    }

                                    if ( serverPipeEmpty )
                                    {
                                        var waitResult = 0;

                                        try
                                        {
                                            waitResult = WaitHandle.WaitAny(
                                                new WaitHandle[] { sync.ClientConnectMutex, sync.ClientWaitingEvent },
                                                this.options.Timeout );
                                        }
                                        catch ( AbandonedMutexException exception )
                                        {
                                            waitResult = exception.MutexIndex;
                                        }

                                        switch ( waitResult )
                                        {
                                            case 1: // sync.ClientWaitingEvent.WaitOne()
                                            case WaitHandle.WaitTimeout: // == 258
                                                // Continue listening for incoming connections.
                                                break;

                                            default: // 0: sync.ClientConnectMutex.WaitOne()
                                                     // The mutex was obtained: shut down, then release it.
                                                this.Shutdown();
                                                sync.ClientConnectMutex.ReleaseMutex();

                                                return;
                                        }
                                    }

                                    continue;
                                }
                            }
                            finally
                            {
                                this.blockedPipeStream = null;
                            }

                            serverPipe.ReleaseOwnership();
                            
                            this.StartHandshake( serverPipe.GetState() );
                        }
                        finally
                        {
                            (serverPipe as IDisposable)?.Dispose();
                        }
                    }
                }
                catch ( Exception e )
                {
                    if ( !ExceptionPackagerHelper.ReportException( e ) )
                        throw;
                }
                finally
                {
                    if ( running )
                    {
                        sync.ServerRunningMutex.ReleaseMutex();
                    }

                    sync.Close();
                }
            }
        }

        private void StartHandshake( PipeStreamState state )
        {
            new Thread( () => this.Handshake( state ) ) { Name = "PostSharp Handshake Thread", IsBackground = true }
                .Start();
        }

        private void Handshake( PipeStreamState state )
        {
            try
            {
                PipeStartPacket startPacket;

                using ( var pipeStream = new PipeStream( state, true ) )
                {
                    if ( !this.Greet( pipeStream, out startPacket ) )
                        return;

                    pipeStream.ReleaseOwnership();

                    var lockTaken = false;

                    try
                    {
                        this.transitionLock.Enter( ref lockTaken );

                        this.requestQueue.Enqueue( new PipeServerConnection( pipeStream.GetState(), startPacket ) );
                    }
                    finally
                    {
                        if ( lockTaken )
                            this.transitionLock.Exit();
                    }
                }

                TestSynchronization.Provider?.SyncPoint( "PipeServer.Start:BeforeSignal" );
                this.hasClientEvent.Set();
                this.StartThreadIfNeeded();
            }
            catch ( Exception exception )
            {
                ExceptionPackagerHelper.ReportException( exception );
            }
        }

        /// <summary>
        /// Takes care of exchanging greeting messages with the client.
        /// </summary>
        private bool Greet( PipeStream pipeStream, out PipeStartPacket startPacket )
        {
            startPacket = null;

            pipeStream.Timeout = this.options.HandshakeTimeout;

            var pipe = PipeEndpoint.GetFromPipe( pipeStream, CancellationToken.None );

            string identityError;

            if ( !pipe.VerifyPeerIdentity( PipeStreamMode.Client, out identityError ) )
            {
                PipeServerErrorReporting.Log(
                    "Rejected a pipe client that failed identity verification: {0}.\n", identityError );
                return false;
            }

            try
            {
                pipe.WritePacket( new PipeHelloPacket( ApplicationInfo.BannerName, Process.GetCurrentProcess().Id ) );

                var greetingPacket = pipe.ReadPacket();

                if ( greetingPacket is PipeShutdownPacket )
                {
                    this.Shutdown();
                    return false;
                }

                startPacket = greetingPacket as PipeStartPacket;

                if ( startPacket == null )
                {
                    return false;
                }

                pipe.WritePacket( new PipeAckPacket() );

                // If the server is (about to be) saturated, tell the
                // client that its request will wait, instead of leaving it silent.
                if ( this.IsAtCapacity() )
                {
                    SendNotice(
                        pipe,
                        string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "All {0} PostSharp compiler workers were busy, so this request has been " +
                            "queued.",
                            this.options.MaxParallelism ) );
                }

                FaultInjection.Injector?.Inject( "PipeServerWorker.WaitPipeWithStartPacket:AfterAck" );
                return true;
            }
            catch ( Exception e )
            {
                startPacket = null;
                ExceptionPackagerHelper.ReportException( e );
                return false;
            }
        }

        /// <summary>
        /// Returns true if the server has no idle worker left to take a connection
        /// immediately, i.e. the queued requests will have to wait.
        /// </summary>
        private bool IsAtCapacity()
        {
            var lockTaken = false;

            try
            {
                this.transitionLock.Enter( ref lockTaken );

                return this.workingThreadCount + this.requestQueue.Count >= this.options.MaxParallelism;
            }
            finally
            {
                if ( lockTaken )
                    this.transitionLock.Exit();
            }
        }

        internal static void SendNotice( PipeEndpoint pipe, string text )
        {
            try
            {
                pipe.WritePacket(
                    new PipeMessagePacket(
                        new ClientMessage(
                            ClientMessageSeverity.Verbose,
                            "PSPIPE",
                            text,
                            null,
                            null,
                            null,
                            0,
                            0,
                            0,
                            0,
                            null ) ) );
            }
            catch ( Exception exception )
            {
                // A failure to deliver the notice must never abort the request.
                PipeServerErrorReporting.Log(
                    "Could not send a notice to the client: {0}.\n", exception.Message );
            }
        }

        private void StartThreadIfNeeded()
        {
            if ( !this.shuttingDown && this.runningThreadCount < this.options.MaxParallelism )
            {
                var worker = new PipeServerWorker( this );

                worker.Start();
            }
        }

        public void Shutdown()
        {
            this.shuttingDown = true;
            this.shutdownEvent.Set();
            var blockedPipeStream = this.blockedPipeStream;

            if ( blockedPipeStream != null )
                blockedPipeStream.Abort();

            this.noThreadRunningEvent.WaitOne( this.options.NoThreadRunningWaitPeriod );

            // Now that shuttingDown is set and threads had time to stop,
            // drain the request queue and release any connection that was
            // accepted but never assigned to a worker.
            while ( !this.requestQueue.IsEmpty )
            {
                try
                {
                    if ( this.requestQueue.TryDequeue( out var connection ) )
                    {
                        // Closing the stream breaks the client with an explicit error
                        // instead of leaving it waiting for a server that is gone.
                        new PipeStream( connection.State, true ).Dispose();
                    }
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            this.hasClientEvent.Dispose();
            this.noThreadRunningEvent.Dispose();
            this.shutdownEvent.Dispose();
        }
    }
}
