/*
 * Runs one worker thread of the pipe server, which loops until PipeServer lets it stop. Each round
 * takes a queued connection, greets the client and reads its start packet. It then runs a
 * PipeServerProgram with the client's arguments inside a separate AppDomain, through a remoting
 * proxy. The AppDomain comes from the server's pool when the request names a build and a domain
 * key. After the run the domain is compacted and pooled again, or unloaded.
 */
namespace PostSharp.Hosting.NetFramework
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Security;
    using System.Security.Policy;
    using System.Text;
    using System.Threading;
    using PostSharp.Compiler.Client;
    using PostSharp.Compiler.Client.Pipe;
    using PostSharp.Platform.NetFramework;
    using PostSharp.Sdk;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.Extensibility;

    internal class PipeServerWorker : MarshalByRefObject
    {
        /// <summary>
        /// Milliseconds (three minutes) set as the timeout on each connection's pipe stream.
        /// </summary>
        internal const int PipeWaitPeriod = 180000;
        /// <summary>
        /// Pipe error code that is ignored rather than reported, both in the handshake and in the
        /// program run.
        /// </summary>
        private const int WIN_ERROR_NO_DATA = 232;
        private Thread thread;
        private readonly PipeServer pipeServer;

        /// <summary>
        /// Instantiated inside the target AppDomain. The worker holds only a remoting proxy to it,
        /// so Main and Compact run in that domain.
        /// </summary>
        [Serializable]
        private sealed class AppDomainEntryPoint : MarshalByRefObject
        {
            internal void Main( string workingDirectory, string[] path, string[] arguments, PipeEndpoint currentPipe )
            {
                try
                {
                    // The search path is set on the domain's manager before the program is created
                    // and run.
                    PostSharpDomainManager.Current.SetPath( path );

                    PipeEndPacket endPacket = new PipeEndPacket( (int)new PipeServerProgram( workingDirectory, arguments, currentPipe ).Execute() );
                    // The end packet carries the program's exit code and is written from inside
                    // the other domain.
                    currentPipe.WritePacket( endPacket );
                }
                catch( PipeException e ) when( e.ErrorCode == WIN_ERROR_NO_DATA ) { }

                catch ( Exception e )
                {
                    // Other exceptions are reported. Any that ReportException does not handle are
                    // rethrown back to the worker thread through the remoting call.
                    if (!ExceptionPackagerHelper.ReportException( e ))
                        throw;
                }
            }

            internal void Compact()
            {
                // The worker calls this before the domain goes back to the pool. It does nothing
                // when Domain.Default is null.
                Domain.Default?.Compact();
            }
        }

        public PipeServerWorker( PipeServer pipeServer )
        {
            this.pipeServer = pipeServer;
        }

        public void Start()
        {
            this.thread = new Thread( this.ThreadMain );
            this.thread.Name = "PostSharp Worker Thread";
            this.thread.Start();
        }

        private void ThreadMain()
        {
            bool working = false;
            // A thread started while the server is at its cap or shutting down exits at once.
            if ( !this.pipeServer.TryStartWorker() )
                return;

            // When TryStopWorker lets the thread go, it also clears the working flag and the
            // counts.
            while (!this.pipeServer.TryStopWorker( ref working ))
            {
                try
                {
                    AppDomain appDomain = null;
                    RemotingAccessor<AppDomainEntryPoint> appDomainEntryPoint = null;
                    PipeStartPacket startPacket;
                    // The using disposes the connection on every path. A null pipe means WaitPipe
                    // returned null or the handshake ended without a start packet, and the loop
                    // asks TryStopWorker again.
                    using ( PipeEndpoint pipe = this.WaitPipeWithStartPacket( ref working, out startPacket ) )
                    {

                        if(pipe != null)
                        {
                            working = true;

                            // Argument errors, such as /buildId, throw here before any AppDomain
                            // exists, and the outer catch handles them.
                            PostSharpArgs postSharpArgs = ParseArguments( startPacket.Arguments );

                            try
                            {
                                // The platform lock is held from choosing the domain to the end of
                                // Main, and is released before the finally disconnects the pipe.
                                using (new PlatformLock())
                                {
                                    bool gotAppDomainFromPool = false;
                                    // Pooling needs both a build id and a domain key. Otherwise a
                                    // new domain is created and unloaded after this request.
                                    if (!string.IsNullOrEmpty( postSharpArgs.SolutionBuildId )
                                        && !string.IsNullOrEmpty( postSharpArgs.AppDomainKey ))
                                    {
                                        appDomain = this.pipeServer.AppDomainPool.GetAppDomain(
                                            postSharpArgs.SolutionBuildId,
                                            postSharpArgs.AppDomainKey );
                                        if (appDomain != null)
                                        {
                                            gotAppDomainFromPool = true;
                                        }
                                    }

                                    if (!gotAppDomainFromPool)
                                    {
                                        // The name combines the build id, domain key and managed
                                        // thread id. For example, a null build id, key k and
                                        // thread 7 give AppDomain__k_7.
                                        var name = string.Format(
                                            CultureInfo.InvariantCulture,
                                            "AppDomain_{0}_{1}_{2}",
                                            postSharpArgs.SolutionBuildId,
                                            postSharpArgs.AppDomainKey,
                                            Thread.CurrentThread.ManagedThreadId );

                                        using ( new PlatformLock() )
                                        {
                                            // The new domain uses the application's base directory
                                            // with probing allowed, no shadow copying, the /config
                                            // file as its configuration file, full trust and
                                            // MultiDomainHost loader optimization.
                                            appDomain = AppDomain.CreateDomain(
                                                name,
                                                new Evidence( AppDomain.CurrentDomain.Evidence ),
                                                new AppDomainSetup()
                                                {
                                                    LoaderOptimization = LoaderOptimization.MultiDomainHost,
                                                    DisallowApplicationBaseProbing = false,
                                                    ShadowCopyFiles = "false",
                                                    ApplicationBase = ApplicationInfo.BaseDirectory,
                                                    ConfigurationFile = postSharpArgs.HostConfigurationFile,
                                                },
                                                new NamedPermissionSet( "FullTrust" ),
                                                new StrongName[0] );
                                        }
                                    }

                                    // Creating the entry point loads its assembly in the new
                                    // domain and returns a proxy. The finally disposes the
                                    // accessor.
                                    appDomainEntryPoint =
                                        new RemotingAccessor<AppDomainEntryPoint>(
                                            (AppDomainEntryPoint)appDomain.CreateInstanceAndUnwrap(
                                                typeof(AppDomainEntryPoint).Assembly.FullName,
                                                typeof(AppDomainEntryPoint).FullName ), true );

                                    // Unescape arguments.
                                    var realArguments = new string[startPacket.Arguments.Length];
                                    var buffer = new StringBuilder();

                                    // A backslash or a quote makes the next character literal;
                                    // quotes themselves are dropped and backslashes are kept. For
                                    // example, "a b" becomes a b, while a\"b stays a\"b because
                                    // the backslash is kept and the quote after it is taken
                                    // literally.
                                    for (int i = 0; i < realArguments.Length; i++)
                                    {
                                        buffer.Clear();
                                        bool wasEscape = false;

                                        string arg = startPacket.Arguments[i];
                                        for (int j = 0; j < arg.Length; j++)
                                        {
                                            char c = arg[j];
                                            if (wasEscape )
                                            {
                                                wasEscape = false;
                                                buffer.Append( c );
                                            }
                                            else
                                            {
                                                if ( c == '\\' || c == '\"' )
                                                {
                                                    wasEscape = true;
                                                }
                                                if (c != '\"')
                                                {
                                                    buffer.Append( c );
                                                }
                                            }
                                        }

                                        realArguments[i] = buffer.ToString();
                                    }

                                    // Runs in the other domain and returns after the program has
                                    // written its end packet or failed.
                                    appDomainEntryPoint.Value.Main(
                                        startPacket.WorkingDirectory,
                                        postSharpArgs.Path.ToArray(),
                                        realArguments,
                                        pipe );

                                }
                            }
                            finally
                            {
                                try
                                {
                                    // The pipe is disconnected first. A failure here that
                                    // ReportException handles does not skip the domain cleanup
                                    // below.
                                    pipe.Disconnect();
                                }
                                catch ( Exception e )
                                {
                                    if ( !ExceptionPackagerHelper.ReportException( e ) )
                                        throw;
                                }

                                if ( appDomain != null )
                                {
                                    if (!string.IsNullOrEmpty( postSharpArgs.SolutionBuildId )
                                    && !string.IsNullOrEmpty( postSharpArgs.AppDomainKey ))
                                    {
                                        // With an entry point, the domain is compacted and pooled
                                        // for the next request with the same build and key.
                                        // Without one, creating the entry point failed, so the
                                        // domain is unloaded instead of pooled.
                                        if (appDomainEntryPoint != null)
                                        {
                                            appDomainEntryPoint.Value.Compact();
                                            this.pipeServer.AppDomainPool.ReturnAppDomain(
                                                postSharpArgs.SolutionBuildId,
                                                postSharpArgs.AppDomainKey,
                                                appDomain );
                                            appDomainEntryPoint.Dispose();
                                        }
                                        else
                                        {
                                            AppDomain.Unload( appDomain );
                                        }
                                    }
                                    else
                                    {
                                        appDomainEntryPoint?.Dispose();
                                        // Domains outside the pool are unloaded once the request
                                        // ends.
                                        AppDomain.Unload( appDomain );
                                    }
                                }
                            }
                        }
                    }
                }
                catch ( Exception e )
                {
                    // Errors from a request are reported and the loop continues with the next
                    // request. Errors that ReportException does not handle are rethrown and leave
                    // the loop.
                    if (!ExceptionPackagerHelper.ReportException( e ))
                        throw;
                }
            }
        }

        /// <summary>
        /// Performs the server side of the handshake: writes a hello packet with the banner and
        /// process id, then reads one packet. A start packet is acknowledged and the open pipe is
        /// returned to the caller, who must dispose it. A shutdown packet shuts the whole server
        /// down. Every other outcome closes the stream and returns null.
        /// </summary>
        private PipeEndpoint WaitPipeWithStartPacket(ref bool working, out PipeStartPacket startPacket)
        {
            startPacket = null;

            // Acquire a pipe to process. 
            PipeStreamState serverStreamState = null;
            serverStreamState = this.pipeServer.WaitPipe( ref working );

            // We must exit if serverStreamState == null.
            if (serverStreamState == null)
            {
                // WaitPipe returns null on shutdown or after its wait times out.
                return null;
            }

            PipeStream serverPipeStream = new PipeStream( serverStreamState, true ) {Timeout = PipeWaitPeriod};

            // Read.
            PipeEndpoint requestPipe = PipeEndpoint.GetFromPipe( serverPipeStream, CancellationToken.None );

            try
            {
                requestPipe.WritePacket( new PipeHelloPacket( ApplicationInfo.BannerName, Process.GetCurrentProcess().Id ) );
                PipePacket startParameterPacket = requestPipe.ReadPacket();

                if ( startParameterPacket != null )
                {
                    PipeShutdownPacket shutdownPacket = startParameterPacket as PipeShutdownPacket;
                    // Assigned before the type checks, so the out value already holds the start
                    // packet when the pipe is returned.
                    startPacket = startParameterPacket as PipeStartPacket;

                    if ( shutdownPacket != null )
                    {
                        // A shutdown request gets no reply; the pipe is closed below.
                        this.pipeServer.Shutdown();
                    }
                    else if ( startPacket != null )
                    {
                        requestPipe.WritePacket( new PipeAckPacket() );
                        return requestPipe;
                    }
                }
            }
            catch ( PipeException e )
            {
                // The WIN_ERROR_NO_DATA code is ignored. Other pipe errors are reported, or
                // rethrown when not handled.
                if ( e.ErrorCode != WIN_ERROR_NO_DATA && !ExceptionPackagerHelper.ReportException( e ) )
                    throw;
            }

            catch ( Exception e )
            {
                if ( !ExceptionPackagerHelper.ReportException( e ) )
                    throw;

                try
                {
                    // After reporting, the error text is sent to the client as a PSPIPE error
                    // message, best effort, before the pipe is closed.
                    requestPipe.WritePacket( new PipeMessagePacket( new ClientMessage( ClientMessageSeverity.Error, "PSPIPE", "Unhandled exception: " + e.ToString(), null, null, null, 0, 0, 0, 0, null ) ) );
                }
                catch { }
            }

            // Close the pipe request.
            serverPipeStream.Close();

            return null;
        }

        /// <summary>
        /// Reads option/value pairs case-insensitively. The loop stops one short of the end so
        /// every option has a value; a trailing option without one is ignored, and so are unknown
        /// tokens. For example, /path a /config c.cfg /path b yields Path [a, b] and
        /// HostConfigurationFile c.cfg. /buildId throws NotSupportedException.
        /// </summary>
        private static PostSharpArgs ParseArguments( string[] arguments )
        {
            PostSharpArgs postSharpArgs = new PostSharpArgs();

            for ( int i = 0; i < arguments.Length - 1; i++ )
            {
                if ( string.Equals( arguments[i], "/config", StringComparison.OrdinalIgnoreCase ) )
                {
                    postSharpArgs.HostConfigurationFile = arguments[i + 1];
                    ++i;
                }
                else
                {
                    if (string.Equals( arguments[i], "/buildId", StringComparison.OrdinalIgnoreCase ))
                    {
                        throw new NotSupportedException( "Solution-wide build is not supported by this version of PostSharp. " );
                    }
                    else if (string.Equals( arguments[i], "/appDomainKey", StringComparison.OrdinalIgnoreCase ))
                    {
                        postSharpArgs.AppDomainKey = arguments[i + 1];
                        ++i;
                    }
                    else if ( string.Equals( arguments[i], "/path", StringComparison.OrdinalIgnoreCase ) )
                    {
                        postSharpArgs.Path.Add( arguments[i + 1] );
                        ++i;
                    }
                }
            }

            return postSharpArgs;
        }

        /// <summary>
        /// Options of one request. The fields stay null when their option is absent, and Path
        /// starts empty.
        /// </summary>
        private class PostSharpArgs
        {
            public string HostConfigurationFile;
            public string SolutionBuildId;
            public string AppDomainKey;
            public readonly List<string> Path = new List<string>();
        }
    }
}
