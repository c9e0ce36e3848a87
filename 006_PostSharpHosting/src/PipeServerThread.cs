/*
 * Runs one worker thread that serves a single pipe client inside a newly created AppDomain. The
 * constructor prepares the thread, and Start notifies the PipeServer before launching it.
 * ThreadMain holds a PlatformLock, builds a full-trust AppDomain, creates an AppDomainEntryPoint
 * inside it and calls its Main, passing this object so the remote side can call WaitPipe and
 * Shutdown back across the domain boundary. Main waits for a client, sends a hello and reads one
 * packet: a shutdown packet stops the server, and a start packet runs a PipeServerProgram and
 * reports its return code. The domain is unloaded afterwards, and OnThreadStopping is signalled
 * even when setup fails.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Security;
using System.Security.Policy;
using System.Threading;
using PostSharp.Pipe;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility;
using System.Security.Permissions;
using PostSharp.Hosting.DotNet;
using PostSharp.Hosting.Security;

#endregion

namespace PostSharp.Hosting
{
    /// <summary>
    /// Deriving from MarshalByRefObject means the entry point in the other domain receives a proxy,
    /// so its calls to WaitPipe and Shutdown run here against this domain's pipeServer.
    /// </summary>
    internal class PipeServerThread : MarshalByRefObject
    {
        #region Fields

        private readonly Thread thread;
        private readonly PipeServer pipeServer;

        #endregion

        #region Initializers

        public PipeServerThread(PipeServer pipeServer, ThreadPriority priority)
        {
            this.pipeServer = pipeServer;

            // The thread is only created here; it does not run until Start is called.
            this.thread = new Thread(this.ThreadMain)
                              {
                                  Name     = "PostSharp Worker Thread",
                                  Priority = priority
                              };
        }

        #endregion

        #region Methods

        public void Start()
        {
            // This is paired with OnThreadStopping in ThreadMain's finally, so every started
            // thread reports both its start and its stop.
            this.pipeServer.OnThreadStarting();

            this.thread.Start();
        }

        #endregion

        #region Methods

        private void Shutdown()
        {
            this.pipeServer.Shutdown();
        }

        /// <summary>
        /// Called remotely from AppDomainEntryPoint.Main; a null result makes Main return without
        /// serving anything.
        /// </summary>
        PipeStream.State WaitPipe()
        { 
            return this.pipeServer.WaitPipe();
        }

        #endregion

        #region Thread

        private void ThreadMain()
        {
            using (new PlatformLock())
            {
                try
                {
                    // This is read before Main later forces Normal priority, and is passed on as
                    // fastStart, so it is true only when the thread was created with Normal
                    // priority.
                    bool normalThreadPriority = Thread.CurrentThread.Priority == ThreadPriority.Normal;

                    // Create a new AppDomain that will host this thread.
                    AppDomain appDomain = Platform.Current.CreateAppDomain(
                        string.Format("AppDomain{0}", Thread.CurrentThread.ManagedThreadId),
                        new Evidence(AppDomain.CurrentDomain.Evidence),
                        new AppDomainSetup
                        {
                            LoaderOptimization = LoaderOptimization.MultiDomainHost,
                            DisallowApplicationBaseProbing = false,
                            ShadowCopyFiles = "false",
                            ApplicationBase = ApplicationInfo.BaseDirectory
                        },
                        new NamedPermissionSet("FullTrust"));


                    // Get the entry point class from the remote AppDomain.
                    RemotingAccessor<AppDomainEntryPoint> entryPointAccessor = null;
                    // The inner finally disposes the accessor and unloads the domain even when
                    // Main throws; the outer catch then reports the exception.
                    try
                    {
                        // The cast requires the new domain's DomainManager to be a
                        // PostSharpDomainManager, otherwise it throws and the failure is reported
                        // below.
                        PostSharpDomainManager appDomainManager = (PostSharpDomainManager)appDomain.DomainManager;
                        // Execute runs the lambda in the new domain, so the entry point object
                        // lives there and only a proxy comes back.
                        entryPointAccessor =
                            new RemotingAccessor<AppDomainEntryPoint>(
                                (AppDomainEntryPoint)appDomainManager.Execute(() => new AppDomainEntryPoint()), true);

                        entryPointAccessor.Value.Main(this, normalThreadPriority);
                    }
                    finally
                    {
                        if (entryPointAccessor != null)
                            entryPointAccessor.Dispose();
                        AppDomain.Unload(appDomain);
                    }
                }
                catch (Exception e)
                {
                    ExceptionPackagerHelper.ReportException(e);
                }
                finally
                {
                    pipeServer.OnThreadStopping();
                }
            }
        }

        #endregion

        #region Nested Types

        [Serializable]
        private class AppDomainEntryPoint : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the new AppDomain but on the worker thread. parent is a cross-domain
            /// proxy.
            /// </summary>
            internal void Main(PipeServerThread parent, bool fastStart)
            {
                // This wrapper is disposed in the outer finally on every path, including the early
                // returns.
                RemotingAccessor<PipeServerThread> parentT = new RemotingAccessor<PipeServerThread>(parent, false);

                try
                {
                    Sdk.Initialization.PreInitialize(fastStart);

                    // Wait on the global thread pair pipe.
                    
                    var stream = parentT.Value.WaitPipe();
                    // A null stream means there is no client to serve, so the thread ends quietly.
                    if (stream == null)
                        return;

                    // The critical region covers duplicating the stream and reading the handshake,
                    // and it ends once the stream is owned by the using block below.
                    Thread.BeginCriticalRegion();

                    Debugger.Log(5, "PostSharp", "PipeServerThread got a client.");

                    // Create a duplicated stream with safe access.
                    PipeStream pipeStream = new PipeStream(stream, true)
                                                {
                                                    Timeout = 180000
                                                };


                    // Interpret the handshake packet.
                    PipeEndpoint pipeEndpoint = PipeEndpoint.GetFromPipe(pipeStream);

                    // Inside this block the finally calls Disconnect before the stream itself is
                    // disposed.
                    using (pipeStream)
                    {
                        Thread.EndCriticalRegion();

                        try
                        {
                            try
                            {
                                
                                // The priority is raised to Normal for the actual work, whatever
                                // priority the thread was created with.
                                Thread.CurrentThread.Priority = ThreadPriority.Normal;
                                pipeEndpoint.WritePacket(new PipeHelloPacket(ApplicationInfo.BannerName));
                                
                                // A null packet ends the session without a reply; the finally
                                // still disconnects.
                                PipePacket packet = pipeEndpoint.ReadPacket();
                                if (packet == null)
                                    return;

                                // Execute the command.
                                PipeShutdownPacket shutdown = packet as PipeShutdownPacket;
                                PipeStartPacket start = packet as PipeStartPacket;

                                // Any packet that is neither shutdown nor start gets no response,
                                // and the session simply ends.
                                if (shutdown != null)
                                {
                                    parent.Shutdown();
                                }
                                else if (start != null)
                                {
                                    // The acknowledgement is sent before the program runs, so the
                                    // client learns the command was accepted before any program
                                    // output arrives.
                                    pipeEndpoint.WritePacket(new PipeAckPacket());

                                    PipeServerProgram program = new PipeServerProgram(
                                        start.WorkingDirectory,
                                        start.Arguments,
                                        pipeEndpoint);

                                    ProgramReturnCode code = program.Execute();
                                    // The return code is sent as its integer value.
                                    PipeEndPacket endPacket = new PipeEndPacket((int)code);
                                    pipeEndpoint.WritePacket(endPacket);

                                    Debugger.Log(5, "PostSharp", "PipeServerThread exits normally. ReturnCode=" + code);
                                }
                            }
                            catch (Exception e)
                            {
                                ExceptionPackagerHelper.ReportException(e);

                                // The exception has already been reported, so a failure while
                                // sending it to the client, for example on a broken pipe, is
                                // ignored.
                                try
                                {
                                    pipeEndpoint.WritePacket(new PipeMessagePacket(
                                                   PipeMessageSeverity.Error,
                                                   "PSPIPE",
                                                   "Unhandled exception: " + e,
                                                   null,
                                                   null,
                                                   null,
                                                   0,
                                                   0,
                                                   null,
                                                   null));
                                }
                                catch
                                {
                                }
                            }
                        }
                        finally
                        {
                            // Disconnect failures are reported rather than rethrown, so cleanup
                            // continues to the outer finally.
                            try
                            {
                                pipeEndpoint.Disconnect();
                            }
                            catch (Exception e)
                            {
                                ExceptionPackagerHelper.ReportException(e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    ExceptionPackagerHelper.ReportException(e);
                }
                finally
                {
                    // The parent accessor is released only after the session has finished and any
                    // errors have been reported.
                    parentT.Dispose();
                }
            }

        }

        #endregion
    }
}
