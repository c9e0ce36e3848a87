/*
 * Runs the settings UI: Main hands the command line to MainCore, which dispatches on the first
 * argument, compared case-insensitively, to open the main window, a license or setup wizard, a
 * tray notification, an error-report dialog, or a console-only copy of installer files. Every
 * window goes through OpenApplication, which creates the App under a per-user named mutex, runs
 * the supplied action and closes the splash screen once a window has loaded. Most commands call
 * InitializeTrace first, so a versioned log in the temp folder records the arguments with license
 * values masked. Invalid command lines end in a usage printer that exits the process with code 1.
 */
namespace PostSharp.Settings
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Runtime.InteropServices;
    using global::System.Security.Principal;
    using global::System.Text.RegularExpressions;
    using global::System.Threading;
    using global::System.Windows;
    using global::System.Windows.Forms;
    using PostSharp.Core;
    using PostSharp.Patterns.Diagnostics;
    using PostSharp.Settings.Ceip;
    using PostSharp.Settings.CompiledImages;
    using PostSharp.Settings.Licensing;
    using PostSharp.Settings.Vsx;
    using PostSharp.Settings.Wizard;
    using PostSharp.Settings.Wizard.Progress;
    using PostSharp.Sdk;
    using PostSharp.Sdk.User;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;

    [ThreadAffine]
    public partial class ProgramUi
    {

        /// <summary>
        /// Set only by OpenSplashScreen and cleared by CloseSplashScreen, so a null value means no
        /// splash is showing.
        /// </summary>
        [Reference]
        private SplashScreen splashScreen;



        /// <summary>
        /// Prints the command syntax inside a SystemConsole, then ends the process, so any code
        /// after a call to it in MainCore is never reached.
        /// </summary>
        private void DescribeUsage()
        {
            using (new SystemConsole(false))
            {
                Console.WriteLine("Invalid command line: " + Environment.CommandLine);
                Console.WriteLine("Usage: ");
                Console.WriteLine("  PostSharp.Settings.UI.exe /report <file>");
                Console.WriteLine("  PostSharp.Settings.UI.exe /license");
                Console.WriteLine("  PostSharp.Settings.UI.exe /notify-license <message> <severity> [<url>]");
                Console.WriteLine("  PostSharp.Settings.UI.exe /need-license");
                Console.WriteLine("  PostSharp.Settings.UI.exe /installcompiledimagesui");
                Console.WriteLine("  PostSharp.Settings.UI.exe /setup [[/license <license>] | [/license-all <license>]] [/ceip]");
                Console.WriteLine("  PostSharp.Settings.UI.exe /install-tools");

            }

            Environment.Exit(1);
        }


        /// <summary>
        /// Same pattern as DescribeUsage, but prints the self-extracting installer syntax used by
        /// the /setup path.
        /// </summary>
        private void DescribeSfxUsage()
        {
            using (new SystemConsole(false))
            {
                Console.WriteLine("Invalid command line: " + Environment.CommandLine);
                Console.WriteLine("Usage: ");
                Console.WriteLine("  /extract <absolute path>");
                Console.WriteLine("  /quiet [[/license <license>] | [/license-all <license>]] [/ceip]");

            }

            Environment.Exit(1);
        }


        /// <summary>
        /// The WPF and Windows Forms UI opened below needs a single-threaded apartment on the main
        /// thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {

            try
            {
                // Registered before any command runs, so exception reports produced later carry
                // this application name and version.
                ExceptionPackager.SetApplicationInfo("PostSharp.Setting.UI", ApplicationInfo.Version, null);

                var exitCode = new ProgramUi().MainCore(args);
                TraceUtility.TraceInformation("{0}, ExitCode: {1}", DateTime.Now, exitCode);
                return exitCode;
            }
            catch (UserException ex)
            {
                // Only UserException is handled here; it is traced, printed and mapped to exit
                // code 10007, while any other exception leaves Main unhandled.
                TraceUtility.TraceError(ex.ToString());

                Console.WriteLine("Error: {0}", ex.Message);
                return 10007;

            }
        }



        /// <summary>
        /// Returns 0 for every branch that completes, including a /report call with the wrong
        /// number of arguments, because usage errors exit the process directly instead of
        /// returning.
        /// </summary>
        private int MainCore(string[] args)
        {
            // Runs before any branch, so every command sees the directory of this assembly as the
            // program path.
            this.SetPostSharpPaths();

            if (args.Length == 0)
            {
                InitializeTrace(args);

                UserInfo.BeginGetUserInfo();

                this.OpenMainWindow(MainWindowInitialPage.Default, false, null, null, ToolTipIcon.None, null);
                return 0;
            }

            // Only args[0] is lowercased; later arguments are compared as given.
            switch (args[0].ToLowerInvariant())
            {
                case "/report":
                    // A /report call without exactly one file argument falls through to return 0
                    // without printing usage.
                    if (args.Length != 2)
                        break;

                    this.ReportProblem(args[1]);
                    break;

                case "/license":
                    InitializeTrace(args);

                    if (args.Length != 1)
                    {
                        this.DescribeUsage();
                        break;
                    }

                    UserInfo.BeginGetUserInfo();

                    this.OpenMainWindow(MainWindowInitialPage.License, false, null, null, ToolTipIcon.None, null);
                    break;

                case "/need-license":
                    InitializeTrace(args);

                    if (args.Length != 1)
                    {
                        this.DescribeUsage();
                        break;
                    }

                    UserInfo.BeginGetUserInfo();

                    // Opens a license wizard on its own, without the main window.
                    this.OpenWindow(new WizardWindow(new LicenseProcess(true) ) { Title = "PostSharp License", ShowInTaskbar = true });
                    break;

                case "/notify-license":
                    InitializeTrace(args);

                    // Needs the message and severity, plus an optional URL, so it accepts three or
                    // four arguments.
                    if (args.Length < 3 || args.Length > 4)
                    {
                        this.DescribeUsage();
                        break;
                    }

                    string message = args[1];

                    ToolTipIcon toolTipIcon;

                    string icon = args[2].ToLowerInvariant();

                    // warning and error append a call to action to the balloon text, info leaves
                    // it unchanged, and any other value prints usage and exits.
                    switch (icon)
                    {
                        case "warning":
                            toolTipIcon = ToolTipIcon.Warning;
                            message = message + " Click here to remedy this situation.";
                            break;
                        case "error":
                            toolTipIcon = ToolTipIcon.Error;
                            message = message + " Click here to remedy this situation.";
                            break;
                        case "info":
                            toolTipIcon = ToolTipIcon.Info;
                            break;
                        default:
                            this.DescribeUsage();
                            return 0;
                    }

                    string url = null;
                    if (args.Length >=4 )
                    {
                        url = args[3];

                        // A URL is accepted only when it begins with one fixed prefix; anything
                        // else prints usage and exits.
                        if (!url.StartsWith("https://www.tools-vendor.example/links/") )
                        {
                            this.DescribeUsage();
                            return 0;
                        }

                    }

                    // notify = true shows a tray balloon instead of opening the window directly;
                    // the window passed with it starts on the License page.
                    this.OpenMainWindow(MainWindowInitialPage.License, true, "Check Your PostSharp License", message, toolTipIcon, url);
                    break;

                case "/setup":
                    this.Setup(args);
                    break;

                case "/prepare":
                    this.Prepare(args);
                    break;

                case "/installcompiledimagesui":
                    InitializeTrace(args);

                    if (args.Length != 1)
                    {
                        this.DescribeUsage();
                        break;
                    }

                    // Wraps the compiled-image installer in a ProgressProcess whose completion
                    // text says native images are compiled in the background.
                    this.OpenWindow(new WizardWindow(new ProgressProcess(new InstallCompiledImagesProcess(false), true, false)
                                                         {
                                                             CompletedMessage =
                                                                 ".NET Runtime Optimization Service will compile the native images in the background during the next couple of minutes. Your computer may be slowed down during this time."
                                                         })
                                         {
                                             Title = "Install compiled images for PostSharp",
                                             ShowInTaskbar = true
                                         });
                    break;

                default:
                    this.DescribeUsage();
                    break;
            }
            return 0;
        }



        /// <summary>
        /// Needs at least one argument after /prepare. It then builds a wizard from the words
        /// license, compiledImages and tools, matched case-sensitively against any element of args.
        /// If none applies, no window opens.
        /// </summary>
        private void Prepare(string[] args)
        {
            InitializeTrace(args);

            if (args.Length < 2)
            {
                this.DescribeUsage();
                return;
            }

            UserInfo.BeginGetUserInfo();

            this.OpenApplication(app =>
            {
                try
                {
                    List<IWizardProcess> processes = new List<IWizardProcess>();
                    // The flags carry state from one step to the next: addTitle passes to the step
                    // that follows license, and addCompleted records that compiledImages is
                    // present. For example, "/prepare license tools" gives LicenseProcess(false)
                    // and InstallToolsProcess(true, true) with no ProgressProcess wrapper.
                    bool addTitle = false;
                    bool addCompleted = false;

                    if (args.Contains("license"))
                    {
                        processes.Add(new LicenseProcess(false));
                        addTitle = true;
                    }

                    if (args.Contains("compiledImages"))
                    {
                        processes.Add(new InstallCompiledImagesProcess(addTitle));
                        addCompleted = true;
                        addTitle = false;
                    }

                    if (args.Contains("tools"))
                    {
                        var vsxUtilities = new VsxUtilities(new CompositeVsxRepository());
                        // When the tools are already present, no step is added and only the
                        // detection time is saved.
                        if (vsxUtilities.MustInstallVsx())
                            processes.Add(new InstallToolsProcess(addTitle, !addCompleted));
                        else
                        {
                            UserSettings.VsxDetectedTime = UserSettings.GetCurrentDateTime();
                            TraceUtility.TraceInformation("PostSharp vsix already installed.");
                        }
                    }

                    if (processes.Any())
                    {
                        IWizardProcess process;

                        // With compiledImages present the composite is wrapped in a
                        // ProgressProcess, just as the standalone /installcompiledimagesui command
                        // does.
                        if (!addCompleted)
                            process = new CompositeProgressProcess(processes.ToArray());
                        else
                            process = new ProgressProcess(new CompositeProgressProcess(processes.ToArray()), true, false);

                        var pageWizard = new WizardWindow(process)
                        {
                            Title = "PostSharp Configuration",
                            ShowInTaskbar = true
                        };

                        // Uses the overload that takes the App already created by OpenApplication,
                        // so no second mutex or App is created.
                        this.OpenWindow(app, pageWizard, topmost: true);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.OnException(ex);
                }

            });
        }



        /// <summary>
        /// Handles /setup in three ways: with no further arguments it runs the interactive wizard,
        /// with /extract it copies the installer files, and otherwise it validates the arguments
        /// and hands them to the command-line program.
        /// </summary>
        private void Setup(string[] args)
        {
            InitializeTrace(args);

            if (args.Length == 1)
            {
                TraceUtility.TraceInformation("Just one argument: starting interactive setup.");
                this.Setup();
                return;
            }

            // /extract needs exactly one path after it; with any other count it prints the
            // installer usage and exits.
            if (args.Length >= 2 && args[1].Equals("/extract", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length == 3)
                {
                    TraceUtility.TraceInformation("Extracting installer files.");
                    this.Extract(args[2]);
                }
                else
                {
                    TraceUtility.TraceInformation("Installer files extraction requested without target path.");
                    this.DescribeSfxUsage();
                }

                return;
            }

            var setupArguments = SetupCommandLineArguments.Parse(args);
            if (setupArguments.IsValid)
            {
                // Passes the original arguments, joined with spaces and followed by /wait, to the
                // command-line program, with elevation requested only when the parsed arguments
                // need it.
                var cliProcess = UserSettings.StartCliProgram(
                    string.Join(" ", args) + " /wait",
                    setupArguments.RequiresElevation,
                    true, 
                    true);

                if (cliProcess != null)
                {
                    TraceUtility.TraceInformation("Waiting for CLI.");
                    // Blocks until the command-line program finishes, so this process does not
                    // exit before setup is done.
                    cliProcess.WaitForExit();
                }
                else
                    TraceUtility.TraceWarning("Cannot start CLI.");
            }
            else
                this.DescribeSfxUsage();

        }



        /// <summary>
        /// Copies the top-level files from this assembly's directory into targetPath, creating it
        /// when needed. The SystemConsole wrapper shows the messages and waits for a key at the
        /// end.
        /// </summary>
        private void Extract(string targetPath)
        {
            using (new SystemConsole(false))
            {
                try
                {
                    // An empty path is rejected here, before any directory is created.
                    if (string.IsNullOrEmpty(targetPath))
                    {
                        TraceUtility.TraceInformation("targetPath is empty.");
                        Console.WriteLine("Error: target path cannot be empty.");
                        return;
                    }

                    if (!Directory.Exists(targetPath))
                    {
                        Directory.CreateDirectory(targetPath);
                    }

                    var extractedFilesPath = Path.GetDirectoryName(typeof(ProgramUi).Assembly.Location);

                    if (string.IsNullOrEmpty(extractedFilesPath))
                    {
                        TraceUtility.TraceInformation("extractedFilesPath is null or empty.");
                        Console.WriteLine("Error: Cannot extract installer files.");
                        return;
                    }

                    if (!Directory.Exists(extractedFilesPath))
                    {
                        TraceUtility.TraceInformation("Directory extractedFilesPath doesn't exists.");
                        Console.WriteLine("Error: Installer path {0} doesn't exist.", extractedFilesPath);
                        return;
                    }

                    // Directory.GetFiles returns only the files directly in the folder; subfolders
                    // are not copied.
                    foreach (string file in Directory.GetFiles(extractedFilesPath))
                    {
                        TraceUtility.TraceInformation("Processing file {0}.", file);
                        string fileName = Path.GetFileName(file);
                        if (string.IsNullOrEmpty(fileName))
                        {
                            Console.WriteLine("Error: no file name in {0}.", file);
                        }
                        else
                        {
                            Console.WriteLine("Extracting {0}", fileName);
                            try
                            {
                                // File.Copy without overwrite fails if the target file already
                                // exists; this catch reports that file and the loop goes on with
                                // the rest.
                                File.Copy(file, Path.Combine(targetPath, fileName));
                            }
                            catch (Exception e)
                            {
                                TraceUtility.TraceError(e.ToString());
                                Console.WriteLine(e.Message);
                            }
                        }
                    }
                }
                catch (PathTooLongException exception)
                {
                    // The outer handlers cover failures outside the per-file copy, such as
                    // creating the target directory or listing files; each one is traced and its
                    // message printed.
                    TraceUtility.TraceError(exception.ToString());
                    Console.WriteLine("Error: {0}", exception.Message);
                }
                catch (IOException exception)
                {
                    TraceUtility.TraceError(exception.ToString());
                    Console.WriteLine("Error: {0}", exception.Message);
                }
                catch (UnauthorizedAccessException exception)
                {
                    TraceUtility.TraceError(exception.ToString());
                    Console.WriteLine("Error: {0}", exception.Message);
                }
                catch (NotSupportedException exception)
                {
                    TraceUtility.TraceError(exception.ToString());
                    Console.WriteLine("Error: {0}", exception.Message);
                }
            }

        }



        /// <summary>
        /// Interactive setup shows a splash screen first; OpenApplication closes it when the wizard
        /// window loads or when another instance is found.
        /// </summary>
        private void Setup()
        {
            this.OpenSplashScreen();

            UserInfo.BeginGetUserInfo();

            this.OpenApplication(app =>
            {
                try
                {
                    IWizardProcess setupProcess = new SetupProcess(null, true);
                    WizardWindow pageWizard = new WizardWindow(setupProcess) { Title = "PostSharp Configuration", ShowInTaskbar = true };
                    this.OpenWindow(app, pageWizard, topmost: true);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.OnException(ex);
                }
            });

        }


        /// <summary>
        /// Adds a trace listener that writes to a versioned log file in the temp folder, writes a
        /// start line, and logs the arguments and the program paths.
        /// </summary>
        private static void InitializeTrace(string[] args)
        {
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(Path.GetTempPath(), string.Format("PostSharp.Settings.UI {0}.log", ApplicationInfo.Version.ToString()))));
            Trace.AutoFlush = true;
            TraceUtility.Sink = new TraceSink();

            TraceUtility.TraceInformation("----- PostSharp.Settings.UI starts at {0} ----------- ", DateTime.Now);

            if (args == null || args.Length < 1)
            {
                TraceUtility.TraceInformation("No command line arguments");
            }
            else
            {
                // The clone is masked, so args itself keeps the real values for the command that
                // follows.
                string[] loggedArgs = (string[]) args.Clone();
                // Masks each value that follows /license or /license-all; for example "/setup
                // /license ABC /ceip" is logged as "/setup /license *** /ceip".
                for (int i = 1; i < loggedArgs.Length; i++)
                {
                    if (string.Equals(loggedArgs[i - 1], "/license", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(loggedArgs[i - 1], "/license-all", StringComparison.OrdinalIgnoreCase))
                        loggedArgs[i] = "***";
                }

                TraceUtility.TraceInformation("Arguments: {0}", string.Join(" ", loggedArgs));
            }

            TraceUtility.TraceInformation("UiProgramPath: " + UserSettings.UiProgramPath);
            TraceUtility.TraceInformation("CliProgramPath: " + UserSettings.CliProgramPath);
        }



        /// <summary>
        /// Registers the directory holding this assembly as the only program path.
        /// </summary>
        private void SetPostSharpPaths()
        {
            string[] programPaths = new string[1] { Path.GetDirectoryName(typeof(ProgramUi).Assembly.Location) };
            UserSettings.SetPostSharpProgramPaths(programPaths);
        }



        /// <summary>
        /// Shows the report dialog. If the user submits, the report is marked Reported when its
        /// hash can be read from the file name, and the file is queued for upload along with the
        /// optional email. If the user declines, the file is deleted.
        /// </summary>
        private void ReportProblem(string reportFile)
        {
            using (App.InExceptionHandling())
            {
                bool submit;
                string email;
                ExceptionForm.Display(reportFile, out submit, out email);

                if (submit)
                {
                    // Try to figure out the hash from the file name.
                    var match = Regex.Match(Path.GetFileNameWithoutExtension(reportFile),
                                            @"exception-(?<hash>[a-zA-Z0-9]+)-.*");
                    // A file named "exception-ab12-x.zip" gives the hash "ab12"; a name that does
                    // not match only skips the status change.
                    if (match.Success)
                    {
                        UserSettings.TryChangeIssueStatus(match.Groups["hash"].Value, ReportingStatus.Reported);
                    }

                    // Process the exception report.
                    UploadManager manager = new UploadManager();
                    if (!string.IsNullOrEmpty(email))
                    {
                        manager.EnqueueContent("email.txt", email);
                    }
                    manager.EnqueueFile(reportFile, true);
                    // Called after both items are queued, so both are handled in this pass.
                    manager.PerformMaintenance();
                }
                else
                {
                    File.Delete(reportFile);
                }
            }
        }



        private void OpenMainWindow(MainWindowInitialPage initialPage, bool notify, string toolTipTitle, string toolTipMessage, ToolTipIcon toolTipIcon, string url)
        {
            this.OpenWindow(new MainWindow(initialPage), notify, toolTipTitle, toolTipMessage,
                            toolTipIcon, url: url);
        }



        /// <summary>
        /// Runs applicationAction on a new App only when this user holds no other instance's mutex.
        /// The mutex name is built from the Windows account name with every backslash replaced by
        /// an underscore.
        /// </summary>
        private void OpenApplication(Action<App> applicationAction)
        {
            // This mutex runs on a per-user basis.

            using (Mutex mutex = new Mutex(true, string.Concat(WindowsIdentity.GetCurrent().Name, @"_BrineMex\PostSharp 3\Feedback").Replace(@"\", "_") + "_Options"))
            {
                // WaitOne(0) returns at once: it is false when another process owns the mutex, and
                // then this instance stops after closing its splash screen.
                if (!mutex.WaitOne(0))
                {
                    this.CloseSplashScreen();
                    Console.WriteLine("Another instance of the same program is already running.");
                    return;
                }

                App app = new App();
                // Handlers must be attached before applicationAction opens a window, so the splash
                // closes on the first load.
                app.WindowLoaded += (a, b) => this.CloseSplashScreen();
                // Runs inside the using block, so the mutex is disposed only after the action
                // returns.
                applicationAction(app);
            }

        }




        /// <summary>
        /// Creates its own App through OpenApplication; use the overload that takes an App when
        /// already inside an OpenApplication callback.
        /// </summary>
        private void OpenWindow(Window window, bool notify = false, string toolTipTitle = null,
                                string toolTipMessage = null, ToolTipIcon toolTipIcon = ToolTipIcon.None, bool topmost = false, string url = null)
        {
            this.OpenApplication(app =>
            {
                if (notify)
                    app.ShowNotifyIcon(toolTipTitle, toolTipMessage, toolTipIcon, window, url);
                else
                    app.OpenWindow(window, topmost);
            });

        }


        /// <summary>
        /// Does the same as the overload above on an App the caller already holds, with no mutex
        /// check.
        /// </summary>
        private void OpenWindow(App app, Window window, bool notify = false, string toolTipTitle = null,
                                string toolTipMessage = null, ToolTipIcon toolTipIcon = ToolTipIcon.None, bool topmost = false, string url = null)
        {
            if (notify)
                app.ShowNotifyIcon(toolTipTitle, toolTipMessage, toolTipIcon, window, url);
            else
                app.OpenWindow(window, topmost);
        }



        /// <summary>
        /// Does nothing if a splash is already showing, so repeated calls open only one.
        /// </summary>
        private void OpenSplashScreen()
        {
            if (this.splashScreen != null)
                return;

            this.splashScreen = new SplashScreen();
            this.splashScreen.Open();
        }

        /// <summary>
        /// Clearing the field makes repeated calls harmless, since both the first window load and a
        /// failed mutex check call this method.
        /// </summary>
        private void CloseSplashScreen()
        {
            if (this.splashScreen != null)
            {
                this.splashScreen.Close();
                this.splashScreen = null;
            }
        }
    }
}
