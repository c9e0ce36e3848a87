/*
 * Stops PostSharp pipe servers and related processes in the current session. For each platform and
 * build combination whose availability event is signalled, it connects with 1000 ms time-outs and
 * sends a shutdown packet. It then waits up to Timeout milliseconds for each remaining
 * postsharp.srv.<platform> process and kills any that are still running. Processes named
 * postsharp.hq are first asked to close their main window and then handled the same way. The task
 * always reports success.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Pipe;

namespace PostSharp.MSBuild
{
    public class PostSharp21Shutdown : Task
    {
        public PostSharp21Shutdown()
        {
            // Default wait of 5000 ms per process before it is killed.
            this.Timeout = 5000;
        }

        public int Timeout { get; set; }

        public override bool Execute()
        {
            int mySessionId = Process.GetCurrentProcess().SessionId;

            // Same platforms the client task accepts. The builds include Release, the name the
            // client uses, so every pipe a client can open is covered.
            string[] targetPlatforms = { "2.0-x64", "2.0-x86", "4.0-x64", "4.0-x86" };
            string[] builds = { "Release", "Debug", "Diag" };

            foreach (string targetPlatform in targetPlatforms)
            {
                foreach (string build in builds)
                {
                    EventWaitHandle pipeAvailableEvent =
                        PipeEndpoint.GetPipeAvailableWaitHandle(targetPlatform, build);

                    // Find out whether the server is currently started.
                    if (pipeAvailableEvent.WaitOne(0))
                    {
                        this.Log.LogMessage(MessageImportance.Normal, "Trying to close the pipe {0}-{1}.",
                            targetPlatform, build);
                        // The server is started, let's try to open a pipe.
                        int counter = 0;
                        PipeEndpoint pipeEndpoint;
                        while (true)
                        {
                            // Both time-out arguments are 1000 ms here, unlike the client task's
                            // default of -1.
                            pipeEndpoint = PipeEndpoint.OpenClient(targetPlatform, build, 1000, 1000);

                            try
                            {
                                // As in the client, the first packet from the server is read
                                // before anything is sent.
                                pipeEndpoint.ReadPacket();
                                pipeEndpoint.WritePacket(
                                    new PipeShutdownPacket());
                                break;
                            }
                            catch (PipeException exception)
                            {
                                if (counter < 10 && exception.ErrorCode == 233) // ERROR_NO_PROCESS_ON_OTHER_END
                                {
                                    Thread.Sleep(20);
                                    counter++;
                                    continue;
                                }

                                throw;
                            }
                            finally
                            {
                                // Runs on every attempt, including retries and the successful
                                // break, so each connection is disposed before the next one opens.
                                pipeEndpoint.Dispose();
                            }

                        }


                    }
                }

                // Work out the exe name.
                string processName = "postsharp.srv." + targetPlatform;

                // Find out if there are processes that were not closed correctly.
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    // Only processes in this session are touched; other sessions' servers keep
                    // running.
                    if (process.SessionId == mySessionId)
                    {
                        this.WaitOrKill(process);
                    }
                }
            }

            foreach (Process process in Process.GetProcessesByName("postsharp.hq"))
            {
                if (process.SessionId == mySessionId)
                {
                    // Asks for a graceful close first; WaitOrKill then allows Timeout ms before
                    // killing.
                    process.CloseMainWindow();
                    this.WaitOrKill(process);
                }
            }

            return true;
        }

        /// <summary>
        /// Waits up to Timeout ms for the process to exit; on time-out it kills the process. A
        /// failing Kill, for instance when the process exited in the meantime, is only logged as a
        /// warning.
        /// </summary>
        private void WaitOrKill(Process process)
        {
            this.Log.LogMessage("Waiting for process {0} ({1}) to close.", process.Id, process.ProcessName);

            if (process.WaitForExit(this.Timeout))
            {
                this.Log.LogMessage("Process {0} ({1}) gracefully closed.", process.Id, process.ProcessName);
            }
            else
            {
                this.Log.LogMessage("Killing process {0} ({1}).", process.Id, process.ProcessName);
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    this.Log.LogWarning("Cannot kill process {0} ({1}): {2}", process.Id, process.ProcessName,
                        e.Message);
                }
            }
        }
    }
}
