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
using PostSharp.VisualStudio.Tasks.Manager;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.View.PropertyPages;
using Task = System.Threading.Tasks.Task;
using PostSharp.VisualStudio.Utils;
using PostSharp.Settings;
using PostSharp.Settings.Utilities;
using PostSharp.VisualStudio.Debugger;
using PostSharp.VisualStudio.Debugger.Container;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.API.Internal;
using PostSharp.VisualStudio.Services;
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.VisualStudio.Tasks;
using PostSharp.VisualStudio.ObjectModel.Provider;
using PostSharp.VisualStudio.Tasks.Providers;
using PostSharp.VisualStudio.Package.Properties;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using PostSharp.VisualStudio.Tasks;
using PostSharp.VisualStudio.Tasks.CodeRules;
using System.Diagnostics;
using PostSharp.VisualStudio.Utils;
using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.Debugger.Debugging.Reflection;
using PostSharp.Patterns.Recording;
using PostSharp.VisualStudio.Debugger.Host;
using PostSharp.VisualStudio.Utils.Constants;
using Microsoft.VisualStudio;
using PostSharp.Sdk.Diagnostics;
using PostSharp.Extensibility;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using PostSharp.VisualStudio.Compiler;
using Microsoft.Build.Execution;
using PostSharp.VisualStudio.Package.External;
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
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideLoadKey("Standard", "6.7.7.0", "PostSharp", "BrineMex", 1)]
    [PostSharp.Patterns.Threading.Synchronized]

    #region Menus

    [ProvideMenuResource(1000, 1)]

    [ProvideOptionPage(typeof (GeneralOptionsPage), "PostSharp", "General", 0, 0, true)]

    #endregion

    #region Advanced Options

    [ProvideOptionPage(typeof(PostSharp.VisualStudio.View.Options.CeipOptionsPage), "PostSharp", "Feedback", 0, 0, false)]
    [ProvideOptionPage(typeof(PostSharp.VisualStudio.View.Options.LicensingOptionsPage), "PostSharp", "License", 0, 0, false)]
    [ProvideOptionPage(typeof(PostSharp.VisualStudio.View.Options.CodeActionsPage), "PostSharp", "Code Actions", 0, 0, false)]
    [ProvideOptionPage(typeof(PostSharp.VisualStudio.View.Options.ProblemReportingOptionsPage), "PostSharp", "Error Reporting", 0, 0, false)]
    [ProvideOptionPage(typeof(PostSharp.VisualStudio.View.Options.CompiledImagesOptionsPage), "PostSharp", "Compiled Images", 0, 0, false)]

    #endregion

    #region Windows

    [ProvideToolWindow(
        typeof(PostSharp.VisualStudio.View.Assistant.AssistantToolWindow),
        Style = VsDockStyle.Float,
        Transient = true,
        MultiInstances = false,
        Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26",
        Orientation = ToolWindowOrientation.Right
        )]

    [ProvideToolWindow(
        typeof(PostSharp.VisualStudio.View.LearningHub.LearningHubToolWindow),
        Style = VsDockStyle.Tabbed,
        MultiInstances = false,
        Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}"
        )]

    [ProvideToolWindow(
        typeof(PostSharp.VisualStudio.View.Metrics.MetricsToolWindow),
        Style = VsDockStyle.Tabbed,
        MultiInstances = false,
        Window = "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}"
        )]

    [ProvideToolWindow(
        typeof(PostSharp.VisualStudio.View.AspectExplorer.AspectExplorerToolWindow),
        Style = VsDockStyle.Tabbed,
        MultiInstances = false,
        Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}"
        )]

    #endregion

    #region Property Pages
    [ProvideObject(typeof (MainPropertyPage), RegisterUsing = RegistrationMethod.CodeBase)]
    [ProvideObject(typeof (GeneralSolutionOptionsPage), RegisterUsing = RegistrationMethod.CodeBase)]
    #endregion

    #region Debugger Extension References

    [ProvideAutoLoad("adfc4e64-0397-11d1-9f4e-00a0c911004f")]
    [ProvideProfile(typeof(GeneralOptionsPage), "PostSharp", "General", 0, 0, true)]

    #endregion

    [Guid("A3BC2802-87E4-4BFA-B3B4-169728639FB2")]
    [InstalledProductRegistration("#110", "#112", "6.7.7.0", IconResourceID = 400)] // Info on this package for Help/About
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

        public AsyncRef<ToolWindowManager> toolWindowManager { get; private set; }

        [Reference]
        private DTE2 dte;

        [Reference]
        private IVsShell shell;

        private uint adviseShellPropertyChangesCookie;

        [Reference]
        private Microsoft.VisualStudio.Shell.IAsyncServiceProvider asyncServiceProvider;

        private CancellationToken DisposalToken
        {
            get { return CancellationToken.None; }
        }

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

        protected override void Initialize()
        {
            asyncServiceProvider = AsyncServiceProvider.GlobalProvider;
            shell = (IVsShell) this.GetService(typeof (SVsShell));
            dte = (DTE2) this.GetService(typeof (SDTE));

            this.InstallFxcopPropertyPage();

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
                    throw new ApplicationException(string.Format("Cannot create file '{0}'. {1}.", nuGetConfigFile, ex.Message), ex);
                }
            }
        }

        #endregion

        private void OnIdeInitialized()
        {
            this.OnIdeInitializedDelayedAsync();
        }

        [Reference]
        private readonly object initializedSync = new object();

        private async Task OnIdeInitializedDelayedAsync()
        {
            var postSharpContainer = await this.OnIdeInitializedDelayedCoreAsync();
            if (postSharpContainer)
            {
                this.InitializeCommandsAsync();

                try
                {
                    await this.OnIdeInitializedExAsync();
                }
                catch(Exception exception)
                {
                    LogEngine.HandleException(exception, false, null);
                }
            }
        }
        
        private async Task<bool> OnIdeInitializedDelayedCoreAsync()
        {
            Instance = this;
            syncServiceProvider = new ServiceProvider(Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsServiceProvider)) as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);

            bool packageIsReady;
            try
            {
                packageIsReady = await this.packageUtils.LaunchPostSharpPackageAsync();
                this.ReplaceStubFiles();
            }
            catch (Exception ex)
            {
                TraceUtility.ExceptionHandler.HandleException(ex);
                packageIsReady = false;
            }

            //if the PostSharp container was not found, don't do anything
            if (!packageIsReady)
            { 
                ErrorHandler.TraceHandleException(
                    new Exception(
                        "PostSharp package was not loaded. This is can be a result of missing licenses or too low free space on the drive."),
                    "One or more PostSharp package component was not found. Please reinstall the PostSharp package.",
                    true, PostSharpConstants.ReportFailures);
                return false;
            }

            //if the PostSharp container was not found, don't do anything
            if (!this.packageUtils.CheckAndInitialize())
            {
                ErrorHandler.TraceHandleException(
                    new Exception("One or more PostSharp package component was not found. This is can be a result of missing licenses or too low free space on the drive."),
                    "One or more PostSharp package component was not found. Please reinstall the PostSharp package.",
                    true, PostSharpConstants.ReportFailures);
                return false;
            }

            RegisterNuGetSource();

            this.container = (IComponentModel)this.GetService(typeof(SComponentModel));
            //MEF cache does't contain references of the top-level PostSharpPackages assembly so we need to add them here
            this.container.DefaultCatalog.AddPostSharpPackagesPart();

            do //IT'S NOT A LOOP
            {
                try
                {
                    if (this.services.VisualStudioVersionService == null)
                    {
                        // Attempt to see if the issue is caused by user not having full admin access to the registry.
                        if (!WindowsIdentity.GetCurrent().IsAdministrator())
                        {
                            // See if we can get token elevation (this returns proper result only if the process is running with elevated privileges).
                            var privilegesStatus = TokenPrivilegesHelper.GetTokenElevationPrivilegesStatus();
                            if (privilegesStatus == TokenPrivilegesHelper.TokenPrivilegesStatus.Elevated)
                            {
                                // We received concrete result and the token SHOULD have the group SID for elevation, yet we're not an administrator.
                                // This indicates mismatch between privileges and group membership and the process is probably running without a proper elevation.
                                // In this case, it may be still possible to get appropriate rights via https://support.microsoft.com/en-us/kb/947973.
                                ErrorHandler.TraceHandleException(
                                    new Exception("Failed to find key in the registry, but privileges indicate issue with user group membership. Possible cause of this problem is https://support.microsoft.com/en-us/kb/947973."),
                                    "Unable to initialize PostSharp, because the Visual Studio integration needs to read the Windows registry. This may be caused by a missing admin group membership (See https://support.microsoft.com/en-us/kb/947973).",
                                    false, false);
                                break;
                            }
                        }

                        ErrorHandler.TraceHandleException(
                            new Exception("Failed to find key in the registry."),
                            "Unable to initialize PostSharp, because the Visual Studio integration needs to read the Windows registry. This may be caused by a missing admin group membership or missing HKEY_CLASSES_ROOT entries.",
                            false, false);
                        break;
                    }

                    if (this.services.VisualStudioVersionService.Environment.VsSku == null)
                    {
                        ErrorHandler.TraceHandleException(
                           new Exception("Failed to read VS Sku."),
                           "Unable to initialize PostSharp, because the Visual Studio integration needs to read the Windows registry. This may be caused by a missing admin group membership or missing HKEY_CLASSES_ROOT entries.",
                           false, false);
                        break;
                    }

                    Debugger.Debugger.StartEngine();
                }
                catch (Exception ex)
                {
                    ErrorHandler.TraceHandleException(ex, "PostSharp has failed to start. Some important registry entries that we need were not found. This may be caused by a missing admin group membership or missing HKEY_CLASSES_ROOT entries.",
                        false, false);
                }


                try
                {
                    this.mainMenuCommand = uiService.RegisterCommand(Guids.PostSharpMenuGroup, PackageCommandIDs.mainMenuId, this.ShowMenu, OleMenuCommand_BeforeShowMainMenu);
                }
                catch (Exception ex)
                {
                    ErrorHandler.TraceHandleException(ex, PostSharpResources.ProblemsInitializingInUI,
                        false, false);
                    break;
                }
            } while (false);
            return true;
        }

        private EventHandler changedHandlers;
        private bool initializing;

        private void InvokeOnIdeInitialized()
        {
            var handler = this.changedHandlers;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        [Reference]
        private OleMenuCommand learnPostSharpMenuItem;
        private bool learningToolWindowOpenedOnce;

        private async Task InitializeCommandsAsync()
        {
            learnPostSharpMenuItem = new OleMenuCommand(this.OnLearnToolWindow, new CommandID(Guids.PostSharpCommandGroup, PackageCommandIDs.learnPostSharpMenuItemId));
            learnPostSharpMenuItem.BeforeQueryStatus += this.learnPostSharpMenuItem_BeforeQueryStatus;
            uiService.MenuService.AddCommand(learnPostSharpMenuItem);
        }

        private void InitializeTraceListener()
        {
            try
            {
                try
                {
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

        private void TraceDiagnosticInformation()
        {
            TraceUtility.TraceInformation("PostSharp 6.7.7.0 Tools for Visual Studio");
            TraceUtility.TraceInformation("Microsoft Visual Studio " + DteHelpers.VisualStudioVersion);
            TraceUtility.TraceInformation("CliProgramPath: " + UserSettings.CliProgramPath);
            TraceUtility.TraceInformation("UiProgramPath: " + UserSettings.UiProgramPath);
            TraceUtility.TraceInformation("Visual Studio is running " + (PrivilegesHelpers.IsUserAnAdmin() ? "with" : "without") + " admin privileges.");
        }

        private void StartAutoStartServices()
        {
            TraceUtility.TraceInformation("Initializing auto-start services...");
            foreach (var com in this.services.ExtensionServices)
            {
                TraceUtility.TraceInformation("Initializing {0}...", com.GetType().Name);
                com.StartService();
            }

            TraceUtility.TraceInformation("Initializing async auto-start services...");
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

        private async Task OnIdeInitializedExAsync()
        {
            TraceUtility.TraceInformation("Initializing services...");

            var sw = Stopwatch.StartNew();

            var componentModel = this.container;
            var hostObject = componentModel.GetService<IHostObject>();
            await hostObject.InitializeAsync();

            sw.Stop();
            TraceUtility.TraceInformation("Done initializing services, elapsed: {0}, total: {1}", TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds), TimeSpan.FromTicks(TimeSpan.TicksPerMillisecond * sw.ElapsedMilliseconds));

            TraceDiagnosticInformation();
            packageUtils.InitializeTaskExecutionManager();
            packageUtils.InitializeMessageList();
            ExceptionHandler.ErrorStreamWriter = messageList;
            InitializeTraceListener();
            this.ideInitState = new IdeInitializationState();
            TaskProvider = new TaskProvider(this);

            toolWindowManager = new AsyncRef<ToolWindowManager>(() => new ToolWindowManager(this));

            await KnownChangeTypes.Instance.Initialize(changeType => { Trace.WriteLine("Task: " + changeType.DisplayName); });
            packageUtils.InitializeFolderManager();

            TraceUtility.TraceInformation("Initializing auto-start services...");
            this.StartAutoStartServices();
            TraceUtility.TraceInformation("All auto-start services are ready.");
            try
            {
                if (UserToAdminHelper.IsProcessAnAdmin())
                {
                    if (UpdateHelpers.IsUpdateInProcess())
                    {
                        messageList.PushMessage(MessageType.Warning,
                            PostSharpResources.RebuildAfterUpdateWarning.FormatInvariant(
                                ExceptionHandler.LogFileLocation));
                    }

                    this.RemoveBrokenDebuggerExtensions();
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.TraceHandleException(ex, PostSharpResources.LegacyEnvironmentError,
                    false, false);
            }
            var generalPage = ((PostSharpGeneralOptionsPage)services.GeneralOptionsPage);
            if (generalPage.OpenLearningTabAutomatically)
            {
                ToolWindowManager manager = toolWindowManager;
                var toolWindow = manager.FindToolWindow(typeof(PostSharp.VisualStudio.View.LearningHub.LearningHubToolWindow), 0);
                if (toolWindow is PostSharp.VisualStudio.View.LearningHub.LearningHubToolWindow propertyPages)
                {
                    var frame = (IVsWindowFrame)toolWindow.Frame;

                    bool isVisible;

                    var isVisibleHr = frame.IsVisible(out int visibilityInt);

                    if (isVisibleHr == VSConstants.S_OK)
                    {
                        isVisible = visibilityInt != 0;
                    }
                    else
                    {
                        isVisible = false;
                    }

                    if (!isVisible)
                    {
                        learningToolWindowOpenedOnce = true;   
                        manager.ShowToolWindow<PostSharp.VisualStudio.View.LearningHub.LearningHubToolWindow>();
                    }
                }
            }
        }

        private void OnOpenDocumentationCommand(object sender, EventArgs e)
        {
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

        [Reference]
        private readonly PostSharpPackage.ImportedServices services;

        private IdeInitializationState ideInitState;
    }
}
