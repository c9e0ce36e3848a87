/*
 * Command-line entry point that runs one settings task chosen by the first argument. The tasks are
 * clearing or resetting reporting preferences, running upload maintenance, registering or
 * unregistering a license for all users, installing or uninstalling compiled images, or a combined
 * setup. Main wraps MainCore and turns a UserException into an UnhandledError exit code, while
 * MainCore picks a handler by the lower-cased first argument. Every handler except the upload one
 * calls InitializeTrace first, so its run is logged to a file in the temp folder. The static
 * cancellation source is shared: the Ctrl+C handler cancels it, and only the setup's VSIX step
 * receives its token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.CompiledImages;
using PostSharp.Settings.Vsx;

namespace PostSharp.Settings
{
    /// <summary>
    /// PostSharp.Settings.exe /upload
    /// PostSharp.Settings.exe /reset
    /// PostSharp.Settings.exe /setup
    /// </summary>
    [Immutable]
    abstract class ProgramCli
    {
        /// <summary>
        /// Cancelled by OnCancel on Ctrl+C. Its token goes only to the process started by
        /// SetupVsix; the compiled-image commands pass CancellationToken.None, so Ctrl+C does not
        /// reach them through this source.
        /// </summary>
        static readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        static void SetPostSharpPaths()
        {
            // Stores the directory that holds this assembly as the program path. MainCore calls
            // this only after ruling out an empty argument list.
            UserSettings.SetPostSharpProgramPaths(Path.GetDirectoryName(typeof(ProgramCli).Assembly.Location));
        }

        static int Main( string[] args )
        {
            ExceptionPackager.SetApplicationInfo("PostSharp.Setting", ApplicationInfo.Version);

            CliExitCodes result;

            // Only UserException is caught here, and any other exception leaves Main unhandled. On
            // a UserException the full text goes to the trace, only the message goes to the
            // console, and the exit code becomes UnhandledError.
            try
            {
                result = MainCore(args);
                // Logged after the command finishes. For /upload, which never calls
                // InitializeTrace, this class has added no file listener by this point.
                TraceUtility.TraceInformation("{0}, ExitCode: {1}", DateTime.Now, result);
            }
            catch (UserException e)
            {
                TraceUtility.TraceError(e.ToString());
                Console.WriteLine(e.Message);

                result = CliExitCodes.UnhandledError;
            }
           
            // The enum value becomes the process exit code.
            return (int)result;
        }

        private static void InitializeTrace(string[] args)
        {
            // Each call appends another listener. MainCore runs exactly one command and each
            // handler calls this once, so a process adds one listener.
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(Path.GetTempPath(), "PostSharp.Settings 6.1.12.0.log")));           
            // for some reason extra listener does not work without this , below we note that autoflush is true
            Trace.AutoFlush = true;

            TraceUtility.Sink = new TraceSink();
            TraceUtility.TraceInformation("----- PostSharp.Settings starts at {0} ----------- ", DateTime.Now);

            // On the path through MainCore, args always holds at least the command, so the first
            // branch is not taken there.
            if (args == null || args.Length < 1)
            {
                TraceUtility.TraceInformation("No command line arguments");
            }
            else
            {
                TraceUtility.TraceInformation("Arguments: {0}", string.Join(" ", args));
            }

            TraceUtility.TraceInformation($"UiProgramPath: {UserSettings.UiProgramPath}");
            TraceUtility.TraceInformation($"CliProgramPath: {UserSettings.CliProgramPath}");
        }

        private static CliExitCodes MainCore(string[] args)
        {
            // Hooked before any command runs, so Ctrl+C at any point cancels the shared token. The
            // handler leaves e.Cancel false, so the console's default termination still follows.
            Console.CancelKeyPress += OnCancel;

            // No arguments prints usage but still reports Success, as does an unknown command
            // below.
            if ( args.Length == 0 )
            {
                DescribeUsage();
                return CliExitCodes.Success;
            }

            SetPostSharpPaths();

            var exitCode = CliExitCodes.Success;
            // Commands match case-insensitively, so /SETUP and /Setup both reach Setup. Upload,
            // Reset and Disable return nothing, so their paths always exit with Success.
            switch ( args[0].ToLowerInvariant() )
            {
                case "/setup":
                    exitCode = Setup(args);
                    break;

                case "/upload":
                    Upload(args);
                    break;

                case "/reset":
                    Reset(args);
                    break;

                case "/disable":
                    Disable(args);
                    break;

                case "/register-all":
                    exitCode = RegisterAll(args);
                    break;

                case "/unregister-all":
                    exitCode = UnregisterAll(args);
                    break;

                case "/installcompiledimages":
                    // exitCode is still Success here. It is handed in as the value to return when
                    // the argument count is wrong.
                    exitCode = InstallCompiledImages(args, exitCode);
                    break;

                case "/uninstallcompiledimages":
                    exitCode = UninstallCompiledImages(args, exitCode);
                    break;

                default:
                    DescribeUsage();
                    break;
            }

            return exitCode;
        }

        private static void OnCancel(object sender, ConsoleCancelEventArgs e)
        {
            cancellationTokenSource.Cancel();
        }

        private static void Upload(string[] args)
        {
            // Only the bare command is accepted. This handler skips InitializeTrace, so this class
            // writes nothing of its run to the temp log.
            if ( args.Length != 1 )
            {
                DescribeUsage();
                return;
            }

            new UploadManager().PerformMaintenance();           
        }

        private static void Disable(string[] args)
        {
            InitializeTrace(args);
            // Tracing starts before the argument check, so even a rejected command line is logged.
            if ( args.Length != 1 )
            {
                DescribeUsage();
                return;
            }

            // Turns both kinds of reporting off and clears the stored email. Reset below differs
            // only in setting Ask instead of No.
            UserSettings.ErrorReportingAction = ReportingAction.No;
            UserSettings.UsageReportingAction = ReportingAction.No;
            UserSettings.Email = "";
        }

        private static void Reset(string[] args)
        {
            InitializeTrace(args);
            if ( args.Length != 1 )
            {
                DescribeUsage();
                return;
            }

            UserSettings.ErrorReportingAction = ReportingAction.Ask;
            UserSettings.UsageReportingAction = ReportingAction.Ask;
            UserSettings.Email = "";
        }

        private static CliExitCodes RegisterAll(string[] args)
        {
            InitializeTrace(args);
            // Expects the command and exactly one key, e.g. '/register-all KEY' gives Length 2.
            // Any other count prints usage yet returns Success.
            if ( args.Length != 2 )
            {
                DescribeUsage();
                return CliExitCodes.Success;
            }

            return RegisterLicense(args[1], allUsers: true);
        }

        private static CliExitCodes RegisterLicense(string licenseKey, bool allUsers)
        {
            // A false result from the helper maps to CannotRegisterLicense, and a
            // SecurityException maps to InsuficientPermissions. Both print a console message, and
            // any other exception propagates up to Main.
            try
            {
                if(!PostSharp.Sdk.Extensibility.Licensing.Helpers.LicenseRegistrationHelper.RegisterLicense(licenseKey, allUsers))
                {
                    Console.WriteLine( "Error: cannot register license key {0}.", licenseKey);
                    return CliExitCodes.CannotRegisterLicense;
                }
            }
            catch ( System.Security.SecurityException )
            {
                Console.WriteLine(
                    "Error: you do not have enough permission to register license key for all users, please restart the command with elevated privileges.");
                return CliExitCodes.InsuficientPermissions;
            }

            return CliExitCodes.Success;
        }

        private static CliExitCodes UnregisterAll(string[] args)
        {
            InitializeTrace(args);
            if ( args.Length != 2 )
            {
                DescribeUsage();
                return CliExitCodes.Success;
            }

            // Unlike registration, a false result here only prints an error and the method still
            // returns Success. Only a SecurityException changes the exit code.
            try
            {
                if ( !PostSharp.Sdk.Extensibility.Licensing.Helpers.LicenseRegistrationHelper.UnregisterLicense(args[1], allUsers: true, evenIfOtherClientsUseTheSameCredentials: false) )
                {
                    Console.WriteLine("Error: cannot unregister license key {0}.", args[1]);
                }
            }
            catch ( System.Security.SecurityException )
            {
                Console.WriteLine(
                    "Error: you do not have enough permission to unregister license key for all users, please restart the command with elevated privileges.");
                return CliExitCodes.InsuficientPermissions;
            }

            return CliExitCodes.Success;
        }

        private static CliExitCodes UninstallCompiledImages(string[] args, CliExitCodes exitCode)
        {
            InitializeTrace(args);

            if ( args.Length != 2)
            {
                DescribeUsage();
                return exitCode;
            }

            // Installs a base SynchronizationContext, which posts continuations to the thread
            // pool, before this thread blocks on the task with GetResult.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            // The manager's integer result is read directly as a CliExitCodes value.
            exitCode = (CliExitCodes)new CompiledImagesManager().UninstallCompiledImages(args[1], CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            return exitCode;
        }

        private static CliExitCodes InstallCompiledImages(string[] args, CliExitCodes exitCode)
        {
            InitializeTrace(args);
            // One argument installs from a default root, while two take the root from args[1]. Any
            // other count returns the incoming exitCode unchanged.
            if ( args.Length != 1 && args.Length != 2 )
            {
                DescribeUsage();
                return exitCode;
            }

            if ( args.Length == 1 )
            {
                // The default root is two levels above this assembly's file: for C:\A\B\tool.exe
                // the inner call gives C:\A\B and the outer call gives C:\A.
                exitCode = (CliExitCodes)new CompiledImagesManager().InstallCompiledImages(Path.GetDirectoryName(Path.GetDirectoryName(typeof(ProgramCli).Assembly.Location)),  CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
            }
            else
            {
                exitCode = (CliExitCodes)new CompiledImagesManager().InstallCompiledImages(args[1], CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
            }

            return exitCode;
        }

        private static CliExitCodes Setup(string[] args)
        {
            InitializeTrace(args);
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            // Parsed outside the try so the finally block can read Wait. An exception thrown by
            // Parse itself is not caught here and is not followed by the pause.
            var setupArguemnts = SetupCommandLineArguments.Parse(args);

            try
            {
                // Invalid arguments print usage and return Success, and the finally block still
                // pauses when Wait was parsed.
                if ( !setupArguemnts.IsValid )
                {
                    DescribeUsage();
                    return CliExitCodes.Success;
                }

                // The CEIP choice is saved first and stays saved even if the license step fails. A
                // failed license step returns before the VSIX step runs.
                SetupCeip(setupArguemnts);

                CliExitCodes licenseResult  = SetupLicense(setupArguemnts);
                if ( licenseResult != CliExitCodes.Success )
                    return licenseResult;

                return SetupVsix(setupArguemnts);
            }
            catch ( System.Security.SecurityException e )
            {
                // A SecurityException from any of the three steps ends setup with
                // InsuficientPermissions. The full exception goes only to the trace.
                TraceUtility.TraceInformation(e.ToString());
                Console.WriteLine(
                    "Error: Insufficient permissions to complete the setup. Please, start the setup as administrator");
                return CliExitCodes.InsuficientPermissions;
            }
            finally
            {
                // Runs on every exit from the try, including usage and permission failures, so
                // with Wait set the console waits for a key before the process ends.
                if ( setupArguemnts.Wait )
                {
                    Console.WriteLine();    
                    Console.WriteLine("Press any key to continue...");
                    Console.ReadKey();
                }
            }
        }

        private static CliExitCodes SetupVsix(SetupCommandLineArguments arguments)
        {
            // Without the Vsix flag this step is skipped and returns Success. Otherwise the
            // process result becomes the setup's exit code, and Ctrl+C can cancel it through the
            // shared token.
            if ( arguments.Components.HasFlag(SetupComponents.Vsix) )
            {
                Console.WriteLine("Detecting PostSharp Tools for Visual Studio...");
                var process = new CliVsxProcess(null, true);
                return process.Run(cancellationTokenSource.Token);
            }

            return CliExitCodes.Success;
        }

        private static CliExitCodes SetupLicense(SetupCommandLineArguments arguments)
        {
            // LicenseAll is tested first, so with both flags set the key is registered for all
            // users only. With neither flag the step succeeds without registering anything.
            if ( arguments.Components.HasFlag(SetupComponents.LicenseAll) )
            {
                Console.WriteLine("Registering license {0} for all users.", arguments.LicenseString);
                return RegisterLicense(arguments.LicenseString, allUsers: true);
            }

            if ( arguments.Components.HasFlag(SetupComponents.License) )
            {
                Console.WriteLine("Registering license {0}.", arguments.LicenseString);
                return RegisterLicense(arguments.LicenseString, allUsers: false);
            }

            return CliExitCodes.Success;
        }

        private static void SetupCeip(SetupCommandLineArguments arguments)
        {
            // Usage reporting is always written: a missing flag sets it to No rather than keeping
            // the earlier value. Error reporting is left untouched.
            if ( arguments.Components.HasFlag(SetupComponents.Ceip) )
            {
                Console.WriteLine("Enabling CEIP");
                UserSettings.UsageReportingAction = ReportingAction.Yes;
            }
            else
            {
                Console.WriteLine("Disabling CEIP");
                UserSettings.UsageReportingAction = ReportingAction.No;
            }
        }

        static void DescribeUsage()
        {
            // Called both for an empty command line and for a wrong one, so the 'Invalid command
            // line' text, which echoes the full process command line, appears even on a bare
            // invocation.
            TraceUtility.TraceInformation("Describing usage");
            Console.WriteLine("Invalid command line: " + Environment.CommandLine);
            Console.WriteLine("Usage: ");
            Console.WriteLine("  PostSharp.Settings.exe /upload");
            Console.WriteLine("  PostSharp.Settings.exe /reset");
            Console.WriteLine("  PostSharp.Settings.exe /disable");
            Console.WriteLine("  PostSharp.Settings.exe /setup [[/license <license>] | [/license-all <license>]] [/ceip]");
            Console.WriteLine("  PostSharp.Settings.exe /register-all <license>");
            Console.WriteLine("  PostSharp.Settings.exe /unregister-all <license>");
            Console.WriteLine("  PostSharp.Settings.exe /installcompiledimages <path>");
            Console.WriteLine("  PostSharp.Settings.exe /uninstallcompiledimages <version>");
        }
    }
}
