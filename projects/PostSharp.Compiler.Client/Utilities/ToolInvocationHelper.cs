using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Runs a tool (the compiler host, the .NET CLI, the unzipper) and passes its output to an <see cref="ILogger"/>:
    /// standard output line by line through <see cref="ILogger.LogMessageFromText"/> (so that lines in the canonical
    /// error format become errors and warnings), standard error likewise when a line is in that format, else as an error.
    /// </summary>
    internal static class ToolInvocationHelper
    {
        private static readonly Regex canonicalMessage = new Regex( @"^(.*: )?(error|warning)( [^: ]+)?\s*:" );

        /// <summary>
        /// Runs the tool and returns <c>true</c> if it started and exited with code 0.
        /// </summary>
        public static bool InvokeTool( ILogger logger, string fileName, string arguments, string workingDirectory,
                                       CancellationToken cancellationToken = default, params (string Key, string Value)[] environment )
        {
            if ( !InvokeTool( logger, fileName, arguments, workingDirectory, cancellationToken, out var exitCode, environment ) )
            {
                return false;
            }

            if ( exitCode != 0 )
            {
                logger.LogError( "The process \"{0}\" exited with code {1}.", fileName, exitCode );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the tool and returns <c>false</c> only if it could not be started.
        /// </summary>
        public static bool InvokeTool( ILogger logger, string fileName, string arguments, string workingDirectory,
                                       out int exitCode )
        {
            return InvokeTool( logger, fileName, arguments, workingDirectory, CancellationToken.None, out exitCode );
        }

        /// <summary>
        /// Runs the tool and returns <c>false</c> only if it could not be started.
        /// </summary>
        public static bool InvokeTool( ILogger logger, string fileName, string arguments, string workingDirectory,
                                       CancellationToken cancellationToken, out int exitCode,
                                       params (string Key, string Value)[] environment )
        {
            return Run( logger, fileName, arguments, workingDirectory, cancellationToken, null, environment, out exitCode );
        }

        /// <summary>
        /// Runs the tool, returns its standard output and error in <paramref name="output"/> instead of logging them,
        /// and returns <c>false</c> only if it could not be started.
        /// </summary>
        public static bool InvokeTool( ILogger logger, string fileName, string arguments, string workingDirectory,
                                       out int exitCode, out string output, params (string Key, string Value)[] environment )
        {
            var builder = new StringBuilder();
            var started = Run( logger, fileName, arguments, workingDirectory, CancellationToken.None, builder, environment, out exitCode );
            output = builder.ToString();
            return started;
        }

        /// <summary>
        /// Gets the longest command line that the operating system accepts.
        /// </summary>
        public static int GetMaxCommandLineLength()
        {
            return RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) ? 32000 : 128 * 1024;
        }

        private static bool Run( ILogger logger, string fileName, string arguments, string workingDirectory,
                                 CancellationToken cancellationToken, StringBuilder capturedOutput,
                                 (string Key, string Value)[] environment, out int exitCode )
        {
            exitCode = -1;

            // A .NET Framework program (the hosts, the unzipper) is started directly on Windows, and under Mono elsewhere.
            if ( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) && fileName.EndsWith( ".exe", StringComparison.OrdinalIgnoreCase ) )
            {
                arguments = "\"" + fileName + "\" " + arguments;
                fileName = "mono";
            }

            var startInfo = new ProcessStartInfo( fileName, arguments ?? "" )
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            if ( !string.IsNullOrEmpty( workingDirectory ) )
            {
                startInfo.WorkingDirectory = workingDirectory;
            }

            if ( environment != null )
            {
                foreach ( var variable in environment )
                {
                    if ( variable.Value == null )
                    {
                        startInfo.EnvironmentVariables.Remove( variable.Key );
                    }
                    else
                    {
                        startInfo.EnvironmentVariables[variable.Key] = variable.Value;
                    }
                }
            }

            logger.LogVerbose( "Executing \"{0}\" {1}", fileName, arguments );

            using ( var process = new Process { StartInfo = startInfo } )
            {
                var sync = new object();

                process.OutputDataReceived += ( sender, e ) =>
                {
                    if ( e.Data == null )
                    {
                        return;
                    }

                    lock ( sync )
                    {
                        if ( capturedOutput != null )
                        {
                            capturedOutput.AppendLine( e.Data );
                        }
                        else
                        {
                            logger.LogMessageFromText( e.Data );
                        }
                    }
                };

                process.ErrorDataReceived += ( sender, e ) =>
                {
                    if ( string.IsNullOrWhiteSpace( e.Data ) )
                    {
                        return;
                    }

                    lock ( sync )
                    {
                        if ( capturedOutput != null )
                        {
                            capturedOutput.AppendLine( e.Data );
                        }
                        else if ( canonicalMessage.IsMatch( e.Data ) )
                        {
                            // A message of the tool ("[origin: ]error|warning CODE: text") keeps its kind and code.
                            logger.LogMessageFromText( e.Data );
                        }
                        else
                        {
                            logger.LogError( "{0}", e.Data );
                        }
                    }
                };

                try
                {
                    process.Start();
                }
                catch ( Exception e )
                {
                    logger.LogError( "Cannot start the process \"{0}\": {1}", fileName, e.Message );
                    return false;
                }

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                using ( cancellationToken.Register( () => Kill( process ) ) )
                {
                    process.WaitForExit();
                }

                cancellationToken.ThrowIfCancellationRequested();

                exitCode = process.ExitCode;
                return true;
            }
        }

        private static void Kill( Process process )
        {
            try
            {
                if ( !process.HasExited )
                {
                    process.Kill();
                }
            }
            catch ( InvalidOperationException )
            {
                // The process has exited meanwhile.
            }
        }
    }
}
