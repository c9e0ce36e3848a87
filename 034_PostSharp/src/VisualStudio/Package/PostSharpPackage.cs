/*
 * Hosts the Visual Studio package that connects the IDE to the extension's services. Initialize
 * collects the shell, DTE and async service provider. If DTE is already present, it continues
 * straight into IDE initialization; if not, it registers for shell property change events. Later
 * steps set up tracing, write diagnostic lines, start the auto-start services from the imported
 * service set, and create the initialization state and tool window manager. Small handlers open
 * documentation, samples, blog and Stack Overflow links from menu commands.
 */
using System;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using EnvDTE80;
using Microsoft;
using Microsoft;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Package.View;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.View.PropertyPages;
using Task = System.Threading.Tasks.Task;
using PostSharp.VisualStudio.Utils;
using PostSharp.Settings;
using PostSharp.Settings.Utilities;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Services;
using Microsoft.VisualStudio.ComponentModelHost;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Recording;
using Microsoft.VisualStudio;
using PostSharp.Sdk.Diagnostics;
using PostSharp.Extensibility;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Build.Execution;
using PostSharp.VisualStudio.View.Options.General;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    /// </para>
    /// </remarks>
    public sealed partial class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents, IAttachable
    {
        [Reference]
        private PropertyPageFactory propertyPageFactory;
        public static PostSharpPackage Instance = null;
        [Reference]
        private PostSharpPackageUtils packageUtils;
        #region Content menu commands
        [Reference]
        private MenuCommand mainMenuCommand;
        [Reference]
        private MenuCommand menuItemAspectExplorer;
        [Reference]
        private MenuCommand menuItemMetrics;
        [Reference]
        private MenuCommand menuItemShowOptions;
        #endregion

        /// <summary>
        /// Assigned in OnIdeInitializedExAsync with a task that is already complete, so awaiting it
        /// yields the manager at once; it stays null until that method has run.
        /// </summary>
        public AsyncRef<ToolWindowManager> toolWindowManager { get; private set; }

        [Reference]
        private DTE2 dte;

        [Reference]
        private IVsShell shell;

        /// <summary>
        /// Cookie returned by IVsShell.AdviseShellPropertyChanges; it identifies this subscription
        /// so it can later be removed with UnadviseShellPropertyChanges. It is only set when DTE
        /// was null during Initialize.
        /// </summary>
        private uint adviseShellPropertyChangesCookie;

        [Reference]
        private Microsoft.VisualStudio.Shell.IAsyncServiceProvider asyncServiceProvider;

        /// <summary>
        /// Always CancellationToken.None, so work that observes this token is never cancelled by
        /// it.
        /// </summary>
        internal CancellationToken DisposalToken
        {
            get { return CancellationToken.None; }
        }

        /// <summary>
        /// Looks for a ComponentModelCache folder relative to the package directory, first two
        /// levels up and then four levels up. For example, a package in X\A\B resolves to
        /// X\ComponentModelCache if that folder exists. If neither folder exists, it builds a
        /// per-version path from dte.Version, which requires dte to be non-null. That path keeps
        /// the %LocalAppData% token unexpanded.
        /// </summary>
        private string GetComponentModelCachePath()
        {
            var relativeCachePath = Path.Combine(PackageModule.PackageDirectory, @"..\..\ComponentModelCache");
            if (System.IO.Directory.Exists(relativeCachePath))
            {
                return (new DirectoryInfo(relativeCachePath)).FullName;
            }
            else
            {
                relativeCachePath = Path.Combine(PackageModule.PackageDirectory, @"..\..\..\..\ComponentModelCache");
                if (System.IO.Directory.Exists(relativeCachePath))
                {
                    return (new DirectoryInfo(relativeCachePath)).FullName;
                }
                else
                {
                    return @"%LocalAppData%\Microsoft\VisualStudio\" + dte.Version + @"\ComponentModelCache";
                }
            }
        }

        /// <summary>
        /// The order of steps matters. Services are resolved first because both branches use shell
        /// and dte. base.Initialize runs last.
        /// </summary>
        protected override void Initialize()
        {
            asyncServiceProvider = AsyncServiceProvider.GlobalProvider;
            shell = (IVsShell) this.GetService(typeof (SVsShell));
            dte = (DTE2) this.GetService(typeof (SDTE));

            this.InstallFxcopPropertyPage();

            // With no DTE yet, this instance is registered as the IVsShellPropertyEvents listener
            // and the cookie is stored. OnIdeInitialized is not called on this path.
            if (dte == null)
            {
                TraceUtility.TraceInformation("DTE is not yet initialized.");

                uint handle;
                ExceptionHandler.ThrowOnFailure(shell.AdviseShellPropertyChanges((IVsShellPropertyEvents)this, out handle), "IVsShell.AdviseShellPropertyChanges failed.");
                this.adviseShellPropertyChangesCookie = handle;
            }
            else
            {
                this.OnIdeInitialized();
            }

            base.Initialize();
        }

        #region Register NuGet source

        /// <summary>
        /// Writes the NuGet config file under %ProgramData%\NuGet\Config only when it does not
        /// exist yet, so an existing file is never overwritten. If ProgramData is unset or empty,
        /// nothing happens.
        /// </summary>
        private void RegisterNuGetSource()
        {
            var programDataPath = Environment.GetEnvironmentVariable("ProgramData");

            if (!string.IsNullOrEmpty(programDataPath))
            {
                var nuGetConfigDirectory = Path.Combine(programDataPath, "NuGet", "Config");
                var nuGetConfigFile = Path.Combine(nuGetConfigDirectory, "nuget-postsharp.config");
                try
                {
                    if (!File.Exists(nuGetConfigFile))
                    {
                        if (!Directory.Exists(nuGetConfigDirectory))
                        {
                            Directory.CreateDirectory(nuGetConfigDirectory);
                        }

                        File.WriteAllText(nuGetConfigFile, OtherResources.NuGetSourceFile);
                    }
                }
                catch (Exception ex)
                {
                    // Any I/O failure is rethrown as an ApplicationException whose message names
                    // the target file, with the original exception kept as the inner one.
                    throw new ApplicationException(string.Format("Cannot create file '{0}'. {1}.", nuGetConfigFile, ex.Message), ex);
                }
            }
        }

        #endregion

        private void OnIdeInitialized()
        {
            // Called without await, so the caller continues without waiting for the delayed work
            // to finish.
            this.OnIdeInitializedDelayedAsync();
        }

        [Reference]
        private readonly object initializedSync = new object();

        
        /// <summary>
        /// Subscribers notified by InvokeOnIdeInitialized.
        /// </summary>
        private EventHandler changedHandlers;
        private bool initializing;

        private void InvokeOnIdeInitialized()
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            var handler = this.changedHandlers;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        [Reference]
        private MenuCommand learnPostSharpMenuItem;
        private bool learningToolWindowOpenedOnce;

        /// <summary>
        /// Every exception, whether from reading options, creating the listener or tracing, is
        /// written to the attached debugger under the "PostSharp" category instead of propagating.
        /// A logging failure therefore cannot stop package startup.
        /// </summary>
        private void InitializeTraceListener()
        {
            try
            {
                try
                {
                    // When logging is enabled, informational tracing is switched on and routed to
                    // a FileTraceListener; otherwise informational tracing is switched off. The
                    // diagnostic lines are emitted in both cases.
                    if (this.services.AdvancedOptions.LogEnabled)
                    {
                        TraceUtility.TraceInformationEnabled = true;
                        TraceUtility.Sink = new FileTraceListener();
                    }
                    else
                    {
                        TraceUtility.TraceInformationEnabled = false;
                    }
                    TraceDiagnosticInformation();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debugger.Log(0, "PostSharp", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debugger.Log(0, "PostSharp", ex.ToString());                
            }
           
        }

        /// <summary>
        /// Records the tool version, Visual Studio version, CLI and UI program paths, and whether
        /// the process has admin rights. It is called both from InitializeTraceListener and from
        /// OnIdeInitializedExAsync.
        /// </summary>
        private void TraceDiagnosticInformation()
        {
            TraceUtility.TraceInformation("PostSharp 6.7.7.0 Tools for Visual Studio");
            TraceUtility.TraceInformation("Microsoft Visual Studio " + DteHelpers.VisualStudioVersion);
            TraceUtility.TraceInformation("CliProgramPath: " + UserSettings.CliProgramPath);
            TraceUtility.TraceInformation("UiProgramPath: " + UserSettings.UiProgramPath);
            TraceUtility.TraceInformation("Visual Studio is running " + (PrivilegesHelpers.IsUserAnAdmin() ? "with" : "without") + " admin privileges.");
        }

        /// <summary>
        /// Synchronous services start one after another, in the order of ExtensionServices.
        /// </summary>
        private void StartAutoStartServices()
        {
            TraceUtility.TraceInformation("Initializing auto-start services...");
            foreach (var com in this.services.ExtensionServices)
            {
                TraceUtility.TraceInformation("Initializing {0}...", com.GetType().Name);
                com.StartService();
            }

            TraceUtility.TraceInformation("Initializing async auto-start services...");
            // StartServiceAsync calls are not awaited. The async services therefore run alongside
            // each other and this method, and it returns before they finish.
            foreach (var com in this.services.AsyncExtensionServices)
            {
                string name = com.GetType().Name;
                TraceUtility.TraceInformation("Initializing {0}...", name);
                com.StartServiceAsync();
            }
        }


        [Reference]
        private ServiceProvider syncServiceProvider;
        [Reference]
        private Microsoft.VisualStudio.Shell.Interop.IVsErrorList errorList;
        [Reference]
        private readonly Lazy<string> componentModelCachePath;
        [Reference]
        private TaskProvider TaskProvider;
        private ErrorMessageBoxHandler errorMessageBoxHandler2;
        [Reference]
        private PropertyPageFactory solutionPageFactory;

        #region Coordinates solution component model and task execution

        [Reference]
        private IComponentModel container;
        #endregion

        /// <summary>
        /// Contains no await, so it runs to completion synchronously. It replaces ideInitState with
        /// a fresh IdeInitializationState on each call, then makes toolWindowManager available.
        /// </summary>
        private async Task OnIdeInitializedExAsync()
        {
            TraceUtility.TraceInformation("Initializing services...");

            var sw = Stopwatch.StartNew();

            sw.Stop();
            TraceUtility.TraceInformation("Done initializing services, elapsed: {0}, total: {1}", TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds), TimeSpan.FromTicks(TimeSpan.TicksPerMillisecond * sw.ElapsedMilliseconds));

            TraceDiagnosticInformation();
            this.ideInitState = new IdeInitializationState();

            toolWindowManager = new AsyncRef<ToolWindowManager>(Task.FromResult(new ToolWindowManager()), false);
        }

        private void OnOpenDocumentationCommand(object sender, EventArgs e)
        {
            // Each link handler passes "Menu" as the second argument, along with null, to
            // WebBrowser.OpenUrl; the four handlers differ only in the link they open.
            Settings.WebBrowser.OpenUrl(Links.Documentation, "Menu", null);
        }

        private void OnOpenSamplesCommand(object sender, EventArgs e)
        {
            Settings.WebBrowser.OpenUrl(Links.Samples, "Menu", null);
        }

        private void OnOpenBlogCommand(object sender, EventArgs e)
        {
            Settings.WebBrowser.OpenUrl(Links.Blog, "Menu", null);
        }

        private void OnOpenStackOverflowCommand(object sender, EventArgs e)
        {
            Settings.WebBrowser.OpenUrl(Links.StackOverflow, "Menu", null);
        }

        /// <summary>
        /// Supplies AdvancedOptions for tracing and the ExtensionServices and
        /// AsyncExtensionServices collections started in StartAutoStartServices.
        /// </summary>
        [Reference]
        private readonly PostSharpPackage.ImportedServices services;

        /// <summary>
        /// Null until OnIdeInitializedExAsync runs.
        /// </summary>
        private IdeInitializationState ideInitState;
    }
}
