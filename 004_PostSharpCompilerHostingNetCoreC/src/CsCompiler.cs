/*
 * Runs "dotnet" with arguments built from the response file and project directory. It echoes the
 * child's output and error lines to this console's matching streams and returns the child's exit
 * code. The running process is kept in a field guarded by a lock, so Cancel, called through the
 * cancellation token from another thread, can kill it while RunProcess waits. The field is cleared
 * under the same lock after the process exits.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    class CsCompiler
    {
        readonly string projectDirectory;
        readonly string rsp;
        /// <summary>
        /// Non-null only while RunProcess has a started process; Cancel reads it under processLock.
        /// </summary>
        Process process;
        readonly object processLock = new object();

        public CsCompiler(string projectDirectory, string rsp)
        {
            this.projectDirectory = projectDirectory;
            this.rsp = rsp;
        }

        public int Run(CancellationToken cancellationToken)
        {
            // The three code strings are passed through to CscCommand.GetArguments together with
            // the response file path.
            return RunProcess("dotnet", CscCommand.GetArguments(rsp, projectDirectory, "CS1701", "CS1702", "CS1705"), projectDirectory,
                              cancellationToken);
        }

        int RunProcess(string fileName, string arguments, string workingDirectory, CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
                            {
                                CreateNoWindow =  true,
                                UseShellExecute = false,
                                RedirectStandardError = true,
                                RedirectStandardInput = true,
                                RedirectStandardOutput = true,
                                WorkingDirectory = workingDirectory
                            };

            process = new Process()
            {
                StartInfo = startInfo
            };

            process.OutputDataReceived += ProcessOnOutputDataReceived;
            process.ErrorDataReceived += Process_ErrorDataReceived;

            // A failed start is reported as exit code 1 after disposing the process object.
            if (!process.Start())
            {
                Console.Error.WriteLine("Failed to start C# compiler.");
                process.Dispose();
                return 1;
            }

            // Registered only after the process has started, so a cancellation always finds a
            // process to kill or sees it null.
            cancellationToken.Register(Cancel);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The asynchronous line readers keep forwarding output while this thread blocks until
            // the compiler ends.
            process.WaitForExit();
            var exitCode = process.ExitCode;

            // Disposing and clearing under the lock keeps Cancel from calling Kill on a disposed
            // process.
            lock (processLock)
            {
                process.Dispose();
                process = null;
            }

            return exitCode;
        }

        void ProcessOnOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data value marks the end of the redirected stream.
            if (e == null || e.Data == null)
                return; // eof

            Console.WriteLine(e.Data);
        }

        void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e == null || e.Data == null)
                return;

            Console.Error.WriteLine(e.Data);
        }

        public void Cancel()
        {
            lock (processLock)
            {
                // HasExited is checked so a process that has already finished is not killed.
                if (process != null && !process.HasExited)
                    process.Kill();
            }
        }
    }
}
