/*
 * Runs the server side of a named-pipe protocol. Start loops on one thread accepting client
 * connections and queues each connected pipe's state. Up to one worker per processor takes states
 * from that queue through WaitPipe. Workers register and leave through TryStartWorker and
 * TryStopWorker, and the running, working and queue state they share changes under a single spin
 * lock. Shutdown ends both the accept loop and waiting workers, aborts a pending listen, waits
 * briefly for workers, then disposes connections still queued.
 */
namespace PostSharp.Hosting.NetFramework
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using PostSharp.Compiler.Client.Pipe;
    using PostSharp.Sdk;
    using PostSharp.Sdk.Extensibility;
    using PostSharp.Sdk.Extensibility.Licensing;

    internal sealed class PipeServer : IDisposable
    {
        /// <summary>
        /// Milliseconds (five minutes) a worker waits in WaitPipe for a client or shutdown before
        /// WaitPipe returns null.
        /// </summary>
        internal const int WorkerTimeout = 300000;
        /// <summary>
        /// Milliseconds (fifteen seconds) Shutdown waits for running workers to stop before it
        /// disposes queued connections anyway.
        /// </summary>
        internal const int NoThreadRunningWaitPeriod = 15000;
        private readonly TimeSpan timeout;
        /// <summary>
        /// The pipe Start is currently listening on, published so that Shutdown on another thread
        /// can abort it. It is null between listens.
        /// </summary>
        private volatile PipeStream blockedPipeStream;
        /// <summary>
        /// Workers currently holding a connection. It changes only under transitionLock, and Start
        /// reads it to tell whether the server is idle.
        /// </summary>
        private volatile int workingThreadCount;
        /// <summary>
        /// Workers that passed TryStartWorker and have not yet stopped. TryStartWorker caps it at
        /// Environment.ProcessorCount.
        /// </summary>
        private volatile int runningThreadCount;
        private readonly PipeEndpointName pipeEndpointName;

        // Synchronization objects.
        private readonly ManualResetEvent hasClientEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signaled because no worker runs yet. It is reset when the running count goes to 1
        /// and set when it drops back to 0.
        /// </summary>
        private readonly ManualResetEvent noThreadRunningEvent = new ManualResetEvent(true);
        private readonly ManualResetEvent shutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Connected pipe states waiting for a worker. hasClientEvent is set after each enqueue and
        /// reset under the lock when a dequeue empties the queue.
        /// </summary>
        private readonly ConcurrentQueue<PipeStreamState> requestQueue = new ConcurrentQueue<PipeStreamState>();
        private readonly AppDomainPool appDomainPool = new AppDomainPool();
        private volatile bool shuttingDown;
        /// <summary>
        /// Kept as a mutable field rather than readonly: SpinLock is a struct, and Enter on a
        /// readonly field would act on a copy.
        /// </summary>
        private SpinLock transitionLock;

        public PipeServer( TimeSpan timeout )
        {
            string platform;
            // Pointer size picks the endpoint platform: 4 bytes gives x86 and 8 gives x64, so 32-
            // and 64-bit servers get different endpoint names. Any other size throws.
            switch (IntPtr.Size)
            {
                case 4:
                    platform = "x86";
                    break;
                case 8:
                    platform = "x64";
                    break;
                default:
                    throw new SystemException();
            }

            this.timeout = timeout;
            // The name also carries the build and the first three version components, so servers
            // of different builds or versions use different endpoints.
            this.pipeEndpointName = PipeEndpointName.Create( platform, ApplicationInfo.Build, ApplicationInfo.Version.ToString( 3 ) );
        }

        internal AppDomainPool AppDomainPool => this.appDomainPool;

        public bool TryStartWorker()
        {
            bool lockTaken = false;
            try
            {
                this.transitionLock.Enter( ref lockTaken );
                // Refused during shutdown or when as many workers as processors already run. The
                // check and the increment share the lock, so two concurrent callers cannot both
                // pass at the cap.
                if (this.shuttingDown || this.runningThreadCount >= Environment.ProcessorCount)
                {
                    return false;
                }

                if (Interlocked.Increment( ref this.runningThreadCount ) == 1)
                {
                    this.noThreadRunningEvent.Reset();
                }

                return true;
            }
            finally
            {
                if (lockTaken)
                    this.transitionLock.Exit();
            }
        }

        public bool TryStopWorker( ref bool working )
        {
            bool lockTaken = false;
            try
            {
                this.transitionLock.Enter( ref lockTaken );
                // Returns false, which keeps the worker alive, unless the server is shutting down
                // or more workers run than there are processors.
                if (!this.shuttingDown && this.runningThreadCount <= Environment.ProcessorCount)
                {
                    return false;
                }

                // The caller's working flag is cleared together with the count, so
                // workingThreadCount never includes a stopped thread.
                if (working)
                {
                    working = false;
                    Interlocked.Decrement( ref this.workingThreadCount );
                }

                if (Interlocked.Decrement( ref this.runningThreadCount ) == 0)
                {
                    this.noThreadRunningEvent.Set();
                }

                return true;
            }
            finally
            {
                if (lockTaken)
                    this.transitionLock.Exit();
            }
        }

        /// <summary>
        /// Hands a worker the next queued connection, or null. The worker's working flag turns on
        /// when it gets a connection and off when it finds the queue empty, which keeps
        /// workingThreadCount in step. Between tries it waits on shutdownEvent and hasClientEvent.
        /// A hasClientEvent signal that finds an empty queue, because another worker took the item,
        /// just loops again.
        /// </summary>
        public PipeStreamState WaitPipe( ref bool working )
        {
            PipeStreamState result;
            while (true)
            {
                bool lockTaken = false;
                try
                {
                    this.transitionLock.Enter( ref lockTaken );

                    if (this.requestQueue.TryDequeue( out result ))
                    {
                        // Any item enqueued later is followed by a Set from Start, so this reset
                        // cannot leave a queued item unsignaled.
                        if (this.requestQueue.IsEmpty)
                        {
                            this.hasClientEvent.Reset();
                        }

                        if (!working)
                        {
                            working = true;
                            Interlocked.Increment( ref this.workingThreadCount );
                        }

                        break;
                    }
                    else
                    {
                        if (working)
                        {
                            working = false;
                            Interlocked.Decrement( ref this.workingThreadCount );
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                        this.transitionLock.Exit();
                }

                WaitHandle[] waitHandles = new WaitHandle[] {this.shutdownEvent, this.hasClientEvent};
                int signaled = WaitHandle.WaitAny( waitHandles, WorkerTimeout );

                // Index 0 is shutdownEvent. Shutdown, or WorkerTimeout passing with no client,
                // returns null to the caller.
                if (signaled == 0 || signaled == WaitHandle.WaitTimeout)
                {
                    return null; // Exit the thread.
                }

                // Retry.
            }

            return result;
        }


        // This thread waits on pipe, and dispatches it to a worker thread when something arrives. 
        public void Start()
        {
            // Takes ServerRunningMutex for the endpoint, waiting up to the timeout, and signals
            // ServerStartedEvent. It then repeatedly creates a server pipe, listens, and queues
            // each connected pipe for the workers, starting one more worker if below the cap. It
            // returns on shutdown, or when a listen ends with no client, no work, and
            // ClientConnectMutex can be taken.
            using (PipeSync sync = new PipeSync( this.pipeEndpointName ))
            {
                bool serverRunningMutexAcquired = false;

                try
                {
                    try
                    {
                        if (!sync.ServerRunningMutex.WaitOne( this.timeout ))
                        {
                            PipeServerErrorReporting.Log( "ERROR(1): Pipe server could not obtain ServerRunningMutex in due time." );
                            return;
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                    }

                    // A thread that catches AbandonedMutexException still owns the mutex, so that
                    // case takes the same path as a normal acquisition.
                    serverRunningMutexAcquired = true;
                    sync.ServerStartedEvent.Set();

                    string[] commandLine = Environment.GetCommandLineArgs();
                    // When launched as '/tp <name>', the given name must match the one computed
                    // here. A mismatch is logged and the process exits with code 1.
                    if (commandLine.Length >= 3 && string.Equals( commandLine[1].ToLowerInvariant(), "/tp", StringComparison.OrdinalIgnoreCase )
                                                && !string.Equals( commandLine[2], this.pipeEndpointName.UniqueName, StringComparison.OrdinalIgnoreCase ))
                    {
                        PipeServerErrorReporting.Log( "The pipe server is expected to bind to '{0}', but would bind to '{1}'.\n", commandLine[2], this.pipeEndpointName.UniqueName );
                        Environment.Exit( 1 );
                    }

                    // Start the KSM monitoring.
                    LocalUserLicenseManager.Instance.StartMonitorRegistry();

                    // Start the first worker thread.
                    this.StartThreadIfNeeded();

                    // Wait loop.
                    int iteration = 0;
                    while (true)
                    {
                        // A new server pipe is created each round and the finally disposes it. A
                        // connected pipe has already handed its state to the queue by then.
                        PipeStream pipeStream = PipeEndpoint.CreateServerPipe( this.pipeEndpointName, (int) this.timeout.TotalMilliseconds );
                        try
                        {
                            try
                            {
                                // Published before the shutdown check. A Shutdown that runs after
                                // the check finds this pipe and aborts the listen, and one that
                                // ran before it is caught by the check.
                                this.blockedPipeStream = pipeStream;
                                if (this.shutdownEvent.WaitOne( 0 ))
                                {
                                    return;
                                }

                                // The callback sets PipeAvailableEvent for clients. A false result
                                // is handled as no client having connected.
                                if (!pipeStream.Listen( delegate { sync.PipeAvailableEvent.Set(); } ))
                                {
                                    // We would need to wait for a client whereas there is no thread working.
                                    sync.PipeAvailableEvent.Reset();
                                    bool shutdownBecauseOfNoClient = false;
                                    bool lockTaken = false;
                                    try
                                    {
                                        this.transitionLock.Enter( ref lockTaken );
                                        // Idle means no worker holds a connection and nothing is
                                        // queued. Both are read under the lock so a worker cannot
                                        // change one between the two reads.
                                        if (this.workingThreadCount == 0 && this.requestQueue.IsEmpty)
                                        {
                                            shutdownBecauseOfNoClient = true;
                                        }
                                    }
                                    finally
                                    {
                                        if (lockTaken)
                                            this.transitionLock.Exit();
                                    }

                                    if (shutdownBecauseOfNoClient)
                                    {
                                        int signaled;
                                        try
                                        {
                                            // Taking ClientConnectMutex (index 0) leads to
                                            // shutdown. A waiting client (index 1) or a timeout
                                            // sends the loop back to listening.
                                            signaled = WaitHandle.WaitAny( new WaitHandle[]
                                                {sync.ClientConnectMutex, sync.ClientWaitingEvent}, this.timeout );
                                        }
                                        catch (AbandonedMutexException exception)
                                        {
                                            // An abandoned mutex counts as acquired, so its index
                                            // is used as if WaitAny had returned it.
                                            signaled = exception.MutexIndex;
                                        }

                                        if (signaled == 1 || signaled == WaitHandle.WaitTimeout)
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            // No client is waiting and connect.
                                            this.Shutdown();
                                            // The mutex acquired by WaitAny is held through
                                            // Shutdown and released only afterwards.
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

                            // Ownership is released before the finally's Dispose. A worker later
                            // reopens the queued state with new PipeStream(state, true).
                            pipeStream.ReleaseOwnership();

                            bool queueLockTaken = false;
                            try
                            {
                                // Enqueued under the same lock WaitPipe holds while it dequeues
                                // and resets hasClientEvent.
                                this.transitionLock.Enter( ref queueLockTaken );
                                this.requestQueue.Enqueue( pipeStream.GetState() );
                            }
                            finally
                            {
                                if (queueLockTaken)
                                    this.transitionLock.Exit();
                            }

                            // Set after the item is in the queue, so a worker woken by it finds
                            // the item unless another worker took it first.
                            this.hasClientEvent.Set();
                            this.StartThreadIfNeeded();
                        }
                        finally
                        {
                            pipeStream?.Dispose();
                        }

                        // We don't do anything in the case of a timeout.

                        iteration++;
                    }
                }
                catch ( Exception e )
                {
                    // Exceptions that ReportException does not handle are rethrown after the
                    // finally releases the mutex and closes sync.
                    if (!ExceptionPackagerHelper.ReportException(e))
                        throw;
                }
                finally
                {
                    if (serverRunningMutexAcquired)
                    {
                        sync.ServerRunningMutex.ReleaseMutex();
                    }

                    sync.Close();
                }
            }
        }

        private void StartThreadIfNeeded()
        {
            // This is only an unlocked pre-check. TryStartWorker checks again under the lock, and
            // a surplus thread just exits.
            if (!this.shuttingDown && this.runningThreadCount < Environment.ProcessorCount)
            {
                PipeServerWorker serverWorker = new PipeServerWorker( this );
                serverWorker.Start();
            }
        }

        public void Shutdown()
        {
            // The flag stops new workers and makes TryStopWorker return true. The event wakes
            // workers in WaitPipe and ends the accept loop at its next check.
            this.shuttingDown = true;
            this.shutdownEvent.Set();

            PipeStream blockedPipeStream = this.blockedPipeStream;
            // Copied to a local first because Start clears the field in a finally on its own
            // thread.
            blockedPipeStream?.Abort();

            // Waits at most NoThreadRunningWaitPeriod. After that the queue is drained even if
            // workers are still running.
            this.noThreadRunningEvent.WaitOne( NoThreadRunningWaitPeriod );

            // Now we can safely dispose all actions.
            while (!this.requestQueue.IsEmpty)
            {
                try
                {
                    // TryDequeue can still fail if a late worker took the item. Each disposal
                    // error is swallowed so the draining continues.
                    if (this.requestQueue.TryDequeue( out var pipeStreamState ))
                    {
                        var pipeStream = new PipeStream( pipeStreamState, true );
                        pipeStream.Dispose();
                    }
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            // Disposes only the three events; Shutdown is the step that stops threads and drains
            // the queue.
            this.hasClientEvent.Dispose();
            this.noThreadRunningEvent.Dispose();
            this.shutdownEvent.Dispose();
        }
    }
}
