using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.View.ToolWindows.Learn;
using PostSharp.VisualStudio.View.ToolWindows.AspectExplorer;
using PostSharp.VisualStudio.v9;


namespace PostSharp.VisualStudio
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    [ProvideMenuResource( 1000, 1 )]
    [ProvideAutoLoad( "adfc4e64-0397-11d1-9f4e-00a0c911004f" )]
    [ProvideLoadKey( "Standard", "2.1", "PostSharp", "BrineMex", 1 )]
    [ProvideOptionPage( typeof(GeneralOptionPage), "PostSharp", "General", 0, 0, true )]
    [ProvideService(typeof(IQuickInfoContentService))]
    [InstalledProductRegistration( true, null, null, null )]
    [DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\9.0")]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [Guid("9187AE14-43DE-44A0-82F0-FEBB04AF9BEE")]
    [ProvideToolWindow(typeof(AspectExplorerToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26" )]
    [ProvideToolWindow(typeof(LearnToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26" )]
    [ProvideService(typeof (IOptionsService))]
    [ProvideService(typeof (IUIService))]
    [ProvideService(typeof (ICodeParsingService))]
    [ProvideService(typeof (ICodeLocationService))]
    [ProvideService(typeof (ILanguageAdapterFactory))]
    public sealed class VsPackage : Package, IVsInstalledProduct, IOptionsService, IUIService, IVsShellPropertyEvents
    {
        private MarkerManager markerManager;
        private MenuCommand menuItemAspectExplorer;
        private MenuCommand menuItemShowOptions;
        private ModelService modelService;
        private CodeParsingService codeParsingService;
        private QuickInfoContentService quickInfoContentService;
        private EnvDTE80.DTE2 dte;
        private IVsShell shell;
        private IntPtr hWnd;
        private IStream serviceProviderStream;
        private IServiceProvider backgroundServiceProvider;
        public TaskProvider TaskProvider;
        private DiagnosticPaneTraceListener listener;
        private ICodeLocationService codeLocationService;
        private readonly object initializedSync = new object();
        private MenuCommand learnPostSharpMenuItem;
        private SolutionWatcher solutionWatcher;

        /// <summary>
        /// Gets the <see cref="VsPackage"/> object that is currently hosting execution (in fact the only
        /// active instance of this class.
        /// </summary>
        public static VsPackage Instance { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <b>AspectPackage.VsPackage</b> class.
        /// Put all initialization code that you want to run even during a devenv /setup here.
        /// </summary>
        public VsPackage() {
            Instance = this;

            var container = (IServiceContainer) this;
            container.AddService(typeof(IOptionsService), this);
            container.AddService(typeof(IUIService), this);

            GlobalServiceProvider.SetServiceProvider( this );
            
        }

        #region Overridden Package Implementation

        #region Initialization

        private void InitializeServices()
        {
            this.markerManager = new MarkerManager( this );
        }

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that relies on services provided by Visual Studio.
        /// </summary>
        [ExceptionHandler]
        protected override void Initialize()
        {
            try
            {
                if (GeneralOptions.DiagnosticWindow)
                    this.listener = new DiagnosticPaneTraceListener();
            }
            catch ( Exception ex )
            {
                Debugger.Log( 0, "PostSharp", ex.ToString() );
            }

            RequireGuiThreadAttribute.Initialize();
            HWndDispatcher.Initialize();
            this.TaskProvider = new TaskProvider( this );

            this.shell = (IVsShell) this.GetService(typeof(SVsShell));
            this.dte = (EnvDTE80.DTE2) GetService(typeof(SDTE));

            ExceptionHandler.ThrowOnFailure(
                CoMarshalInterThreadInterfaceInStream(ref serviceProviderGuid, this, out this.serviceProviderStream),
                "CoMarshalInterThreadInterfaceInStream failed.");

            // While the DTE is not available yet, wait until the shell leaves its zombie state
            // before completing the initialization.
            if ( this.dte == null )
                ExceptionHandler.ThrowOnFailure(
                    this.shell.AdviseShellPropertyChanges( this, out this.adviseShellPropertyChangesCookie ),
                    "IVsShell.AdviseShellPropertyChanges failed." );
            else
                this.OnIdeInitialized();

            base.Initialize();
        }
    
        private static Guid serviceProviderGuid = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");

        private object GetServiceFromBackgroundThread( Type serviceType )
        {
            if (this.backgroundServiceProvider == null)
            {
                object rcw;
                ExceptionHandler.ThrowOnFailure(
                    CoGetInterfaceAndReleaseStream(this.serviceProviderStream, ref serviceProviderGuid, out rcw),
                    "CoGetInterfaceAndReleaseStream failed.");

                this.backgroundServiceProvider = (IServiceProvider) rcw;

                Thread.MemoryBarrier();

                this.serviceProviderStream = null;
            }

            return this.backgroundServiceProvider.GetService(serviceType);
        }

        [DllImport("ole32.dll")]
        static extern int CoMarshalInterThreadInterfaceInStream([In]ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, out IStream ppStm);

        [DllImport("ole32.dll")]
        static extern int CoGetInterfaceAndReleaseStream(IStream pStm, [In]ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)]out object ppv);

        private uint adviseShellPropertyChangesCookie;

        private void OnIdeInitialized()
        {
            this.BeginInvoke( this.OnIdeInitializedAsync );
        }
        
        /// <summary>
        /// Completes the initialization of the package once the IDE is ready.
        /// </summary>
        [ExceptionHandler]
        private void OnIdeInitializedAsync() {
            this.dte = (EnvDTE80.DTE2) this.GetService(typeof (SDTE));
            try {
                if (this.listener != null)
                    this.listener.Initialize(this);
            }
            catch ( Exception ex ) {
                Debugger.Log( 0, "PostSharp", ex.ToString() );
            }

            // Starting from 2003, each tool window should have a toolbar command that shows the tool window
            OleMenuCommandService mcs = GetService(typeof (IMenuCommandService)) as OleMenuCommandService;
            if (null != mcs) {
                // Create the command for the tool window

                this.menuItemAspectExplorer = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet, 257u,
                    this.ShowToolWindowActionMenuHandler );

                mcs.AddCommand(this.menuItemAspectExplorer);

                this.learnPostSharpMenuItem = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet, 258u,
                    this.ShowLearnToolboxActionMenuHandler );

                mcs.AddCommand(this.learnPostSharpMenuItem);

                
                this.menuItemShowOptions = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet, 288u,
                    this.ShowGeneralOptionPageMenuHandler );

                mcs.AddCommand(this.menuItemShowOptions);
            }

            InitializePackage();

            lock (this.initializedSync) {
                /////////////////////////////////////////
                // begin of services that need thread synchronization -------------------
                var container = (IServiceContainer) this;
                this.solutionWatcher = new SolutionWatcher( this );
                this.solutionWatcher.SolutionOpened += this.OnSolutionOpened;
                
                this.modelService = new ModelService( this.solutionWatcher );
                
                container.AddService(typeof (IModelService), this.modelService);
                
                container.AddService(typeof(ILanguageAdapterFactory), new LanguageAdapterFactory(this));
                
                this.codeLocationService = new VsCodeLocationService( this );
                container.AddService(typeof (ICodeLocationService), this.codeLocationService);

                this.codeParsingService = new CodeParsingService( this );
                container.AddService(typeof (ICodeParsingService), this.codeParsingService);

                this.quickInfoContentService = new QuickInfoContentService( this );
                container.AddService(typeof (IQuickInfoContentService), this.quickInfoContentService);

                InitializeServices();

                // end of services that need thread synchronization ---------------------
                /////////////////////////////////////////

                this.modelService.Refresh();
                GeneralOptions.Changed += this.OnOptionsChanged;
                this.OnOptionsChanged( null, EventArgs.Empty );
                GlobalServiceProvider.SetServiceProviderInitialized();
            }

            if ( this.dte.Solution != null)
                this.StartOpenLearningToolWindow();
        }

        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// See the OnIdeInitializedAsync method to see how the menu item is associated to this function using
        /// the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        [ExceptionHandler]
        private void ShowLearnToolboxActionMenuHandler( object sender, EventArgs e ) => 
            this.ShowToolWindow<LearnToolWindow>();

        private void InitializePackage() {
            // We won't load MarkerTypeProvider registry when /setup is starts
            if ( !Environment.CommandLine.ToLowerInvariant().Contains("/setup") )
                MarkerTypeProvider.RegisterMarkers( this );
        }

        private void OnOptionsChanged( object sender, EventArgs e )
        {
            if ( this.GeneralOptions.ResolveMessageLocation )
                AppDomain.CurrentDomain.SetData( "PostSharp21.CodeLocationResolver", new Action<object[]>( this.ResolveCodeLocation ) );
            else
                AppDomain.CurrentDomain.SetData( "PostSharp21.CodeLocationResolver", null );
        }

        private void OnSolutionOpened( object sender, EventArgs e ) { this.StartOpenLearningToolWindow(); }

        private bool learningToolWindowOpenedOnce = false;

        private void StartOpenLearningToolWindow()
        {
            // It is ugly hack waiting before reopen LearnToolWindow, but we suppose some SUO/dll/VS reading is done
            // and we avoid fake/new solution will be loaded.

            if ( this.learningToolWindowOpenedOnce )
                return;

            if ( PostSharp.Sdk.User.UserSettings.AutoDisplayLearnToolWindowUser &&
                PostSharp.Sdk.User.UserSettings.AutoDisplayLearnToolWindowSystem ) {
                PostSharp.Sdk.User.UserSettings.AutoDisplayLearnToolWindowUser = false;
                ThreadPool.QueueUserWorkItem( state => {
                    Thread.Sleep( 5000 );
                    this.BeginInvoke( this.ShowToolWindow<LearnToolWindow> );
                } );
                this.learningToolWindowOpenedOnce = true;
            }
        }

        /// <summary>
        /// Postpone the action for later (when MSVS kernel is in a stable state).
        /// </summary>
        public IAsyncResult BeginInvoke( Action action )
        {
            if ( this.Zombied ) return null;

            IVsUIShell shell;
            try {
                shell = (IVsUIShell) this.GetServiceFromBackgroundThread( typeof(SVsUIShell) );
            }
            catch( Exception ) {
                shell = null;
            }

            if ( shell != null )
            {
                // We use the IVsUIShell.GetDialogOwnerHwnd to get a HWND for IVsUIThread.CreateInstance. But when MSVS shuts down unexpectedly
                // (via exception), the HWND will be destroyed and there is nothing we can do about it. Any further call to IVsUIThread will 
                // throw "Element not found" COM exception although it is not documented. We cache the HWND that we believe is still valid,
                // and if asked for a new one, we return the old one. So hopefully, the plugin will not crash and we will be able to see
                // the exception.

                IntPtr hnewWnd;
                ExceptionHandler.ThrowOnFailure( shell.GetDialogOwnerHwnd( out hnewWnd ), "IVsUIShell.GetDialogOwnerHwnd failed." );

                bool handleAvailable = true;

                // If hnewWnd is 'up and running' and belongs to the current thread
                if ( hnewWnd != this.hWnd )
                {
                    int processId;
                    GetWindowThreadProcessId(
                        hnewWnd,
                        out processId );

                    if ( processId != Process.GetCurrentProcess().Id  )
                        handleAvailable = false;
                    else
                        this.hWnd = hnewWnd;
                }

                if ( handleAvailable )
                {
                    try {
                        return HWndDispatcher.BeginInvoke( this.hWnd, action, true );
                    }
                    // Error 0x80070718 (ERROR_NOT_ENOUGH_QUOTA): try again later.
                    catch ( Win32Exception ex ) when ( ex.NativeErrorCode == unchecked((int) 0x80070718) )
                    {
                    }
                }
            }

            // Try later.
            
            ThreadPool.QueueUserWorkItem( state => {
                Thread.Sleep( 100 );
                this.BeginInvoke(action);
            } );
            
            return null;
        }

        [DllImport( "user32.dll" )]
        static extern int GetWindowThreadProcessId( IntPtr hWnd, out int processId );

        #endregion

        #region Event Handling
                        
        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// See the OnIdeInitializedAsync method to see how the menu item is associated to this function using
        /// the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        [ExceptionHandler]
        private void ShowGeneralOptionPageMenuHandler( object sender, EventArgs e ) => 
            this.ShowOptionPage( typeof(GeneralOptionPage) );

        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// See the OnIdeInitializedAsync method to see how the menu item is associated to this function using
        /// the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        [ExceptionHandler]
        private void ShowToolWindowActionMenuHandler( object sender, EventArgs e ) => 
            this.ShowToolWindow<AspectExplorerToolWindow>();

        #endregion

        private void ShowToolWindow<T>() where T : ToolWindowPane
        {
            Type toolWindowType = typeof(T);
            var pane = this.FindToolWindow(toolWindowType, 0, false) as T;
            var create = (pane == null);
            if ( create )
                pane = this.FindToolWindow(toolWindowType, 0, true) as T;

            if ( pane == null || pane.Frame == null )
                return;

            IVsWindowFrame windowFrame = (IVsWindowFrame) pane.Frame;
            ExceptionHandler.ThrowOnFailure( windowFrame.Show(), "IVsWindowFrame.Show failed." );
        }

        private T GetOptionPage<T>() where T : DialogPage => 
            this.GetDialogPage(typeof(T)) as T;


        private string GetResourceString(string resourceID)
        {
            var result = "";
            var shell = GetService(typeof(SVsResourceManager)) as IVsResourceManager;
            if (null != shell)
                Marshal.ThrowExceptionForHR(shell.LoadResourceString(ref GuidList.guidAspectPackagePkg, -1, resourceID, out result));
            return result;
        }

        #endregion

        #region IVsInstalledProduct Members


        private const int packageIconResourceID = 400;

        [ExceptionHandler]
        int IVsInstalledProduct.IdBmpSplash( out uint pIdBmp )
        {
            // Return the icon for the product
            pIdBmp = 400;
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsInstalledProduct.IdIcoLogoForAboutbox( out uint pIdIco )
        {
            // Return the icon for the product
            pIdIco = packageIconResourceID;
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsInstalledProduct.OfficialName( out string pbstrName )
        {
            // Return the official name
            pbstrName = this.ProductName;
            return VSConstants.S_OK;
        }

        [ExceptionHandler]
        int IVsInstalledProduct.ProductDetails( out string pbstrProductDetails )
        {
            // Return the details for the product
            pbstrProductDetails = this.GetResourceString("@112");
            return VSConstants.S_OK;
        }

        public const string VsVersion = "2008";

        public const string PackageVersion = "2.1";

        [ExceptionHandler]
        int IVsInstalledProduct.ProductID( out string pbstrPid )
        {
            // Return the product ID, i.e., the package version.
            pbstrPid = PackageVersion;
            return VSConstants.S_OK;
        }
        #endregion

        #region IVsShellPropertyEvents Members

        [ExceptionHandler]
        int IVsShellPropertyEvents.OnShellPropertyChange( int propId, object obj )
        {
            switch( (__VSSPROPID) propId )
            {
                case __VSSPROPID.VSSPROPID_Zombie:
                    if ( !(bool) obj )
                    {
                        ExceptionHandler.ThrowOnFailure(
                            this.shell.UnadviseShellPropertyChanges(this.adviseShellPropertyChangesCookie),
                            "IVsShell.UnadviseShellPropertyChanges failed.");
                        this.adviseShellPropertyChangesCookie = 0;
                        this.OnIdeInitialized();
                    }
                    break;
            }

            return VSConstants.S_OK;
        }

        #endregion
        
        public string ProductName => this.GetResourceString("@110");

        public IGeneralOptions GeneralOptions => this.GetOptionPage<GeneralOptionPage>();

        void IOptionsService.ShowGeneralOptionsPage() => 
            this.ShowOptionPage( typeof(GeneralOptionPage) );

        void IUIService.ShowContextMenu( ContextMenuId contextMenuID, Point position )
        {
            uint contextMenuIdValue;

            switch ( contextMenuID )
            {
                case ContextMenuId.AspectBrowserLowerPane:
                    contextMenuIdValue = 4101u;
                    break;
                default:
                    contextMenuIdValue = 4098u;
                    break;
            }

            var uiShell = this.GetService( typeof(SVsUIShell) ) as IVsUIShell;
            if ( uiShell == null ) return;

            // The MSVS shell menu always shows on top of the mouse cursor and not below.
            var posPts = new POINTS[1];
            posPts[0].x = (short) position.X;
            posPts[0].y = (short) position.Y;


            uiShell.ShowContextMenu(
                0, ref GuidList.guidAspectPackageCmdSet, (int) contextMenuIdValue,
                posPts, null );
        }

        public void AddTask( Microsoft.VisualStudio.Shell.Task task ) =>
            this.BeginInvoke( () => this.AddTaskImpl( task ) );

        private void AddTaskImpl( Microsoft.VisualStudio.Shell.Task task )
        {
            this.TaskProvider.Tasks.Add( task );
            var errorList = (IVsErrorList) ServiceProviderHelper.GetServiceChecked( this, typeof (SVsErrorList) );
            errorList.BringToFront();
        }

        [ExceptionHandler]
        private void ResolveCodeLocation( object[] args )
        {
            var parser = new FreeDeclarationParser( null );
            var declaration = parser.Parse( (string) args[0] );
            if ( declaration != null ) 
            {
                var result = this.codeLocationService.GetCodePosition( declaration );
                if (result != null) 
                {
                    args[1] = result.FileName;
                    if (args[1] != null) 
                    {                            
                        args[2] = result.Range.Line;
                        args[3] = result.Range.StartColumn;
                    }
                }
            }
        }
    }
}
