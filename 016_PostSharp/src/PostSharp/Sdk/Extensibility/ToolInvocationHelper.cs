/*
 * Runs an external executable as a windowless child process, sends each line of its standard error
 * and standard output to one caller-supplied writer, and returns its exit code. A missing
 * executable is reported as a fatal message before any process is created, and the call blocks
 * until the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Contains helper methods to invoke an external tool (such an Assembler).
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal static class ToolInvocationHelper
    {
        /// <summary>
        /// Invokes an external tool.
        /// </summary>
        /// <param name="tool">Path of the tool executable.</param>
        /// <param name="arguments">Tool arguments.</param>
        /// <param name="workingDirectory">Tool working directory.</param>
        /// <param name="outputTextWriter">textWriter where the tool will write its standard output.</param>
        /// <returns>The return code of the tool.</returns>
        [Obfuscation( Exclude = true )]
        public static int InvokeTool( string tool, string arguments, string workingDirectory,
            TextWriter outputTextWriter )
        {
            // Control never passes this block for a missing tool, so no process is created for it.
            if ( !File.Exists( tool ) )
            {
                CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Fatal, "PS0150", tool );
                throw new UnreachableException();
            }

            string toolNameUpper = Path.GetFileNameWithoutExtension( tool ).ToUpperInvariant();

            Process process = new Process();
            process.StartInfo.FileName = tool;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.WorkingDirectory = workingDirectory;
            process.StartInfo.ErrorDialog = false;
            // Shell execution must be off for the standard streams to be redirected.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            DataReceivedEventHandler dataReceivedHandler = delegate( object sender, DataReceivedEventArgs e )
                {
                    // A failure inside the writer is swallowed so that it cannot stop the
                    // process's output from being read.
                    try
                    {
                        // Error and output events can arrive on different threads at the same
                        // time, so writes to the shared writer are serialized.
                        lock ( outputTextWriter )
                        {
                            // At the end of each stream the event fires with null data, which
                            // writes an empty line.
                            outputTextWriter.WriteLine( e.Data );
                        }
                    }
                    catch
                    { }

                };
            process.ErrorDataReceived += dataReceivedHandler;
            process.OutputDataReceived += dataReceivedHandler;


            CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Verbose, "PS0035",
                process.StartInfo.FileName, process.StartInfo.Arguments );

            using ( process )
            using ( new HighPrecisionTimer() )
            {
                process.Start();

                // Asynchronous reading must start after Start and keeps full pipe buffers from
                // stalling the child.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();

                // This parameterless wait also waits for the redirected streams to be drained, so
                // every line is written before the exit code is read.
                process.WaitForExit();

                return process.ExitCode;
            }
        }
    }
}
