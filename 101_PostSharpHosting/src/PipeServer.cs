/*
 * Runs the named-pipe server loop that accepts client connections and hands them to a bounded set
 * of worker threads. Start takes a cross-process server mutex, then repeatedly creates a server
 * pipe, listens, and enqueues each connected pipe's state on requestQueue. It then signals
 * hasClientEvent and starts a worker if fewer than the processor count are running. Workers call
 * TryStartWorker once, then loop on WaitPipe to dequeue requests and on TryStopWorker to decide
 * whether to exit; the thread counts and queue transitions share one SpinLock. When a listen fails
 * while nothing is queued or being processed, Start may call Shutdown, which stops the workers and
 * disposes the queued pipe states.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Remoting;
using System.Security;
using System.Security.Policy;
using System.Security.Principal;
using System.Threading;
using PostSharp.Compiler.Client;
using PostSharp.Sdk;
using PostSharp.Compiler.Client.Pipe;
using System.IO;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;


namespace PostSharp.Hosting
{
    /// <summary>
    /// PostSharp pipe server taken over by the "runtime" pipe process.
    /// </summary>
    internal sealed class PipeServer
    {

        #region Fields
        /// <summary>
        /// Five minutes (300000 ms): how long WaitPipe lets an idle worker wait for a request
        /// before returning null.
        /// </summary>
        internal const int WorkerTimeout = 5*60000;
        /// <summary>
        /// Fifteen seconds: the longest Shutdown waits for running workers to exit before disposing
        /// the queued requests anyway.
        /// </summary>
        internal const int NoThreadRunningWaitPeriod = 15000;

        private readonly AppDomainPool appDomainPool = new AppDomainPool();
        private readonly TimeSpan timeout;

        /// <summary>
        /// The pipe Start is currently listening on, or null. Shutdown aborts it so that a blocked
        /// Listen call returns.
        /// </summary>
        private volatile PipeStream blockedPipeStream;

        /// <summary>
        /// Workers currently holding a request, changed only through each worker's working flag in
        /// WaitPipe and TryStopWorker. Start reads it to decide whether the server is idle.
        /// </summary>
        private volatile int workingThreadCount;
        /// <summary>
        /// Live worker threads, kept at or below Environment.ProcessorCount. noThreadRunningEvent
        /// is reset when this rises from 0 to 1 and set when it falls back to 0.
        /// </summary>
        private volatile int runningThreadCount;

        private readonly PipeEndpointName pipeEndpointName;
        /// <summary>
        /// Signaled while requestQueue may hold requests; a waiter that wakes and finds the queue
        /// empty just waits again.
        /// </summary>
        private readonly ManualResetEvent hasClientEvent = new ManualResetEvent( false );
        private readonly ManualResetEvent noThreadRunningEvent = new ManualResetEvent( true );
        private readonly ManualResetEvent shutdownEvent = new ManualResetEvent( false );
        
        private readonly ConcurrentQueue<PipeStream.State> requestQueue = new ConcurrentQueue<PipeStream.State>();
        private volatile bool shuttingDown;
        /// <summary>
        /// Not readonly because SpinLock is a mutable struct; on a readonly field, Enter would
        /// operate on a copy.
        /// </summary>
        private SpinLock transitionLock = new SpinLock();
#endregion

        #region Constructors

        public PipeServer( TimeSpan timeout )
        {
            this.timeout = timeout;
            // The version part is "Major.Minor.Build", so version 4.3.21 gives "4.3.21".
            this.pipeEndpointName = PipeEndpointName.Create( Platform.Current.Name, ApplicationInfo.Build,
                                                       string.Format( "{0}.{1}.{2}", ApplicationInfo.Version.Major, ApplicationInfo.Version.Minor, ApplicationInfo.Version.Build ) );
        }
        #endregion
        

        #region Properties
        internal AppDomainPool AppDomainPool
        {
            get { return this.appDomainPool; }
        }
        #endregion


        #region Signaling

        public bool TryStartWorker()
        {
            bool lockTaken = false;
            try
            {
                this.transitionLock.Enter(ref lockTaken);
                // Refuses when shutting down or when ProcessorCount workers already run.
                // StartThreadIfNeeded checks without the lock, so this recheck keeps the count
                // within the limit, and a refused thread simply returns.
                if (this.shuttingDown || this.runningThreadCount >= Environment.ProcessorCount)
                {
                    return false;
                }

                // Only the transition from zero to one resets noThreadRunningEvent, so Shutdown
                // waits from then on.
                if (Interlocked.Increment(ref this.runningThreadCount) == 1)
                {
                    this.noThreadRunningEvent.Reset();
                }
                return true;
            }
            finally
            {
                if (lockTaken)
                {
                    this.transitionLock.Exit();
                }
            }
        }

        public bool TryStopWorker( ref bool working )
        {
            bool lockTaken = false;
            try
            {
                this.transitionLock.Enter(ref lockTaken);
                // A worker keeps running (false is returned) unless the server is shutting down or
                // more than ProcessorCount workers exist.
                if (!this.shuttingDown && this.runningThreadCount <= Environment.ProcessorCount)
                {
                    return false;
                }

                // A stopping worker that still counted as working gives that up first, so
                // workingThreadCount does not stay raised after the thread exits.
                if (working)
                {
                    working = false;
                    Interlocked.Decrement( ref this.workingThreadCount );
                }
                if (Interlocked.Decrement(ref this.runningThreadCount) == 0)
                {
                    this.noThreadRunningEvent.Set();
                }
                return true;
            }
            finally
            {
                if (lockTaken)
                {
                    this.transitionLock.Exit();
                }
            }
        }

        public PipeStream.State WaitPipe( ref bool working )
        {
            while (true)
            {
                bool lockTaken = false;
                
                try
                {
                    this.transitionLock.Enter(ref lockTaken);
                    PipeStream.State packet;
                    if (this.requestQueue.TryDequeue(out packet))
                    {
                        // The reset happens under the same lock Start uses to enqueue, so it can
                        // only follow a dequeue that emptied the queue. Start sets the event after
                        // enqueuing, so a new request is never left unsignaled.
                        if (this.requestQueue.Count == 0)
                        {
                            this.hasClientEvent.Reset();
                        }
                        if (!working)
                        {
                            working = true;
                            Interlocked.Increment(ref this.workingThreadCount);
                        }
                        return packet;
                    }

                    // A worker that finds nothing stops counting as working, so an idle server can
                    // reach workingThreadCount zero.
                    if (working)
                    {
                        working = false;
                        Interlocked.Decrement(ref this.workingThreadCount);
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        this.transitionLock.Exit();
                    }
                }

                // WaitAny reports the lowest signaled index, so shutdown wins when both events are
                // set.
                int handleIndex = WaitHandle.WaitAny( new[] {shutdownEvent, hasClientEvent}, WorkerTimeout);
                
                if (handleIndex == 0 || handleIndex == WaitHandle.WaitTimeout)
                {
                    // The shutdown event has been signaled or the thread has been inactive for more than WorkerTimeout,
                    // so the thread should now exit.
                    return null;
                }

                // Someone has been added to the queue, so try to dequeue again.
            }

        }

        #endregion


        public void Start()
        {
            using (PipeSync pipeSync = new PipeSync(this.pipeEndpointName))
            {
                bool serverRunningMutexObtained = false;
                try
                {
                    try
                    {
                        // Only one server per endpoint name can hold ServerRunningMutex; if it is
                        // not obtained within timeout, this instance logs the error and returns.
                        if (!pipeSync.ServerRunningMutex.WaitOne(timeout))
                        {
                            PipeServerErrorReporting.Log("ERROR(1): Pipe server could not obtain ServerRunningMutex in due time.");
                            return;
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                    }
                    // An AbandonedMutexException still hands ownership to this thread, so that
                    // case also counts as obtained and the mutex is released in the finally block.
                    serverRunningMutexObtained = true;


                    pipeSync.ServerStartedEvent.Set();

                    string[] args = Environment.GetCommandLineArgs();

                    // With arguments such as "/tp <name>", the process exits with code 1 when the
                    // given name differs from this server's UniqueName, after logging both names.
                    if (args.Length >= 3 && string.Equals(args[1].ToLowerInvariant(),
                        "/tp", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(args[2], this.pipeEndpointName.UniqueName, StringComparison.OrdinalIgnoreCase))
                    {
                        PipeServerErrorReporting.Log("The pipe server is expected to bind to '{0}', but would bind " +
                            "to '{1}'.\n", args[2], this.pipeEndpointName.UniqueName );

                        Environment.Exit(1);
                    }

                    LocalUserLicenseManager.Instance.StartMonitorRegistry();

                    this.StartThreadIfNeeded();

                    while (true)
                    {
                        using (PipeStream pipeStream = PipeEndpoint.CreateServerPipe( this.pipeEndpointName, (int)this.timeout.TotalMilliseconds ))
                        {
                            try
                            {
                                // Published before the shutdown check so that a Shutdown arriving
                                // after the check can still abort the Listen below.
                                this.blockedPipeStream = pipeStream;

                                if (this.shutdownEvent.WaitOne(0))
                                {
                                    break;
                                }

                                // Listen invokes the callback, which sets the cross-process
                                // PipeAvailableEvent; a false result means no usable connection
                                // was made.
                                bool success = pipeStream.Listen( () =>
                                {
                                    pipeSync.PipeAvailableEvent.Set();
                                });

                                if (!success)
                                {
                                    // Something went wrong, probably a zombie client connected. Reset the event and start a new iteration.
                                    pipeSync.PipeAvailableEvent.Reset();

                                    // SHUTDOWN

                                    bool maybeShutdown = false;
                                    bool shutdownLockTaken = false;
                                    try
                                    {
                                        this.transitionLock.Enter(ref shutdownLockTaken);
                                        // The server counts as idle only when no worker holds a
                                        // request and none is queued, both read under the
                                        // transition lock.
                                        if (this.workingThreadCount == 0 && this.requestQueue.IsEmpty)
                                        {
                                            maybeShutdown = true;
                                        }
                                    }
                                    finally 
                                    {
                                        if (shutdownLockTaken)
                                        {
                                            this.transitionLock.Exit();
                                        }
                                    }
                                    if (maybeShutdown)
                                    {
                                        int index;

                                        try
                                        {
                                             // Index 0 is ClientConnectMutex and index 1 is
                                             // ClientWaitingEvent. An abandoned mutex is still
                                             // acquired, so its index is used like a normal
                                             // result.
                                             index = WaitHandle.WaitAny( new WaitHandle[] {pipeSync.ClientConnectMutex, pipeSync.ClientWaitingEvent},
                                                                         this.timeout );
                                        }
                                        catch (AbandonedMutexException ex)
                                        {
                                            index = ex.MutexIndex;
                                        }

                                        // Shuts down only when the mutex was acquired; a waiting
                                        // client (index 1) or a timeout keeps the server
                                        // listening. The mutex stays held through Shutdown and is
                                        // released afterwards.
                                        if (index != 1 && index != WaitHandle.WaitTimeout)
                                        {
                                            // Shutdown now.
                                            Shutdown();
                                            pipeSync.ClientConnectMutex.ReleaseMutex();
                                            break;
                                        }                                        
                                    }
                                    continue;
                                }
                            }
                            finally 
                            {
                                this.blockedPipeStream = null;
                            }

                            // Release ownership of the pipe so that it can be owned by the working thread.
                            // (and destroyed by it)
                            pipeStream.ReleaseOwnership();
                            
                            bool lockTaken = false;
                            try
                            {
                                this.transitionLock.Enter( ref lockTaken );
                                // Only the pipe state is queued; Shutdown rebuilds a stream from
                                // any state left over in order to dispose it.
                                this.requestQueue.Enqueue( pipeStream.GetState() );
                            }
                            finally 
                            {
                                if (lockTaken)
                                {
                                    this.transitionLock.Exit();
                                }
                            }
                            
                            this.hasClientEvent.Set();
                            // Starts another worker only if the limit allows; otherwise an
                            // existing worker picks the request up from the queue.
                            this.StartThreadIfNeeded();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions the packager does not report are rethrown; the finally block
                    // still releases the mutex and closes pipeSync.
                    if ( !ExceptionPackagerHelper.ReportException( e ) )
                        throw;

                    
                }
                finally
                {
                    if ( serverRunningMutexObtained )
                    {
                        pipeSync.ServerRunningMutex.ReleaseMutex();
                    }

                    pipeSync.Close();
                }
            }
        }

        private void StartThreadIfNeeded()
        {
            // Unlocked, approximate check; TryStartWorker repeats it under the lock.
            if (!this.shuttingDown && this.runningThreadCount < Environment.ProcessorCount)
            {
                PipeServerWorker worker = new PipeServerWorker(this);
                worker.Start();
            }
        }

        public void Shutdown()
        {
            this.shuttingDown = true;

            // Signaling wakes every worker blocked in WaitPipe, which then returns null.
            this.shutdownEvent.Set();
            PipeStream stream = this.blockedPipeStream;
            
            if (stream != null)
            {
                stream.Abort();
            }

            // Wait until there are no working threads any more.
            this.noThreadRunningEvent.WaitOne(NoThreadRunningWaitPeriod);

            // Shut-down all unused streams.
            while (this.requestQueue.Count > 0)
            {
                try
                {
                    PipeStream.State state;
                    // Each leftover state is reopened with the second argument true and disposed;
                    // an exception from one state does not stop the rest.
                    if (this.requestQueue.TryDequeue(out state))
                    {
                        new PipeStream( state, true ).Dispose();
                    }
                }
                catch ( Exception ) 
                {
                }
            }


        }
    }
}
