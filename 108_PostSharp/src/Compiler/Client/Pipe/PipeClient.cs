/*
 * Runs a compilation through a long-lived pipe server process instead of in the current process.
 * ExecuteCore derives a pipe name from the platform, the user and this assembly's version. It
 * starts the server if no other client is already doing so, waits until the server is available,
 * connects, sends the arguments and working directory, and relays message packets to the logger
 * until an End packet gives the exit code. Each attempt's failures are classified as permanent or
 * temporary, and Execute retries only the temporary ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Collections.Generic;

namespace PostSharp.Compiler.Client.Pipe
{
    internal sealed class PipeClient
    {
        /// <summary>
        /// Tells Execute what to do after one attempt: Success and PermanentError end the loop with
        /// the exit code, and TemporaryError starts another attempt.
        /// </summary>
        private enum PipeClientStatus
        {
            Success = 0,
            PermanentError = 1,
            TemporaryError = 2,
        }

        private readonly string toolPath;
        private readonly string targetPlatform;
        private readonly int pipeTimeout;
        private readonly ILogger logger;
        /// <summary>
        /// Set from the Process.Exited handler when a server started by this client exits. It is
        /// waited on only by the client that launched the server. Because it auto-resets, WaitAny
        /// consumes the signal.
        /// </summary>
        private readonly AutoResetEvent pipeServerExitedEvent = new AutoResetEvent(false);


        public PipeClient(ILogger logger, string toolPath, string targetPlatform, int pipeTimeout)
        {
            this.logger = logger;
            this.targetPlatform = targetPlatform;
            this.pipeTimeout = pipeTimeout;
            this.toolPath = toolPath;
        }

        /// <summary>
        /// Makes at most three attempts. After a first and a second TemporaryError a warning is
        /// logged and the loop runs again; after a third it logs an error and returns -1.
        /// Cancellation is checked before each attempt.
        /// </summary>
        public int Execute(string[] arguments, CancellationToken cancellationToken)
        {
            int retries = 0;
            
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int exitCode;
                var status = this.ExecuteCore(arguments, out exitCode, cancellationToken);

                // On PermanentError the returned code is either the server's nonzero return code
                // or the default -1 set in ExecuteCore.
                if (status != PipeClientStatus.TemporaryError)
                    return exitCode;

                if (retries < 2)
                {
                    this.logger.LogWarning("Retrying to execute the pipe server.");
                }
                else
                {
                    this.logger.LogError("Error connecting to the pipe server. See previous warnings for details.");
                    return -1;
                }

                retries++;
            }
        }

        private PipeClientStatus ExecuteCore(string[] arguments, out int exitCode, CancellationToken cancellationToken)
        {
            // Stays -1 unless an End packet is received.
            exitCode = -1;

            var currentLibraryVersion = GetCurrentLibraryVersion();
            var currentLibraryVersionInfo = FileVersionInfo.GetVersionInfo(typeof(PipeClient).Assembly.Location);

            // The pipe name carries only three version parts, for example 4.2.17 for file version
            // 4.2.17.3. The engine check further down compares all four parts.
            var pipeName = PipeEndpointName.Create(this.targetPlatform, "Release",
                                                   string.Format("{0}.{1}.{2}", currentLibraryVersionInfo.FileMajorPart,
                                                                 currentLibraryVersionInfo.FileMinorPart,
                                                                 currentLibraryVersionInfo.FileBuildPart));

            this.logger.LogVerbose("Connecting to PostSharp pipe server '{0}'", pipeName.UniqueName);

            // Named manual-reset event sharing the pipe's unique name. Once it is set, every
            // client that waits on it sees the signal. WaitOne(0) only tests its state and does
            // not block.
            var eventHandle = PipeEndpoint.GetPipeAvailableWaitHandle(pipeName);
            Process serverProcess = null;

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                if (eventHandle.WaitOne(0))
                {
                    this.logger.LogVerbose("The pipe server is already started: event '{0}' is set.", pipeName.UniqueName);
                }
                else
                {
                    this.logger.LogVerbose("The pipe server is not started: event '{0}' is not set.",
                                           pipeName.UniqueName);
                    // The mutex name is the unique name with "-starting" appended. isNewMutex is
                    // true only if the mutex did not exist yet, and only then does this client
                    // launch the server. The handle stays open for the whole wait, so concurrent
                    // clients find the mutex already exists and wait instead of starting a second
                    // server.
                    var lockName = pipeName.UniqueName + "-starting";
                    bool isNewMutex;
                    using (var mutex = new Mutex(true, lockName, out isNewMutex))
                    {
                        // The order of the handles fixes the WaitAny result: 0 means the event was
                        // set, 1 means cancellation, and 2, which exists only if this client
                        // started the server, means the process exited.
                        var waitHandles = new List<WaitHandle>(2) {eventHandle, cancellationToken.WaitHandle};
                        cancellationToken.ThrowIfCancellationRequested();

                        // no server process is running. 
                        if (isNewMutex)
                        {
                            // The engine library is expected in the same directory as the server
                            // executable.
                            var engineFilePath = Path.Combine(Path.GetDirectoryName(this.toolPath), "PostSharp.Compiler.Engine.dll");

                            if (!File.Exists(this.toolPath) || !File.Exists(engineFilePath))
                            {
                                this.logger.LogError("File not found: {0}; {1}.", this.toolPath, engineFilePath);
                                return PipeClientStatus.PermanentError;
                            }

                            var engineFileVersion = GetFileVersion(engineFilePath);
                            // A version mismatch is permanent, so Execute does not retry it.
                            if (engineFileVersion != currentLibraryVersion)
                            {
                                this.logger.LogError("Version of file \"{0}\" is {1}, but version {2} was expected.",
                                                     engineFilePath, engineFileVersion, currentLibraryVersion);
                                return PipeClientStatus.PermanentError;
                            }

                            this.logger.LogVerbose("Starting the pipe server: {0}.", this.toolPath);
                            // /tp passes the unique name, which is also the event and mutex base
                            // name, to the server.
                            var startInfo = new ProcessStartInfo
                            {
                                FileName = this.toolPath,
                                Arguments = string.Format("/tp \"{0}\"", pipeName.UniqueName),
                                UseShellExecute = true,
                            };

                            this.logger.LogMessage(
                                "Starting the pipe server: \"{0} {1}\". The current process ID is {2}.",
                                startInfo.FileName, startInfo.Arguments, Process.GetCurrentProcess().Id);

                            try
                            {
                                serverProcess = Process.Start(startInfo);
                                // Exited is raised only when EnableRaisingEvents is true.
                                serverProcess.EnableRaisingEvents = true;
                                serverProcess.Exited += this.OnPipeProcessExited;
                            }
                            catch (Exception ex)
                            {
                                this.logger.LogException(ex);
                                return PipeClientStatus.PermanentError;
                            }

                            waitHandles.Add(this.pipeServerExitedEvent);
                        }
                        else
                        {
                            this.logger.LogVerbose(
                                "The pipe server will be started by another client: mutex '{0}' was acquired by another thread or process.",
                                lockName);
                        }

                        this.logger.LogVerbose("Waiting for the pipe server.");
                        // Waits at most 60 seconds. On timeout WaitAny returns
                        // WaitHandle.WaitTimeout, which falls through to the default branch.
                        var waitHandleIndex = WaitHandle.WaitAny(waitHandles.ToArray(), 60000);

                        switch (waitHandleIndex)
                        {
                            case 0:
                                // pipe becomes available
                                break;

                            case 1: // cancel
                                this.logger.LogError("The task was canceled by the user.");
                                return PipeClientStatus.PermanentError;

                            case 2: // process exit
                                // Gives the process up to one second so that ExitCode can be read.
                                if (serverProcess.WaitForExit(1000))
                                {
                                    this.logger.LogWarning("The pipe server exited with code {0}.",
                                                           serverProcess.ExitCode);
                                }
                                else
                                {
                                    this.logger.LogWarning(
                                        "The pipe disconnected but the pipe server process did not exit.");
                                }
                                // A server exit is temporary, so the next attempt in Execute can
                                // start a fresh server.
                                return PipeClientStatus.TemporaryError;

                            default:
                                this.logger.LogWarning(
                                    "The pipe server '{0}' failed to start in due time.", pipeName.UniqueName);
                                return PipeClientStatus.TemporaryError;
                        }
                    }
                }


                this.logger.LogVerbose("Connecting to the pipe server.");
                // Retries are allowed while the index is below 10, so at most 11 connections are
                // opened: indexes 0 to 9 sleep and retry, and index 10 rethrows.
                const int callAttempts = 10;
                PipeEndpoint client;
                for (int callAttemptIndex = 0; ; callAttemptIndex++)
                {
                    client = PipeEndpoint.OpenClient(pipeName, this.pipeTimeout, -1, cancellationToken);
                    try
                    {
                        // The first packet from the server is read and discarded without checking
                        // its kind before the start request is sent.
                        client.ReadPacket();

                        this.logger.LogVerbose("Connected to the pipe after {2} ms. Requesting with {0} arguments: {1}",
                                               arguments.Length, string.Join("; ", arguments), stopwatch.ElapsedMilliseconds);

                        client.WritePacket(new PipeStartPacket(
                                               Environment.CurrentDirectory, arguments));

                        // The reply to the start packet is also read without being inspected, and
                        // a successful round trip leaves the connect loop.
                        client.ReadPacket();
                        break;
                    }
                    catch (PipeException ex)
                    {
                        // The failed endpoint is disposed before it is either retried or rethrown.
                        // A rethrown PipeException reaches the outer handler and becomes a
                        // TemporaryError.
                        client.Dispose();
                        cancellationToken.ThrowIfCancellationRequested();

                        // ERROR_PIPE_NOT_CONNECTED: retry.
                        if (callAttemptIndex < callAttempts && ex.ErrorCode == 233)
                        {
                            // Waits 20 ms between connection attempts.
                            Thread.Sleep(20);
                        }
                        else
                        {
                            throw;
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                }

                using (var pipeEndpoint = client)
                {
                    bool hasEndPacket = false;
                    PipePacket packet;
                    // Reading continues until ReadPacket returns null, which happens at end of
                    // stream, on timeout or on a broken pipe. An End packet does not stop the
                    // loop, so later messages are still logged and the last End packet sets the
                    // exit code.
                    while ((packet = pipeEndpoint.ReadPacket()) != null)
                    {
                        switch (packet.Kind)
                        {
                            case PipePacketKind.Message:
                                var messagePacket = (PipeMessagePacket) packet;
                                this.logger.LogMessage(messagePacket.Message);
                                break;

                            case PipePacketKind.End:
                                var endPacket = (PipeEndPacket) packet;
                                exitCode = endPacket.ReturnCode;
                                hasEndPacket = true;
                                break;
                        }
                    }

                    // A stream that ends without an End packet is treated as a server failure and
                    // retried.
                    if (!hasEndPacket)
                    {
                        logger.LogWarning("Connection unexpectedly closed by the server.");
                        return PipeClientStatus.TemporaryError;
                    }

                    // A nonzero return code is permanent, so Execute returns it as is instead of
                    // retrying.
                    return exitCode == 0 ? PipeClientStatus.Success : PipeClientStatus.PermanentError;
                }
            }
            catch (PipeException ex)
            {
                this.logger.LogWarning("Pipe error on the client: {0}.", ex);
                return PipeClientStatus.TemporaryError;
            }
            finally
            {
                // Unhooks the handler and disposes only the Process object. The server process
                // itself keeps running for later clients.
                if (serverProcess != null)
                {
                    serverProcess.EnableRaisingEvents = false;
                    serverProcess.Exited -= this.OnPipeProcessExited;
                    serverProcess.Dispose();
                }

                eventHandle.Close();
            }
        }

        /// <summary>
        /// Wakes the WaitAny in ExecuteCore at index 2.
        /// </summary>
        private void OnPipeProcessExited(object sender, EventArgs e)
        {
            this.pipeServerExitedEvent.Set();
        }

        public static string GetCurrentLibraryVersion()
        {
            return GetFileVersion(typeof (PipeClient).Assembly.Location);
        }

        public static string GetFileVersion(string path)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(path);
            string version = string.Format("{0}.{1}.{2}.{3}",
                                           versionInfo.FileMajorPart, versionInfo.FileMinorPart,
                                           versionInfo.FileBuildPart, versionInfo.FilePrivatePart);

            return version;
        }
    }
}
