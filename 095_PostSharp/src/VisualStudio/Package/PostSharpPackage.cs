/*
 * Bootstraps the extension inside Visual Studio. The static constructor sets up exception
 * reporting, settings paths and assembly resolution before any instance exists. Initialize fetches
 * the shell and DTE and marshals the package for lookups from other threads. It then either posts
 * IDE initialization at once or waits, through IVsShellPropertyEvents, for the shell to leave its
 * zombie state. IDE initialization fills the MEF [Import] fields, wakes the extension services,
 * registers the menu commands, and under initializedSync hooks SolutionOpened, creates the
 * property page factories and raises IdeInitialized. Menu and query-status handlers then route to
 * the imported services, and Dispose tears down only the extension services that were created.
 */
#region Using Directives

using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using EnvDTE;
using EnvDTE80;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.ComponentModel.Composition;
using System.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Utilities;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Package.View;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.AspectExplorer;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.VisualStudio.View.Metrics;
using PostSharp.VisualStudio.View.Options;
using PostSharp.VisualStudio.View.PropertyPages;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Services.QuickAction;
using Process = System.Diagnostics.Process;
using Task = Microsoft.VisualStudio.Shell.Task;
using Thread = System.Threading.Thread;
using Debugger = System.Diagnostics.Debugger;

#endregion

// ReSharper disable InconsistentNaming

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// The attributes register the package with the shell: its menu resource, five option pages
    /// under one category, an auto-load context and three tabbed, single-instance tool windows. The
    /// constructor admits a single instance per process by claiming the static Instance slot, and
    /// all real setup is deferred to Initialize and the IDE-initialization sequence that it posts
    /// to the GUI thread.
    /// </summary>
    [ProvideLoadKey( "Standard", "6.1.12.0", "PostSharp", "BrineMex", 1 )]
    [ProvideMenuResource( 1000, 1 ),
     PackageRegistration( UseManagedResourcesOnly = true )]
    [Guid( "A3BC2802-87E4-4BFA-B3B4-169728639FB2" )]
    [InstalledProductRegistration( "#110", "#112", "6.1.12.0", IconResourceID = 400 )]
    [ProvideOptionPage( typeof(LicensingOptionsPage), "PostSharp", "License", 0, 0, false )]
    [ProvideOptionPage( typeof(CompiledImagesOptionsPage), "PostSharp", "Compiled Images", 0, 0, false )]
    [ProvideOptionPage( typeof(GeneralOptionsPage), "PostSharp", "General", 0, 0, false )]
    [ProvideOptionPage( typeof(CeipOptionsPage), "PostSharp", "Feedback", 0, 0, false )]
    [ProvideOptionPage( typeof(ProblemReportingOptionsPage), "PostSharp", "Error Reporting", 0, 0, false )]
    [ProvideAutoLoad( "adfc4e64-0397-11d1-9f4e-00a0c911004f" )]
    [ProvideToolWindow( typeof(LearningHubToolWindow),
        Style = VsDockStyle.Tabbed,
        MultiInstances = false,
        Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}" )]
    [ProvideToolWindow( typeof(AspectExplorerToolWindow),
        Style = VsDockStyle.Tabbed,
        MultiInstances = false,
        Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}" )]
    [ProvideToolWindow( typeof(MetricsToolWindow),
        Style = VsDockStyle.Tabbed,
        MultiInstances = false,
        Window = "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}" )]
    
    [ThreadAffine]
    [Aggregatable]
    public sealed class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents
    {
        // Raised from OnIdeInitializedAsyncCore inside the initializedSync lock, after
        // GlobalServiceProvider has been given the service provider; a handler subscribed after
        // that point is not called for it.
        public event EventHandler IdeInitialized;

        // Created in InitializeServices for MainPropertyPage and kept in this field.
        [Reference] private PropertyPageFactory propertyPageFactory;

        // Set by the constructor through Interlocked.CompareExchange, so it holds the first
        // package constructed; constructing a second one throws instead of replacing it.
        public static PostSharpPackage Instance;

        #region Fields
        // Built in OnIdeInitializedAsyncCore from the DTE-based ServiceProvider; its
        // PerUserExtensionsEnabled check decides whether initialization goes past that point at
        // all.
        [Reference] private PostSharpPackageUtils packageUtils;
        // Top-level menu command with an empty handler; OnIdeInitializedAsyncCore makes it Visible
        // only as its very last step.
        [Reference] private MenuCommand mainMenuCommand;

        // Menu commands for the tool windows and the options page, assigned in InitializeCommands
        // only when an OleMenuCommandService is available.
        [Reference] private MenuCommand menuItemAspectExplorer;
        [Reference] private MenuCommand menuItemMetrics;
        [Reference] private MenuCommand menuItemShowOptions;
        // Read in Initialize and read again in OnIdeInitializedAsyncCore; a null value in
        // Initialize is what makes the package wait for the shell property event.
        [Reference] private DTE2 dte;
        [Reference] private IVsShell shell;
        // Cookie returned by AdviseShellPropertyChanges; it is used to unadvise in
        // OnShellPropertyChange and is set back to 0 there.
        private uint adviseShellPropertyChangesCookie;

        // COM stream holding this package marshaled as IServiceProvider;
        // GetServiceFromBackgroundThread reads it once and then clears the field, because reading
        // it releases the stream.
        [Reference] private IStream serviceProviderStream;
        // Proxy unmarshaled from serviceProviderStream on the first call to
        // GetServiceFromBackgroundThread and reused by every later call.
        [Reference] private IServiceProvider backgroundServiceProvider;

        // Like the other [Import] fields below, this stays null until InitializeMefContainer calls
        // SatisfyImportsOnce, and each Lazy part is created only on its first .Value access.
        [Reference]
        [Import]
        private Lazy<IModelService> modelService;

        // Every exported IPackageExtensionService; InitializePackageExtensionServices forces each
        // value, and Dispose disposes those whose value was created.
        [Reference]
        [ImportMany]
        private Lazy<IPackageExtensionService>[] extensionServices;

        [Reference]
        [Import]
        private Lazy<IAddAspectService> addAspectService;

        [Reference]
        [Import]
        private Lazy<IOptionsService> optionsService;

        [Reference]
        [Import]
        private Lazy<ILicensingService> licensingService;

        [Reference]
        [Import]
        private Lazy<QuickActionProvider> quickActionProvider;

        [Reference]
        [Import]
        private Lazy<IQuickActionContextFilterEvaluator> quickActionContextEvaluator;

        [Reference]
        [Import]
        private Lazy<IQuickActionContextFactory> quickActionContextFactory;

        // Imported IModelService whose SolutionOpened event is hooked in OnIdeInitializedAsyncCore
        // to drive StartOpenLearningToolWindow.
        [Reference]
        [Import]
        private Lazy<IModelService> solutionWatcher;

        [Reference]
        [Import]
        private Lazy<IAddPostSharpService> addPostSharpService;

        [Reference]
        [Import]
        private Lazy<ToolWindowManager> toolWindowManager;

        // Folder that holds the package assembly, set once in the static constructor; it is the
        // base for the settings path and for both cache-path probes.
        private static readonly string postSharpVsixDirectory;

        // Lazy, so the path is computed only when the MEF failure message needs it; by then dte
        // has been assigned, which the last branch of GetComponentModelCachePath reads.
        private readonly Lazy<string> componentModelCachePath;
        #endregion

        // Created in Initialize; AddTaskImpl adds tasks to it on the GUI thread.
        [Reference]
        public TaskProvider TaskProvider;

        [Reference] private MenuCommand learnPostSharpMenuItem;
        [Reference] private ServiceProvider serviceProvider;
        [Reference] private IComponentModel container;
        [Reference] private PropertyPageFactory solutionPageFactory;

        // GUID for the service provider as defined in IDL.
        private static Guid serviceProviderGuid = new Guid( "6d5140c1-7436-11ce-8034-00aa006009fa" );
        // Set once the learning window has been queued; it stops StartOpenLearningToolWindow from
        // queuing it again while this package instance lives.
        private bool learningToolWindowOpenedOnce = false;

        [DllImport( "user32.dll" )]
        private static extern int GetWindowThreadProcessId( IntPtr hWnd, out int processId );

        // Marshals a COM interface into a stream so that another apartment can later unmarshal a
        // proxy from it; it is paired with CoGetInterfaceAndReleaseStream below.
        [DllImport( "ole32.dll" )]
        private static extern int CoMarshalInterThreadInterfaceInStream(
            [In] ref Guid riid,
            [MarshalAs( UnmanagedType.IUnknown )] object pUnk,
            out IStream ppStm );

        // Unmarshals the interface from a stream written by the call above and releases that
        // stream, so each stream can be read only once.
        [DllImport( "ole32.dll" )]
        private static extern int CoGetInterfaceAndReleaseStream(
            IStream pStm,
            [In] ref Guid riid,
            [MarshalAs( UnmanagedType.IUnknown )] out object ppv );

        // Lock around the block in OnIdeInitializedAsyncCore that hooks SolutionOpened, creates
        // the property page factories, raises IdeInitialized and refreshes the model service.
        [Reference] private readonly object initializedSync = new object();

        static PostSharpPackage()
        {
            var assemblyVersion = FileVersionInfo.GetVersionInfo( typeof(PostSharpPackage).Assembly.Location );
            var version = new Version( assemblyVersion.FileMajorPart, assemblyVersion.FileMinorPart, assemblyVersion.FileBuildPart,
                assemblyVersion.FilePrivatePart );

            ExceptionPackager.SetApplicationInfo( "PostSharp VSX", version, null );

            UnhandledExceptionHandler.Initialize();

            // The settings folder is taken relative to this assembly, so it moves with wherever
            // the package is deployed.
            postSharpVsixDirectory = Path.GetDirectoryName( typeof(PostSharpPackage).Assembly.Location );
            UserSettings.SetPostSharpProgramPaths( new[]
            {
                Path.Combine( postSharpVsixDirectory, @"PostSharp.Settings" )
            } );

            // Both the normal and the reflection-only resolve events use the same handler, and
            // both are in place before any instance code runs.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver;
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += AssemblyResolver;

            // Metrics are initialized last; the Visual Studio version and edition are supplied
            // later, in OnIdeInitializedAsyncCore.
            MetricsUtilities.Initialize();
        }

        public PostSharpPackage()
        {
            // CompareExchange stores this package only when Instance is still null; a non-null
            // return means another package already claimed the slot, so construction fails with
            // InvalidOperationException.
            if (Interlocked.CompareExchange( ref Instance, this, null ) != null)
            {
                throw new InvalidOperationException();
            }

            // Wrapped in Lazy because the fallback path needs dte, which is not set during
            // construction.
            this.componentModelCachePath = new Lazy<string>( this.GetComponentModelCachePath );
        }

        // Probes for a ComponentModelCache folder two levels above the package folder, then four
        // levels above, and returns the first that exists as a full path. Otherwise it builds a
        // display string from dte.Version: "15.0" gives
        // "%LocalAppData%\Microsoft\VisualStudio\15.0\ComponentModelCache", with the variable left
        // unexpanded.
        private string GetComponentModelCachePath()
        {
            var potentialInProcess = Path.Combine( postSharpVsixDirectory, @"..\..\ComponentModelCache" );

            if (Directory.Exists( potentialInProcess ))
            {
                return new DirectoryInfo( potentialInProcess ).FullName;
            }

            var potentialOutProcess = Path.Combine( postSharpVsixDirectory, @"..\..\..\..\ComponentModelCache" );

            if (Directory.Exists( potentialOutProcess ))
            {
                return new DirectoryInfo( potentialOutProcess ).FullName;
            }

            return "%LocalAppData%\\Microsoft\\VisualStudio\\" + dte.Version + "\\ComponentModelCache";
        }

        private static System.Reflection.Assembly AssemblyResolver( object sender, ResolveEventArgs args )
        {
            var name = new System.Reflection.AssemblyName( args.Name ).Name;

            var directory = Path.GetDirectoryName( typeof(PostSharpPackage).Assembly.Location );

            var assemblyPath = Path.Combine( directory, name + ".dll" );

            if (!File.Exists( assemblyPath ))
            {
                return null;
            }

            // LoadFrom loads the file found in the package folder whatever version was asked for.
            var assembly = System.Reflection.Assembly.LoadFrom( assemblyPath );

            return assembly;
        }

        // Reads through the imported options service, so it can be used only after
        // InitializeMefContainer has filled optionsService.
        private IAdvancedOptions AdvancedOptions => this.optionsService.Value.AdvancedOptions;

        /// <summary>
        /// Initialize is called when the package is loaded.
        /// This is where you can put all intialization code that relies on services provided by Visual Studio.
        /// It is invoked from the UI thread.
        /// </summary>
        #region Package Members

        protected override void Initialize()
        {
            // The order of steps matters. The COM stream is written here, on the UI thread, before
            // any background lookup can need it. A null DTE means the shell is not ready, so the
            // package subscribes to property changes and OnShellPropertyChange resumes later;
            // otherwise initialization is posted at once. Failures go to the exception filter, and
            // an exception for which HandleException returns false still propagates.
            try
            {
                // Comes first because OnShowUserViewableException and OnIdeInitialized post their
                // work through GuiThreadHelper.
                GuiThreadHelper.Initialize();
                ExceptionHandler.ShowUserViewableException += this.OnShowUserViewableException;

                this.TaskProvider = new TaskProvider( this );

                this.shell = (IVsShell) this.GetService( typeof(SVsShell) );
                this.dte = (DTE2) this.GetService( typeof(SDTE) );

                // Marshals this package as the service-provider interface; a failing HRESULT
                // throws into the filter below, and on success the stream is stored for
                // GetServiceFromBackgroundThread.
                var hr = CoMarshalInterThreadInterfaceInStream( ref serviceProviderGuid, this, out var stream );
                ExceptionHandler.ThrowOnFailure( hr, "CoMarshalInterThreadInterfaceInStream failed." );
                this.serviceProviderStream = stream;

                if (this.dte == null)
                {
                    TraceUtility.TraceInformation( "DTE is not yet initialized." );
                    // The returned cookie is kept so that OnShellPropertyChange can unadvise once
                    // the zombie state ends.
                    hr = this.shell.AdviseShellPropertyChanges( this, out var cookie );
                    ExceptionHandler.ThrowOnFailure( hr, "IVsShell.AdviseShellPropertyChanges failed." );
                    this.adviseShellPropertyChangesCookie = cookie;
                }
                else
                {
                    this.OnIdeInitialized();
                }

                base.Initialize();
                // Runs after base.Initialize, and its own errors are contained inside it, so a
                // failed file write does not undo the rest of Initialize.
                this.RegisterNuGetSource();
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Writes nuget-postsharp.config into %ProgramData%\NuGet\Config from an embedded resource,
        // creating the folder when needed. It writes only when the file is missing, so an existing
        // file is left as it is. An empty ProgramData variable skips the step, and an I/O error is
        // rewrapped with the file path before the handler filter sees it.
        private void RegisterNuGetSource()
        {
            try
            {
                string programDataPath = Environment.GetEnvironmentVariable( "ProgramData" );
                if (string.IsNullOrEmpty( programDataPath ))
                    return;
                var nuGetConfigPath = Path.Combine( programDataPath, @"NuGet\Config" );
                var nuGetFile = Path.Combine( nuGetConfigPath, @"nuget-postsharp.config" );
                try
                {
                    if (!File.Exists( nuGetFile ))
                    {
                        if (!Directory.Exists( nuGetConfigPath ))
                            Directory.CreateDirectory( nuGetConfigPath );
                        File.WriteAllText( nuGetFile, OtherResources.NuGetSourceFile );
                    }
                }
                catch (Exception ex)
                {
                    throw new ApplicationException( string.Format( "Cannot create file '{0}'. {1}.", nuGetFile, ex.Message ),
                        ex );
                }
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Posts the warning box to the GUI thread so the event may be raised from any thread; it
        // uses the serviceProvider field that OnIdeInitializedAsyncCore assigns.
        private void OnShowUserViewableException( object sender, ShowUserViewableExceptionEventArgs args )
        {
            GuiThreadHelper.BeginInvoke( delegate
                {
                    VsShellUtilities.ShowMessageBox( this.serviceProvider, args.Exception.Message, "PostSharp",
                        OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST );
                }
            );
        }

        // The first call unmarshals the proxy from the stream stored by Initialize, caches it and
        // clears the stream reference, since the call that read it also released it. Later calls
        // go straight to the cached proxy.
        private object GetServiceFromBackgroundThread( Type serviceType )
        {
            if (this.backgroundServiceProvider == null)
            {
                object backgroundServiceProviderObject;

                // A failing HRESULT throws before backgroundServiceProvider is assigned, so the
                // field stays null.
                var hr2 = CoGetInterfaceAndReleaseStream( this.serviceProviderStream, ref serviceProviderGuid, out backgroundServiceProviderObject );
                ExceptionHandler.ThrowOnFailure( hr2, "CoGetInterfaceAndReleaseStream failed." );

                this.backgroundServiceProvider = (IServiceProvider) backgroundServiceProviderObject;

                // Make sure all writes are completed.
                Thread.MemoryBarrier();

                this.serviceProviderStream = null;
            }

            return this.backgroundServiceProvider.GetService( serviceType );
        }

        // Posting instead of running inline lets Initialize or the shell callback return before
        // the heavier initialization starts.
        private void OnIdeInitialized()
        {
            GuiThreadHelper.BeginInvoke( this.OnIdeInitializedAsync );
        }

        // Wraps the core so that exceptions reach UnhandledExceptionHandler; the profiling data is
        // traced only when the core completes without throwing.
        private void OnIdeInitializedAsync()
        {
            try
            {
                this.OnIdeInitializedAsyncCore();
                TraceUtility.TraceInformation( "Performance data after PostSharpPackage initialization:\n" +
                                               ProfileAttribute.CollectedData );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Runs the IDE-dependent setup in order: service provider, per-user gate, MEF imports,
        // extensions, commands, the locked service block, the learning-window check and finally
        // the success report. Returning at the per-user gate or after a failed import skips every
        // later step, including command registration.
        [Profile]
        private void OnIdeInitializedAsyncCore()
        {
            TraceUtility.TraceInformation( "IDE Initialized." );

            // Fetched again because Initialize may have seen null while the shell was still
            // starting.
            this.dte = (DTE2) this.GetService( typeof(SDTE) );
            // This ServiceProvider wraps the OLE service provider exposed by DTE and is the one
            // used for message boxes, packageUtils and the component model.
            this.serviceProvider = new ServiceProvider( this.dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider );

            this.packageUtils = new PostSharpPackageUtils( this.serviceProvider );

            // With per-user extensions disabled, initialization stops here, before MEF imports and
            // before any command is created.
            if (!this.packageUtils.PerUserExtensionsEnabled)
            {
                return;
            }

            // A missing component model leaves container null, which InitializeMefContainer turns
            // into a composition failure.
            this.container = (IComponentModel) this.serviceProvider.GetService( typeof(SComponentModel) );

            MetricsUtilities.SetVisualStudioVersion( DteHelpers.VisualStudioVersion );
            MetricsUtilities.SetVisualStudioEdition( this.dte.Edition );
            // The steps below dereference the imported Lazy fields, so a failed import has to stop
            // the sequence here.
            var initialized = this.InitializeMefContainer();

            if (!initialized)
            {
                TraceUtility.TraceInformation( "MEF container failed to initiazie. Cancelling initialization." );
                return;
            }

            // Runs right after the imports, before any command exists; an exception from an
            // extension aborts the remaining steps.
            this.InitializePackageExtensionServices();


            this.InitializeDiagnosticToolWindow();


            this.InitializeCommands();


            // The SolutionOpened handler is attached before IdeInitialized is raised and the model
            // is refreshed, all under one lock.
            lock (this.initializedSync)
            {
                this.solutionWatcher.Value.SolutionOpened += OnSolutionOpened;

                this.InitializeServices();

                GlobalServiceProvider.OnIdeInitialized( this.serviceProvider );
                this.InvokeOnIdeInitialized();
                this.RefreshModelService();
            }


            // Covers a solution that is already open at this point; solutions opened later reach
            // StartOpenLearningToolWindow through OnSolutionOpened.
            if (this.dte.Solution != null)
            {
                this.StartOpenLearningToolWindow();
            }

            // Success is reported here; the MEF failure path calls FailInitialization instead.
            VsPackageInitializationHandler.FinishInitialization();
            // The top-level menu is shown only after every earlier step has completed.
            this.mainMenuCommand.Visible = true;
        }

        // Called inside the initializedSync lock, after the IdeInitialized handlers have run.
        [Profile]
        private void RefreshModelService()
        {
            // The model service is lazy and was not able to initialize before the IDE loaded. 
            // Therefore, we have to force it to refresh.

            this.modelService.Value.Refresh();
        }

        [Profile]
        private void InvokeOnIdeInitialized()
        {
            // Copying the delegate to a local means the null check and the call see the same
            // handler list even if a handler is removed meanwhile.
            var handler = this.IdeInitialized;

            handler?.Invoke( this, EventArgs.Empty );
        }

        // Adds the top-level command and the tool-window and options items to the package command
        // set. Without an OleMenuCommandService, only an error is traced and none of these fields
        // is assigned. The context-menu and main-menu handlers are added in either case, and each
        // of them asks for the command service itself.
        [Profile]
        private void InitializeCommands()
        {
            if (this.GetService( typeof(IMenuCommandService) ) is OleMenuCommandService commandService)
            {
                // Its handler does nothing; the command is kept so that its visibility can be
                // switched at the end of initialization.
                this.mainMenuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    4129u, delegate { } );
                commandService.AddCommand( this.mainMenuCommand );



                this.menuItemAspectExplorer = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    257u, this.ShowAspectExplorerActionMenuHandler );
                commandService.AddCommand( this.menuItemAspectExplorer );

                this.menuItemMetrics = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    259u, this.ShowMetricsActionMenuHandler );
                commandService.AddCommand( this.menuItemMetrics );


                this.learnPostSharpMenuItem = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    258u, this.ShowLearnToolboxActionMenuHandler );
                commandService.AddCommand( this.learnPostSharpMenuItem );

                this.menuItemShowOptions = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    288u, this.ShowGeneralOptionPageMenuHandler );
                commandService.AddCommand( this.menuItemShowOptions );
            }
            else
            {
                TraceUtility.TraceError( "Cannot get IMenuCommandService." );
            }

            this.AddMenuCommandHandlers();
            this.AddMainMenuCommandHandlers();
        }

        // Information tracing is enabled and routed to the diagnostic pane only when the
        // DiagnosticWindow advanced option is set; otherwise it is switched off. Any exception
        // here is written to an attached debugger and swallowed, so diagnostics never stop
        // initialization.
        [Profile]
        private void InitializeDiagnosticToolWindow()
        {
            try
            {
                if (this.AdvancedOptions.DiagnosticWindow)
                {
                    TraceUtility.TraceInformationEnabled = true;
                    var diagnosticTraceListener = new DiagnosticPaneTraceListener();
                    diagnosticTraceListener.Initialize( this );
                    TraceUtility.Sink = diagnosticTraceListener;
                }
                else
                {
                    TraceUtility.TraceInformationEnabled = false;
                }

                // Runs after the sink is set, so with the diagnostic window on these lines appear
                // in that pane.
                this.TraceDiagnosticInformation();
            }
            catch (Exception ex)
            {
                Debugger.Log( 0, "PostSharp", ex.ToString() );
            }
        }

        // Traces the product line, the Visual Studio version, both program paths and whether the
        // process has admin rights.
        private void TraceDiagnosticInformation()
        {
            TraceUtility.TraceInformation( "PostSharp 6.1.12.0 Tools for Visual Studio" );
            TraceUtility.TraceInformation( string.Format( "Microsoft Visual Studio {0}", DteHelpers.VisualStudioVersion ) );
            TraceUtility.TraceInformation( "CliProgramPath: " + UserSettings.CliProgramPath );
            TraceUtility.TraceInformation( "UiProgramPath: " + UserSettings.UiProgramPath );
            TraceUtility.TraceInformation( "Visual Studio is running " +
                                           (PrivilegesHelpers.IsUserAnAdmin() ? "with" : "without") + " admin privileges.");
        }


        // Forces the Lazy value of every extension, so all of them are instantiated here; an
        // exception from one stops the loop and propagates to OnIdeInitializedAsync.
        [Profile]
        private void InitializePackageExtensionServices()
        {
            foreach (var extensionService in this.extensionServices)
            {
                extensionService.Value.OnIdeInitialized();
            }
        }

        // Fills this package's [Import] fields from the default composition service. A missing
        // container or composition service is turned into a CompositionException so it takes the
        // same path as a real composition or MEF-cache error. That path traces the error, asks the
        // user to delete the cache folder, marks initialization failed and returns false. Other
        // exception types are not caught here.
        [Profile]
        private bool InitializeMefContainer()
        {
            // Resolve services.
            try
            {
                if (this.container?.DefaultCompositionService == null)
                {
                    throw new CompositionException();
                }

                this.container.DefaultCompositionService.SatisfyImportsOnce( this );
            }
            catch (Exception ex) when (ExceptionHandler.IsCompositionException( ex ) || ExceptionHandler.IsInvalidMefCacheException( ex ))
            {
                TraceUtility.TraceError( ex.ToString() );

                // Reading componentModelCachePath.Value here is the first time the cache path is
                // computed.
                var message = "The Visual Studio component cache seems to be corrupted. Please remove the '"
                              + this.componentModelCachePath.Value +
                              "' directory and restart VisualStudio. If the error remains, please contact PostSharp technical support.";

                VsShellUtilities.ShowMessageBox( this.serviceProvider, message, "PostSharp",
                    OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST );

                VsPackageInitializationHandler.FailInitialization();

                // With aggressive reporting the exception is rethrown after the user has been
                // warned, instead of returning false.
                if (UserSettings.AggressiveExceptionReporting)
                    throw;
                
                return false;
            }

            return true;
        }

        // Registers the help, feedback and purchase commands of the top-level menu. Only Purchase
        // has a status callback, which enables it during evaluation. Without a command service
        // nothing is registered, but the trace line below is still written.
        private void AddMainMenuCommandHandlers()
        {
            var commandService = (OleMenuCommandService) this.GetService( typeof(IMenuCommandService) );

            if (commandService != null)
            {
                MenuCommand menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    304u, this.OnOpenQuickActionManagerCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12289u, this.OnOpenOptionDialogCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12290u, this.OnOpenDocumentationCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12291u, this.OnOpenSamplesCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12292u, this.OnOpenBlogCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12293u, this.OnOpenStackOverflowCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12294u, this.OnOpenCommercialSupportCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12295u, this.OnPurchaseCommand, this.OnBeforeStatusPurchaseCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12296u, this.OnOpenFollowOnTwitterCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12297u, this.OnOpenSendSmileCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12304u, this.OnOpenSendFrownCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12305u, this.OnOpenSendFacepalmCommand );
                commandService.AddCommand( menuCommand );

                menuCommand = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    12306u, this.OnOpenUserVoiceCommand );
                commandService.AddCommand( menuCommand );
            }

            TraceUtility.TraceInformation( "Added custom command handlers for top level menu." );
        }

        // The quick-action manager dialog is modal, so this handler returns only after the user
        // closes it.
        private void OnOpenQuickActionManagerCommand( object? sender, EventArgs e )
        {
            try
            {
                new QuickActionManagerWindow().ShowModal();
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // This handler and the link handlers below each open one Links entry tagged "Menu" and
        // pass exceptions to UnhandledExceptionHandler, whose result decides whether they are
        // swallowed.
        private void OnOpenDocumentationCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.Documentation, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void OnOpenSamplesCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.Samples, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void OnOpenBlogCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.Blog, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }
        private void OnOpenStackOverflowCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.StackOverflow, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void OnOpenCommercialSupportCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.CommercialSupport, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Reachable only when OnBeforeStatusPurchaseCommand has enabled the command, that is
        // during evaluation.
        private void OnPurchaseCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.Purchase, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }


        private void OnOpenFollowOnTwitterCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.FollowOnTwitter, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void OnOpenSendSmileCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.SendSmile, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void OnOpenSendFrownCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.SendFrown, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void OnOpenSendFacepalmCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.SendFacepalm, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void OnOpenUserVoiceCommand( object? sender, EventArgs e )
        {
            try
            {
                WebBrowser.OpenUrl( Links.UserVoice, "Menu", null );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Status callback that enables Purchase only while the licensing service reports an
        // evaluation license; a sender that is not an OleMenuCommand is left untouched.
        private void OnBeforeStatusPurchaseCommand( object? sender, EventArgs e )
        {
            try
            {
                if (sender is OleMenuCommand menuCommand)
                {
                    menuCommand.Enabled = this.licensingService.Value.IsEvaluation;
                }
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Same action as ShowGeneralOptionPageMenuHandler, bound to a different command ID.
        private void OnOpenOptionDialogCommand( object? sender, EventArgs e )
        {
            try
            {
                this.ShowOptionPage( typeof(GeneralOptionsPage) );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Registers the four Solution Explorer context-menu commands, each paired with a
        // query-status callback that sets its visibility. The add-PostSharp command uses
        // guidDynamicMenuDevelopmentCmdSet, while the policy and aspect commands use the package
        // command set.
        private void AddMenuCommandHandlers()
        {
            if (this.GetService( typeof(IMenuCommandService) ) is OleMenuCommandService commandService)
            {
                var addPostSharp = MenuUtils.CreateMenuCommand( GuidList.guidDynamicMenuDevelopmentCmdSet,
                    14u, this.AddPostSharpToProjectAction,
                    this.QueryStatusForAddPostSharpToProjectAction );
                commandService.AddCommand( addPostSharp );

                var addAspect = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    1536u, this.AddAspectAction,
                    this.QueryStatusForAddAspectAction );
                commandService.AddCommand( addAspect );

                var addPolicyProject = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    1280u, this.AddPolicyToProjectAction,
                    this.QueryStatusForAddPolicyToProjectAction );
                commandService.AddCommand( addPolicyProject );

                var addPolicySolution = MenuUtils.CreateMenuCommand( GuidList.guidAspectPackageCmdSet,
                    1281u, this.AddPolicyToSolutionAction,
                    this.QueryStatusForAddPolicyToSolutionAction );
                commandService.AddCommand( addPolicySolution );
            }
            
            TraceUtility.TraceInformation( "Added custom command handlers for Solution Explorer context menu." );
        }

        // Shows the solution-level policy command when at least one top-level project passes
        // IsPolicySupportedForProject, stopping at the first match. The sender is cast directly,
        // so a sender of another type throws into the filter.
        private void QueryStatusForAddPolicyToSolutionAction( object? sender, EventArgs e )
        {
            try
            {
                var menuCommand = (OleMenuCommand) sender;

                var visible = false;
                foreach (Project m in this.dte.Solution.Projects)
                {
                    if (IsPolicySupportedForProject( m ))
                    {
                        visible = true;
                        break;
                    }
                }

                menuCommand.Visible = visible;
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Visible only when the selection maps to a project that GetSelectedProject accepts and
        // whose kind is policy-capable.
        private void QueryStatusForAddPolicyToProjectAction( object? sender, EventArgs e )
        {
            try
            {
                if (sender is OleMenuCommand menuCommand)
                {
                    Project? selectedProject = GetSelectedProject();

                    menuCommand.Visible = selectedProject != null && IsPolicySupportedForProject( selectedProject );
                }
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Builds a quick-action context for the whole solution and opens the policy wizard; when
        // there is no solution, nothing happens.
        private void AddPolicyToSolutionAction( object? sender, EventArgs e )
        {
            try
            {
                if (this.dte.Solution != null)
                {
                    var extenderProvider = this.quickActionContextFactory.Value.Create( this.dte.Solution );
                    this.AddPolicyActionImpl( extenderProvider );
                }
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Works from the raw selected hierarchy rather than GetSelectedProject, so the
        // shared-project check done there is not applied here; an unsupported project returns
        // silently.
        private void AddPolicyToProjectAction( object? sender, EventArgs e )
        {
            try
            {
                var selectedHierarchy = GetSelectedHierarchy();
                if (selectedHierarchy is not null)
                {
                    var selectedProject = selectedHierarchy.ToDteProject();
                    if (selectedProject is null || !selectedProject.IsProjectSupported())
                    {
                        // Not for this project.
                        return;
                    }

                    var extenderProvider = this.quickActionContextFactory.Value.Create( selectedHierarchy );
                    this.AddPolicyActionImpl( extenderProvider );
                }
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Offers the policies that apply to a context. Rules are kept when their AcceptableTargets
        // share a bit with Assembly or the 0x4000 flag and the evaluator finds them eligible; a
        // rule with no bit in that mask is dropped before the evaluator is asked. Their actions
        // are flattened, instantiated for the context and offered in a selection step.
        private void AddPolicyActionImpl( QuickActionContext context )
        {
            var applicableDiagnostics =
                this.quickActionProvider.Value.GetRules()
                    .Where( diagnostic
                        => (diagnostic.AcceptableTargets & (PostSharp.Extensibility.MulticastTargets.Assembly | (PostSharp.Extensibility.MulticastTargets) 0x4000)) != 0
                           && this.quickActionContextEvaluator.Value.IsEligible( context, diagnostic, CancellationToken.None ) );

            var actions = applicableDiagnostics.SelectMany( diagnostic => diagnostic.Actions );

            var selectPolicyDialog = new SelectActionProcess( context,
            actions.CreateInstances( context ).Cast<QuickActionInstance>(),
            new SelectActionOptions( "Select policy", "Select a policy", "Select the policy that will be added to the project." ) );

            // With no policy to offer, a warning box is shown, when IVsUIShell is available,
            // instead of an empty wizard.
            if (selectPolicyDialog.QuickActions.Count == 0)
            {
                Guid guid = default;

                if (this.serviceProvider.GetService( typeof(SVsUIShell) ) is IVsUIShell uiShell)
                {
                    uiShell.ShowMessageBox(
                        0u,
                        ref guid,
                        "PostSharp",
                        "There is no policy that can be added to this project.",
                        null,
                        0u,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                        OLEMSGICON.OLEMSGICON_WARNING,
                        1,
                        out _ );
                }

                return;
            }

            // The progress step that follows the selection may refresh and pause.
            var progressProcess = new ProgressProcess( selectPolicyDialog, mayRefresh: true, mayPause: true );

            var window = new VsWizardWindow( selectPolicyDialog, progressProcess )
            {
                Title = "Add PostSharp policy"
            };

            // Modal, so the menu handler returns only after the wizard closes.
            window.ShowModal();
        }

        // Visibility comes from QueryStatusForAddAspectAction, which asks the same service through
        // CanAddAspect.
        private void AddAspectAction( object? sender, EventArgs e )
        {
            try
            {
                this.addAspectService.Value.AddAspect();
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }


        private void QueryStatusForAddAspectAction( object? sender, EventArgs e )
        {
            try
            {
                if (sender is OleMenuCommand menuCommand)
                {
                    menuCommand.Visible = this.addAspectService.Value.CanAddAspect();
                }
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void AddPostSharpToProjectAction( object? sender, EventArgs e )
        {
            try
            {
                // Usage is recorded before the selection is resolved, so a click is counted even
                // when no supported project is selected.
                MetricsUtilities.ReportFeatureUsage( "AddPostSharpToProjectAction" );
                var selectedProject = GetSelectedProject();

                if (selectedProject != null)
                {
                    this.addPostSharpService.Value.AddPostSharp( selectedProject );
                }


            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Three outcomes, each traced: no acceptable selected project hides the command, a project
        // with PostSharp already installed hides it, and any other project shows it.
        private void QueryStatusForAddPostSharpToProjectAction( object? sender, EventArgs e )
        {
            try
            {
                if (sender is OleMenuCommand menucommand)
                {
                    var selectedProject = GetSelectedProject();

                    if (selectedProject is null)
                    {
                        TraceUtility.TraceInformation(
                            "Cannot get selected project - it is not possible to add PostSharp when no project is selected." );
                        menucommand.Visible = false;
                    }
                    else if (this.addPostSharpService.Value.IsPostSharpInstalled( selectedProject ))
                    {
                        TraceUtility.TraceInformation( "PostSharp already added to the selected project." );
                        menucommand.Visible = false;
                    }
                    else
                    {
                        TraceUtility.TraceInformation( "PostSharp can be added to the selected project." );
                        menucommand.Visible = true;
                    }
                }
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Maps the current selection to a DTE project. It returns null when nothing is selected,
        // the hierarchy does not convert, the project is unsupported or it is a shared project. It
        // is static because it works only through global services.
        private static Project? GetSelectedProject()
        {
            var hierarchy = GetSelectedHierarchy();

            if (hierarchy is null)
            {
                TraceUtility.TraceInformation( "GetSelectedHierarchy returned null" );
                return null;
            }

            var project = hierarchy.ToDteProject();

            if ((project is null) || !project.IsProjectSupported() || project.IsSharedProject())
            {
                return null;
            }

            return project;
        }

        // Asks the global selection monitor for the current selection and uses only the hierarchy
        // pointer; the item id, multi-select and container outputs are ignored. A failing HRESULT
        // throws.
        private static IVsHierarchy? GetSelectedHierarchy()
        {
            var hierarchyPtr = IntPtr.Zero;
            var itemId = VSConstants.VSITEMID_NIL;
            IVsMultiItemSelect? pMultiItemSelect = null;
            IntPtr ppSC = IntPtr.Zero;
            // Get current selection
            ExceptionHandler.ThrowOnFailure(
                ((IVsMonitorSelection) GetGlobalService( typeof(SVsShellMonitorSelection) )).GetCurrentSelection( out hierarchyPtr,
                    out itemId, out pMultiItemSelect,
                    out ppSC ), "IVsMonitorSelection.GetCurrentSelection" );

            if (hierarchyPtr == IntPtr.Zero)
            {
                // There is no selected hierarchy, for example when no project is opened.
                TraceUtility.TraceWarning( "IVsMonitorSelection.GetCurrentSelection returned NULL." );
                return null;
            }

            // The pointer is wrapped as a managed IVsHierarchy; the as cast yields null when the
            // object does not implement it.
            return Marshal.GetTypedObjectForIUnknown( hierarchyPtr, typeof(IVsHierarchy) ) as IVsHierarchy;
        }

        // Checks the project kind. The two kinds that InstallFxcopPropertyPage names as the C# and
        // Visual Basic flavors are accepted directly. For the third kind, the items' sub-projects
        // are searched recursively and the first accepted one returns true. Any other kind, or a
        // container with no accepted project, gives false.
        private static bool IsPolicySupportedForProject( Project project )
        {
            switch (project.GetKindSafe())
            {
                case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
                case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
                    return true;

                case "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}":
                    var items = project.ProjectItems;
                    if (items != null)
                    {
                        foreach (ProjectItem item in items)
                        {
                            var subProject = item.SubProject;
                            if (subProject != null && IsPolicySupportedForProject( subProject ))
                            {
                                return true;
                            }
                        }
                    }

                    break;
            }

            return false;
        }

        // Attached inside the initializedSync lock in OnIdeInitializedAsyncCore.
        private void OnSolutionOpened( object sender, EventArgs e )
        {
            this.StartOpenLearningToolWindow();
        }

        // Opens the learning window at most once per package instance. It opens when the per-user
        // auto-display flag is set, or when the startup option is on and the license is an
        // evaluation. The flag is cleared before the work is queued.
        [Profile]
        private void StartOpenLearningToolWindow()
        {
            TraceUtility.TraceInformation( "Solution opened. Checking if we should open the Learning toolbox." );

            // This check comes first, so after one opening later solutions return here before any
            // settings are read.
            if (this.learningToolWindowOpenedOnce)
            {
                TraceUtility.TraceInformation(
                    "Do not open the learning toolbox because it was already opened in this session." );
                return;
            }

            TraceUtility.TraceInformation( "AutoDisplayLearnToolWindowUser={0}, licenseManager",
                UserSettings.AutoDisplayLearnToolWindowUser );

            // Start a thread that will sleep and then load the learning path
            // We don't do this is the same thread as this function, because we found a weird deadlock.
            // UI threads *were* waiting for lock in MEF container and we'd also be waiting
            // for the lock in container, so we'd all deadlock
            // from experimentation - putting this into a separate thread with a bit of delay, so that
            // the TW could load fairly simply appeared to learn toolbox be working	

            if (UserSettings.AutoDisplayLearnToolWindowUser
                || (this.optionsService.Value.LearningHubOptions.OpenOnStartup && this.licensingService.Value.IsEvaluation))
            {
                TraceUtility.TraceInformation( "Opening the Learning Path tool window." );
                UserSettings.AutoDisplayLearnToolWindowUser = false;

                // The worker thread only waits; the window itself is shown on the GUI thread
                // through BeginInvoke.
                ThreadPool.QueueUserWorkItem( state =>
                    {
                        // give the package time to load
                        Thread.Sleep( 5000 );
                        GuiThreadHelper.BeginInvoke(
                            () => this.toolWindowManager.Value.ShowToolWindow<LearningHubToolWindow>() );
                    }
                );

                // learningtoolbox should open only once even if more than one solutions are opened.
                this.learningToolWindowOpenedOnce = true;
            }
        }

        // Opens the learning window on demand, whatever learningToolWindowOpenedOnce says.
        private void ShowLearnToolboxActionMenuHandler( object? sender, EventArgs e )
        {
            try
            {
                this.toolWindowManager.Value.ShowToolWindow<LearningHubToolWindow>();
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Null until OnIdeInitializedAsyncCore has built the provider from DTE.
        public IServiceProvider ServiceProvider => this.serviceProvider;

        // Same action as OnOpenOptionDialogCommand, bound to another command ID.
        private void ShowGeneralOptionPageMenuHandler( object? sender, EventArgs e )
        {
            try
            {
                this.ShowOptionPage( typeof(GeneralOptionsPage) );
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        // Tool windows are shown through the imported ToolWindowManager, so this works only after
        // MEF initialization succeeded.
        private void ShowAspectExplorerActionMenuHandler( object? sender, EventArgs e )
        {
            try
            {
                this.toolWindowManager.Value.ShowToolWindow<AspectExplorerToolWindow>();
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        private void ShowMetricsActionMenuHandler( object? sender, EventArgs e )
        {
            try
            {
                this.toolWindowManager.Value.ShowToolWindow<MetricsToolWindow>();
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }

        #endregion

        #region IVsShellPropertyEvents Members

        // Acts only when the zombie property turns false, meaning the shell has finished starting.
        // It then unadvises, clears the cookie and posts IDE initialization. It returns S_OK after
        // success and after a handled exception alike, so the shell sees no error code.
        int IVsShellPropertyEvents.OnShellPropertyChange( int propid, object var )
        {
            try
            {
                if (propid == (int) __VSSPROPID.VSSPROPID_Zombie && !(bool) var)
                {
                    var hr = this.shell.UnadviseShellPropertyChanges( this.adviseShellPropertyChangesCookie );
                    ExceptionHandler.ThrowOnFailure( hr, "IVsShell.UnadviseShellPropertyChanges failed." );
                    this.adviseShellPropertyChangesCookie = 0;

                    // We are really initialized now.
                    this.OnIdeInitialized();
                }

                return VSConstants.S_OK;
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
                return VSConstants.S_OK;
            }
        }

        #endregion

        // May be called from any thread; the task is added on the GUI thread.
        public void AddTask( Task task )
        {
            GuiThreadHelper.BeginInvoke( () => this.AddTaskImpl( task ) );
        }

        // Adds the task to TaskProvider, then brings the Error List window to the front.
        private void AddTaskImpl( Task task )
        {
            this.TaskProvider.Tasks.Add( task );
            ( (IVsErrorList) this.GetServiceChecked( typeof(SVsErrorList) ) ).BringToFront();
        }
        // Runs inside the initializedSync lock; it creates the project and solution property page
        // factories before the optional Code Analysis pages are added.
        [Profile]
        private void InitializeServices()
        {
            // Add custom property pages
            this.propertyPageFactory = new PropertyPageFactory( typeof(MainPropertyPage) );
            this.solutionPageFactory = new PropertyPageFactory( typeof(GeneralSolutionOptionsPage) );

            this.InstallFxcopPropertyPage();
        }

        // When the package with the first GUID is installed, the Code Analysis page is registered
        // at order 3 for the two project flavors. For a DTE version such as "15.0", new Version
        // gives Major 15, and 15 >= 11 enters the rule-set-editor branch. OptionalServices is
        // initialized only on this installed path.
        private void InstallFxcopPropertyPage()
        {
            var fxCopPackageGuid = new Guid( "72391CE3-743A-4a55-8927-4217541F6517" );
            var csharpProjectFlavor = new Guid( "FAE04EC0-301F-11d3-BF4B-00C04F79EFBC" );
            var propertyPageGuid = new Guid( "984AE51A-4B21-44E7-822C-DD5E046893EF" );
            var visualBasic = new Guid( "F184B08F-C81C-45f6-A57F-5ABD9991F28F" );


            // A failing HRESULT from IsPackageInstalled throws rather than being treated as not
            // installed.
            Marshal.ThrowExceptionForHR( this.shell.IsPackageInstalled( ref fxCopPackageGuid, out var isInstalled ) );

            if (isInstalled != 0)
            {
                TraceUtility.TraceInformation( "Adding property panes for Code Analysis." );

                this.InstallPropertyPage( new[] {csharpProjectFlavor, visualBasic}, propertyPageGuid, 3, "Code Analysis" );

                var visualStudio = new Version( this.dte.Version );

                // For Visual Studio 2012, we have to load an additional package to have the Rule Set Editor installed.
                if (visualStudio.Major >= 11)
                {
                    var ruleSetEditorGuid = new Guid( "B20604B0-72BC-4953-BB92-95BF26D30CFA" ); // Code Analysis Rule Set Editor (2012)

                    Marshal.ThrowExceptionForHR( this.shell.IsPackageInstalled( ref ruleSetEditorGuid, out var analysisRuleSetInstalled ) );

                    if (analysisRuleSetInstalled != 0)
                    {
                        // When the editor package is already loaded, LoadPackage is skipped, and a
                        // failed load is only traced.
                        this.shell.IsPackageLoaded( ref ruleSetEditorGuid, out var ruleSetIPackage );

                        if (ruleSetIPackage == null)
                        {
                            if (this.shell.LoadPackage( ref ruleSetEditorGuid, out ruleSetIPackage ) == VSConstants.S_OK)
                            {
                                TraceUtility.TraceInformation( "Successfully loaded package 'Code Analysis Rule Set Editor'." );
                            }
                            else
                            {
                                TraceUtility.TraceInformation( "Failed to load package 'Code Analysis Rule Set Editor'." );
                            }
                        }
                    }
                }


                OptionalServices.Initialize( visualStudio );
            }
            else
            {
                TraceUtility.TraceInformation( "Code Analysis is not installed. Don't add property panes." );
            }
        }

        // For each project type, opens or creates Projects\{type}\ConfigPropertyPages\{page} under
        // the current user's copy of the application root. It writes PageOrder as a DWORD and the
        // page name as the default value, overwriting earlier values. The doubled braces in the
        // format string produce literal braces around each GUID.
        private void InstallPropertyPage(
            Guid[] projectTypesGuid,
            Guid propertyPageGuid,
            int pageOrder,
            string name )
        {
            foreach (var guid in projectTypesGuid)
            {
                using (var key =
                       OpenWritableRegistryKey( this.GetKeyName( string.Format( @"Projects\{{{0}}}\ConfigPropertyPages\{{{1}}}", guid,
                           propertyPageGuid ) ) ))
                {
                    TraceUtility.TraceInformation( "Writing registry key '{0}'", key.ToString() );

                    key.SetValue( "PageOrder", pageOrder, RegistryValueKind.DWord );
                    key.SetValue( null, name, RegistryValueKind.String );
                }
            }
        }

        // Opens the key for writing, and creates it under HKEY_CURRENT_USER when it does not exist
        // yet.
        private static RegistryKey OpenWritableRegistryKey( string keyName )
        {
            return Microsoft.Win32.Registry.CurrentUser.OpenSubKey( keyName, true ) ??
                   Microsoft.Win32.Registry.CurrentUser.CreateSubKey( keyName );
        }

        // RegistryKey.Name starts with the hive name, so everything up to the first backslash is
        // cut. For example, "HKEY_CURRENT_USER\Software\X" with subKey "A" becomes "Software\X\A",
        // which is relative to the hive.
        private string GetKeyName( string subKey )
        {
            var root = this.ApplicationRegistryRoot.Name + @"\" + subKey;
            var indexOfBackSlash = root.IndexOf( '\\' );
            return root.Substring( indexOfBackSlash + 1 );
        }

        // Parses the trimmed file text as a Version, so " 1.2.3 " with a trailing newline gives
        // 1.2.3. A missing file, a read error or a malformed string returns null.
        private static Version? ReadVersionFile( string file )
        {
            try
            {
                return new Version( File.ReadAllText( file ).Trim() );
            }
            catch (Exception)
            {
                return null;
            }
        }
        // Flushes metrics without waiting, disposes the base package, then disposes only the
        // extension services whose Lazy value was created, so unused extensions are not built just
        // to be disposed. The array is cleared, so a second Dispose skips the loop.
        protected override void Dispose( bool disposing )
        {
            try
            {
                MetricsUtilities.FlushFeatureUsage( wait: false );
               
                base.Dispose( disposing );

                if (this.extensionServices != null)
                {
                    foreach (var service in this.extensionServices)
                    {
                        if (service.IsValueCreated)
                        {
                            service.Value.Dispose();
                        }
                    }

                    this.extensionServices = null;
                }
            }
            catch (Exception ex) when (UnhandledExceptionHandler.HandleException( ex ))
            {
            }
        }
    }
}
