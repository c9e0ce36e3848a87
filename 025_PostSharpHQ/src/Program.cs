/*
 * Command-line entry point of a helper program. With no arguments it opens the main window;
 * otherwise the first switch, after optional /v and /q prefixes, picks one action such as
 * uploading reports, asking about an error report, changing reporting settings, registering a
 * license, converting a project or opening a window on a given page. Windows go through
 * OpenWindow, which lets one instance per Windows account run, can first wait on a tray balloon,
 * and shows a splash screen until the WPF application has loaded. Usage ends the process, so each
 * case may index its arguments once its count check passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using PostSharp.HQ.Convert;
using PostSharp.HQ.Ceip;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.User;
using PostSharp.Sdk.Utilities;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

// ReSharper disable AssignNullToNotNullAttribute

namespace PostSharp.HQ
{
    public static class Program
    {
        /// <summary>
        /// Set by /q; while true, SystemConsole neither allocates nor frees a console.
        /// </summary>
        public static bool quiet = false;
        /// <summary>
        /// Signaled when the tray balloon closes or is clicked; ShowNotifyIcon blocks on it.
        /// </summary>
        private static readonly ManualResetEvent notifyIconClosed = new ManualResetEvent( false );

        /// <summary>
        /// Prints the syntax to a console and ends the process with exit code 1, so it never
        /// returns to its caller.
        /// </summary>
        private static void Usage()
        {
            using ( new SystemConsole() )
            {

                Console.WriteLine("Invalid command line: " + Environment.CommandLine);
                Console.WriteLine("Usage: ");
                Console.WriteLine("  PostSharp.HQ.exe [/v] /upload");
                Console.WriteLine("  PostSharp.HQ.exe [/v] /report <file>");
                Console.WriteLine("  PostSharp.HQ.exe /reset");
                Console.WriteLine("  PostSharp.HQ.exe /disable");
                Console.WriteLine("  PostSharp.HQ.exe /ceip");
                Console.WriteLine("  PostSharp.HQ.exe /notify-ceip");
                Console.WriteLine("  PostSharp.HQ.exe /license");
                Console.WriteLine("  PostSharp.HQ.exe /register-all <license>");
                Console.WriteLine("  PostSharp.HQ.exe /notify-license <message> <severity>");
                Console.WriteLine("  PostSharp.HQ.exe /convert <project> [<map>]");
                Console.WriteLine("  PostSharp.HQ.exe /remove <project>");
                Console.WriteLine("  PostSharp.HQ.exe /vsx");
                Console.WriteLine("  PostSharp.HQ.exe /check-vsx");
                Console.WriteLine("  PostSharp.HQ.exe /need-license");
            }

            // Because the process ends here, code after a failed argument check in Main never
            // runs.
            Environment.Exit(1);
        }

        /// <summary>
        /// The WPF windows and the WinForms dialog both need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main( string[] args )
        {
            if (args.Length == 0)
            {
                // Normal startup.
                OpenWindow(MainWindowInitialPage.Default, false, null, null, ToolTipIcon.None);
                return;
            }

            // Tracing is switched on only for command-line runs, not for the plain startup above.
            VsxInstaller.EnableTracing();


            // Copied to a list so the prefix flags can be removed and every command is then read
            // from index 0.
            List<string> argumentList = new List<string>( args );

            // Handle the /v flag meaning verbose.
            SystemConsole console = null;
            // /v must come before /q; the console it opens stays up for the whole command and is
            // disposed in the finally block.
            if ( argumentList[0].ToLowerInvariant() == "/v" )
            {
                console = new SystemConsole();
                argumentList.RemoveAt( 0 );
            }

            //Handle the /q falg meaning "quiet mode" when executed by VSX
            if ( argumentList[0].ToLowerInvariant() == "/q" )
            {
                quiet = true;
                argumentList.RemoveAt( 0 );
            }

            try
            {
                // Each case checks its exact argument count first; /convert, for example, accepts
                // two or three items, the third being the map.
                switch ( argumentList[0].ToLowerInvariant() )
                {
                    case "/upload":
                        if ( argumentList.Count != 1 )
                        {
                            Usage();
                        }
                        new UploadManager().PerformMaintenance();
                        break;

                    case "/report":
                        if ( argumentList.Count != 2 )
                        {
                            Usage();
                        }
                        ReportProblem( argumentList[1] );
                        break;

                    case "/reset":
                        if ( argumentList.Count != 1 )
                        {
                            Usage();
                        }
                        using ( new SystemConsole() )
                        {
                            Reset();
                        }
                        break;

                    case "/disable":
                        if ( argumentList.Count != 1 )
                        {
                            Usage();
                        }
                        Disable();
                        break;

                    case "/ceip":
                        if ( argumentList.Count != 1 )
                        {
                            Usage();
                        }
                        OpenWindow(MainWindowInitialPage.CeipOptions, false, null, null, ToolTipIcon.None);
                        break;

                    case "/notify-ceip":
                        if ( argumentList.Count != 1 )
                        {
                            Usage();
                        }
                        OpenWindow( MainWindowInitialPage.CeipOptions, true, "Help Improve PostSharp",
                                   "Join the Customer Experience Improvement Program and help improve the quality, reliability, and performance of PostSharp.",
                                   ToolTipIcon.Info );
                        break;

                    case "/license":
                        if ( argumentList.Count != 1 )
                        {
                            Usage();
                        }
                        OpenWindow( MainWindowInitialPage.License, false, null, null, ToolTipIcon.None );
                        break;

                    case "/need-license":
                        if (argumentList.Count != 1)
                        {
                            Usage();
                        }
                        OpenWindow(MainWindowInitialPage.NeedLicense, false, null, null, ToolTipIcon.None);
                        break;

                    case "/register-all":
                        if ( argumentList.Count != 2 )
                        {
                            Usage();
                        }
                        // The second argument is the license; the true flag is passed straight to
                        // RegisterLicense.
                        UserLicenseManager.RegisterLicense( argumentList[1], true );
                        break;

                    case "/notify-license":
                        if ( argumentList.Count != 3 )
                        {
                            Usage();
                        }

                        string message = argumentList[1];
                        ToolTipIcon icon;

                        // The severity is case-insensitive; warning and error also invite a click
                        // in the balloon text, while info leaves the message as given.
                        switch ( argumentList[2].ToLowerInvariant() )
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
                                Usage();
                                // Usage already exits; the return only lets the compiler see icon
                                // as assigned on every path.
                                return;
                        }

                        OpenWindow( MainWindowInitialPage.License, true, "Check Your PostSharp License", message, icon );
                        break;

                    case "/convert":
                        if ( argumentList.Count != 2 && argumentList.Count != 3 )
                        {
                            Usage();
                        }
                        // A missing map is passed as null, so Convert applies no map.
                        Convert( argumentList[1], argumentList.Count == 3 ? argumentList[2] : null, false );
                        break;

                    case "/remove":
                        if ( argumentList.Count != 2 )
                        {
                            Usage();
                        }
                        // The same conversion with the remove flag set and no map.
                        Convert( argumentList[1], null, true );
                        break;

                    case "/vsx":
                        if (argumentList.Count != 1)
                        {
                            Usage();
                        }
                        // The wizard is shown in the taskbar and goes through the same
                        // single-instance OpenWindow path.
                        SetupWizard wizard = new SetupWizard( SetupWizardFlow.InstallVsx );
                        wizard.ShowInTaskbar = true;
                        OpenWindow(wizard, false, null, null, ToolTipIcon.None);
                        break;

                    case "/first-setup":
                        OpenSplashScreen();
                        if (argumentList.Count != 1)
                        {
                            Usage();
                        }
                        // The current user's key is tried before the all-users key; the window
                        // opens only when both are null or the installer suggests an action, and
                        // otherwise no window is opened.
                        if ((UserLicenseManager.CurrentUserLicenseKey ??
                                        UserLicenseManager.AllUsersLicenseKey) == null ||
                                       VsxInstaller.GetSuggestedAction(true, false) != VsxInstallerAction.None)
                        {
                            OpenWindow(MainWindowInitialPage.FirstSetup, false, null, null, ToolTipIcon.None);
                        }
                        break;


                    default:
                        Usage();
                        break;
                }
            }
            finally
            {   
                // Disposing the /v console lowers the shared count and, when it reaches zero,
                // waits for a key before freeing the console.
                if (console != null)
                {
                    console.Dispose();
                }
            }
        }

        /// <summary>
        /// Shows the report dialog inside App.InExceptionHandling, then either queues the report
        /// for upload or deletes the file.
        /// </summary>
        static void ReportProblem( string reportFile )
        {
            bool report;
            string email;
            using (App.InExceptionHandling())
            {
                ExceptionForm.Display(reportFile, out report, out email);

                if (report)
                {
                    // Change the status of the corresponding issue.
                    string id = Path.GetFileNameWithoutExtension(reportFile);
                    // For a report named exception-ab12-x.xml the id is exception-ab12-x and hash
                    // captures ab12, because the character class stops at the next dash; a name
                    // that does not match skips the status change but is still uploaded.
                    Match match = Regex.Match(id, "exception-(?<hash>[a-zA-Z0-9]+)-.*");
                    if (match.Success)
                    {
                        string hash = match.Groups["hash"].Value;
                        // Marks the matching issue as one that must be sent; the result of the Try
                        // call is not checked.
                        UserSettings.TryChangeIssueStatus(hash, ReportingStatus.MustSend);
                    }

                    // Report.
                    UploadManager manager = new UploadManager();
                    if (!String.IsNullOrEmpty(email))
                    {
                        // The address travels as a separate email.txt entry next to the report.
                        manager.EnqueueContent("email.txt", email);
                    }

                    manager.EnqueueFile(reportFile, true);
                    // Processes the upload queue right away in this run.
                    manager.PerformMaintenance();
                }
                else
                {
                    // If not, just delete the file.
                    File.Delete(reportFile);
                }
            }
        }



        /// <summary>
        /// Convenience overload that wraps the requested page in a new MainWindow.
        /// </summary>
        static void OpenWindow( MainWindowInitialPage initialPage, bool notify, string toolTipTitle, string toolTipMessage, ToolTipIcon toolTipIcon )
        {
            OpenWindow(new MainWindow( initialPage ), notify, toolTipTitle, toolTipMessage,toolTipIcon);
        }

        /// <summary>
        /// Shared by OpenSplashScreen and CloseSplashScreen; null means no splash is open.
        /// </summary>
        static SplashScreen splashScreen;

        private static void OpenSplashScreen()
        {
            // A second call, as /first-setup followed by OpenWindow makes, keeps the splash
            // already open.
            if (splashScreen != null) return;

            splashScreen = new SplashScreen();
            splashScreen.Open();
        } 

        static void OpenWindow(Window window, bool notify, string toolTipTitle, string toolTipMessage, ToolTipIcon toolTipIcon)
        {
            // Create a mutex to prevent two instances of the same MainWindow.
            string windowsIdentity = WindowsIdentity.GetCurrent().Name;
            // Every backslash, including the one in a DOMAIN\account identity, becomes an
            // underscore and _Options is appended, so each Windows account gets its own mutex.
            string mutexName = (windowsIdentity + "_BrineMex\\PostSharp 2.1\\Feedback").Replace("\\", "_") +
                               "_Options";

            // The constructor requests ownership; when another process already holds the mutex,
            // WaitOne(0) fails at once instead of waiting. The using block spans app.Run, so the
            // mutex stays held while the window is open.
            using ( Mutex mutex = new Mutex( true, mutexName ) )
            {
                if ( !mutex.WaitOne(0) )
                {
                    Console.WriteLine("Another instance of the same program is already running.");
                    return;
                }

                // In notify mode the window opens only if the user clicks the balloon or tray
                // icon; a balloon that simply closes ends the command.
                if (notify && !ShowNotifyIcon(toolTipTitle, toolTipMessage, toolTipIcon))
                {
                    return;
                }

                OpenSplashScreen();
                App app = new App();
                // Queued at Loaded priority, so the splash stays up until the dispatcher reaches
                // loaded-level work after Run starts.
                app.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(CloseSplashScreen));
                app.InitializeComponent();

                // Activation is queued so it runs once Run has started the message loop and shown
                // the window.
                window.Dispatcher.BeginInvoke(new Action(() => window.Activate()));
                // Blocks until the application shuts down.
                app.Run(window);
            }
        }

        private static void CloseSplashScreen()
        {
            if (splashScreen != null)
            {
                splashScreen.Close();
                splashScreen = null;
            }
        }

        /// <summary>
        /// Turns both error and usage reporting off and clears the address, with no console output.
        /// </summary>
        static void Disable()
        {
            UserSettings.ErrorReportingAction = ReportingAction.No;
            UserSettings.UsageReportingAction = ReportingAction.No;
            UserSettings.Email = "";

        }

        /// <summary>
        /// Returns both reporting choices to Ask, so the next error shows the dialog again, and
        /// clears the address.
        /// </summary>
        static void Reset()
        {
            UserSettings.ErrorReportingAction = ReportingAction.Ask;
            UserSettings.UsageReportingAction = ReportingAction.Ask;
            UserSettings.Email = "";
        }

        /// <summary>
        /// Written by the click handler and read after the wait; volatile keeps that read from
        /// using a stale value.
        /// </summary>
        static volatile bool notifyIconClicked;

        static NotifyIcon notifyIcon;
        /// <summary>
        /// Shows a tray icon with a balloon and blocks the calling thread until the balloon closes
        /// or the user clicks; returns true only for a click.
        /// </summary>
        static bool ShowNotifyIcon( string toolTipTitle, string toolTipMessage, ToolTipIcon toolTipIcon )
        {
            notifyIcon = new NotifyIcon
                             {
                                 Icon = Pictures.PostSharpIcon,
                                 BalloonTipText = toolTipMessage,
                                 BalloonTipTitle = toolTipTitle,
                                 BalloonTipIcon = toolTipIcon,
                                 Visible = true
                             };


            notifyIcon.BalloonTipClicked +=
                ( sender, args ) => OnBalloonClicked();

            notifyIcon.Click +=
                ( o, eventArgs ) => OnBalloonClicked();

            notifyIcon.BalloonTipClosed +=
                NotifyIconOnBalloonTipClosed;

            // The timeout is in milliseconds, so 30000 asks for thirty seconds.
            notifyIcon.ShowBalloonTip( 30000 );
            notifyIconClosed.WaitOne();
            return notifyIconClicked;
        }

        static void NotifyIconOnBalloonTipClosed( object sender, EventArgs eventArgs )
        {
            notifyIconClosed.Set();
        }

        /// <summary>
        /// Records the click, hides and disposes the icon, and releases the waiting thread.
        /// </summary>
        static void OnBalloonClicked()
        {
            notifyIconClicked = true;
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            notifyIconClosed.Set();
        }

        static void Convert( string projectFileName, string map, bool remove )
        {
            // Parent of the folder holding the running executable; for C:\Tools\bin\X.exe it is
            // C:\Tools.
            string postSharpAssemblyPath =
                Path.GetFullPath(Path.Combine(
                                            Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "..")
                );

            // The console stays open through the conversion and waits for a key when disposed, so
            // the output and any error can be read.
            using ( SystemConsole console = new SystemConsole() )
            {
                try
                {
                    ProjectConverter converter = new ProjectConverter( postSharpAssemblyPath, Console.Out );

                    if ( map != null )
                    {
                        converter.Map( map );
                    }

                    converter.ProcessProject( projectFileName, true, remove );
                }
                catch ( Exception e )
                {
                    // Errors are printed rather than rethrown, so the command still ends normally.
                    Console.WriteLine( e.ToString() );
                }
            }
        }
    }
}
