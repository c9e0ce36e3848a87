/*
 * Runs an external tool as a hidden child process and returns its exit code. It reports a missing
 * executable as a fatal message, logs the command line at debug level, and can copy the tool's
 * stdout and stderr lines into a caller-supplied writer. The run is timed under an optional
 * benchmark keyed by the tool's name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PostSharp.Sdk.Extensibility
{
    [Obfuscation(Exclude = true)]
    internal static class ToolInvocationHelper
    {
        [Obfuscation(Exclude = true)]
        public static int InvokeTool(
            string fileName,
            string commandLine,
            string workingDirectory,
            TextWriter outputWriter = null,
            bool checkFileNameExists = true)
        {
            // Passing false for checkFileNameExists skips this test, so a bare name can be
            // resolved by process start instead.
            if (checkFileNameExists && !File.Exists(fileName))
            {
                // Should this write return, the throw below still stops the method before a
                // process is built.
                CoreMessageSource.Instance.Write(
                    PostSharp.Extensibility.MessageLocation.Unknown,
                    PostSharp.Extensibility.SeverityType.Fatal,
                    "PS0150",
                    new object[] { fileName });

                // ReSharper disable once HeuristicUnreachableCode
                throw new UnreachableException();
            }

            // For example, "C:\tools\ilasm.exe" becomes "ILASM", the benchmark label.
            var toolName = Path.GetFileNameWithoutExtension(fileName).ToUpperInvariant();

            // prepare process start info
            var process = new Process
                          {
                              StartInfo =
                              {
                                  FileName = fileName,
                                  Arguments = commandLine,
                                  WorkingDirectory = workingDirectory,
                                  ErrorDialog = false,
                                  UseShellExecute = false,
                                  CreateNoWindow = true,
                                  RedirectStandardError = true,
                                  RedirectStandardOutput = true,
                              }
                          };

            // Without a writer, both streams are still redirected and read below, but the lines
            // are discarded.
            if (outputWriter != null)
            {
                // One handler serves both streams; the lock keeps lines from the two event sources
                // from interleaving within the writer.
                DataReceivedEventHandler eventHandler = (sender, e) =>
                                                        {
                                                            try
                                                            {
                                                                lock (outputWriter)
                                                                    outputWriter.WriteLine(e.Data);
                                                            }
                                                            catch
                                                            {
                                                                // Silently ignoring. Most exception would be related to Console being already disposed by the MSBuild invocation.
                                                            }
                                                        };

                process.ErrorDataReceived += eventHandler;
                process.OutputDataReceived += eventHandler;
            }

            CoreMessageSource.Instance.Write(
                PostSharp.Extensibility.MessageLocation.Unknown,
                PostSharp.Extensibility.SeverityType.Debug,
                "PS0035",
                new object[] { process.StartInfo.FileName, process.StartInfo.Arguments, process.StartInfo.WorkingDirectory });

            using (process)
            {                
                // When no benchmark is set, t is null and the using block does nothing; the timing
                // covers start through exit.
                using (var t = CoreBenchmark.InvokeTool?.Measure(toolName))
                {
                    process.Start();

                    // Asynchronous reading can only begin after Start, and draining both pipes
                    // keeps the tool from blocking on a full buffer.
                    process.BeginErrorReadLine();
                    process.BeginOutputReadLine();

                    process.WaitForExit();
                }
                // ExitCode is read before the using block disposes the process.
                return process.ExitCode;
            }
        }
    }
}
