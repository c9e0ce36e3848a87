/*
 * Command-line entry point that runs one of four actions. Install and uninstall look up the
 * installation directory in the registry, build a fresh State, edit the MSBuild targets files, and
 * optionally save the State to a file. Commit and rollback load that file, finish or undo the
 * earlier edits, and delete it. Output goes to a temp log file when the first argument is /q,
 * otherwise to a newly allocated console, and Environment.ExitCode reports the outcome.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PostSharp.Setup
{
    static class Program
    {
        const int ATTACH_PARENT_PROCESS = -1;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
        private static extern bool AllocConsole();


        /// <summary>
        /// Set only by GetInstallationPath; MSBuildInstaller's constructor reads it, so that call
        /// must succeed before State.CreateNew in install or uninstall.
        /// </summary>
        public static string InstallationBasePath { get; private set; }

        private static void Usage()
        {
            Trace.TraceError( "Invalid command line." );
            Trace.TraceInformation( "Usage:" );
            Trace.TraceInformation( "PostSharp.Installer.exe install [<stateFile>]" );
            Trace.TraceInformation( "PostSharp.Installer.exe uninstall [<stateFile>]" );
            Trace.TraceInformation( "PostSharp.Installer.exe commit <stateFile>" );
            Trace.TraceInformation( "PostSharp.Installer.exe rollback <stateFile>" );
        }

        private static bool GetInstallationPath()
        {
            // Reads the Location string under this HKLM key; a missing key, a non-string or absent
            // value, or a missing directory all give exit code 2, and the assignment inside the
            // condition stores the value as it is tested.
            RegistryKey postSharpKey = Registry.LocalMachine.OpenSubKey( "SOFTWARE\\BrineMex\\PostSharp 2.0" );
            if ( postSharpKey == null
                 || (InstallationBasePath = postSharpKey.GetValue( "Location" ) as string) == null
                 || !Directory.Exists( InstallationBasePath ) )
            {
                Trace.TraceError( "Cannot find the PostSharp installation directory." );
                Environment.ExitCode = 2;
                return false;
            }

            if ( !Directory.Exists( InstallationBasePath ) )
            {
                Trace.TraceError( "Installation directory does not exist: {0}.", InstallationBasePath );
                Environment.ExitCode = 3;
                return false;
            }

            return true;
        }

        static void Main( string [] args )
        {
            bool consoleAllocated = false;

            int argOffset;
            // With /q, messages go to a log file in the temp folder and the action is read from
            // args[1] instead of args[0].
            if ( args.Length > 0 && args[0] == "/q" )
            {
                // This hack is to use trace messages with custom actions
                string logFile = Path.Combine( Path.GetTempPath(), "PostSharp 2.0 Setup Custom Actions.log" );
                Trace.Listeners.Add( new TextWriterTraceListener( logFile ) );
                argOffset = 1;
            }
            else
            {
                // A console window is created only without /q; consoleAllocated later decides
                // whether to wait for a key.
                consoleAllocated = AllocConsole();
                Trace.Listeners.Add( new ConsoleTraceListener { TraceOutputOptions = TraceOptions.None } );
                argOffset = 0;
            }

            try
            {
                Trace.TraceInformation( "= = = = = = = = = = = = = = = = = = = = = = = = = = = " );
                Trace.TraceInformation( $"Started at {DateTime.Now} with arguments: {{{Environment.CommandLine}}}." );




                for ( int i = 0; i < args.Length; i++ )
                {
                    Trace.TraceInformation( "{0}: {1}", i, args[i] );
                }



                // After the optional /q there must be an action and at most a state-file path; for
                // example, /q install C:\s.xml gives a count of 2.
                int requestArgCount = args.Length - argOffset;
                if ( requestArgCount != 1 && requestArgCount != 2 )
                {
                    Trace.TraceError( "Got {0} arguments, expected 1 or 2.", requestArgCount );
                    Usage();
                    Environment.ExitCode = 1;
                    return;
                }

                string action = args[argOffset].ToLowerInvariant();
                // Example: an argument C:\\Temp\\s.xml with doubled backslashes becomes
                // C:\Temp\s.xml, environment variables are expanded, and a relative path resolves
                // against the current directory.
                string stateFilePath = requestArgCount == 2
                    ? Path.GetFullPath( Environment.ExpandEnvironmentVariables( args[argOffset + 1].Replace( @"\\", @"\" ) ) )
                    : null;

                switch ( action )
                {
                    case "install":
                        // Returning inside the try skips the final ExitCode = 0, so the code set
                        // by GetInstallationPath stays.
                        if ( !GetInstallationPath() )
                        {
                            return;
                        }

                        State installState = State.CreateNew();
                        installState.MSBuildInstaller.Install();

                        // Without a state path the edits stay and any .bak files are left behind,
                        // since no later commit run receives the file lists.
                        if ( stateFilePath != null )
                        {
                            // We delay commit actions because they must be committed regardless of a rollback.
                            installState.Save( stateFilePath );
                        }

                        break;

                    case "uninstall":
                        if ( !GetInstallationPath() )
                        {
                            return;
                        }

                        State uninstallState = State.CreateNew();
                        uninstallState.MSBuildInstaller.Uninstall();

                        if ( stateFilePath != null )
                        {
                            // We delay commit actions because they must be committed regardless of a rollback.
                            uninstallState.Save( stateFilePath );
                        }

                        break;

                    case "rollback":
                        if ( stateFilePath == null )
                        {
                            Trace.TraceError( "State filename must be provided." );
                            Environment.ExitCode = 4;
                            return;
                        }

                        // Commit and rollback never look up the installation path; the
                        // deserialized installer needs only its recorded file lists.
                        State rollbackState = State.Load( stateFilePath );
                        rollbackState.MSBuildInstaller.Rollback();
                        // The state file is deleted only after Rollback returns; an exception
                        // leaves it in place.
                        State.Delete( stateFilePath );
                        break;

                    case "commit":
                        if ( stateFilePath == null )
                        {
                            Trace.TraceError( "State filename must be provided." );
                            Environment.ExitCode = 4;
                            return;
                        }

                        State commitState = State.Load( stateFilePath );
                        commitState.MSBuildInstaller.Commit();
                        State.Delete( stateFilePath );
                        break;

                    default:
                        Trace.TraceError( "Invalid action: {{{0}}}.", action );
                        Usage();
                        Environment.ExitCode = 1;
                        return;
                }

                // Reached only when an action completed; early returns keep codes 1 to 4.
                Environment.ExitCode = 0;
            }
            catch ( Exception e )
            {
                Trace.TraceError( e.ToString() );
                Console.Error.WriteLine( e.Message );
                // Any exception gives exit code 5, with the full exception sent to the trace
                // listeners and the message to standard error.
                Environment.ExitCode = 5;
            }
            finally
            {
                // Flushing writes buffered messages to the log file; in console mode the key wait
                // keeps the window open, also after an error.
                Trace.Flush();

                if ( consoleAllocated )
                {
                    Console.WriteLine( "Press any key to close the console." );
                    Console.Read();
                }
            }
        }
    }
}
