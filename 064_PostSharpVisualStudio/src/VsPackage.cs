/*
 * Registers PostSharp's Visual Studio package, exposes several services through the shell's
 * service container, and defers most setup until the IDE has finished starting. The constructor
 * registers the package itself as the options and UI service. Initialize sets up tracing and
 * marshals the package's service provider into a COM stream so that worker threads can reach shell
 * services. It then either queues the post-start setup at once, when DTE is already available, or
 * waits for the shell's zombie property to turn false. The post-start setup runs through
 * BeginInvoke, which posts work to the shell's dialog-owner window and re-queues itself on the
 * thread pool when no usable window is available yet.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Services;
using Task = System.Threading.Tasks.Task;
using PostSharp.VisualStudio.v10;
using PostSharp.VisualStudio.View.PropertyPages;
using IOleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;
using OLECMDEXECOPT = Microsoft.VisualStudio.OLE.Interop.OLECMDEXECOPT;
using ServiceProvider = Microsoft.VisualStudio.Shell.ServiceProvider;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;
using POINTS = Microsoft.VisualStudio.Shell.Interop.POINTS;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Model.Code;
using Point=System.Drawing.Point;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// The registration attributes declare the proffered services, the auto-load context, the
    /// option page, the two tabbed tool windows and the menu resource, all written under the Visual
    /// Studio 10.0 registry root.
    /// </summary>
    [ProvideService(typeof(IUIService))]
    [ProvideService(typeof(ICodeLocationService))]
    [ProvideService(typeof(ILanguageAdapterFactory))]
    [ProvideService(typeof(IQuickInfoContentService))]
    [ProvideAutoLoad("adfc4e64-0397-11d1-9f4e-00a0c911004f")]
    [ProvideLoadKey("Standard", "2.1", "PostSharp", "BrineMex", 1)]
    [ProvideService(typeof(ICodeParsingService))]
    [InstalledProductRegistration("PostSharp", null, "PostSharp" )]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideMenuResource(1000, 1)]
    [Guid("9187AE14-43DE-44A0-82F0-FEBB04AF9BEE")]
    [ProvideOptionPage(typeof(GeneralOptionPage), "PostSharp", "General", 0, 0, true)]
    [ProvideToolWindow(typeof(View.ToolWindows.AspectExplorer.AspectExplorerToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26")]
    [ProvideToolWindow(typeof(View.ToolWindows.Learn.LearnToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26")]
    [ProvideService(typeof (IOptionsService))]
    [DefaultRegistryRootAttribute("Software\\Microsoft\\VisualStudio\\10.0")]
    public sealed class VsPackage : Package, IVsInstalledProduct, IOptionsService, IUIService, IVsShellPropertyEvents
    {
        #region Consts

        /// <summary>
        /// The same resource ID serves as both the splash bitmap and the About-box icon in the
        /// IVsInstalledProduct members.
        /// </summary>
        private const int packageIconResourceID = 400;

        #endregion

        #region Static fields

        /// <summary>
        /// Default instance of the package.
        /// </summary>
        public static VsPackage Instance { get; private set; }

        /// <summary>
        /// This interface ID is used both when the package is marshaled into serviceProviderStream
        /// and when it is unmarshaled, so the two calls must use the same value.
        /// </summary>
        private static Guid serviceProviderGuid = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");

        #endregion


        private TextMarkerManager textMarkerService;
        private PropertyPageFactory propertyPageFactory;
        private MenuCommand menuItemAspectExplorer;
        private MenuCommand menuItemShowOptions;

        private ModelService modelService;
        private CodeParsingService codeParsingService;
        private QuickInfoContentService quickInfoContentService;
        private DTE2 dte;
        private IVsShell shell;
        /// <summary>
        /// Holds the cookie from AdviseShellPropertyChanges, which is only set when DTE was
        /// unavailable in Initialize; OnShellPropertyChange unadvises with it and resets it to 0.
        /// </summary>
        private uint adviseShellPropertyChangesCookie;
        /// <summary>
        /// Caches the dialog-owner window of this process used for dispatching; BeginInvoke
        /// replaces it whenever the shell reports a different handle that belongs to the current
        /// process.
        /// </summary>
        private IntPtr hWnd;
        /// <summary>
        /// Holds the package marshaled in Initialize; it can be consumed only once by
        /// CoGetInterfaceAndReleaseStream and is set to null afterwards.
        /// </summary>
        private IStream serviceProviderStream;
        /// <summary>
        /// Holds the unmarshaled provider that worker threads use after the first call to
        /// GetServiceFromBackgroundThread.
        /// </summary>
        private IServiceProvider backgroundServiceProvider;
        public Microsoft.VisualStudio.Shell.TaskProvider TaskProvider;
        DiagnosticPaneTraceListener listener;
        private ICodeLocationService codeLocationService;
        /// <summary>
        /// Is per package instance, so the learning window opens automatically at most once while
        /// this instance lives.
        /// </summary>
        bool learningToolWindowOpenedOnce = false;
        /// <summary>
        /// Is locked around the creation and registration of the model-related services in
        /// OnIdeInitializedAsync.
        /// </summary>
        readonly object initializedSync;
        MenuCommand learnPostSharpMenuItem;
        SolutionWatcher solutionWatcher;


        #region Win32 imports

        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("ole32.dll")]
        private static extern int CoMarshalInterThreadInterfaceInStream([In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, out IStream ppStm);

        [DllImport("ole32.dll")]
        private static extern int CoGetInterfaceAndReleaseStream(IStream pStm, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        #endregion

        #region Initialization of services

        /// <summary>
        /// Runs inside the initializedSync lock after the other services are registered, and
        /// depends on this.shell having been set in Initialize.
        /// </summary>
        private void InitializeServices()
        {
            this.textMarkerService = new TextMarkerManager(this);
            this.propertyPageFactory = new PropertyPageFactory(typeof (MainPropertyPage));

            this.InstallConditionalPropertyPages();
        }

        void InstallConditionalPropertyPages()
        {
            const string guidVsHierarchyUIStrings = "72391CE3-743A-4a55-8927-4217541F6517";

            Guid guidPackage = new Guid(guidVsHierarchyUIStrings);
            int installed;
            // A failing HRESULT is turned into an exception. Otherwise, installed is nonzero when
            // the package with the given GUID is present.
            int hr = this.shell.IsPackageInstalled(ref guidPackage, out installed);
            Marshal.ThrowExceptionForHR(hr);

            // Only when that package is installed is the same property page registered for two
            // project types.
            if (installed != 0)
            {
                this.InstallPropertyPage(
                    new Guid("FAE04EC0-301F-11d3-BF4B-00C04F79EFBC"),
                    new Guid("984AE51A-4B21-44E7-822C-DD5E046893EF"));
                this.InstallPropertyPage(
                    new Guid("F184B08F-C81C-45f6-A57F-5ABD9991F28F"),
                    new Guid("984AE51A-4B21-44E7-822C-DD5E046893EF"));
            }
        }

        void InstallPropertyPage(Guid projectTypeGuid, Guid propertyPageGuid)
        {
            // ApplicationRegistryRoot.Name begins with the hive name. For example,
            // "HKEY_LOCAL_MACHINE\Software\...\10.0\Projects\{a}\ConfigPropertyPages\{b}" becomes
            // "Software\...\10.0\Projects\{a}\ConfigPropertyPages\{b}" after the first segment is
            // dropped, so the same relative path can be opened under HKEY_CURRENT_USER.
            string rootName = this.ApplicationRegistryRoot.Name + string.Format(
                CultureInfo.InvariantCulture,
                @"\Projects\{{{0}}}\ConfigPropertyPages\{{{1}}}", projectTypeGuid, propertyPageGuid);
            int indexOfSlash = rootName.IndexOf('\\');
            rootName = rootName.Substring(indexOfSlash + 1); // Remove the first segment.

            // Register configuration property pages for the project type.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(rootName, true) ??
                Registry.CurrentUser.CreateSubKey(rootName))
            {
                // The key is opened for writing, or created if missing. Setting PageOrder to 3
                // overwrites any earlier value, so repeated runs are harmless.
                key.SetValue("PageOrder", 3, RegistryValueKind.DWord);
            }
        }

        #endregion

        /// <summary>
        /// Only warns about an installed 2.0 extension. It runs at the end of OnIdeInitializedAsync
        /// and does not stop the package from working.
        /// </summary>
        private void AfterIdeInitialized()
        {
            Version previousMajorVersionVsExtension = VsxInstaller.GetInstalledVsx("2.0");
            if (previousMajorVersionVsExtension != null)
            {
                IVsUIShell uiShell = (IVsUIShell)GetService(typeof(SVsUIShell));
                Guid empty = Guid.Empty;
                int result;
                uiShell.ShowMessageBox(0, ref empty, "Extension Conflict",
                    "The Visual Studio Extensions of PostSharp 2.0 and PostSharp 2.1 cannot be used side-by-side. Please uninstall the extension of PostSharp 2.0. Other components of PostSharp 2.0 may remain installed.",
                    null, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                    OLEMSGICON.OLEMSGICON_WARNING, 1, out result);
            }
        }

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="VsPackage"/> class.
        /// </summary>
        public VsPackage()
        {
            // The sync object is created before anything else so it exists before any deferred
            // initialization can lock on it.
            this.initializedSync = new object();
            // The static Instance always points to the most recently constructed package.
            Instance = this;

            // These two services are added in the constructor so they are available before
            // Initialize and before the IDE finishes starting.
            IServiceContainer container = this;
            container.AddService(typeof(IOptionsService), this);
            container.AddService(typeof(IUIService), this);

            GlobalServiceProvider.SetServiceProvider(this);
        }

        #endregion
        #region Package Members

        [ExceptionHandler]
        protected override void Initialize()
        {
            try
            {
                // Reading GeneralOptions here can fail this early. The exception is only logged to
                // the debugger, so a missing diagnostic pane never stops initialization.
                if (GeneralOptions.DiagnosticWindow)
                    listener = new DiagnosticPaneTraceListener();
            }
            catch (Exception ex)
            {
                Debugger.Log(0, "PostSharp", ex.ToString());
            }


            RequireGuiThreadAttribute.Initialize();

            HWndDispatcher.Initialize();

            this.TaskProvider = new Microsoft.VisualStudio.Shell.TaskProvider(this);

            this.shell = (IVsShell)this.GetService(typeof(SVsShell));
            this.dte = (DTE2)this.GetService(typeof(SDTE));

            // The package is marshaled on the thread running Initialize. Later,
            // GetServiceFromBackgroundThread unmarshals it from other threads, and BeginInvoke
            // relies on that to reach IVsUIShell.
            ExceptionHandler.ThrowOnFailure(CoMarshalInterThreadInterfaceInStream(
                ref serviceProviderGuid,
                this,
                out this.serviceProviderStream),
                "CoMarshalInterThreadInterfaceInStream failed.");


            // Without DTE, setup is deferred: the package subscribes to shell property changes,
            // and OnShellPropertyChange calls OnIdeInitialized once the zombie state ends.
            if (this.dte == null)
            {
                // On Visual Studio 2010 here can happen a race condition where there is no solution open at startup and 
                // VisualStudio emits no IdeInitialized event, while the window is not yet initialized.

                Trace.TraceInformation("DTE is not yet initialized.");

                ExceptionHandler.ThrowOnFailure(shell.AdviseShellPropertyChanges(this, out adviseShellPropertyChangesCookie),
                    "IVsShell.AdviseShellPropertyChanges failed.");
            }
            else
            {
                this.OnIdeInitialized();
            }

            // base.Initialize runs last. Any OnIdeInitialized call above has only queued work
            // through BeginInvoke, so nothing here waits for the post-start setup.
            base.Initialize();
        }

        private object GetServiceFromBackgroundThread(Type serviceType)
        {
            // The stream can be read only once, so the first caller unmarshals it and later calls
            // reuse the cached proxy.
            if (this.backgroundServiceProvider == null)
            {
                object o;
                ExceptionHandler.ThrowOnFailure(CoGetInterfaceAndReleaseStream(this.serviceProviderStream, ref serviceProviderGuid, out o),
                    "CoGetInterfaceAndReleaseStream failed.");

                this.backgroundServiceProvider = (IServiceProvider)o;

                // The barrier makes the cached provider visible before the stream reference is
                // cleared.
                Thread.MemoryBarrier();

                this.serviceProviderStream = null;
            }

            return this.backgroundServiceProvider.GetService(serviceType);
        }

        private void OnIdeInitialized()
        {
            // Setup is not run inline. It is posted through BeginInvoke so that it executes via
            // the shell's window rather than on the calling thread.
            this.BeginInvoke(this.OnIdeInitializedAsync);
        }

        [ExceptionHandler]
        private void OnIdeInitializedAsync()
        {
            Trace.TraceInformation("IDE Initialized.");

            // DTE is fetched again because on the deferred path it was still null during
            // Initialize.
            this.dte = (DTE2)this.GetService(typeof(SDTE));

            Trace.TraceInformation("Executing CompleteInitialization.");
                        
            try
            {
                if (listener != null) listener.Initialize(this);
            }
            catch (Exception ex)
            {
                Debugger.Log(0, "PostSharp", ex.ToString());
            }

            // Menu commands are registered only when the command service is available. Without it,
            // the error is traced and service setup still continues below.
            var mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (mcs != null)
            {
                menuItemAspectExplorer = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 
                    257u, ShowToolWindowActionMenuHandler);
                mcs.AddCommand(this.menuItemAspectExplorer);


                this.learnPostSharpMenuItem = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet,
                    258u, this.ShowLearnToolboxActionMenuHandler);
                mcs.AddCommand(this.learnPostSharpMenuItem);

                menuItemShowOptions = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet,
                                                             288u,
                                                             this.ShowGeneralOptionPageMenuHandler);
                mcs.AddCommand(this.menuItemShowOptions);                
            }
            else
            {
                Trace.TraceError("Cannot get IMenuCommandService.");
            }

            // Everything in this block is created under the lock, and the services are registered
            // in the container before InitializeServices and the model refresh use them.
            lock (this.initializedSync)
            {
                IServiceContainer container = this;

                this.solutionWatcher = new SolutionWatcher(this);
                // The handler is attached before ModelService is built on the same watcher, so
                // solution-open events reach StartOpenLearningToolWindow from the start.
                this.solutionWatcher.SolutionOpened += OnSolutionOpened;
                this.modelService = new ModelService(this.solutionWatcher);
                container.AddService(typeof(IModelService), this.modelService);

                container.AddService(typeof(ILanguageAdapterFactory), new LanguageAdapterFactory(this));


                this.codeLocationService = new VsCodeLocationService(this);
                container.AddService(typeof(ICodeLocationService), this.codeLocationService);


                this.codeParsingService = new CodeParsingService(this);
                container.AddService(typeof(ICodeParsingService), this.codeParsingService);


                this.quickInfoContentService = new QuickInfoContentService(this);
                container.AddService(typeof(IQuickInfoContentService), this.quickInfoContentService);


                this.InitializeServices();


                // The model is refreshed only after every service above is registered in the
                // container.
                this.modelService.Refresh();

                // The handler is subscribed and then invoked once, so the current
                // ResolveMessageLocation setting is applied immediately.
                this.GeneralOptions.Changed += this.OnOptionsChanged;
                this.OnOptionsChanged(null, EventArgs.Empty);

                GlobalServiceProvider.SetServiceProviderInitialized();
            }

            // When dte.Solution is non-null, the learning window check also runs here, besides the
            // run on SolutionOpened.
            if (this.dte.Solution != null)
            {
                this.StartOpenLearningToolWindow();
            }

            this.AfterIdeInitialized();
        }

        private void OnOptionsChanged(object sender, EventArgs e)
        {
            // Publishes ResolveCodeLocation as an Action<object[]> in the AppDomain data slot
            // "PostSharp21.CodeLocationResolver". Turning the option off stores null in the same
            // slot.
            if (GeneralOptions.ResolveMessageLocation)
            {
                AppDomain.CurrentDomain.SetData("PostSharp21.CodeLocationResolver", 
                    new Action<object[]>(ResolveCodeLocation));
            }
            else
            {
                AppDomain.CurrentDomain.SetData("PostSharp21.CodeLocationResolver", null);
            }
        }

        private void OnSolutionOpened(object sender, EventArgs e)
        {
            StartOpenLearningToolWindow();
        }


        private void StartOpenLearningToolWindow()
        {
            Trace.TraceInformation("Solution opened. Checking if we should open the Learning toolbox.");

            // Once the window has been scheduled in this instance, later solution openings return
            // here without loading the license.
            if (learningToolWindowOpenedOnce)
            {
                Trace.TraceInformation("Do not open the learning toolbox because it was already opened in this session.");
                return;
            }

            var licenseManager = new UserLicenseManager();
            licenseManager.LoadUserLicense(null);

            Trace.TraceInformation("AutoDisplayLearnToolWindowUser={0}, AutoDisplayLearnToolWindowSystem={1}, licenseManager.UserLicense={2}",
                UserSettings.AutoDisplayLearnToolWindowUser, UserSettings.AutoDisplayLearnToolWindowSystem,
                licenseManager.UserLicense == null ? "null" : licenseManager.UserLicense.LicenseType.ToString());

            // The window opens when both auto-display settings are true, or when the loaded user
            // license is a Trial, whatever the settings say. For example, user=false, system=true
            // and a Trial license still opens it.
            if (
                (
                    UserSettings.AutoDisplayLearnToolWindowUser && UserSettings.AutoDisplayLearnToolWindowSystem
                )
                ||
                (
                    licenseManager.UserLicense != null && licenseManager.UserLicense.LicenseType == LicenseType.Trial
                )
               )
            {
                Trace.TraceInformation("Opening the Learning Path tool window.");
                // The user flag is cleared, so afterwards only the Trial-license condition can
                // trigger the window.
                UserSettings.AutoDisplayLearnToolWindowUser = false;
                // A thread-pool item waits 5 seconds, then posts the tool window display back
                // through BeginInvoke.
                ThreadPool.QueueUserWorkItem(state =>
                    {
                        Thread.Sleep(5000);
                        this.BeginInvoke(this.ShowToolWindow<View.ToolWindows.Learn.LearnToolWindow>);
                     });
                learningToolWindowOpenedOnce = true;
            }
        }


        [ExceptionHandler]
        private void ShowLearnToolboxActionMenuHandler(object sender, EventArgs e)
        {
            this.ShowToolWindow<View.ToolWindows.Learn.LearnToolWindow>();
        }



        #region BeginInvoke

        /// <summary>
        /// Returns null when the package is zombied or when the call was re-queued. Otherwise it
        /// returns the IAsyncResult from HWndDispatcher.BeginInvoke. It may be called from any
        /// thread.
        /// </summary>
        public IAsyncResult BeginInvoke(Action action)
        {
            Trace.TraceInformation("BeginInvoke: {0}.{1}", action.Method.DeclaringType, action.Method);

            if (Zombied)
            {
                return null;
            }
    
            // Get the handler
            IntPtr assertHWnd;
            IVsUIShell shell;
            try
            {
                // The shell is obtained through the marshaled provider because this method can run
                // on a worker thread. A failure is traced and treated like a missing shell, which
                // leads to a retry.
                shell = (IVsUIShell)this.GetServiceFromBackgroundThread(typeof(SVsUIShell));
            }
            catch (Exception ex)
            {
                shell = null;
                Trace.TraceError(ex.ToString());
            }

            if (shell == null)
            {
                Trace.TraceInformation("Cannot get IVsUIShell. Retry later.");
            }
            else
            {
                ExceptionHandler.ThrowOnFailure(shell.GetDialogOwnerHwnd(out assertHWnd), "IVsUIShell.GetDialogOwnerHwnd failed.");
                // A new handle is accepted only if its window belongs to this process; any other
                // handle causes a retry and leaves the cached hWnd unchanged.
                if (assertHWnd != this.hWnd)
                {
                    Trace.TraceInformation("Getting an hWnd for async action dispatching: we got a new handle 0x{0:x}", assertHWnd);
                    int processId;
                    GetWindowThreadProcessId(assertHWnd, out processId);
                    if (processId != Process.GetCurrentProcess().Id)
                    {
                        Trace.TraceInformation("No hWnd available in the current process. Waiting and retrying.");
                        goto retry;
                    }
                    else
                    {
                        this.hWnd = assertHWnd;
                    }
                }

                Trace.TraceInformation("BeginInvoke: {0}", action);

                try
                {

                    // The action is posted to the cached window. The third argument is passed as
                    // true.
                    return HWndDispatcher.BeginInvoke(this.hWnd, action, true);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {

                    // Only a Win32Exception with this specific error code is treated as transient
                    // and re-queued. Any other Win32Exception propagates to the caller.
                    if (ex.ErrorCode == -2147023080)
                    {
                        Trace.TraceError("BeginInvoke failed: not enough quote. Queuing the message.");
                        goto retry;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        


        // Each retry sleeps 100 ms on the thread pool and then calls BeginInvoke again, which
        // repeats every check, including Zombied, before dispatching.
        retry:
            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    Thread.Sleep(100);
                    this.BeginInvoke(action);
                });

            return null;
        }

        #endregion

        [ExceptionHandler]
        private void ShowGeneralOptionPageMenuHandler( object sender, EventArgs e )
        {
            this.ShowOptionPage( typeof( GeneralOptionPage ) );
        }


        [ExceptionHandler]
        private void ShowToolWindowActionMenuHandler(object sender, EventArgs e)
        {
            this.ShowToolWindow<View.ToolWindows.AspectExplorer.AspectExplorerToolWindow>();
        }


        /// <summary>
        /// The first lookup does not create the window, and the second lookup passes the create
        /// flag. Both use instance 0, which matches the single-instance registration.
        /// </summary>
        private void ShowToolWindow<T>()
            where T: ToolWindowPane
        {
            Type toolWindowType = typeof(T);

            Trace.TraceInformation("ShowToolWindow<{0}>", typeof(T).Name);

            T window = this.FindToolWindow(toolWindowType, 0, false) as T;
            if (window == null)
            {
                Trace.TraceInformation("Creating a new ToolWindow of type {0}.", typeof(T));
                window = this.FindToolWindow(toolWindowType, 0, true) as T;
            }
            // If neither lookup yields a window with a frame, the failure is traced and nothing is
            // shown.
            if ((null == window) || (null == window.Frame))
            {
                Trace.TraceError("Cannot create a tool window.");
                return;
            }
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ExceptionHandler.ThrowOnFailure(windowFrame.Show(), "IVsWindowFrame.Show failed.");            
        }

        /// <summary>
        /// Returns null when the dialog page is not of type T, because of the as cast.
        /// </summary>
        private T GetOptionPage<T>()
          where T : DialogPage
        {
            return GetDialogPage(typeof(T)) as T;
        }

        /// <summary>
        /// Returns an empty string when the resource manager service is unavailable, and throws
        /// when LoadResourceString reports failure.
        /// </summary>
        private string GetResourceString(string resourceID)
        {
            string resourceValue = String.Empty;

            IVsResourceManager resourceManager = GetService(typeof(SVsResourceManager)) as IVsResourceManager;
            if (resourceManager != null)
            {
                Marshal.ThrowExceptionForHR(resourceManager.LoadResourceString(ref GuidList.guidAspectPackagePkg, -1, resourceID, out resourceValue));
            }

            return resourceValue;
        }



        #endregion

        #region IVsInstalledProduct Members

        [ExceptionHandler]
        int IVsInstalledProduct.IdBmpSplash(out uint pIdBmp)
        {
            // Returns 0 with the shared resource ID.
            pIdBmp = (uint)packageIconResourceID;
            return 0;
        }

        [ExceptionHandler]
        int IVsInstalledProduct.IdIcoLogoForAboutbox(out uint pIdIco)
        {
            pIdIco = (uint)packageIconResourceID;
            return 0;
        }

        [ExceptionHandler]
        int IVsInstalledProduct.OfficialName(out string pbstrName)
        {
            // The name comes from resource "@110" through GetResourceString, so it is empty when
            // the resource manager is unavailable.
            pbstrName = this.ProductName;
            return 0;
        }

        [ExceptionHandler]
        int IVsInstalledProduct.ProductDetails(out string pbstrProductDetails)
        {
            // Product details come from resource "@112".
            pbstrProductDetails = GetResourceString("@112"); 
            return 0;
        }

        [ExceptionHandler]
        int IVsInstalledProduct.ProductID(out string pbstrPid)
        {
            // The product ID is a fixed string, independent of any resource.
            pbstrPid = "2.1";
            return 0;
        }

        public string ProductName
        {
            get
            {
                // Every read loads the resource again, so nothing is cached.
                return this.GetResourceString("@110");
            }
        }


        #endregion

        #region IVsShellPropertyEvents Members

        // This function is called by the Visual Studio shell when the visibility 
        // state of a shell property changes
        [ExceptionHandler]
        int IVsShellPropertyEvents.OnShellPropertyChange(int propid, object var)
        {
            // zombie state dependent on ide init complete property
            if ((int)__VSSPROPID.VSSPROPID_Zombie == propid && (bool)var == false)
            {
                // Unadvising happens first so later property changes no longer reach this handler.
                // Then the cookie is cleared, and only then is the deferred setup queued.
                ExceptionHandler.ThrowOnFailure(shell.UnadviseShellPropertyChanges(this.adviseShellPropertyChangesCookie),
                    "IVsShell.UnadviseShellPropertyChanges failed.");

                this.adviseShellPropertyChangesCookie = 0;

                this.OnIdeInitialized();
            }
            return 0;
        }

        #endregion

        #region IOptionsManager Members

        public Model.IGeneralOptions GeneralOptions
        {
            get
            {
                // Every read goes through GetDialogPage, so callers always see the live option
                // page rather than a snapshot.
                return this.GetOptionPage<GeneralOptionPage>();
            }
        }

        void IOptionsService.ShowGeneralOptionsPage()
        {
            // Opens the same page as the General Options menu command.
            this.ShowOptionPage(typeof(GeneralOptionPage));
        }

        void IUIService.ShowContextMenu( ContextMenuId contextMenuID, Point position )
        {
            uint menuID;
            // Only AspectBrowserLowerPane has its own menu ID. Every other context menu ID falls
            // back to 4098.
            switch ( contextMenuID )
            {
                case ContextMenuId.AspectBrowserLowerPane:
                    menuID = 4101u;
                    break;

                default:
                    menuID = 4098u;
                    break;
            }

            IVsUIShell uiShell = this.GetService( typeof( SVsUIShell ) ) as IVsUIShell;
            if ( uiShell != null )
            {
                // The shell expects a one-element POINTS array, so the position's coordinates are
                // narrowed to short.
                POINTS[] points = new POINTS[ 1 ];
                points[ 0 ].x = (short) position.X;
                points[ 0 ].y = (short) position.Y;
                uiShell.ShowContextMenu( 0, ref GuidList.guidAspectPackageCmdSet, (int) menuID, points, null );
            }
        } 

        #endregion

        #region IUIService Members

        public void AddTask(Microsoft.VisualStudio.Shell.Task task)
        {
            // The task is added later on the dispatch window, so this method returns before the
            // task appears, and it drops the task if BeginInvoke returns null because the package
            // is zombied.
            this.BeginInvoke(
                delegate
                {
                    this.AddTaskImpl(task);
                }
                );
        }

        private void AddTaskImpl(Microsoft.VisualStudio.Shell.Task task)
        {
            // Adds the task to the package's TaskProvider and then brings the error list to the
            // front so the new entry is visible.
            this.TaskProvider.Tasks.Add(task);
            IVsErrorList errorList =
                    (IVsErrorList)ServiceProviderHelper.GetServiceChecked(this, typeof(SVsErrorList));
            errorList.BringToFront();
        }

        #endregion

        [ExceptionHandler]
        private void ResolveCodeLocation(object[] args)
        {
            // args[0] must hold the declaration text. On success args[1] receives the file name,
            // args[2] the line and args[3] the start column. Each early return leaves the
            // remaining slots as the caller passed them.
            FreeDeclarationParser parser = new FreeDeclarationParser(null);
            DeclarationInfo declaration = parser.Parse((string)args[0]);
            if (declaration == null)
                return; 

            ICodePosition position = this.codeLocationService.GetCodePosition(declaration);
            if (position == null)
                return; 

            args[1] = position.FileName;

            // If the resolved file name is null, args[1] is set to null and the line and column
            // slots are not touched.
            if (args[1] == null)
                return;

            args[2] = position.Range.Line;
            args[3] = position.Range.StartColumn;
        }
    }
}
