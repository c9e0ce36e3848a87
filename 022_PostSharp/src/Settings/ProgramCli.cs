/*
 * Command-line entry point for the settings tool. Main sets up error packaging and cancellation,
 * then MainCoreAsync dispatches on the first argument, compared case-insensitively, to one command
 * handler. Handlers check their argument count and fall back to the usage text on mismatch, still
 * returning success. Several handlers start a trace log with license keys masked. One shared
 * CancellationTokenSource is cancelled by Ctrl+C or a UserException and is passed to the Visual
 * Studio extension step. Setup runs CEIP, license and VSIX steps in that order.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;
using PostSharp.Settings.Vsx;
using File = System.IO.File;

namespace PostSharp.Settings
{
    internal static class ProgramCli
    {
        /// <summary>
        /// Registered with ApplicationClosingCancellation in Main and cancelled by OnCancel or on a
        /// UserException.
        /// </summary>
        private static readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Options whose next argument is a license key; InitializeTrace masks that next argument.
        /// </summary>
        private static readonly string[] licenseOptions = { "/register-all", "/unregister-all", "/license", "/license-all" };

        private static void SetPostSharpPaths()
        {
            // Paths are derived from the directory of this assembly's own file.
            string directory = Path.GetDirectoryName( typeof(ProgramCli).Assembly.Location );
            UserSettings.SetPostSharpProgramPaths( directory );
        }

        private static async Task<int> Main( string[] args )
        {
            try
            {
                ExceptionPackager.SetApplicationInfo( "PostSharp.Setting", ApplicationInfo.Version );

                ApplicationClosingCancellation.RegisterToken( cancellationTokenSource.Token );

                // Exceptions other than UserException are not caught here and leave Main
                // unhandled.
                var result = await MainCoreAsync( args );

                TraceUtility.TraceInformation( "{0}, ExitCode: {1}", DateTime.Now, result );

                return (int) result;
            }
            catch ( UserException ex )
            {
                TraceUtility.TraceError( ex.ToString() );
                Console.WriteLine( ex.Message );
                // Any failure while cancelling is ignored, so the documented exit code is still
                // returned.
                try
                {
                    cancellationTokenSource.Cancel();
                }
                catch
                {
                }

                // This is a documented, well-known error.
                return (int) CliExitCodes.UserException;
            }
        }

        /// <summary>
        /// Only some commands call this: setup, reset, disable and the two license commands.
        /// Upload, hash preparation and license checks are not logged to this file.
        /// </summary>
        private static void InitializeTrace( string[] args )
        {
            // Log goes to a fixed file name in the temp folder. AutoFlush writes each entry at
            // once, so the log is complete even if the process dies.
            Trace.Listeners.Add( new TextWriterTraceListener( Path.Combine( Path.GetTempPath(), "PostSharp.Settings 6.10.16.0.log" ) ) );
            Trace.AutoFlush = true;
            TraceUtility.Sink = new TraceSink();

            TraceUtility.TraceInformation( "----- PostSharp.Settings starts at {0} ----------- ", DateTime.Now );

            if ( args == null || args.Length < 1 )
                TraceUtility.TraceInformation( "No command line arguments" );
            else
                TraceUtility.TraceInformation( "Arguments: {0}", string.Join( " ", args.Select( ( arg, i ) => i > 0 && args[i - 1] != null && licenseOptions.Contains( args[i - 1].ToLowerInvariant() ) ? "<license>" : arg ) ) );

            TraceUtility.TraceInformation( "UiProgramPath: " + UserSettings.UiProgramPath );
            TraceUtility.TraceInformation( "CliProgramPath: " + UserSettings.CliProgramPath );
        }

        /// <summary>
        /// Only setup, register-all and unregister-all can return a non-success code. Every other
        /// path, including unknown commands, returns Success.
        /// </summary>
        private static async Task<CliExitCodes> MainCoreAsync( string[] args )
        {
            Console.CancelKeyPress += OnCancel;

            // With no arguments, the usage text is printed and the tool exits with success before
            // paths are set.
            if ( args.Length == 0 )
            {
                await DescribeUsageAsync();
                return CliExitCodes.Success;
            }

            SetPostSharpPaths();
            CliExitCodes exitCode = CliExitCodes.Success;

            switch ( args[0].ToLowerInvariant() )
            {
                case "/setup":
                    exitCode = await SetupAsync( args );

                    break;

                case "/upload":
                    await UploadAsync( args );

                    break;

                case "/check-per-usage-licenses":
                    await CheckPerUsageLicenses( args );

                    break;

                case "/reset":
                    await ResetAsync( args );

                    break;

                case "/disable":
                    await DisableAsync( args );

                    break;

                case "/register-all":
                    exitCode = await RegisterAllAsync( args );

                    break;

                case "/prepare-type-hashes":
                    await PrepareHashes( args );

                    break;

                case "/unregister-all":
                    exitCode = await UnregisterAllAsync( args );

                    break;
                case "/installcompiledimages":
                    Console.WriteLine("This feature was removed from PostSharp.");
                    break;
                case "/uninstallcompiledimages":
                    Console.WriteLine("This feature was removed from PostSharp.");
                    break;

                default:
                    await DescribeUsageAsync();

                    break;
            }

            return exitCode;
        }

        /// <summary>
        /// e.Cancel is left false, so Ctrl+C still ends the process after the token is cancelled.
        /// </summary>
        private static void OnCancel( object sender, ConsoleCancelEventArgs e )
        {
            cancellationTokenSource.Cancel();
        }

        private static async Task UploadAsync( string[] args )
        {
            string cacheDirectoryPath;

            // One argument passes a null cache directory to PerformMaintenance; two pass args[1].
            // Any other count prints usage.
            switch ( args.Length )
            {
                case 1:
                    cacheDirectoryPath = null;

                    break;

                case 2:
                    cacheDirectoryPath = args[1];

                    break;

                default:
                    await DescribeUsageAsync();
                    return;
            }

            var uploadManager = new UploadManager();
            uploadManager.PerformMaintenance( cacheDirectoryPath );
        }

        private static async Task PrepareHashes( string[] args )
        {
            // Accepts four or five arguments. Example: "/prepare-type-hashes <date> src work"
            // packs into work\package.psf, and a fifth argument "out.psf" gives work\out.psf.
            if ( args.Length < 4 || args.Length > 5 )
            {
                await DescribeUsageAsync();
                return;
            }

            // ParseExact throws FormatException unless args[1] matches yyyy-MM-dd exactly.
            var currentDate = DateTime.ParseExact( args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture );
            var spiderPath = args[2];
            var workingDirectory = args[3];

            var packagePath = Path.Combine( workingDirectory, args.Length == 5 ? args[4] : "package.psf" );

            var uploadManager = new UploadManager();

            uploadManager.PrepareTypeHashesForUpload( currentDate, spiderPath, workingDirectory );
            // Packs every file in the working directory as it is after hash preparation. Only the
            // paths returned in files are then deleted; the package itself stays.
            UploadManager.CreatePackage( Directory.GetFiles( workingDirectory ), packagePath, out var files, new StringBuilder() );

            foreach ( var file in files )
                File.Delete( file );
        }

        private static async Task CheckPerUsageLicenses( string[] args )
        {
            // Only the bare command is accepted; any extra argument prints usage.
            if ( args.Length >= 2 )
            {
                await DescribeUsageAsync();
                return;
            }

            PerUsageLicenseUploadCheck.CheckJobStatus( DateTime.Now );
        }

        private static async Task DisableAsync( string[] args )
        {
            // Tracing starts before the count check, so invalid invocations are logged too.
            InitializeTrace( args );
            var inputLength = args.Length;

            if ( inputLength != 1 )
            {
                await DescribeUsageAsync();
                return;
            }

            // Disable turns both kinds of reporting to No, while Reset below sets them back to
            // Ask. Both clear the stored email.
            UserSettings.ErrorReportingAction = ReportingAction.No;
            UserSettings.UsageReportingAction = ReportingAction.No;
            UserSettings.Email = "";
        }

        private static async Task ResetAsync( string[] args )
        {
            InitializeTrace( args );

            var inputLength = args.Length;

            if ( inputLength != 1 )
            {
                await DescribeUsageAsync();
                return;
            }

            UserSettings.ErrorReportingAction = ReportingAction.Ask;
            UserSettings.UsageReportingAction = ReportingAction.Ask;
            UserSettings.Email = "";
        }

        private static async Task<CliExitCodes> RegisterAllAsync( string[] args )
        {
            InitializeTrace( args );
            var inputLength = args.Length;

            // Exactly one license argument is required. A wrong count prints usage but exits with
            // Success.
            if ( inputLength != 2 )
            {
                await DescribeUsageAsync();
                return CliExitCodes.Success;
            }

            return RegisterLicense( args[1], true );
        }

        /// <summary>
        /// Maps outcomes to exit codes: a false result gives CannotRegisterLicense, a
        /// SecurityException gives InsuficientPermissions. On failure the key is echoed to the
        /// console.
        /// </summary>
        private static CliExitCodes RegisterLicense( string licenseKey, bool allUsers )
        {
            try
            {
                bool result = LicenseRegistrationHelper.RegisterLicense(licenseKey, allUsers);

                if ( !result )
                {
                    Console.WriteLine("Error: cannot register license key {0}.", licenseKey);
                    return CliExitCodes.CannotRegisterLicense;
                }
            }
            catch ( System.Security.SecurityException )
            {
                Console.WriteLine("Error: you do not have enough permission to register license key for all users, please restart the command with elevated privileges.");
                return CliExitCodes.InsuficientPermissions;
            }

            return CliExitCodes.Success;
        }

        private static async Task<CliExitCodes> UnregisterAllAsync( string[] args )
        {
            InitializeTrace( args );
            var inputLength = args.Length;

            if ( inputLength != 2 )
            {
                await DescribeUsageAsync();
                return CliExitCodes.Success;
            }

            try
            {
                // A false result only prints an error and still returns Success. Only a
                // SecurityException changes the exit code.
                bool result = LicenseRegistrationHelper.UnregisterLicense(args[1], true, false);

                if ( !result )
                {
                    Console.WriteLine("Error: cannot unregister license key {0}.", args[1]);
                }
            }
            catch ( System.Security.SecurityException )
            {
                Console.WriteLine("Error: you do not have enough permission to unregister license key for all users, please restart the command with elevated privileges.");
                return CliExitCodes.InsuficientPermissions;
            }

            return CliExitCodes.Success;
        }

        private static async Task<CliExitCodes> SetupAsync( string[] args )
        {
            InitializeTrace( args );

            // Gives this thread a plain SynchronizationContext, so code run during setup sees a
            // non-null SynchronizationContext.Current.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            // Parsing is outside the try, so a parse exception skips the wait-for-key in finally.
            var arguments = SetupCommandLineArguments.Parse(args);

            try
            {
                if ( !arguments.IsValid )
                {
                    await DescribeUsageAsync();
                    return CliExitCodes.Success;
                }

                // CEIP is always written, on or off. A failed license step then stops setup before
                // the Visual Studio extension step.
                SetupCeip( arguments );

                CliExitCodes licenseExitCode = SetupLicense( arguments );
                if (licenseExitCode != CliExitCodes.Success)
                {
                  return licenseExitCode;
                }

                return await SetupVsixAsync( arguments );
            }
            catch ( System.Security.SecurityException e )
            {
                TraceUtility.TraceInformation( e.ToString() );

                Console.WriteLine( "Error: Insufficient permissions to complete the setup. Please, start the setup as administrator" );
                return CliExitCodes.InsuficientPermissions;
            }
            finally
            {
                // Runs on every exit from the try, including invalid arguments and permission
                // errors, so a console window stays open when Wait is set.
                if ( arguments.Wait )
                {
                    Console.WriteLine();
                    Console.WriteLine( "Press any key to continue..." );
                    Console.ReadKey();
                }
            }
        }

        private static async Task<CliExitCodes> SetupVsixAsync( SetupCommandLineArguments arguments )
        {
            // The shared token lets Ctrl+C cancel the extension process run.
            if (arguments.Components.HasFlag( SetupComponents.Vsix ))
            {
                Console.WriteLine( "Detecting PostSharp Tools for Visual Studio..." );

                CliVsxProcess process = new CliVsxProcess();

                return await process.RunAsync(cancellationTokenSource.Token);
            }

            return CliExitCodes.Success;
        }

        private static CliExitCodes SetupLicense( SetupCommandLineArguments arguments )
        {
            // LicenseAll is checked first, so when both flags are set only the all-users
            // registration happens.
            if ( arguments.Components.HasFlag( SetupComponents.LicenseAll ) )
            {
                Console.WriteLine( "Registering license {0} for all users.", arguments.LicenseString );

                return RegisterLicense( arguments.LicenseString, true );
            }

            if ( arguments.Components.HasFlag( SetupComponents.License ) )
            {
                Console.WriteLine( "Registering license {0}.", arguments.LicenseString );

                return RegisterLicense( arguments.LicenseString, false );
            }

            return CliExitCodes.Success;
        }

        private static void SetupCeip( SetupCommandLineArguments arguments )
        {
            // Without the Ceip flag, setup actively sets usage reporting to No instead of leaving
            // the current setting.
            if ( arguments.Components.HasFlag( SetupComponents.Ceip ) )
            {
                Console.WriteLine( "Enabling CEIP" );
                UserSettings.UsageReportingAction = ReportingAction.Yes;
            }
            else
            {
                Console.WriteLine( "Disabling CEIP" );
                UserSettings.UsageReportingAction = ReportingAction.No;
            }
        }

        private static Task DescribeUsageAsync()
        {
            TraceUtility.TraceInformation("Describing usage");

            // Printed on every call, including the no-argument case in MainCoreAsync.
            Console.WriteLine( "Invalid command line: " + Environment.CommandLine );

            Console.WriteLine( "Usage: " );
            Console.WriteLine( "  PostSharp.Settings.exe /upload <cache-dir-path>" );
            Console.WriteLine( "  PostSharp.Settings.exe /reset" );
            Console.WriteLine( "  PostSharp.Settings.exe /disable" );
            Console.WriteLine(
                "  PostSharp.Settings.exe /setup [[/license <license>] | [/license-all <license>]] [/ceip]" );
            Console.WriteLine( "  PostSharp.Settings.exe /register-all <license>" );
            Console.WriteLine( "  PostSharp.Settings.exe /unregister-all <license>" );
            Console.WriteLine( "  PostSharp.Settings.exe /check-per-usage-licenses" );
            Console.WriteLine( "  PostSharp.Settings.exe /prepare-type-hashes yyyy-MM-dd sourceDirectory targetDirectory [outputFileName]" );
            // Runs synchronously; the Task return only lets callers await it like the other
            // handlers.
            return Task.CompletedTask;
        }
    }
}
