/*
 * Acts as a command-line entry point that either opens the main window or runs the one maintenance
 * command named by the first argument. MainCore removes an optional /v prefix, which allocates a
 * console for the whole run, and then an optional /q prefix, which sets quiet mode. It then
 * dispatches to the upload, problem-report, settings, license, setup or compiled-image handlers.
 * Every windowed path goes through OpenApplication, which holds a per-user named mutex so only one
 * instance shows UI, creates the App and closes the splash screen once a window loads. Wrong
 * argument counts fall through to Usage, which ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using PostSharp.HQ.Ceip;
using PostSharp.HQ.CompiledImages;
using PostSharp.HQ.Licensing;
using PostSharp.HQ.Wizard;
using PostSharp.HQ.Wizard.Progress;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;
using PostSharp.UserInterface.Licensing;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using PostSharp.UserInterface;

namespace PostSharp.HQ
{
    [ThreadAffine]
    public class Program
    {
        /// <summary>
        /// Set by the /q prefix; when true, SystemConsole instances created afterwards neither
        /// allocate a console nor pause on disposal.
        /// </summary>
        private bool quiet;

        /// <summary>
        /// Only Setup opens the splash screen; CloseSplashScreen clears it when the first window
        /// loads or when another instance already holds the mutex.
        /// </summary>
        [Reference]
        SplashScreen splashScreen;


        /// <summary>
        /// Prints the accepted syntax, quoting the full command line, and terminates the process
        /// with exit code 1. In quiet mode no console is allocated for the message.
        /// </summary>
        private void Usage()
        {
            using ( new SystemConsole( this.quiet ) )
            {
                Console.WriteLine( "Invalid command line: " + Environment.CommandLine );
                Console.WriteLine( "Usage: " );
                Console.WriteLine( "  PostSharp.HQ.exe [/v] /upload" );
                Console.WriteLine( "  PostSharp.HQ.exe [/v] /report <file>" );
                Console.WriteLine( "  PostSharp.HQ.exe /reset" );
                Console.WriteLine( "  PostSharp.HQ.exe /disable" );
                Console.WriteLine( "  PostSharp.HQ.exe /ceip" );
                Console.WriteLine( "  PostSharp.HQ.exe /license" );
                Console.WriteLine( "  PostSharp.HQ.exe /register-all <license>" );
                Console.WriteLine( "  PostSharp.HQ.exe /unregister-all <license>" );
                Console.WriteLine( "  PostSharp.HQ.exe /notify-license <message> <severity>" );
                Console.WriteLine( "  PostSharp.HQ.exe /need-license" );
                Console.WriteLine( "  PostSharp.HQ.exe /installcompiledimagesui" );
            }
            // The process ends here, so callers' own return statements after Usage do not run.
            Environment.Exit( 1 );
        }

        /// <summary>
        /// WPF windows and WinForms notify icons both require the entry thread to be
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main( string[] args )
        {
            int result = new Program().MainCore( args );
            return result;
        }


        /// <summary>
        /// Returns the process exit code. Only the compiled-image implementation commands return a
        /// computed value; every other handled command returns 0.
        /// </summary>
        private int MainCore( string[] args )
        {
            // With no arguments the main window opens directly, before the tool's install path is
            // recorded in user settings.
            if (args.Length == 0)
            {
                UserInfo.BeginGetUserInfo();
                this.OpenMainWindow(MainWindowInitialPage.Default
                                     );
                return 0;
            }

            // Records the directory of this executable in user settings before any command runs.
            this.SetPostSharpHqPath();
            List<string> argList = new List<string>( args );
            SystemConsole systemConsole = null;

            // The /v console lives until the finally block, so every command's output is visible
            // and the run ends with a key prompt.
            if( argList[0].ToLowerInvariant() == "/v" )
            {
                systemConsole = new SystemConsole( this.quiet );

                argList.RemoveAt( 0 );
            }

            // /q is only recognised after /v or in first position. For example, "/q /v /upload"
            // leaves "/v" as the command, which reaches the default case and Usage.
            if( argList.Count > 0 && argList[0].ToLowerInvariant() == "/q" )
            {
                this.quiet = true;
                argList.RemoveAt( 0 );
            }

            try
            {
                if( argList.Count == 0 )
                {
                    this.Usage();
                    return 0;
                }

                // The command match is case-insensitive; each case checks the exact argument
                // count, which includes the command itself.
                switch( argList[0].ToLowerInvariant() )
                {
                    case "/upload":
                        if( argList.Count != 1 )
                        {
                            this.Usage();
                            return 0;
                        }

                        new UploadManager().PerformMaintenance();
                        return 0;

                    case "/report":
                        if( argList.Count != 2 )
                        {
                            this.Usage();
                            return 0;
                        }

                        this.ReportProblem( argList[1] );

                        return 0;

                    case "/reset":
                        if( argList.Count != 1 )
                        {
                            this.Usage();
                            return 0;
                        }

                        using( new SystemConsole( this.quiet ) )
                        {
                            this.Reset();
                        }

                        return 0;

                    case "/disable":
                        if( argList.Count != 1 )
                        {
                            this.Usage();
                            return 0;
                        }

                        this.Disable();

                        return 0;

                    case "/license":
                        if (argList.Count != 1)
                        {
                            this.Usage();
                            return 0;
                        }

                        UserInfo.BeginGetUserInfo();
                        this.OpenMainWindow(MainWindowInitialPage.License
                                             );
                        return 0;


                    case "/need-license":
                        // Opens only the license wizard, without the main window, in its own
                        // taskbar entry.
                        if (argList.Count != 1) { this.Usage(); return 0; }

                        UserInfo.BeginGetUserInfo();

                        this.OpenWindow(
                            new WizardWindow(
                                new LicenseProcess( true ) )
                            {
                                Title = "PostSharp License",
                                ShowInTaskbar = true,
                                
                            } );
                        return 0;

                    case "/register-all":
                        

                        if (argList.Count != 2) { this.Usage(); return 0; }

                        // The second argument is the license string passed through unchanged.
                        LicenseRegistrationHelper.RegisterLicense(argList[1],true);
                        return 0;

                    case "/unregister-all":

                        if (argList.Count != 2) { this.Usage(); return 0; }

                        LicenseRegistrationHelper.UnregisterLicense(argList[1],true,false);

                        return 0;



                    case "/notify-license":
                        {
                            if (argList.Count != 3) { this.Usage(); return 0; }

                            var message = argList[1];

                            ToolTipIcon icon;
                            // The severity picks the balloon icon. Warning and error also append a
                            // prompt to click, because the notify icon is tied to the license page
                            // of the main window; any other severity is rejected.
                            switch (argList[2].ToLowerInvariant())
                            {
                                case "warning":
                                    icon = ToolTipIcon.Warning;
                                    message += " Click here to remedy this situation.";
                                    break;

                                case "error":
                                    icon = ToolTipIcon.Error;
                                    message += " Click here to remedy this situation.";
                                    break;
                                case "info":
                                    icon = ToolTipIcon.Info;
                                    break;
                                default:
                                    this.Usage();
                                    return 0;
                            }


                            // With notify set, OpenWindow shows a tray balloon owning the window
                            // instead of opening the window directly.
                            this.OpenMainWindow(MainWindowInitialPage.License
                                                , notify: true,
                                                toolTipTitle: "Check Your PostSharp License",
                                                toolTipMessage: message,
                                                toolTipIcon: icon

                                );

                        }
                        return 0;

                    case "/sfxsetup":
                        if( argList.Count != 1 )
                        {
                            this.Usage();
                            break;
                        }
                        this.Setup();
                        break;

                    case "/prepare":
                        if( argList.Count < 2 )
                        {
                            this.Usage();
                            break;
                        }
                        // Prepare receives the original args, not argList, so its keyword checks
                        // also see any /v or /q prefix.
                        this.Prepare(args);
                        break;

                    case "/installcompiledimagesui":
                        if( argList.Count != 1 )
                        {
                            this.Usage();
                            return 0;
                        }

                        this.OpenWindow(new WizardWindow(new ProgressProcess(new InstallCompiledImagesProcess(false), startWhenLoaded: true))
                        {
                            Title = "Install compiled images for PostSharp",
                            ShowInTaskbar = true
                        });

                        break;
                    case "/installcompiledimagesimpl":

                        // One argument installs images for the directory holding the assembly that
                        // defines Aspect; a second argument supplies the directory explicitly.
                        if (argList.Count > 2)
                        {
                            this.Usage();
                            return 1;
                        }

                        // Blocks on the asynchronous install and converts its result enum to the
                        // exit code.
                        return (argList.Count == 1
                            ? (int) ( new CompiledImagesManager().InstallCompiledImages(Path.GetDirectoryName(typeof(PostSharp.Aspects.Aspect).Assembly.Location),  CancellationToken.None)).GetAwaiter().GetResult()
                            : (int) ( new CompiledImagesManager().InstallCompiledImages(argList[1],  CancellationToken.None).GetAwaiter().GetResult()));

                    case "/uninstallcompiledimagesimpl":
                        if (argList.Count != 2)
                        {
                            this.Usage();
                            return 1;
                        }

                        // Under a plain base SynchronizationContext, awaited continuations run on
                        // the thread pool rather than on this thread, which is blocked by
                        // GetResult below.
                        SynchronizationContext.SetSynchronizationContext( new SynchronizationContext() );
                        return (int) new CompiledImagesManager().UninstallCompiledImages(argList[1],  CancellationToken.None).GetAwaiter().GetResult();
                        

                    default:
                        this.Usage();
                        return 0;
                }
            }
            finally
            {
                // Disposal of the /v console prompts for a key and frees the console.
                if( systemConsole != null )
                    systemConsole.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Builds one wizard out of the install steps named by exact, case-sensitive keywords in
        /// args, logging to a versioned file in the temp folder.
        /// </summary>
        private void Prepare( string[] args )
        {
            UserInfo.BeginGetUserInfo();

            // Trace output goes to a file named with this assembly's version, and AutoFlush keeps
            // it complete even if the process ends abruptly.
            Trace.Listeners.Add( new TextWriterTraceListener( Path.Combine( Path.GetTempPath(), string.Format( "PostSharp HQ {0}.log", Assembly.GetExecutingAssembly().GetName().Version ) ) ) );
            Trace.AutoFlush = true;
            TraceUtility.Sink = new TraceSink();
            TraceUtility.TraceInformation( "----- PostSharp.HQ starts at {0} ----------- ", DateTime.Now );
            this.OpenApplication(
                app =>
                    {
                        try
                        {
                            List<IWizardProcess> processes = new List<IWizardProcess>();

                            bool requireAdministratorPrivileges = false;
                            bool showSuccessAfterFirstProcess = false;

                            // The license step must run elevated, so the flag is passed to
                            // whichever step follows.
                            if ( args.Contains( "license" ) )
                            {
                                processes.Add(new LicenseProcess( false ));
                                requireAdministratorPrivileges = true;
                            }

                            // The compiled-image step consumes the elevation flag and resets it.
                            // For example, "license compiledImages tools" gives compiled images
                            // true and tools false.
                            if ( args.Contains( "compiledImages" ) )
                            {
                                    processes.Add(
                                        new InstallCompiledImagesProcess(requireAdministratorPrivileges)
                                        );
                                showSuccessAfterFirstProcess = true;
                                requireAdministratorPrivileges = false;
                            }

                            // The second argument is true only when no compiled-image step exists.
                            // For example, "license tools" builds the tools step with (true,
                            // true).
                            if ( args.Contains( "tools" ) )
                            {
                                processes.Add( new InstallToolsProcess( requireAdministratorPrivileges, !showSuccessAfterFirstProcess ) );
                            }

                            // A compiled-image step wraps the composite in a ProgressProcess that
                            // starts on load; otherwise the bare composite drives the wizard.
                            var progressProcess = showSuccessAfterFirstProcess
                                ? (IWizardProcess)
                                  new ProgressProcess(new CompositeProgressProcess(processes.ToArray()),
                                                      startWhenLoaded: true)
                                : new CompositeProgressProcess(processes.ToArray());

                            WizardWindow wizardWindow = new WizardWindow( progressProcess )
                                                            {
                                                                Title =
                                                                    "PostSharp Configuration",
                                                                ShowInTaskbar = true,
                                                            };

                            this.OpenWindow(app, wizardWindow, topmost: true);
                        }
                        catch(Exception ex)
                        {
                            // The exception is rethrown only when the handler asks for it;
                            // otherwise it is swallowed and the wizard is not shown.
                            if (ExceptionHandler.OnException(ex))
                                throw;
                        }
                    } );
        }


        /// <summary>
        /// Handles /sfxsetup by showing the splash screen first, then running the setup wizard
        /// topmost with the same trace logging as Prepare.
        /// </summary>
        private void Setup()
        {
            OpenSplashScreen();
            UserInfo.BeginGetUserInfo();
            Trace.Listeners.Add( new TextWriterTraceListener( Path.Combine( Path.GetTempPath(), string.Format("PostSharp HQ {0}.log", Assembly.GetExecutingAssembly().GetName().Version ) ) ) );
            Trace.AutoFlush = true;
            TraceUtility.Sink = new TraceSink();
            TraceUtility.TraceInformation( "----- PostSharp.HQ starts at {0} ----------- ", DateTime.Now );
           
            OpenApplication(
                app =>
                {
                    try
                    {
                        IWizardProcess setupProcess = new SetupProcess( null, true );

                        WizardWindow wizardWindow = new WizardWindow( setupProcess )
                                                        {
                                                            Title = "PostSharp Configuration",
                                                            ShowInTaskbar = true
                                                        };

                        this.OpenWindow(app, wizardWindow, topmost: true );
                    }
                    catch(Exception ex)
                    {
                        if (ExceptionHandler.OnException(ex))
                            throw;
                    }

                } );
        }


        private void SetPostSharpHqPath()
        {
            // Path.Combine with a single argument returns it as is; GetDirectoryName yields null
            // for a root path, hence the check below.
            var hqPath = Path.Combine( Path.GetDirectoryName( typeof(Program).Assembly.Location ) );

            if( !string.IsNullOrEmpty( hqPath ) )
            {
                UserSettings.SetPostSharpHqPath( hqPath );
            }
        }

        /// <summary>
        /// Shows the report dialog for a saved problem report. When sending is accepted, it uploads
        /// the file with an optional email; otherwise it deletes the file.
        /// </summary>
        private void ReportProblem( string reportFile )
        {
            using ( App.InExceptionHandling() )
            {
                bool sendReport;
                string email;
                ExceptionForm.Display( reportFile, out sendReport, out email );

                if( sendReport )
                {
                    // The hash comes from the file name without its extension. For example,
                    // "exception-ab12-x.zip" gives "exception-ab12-x" and the hash "ab12".
                    string report = Path.GetFileNameWithoutExtension( reportFile );

                    Match reportMatch = Regex.Match( report, @"exception-(?<hash>[a-zA-Z0-9]+)-.*" );

                    // The pattern is unanchored, so a name without the "exception-hash-" shape
                    // just skips the status update.
                    if( reportMatch.Success )
                    {
                        string hash = reportMatch.Groups["hash"].Value;
                        // Marks the issue Ignored once it has been reported.
                        UserSettings.TryChangeIssueStatus( hash, ReportingStatus.Ignored );
                    }

                    var uploadManager = new UploadManager();

                    if( !string.IsNullOrEmpty( email ) )
                    {
                        uploadManager.EnqueueContent( "email.txt", email );
                    }

                    // PerformMaintenance runs after both items are queued, so the email travels
                    // with the report.
                    uploadManager.EnqueueFile( reportFile, true );
                    uploadManager.PerformMaintenance();
                }
                else
                {
                    File.Delete( reportFile );
                }
            }
        }

        /// <summary>
        /// Opens the main window at the given page, or with notify set, shows only a tray balloon
        /// linked to it.
        /// </summary>
        private void OpenMainWindow( MainWindowInitialPage initialPage = MainWindowInitialPage.Default, bool notify = false, string toolTipTitle = null, string toolTipMessage = null, ToolTipIcon toolTipIcon = ToolTipIcon.None )
        {
            this.OpenWindow(
                new MainWindow(initialPage),
                notify,
                toolTipTitle,
                toolTipMessage,
                toolTipIcon
                );
        }

        /// <summary>
        /// Runs the action with a fresh App while holding a named mutex. The mutex is held only for
        /// the duration of the action, and a second instance returns without running it.
        /// </summary>
        private void OpenApplication( Action<App> applicationAction )
        {
            string mutexName =
                ( System.Security.Principal.WindowsIdentity.GetCurrent().Name + @"_BrineMex\PostSharp 3\Feedback" ).Replace( @"\",
                                                                                                       "_" ) + "_Options";

            using( Mutex mutex = new Mutex( true, mutexName ) )
            {
                // A zero timeout tests ownership without waiting; it fails only when another
                // process holds the mutex.
                if( !mutex.WaitOne( 0 ) )
                {
                    Console.WriteLine( "Another instance of the same program is already running." );
                    this.CloseSplashScreen();
                    return;
                }

                App app = new App();

                // The splash screen stays up until the first window has loaded.
                app.WindowLoaded += ( sender, args ) => CloseSplashScreen();

                applicationAction.Invoke( app );
            }

            return;
        }

        /// <summary>
        /// Starts the application and then shows the window or the balloon; used by commands that
        /// have no App yet.
        /// </summary>
        private void OpenWindow( Window window, bool notify = false, string toolTipTitle = null, string toolTipMessage = null, ToolTipIcon toolTipIcon = ToolTipIcon.None, bool topmost = false )
        {
            this.OpenApplication(
                app =>
                {
                    if( notify )
                    {
                        app.ShowNotifyIcon( toolTipTitle, toolTipMessage, toolTipIcon, window );
                    }
                    else
                    {
                        app.OpenWindow( window, topmost );
                    }
                } );
        }

        /// <summary>
        /// Overload for callers that already run inside OpenApplication, so no second mutex or App
        /// is created.
        /// </summary>
        private void OpenWindow( App app, Window window, bool notify = false, string toolTipTitle = null, string toolTipMessage = null, ToolTipIcon toolTipIcon = ToolTipIcon.None, bool topmost = false )
        {
            if( notify )
            {
                app.ShowNotifyIcon( toolTipTitle, toolTipMessage, toolTipIcon, window );
            }
            else
            {
                app.OpenWindow( window, topmost );
            }
        }

        /// <summary>
        /// Idempotent: a second call while the splash screen is open does nothing.
        /// </summary>
        private void OpenSplashScreen()
        {
            if( this.splashScreen != null )
            {
                return;
            }

            this.splashScreen = new SplashScreen();
            this.splashScreen.Open();
            
        }

        /// <summary>
        /// Safe to call repeatedly; nulling the field lets OpenSplashScreen open a new one later.
        /// </summary>
        private void CloseSplashScreen()
        {
            if( this.splashScreen != null )
            {
                this.splashScreen.Close();
                this.splashScreen = null;
            }
        }

        /// <summary>
        /// Turns off both error and usage reporting and clears the stored email.
        /// </summary>
        private void Disable()
        {
            UserSettings.ErrorReportingAction = ReportingAction.No;
            UserSettings.UsageReportingAction = ReportingAction.No;
            UserSettings.Email = "";
        }

        /// <summary>
        /// Returns both reporting choices to Ask, so the user is prompted again, and clears the
        /// stored email.
        /// </summary>
        private void Reset()
        {
            UserSettings.ErrorReportingAction = ReportingAction.Ask;
            UserSettings.UsageReportingAction = ReportingAction.Ask;
            UserSettings.Email = "";
        }

        /// <summary>
        /// Scoped console for a windowed process. Construction allocates a console unless quiet;
        /// disposal waits for a key so the output can be read, then detaches.
        /// </summary>
        [ThreadAffine]
        private class SystemConsole : IDisposable
        {
            [DllImport("kernel32.dll")]
            private static extern bool FreeConsole();

            [DllImport("kernel32.dll")]

            private static extern  bool AllocConsole();

            /// <summary>
            /// Counts non-quiet constructions on this instance; the console is allocated at zero
            /// and freed when it returns to zero.
            /// </summary>
            private int usingCount;
            private bool quiet;

            public SystemConsole( bool quiet )
            {
                this.quiet = quiet;

                // In quiet mode the count is never touched, and Dispose returns early to match.
                if( !this.quiet )
                {
                    if( this.usingCount == 0 )
                    {
                        AllocConsole();
                    }

                    this.usingCount++;
                }
            }

            public void Dispose()
            {
                if( this.quiet )
                {
                    return;
                }
                this.usingCount--;

                // The key prompt keeps the console open until the user has read the output,
                // because FreeConsole closes the window.
                if( this.usingCount == 0 )
                {
                    Console.WriteLine("Press any key to continue.");
                    Console.ReadKey();
                    Program.SystemConsole.FreeConsole();
                }
            }
        }
    }
}
