/*
 * Implements the Visual Studio package that hosts the extension's menus, tool windows, option
 * pages and product information inside the IDE. Initialize runs on the package's own thread and
 * marshals the package's service provider into a COM stream. It then waits until the shell reports
 * that the DTE exists and posts OnIdeInitializedAsync to the UI window through BeginInvoke. That
 * method builds the service provider, satisfies the MEF imports, registers command handlers,
 * raises IdeInitialized and starts follow-up work. BeginInvoke is shared by everything that must
 * run on the UI thread, and it keeps retrying on the thread pool until a dialog-owner window in
 * this process is available. Dispose releases the extension services that were actually created
 * and shuts down the window dispatcher.
 */
namespace PostSharp.VisualStudio
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using EnvDTE80;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.ComponentModelHost;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.Win32;
    using PostSharp.Aspects;
    using PostSharp.HQ;
    using PostSharp.HQ.Wizard;
    using PostSharp.HQ.Wizard.Progress;
    using PostSharp.Patterns.Contracts;
    using PostSharp.Sdk;
    using PostSharp.Sdk.User;
    using PostSharp.VisualStudio.Services;
    using PostSharp.VisualStudio.Services.Configuration;
    using PostSharp.VisualStudio.Services.Licencing;
    using PostSharp.VisualStudio.Services.NuGet;
    using PostSharp.VisualStudio.Services.QuickAction;
    using PostSharp.VisualStudio.Utils;
    using PostSharp.VisualStudio.View.Dialogs;
    using PostSharp.VisualStudio.View.Options;
    using PostSharp.VisualStudio.View.PropertyPages;
    using PostSharp.VisualStudio.View.ToolWindows.Assist;
    using PostSharp.VisualStudio.View.ToolWindows.Learn;
    using IStream = System.Runtime.InteropServices.ComTypes.IStream;

    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides
    /// the implementation of the IVsPackage interface and uses the registration attributes
    /// defined in the framework to register itself and its components with the shell.
    /// </para>
    /// </remarks>
    // This attribute tells the PkgDef creation utility (CreatePkgDef.exe) that this class is a package.
    // PackageRegistration is defined in Microsoft.VisualStudio.Shell.
    // This attribute is used to register the information needed to show this package in the Help/About dialog of Visual Studio.
    // InstalledProductRegistration is defined in Microsoft.VisualStudio.Shell.
    // This attributes tells the shell that this package exposes some menus.
    [ProvideLoadKey("Standard", "3.0", "PostSharp", "BrineMex", 1),
    Guid("A3BC2802-87E4-4BFA-B3B4-169728639FB2"),
    PackageRegistration(UseManagedResourcesOnly = true),
    InstalledProductRegistration("PostSharp", null, "4.1.2.0"),
    DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\10.0"),
    ProvideMenuResource(1000, 1),
    ProvideOptionPage(typeof(LicensingOptionsPage), "PostSharp", "License", 0, 0, false),
    ProvideOptionPage(typeof(ProblemReportingOptionsPage), "PostSharp", "Error Reporting", 0, 0, false),
    ProvideOptionPage(typeof(AdvancedOptionsPage), "PostSharp", "Advanced", 0, 0, false),
    ProvideOptionPage(typeof(EditorOptionsPage), "PostSharp", "Editor", 0, 0, false),
    ProvideToolWindow(typeof(View.ToolWindows.AspectExplorer.AspectExplorerToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26"),
    ProvideToolWindow(typeof(LearnToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26"),
    ProvideOptionPage(typeof(CeipOptionsPage), "PostSharp", "CEIP", 0, 0, false),
    ProvideOptionPage(typeof(CompiledImagesOptionsPage), "PostSharp", "Compiled Images", 0, 0, false),
    ProvideAutoLoad("adfc4e64-0397-11d1-9f4e-00a0c911004f")]
    public sealed class VsPackage: Package, IVsInstalledProduct, IVsShellPropertyEvents
    {
        /// <summary>
        /// Resource id returned by both IdBmpSplash and IdIcoLogoForAboutbox, so the splash bitmap
        /// and the About-box icon share one resource.
        /// </summary>
        private const int packageIconResourceId = 400;
        /// <summary>
        /// Created in InitializeServices with MainPropertyPage as its page type, which happens
        /// after the IDE is initialized.
        /// </summary>
        PropertyPageFactory propertyPageFactory;
        /// <summary>
        /// Set once by the constructor through an atomic compare-exchange. Any later construction
        /// attempt throws instead of replacing it.
        /// </summary>
        public static VsPackage Instance;

        /// <summary>
        /// Kept in fields after being added to the command service in OnIdeInitializedAsync. Most
        /// other commands are only held in locals.
        /// </summary>
        private MenuCommand menuItemAspectExplorer;

        private MenuCommand menuItemShowOptions;
        /// <summary>
        /// Re-read in OnIdeInitializedAsync because it may still be null when Initialize runs.
        /// Every method that touches the solution or the version assumes it is set by then.
        /// </summary>
        private DTE2 dte;
        /// <summary>
        /// Used for shell-property advice, package-installed queries and package loading.
        /// </summary>
        private IVsShell shell;
        /// <summary>
        /// Cookie from AdviseShellPropertyChanges. It is reset to 0 once OnShellPropertyChange
        /// unadvises.
        /// </summary>
        private uint adviseShellPropertyChangesCookie;
        /// <summary>
        /// Last dialog-owner window handle that BeginInvoke verified as belonging to this process.
        /// Queued actions are dispatched to this handle.
        /// </summary>
        private IntPtr hWnd;

        /// <summary>
        /// Holds the package's service provider marshalled by Initialize. It is consumed by the
        /// first GetServiceFromBackgroundThread call and then set to null.
        /// </summary>
        private IStream serviceProviderStream;
        /// <summary>
        /// Unmarshalled proxy cached on first use, because the stream it comes from can be read
        /// only once.
        /// </summary>
        private IServiceProvider backgroundServiceProvider;

        /// <summary>
        /// This and the other [Import] fields stay unset until SatisfyImportsOnce runs in
        /// OnIdeInitializedAsync, so no code path may read them before that point.
        /// </summary>
        [Import]
        private Lazy<IModelService> modelService;

        /// <summary>
        /// Each extension's OnIdeInitialized is called after imports are satisfied. Dispose
        /// disposes only the ones whose lazy value was created.
        /// </summary>
        [ImportMany]
        private Lazy<IPackageExtensionService>[] extensionServices;

        [Import]
        private Lazy<IOptionsService> optionsService;

        [Import]
        private Lazy<ILicensingService> licensingService;

        [Import]
        private Lazy<IQuickActionProvider> quickActionProvider;

        /// <summary>
        /// Interface id used by both the marshal and the unmarshal calls, so the stream is read
        /// back as the same interface it was written as.
        /// </summary>
        private static Guid serviceProviderGuid;

        /// <summary>
        /// Created in Initialize with this package as its owner. AddTaskImpl appends tasks to it on
        /// the UI thread.
        /// </summary>
        public TaskProvider TaskProvider;

        /// <summary>
        /// Created only when the DiagnosticWindow advanced option is on, and otherwise stays null.
        /// </summary>
        private DiagnosticPaneTraceListener listener;
        /// <summary>
        /// Per-session guard so the Learn window is auto-opened at most once, even when several
        /// solutions are opened.
        /// </summary>
        private bool learningToolWindowOpenedOnce;
        /// <summary>
        /// Backing delegate for IdeInitialized, updated without locks by the accessors and invoked
        /// from OnIdeInitializedAsync.
        /// </summary>
        private EventHandler ideInitialized;
        private MenuCommand learnPostSharpMenuItem;

        /// <summary>
        /// Imported as the same contract as modelService. It is used only to subscribe to
        /// SolutionOpened.
        /// </summary>
        [Import]
        private Lazy<IModelService> solutionWatcher;

        /// <summary>
        /// Wraps the DTE as an OLE service provider. It is null until OnIdeInitializedAsync, which
        /// is also when the ServiceProvider property starts returning it.
        /// </summary>
        private ServiceProvider serviceProvider;
        private IComponentModel container;

        /// <summary>
        /// Imported directly rather than lazily, so it is instantiated as soon as
        /// SatisfyImportsOnce runs. The query-status handlers dereference it without a null check.
        /// </summary>
        [Import]
        private INuGetService nugetService;

        /// <summary>
        /// Used by BeginInvoke to check that a dialog-owner handle belongs to the current process
        /// before posting actions to it.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        /// <summary>
        /// Writes a marshalled reference of an interface into a stream, so another thread of the
        /// same process can obtain a usable proxy.
        /// </summary>
        [DllImport("ole32.dll")]
        static extern int CoMarshalInterThreadInterfaceInStream([In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, out IStream ppStm);

        /// <summary>
        /// Reads the proxy back and releases the stream, which is why the stream can be consumed
        /// only once.
        /// </summary>
        [DllImport("ole32.dll")]
        static extern int CoGetInterfaceAndReleaseStream(IStream pStm, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Runs once before any instance exists, so the exception packager and the assembly
        /// resolvers are in place before Initialize can fail.
        /// </summary>
        static VsPackage()
        {
            serviceProviderGuid = new Guid("6d5140c1-7436-11ce-8034-00aa006009fa");

            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(typeof(VsPackage).Assembly.Location);
            Version ver = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);

            ExceptionPackager.SetApplicationInfo("PostSharp VSX 3.0", ver, null);

            // Hooks both normal and reflection-only resolution, so dependencies stored next to the
            // package assembly can be found in either context.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver;
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += AssemblyResolver;
        }

        /// <summary>
        /// Resolves a missing assembly by probing only the package's own directory. It returns null
        /// so other resolvers can still try when no file is found.
        /// </summary>
        private static Assembly AssemblyResolver(object sender, ResolveEventArgs args)
        {
            AssemblyName name = new AssemblyName(args.Name);

            string vsxFile = Path.Combine(Path.GetDirectoryName(typeof(VsPackage).Assembly.Location), name.Name + ".dll");

            if (!File.Exists(vsxFile))
                return null;

            Assembly assembly = Assembly.LoadFrom(vsxFile);

            return assembly;
        }

        /// <summary>
        /// Lock that serializes the event subscription, service setup and IdeInitialized raise done
        /// during OnIdeInitializedAsync.
        /// </summary>
        readonly object initializedSync = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="VsPackage"/> class.
        /// </summary>
        public VsPackage()
        {
            // Atomically claims the static Instance slot. A second construction finds it already
            // set and throws, so the process never holds two live package instances.
            if (Interlocked.CompareExchange(ref Instance, this, null) != null)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Reads through the lazily imported options service, so it throws if accessed before
        /// imports are satisfied in OnIdeInitializedAsync.
        /// </summary>
        private IAdvancedOptions AdvancedOptions
        {
            get
            {
                return this.optionsService.Value.AdvancedOptions;
            }
        }

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            try
            {
                // Both static initializers run first, before anything below can post work to the
                // UI window or check thread affinity.
                RequireGuiThreadAttribute.Initialize();
                HWndDispatcher.Initialize();


                // The task provider is created here rather than after IDE initialization, so
                // TaskProvider is non-null once Initialize succeeds.
                this.TaskProvider = new TaskProvider(this);

                this.shell = (IVsShell)this.GetService(typeof(SVsShell));
                // Right after this, the package marshals itself into serviceProviderStream on this
                // thread. This has to happen before any BeginInvoke call, because BeginInvoke
                // reads the provider from the stream on whatever thread it runs.
                this.dte = (DTE2)this.GetService(typeof(SDTE));

                // This call MUST be synchronous because we share the service provider through a COM2 stream, which is not thread safe.
                ExceptionHandler.ThrowOnFailure(CoMarshalInterThreadInterfaceInStream(ref serviceProviderGuid, this, out this.serviceProviderStream), "CoMarshalInterThreadInterfaceInStream failed.");

                // A null DTE means the shell is not ready yet. The package subscribes to shell
                // property changes and lets OnShellPropertyChange start initialization when the
                // zombie state ends.
                if (this.dte == null)
                {

                    TraceUtility.TraceInformation("DTE is not yet initialized.");
                    ExceptionHandler.ThrowOnFailure(this.shell.AdviseShellPropertyChanges(this, out this.adviseShellPropertyChangesCookie), "IVsShell.AdviseShellPropertyChanges failed.");
                }
                else
                {
                    // The DTE already exists, so IDE initialization is posted immediately rather
                    // than waiting for a shell event.
                    this.OnIdeInitialized();
                }

                // Called after the package's own setup. If that setup throws and the handler
                // chooses Return, the base initialization is skipped.
                base.Initialize();
            }
            catch (Exception e)
            {
                // Every entry point in this class uses this pattern: the shared handler decides
                // whether the exception is swallowed (Return) or rethrown with its original stack.
                if (VsPackageExceptionHandler.OnException(e) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Gives any thread access to the package's service provider. The first call unmarshals it
        /// from the stream and caches the proxy, and later calls reuse the cached proxy.
        /// </summary>
        object GetServiceFromBackgroundThread(Type serviceType)
        {
            if (this.backgroundServiceProvider == null)
            {

                object streamedObject;
                // Fails if the stream was already consumed, which is why the cached provider is
                // checked first and the stream field is cleared afterwards.
                ExceptionHandler.ThrowOnFailure(CoGetInterfaceAndReleaseStream(this.serviceProviderStream, ref serviceProviderGuid, out streamedObject),
                    "CoGetInterfaceAndReleaseStream failed.");

                this.backgroundServiceProvider = (IServiceProvider)streamedObject;

                // This memory barrier is safe since service providers are agile.

                Thread.MemoryBarrier();
                // Cleared after the barrier so that a thread which sees the null stream also sees
                // the cached provider assigned above.
                this.serviceProviderStream = null;
            }

            return this.backgroundServiceProvider.GetService(serviceType);
        }

        /// <summary>
        /// Initialization touches COM UI services, so instead of running inline it is posted to the
        /// UI window through BeginInvoke.
        /// </summary>
        private void OnIdeInitialized()
        {
            this.BeginInvoke(this.OnIdeInitializedAsync);
        }


        /// <summary>
        /// Runs on the UI thread and performs the ordered IDE startup: service provider and MEF
        /// imports first, then extensions, tracing, menus, services, the IdeInitialized raise and
        /// the model refresh, and finally the first-setup check.
        /// </summary>
        private void OnIdeInitializedAsync()
        {
            try
            {
                TraceUtility.TraceInformation("IDE Initialized.");
                // Fetched again here because this may run after OnShellPropertyChange, when the
                // DTE has just become available.
                this.dte = (DTE2)this.GetService(typeof(SDTE));

                this.serviceProvider = new ServiceProvider(this.dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
                // The component model is used next to satisfy this package's [Import] fields.
                // Every lazy and imported field read later in this method depends on that call.
                this.container = (IComponentModel)this.serviceProvider.GetService(typeof(SComponentModel));

                // Imports are not satisfied automatically on the package, so satisfy them explicitly.
                container.DefaultCompositionService.SatisfyImportsOnce(this);

                // extensionServices is a MEF ImportMany array. An empty set of extensions simply
                // skips this loop.
                foreach (var extension in this.extensionServices)
                {
                    // Accessing Value creates the extension, which is why Dispose later checks
                    // IsValueCreated before disposing.
                    extension.Value.OnIdeInitialized();
                }

                TraceUtility.TraceInformation("Executing CompleteInitialization.");
                // Nested catches keep a failure in reading options or starting the diagnostic
                // listener from stopping the menu and service setup below. Such failures are only
                // written to the debugger log.
                try
                {
                    // Set up Trace handling
                    try
                    {
                        // Reading this option forces the lazy options service to be created.
                        if (this.AdvancedOptions.DiagnosticWindow)
                        {
                            TraceUtility.TraceInformationEnabled = true;
                            // Created here but initialized separately below, so a listener created
                            // before an exception still gets initialized.
                            this.listener = new DiagnosticPaneTraceListener();
                        }
                        else
                        {
                            TraceUtility.TraceInformationEnabled = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debugger.Log(0, "PostSharp", ex.ToString());
                    }

                    // The listener stays null when the option is off or the option read failed, so
                    // Initialize is skipped in both cases.
                    if (this.listener != null)
                    {
                        this.listener.Initialize(this);
                    }

                }
                catch (Exception ex)
                {
                    Debugger.Log(0, "PostSharp", ex.ToString());
                }

                // Add our command handlers for menu (commands must exist in the .vsct file)
                OleMenuCommandService mcs = this.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
                // Each command id must match a command defined in the package's command table. An
                // id that isn't defined there never shows up in the IDE.
                if (mcs != null)
                {
                    // Create the command for the tool window
                    this.menuItemAspectExplorer = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 257u, this.ShowToolWindowActionMenuHandler);
                    // Shows the Aspect Explorer tool window.
                    mcs.AddCommand(this.menuItemAspectExplorer);

                    // Shows the Learn tool window on demand, regardless of the once-per-session
                    // flag used by the automatic opening.
                    this.learnPostSharpMenuItem = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 258u, this.ShowLearnToolboxActionMenuHandler);
                    mcs.AddCommand(this.learnPostSharpMenuItem);


                    // Opens the Advanced options page, which differs from the top-level options
                    // command that opens the Editor page.
                    this.menuItemShowOptions = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 288u, this.ShowGeneralOptionPageMenuHandler);
                    mcs.AddCommand(this.menuItemShowOptions);
                }
                else
                {
                    TraceUtility.TraceError("Cannot get IMenuCommandService.");
                }

                // These two methods fetch the command service again themselves, so they still run,
                // and just skip registration, when it is missing.
                this.AddMenuCommandHandlers();
                this.AddMainMenuCommandHandlers();

                // Subscription, service setup, the global provider hand-off, the IdeInitialized
                // raise and the model refresh all happen under one lock, so these steps are not
                // interleaved with other code that takes initializedSync.
                lock (this.initializedSync)
                {
                    // Subscribing reads the lazy model service. Later solution openings then run
                    // the same Learn and Assist window logic as the already-open branch below.
                    this.solutionWatcher.Value.SolutionOpened += this.OnSolutionOpened;

                    // Must run after the DTE and shell are available, because it queries installed
                    // packages and reads the DTE version.
                    this.InitializeServices();

                    GlobalServiceProvider.OnIdeInitialized(this.serviceProvider);

                    // Handlers added after this point are not called by this method. After the
                    // raise, the model is refreshed so a solution loaded before initialization is
                    // picked up.
                    if (this.ideInitialized != null)
                    {
                        this.ideInitialized(this, EventArgs.Empty);
                    }


                    // If the solution is already opened, refresh it now that IDE has been initialized.
                    this.modelService.Value.RefreshAsync();

                }

                // Covers a solution loaded before the IDE finished initializing, for which
                // SolutionOpened was already missed.
                if (this.dte.Solution != null)
                {
                    // The solution is already opened.
                    this.StartOpenLearningToolWindow();
                    // The Assist window is only hidden if it already exists, because
                    // HideToolWindow never creates it.
                    this.HideToolWindow<AssistToolWindow>();
                }

                // Runs last, after menus and services are ready, so a failure in the first-setup
                // check does not prevent them.
                this.AfterIdeInitialized();
            }
            catch (Exception e)
            {
                if (VsPackageExceptionHandler.OnException(e) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Add module handlers to menu of the package.
        /// </summary>
        private void AddMainMenuCommandHandlers()
        {
            // The direct cast throws if the service exists but is not an OleMenuCommandService,
            // unlike the 'as' casts used elsewhere.
            OleMenuCommandService mcs = (OleMenuCommandService)this.GetService(typeof(IMenuCommandService));
            if (mcs != null)
            {
                MenuCommand mainMenuCommand;

                // A single local is reused for the top-level commands. Registration with the
                // command service keeps each command alive.
                mainMenuCommand = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12294u, this.OnOpenQuickActionManagerCommand);
                mcs.AddCommand(mainMenuCommand);

                mainMenuCommand = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12289u, this.OnOpenOptionDialogCommand);
                mcs.AddCommand(mainMenuCommand);

                mainMenuCommand = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12291u, this.OnOpenDocumentationCommand);
                mcs.AddCommand(mainMenuCommand);

                // The purchase command also gets a query-status handler, so its enabled state is
                // recomputed whenever the menu is shown.
                OleMenuCommand purchaseCommand = MenuUtils.CreateMenuCommand(GuidList.guidAspectPackageCmdSet, 12293u, this.OnPurchaseCommand, this.OnBeforeStatusPurchaseCommand);
                mcs.AddCommand(purchaseCommand);
            }

            TraceUtility.TraceInformation("Added custom command handlers for top level menu.");
        }

        /// <summary>
        /// Opens the quick-action manager dialog modally. Control returns once the user closes it.
        /// </summary>
        private void OnOpenQuickActionManagerCommand(object sender, EventArgs e)
        {
            try
            {
                QuickActionManagerWindow dlg = new QuickActionManagerWindow();
                dlg.ShowModal();
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// About-box handler. No command is registered for it in this class.
        /// </summary>
        private void OnOpenAboutBoxCommand(object sender, EventArgs e)
        {
            try
            {
                View.Dialogs.AboutBox dlg = new View.Dialogs.AboutBox();
                dlg.ShowModal();
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Opens the purchase link through the shared WebBrowser helper, tagging the source as the
        /// menu.
        /// </summary>
        private void OnPurchaseCommand(object sender, EventArgs e)
        {
            try
            {
                WebBrowser.OpenUrl(Links.Purchase, "Menu");
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Enables the purchase command only when the licensed feature flags lack the Ultimate bit.
        /// </summary>
        private void OnBeforeStatusPurchaseCommand(object sender, EventArgs e)
        {
            try
            {
                // The direct cast throws for a non-command sender before the null check can apply,
                // so the check only guards against a null sender.
                OleMenuCommand command = (OleMenuCommand)sender;
                if (command != null)
                {
                    // Example: if LicensedFeatures includes Ultimate, the AND is non-zero and the
                    // command is disabled. With any set of flags without that bit, it is enabled.
                    command.Enabled = (this.licensingService.Value.LicensedFeatures & LicenseRequirement.Ultimate) == 0;
                }
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        private void OnOpenDocumentationCommand(object sender, EventArgs e)
        {
            try
            {
                WebBrowser.OpenUrl(Links.Documentation, "Menu");
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The top-level options command opens the Editor page.
        /// </summary>
        private void OnOpenOptionDialogCommand(object sender, EventArgs e)
        {
            try
            {
                this.ShowOptionPage(typeof(EditorOptionsPage));
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }

            }
        }

        /// <summary>
        /// Add module handlers to menu of the package.
        /// </summary>
        private void AddMenuCommandHandlers()
        {
            // Registers the Solution Explorer context commands, each pairing an execute handler
            // with a query-status handler that controls visibility.
            OleMenuCommandService mcs = this.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (mcs != null)
            {
                // Command for adding Postsharp to an existing project
                var commandAddPostSharpDynamic = MenuUtils.CreateMenuCommand(
                    GuidList.guidDynamicMenuDevelopmentCmdSet,
                    14u,
                    this.AddPostSharpToProjectAction, this.QueryStatusForAddPostSharpToProjectAction);

                // Visible only for a supported project that does not yet have the package
                // installed. See QueryStatusForAddPostSharpToProjectAction.
                mcs.AddCommand(commandAddPostSharpDynamic);


                // Project-level policy command, shown only for the one project kind accepted by
                // IsPolicySupportedForProject.
                var commandAddPolicy = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    1280u,
                    this.AddPolicyToProjectAction, 
                    this.QueryStatusForAddPolicyToProjectAction);

                mcs.AddCommand(commandAddPolicy);

                // Solution-level policy command, shown when at least one project of that kind
                // exists.
                var commandAddPolicyToSolution = MenuUtils.CreateMenuCommand(
                    GuidList.guidAspectPackageCmdSet,
                    1281u,
                    this.AddPolicyToSolutionAction,
                    this.QueryStatusForAddPolicyToSolutionAction);

                mcs.AddCommand(commandAddPolicyToSolution);
            }

            TraceUtility.TraceInformation("Added custom command handlers for Solution Explorer context menu.");
        }

        /// <summary>
        /// Shows the solution-level policy command when any project in dte.Solution.Projects passes
        /// IsPolicySupportedForProject and the NuGet service is available.
        /// </summary>
        private void QueryStatusForAddPolicyToSolutionAction(object sender, EventArgs e)
        {
            try
            {
                var addPolicyToSolutionItem = (OleMenuCommand)sender;
                var supportedProjectFound = false;
                // Stops at the first matching project. A solution with no projects leaves the flag
                // false and the command hidden.
                foreach (EnvDTE.Project project in this.dte.Solution.Projects)
                {
                    if (IsPolicySupportedForProject(project))
                    {
                        supportedProjectFound = true;
                        break;
                    }
                }

                // The loop runs before the NuGet availability check, so the projects are walked
                // even when the service is unavailable.
                addPolicyToSolutionItem.Visible = supportedProjectFound && this.nugetService.IsServiceAvailable;
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Shows the project-level policy command only when the current selection maps to a
        /// supported project of the policy kind and NuGet is available.
        /// </summary>
        private void QueryStatusForAddPolicyToProjectAction(object sender, EventArgs e)
        {
            try
            {
                var menuCommand = (OleMenuCommand)sender;
                if (menuCommand != null)
                {
                    var project = GetSelectedProject();
                    // GetSelectedProject already filters by IsProjectSupported, so this
                    // additionally narrows the result to the single kind accepted for policies.
                    menuCommand.Visible = project != null && this.nugetService.IsServiceAvailable && IsPolicySupportedForProject(project);
                }
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Does nothing when no solution is loaded. Otherwise it runs the policy wizard against the
        /// whole solution with no extra processes.
        /// </summary>
        private void AddPolicyToSolutionAction (object sender, System.EventArgs e)
        {
            try
            {
                if (this.dte.Solution != null)
                {
                    var context = new QuickActionContext(this.dte.Solution);
                    this.AddPolicyActionImpl(context);
                }
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the policy wizard for the selected project, putting a package upgrade step first
        /// when the project needs one.
        /// </summary>
        private void AddPolicyToProjectAction(object sender, EventArgs e)
        {
            try
            {
                EnvDTE.Project project = GetSelectedProject();
                if (project != null)
                {
                    List<IWizardProcess> processes = new List<IWizardProcess>();

                    // Added to the list before AddPolicyActionImpl appends the selection and
                    // progress steps, so the upgrade page comes first in the wizard.
                    UpgradePackageProcess upgradePackageProcess = new UpgradePackageProcess(project);
                    if (upgradePackageProcess.IsRequired)
                    {
                        processes.Add(upgradePackageProcess);
                    }

                    var context = new QuickActionContext(project);
                    this.AddPolicyActionImpl(context, processes);
                }
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }

            }
        }

        /// <summary>
        /// Collects eligible quick actions for the context and, when there are any, runs a modal
        /// wizard of the given processes followed by selection and progress. A null process list is
        /// treated as empty.
        /// </summary>
        private void AddPolicyActionImpl(QuickActionContext context, List<IWizardProcess> processes = null)
        {
            if (processes == null)
            {
                processes = new List<IWizardProcess>();
            }

            // Keeps only QuickAction instances whose AcceptableTargets include the Project or
            // Solution flag and that report themselves eligible for this context. Other
            // IQuickAction implementations are dropped.
            var providerQuickActions = this.quickActionProvider.Value.GetActions()
                .Where(action =>
                    action is QuickAction
                    && (((QuickAction)action).AcceptableTargets & (QuickActionTargets.Project | QuickActionTargets.Solution)) != 0
                    && ((QuickAction)action).IsEligible(context));

            // The instances are created for the same context that the eligibility filter used.
            SelectActionProcess selectProcess =
                new SelectActionProcess(
                    providerQuickActions.CreateInstances(context).Cast<QuickActionInstance>(),
                    new SelectActionOptions(
                        "Select policy",
                        "Select a policy",
                        "Select the policy that will be added to the project."));

            // With nothing to offer, the user gets a warning box and no wizard is opened. If the
            // UI shell is unavailable, the method returns silently.
            if (selectProcess.QuickActions.Count == 0)
            {
                // An all-zero class id is passed only because ShowMessageBox takes it by
                // reference.
                Guid clsidComponent = new Guid();          
                IVsUIShell vsUiShell = this.serviceProvider.GetService(typeof (SVsUIShell)) as IVsUIShell;
                if (vsUiShell != null)
                {
                    int nResult = 0;
                    vsUiShell.ShowMessageBox(0, ref clsidComponent, "PostSharp",
                        "There is no policy that can be added to this project.",
                        null, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_WARNING, 1,
                        out nResult);
                }

                return;
            }
            
            // The progress step is built around the selection step so that it can run the action
            // the user picked.
            ProgressProcess progressProcess = new ProgressProcess(selectProcess, true, true);

            // Order matters: any caller-supplied processes come first, then selection, then
            // progress.
            processes.Add(selectProcess);
            processes.Add(progressProcess);

            VsWizardWindow wizardWindow = new VsWizardWindow(processes)
            {
                Title = "Add PostSharp policy"
            };

            // Blocks until the wizard closes.
            wizardWindow.ShowModal();
        }


        /// <summary>
        /// Installs the new-package dependency into the selected project through the NuGet service.
        /// It does nothing when no supported project is selected.
        /// </summary>
        private void AddPostSharpToProjectAction(object sender, EventArgs e)
        {
            try
            {

                EnvDTE.Project project = GetSelectedProject();
                if (project != null)
                {
                    // The install uses DependencySpec.NewPostSharpPackage, while the visibility
                    // check tests DependencySpec.ExistingPostSharpPackage.
                    nugetService.InstallPackage(project, DependencySpec.NewPostSharpPackage, true);
                }
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Hides the add command unless a supported project is selected, NuGet is available and the
        /// package is not yet installed in that project.
        /// </summary>
        private void QueryStatusForAddPostSharpToProjectAction(object sender, EventArgs e)
        {
            try
            {
                var menuCommand = (OleMenuCommand)sender;
                if (menuCommand != null)
                {
                    EnvDTE.Project project = GetSelectedProject();
                    // No selection or an unsupported project kind hides the command instead of
                    // leaving a stale visibility state.
                    if (project == null)
                    {
                        menuCommand.Visible = false;
                    }
                    else
                    {
                        // The NuGet availability check comes first, so IsPackageInstalled is never
                        // queried while the service is unavailable.
                        menuCommand.Visible = nugetService.IsServiceAvailable && !nugetService.IsPackageInstalled(project, DependencySpec.ExistingPostSharpPackage);
                    }
                }
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Maps the current shell selection to a DTE project. It returns null when nothing
        /// hierarchical is selected, the hierarchy has no DTE project, or the project kind is not
        /// one IsProjectSupported accepts.
        /// </summary>
        private static EnvDTE.Project GetSelectedProject()
        {
            // target == the C# or VB project
            IntPtr hierarchyPtr, selectionContainerPtr;
            uint projectItemId;
            IVsMultiItemSelect multiItemSelect;
            // Obtained through the static global service accessor, so this works without a package
            // instance.
            IVsMonitorSelection monitorSelection =
                (IVsMonitorSelection)Package.GetGlobalService(typeof(SVsShellMonitorSelection));

            // A failing HRESULT throws here. A successful call with no hierarchy selected gives a
            // zero pointer, handled next.
            ExceptionHandler.ThrowOnFailure(monitorSelection.GetCurrentSelection(out hierarchyPtr, out projectItemId, out multiItemSelect, out selectionContainerPtr), "IVsMonitorSelection.GetCurrentSelection");

            // A zero pointer, for example when the focus is outside a hierarchy window, produces a
            // warning trace and null.
            if (hierarchyPtr == IntPtr.Zero)
            {
                TraceUtility.TraceWarning("IVsMonitorSelection.GetCurrentSelection returned NULL.");
                return null;
            }

            // The 'as' cast yields null if the object does not implement IVsHierarchy, and
            // ToDteProject is then called on that null.
            IVsHierarchy selectedHierarchy = Marshal.GetTypedObjectForIUnknown(hierarchyPtr, typeof(IVsHierarchy)) as IVsHierarchy;

            // Unsupported kinds are filtered out here, so callers never see a project of another
            // kind.
            EnvDTE.Project project = selectedHierarchy.ToDteProject();
            if (project == null || !IsProjectSupported(project))
            {
                return null;
            }


            return project;
        }

        /// <summary>
        /// Matches Project.Kind against two fixed GUID strings with ordinal, case-sensitive
        /// equality, so only these exact spellings match.
        /// </summary>
        private static bool IsProjectSupported([Required] EnvDTE.Project project)
        {
            return project.Kind == "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}" || project.Kind == "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
        }

        /// <summary>
        /// Accepts only the first of the two kinds that IsProjectSupported accepts.
        /// </summary>
        private static bool IsPolicySupportedForProject(EnvDTE.Project project)
        {
            return project.Kind == "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        }

        /// <summary>
        /// Same follow-up as when a solution is already open at initialization: maybe auto-open
        /// Learn, then hide Assist if it exists.
        /// </summary>
        private void OnSolutionOpened(object sender, EventArgs e)
        {
            this.StartOpenLearningToolWindow();
            this.HideToolWindow<AssistToolWindow>();
            
        }

        /// <summary>
        /// Auto-opens the Learn tool window at most once per session, and only when both the
        /// user-level and the system-level auto-display settings are true.
        /// </summary>
        private void StartOpenLearningToolWindow()
        {
            TraceUtility.TraceInformation("Solution opened. Checking if we should open the Learning toolbox.");
            // Set once the show has been queued, so every later solution opening in the same
            // session returns here.
            if (this.learningToolWindowOpenedOnce)
            {
                TraceUtility.TraceInformation("Do not open the learning toolbox because it was already opened in this session.");
                return;
            }


            TraceUtility.TraceInformation("AutoDisplayLearnToolWindowUser={0}, AutoDisplayLearnToolWindowSystem={1}, licenseManager",
                         UserSettings.AutoDisplayLearnToolWindowUser,
                         UserSettings.AutoDisplayLearnToolWindowSystem);

            // Both flags must be true, so either setting can suppress the automatic display on its
            // own.
            if (UserSettings.AutoDisplayLearnToolWindowUser && UserSettings.AutoDisplayLearnToolWindowSystem)
            {
                TraceUtility.TraceInformation("Opening the Learning Path tool window.");
                // Cleared before the window is shown, so later sessions do not auto-open it again
                // unless the user setting is restored.
                UserSettings.AutoDisplayLearnToolWindowUser = false;
                // The delay runs on a pool thread so the UI thread is not blocked. The show is
                // then marshalled back through BeginInvoke, because tool windows must be created
                // on the UI thread.
                var createAndStartThreadShowOpenLearningWindow = new WaitCallback(
            
                state =>
                    {
                        // Waits five seconds after the solution opens before showing the window.
                        Thread.Sleep(5000);
                        this.BeginInvoke(() => this.ShowToolWindow<LearnToolWindow>());
                    });
                ThreadPool.QueueUserWorkItem(createAndStartThreadShowOpenLearningWindow);
                // Set on the calling thread right after queuing, not when the window actually
                // appears.
                this.learningToolWindowOpenedOnce = true;
            }
 
        }

        private void ShowLearnToolboxActionMenuHandler(object sender, EventArgs e)
        {
            try
            {
                this.ShowToolWindow<LearnToolWindow>();
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Posts an action to the UI thread through the shell's dialog-owner window. It returns the
        /// dispatcher's result on success, and null when the package is zombied or the action had
        /// to be re-queued.
        /// </summary>
        public IAsyncResult BeginInvoke(Action action)
        {
            TraceUtility.TraceInformation("BeginInvoke: {0}.{1}", action.Method.DeclaringType, action.Method);

            // A zombied package drops the action entirely, with no retry.
            if (this.Zombied)
            {
                return null;
            }

            IVsUIShell uiShell;

            try
            {
                // Uses the marshalled provider so this method can run on any thread, including the
                // thread-pool retries below.
                uiShell = (IVsUIShell)this.GetServiceFromBackgroundThread(typeof(SVsUIShell));
            }
            catch (Exception ex)
            {
                // Failure to get the shell is treated like an unavailable shell, so the action is
                // retried later instead of being lost.
                uiShell = null;
                TraceUtility.TraceError(ex.ToString());
            }

            if (uiShell == null)
            {
                TraceUtility.TraceInformation("Cannot get IVsUIShell. Retry later.");
            }
            else
            {
                IntPtr newHWnd;
                // The owner handle can change over time, so it is fetched on every call and
                // compared with the cached one.
                ExceptionHandler.ThrowOnFailure(uiShell.GetDialogOwnerHwnd(out newHWnd), "IVsUIShell.GetDialogOwnerHwnd failed.");

                bool hWndAvailable = true;

                // A handle equal to the cached one was already checked, so the process test only
                // runs for a new handle.
                if (newHWnd != this.hWnd)
                {
                    TraceUtility.TraceInformation("Getting an hWnd for async action dispatching: we got a new handle 0x{0:x}", newHWnd);

                    int procId;
                    // Handles owned by another process cannot receive this process's dispatched
                    // messages, so such a handle is rejected and the call retries.
                    GetWindowThreadProcessId(newHWnd, out procId);
                    if (procId != Process.GetCurrentProcess().Id)
                    {
                        TraceUtility.TraceInformation("No hWnd available in the current process. Waiting and retrying.");
                        hWndAvailable = false;
                    }
                    else
                    {
                        // Cached only after passing the process check, so this.hWnd always refers
                        // to a window of this process once set.
                        this.hWnd = newHWnd;
                    }
                }

                // If the handle is unchanged, or is new and passed the check, the action is
                // dispatched. Otherwise control falls through to the retry queue.
                if (hWndAvailable)
                {
                    TraceUtility.TraceInformation("BeginInvoke: {0}", action);
                    try
                    {
                        // Returning here is the only path that does not re-queue the action.
                        return HWndDispatcher.BeginInvoke(this.hWnd, action, true);
                    }
                    catch (Win32Exception e)
                    {
                        // Only this single error code is swallowed, so the action falls through to
                        // the retry. Any other Win32 error propagates to the caller.
                        if (e.NativeErrorCode == // not enough space to process this command
                            unchecked((int)0x80070718))
                        {
                            TraceUtility.TraceError("BeginInvoke failed: not enough quota. Queuing the message.");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            // Postpone the invocation until the IDE is initialized.
            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    // Each retry waits 100 ms and calls BeginInvoke again, repeating until
                    // dispatch succeeds or the package becomes zombied.
                    Thread.Sleep(100);
                    this.BeginInvoke(action);
                });


            // Null tells the caller that the action was deferred, not dispatched.
            return null;
        }

        /// <summary>
        /// Gets the service provider used during package execution.
        /// This property is supposed not to be used anymore in VSX 3.0,
        /// but service providers provided by package still have a couple of
        /// services that are used in PostSharp VSX (and that cannot be got
        /// through MEF).
        /// </summary>
        public IServiceProvider ServiceProvider
        {
            // Returns null until OnIdeInitializedAsync has created the provider.
            get { return this.serviceProvider; }
        }

        /// <summary>
        /// Event raised when the IDE has been initialized.
        /// </summary>
        public event EventHandler IdeInitialized
        {
            // Lock-free add: the delegate is combined and swapped in with compare-exchange, and
            // the loop retries if another thread changed the field in between.
            add
            {
                // Snapshot of the current handler. The loop exits only when the value it read is
                // still the one stored, so no concurrent subscription is lost.
                EventHandler initHandler = this.ideInitialized;
                EventHandler previousInitHandler;

                do
                {
                    previousInitHandler = initHandler;
                    EventHandler newInitHandler = previousInitHandler + value;
                    initHandler = Interlocked.CompareExchange(ref this.ideInitialized, newInitHandler, previousInitHandler);
                } while (initHandler != previousInitHandler);
            }

            // Removal uses the same compare-and-retry loop, so concurrent add and remove calls on
            // different threads don't overwrite each other.
            remove
            {
                EventHandler initHandler = this.ideInitialized;
                EventHandler previousInitHandler;

                do
                {
                    previousInitHandler = initHandler;
                    EventHandler newInitHandler = previousInitHandler - value;
                    initHandler = Interlocked.CompareExchange(ref this.ideInitialized, newInitHandler, previousInitHandler);
                } while (initHandler != previousInitHandler);
            }
        }

        private void ShowGeneralOptionPageMenuHandler(object sender, EventArgs e)
        {
            try
            {
                // Opens the Advanced options page.
                this.ShowOptionPage(typeof(AdvancedOptionsPage));
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// This handler shows the Aspect Explorer.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void ShowToolWindowActionMenuHandler(object sender, EventArgs e)
        {
            // The AspectExplorer window is registered as single-instance, and ShowToolWindow
            // creates it on first use.
            try
            {
                this.ShowToolWindow<View.ToolWindows.AspectExplorer.AspectExplorerToolWindow>();
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Hides a tool window only if it already exists, because the lookup passes create as
        /// false. It returns the window or null.
        /// </summary>
        public T HideToolWindow<T>()
            where T : ToolWindowPane
        {
            // No window is created just to hide it. A missing window or frame makes this a no-op.
            var window = this.GetToolWindow<T>(false);
            if (window != null && window.Frame != null)
            {
                ExceptionHandler.ThrowOnFailure(((IVsWindowFrame)window.Frame).Hide(), "IVsWindowFrame.Hide failed.");
            }

            // Returns the window even when it was not hidden because it had no frame.
            return window;
        }

        /// <summary>
        /// Finds or creates the single instance of the window type and shows its frame, throwing if
        /// Show fails.
        /// </summary>
        public T ShowToolWindow<T>()
            where T : ToolWindowPane
        {
            // Passing true creates the pane the first time it is requested.
            var window = this.GetToolWindow<T>(true);
            if (window != null && window.Frame != null)
            {
                ExceptionHandler.ThrowOnFailure(((IVsWindowFrame)window.Frame).Show(), "IVsWindowFrame.Show failed.");
            }

            return window;
        }

        /// <summary>
        /// Wraps FindToolWindow for instance 0, the only instance used for these single-instance
        /// windows.
        /// </summary>
        private T GetToolWindow<T>(bool create)
            where T : ToolWindowPane
        {
            Type wndType = typeof(T);

            TraceUtility.TraceInformation("ShowToolWindow<{0}>", typeof(T).Name);
            // With create false, FindToolWindow returns null when the window was never created.
            ToolWindowPane window = this.FindToolWindow(wndType, 0, create) as ToolWindowPane;

            // The final cast yields null if the found pane is not of type T.
            return window as T;
        }

        /// <summary>
        /// Loads a string from the package's resources through the shell resource manager. It
        /// returns an empty string when that service is unavailable and throws on a failing
        /// HRESULT.
        /// </summary>
        private string GetResourceString(string resourceId)
        {
            // Default returned when the resource manager cannot be obtained.
            string resourceName = String.Empty;
            IVsResourceManager resourceManager = this.GetService(typeof(SVsResourceManager)) as IVsResourceManager;

            if (resourceManager != null)
            {
                // The -1 locale argument asks the resource manager to choose the locale.
                Marshal.ThrowExceptionForHR(resourceManager.LoadResourceString(ref GuidList.guidAspectPackagePkg, -1, resourceId, out resourceName));
            }

            return resourceName;
        }

        #region IVsInstalledProduct Members

        /// <summary>
        /// IVsInstalledProduct members report product information to the shell. Each returns S_OK,
        /// even after an exception the handler chose to swallow.
        /// </summary>
        int IVsInstalledProduct.IdBmpSplash(out uint pIdBmp)
        {
            try
            {
                pIdBmp = VsPackage.packageIconResourceId;
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                // The out value must be assigned before the S_OK return in this branch, so it is
                // set to a neutral 0.
                pIdBmp = 0;
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return VSConstants.S_OK;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the same resource id as the splash bitmap.
        /// </summary>
        int IVsInstalledProduct.IdIcoLogoForAboutbox(out uint pIdIco)
        {
            try
            {
                pIdIco = VsPackage.packageIconResourceId;
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                pIdIco = 0;
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return VSConstants.S_OK;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the name from the same string resource as the ProductName property.
        /// </summary>
        int IVsInstalledProduct.OfficialName(out string pbstrName)
        {
            try
            {
                // ProductName goes through GetResourceString, so an unavailable resource manager
                // gives an empty name rather than an error.
                pbstrName = this.ProductName;
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                pbstrName = null;
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return VSConstants.S_OK;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The product details text comes from a string resource of the package.
        /// </summary>
        int IVsInstalledProduct.ProductDetails(out string pbstrProductDetails)
        {
            try
            {
                pbstrProductDetails = this.GetResourceString("@112");
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                pbstrProductDetails = null;
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return VSConstants.S_OK;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Reports the application version string as the product id.
        /// </summary>
        int IVsInstalledProduct.ProductID(out string pbstrPid)
        {
            try
            {
                pbstrPid = ApplicationInfo.Version.ToString();

                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                pbstrPid = null;
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return VSConstants.S_OK;
                }
                else
                {
                    throw;
                }
            }
        }

        #endregion


        #region IVsShellPropertyEvents

        /// <summary>
        /// Only the end of the shell's zombie state is handled. Every other property change returns
        /// S_OK without effect.
        /// </summary>
        int IVsShellPropertyEvents.OnShellPropertyChange(int propid, object var)
        {
            try
            {
                // react when the shell leaves the zombie state
                if ((int)__VSSPROPID.VSSPROPID_Zombie == propid &&
                    !(bool)var)
                {
                    // Unadvises first so this handler stops receiving changes, then starts IDE
                    // initialization once, using the saved cookie.
                    ExceptionHandler.ThrowOnFailure(this.shell.UnadviseShellPropertyChanges(this.adviseShellPropertyChangesCookie), "IVsShell.UnadviseShellPropertyChanges failed.");
                    // Reset after unadvising, so the field no longer holds a cookie that has been
                    // released.
                    this.adviseShellPropertyChangesCookie = 0;

                    // Posts OnIdeInitializedAsync through BeginInvoke, the same path Initialize
                    // uses when the DTE is already available.
                    this.OnIdeInitialized();
                }

                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                if (VsPackageExceptionHandler.OnException(ex) == FlowBehavior.Return)
                {
                    return VSConstants.S_OK;
                }
                else
                {
                    throw;
                }
            }
        }

        #endregion

        /// <summary>
        /// Loaded from the package's string resources on each access, with no caching.
        /// </summary>
        public string ProductName
        {
            get
            {
                return this.GetResourceString("@110");
            }
        }

        // This has to be executed in the main thread because Tasks are a COM2 type.
        public void AddTask(Microsoft.VisualStudio.Shell.Task task)
        {
            // The task is captured by the posted lambda and added later on the UI thread. A
            // deferred BeginInvoke still delivers it through the retry loop.
            this.BeginInvoke(() => this.AddTaskImpl(task));
        }

        /// <summary>
        /// Must run on the UI thread. It appends the task and then brings the error list window to
        /// the front.
        /// </summary>
        void AddTaskImpl(Microsoft.VisualStudio.Shell.Task task)
        {
            this.TaskProvider.Tasks.Add(task);

            // Looked up through ServiceProviderHelper.GetServiceChecked with this package as the
            // provider.
            IVsErrorList errorList = (IVsErrorList)ServiceProviderHelper.GetServiceChecked(this, typeof (SVsErrorList));
            errorList.BringToFront();
        }

        #region Property Page Services
        /// <summary>
        /// Runs inside the initializedSync lock during IDE initialization, after the DTE and shell
        /// are set.
        /// </summary>
        private void InitializeServices()
        {
            // Created before the property-page registration below, so a failure there does not
            // leave the factory unset.
            this.propertyPageFactory = new PropertyPageFactory(typeof(MainPropertyPage));

            this.InstallFxcopPropertyPage();
        }

        /// <summary>
        /// Installs the FxCop property page under Code Analysis section.
        /// </summary>
        private void InstallFxcopPropertyPage()
        {
            // These GUIDs are used only as identifiers passed to the shell and to the registry
            // paths built below.
            Guid fxCopPackageGuid = new Guid("72391CE3-743A-4a55-8927-4217541F6517");
            Guid csharpProjectId = new Guid("FAE04EC0-301F-11d3-BF4B-00C04F79EFBC");
            Guid codeAnalysisPropertyPageId = new Guid("984AE51A-4B21-44E7-822C-DD5E046893EF");
            Guid vbProjectId = new Guid("F184B08F-C81C-45f6-A57F-5ABD9991F28F");

            int isPackageInstalled;
            // A failing HRESULT throws. Otherwise a non-zero flag means the package is installed.
            int hr = this.shell.IsPackageInstalled(ref fxCopPackageGuid, out isPackageInstalled);
            Marshal.ThrowExceptionForHR(hr);

            // We install the property page only when FXCop is installed.
            if (isPackageInstalled != 0)
            {
                // Registers the code analysis property page for both project kinds. The branch
                // after it deals with the rule set editor package.
                TraceUtility.TraceInformation("Adding property panes for Code Analysis.");

                // Writes one registry key per project kind, with page order 3 and the display name
                // as the default value.
                this.InstallPropertyPage(
                    projectTypesGuid: new[] { csharpProjectId, vbProjectId },
                    propertyPageGuid: codeAnalysisPropertyPageId,
                    pageOrder: 3,
                    name: "Code Analysis");

                // DTE.Version is a string such as "11.0". A value like "10.0" gives Major 10 and
                // skips the block below.
                Version ver = new Version(this.dte.Version);

                // Only when the major version is 11 or higher is the rule set editor package
                // loaded.
                if (ver.Major >= 11)
                {

                    var codeAnalysisRuleSetEditorGuid = new Guid("B20604B0-72BC-4953-BB92-95BF26D30CFA");
                    int isCodeAnalysisRuleSetEditorInstalled;

                    int res;
                    IVsPackage vsPackage;

                    // A failing HRESULT from the installed check throws. The later IsPackageLoaded
                    // and LoadPackage results are only inspected or logged.
                    Marshal.ThrowExceptionForHR(shell.IsPackageInstalled(ref codeAnalysisRuleSetEditorGuid, out isCodeAnalysisRuleSetEditorInstalled));
                    if (isCodeAnalysisRuleSetEditorInstalled != 0)
                    {
                        // A null package out-value means it is not loaded yet, which triggers the
                        // explicit load below.
                        shell.IsPackageLoaded(ref codeAnalysisRuleSetEditorGuid, out vsPackage);
                        if (vsPackage == null)
                        {
                            // Loading is attempted only when the package is installed but not
                            // loaded, and the outcome is only traced.
                            res = shell.LoadPackage(ref codeAnalysisRuleSetEditorGuid, out vsPackage);
                            // Zero is S_OK. Any other HRESULT is just logged as a failed load.
                            if (res == 0)
                            {
                                TraceUtility.TraceInformation("Successfully loaded package 'Code Analysis Rule Set Editor'.");
                            }
                            else
                            {
                                TraceUtility.TraceInformation("Failed to load package 'Code Analysis Rule Set Editor'.");
                            }
                        }
                    }
                }
            }
            else
            {
                TraceUtility.TraceInformation("Code Analysis is not installed. Don't add property panes.");
            }
        }

        /// <summary>
        /// Writes, under the current user's hive, one ConfigPropertyPages entry per project type.
        /// Each entry gets a PageOrder DWORD and the page name as the default value.
        /// </summary>
        private void InstallPropertyPage(Guid[] projectTypesGuid, Guid propertyPageGuid, int pageOrder, string name)
        {
            // An empty array writes nothing.
            foreach (Guid projectGuid in projectTypesGuid)
            {
                // Doubled braces in the format emit literal braces around each GUID, giving
                // "Projects\{<project guid>}\ConfigPropertyPages\{<page guid>}" relative to the
                // application registry root.
                string keyName = this.GetKeyName(string.Format("Projects\\{{{0}}}\\ConfigPropertyPages\\{{{1}}}", projectGuid, propertyPageGuid));

                // Opens the key for writing, creating it if missing. The using block closes it
                // after the two values are written.
                using (RegistryKey key = OpenWritableRegistryKey(keyName))
                {
                    TraceUtility.TraceInformation("Writing registry key '{0}'", key.ToString());
                    // Overwrites any existing PageOrder on each run, so repeated initialization is
                    // idempotent.
                    key.SetValue("PageOrder", pageOrder, RegistryValueKind.DWord);
                    // A null value name writes the key's default value.
                    key.SetValue((string)null, name, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Returns an existing key opened for writing, or creates it under the current user's hive
        /// when it does not exist.
        /// </summary>
        private static RegistryKey OpenWritableRegistryKey(string keyName)
        {
            return Registry.CurrentUser.OpenSubKey(keyName, true) ?? Registry.CurrentUser.CreateSubKey(keyName);
        }

        /// <summary>
        /// Turns a sub-key into a path relative to its hive by dropping the hive name from the
        /// application registry root's full name.
        /// </summary>
        private string GetKeyName(string subKey)
        {
            // RegistryKey.Name includes the hive name, e.g.
            // "HKEY_CURRENT_USER\Software\Microsoft\VisualStudio\10.0\Projects\...".
            string keyName = this.ApplicationRegistryRoot.Name + "\\" + subKey;

            // Everything up to and including the first backslash is removed, so the example above
            // becomes "Software\Microsoft\VisualStudio\10.0\Projects\...".
            int start = keyName.IndexOf('\\');
            keyName = keyName.Substring(start + 1);
            return keyName;
        }
        #endregion

        private static Version ReadVersionFile(string file)
        {
            try
            {
                string contents = File.ReadAllText(file).Trim();
                Version version = new Version(contents);
                return version;
            }
            catch (Exception)
            {
                // Every exception is swallowed, so callers only see null.
                return null;
            }
        }

        /// <summary>
        /// Looks up an installed copy of the extension for the given version folder in the IDE's
        /// extensions directory. It returns its version, or null if the IDE directory or the
        /// assembly is not found.
        /// </summary>
        public Version GetInstalledVsx(string version)
        {
            // Reads EnvironmentDirectory from the Setup\VS sub-key of the application registry
            // root. Registry.GetValue takes the full name including the hive, and the result is
            // null when the key or value is missing.
            string ideDir = Registry.GetValue(this.ApplicationRegistryRoot.ToString() + "\\Setup\\VS", "EnvironmentDirectory", null) as string;

            if (ideDir != null)
            {
                // The version argument is used as a folder name under the extensions directory.
                string vsxFile = Path.Combine(ideDir, string.Format("Extensions\\BrineMex\\PostSharp\\{0}\\PostSharp.VisualStudio.dll", version));
                if (File.Exists(vsxFile))
                {
                    // The version file name also embeds the argument, so both paths change
                    // together.
                    string versionFile = Path.Combine(ideDir, string.Format("Extensions\\BrineMex\\PostSharp\\{0}\\PostSharp-{0}.version", version));

                    // Prefers the version file's contents. If it is missing or invalid, the
                    // argument itself is parsed, e.g. "3.0" gives 3.0, and a non-version argument
                    // throws here.
                    return ReadVersionFile(versionFile) ?? new Version(version);
                }
            }

            // Reached when the environment directory is unknown or the assembly file does not
            // exist.
            return null;
        }



        /// <summary>
        /// Runs last in OnIdeInitializedAsync. When SetupProcess has work for this IDE version, it
        /// launches the first-setup program and warns if a conflicting extension package is
        /// installed.
        /// </summary>
        private void AfterIdeInitialized()
        {
            // SetupProcess is given the DTE version string, and IsEmpty decides whether anything
            // below runs at all.
            SetupProcess setupProcess = new SetupProcess(this.dte.Version);
            if (!setupProcess.IsEmpty)
            {
                // Launched with the "/first-setup" argument.
                UserSettings.StartUserProgram("/first-setup", false);

                int isV2Installed;
                Guid v2Guid = new Guid("{9187AE14-43DE-44A0-82F0-FEBB04AF9BEE}");

                // The HRESULT is ignored, so the message box depends only on the returned flag.
                this.shell.IsPackageInstalled(ref v2Guid, out isV2Installed);
                // A non-zero flag means the package with this GUID is installed, and the user is
                // shown the conflict warning.
                if (isV2Installed != 0)
                {
                    IVsUIShell vsuIshell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
                    Guid clsidComponent = Guid.Empty;
                    int nResult = 0;
                    vsuIshell.ShowMessageBox(0, ref clsidComponent,
                        "Conflicting version of PostSharp VSX",
                        "Version 2 of PostSharp Visual Studio Extension will be removed. Please close Visual Studio. Visual Studio may be unstable while both versions are installed.",
                        null, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_WARNING, 0,
                        out nResult);
                }
            }
        }

        /// <summary>
        /// Disposes the base package first, then the extensions and the window dispatcher.
        /// Exceptions go through the same handler as other entry points.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);


                // The array is still null if imports were never satisfied, for example when the
                // IDE never finished initializing.
                if (this.extensionServices != null)
                {
                    foreach (var extension in this.extensionServices)
                    {
                        // Only extensions whose lazy value was created are disposed, so shutdown
                        // never instantiates an extension just to dispose it.
                        if (extension.IsValueCreated)
                        {
                            extension.Value.Dispose();
                        }
                    }

                    // Cleared so that a second Dispose call skips the loop.
                    this.extensionServices = null;
                }

                // Runs after the extensions are disposed, so anything they post during disposal
                // can still reach the dispatcher.
                HWndDispatcher.Uninitialize();
            }
            catch (Exception e)
            {
                if (VsPackageExceptionHandler.OnException(e) == FlowBehavior.Return)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
