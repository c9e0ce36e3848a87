/*
 * Runs a desktop settings tool from the command line. Main passes the arguments to MainCore, which
 * picks a mode from the first argument and shows a window, a tray notification, an
 * exception-report form or a usage text. The main, license and setup windows go through
 * OpenApplication, which takes a per-user named mutex, creates the App and runs a callback that
 * opens the window. A static cancellation token is registered at start and cancelled when the App
 * exits. Invalid arguments end in DescribeUsage, which prints to a temporary console and exits the
 * process with code 1.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.ErrorHandling;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.PostSharpIL;
using PostSharp.Settings.Profiling;
using PostSharp.Settings.Wizard;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using File = System.IO.File;

namespace PostSharp.Settings
{
    [ThreadAffine]
    public class ProgramUi
    {
        /// <summary>
        /// Shared between Main, which registers its token at startup, and OnAppExiting, which
        /// cancels it when the App raises Exit.
        /// </summary>
        static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Prints the usage text into a console allocated for this GUI process, then terminates the
        /// process.
        /// </summary>
        private void DescribeUsage()
        {
            // ReSharper disable once UnusedVariable
            using (var systemConsole = new SystemConsole(false))
            {
                Console.WriteLine( "Invalid command line: " + Environment.CommandLine );
                Console.WriteLine( "Usage: " );
                Console.WriteLine( "  PostSharp.Settings.UI.exe /report <file> [<exception-reporting-kind>]" );
                Console.WriteLine( "  PostSharp.Settings.UI.exe /license" );
                Console.WriteLine( "  PostSharp.Settings.UI.exe /notify-license <message> <severity> [<url>]" );
                Console.WriteLine( "  PostSharp.Settings.UI.exe /need-license" );
            }

            // The console is disposed first, which waits for a key press, so the user can read the
            // text. Because the process ends here with code 1, the "return 0" after each caller's
            // DescribeUsage call is never reached.
            Environment.Exit( 1 );
        }

        /// <summary>
        /// WPF and Windows Forms windows need the entry thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main( string[] args )
        {
            try
            {
                ApplicationClosingCancellation.RegisterToken( cancellationTokenSource.Token );

                var exitCode = new ProgramUi().MainCore( args );

                TraceUtility.TraceInformation( "{0}, ExitCode: {1}", DateTime.Now, exitCode );

                return exitCode;
            }
            catch (UserException exception)
            {
                TraceUtility.TraceError( exception.ToString(), Array.Empty<object>() );
                // ReSharper disable once ExceptionNotDocumented
                Console.WriteLine( "Error: {0}", exception.Message );
                // Only UserException is turned into exit code 10007 plus a console message; other
                // exceptions propagate out of Main.
                return 10007;
            }
        }

        int MainCore( string[] args )
        {
            if (args.Length == 0)
            {
                InitializeTrace( args );
                OpenMainWindow( MainWindowInitialPage.Default, false );
                return 0;
            }
            else
            {
                // The mode switch is case-insensitive, so "/LICENSE" and "/license" behave the
                // same.
                switch (args[0].ToLowerInvariant())
                {
                    case "/report":
                        // A "/report" with no file name returns 0 without opening the trace log.
                        if (args.Length < 2)
                        {
                            return 0;
                        }

                        // The optional third argument is the exception-reporting kind; it defaults
                        // to an empty string.
                        ReportProblem( args[1], args.Length > 2 ? args[2] : "");
                        return 0;

                    case "/license":
                        InitializeTrace( args );
                        if (args.Length > 1)
                        {
                            DescribeUsage();
                            return 0;
                        }

                        OpenMainWindow( MainWindowInitialPage.License, false );
                        return 0;
                    
                    case "/need-license":
                        InitializeTrace(args);
                        if (args.Length > 1)
                        {
                            DescribeUsage();
                            return 0;
                        }

                        // Single() throws unless exactly one registration manager exists. That
                        // exception is not a UserException, so Main does not catch it.
                        OpenWindow(
                            new WizardWindow( new LicenseProcess(
                                                     SettingsServices.Instance.LicenseManager.RegistrationManagers.Single(),
                                                     LicenseRegistrationProcessCustomizations.Empty,
                                                     true ) )
                                { Title = "PostSharp License" } );
                        return 0;

                    case "/notify-license":
                        InitializeTrace(args);
                        // Accepts the mode, a message, a severity and an optional URL, which is
                        // three or four arguments.
                        if ( args.Length < 3 || args.Length > 4)
                        {
                            DescribeUsage();
                            return 0;
                        }

                        string text = args[1];
                        ToolTipIcon icon;
                        // "warning" and "error" append the remedy sentence. "info" leaves the text
                        // as is, and "subscription-expiration" shows a warning icon without the
                        // sentence. Any other severity prints the usage text.
                        switch (args[2].ToLowerInvariant())
                        {
                            case "warning":
                                icon = ToolTipIcon.Warning;
                                text += " Click here to remedy this situation.";
                                break;

                            case "error":
                                icon = ToolTipIcon.Error;
                                text += " Click here to remedy this situation.";
                                break;

                            case "info":
                                icon = ToolTipIcon.Info;
                                break;

                            case "subscription-expiration":
                                icon = ToolTipIcon.Warning;
                                break;
                                
                            default:
                                DescribeUsage();
                                return 0;
                        }

                        string url = null;
                        if (args.Length >= 4)
                        {
                            url = args[3];
                            // A URL is passed on only when it starts with this fixed prefix; any
                            // other URL leads to the usage text.
                            if (!url.StartsWith("https://www.toolmaker.example/links/"))
                            {
                                DescribeUsage();
                                return 0;
                            }
                        }

                        // With notify set, the main window is attached to a tray icon and balloon
                        // instead of being opened directly.
                        OpenMainWindow( MainWindowInitialPage.License, true, "Check Your PostSharp License", text, icon, url);
                        return 0;

                    // Uses break rather than return, so control reaches the final return 0.
                    case "/prepare":
                        Prepare(args);
                        break;

                    case "/installcompiledimagesui":
                        Console.WriteLine("This feature was removed from PostSharp.");
                        break;

                    default:
                        DescribeUsage();
                        return 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Handles "/prepare", which needs at least one argument after the mode and opens the setup
        /// wizard inside a guarded App.
        /// </summary>
        void Prepare(string[] args)
        {
            InitializeTrace( args );

            if ( args.Length < 2 )
            {
                DescribeUsage();
                return;
            }

            OpenApplication(
                app =>
                {
                    try
                    {
                        // This is an exact, case-sensitive match against every argument. For
                        // example, "/prepare license" opens only the license part, and "/prepare
                        // License" opens neither.
                        var openLicense = args.Contains("license");
                        var openNuGet = args.Contains("tools");

                        // When neither word is given, the callback returns without showing
                        // anything.
                        if (!openLicense && !openNuGet)
                        {
                            return;
                        }

                        var setupProcess = new SetupWizardProcess(openLicense, openNuGet);

                        var window = new WizardWindow(
                                setupProcess
                                )
                            { Title = "PostSharp Configuration" };

                        // Uses the overload that takes the App, because this code already runs
                        // inside the OpenApplication callback and holds its mutex.
                        OpenWindow(app, window, topmost: true);

                        // Runs only after OpenWindow returns.
                        WelcomePageHelper.OpenWelcomePageAfterFirstActivation(WebLinks.NuGetWelcomeAfterFirstActivation);
                    }
                    catch (Exception ex)
                    {
                        // ReSharper disable once ExceptionNotDocumented
                        ExceptionHandler.OnException(ex);
                    }
                } );
        }

        /// <summary>
        /// Attaches a file trace listener in the temp folder and logs the arguments and program
        /// paths. Each call adds another listener.
        /// </summary>
        private static void InitializeTrace( string[] args )
        {
            var traceWriter = new TextWriterTraceListener( Path.Combine( Path.GetTempPath(), string.Format( "PostSharp.Settings.UI {0}.log", "2026.0.18.0") ));
            Trace.Listeners.Add( traceWriter );
            // Auto-flush writes each entry out immediately, so the log is complete even when
            // DescribeUsage ends the process abruptly.
            Trace.AutoFlush = true;
            TraceUtility.Sink = new TraceSink();
            TraceUtility.TraceInformation( "----- PostSharp.Settings.UI starts at {0} ----------- ", DateTime.Now );
            if ( args == null || args.Length < 1 )
            {
                TraceUtility.TraceInformation( "No command line arguments" );
            }
            else
            {
                TraceUtility.TraceInformation( "Arguments: {0}", string.Join( " ", args ) );
            }

            TraceUtility.TraceInformation( "UiProgramPath: " + UserSettings.UiProgramPath );
            TraceUtility.TraceInformation( "CliProgramPath: " + UserSettings.CliProgramPath );
        }

        /// <summary>
        /// Shows the exception report form for reportFile. If the user accepts, the report is
        /// marked and queued for upload; if they decline, the file is removed.
        /// </summary>
        void ReportProblem( string reportFile, string exceptionReportingKind )
        {
            using ( App.InExceptionHandling() )
            {
                if ( ExceptionReportingForm.Display( reportFile, exceptionReportingKind ) )
                {
                    // For example, "exception-3f9a-x.xml" gives "exception-3f9a-x", and the group
                    // captures "3f9a" because the character class stops at the dash.
                    var match = Regex.Match( Path.GetFileNameWithoutExtension( reportFile ), "exception-(?<hash>[a-zA-Z0-9]+)-.*" );
                    if ( match.Success )
                    {
                        // The issue status is changed only when the file name matches the pattern;
                        // the upload below happens either way.
                        UserSettings.TryChangeIssueStatus( match.Groups["hash"].Value, ReportingStatus.MustSend );
                    }
                    
                    // Here we are in an other process than post-sharp.exe. We can do post-processing.
                    
                    var queue = new UploadManager();
                    // The file is queued first, so that PerformMaintenance can process it together
                    // with anything already in the queue.
                    queue.EnqueueFile( reportFile, true );
                    queue.PerformMaintenance();                    
                }
                else
                {
                    // A declined report is not kept on disk.
                    File.Delete( reportFile );                
                }
            }
        }

      

        /// <summary>
        /// Creates the main window on the chosen page and forwards the notification settings to the
        /// OpenWindow overload that starts its own App.
        /// </summary>
        private void OpenMainWindow( MainWindowInitialPage initialPage, bool notify, string toolTipTitle = null, string toolTipMessage = null,
                                     ToolTipIcon toolTipIcon = ToolTipIcon.None, string url = null)
        {
            OpenWindow( new MainWindow(initialPage), notify, toolTipTitle, toolTipMessage, toolTipIcon, url: url);
        }


        /// <summary>
        /// Hooked to App.Exit in OpenApplication; it cancels the token that Main registered.
        /// </summary>
        [Pure]
        void OnAppExiting()
        {
            // Signal cancellation to in progress operations (for example, ListRepositories).
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Runs applicationAction with a new App only if no other instance holds the mutex for the
        /// same Windows user.
        /// </summary>
        void OpenApplication(Action<App> applicationAction)
        {
            var userName = WindowsIdentity.GetCurrent().Name;
            var mutexName =$"{userName}_BrineMex\\PostSharp 3\\Feedback".Replace( "\\", "_" ) + "_Options";
            using (var mutex = new Mutex( true, mutexName))
            {
                // A zero timeout means a second instance does not wait: it prints a message and
                // returns without creating an App.
                if (!mutex.WaitOne(0))
                {
                    Console.WriteLine("Another instance of the same program is already running.");
                    return;
                }

                var app = new App();

                // Subscribes before the action runs, so exiting the App always cancels the shared
                // token.
                app.Exit += ( _, _ ) => OnAppExiting();

                // The mutex stays held until the action returns, because it is disposed only at
                // the end of the using block.
                applicationAction?.Invoke(app);
            }
        }

        /// <summary>
        /// Opens the window in a newly created, mutex-guarded App, either directly or behind a tray
        /// notification.
        /// </summary>
        void OpenWindow(Window window, bool notify = false, string toolTipTitle = null, string toolTipMessage = null,
            ToolTipIcon toolTipIcon = ToolTipIcon.None, bool topmost = false, string url = null)
        {
            OpenApplication(app =>
            {
                if (notify)
                {
                    app.ShowNotifyIcon(toolTipTitle, toolTipMessage, toolTipIcon, window, url);
                }
                else
                {
                    app.OpenWindow(window, topmost);
                }
            });
        }

        /// <summary>
        /// Same choice as the other overload, but it uses an existing App, so it adds no second
        /// mutex or App.
        /// </summary>
        void OpenWindow(App app, Window window, bool notify = false, string toolTipTitle = null, string toolTipMessage = null,
            ToolTipIcon toolTipIcon = ToolTipIcon.None, bool topmost = false, string url = null)
        {

            if (notify)
            {
                app.ShowNotifyIcon( toolTipTitle, toolTipMessage, toolTipIcon, window, url );
            }
            else
            {
                app.OpenWindow(window, topmost);
            }

        }

        /// <summary>
        /// Gives this GUI process a Win32 console for as long as the object lives, unless quiet is
        /// set.
        /// </summary>
        [ThreadAffine]
        private class SystemConsole : IDisposable
        {
            private readonly bool quiet;
            /// <summary>
            /// Pairs AllocConsole with FreeConsole: the console is allocated at zero and
            /// incremented, then decremented and freed on returning to zero. It is an instance
            /// field, so each new object starts at zero.
            /// </summary>
            private int usingCount;

            [DllImport( "kernel32.dll" )]
            private static extern bool FreeConsole();

            [DllImport( "kernel32.dll" )]
            private static extern bool AllocConsole();

            public SystemConsole( bool quiet )
            {
                this.quiet = quiet;

                // In quiet mode nothing is allocated, and Dispose returns immediately to match.
                if ( !this.quiet )
                {
                    if ( usingCount == 0 )
                    {
                        AllocConsole();
                    }

                    this.usingCount++;
                }
            }

            public void Dispose()
            {
                if (this.quiet)
                {
                    return;
                }

                this.usingCount--;

                if ( usingCount == 0 )
                {
                    // Waits for a key before freeing the console; otherwise the window would close
                    // before the user reads the output.
                    Console.WriteLine( "Press any key to continue." );
                    Console.ReadKey();
                    FreeConsole();                        
                }
            }
        }
    }
}
