/*
 * Shuts down the PostSharp 2.1 pipe servers and the postsharp.hq process running in the current
 * session. For each platform and each of three configurations, a server that is listening is sent
 * a shutdown packet over the pipe. Any postsharp.srv process for that platform is then waited for
 * and killed after Timeout milliseconds. The pipe lookup uses the same version string as
 * PostSharp21, while the process sweep matches only by name and session.
 */
using System;
using System.Diagnostics;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Pipe;
using System.Threading;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// MSBuild task that shuts down all PostSharp pipe servers and headquarter process.
    /// </summary>
    public class PostSharp21Shutdown : Task
    {
        /// <summary>
        /// Initializes a new <see cref="PostSharp21Shutdown"/>.
        /// </summary>
        public PostSharp21Shutdown()
        {
            // By default a process gets 5000 ms to exit before it is killed.
            this.Timeout = 5000;
        }

        /// <summary>
        /// Gets or sets the time in milliseconds to wait before forcing the quit of PostSharp.HQ.exe.
        /// </summary>
        public int Timeout { get; set; }
  

        public override bool Execute()
        {
            int sessionID = Process.GetCurrentProcess().SessionId;
            string[] architectures = new[] { "2.0-x64", "2.0-x86", "4.0-x64", "4.0-x86" };
            // All three configurations are probed, whereas PostSharp21 connects only with Release.
            string[] configurations = new[] { "Release", "Debug", "Diag" };
            string toolVersion = PostSharp21.GetToolVersion();
            foreach ( string architecture in architectures )
            {
                foreach ( string configuration in configurations )
                {
                    EventWaitHandle availableHandle = PipeEndpoint.GetPipeAvailableWaitHandle( architecture, configuration, toolVersion );
                    // Only endpoints whose availability handle is already signalled are contacted;
                    // WaitOne(0) does not block.
                    if ( availableHandle.WaitOne( 0 ) )
                    {
                        // The server is listening. We ask it for shutdown.
                        this.Log.LogMessage( MessageImportance.Normal, "Trying to close the pipe {0}-{1}.", architecture, configuration );

                        for ( int connectionAttempt = 0 ; ; connectionAttempt++ )
                        {
                           
                            // Both timeouts are 1000 ms here, so an unresponsive server cannot
                            // hold the shutdown for long.
                            PipeEndpoint pipe = PipeEndpoint.OpenClient( architecture, configuration, toolVersion, 1000, 1000 );
                            try
                            {
                                pipe.ReadPacket();
                                pipe.WritePacket( new PipeShutdownPacket() );
                                break;
                            }
                            catch ( PipeException pipeException )
                            {
                                // Same retry rule as the build task: up to ten retries on error
                                // code 233. Any other PipeException propagates out of Execute.
                                if ( connectionAttempt < 10 && pipeException.ErrorCode == 233 )
                                {
                                    // Wait a bit before retrying.
                                    Thread.Sleep( 20 );
                                    continue;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            finally
                            {
                                pipe.Dispose();
                            }

                        }
                    }
                }


                // This sweep also runs when no pipe answered, so any matching server in this
                // session is waited for or killed.
                string processName = "postsharp.srv." + architecture;
                foreach ( Process process in Process.GetProcessesByName( processName ) )
                {
                    if ( process.SessionId == sessionID )
                    {
                        this.WaitOrKill( process );
                    }
                }
            }

            
            foreach (Process process in Process.GetProcessesByName("postsharp.hq"))
            {
                if (process.SessionId == sessionID)
                {
                    // CloseMainWindow asks for a graceful close before WaitOrKill forces one.
                    process.CloseMainWindow();
                    this.WaitOrKill( process );
                }
            }

            
            // Always returns true; a process that cannot be killed only produces a warning.
            return true;
        }

        /// <summary>
        /// Waits up to Timeout ms for the process to exit. If it is still running, kills it and
        /// turns any exception from Kill into a warning.
        /// </summary>
        private void WaitOrKill(Process process)
        {
           this.Log.LogMessage("Waiting for process {0} ({1}) to close.", process.Id, process.ProcessName);
            
            if (process.WaitForExit(this.Timeout))
            {
                this.Log.LogMessage("Process {0} ({1}) gracefully closed.", process.Id, process.ProcessName);
                return;
            }

            this.Log.LogMessage("Killing process {0} ({1}).", process.Id, process.ProcessName);

            try
            {
                process.Kill();
            }
            catch (Exception e)
            {
                this.Log.LogWarning("Cannot kill process {0} ({1}): {2}", process.Id, process.ProcessName, e.Message);
            }
        }
    }
}
