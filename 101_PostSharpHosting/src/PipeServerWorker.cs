/*
 * A worker thread that takes client requests from PipeServer and runs each one as a PostSharp
 * program inside a separate AppDomain. For each pipe it parses /config, /buildId and /appDomainKey
 * from the start packet's arguments. It reuses a pooled domain when both build id and key are
 * given and the pool has one, otherwise it creates a new full-trust domain, and then calls the
 * AppDomainEntryPoint proxy inside it. Afterwards it disconnects the pipe and either compacts the
 * domain and returns it to the pool or unloads it. The loop ends when PipeServer.TryStopWorker
 * lets the thread exit.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Threading;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.Hosting.DotNet;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Hosting
{
    internal partial class PipeServerWorker : MarshalByRefObject
    {

        #region AppDomainEntryPoint

        /// <summary>
        /// Derives from MarshalByRefObject, so CreateInstanceAndUnwrap yields a proxy. Its methods
        /// run inside the target domain, where Platform.Current is that domain's own static state.
        /// </summary>
        [Serializable]
        private sealed class AppDomainEntryPoint : MarshalByRefObject
        {
            internal void Main( string workingDirectory, string[] arguments, PipeEndpoint currentPipe )
            {
                try
                {
                    // The program's exit code is sent to the client as the final PipeEndPacket.
                    int exitCode = new PipeServerProgram(workingDirectory, arguments, currentPipe ).Execute();

                    PipeEndPacket packet = new PipeEndPacket( exitCode );
                    currentPipe.WritePacket( packet );
                }
                catch ( PipeException ex )
                {
                    if ( ex.ErrorCode == WIN_ERROR_NO_DATA )
                    {
                        // When the pipe is closed our reader thread gets ERROR_NO_DATA as we are still executing and our pipe is backpressured, 
                        // just ignore this exception
                        return;
                    }

                    // Anything the packager does not report is rethrown across the remoting
                    // boundary to the worker thread.
                    if (!ExceptionPackagerHelper.ReportException(ex))
                    {
                        throw;
                    }
                }
                catch ( Exception ex )
                {
                    if ( !ExceptionPackagerHelper.ReportException( ex ) )
                        throw;
                }
            }

            /// <summary>
            /// Called only for a domain taken from the pool, before Main runs in it again.
            /// </summary>
            internal void Initialize()
            {
                if (Platform.HasCurrent &&Platform.Current.Domain != null)
                    Platform.Current.Domain.Initialize();
            }

            /// <summary>
            /// Called before a pooled domain is returned, so it sits compacted until it is reused.
            /// </summary>
            internal void Compact()
            {
                if (Platform.HasCurrent && Platform.Current.Domain != null)
                    Platform.Current.Domain.Compact();
            }
        }
        #endregion

        public PipeServerWorker( PipeServer pipeServer )
        {
            this.pipeServer = pipeServer;
        }

        /// <summary>
        /// Three minutes, 180000 ms.
        /// </summary>
        internal const int PipeWaitPeriod = 3 * 60000;
        /// <summary>
        /// Win32 ERROR_NO_DATA, matched against PipeException.ErrorCode in Main.
        /// </summary>
        private const int WIN_ERROR_NO_DATA = 232;

        private Thread thread;

        private readonly PipeServer pipeServer;


        public void Start()
        {
            this.thread = new Thread(this.ThreadMain) {Name = "PostSharp Worker Thread"};
            this.thread.Start();
        }

        private void ThreadMain()
        {
            // True while this thread counts in PipeServer's workingThreadCount; passed by ref so
            // that PipeServer can update it.
            bool working = false;

            // Returns at once when the server refuses another worker, that is, when it is shutting
            // down or at the processor-count limit.
            if (!this.pipeServer.TryStartWorker())
            {
                return;
            }

            // TryStopWorker returns false while the thread should keep serving, so this loops
            // until shutdown or until there are too many threads.
            while (!this.pipeServer.TryStopWorker(ref working))
            {
                try
                {
                    AppDomain appDomain = null;
                    RemotingAccessor<AppDomainEntryPoint> accessor = null;
                    PipeStartPacket startPacket;

                    using (PipeEndpoint pipe = this.WaitPipeWithStartPacket(ref working, out startPacket))
                    {
                        // With no pipe, the loop goes back to TryStopWorker, which ends it during
                        // shutdown.
                        if (pipe == null) continue;


                        working = true;

                        // We are managing the pipe from here.

                        PostSharpArgs postSharpArgs = ParseArguments(startPacket.Arguments);

                        try
                        {
                            using (new PlatformLock())
                            {
                                // The AppDomain can be looked-up in the pool, save for the first call.
                                bool needsInitialization = false;
                                // Pooling needs both a build id and an app-domain key; with either
                                // missing, a fresh domain is created and unloaded afterwards.
                                if (!string.IsNullOrEmpty(postSharpArgs.SolutionBuildId) &&
                                    !string.IsNullOrEmpty(postSharpArgs.AppDomainKey))
                                {
                                    appDomain = this.pipeServer.AppDomainPool.GetAppDomain( postSharpArgs.SolutionBuildId,
                                                                                         postSharpArgs.AppDomainKey );
                                    // needsInitialization is true exactly when a pooled domain was
                                    // found; otherwise appDomain is still null and one is created
                                    // below.
                                    if (appDomain != null) needsInitialization = true;
                                }

                                if (!needsInitialization)
                                {
                                    // For example, build id B1 and key K2 on managed thread 7 give
                                    // "AppDomain_B1_K2_7"; missing values leave empty segments, as
                                    // in "AppDomain___7".
                                    string appDomainName = string.Format("AppDomain_{0}_{1}_{2}",
                                                                         postSharpArgs.SolutionBuildId,
                                                                         postSharpArgs.AppDomainKey,
                                                                         Thread.CurrentThread.ManagedThreadId);

                                    // The new domain uses the application base directory, no
                                    // shadow copying, the /config file (if any) as its
                                    // configuration, the current domain's evidence, and full
                                    // trust.
                                    appDomain = Platform.Current.CreateAppDomain(appDomainName,
                                                                                 new Evidence( AppDomain.CurrentDomain.Evidence ),
                                                                                 new AppDomainSetup
                                                                                     {
                                                                                                     
                                                                                                     LoaderOptimization =
                                                                                                         LoaderOptimization.MultiDomainHost,
                                                                                                     DisallowApplicationBaseProbing =
                                                                                                         false,
                                                                                                     ShadowCopyFiles =
                                                                                                         "false",
                                                                                                     ApplicationBase =
                                                                                                         ApplicationInfo.
                                                                                                             BaseDirectory,
                                                                                                     ConfigurationFile =
                                                                                                         postSharpArgs.
                                                                                                             HostConfigurationFile
                                                                                                 },
                                                                                 new NamedPermissionSet(
                                                                                     "FullTrust"));
                                }

                               

                                // Creates AppDomainEntryPoint inside the domain and wraps the
                                // returned proxy in a RemotingAccessor, which is disposed below
                                // once the domain is pooled or unloaded.
                                accessor =
                                    new RemotingAccessor
                                        <AppDomainEntryPoint>(
                                        (AppDomainEntryPoint)
                                        appDomain.CreateInstanceAndUnwrap(
                                            typeof (AppDomainEntryPoint).Assembly.FullName,
                                            typeof (AppDomainEntryPoint).FullName), true);

                                if (needsInitialization) accessor.Value.Initialize();

                                // Main runs the whole request inside the PlatformLock scope opened
                                // above.
                                accessor.Value.Main( startPacket.WorkingDirectory, startPacket.Arguments, pipe );
                            }
                        }
                        finally
                        {
                            try
                            {
                                // If ReportException handles a Disconnect failure, cleanup
                                // continues below; otherwise the exception propagates from here.
                                pipe.Disconnect();
                            }
                            catch (Exception ex)
                            {
                                if ( !ExceptionPackagerHelper.ReportException( ex ) )
                                    throw;
                            }

                            // Whatever happens, we have to:
                            // - return the AppDomain, if any, and
                            // - release the pipe, on which there is nothing more to do

                            if (appDomain != null)
                            {
                                if (!string.IsNullOrEmpty(postSharpArgs.SolutionBuildId) &&
                                    !string.IsNullOrEmpty(postSharpArgs.AppDomainKey))
                                {
                                    // A null accessor means the entry point was never created in
                                    // the domain, so the domain is unloaded rather than pooled.
                                    if (accessor != null)
                                    {
                                        // Compacting
                                        accessor.Value.Compact();

                                        // The domain goes back under the same build id and key it
                                        // was requested with, for the next request of that build;
                                        // AppDomainPool unloads it in CleanUpSolutionAppDomains.
                                        this.pipeServer.AppDomainPool.ReturnAppDomain( postSharpArgs.SolutionBuildId, postSharpArgs.AppDomainKey, appDomain );
                                        accessor.Dispose();
                                    }
                                    else
                                    {
                                        AppDomain.Unload( appDomain );
                                    }
                                }
                                else
                                {
                                    // Without pooling, the domain is discarded after a single
                                    // request.
                                    if (accessor != null) accessor.Dispose();
                                    AppDomain.Unload(appDomain);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions the packager does not report are rethrown, ending this thread's
                    // loop.
                    if ( !ExceptionPackagerHelper.ReportException( ex ) )
                        throw;
                }
            }
        }

        /// <summary>
        /// Scans adjacent pairs, comparing flag names case-insensitively. Stopping at Length - 1
        /// ignores a trailing flag with no value, and later pairs overwrite earlier ones. For
        /// example, {"/buildId", "B", "/appDomainKey", "K"} sets SolutionBuildId to B and
        /// AppDomainKey to K and leaves HostConfigurationFile null.
        /// </summary>
        private static PostSharpArgs ParseArguments( string[] arguments )
        {
            PostSharpArgs r = new PostSharpArgs();
            
            for ( int i = 0; i < arguments.Length - 1; i++ )
            {
                if ( string.Equals( arguments[i], "/config", StringComparison.OrdinalIgnoreCase ) )
                    r.HostConfigurationFile = arguments[i + 1];
                if ( string.Equals( arguments[i], "/buildId", StringComparison.OrdinalIgnoreCase ) )
                    r.SolutionBuildId = arguments[i + 1];
                if ( string.Equals( arguments[i], "/appDomainKey", StringComparison.OrdinalIgnoreCase ) )
                    r.AppDomainKey = arguments[i + 1];
            }

            return r;
        }

        /// <summary>
        /// Each field stays null when its flag is absent.
        /// </summary>
        private struct PostSharpArgs
        {
            public string HostConfigurationFile;
            public string SolutionBuildId;
            public string AppDomainKey;
        }
    }
}
